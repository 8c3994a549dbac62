namespace TallaTia.Libs.Providers.OpenCode;

using System.Text.Json;
using TallaTia.Libs.Core.Transport;

/// <summary>
/// One selectable answer to a question.
/// </summary>
/// <param name="Label">The answer text.</param>
/// <param name="Description">Why the option exists; empty when none was supplied.</param>
public sealed record OpenCodeUserQuestionOption(
    string Label,
    string Description);

/// <summary>
/// One question the model is asking.
/// </summary>
/// <param name="Question">The full question text.</param>
/// <param name="Header">Short label; empty when none was supplied.</param>
/// <param name="MultiSelect">Whether several options may be chosen at once.</param>
/// <param name="Options">The offered answers.</param>
public sealed record OpenCodeUserQuestion(
    string Question,
    string Header,
    bool MultiSelect,
    IReadOnlyList<OpenCodeUserQuestionOption> Options);

/// <summary>
/// One pending <c>question</c> request, lifted out of a relayed message. The wire property
/// names live only in <see cref="TryFromCliMessage"/>, and the host reads
/// <see cref="RequestId"/> back to answer or reject.
/// </summary>
/// <param name="RequestId">Wire <c>requestId</c>; the answer/reject correlation key.</param>
/// <param name="SessionId">OpenCode session that owns the blocked run.</param>
/// <param name="ToolCallId">Wire <c>toolCallId</c>, when present.</param>
/// <param name="Questions">The ordered batch of questions.</param>
public sealed record OpenCodeUserInputRequest(
    string RequestId,
    string SessionId,
    string? ToolCallId,
    IReadOnlyList<OpenCodeUserQuestion> Questions)
{
    /// <summary>
    /// The <see cref="CliMessage.Type"/> a pending request is tagged with.
    /// </summary>
    public const string MessageType = "question";

    /// <summary>
    /// The OpenCode <c>question</c> tool name.
    /// </summary>
    public const string QuestionToolName = "question";

    /// <summary>
    /// Reads a pending request out of a relayed message, or returns <see langword="false"/>
    /// when the message is not one.
    /// </summary>
    public static bool TryFromCliMessage(CliMessage message, out OpenCodeUserInputRequest? request)
    {
        ArgumentNullException.ThrowIfNull(message);

        request = null;
        // The kind check must come first: TryGetProperty throws on a JsonElement that is not an
        // object.
        if (message.Type != MessageType || message.Content.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var content = message.Content;
        var requestId = ReadString(content, "requestId");
        var sessionId = ReadString(content, "sessionId");
        // Both ids are required, as is a questions array; failing any of these rejects the whole
        // message.
        if (string.IsNullOrEmpty(requestId)
            || string.IsNullOrEmpty(sessionId)
            || !content.TryGetProperty("questions", out var rawQuestions)
            || rawQuestions.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var questions = new List<OpenCodeUserQuestion>();
        // An empty array still yields a request, with zero questions.
        foreach (var rawQuestion in rawQuestions.EnumerateArray())
        {
            var questionText = ReadString(rawQuestion, "question");
            // A non-object entry also reads as null here. One bad question rejects the whole
            // message rather than being dropped, because answers are keyed by question text.
            if (string.IsNullOrEmpty(questionText))
            {
                return false;
            }

            var options = new List<OpenCodeUserQuestionOption>();
            if (rawQuestion.TryGetProperty("options", out var rawOptions)
                && rawOptions.ValueKind == JsonValueKind.Array)
            {
                // A missing or non-array options value gives an empty list; an option lacking a
                // label is kept with an empty one.
                foreach (var rawOption in rawOptions.EnumerateArray())
                {
                    options.Add(new OpenCodeUserQuestionOption(
                        ReadString(rawOption, "label") ?? string.Empty,
                        ReadString(rawOption, "description") ?? string.Empty));
                }
            }

            questions.Add(new OpenCodeUserQuestion(
                questionText,
                ReadString(rawQuestion, "header") ?? string.Empty,
                rawQuestion.TryGetProperty("multiSelect", out var multiSelect)
                    && multiSelect.ValueKind == JsonValueKind.True,
                options));
        }

        request = new OpenCodeUserInputRequest(
            requestId,
            sessionId,
            ReadString(content, "toolCallId"),
            questions);
        return true;
    }

    /// <summary>
    /// Null for a non-object element, a missing property or a non-string value, so JSON null and
    /// absence read the same.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
}

/// <summary>
/// The host's answer to a pending <see cref="OpenCodeUserInputRequest"/>, keyed by each
/// question's text.
/// </summary>
/// <param name="Answers">
/// One entry per question: its text as asked, mapped to the selected option labels.
/// </param>
public sealed record OpenCodeUserInputResponse(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Answers);
