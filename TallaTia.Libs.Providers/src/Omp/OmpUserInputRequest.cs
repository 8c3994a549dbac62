using System.Text.Json;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Omp;

/// <summary>One operator answer per question, correlated by
/// <see cref="OmpUserInputRequest.RequestId"/> to the bridge's pending request.</summary>
public sealed record OmpUserInputResponse(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Answers)
{
    /// <summary>Rebuilds the structured answer list after the transport's ", "-joined string crossing;
    /// null when the frame does not cover the request. A multi-select may carry a custom value that
    /// itself contains ", ": greedy longest-first resolution, which is unambiguous because no label
    /// can be a ", "-delimited interior of another.</summary>
    internal IReadOnlyList<OmpAskAnswer>? ToAskAnswers(OmpUserInputRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = new List<OmpAskAnswer>(request.Questions.Count);
        foreach (var question in request.Questions)
        {
            // Any question without a non-empty answer list makes the whole frame uncovered, so
            // partial answers are never returned.
            if (!Answers.TryGetValue(question.Question, out var given) || given is null || given.Count <= 0)
                return null;
            // The list is joined back into the transport's ", " string, so ["a", "b"] becomes "a,
            // b" before it is resolved against the labels.
            var text = string.Join(OmpAskAnswer.Separator, given);
            // An answer made only of empty or blank entries counts as uncovered, the same as a
            // missing one.
            if (string.IsNullOrWhiteSpace(text)) return null;
            result.Add(OmpAskAnswer.From(question, text));
        }

        return result;
    }
}

/// <summary>omp's <c>SelectItem</c> (tools/ask.ts <c>QuestionOption</c>).</summary>
public sealed record OmpUserQuestionOption(string Label, string Description);

/// <summary>omp's <c>Question</c>.</summary>
public sealed record OmpUserQuestion(
    string Id,
    string Question,
    string Header,
    bool MultiSelect,
    IReadOnlyList<OmpUserQuestionOption> Options);

/// <summary>
/// omp's own <c>ask</c> tool, over its runner-extension UI envelope (RFC
/// <c>ops/plans/20260531-tallatia-omp-sdk/19-native-ui-parity-rfc.md</c>): one structured
/// <c>extension_ui_request</c> per CLI invocation, answered by one response. Carried as typed
/// <see cref="TallaTia.Libs.Core.Transport.CliMessage"/> records so the gateway and browser never parse
/// omp stdout and the chat surface reuses omp's own renderer states. Detection uses source-shaped
/// values rather than stdout markers because the display name is contractually renameable.
/// <para>
/// omp's dev-only harness variants (<c>pick=input</c> text decks and the seeded
/// <c>/debug/ask-multiselect-repro</c>) are deliberately out of production scope and are never
/// classified as questions.
/// </para>
/// </summary>
public sealed record OmpUserInputRequest(
    string RequestId,
    IReadOnlyList<OmpUserQuestion> Questions)
{
    /// <summary>The transport record's discriminator for an ask question, distinct from
    /// <see cref="TallaTia.Libs.Core.Transport.CliMessageTypes.ResultSuccess"/> so the approval path
    /// classes it un-approvable by type alone.</summary>
    public const string MessageType = "extension_ui_request";

    /// <summary>Source shape: the tool name of the <c>AskTool</c> class in omp's tools/ask.ts. omp's manifest
    /// renames only the model-facing description of this tool, never this name.</summary>
    public const string QuestionToolName = "ask";

    /// <summary>upstream: <c>ops/upstream/oh-my-pi/packages/coding-agent/src/extensibility/extensions/types.ts</c>.</summary>
    internal const string AskMethod = "ask";

    /// <summary>Classifies a bridge message, reading only <see cref="CliMessage.Content"/>.</summary>
    public static bool TryFromCliMessage(CliMessage message, out OmpUserInputRequest? request)
    {
        ArgumentNullException.ThrowIfNull(message);
        request = null;
        // The Type check runs first, so content is parsed only for extension_ui_request messages.
        return message.Type == MessageType && TryParse(message.Content, out request);
    }

    /// <summary>
    /// Validates the source envelope (method the source RPC kind, a non-empty id and a
    /// <c>questions</c> array) and each renderer <c>Question</c> in the same pass.
    /// </summary>
    internal static bool TryParse(JsonElement frame, out OmpUserInputRequest? request)
    {
        request = null;
        // The method, a non-empty id and a questions array are all required; any miss rejects the
        // frame rather than producing a partial request.
        if (frame.ValueKind != JsonValueKind.Object
            || ReadString(frame, "method") != AskMethod
            || ReadString(frame, "id") is not { Length: > 0 } id
            || !frame.TryGetProperty("questions", out var questions)
            || questions.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var parsed = new List<OmpUserQuestion>();
        foreach (var element in questions.EnumerateArray())
        {
            // A question lacking an id or text fails the whole request instead of being skipped.
            if (ReadString(element, "id") is not { Length: > 0 } questionId
                || ReadString(element, "question") is not { Length: > 0 } text)
            {
                return false;
            }

            var options = new List<OmpUserQuestionOption>();
            // A missing or non-array options property yields an empty option list, not a
            // rejection.
            if (element.TryGetProperty("options", out var array) && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in array.EnumerateArray())
                {
                    // An option without a string label rejects the frame, but a missing
                    // description becomes an empty string.
                    if (ReadString(item, "label") is not { } label) return false;
                    options.Add(new OmpUserQuestionOption(label, ReadString(item, "description") ?? string.Empty));
                }
            }

            parsed.Add(new OmpUserQuestion(
                questionId,
                text,
                ReadString(element, "header") ?? string.Empty,
                element.TryGetProperty("multi", out var multi) && multi.ValueKind == JsonValueKind.True,
                options));
        }

        // An empty questions array is rejected, so a parsed request always has at least one
        // question.
        if (parsed.Count == 0) return false;
        request = new OmpUserInputRequest(id, parsed);
        return true;
    }

    private static string? ReadString(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
                ? property.GetString() : null;
}
