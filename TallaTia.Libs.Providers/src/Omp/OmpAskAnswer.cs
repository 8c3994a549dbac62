namespace TallaTia.Libs.Providers.Omp;

/// <summary>One question's resolved answer: selected option labels plus at most one non-option
/// custom value (a single-select "other", like omp's own single-select rule).</summary>
internal sealed record OmpAskAnswer(
    string Id,
    IReadOnlyList<string> SelectedOptions,
    string? CustomInput)
{
    /// <summary>The ", " that crosses the transport's wire as the element joiner.</summary>
    public const string Separator = ", ";

    /// <summary>Resolves operator text against one question: the exact option label is the common
    /// case; any other text is the custom value. A multi-select's selection rests in the transport's
    /// ", "-joined string, which a contained value can also carry, so the text is dissolved greedily
    /// longest-first. Because no option label can be a ", "-delimited interior of another, at most
    /// one parse exists; text it cannot explain becomes the custom value whole.</summary>
    public static OmpAskAnswer From(OmpUserQuestion question, string text)
    {
        var labels = question.Options.Select(option => option.Label).ToArray();
        // A single-select never splits on ", ": the text is either one exact ordinal label or the
        // custom value whole.
        if (!question.MultiSelect)
            return labels.Contains(text, StringComparer.Ordinal)
                ? new OmpAskAnswer(question.Id, [text], CustomInput: null)
                : new OmpAskAnswer(question.Id, [], text);

        // Empty labels are dropped because they would match at every position, and duplicates are
        // removed so each is tried once; longest first lets "a, b" win over "a" when both are
        // labels.
        var candidates = labels.Where(label => label.Length > 0).Distinct(StringComparer.Ordinal)
            .OrderByDescending(label => label.Length).ToArray();
        // Null means the text cannot be fully covered by distinct labels, so the entire text
        // becomes the custom value and no labels are selected.
        var resolved = SplitIntoLabels(text, 0, candidates, []);
        return resolved is not null
            ? new OmpAskAnswer(question.Id, resolved, CustomInput: null)
            : new OmpAskAnswer(question.Id, [], text);
    }

    private static List<string>? SplitIntoLabels(string text, int start, string[] candidates, HashSet<string> used)
    {
        foreach (var label in candidates)
        {
            // A label already used on this path is skipped, so a selection never holds the same
            // label twice.
            if (used.Contains(label) || !text.AsSpan(start).StartsWith(label, StringComparison.Ordinal)) continue;
            var end = start + label.Length;
            // A label ending exactly at the end of the text completes the parse.
            if (end == text.Length) return [label];
            // A label must be followed by ", " to continue; for options "ab" and "a", the text
            // "ab, a" rejects "a" at the start because "b" follows, not the separator.
            if (!text.AsSpan(end).StartsWith(Separator, StringComparison.Ordinal)) continue;
            used.Add(label);
            var rest = SplitIntoLabels(text, end + Separator.Length, candidates, used);
            // The label is removed again after the recursive call so other candidates at this
            // position can backtrack without it.
            used.Remove(label);
            if (rest is not null)
            {
                // The labels are prepended on the way back out, so the result keeps their order in
                // the text.
                rest.Insert(0, label);
                return rest;
            }
        }

        return null;
    }
}
