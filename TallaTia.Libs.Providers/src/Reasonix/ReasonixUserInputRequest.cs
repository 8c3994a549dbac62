/*
 * Turns an ACP session permission request that carries a single Reasonix "ask" question into a
 * typed question with labelled options, and maps a caller's chosen label back to a permission
 * decision. A transport message goes through TryFromCliMessage into an AcpPermissionRequest and
 * then TryParse. TryParse checks the tool call id and the shared "qN:" option prefix, then reads
 * labels, descriptions, question text and header from the tool call JSON. The parsed request keeps
 * a label-to-option-id map and the cancel option id, which ReasonixUserInputResponse.ToOutcome
 * uses to select one option or decline.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using TallaTia.Libs.Core.Acp;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Reasonix;

/// <summary>
/// A selectable option of a Reasonix user input question.
/// </summary>
public sealed record ReasonixUserQuestionOption(string Label, string Description);

/// <summary>
/// A single user input question in Reasonix's HTTP-shaped adapter view.
/// </summary>
public sealed record ReasonixUserQuestion(
    string Id,
    string Question,
    string Header,
    bool MultiSelect,
    IReadOnlyList<ReasonixUserQuestionOption> Options);

/// <summary>
/// A raw Reasonix question request carried by an ACP session permission request.
/// </summary>
public sealed record ReasonixUserInputRequest(string RequestId, ReasonixUserQuestion Question)
{
    /// <summary>
    /// Message type emitted into the shared CLI transport stream.
    /// </summary>
    public const string MessageType = "question.request";

    /// <summary>
    /// Reasonix's prompt-visible answer-collection tool.
    /// </summary>
    public const string QuestionToolName = "ask";

    internal const string PermissionMethod = "session/request_permission";

    /// <summary>
    /// Matches ids such as "ask-abc-12-q3", where "abc-" is an optional segment, and captures 3 as
    /// the question number that forms the "q3:" option prefix.
    /// </summary>
    private static readonly Regex QuestionToolCallIdPattern = new(
        @"^ask-(?:\S+-)?\d+-q(?<number>\d+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Request identifier that must be echoed by the caller's response.
    /// </summary>
    public string RequestId { get; init; } = RequestId;

    /// <summary>
    /// Exactly one question exposed by this Reasonix permission request.
    /// </summary>
    public ReasonixUserQuestion Question { get; init; } = Question;

    /// <summary>
    /// Maps each display label to its ACP option id with ordinal, case-sensitive keys. It is empty
    /// unless TryParse fills it, so a request built directly can only decline.
    /// </summary>
    internal IReadOnlyDictionary<string, string> OptionIdsByLabel { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Null when the permission offered no cancel option, in which case CreateDecline falls back to
    /// a plain cancellation.
    /// </summary>
    internal string? CancelOptionId { get; init; }

    /// <summary>
    /// Attempts to parse a question request from a neutral transport message.
    /// </summary>
    public static bool TryFromCliMessage(CliMessage message, out ReasonixUserInputRequest? request)
    {
        ArgumentNullException.ThrowIfNull(message);
        request = null;
        // Other message types, non-object content or a missing "params" property yield false with
        // request left null.
        if (message.Type != MessageType || message.Content.ValueKind != JsonValueKind.Object ||
            !message.Content.TryGetProperty("params", out var parameters))
        {
            return false;
        }

        var permission = AcpPermissionRequest.FromParameters(parameters);
        return TryParse(permission, out request);
    }

    internal static bool IsQuestionRequest(AcpPermissionRequest permission) =>
        TryGetQuestionNumber(permission, out _);

    internal static bool TryParse(AcpPermissionRequest permission, out ReasonixUserInputRequest? request)
    {
        ArgumentNullException.ThrowIfNull(permission);
        request = null;
        // Success guarantees every option id starts with the prefix, so the slice below cannot go
        // out of range.
        if (!TryGetQuestionNumber(permission, out var questionNumber))
        {
            return false;
        }

        var prefix = $"q{questionNumber.ToString(CultureInfo.InvariantCulture)}:";
        var toolCall = GetProperty(permission.Parameters, "toolCall");
        var rawInput = GetProperty(toolCall, "rawInput");
        var optionPayloads = GetProperty(rawInput, "options");
        var options = new List<ReasonixUserQuestionOption>();
        var optionsByLabel = new Dictionary<string, string>(StringComparer.Ordinal);
        string? cancelOptionId = null;

        foreach (var option in permission.Options)
        {
            // With prefix "q3:", option id "q3:2" leaves suffix "2" and "q3:cancel" leaves
            // "cancel".
            var suffix = option.OptionId[prefix.Length..];
            if (string.Equals(suffix, "cancel", StringComparison.Ordinal))
            {
                // If several cancel options exist, the first one is kept.
                cancelOptionId ??= option.OptionId;
                continue;
            }

            // NumberStyles.None rejects signs and whitespace, and numbers are 1-based. Any other
            // suffix is skipped silently.
            if (!int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var optionNumber) ||
                optionNumber < 1)
            {
                continue;
            }

            // Option number 2 reads payloads[1]. A missing array or an out-of-range number gives a
            // default element whose reads return null, so the label falls back to the option name
            // and the description to empty.
            var optionPayload = optionPayloads.ValueKind == JsonValueKind.Array &&
                                optionNumber <= optionPayloads.GetArrayLength()
                ? optionPayloads[optionNumber - 1]
                : default;
            var label = ReadString(optionPayload, "label") is { Length: > 0 } optionLabel
                ? optionLabel
                : option.Name;
            options.Add(new ReasonixUserQuestionOption(
                label,
                ReadString(optionPayload, "description") ?? string.Empty));
            // With a duplicate label, the first option id wins the map entry, but both options
            // stay in the list.
            optionsByLabel.TryAdd(label, option.OptionId);
        }

        // Prefers rawInput.question over toolCall.title, and skips blank values.
        var questionText = FirstNonEmpty(
            ReadString(rawInput, "question"),
            ReadString(toolCall, "title"));
        // A permission with only a cancel option or no question text is not treated as a question.
        if (options.Count == 0 || questionText is null)
        {
            return false;
        }

        // Without a raw id, the prefix minus its colon is used, for example "q3".
        var id = ReadString(rawInput, "id") is { Length: > 0 } rawQuestionId
            ? rawQuestionId
            : prefix[..^1];
        // Only a JSON true enables multi-select; a string "true" or a missing property gives
        // false.
        var multiSelect = GetProperty(rawInput, "multi");
        request = new ReasonixUserInputRequest(permission.ToolCallId, new ReasonixUserQuestion(
            id,
            questionText,
            ReadContentText(GetProperty(toolCall, "content")),
            multiSelect.ValueKind == JsonValueKind.True,
            options))
        {
            OptionIdsByLabel = optionsByLabel,
            CancelOptionId = cancelOptionId
        };
        return true;
    }

    /// <summary>
    /// Works on the raw permission without parsing it, selecting the exact "qN:cancel" option when
    /// it is offered and otherwise cancelling.
    /// </summary>
    internal static AcpPermissionDecision CreateDecline(AcpPermissionRequest permission)
    {
        ArgumentNullException.ThrowIfNull(permission);
        if (TryGetQuestionNumber(permission, out var number))
        {
            var cancelOptionId = $"q{number.ToString(CultureInfo.InvariantCulture)}:cancel";
            var cancelOption = permission.Options.FirstOrDefault(option =>
                string.Equals(option.OptionId, cancelOptionId, StringComparison.Ordinal));
            if (cancelOption is not null)
            {
                return AcpPermissionDecision.Select(cancelOption.OptionId);
            }
        }

        return AcpPermissionDecision.Cancelled;
    }

    /// <summary>
    /// Uses the cancel id captured by TryParse instead of searching the options again.
    /// </summary>
    internal AcpPermissionDecision CreateDecline() =>
        CancelOptionId is { } cancelOptionId
            ? AcpPermissionDecision.Select(cancelOptionId)
            : AcpPermissionDecision.Cancelled;

    private static bool TryGetQuestionNumber(AcpPermissionRequest permission, out int number)
    {
        number = 0;
        if (permission.ToolCallId is not { } toolCallId)
        {
            return false;
        }

        var match = QuestionToolCallIdPattern.Match(toolCallId);
        // Also fails when the digit string is too large for an int.
        if (!match.Success || !int.TryParse(
                match.Groups["number"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out number))
        {
            return false;
        }

        var prefix = $"q{number.ToString(CultureInfo.InvariantCulture)}:";
        // All is true for an empty option list, so IsQuestionRequest can accept a permission that
        // TryParse later rejects for having no options.
        return permission.Options.All(option => option.OptionId.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Builds the header text. A string is used as-is and array items are concatenated without
    /// separators. An object yields its "text", or else its nested "content" read recursively. Any
    /// other kind gives an empty string.
    /// </summary>
    private static string ReadContentText(JsonElement content)
    {
        switch (content.ValueKind)
        {
            case JsonValueKind.String:
                return content.GetString() ?? string.Empty;
            case JsonValueKind.Array:
            {
                var builder = new System.Text.StringBuilder();
                foreach (var item in content.EnumerateArray())
                {
                    builder.Append(ReadContentText(item));
                }

                return builder.ToString();
            }
            case JsonValueKind.Object:
                return ReadString(content, "text") ?? ReadContentText(GetProperty(content, "content"));
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Tries an exact-case lookup first, then returns the first case-insensitive match. Non-object
    /// or absent input yields a default element, so chained lookups never throw.
    /// </summary>
    private static JsonElement GetProperty(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        if (element.TryGetProperty(propertyName, out var value))
        {
            return value;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return default;
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        var value = GetProperty(element, propertyName);
        // Numbers, booleans and JSON null all read as null.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}

/// <summary>
/// Caller answers for Reasonix's tool-free user input question.
/// </summary>
public sealed record ReasonixUserInputResponse(IReadOnlyDictionary<string, IReadOnlyList<string>> Answers)
{
    /// <summary>
    /// Answers keyed by Reasonix's question text. Each question accepts exactly
    /// one label; zero or multiple labels are malformed and therefore cancel.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Answers { get; init; } = Answers;

    /// <summary>
    /// Looks up answers by the question text, then requires exactly one non-empty label that
    /// matches a parsed label ordinally. For example, {"Pick?": ["Yes"]} with Yes mapped to "q3:1"
    /// selects "q3:1", while ["Yes", "No"], an empty list or an unknown label declines.
    /// </summary>
    internal AcpPermissionDecision ToOutcome(ReasonixUserInputRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Answers is not null
               && Answers.TryGetValue(request.Question.Question, out var answers)
               && answers is [{ Length: > 0 } label]
               && request.OptionIdsByLabel.TryGetValue(label, out var optionId)
            ? AcpPermissionDecision.Select(optionId)
            : request.CreateDecline();
    }
}
