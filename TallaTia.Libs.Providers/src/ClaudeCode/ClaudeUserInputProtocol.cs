/*
 * Converts a Claude control request that asks the user a question into a typed request holding its
 * questions and options, and defines the shape of the answer. The message is parsed by
 * ClaudeControlProtocol.TryParseRequest first. A malformed question or option fails the whole
 * conversion rather than being skipped. A missing questions array gives an empty list.
 */
namespace TallaTia.Libs.Providers.ClaudeCode;

using TallaTia.Libs.Core.Transport;
using System.Text.Json;

public sealed record ClaudeUserQuestionOption(string Label, string Description);

public sealed record ClaudeUserQuestion(
    string Question,
    string Header,
    bool MultiSelect,
    IReadOnlyList<ClaudeUserQuestionOption> Options);

public sealed record ClaudeUserInputRequest(
    string RequestId,
    string? ToolUseId,
    string? ToolName,
    IReadOnlyList<ClaudeUserQuestion> Questions,
    JsonElement Input)
{
    public const string MessageType = "control_request";
    public const string AskUserQuestionToolName = "AskUserQuestion";

    public static bool TryFromCliMessage(CliMessage message, out ClaudeUserInputRequest? request)
    {
        request = null;
        // Only user-question requests that carry a tool use id qualify, and request stays null on
        // every false return.
        if (!ClaudeControlProtocol.TryParseRequest(message, out var control) ||
            !control.IsUserQuestion ||
            control.ToolUseId is null)
        {
            return false;
        }

        var questions = new List<ClaudeUserQuestion>();
        // Input that is not an object, or that has no questions array, is not an error; the
        // request is then built with no questions.
        if (control.Input.ValueKind == JsonValueKind.Object &&
            control.Input.TryGetProperty("questions", out var rawQuestions) &&
            rawQuestions.ValueKind == JsonValueKind.Array)
        {
            foreach (var rawQuestion in rawQuestions.EnumerateArray())
            {
                var question = ReadString(rawQuestion, "question");
                // Blank or whitespace question text aborts the whole parse.
                if (string.IsNullOrWhiteSpace(question))
                {
                    return false;
                }

                var options = new List<ClaudeUserQuestionOption>();
                if (rawQuestion.TryGetProperty("options", out var rawOptions) &&
                    rawOptions.ValueKind == JsonValueKind.Array)
                {
                    foreach (var rawOption in rawOptions.EnumerateArray())
                    {
                        var label = ReadString(rawOption, "label");
                        // An option without a string label aborts the parse; a missing description
                        // becomes empty.
                        if (label is null)
                        {
                            return false;
                        }

                        options.Add(new ClaudeUserQuestionOption(label, ReadString(rawOption, "description") ?? string.Empty));
                    }
                }

                // Header defaults to empty, and MultiSelect is true only for a JSON true, so the
                // string "true" reads as false.
                questions.Add(new ClaudeUserQuestion(
                    question,
                    ReadString(rawQuestion, "header") ?? string.Empty,
                    rawQuestion.TryGetProperty("multiSelect", out var multiSelect) &&
                    multiSelect.ValueKind == JsonValueKind.True,
                    options));
            }
        }

        // An undefined Input becomes an empty JSON object; otherwise Clone yields an element that
        // no longer depends on the source JsonDocument.
        var inputPayload = control.Input.ValueKind == JsonValueKind.Undefined
            ? JsonSerializer.SerializeToElement(new { })
            : control.Input.Clone();

        request = new ClaudeUserInputRequest(
            control.RequestId,
            control.ToolUseId,
            control.ToolName,
            questions,
            inputPayload);
        return true;
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property, or a non-string value.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
        => element.ValueKind == JsonValueKind.Object &&
           element.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

public sealed record ClaudeUserInputResponse(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Answers);
