using System;
using System.Collections.Generic;
using System.Text.Json;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// A pending request for specialist judgement from the run's owner.
///
/// <para>
/// This is the shape carried by the <c>question.request</c> envelope. Consumers branch on
/// <see cref="CliMessage.Type"/> inside their own <c>ReadAllAsync</c> loop; the client does
/// not deliver answers through a side channel.
/// </para>
/// </summary>
public sealed record CopilotUserInputRequest(
    string RequestId,
    string Question,
    IReadOnlyList<string> Choices,
    bool AllowFreeform)
{
    /// <summary>
    /// The <see cref="CliMessage.Type"/> of a question-request envelope.
    /// </summary>
    public const string MessageType = "question.request";

    /// <summary>
    /// The <see cref="CliMessage.Type"/> of a question-resolution envelope.
    /// </summary>
    public const string ClosedMessageType = "question.closed";

    /// <summary>
    /// The SDK's tool name for the question gate.
    /// </summary>
    public const string AskUserToolName = "ask_user";

    /// <summary>
    /// Builds a request from its envelope form.
    /// </summary>
    /// <param name="message">A <see cref="MessageType"/> envelope.</param>
    /// <param name="request">The decoded request; <see langword="null"/> when the envelope is not one.</param>
    /// <returns>
    /// <see langword="true"/> when <paramref name="message"/> is a question-request envelope with a
    /// decodable payload. A payload missing a required member reads as not being one rather than as a
    /// request full of defaults.
    /// </returns>
    public static bool TryFromCliMessage(CliMessage message, out CopilotUserInputRequest? request)
    {
        ArgumentNullException.ThrowIfNull(message);

        request = null;
        // Any payload other than a JSON object is rejected.
        if (message.Type != MessageType || message.Content.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var requestId = ReadString(message.Content, "request_id");
        var question = ReadString(message.Content, "question");
        // A missing, non-string or empty request_id or question rejects the envelope.
        if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(question))
        {
            return false;
        }

        var choices = new List<string>();
        // An absent or non-array choices reads as an empty list.
        if (message.Content.TryGetProperty("choices", out var choicesElement)
            && choicesElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in choicesElement.EnumerateArray())
            {
                // One non-string element rejects the whole envelope; it is not just skipped.
                if (element.ValueKind != JsonValueKind.String || element.GetString() is not { } choice)
                {
                    return false;
                }

                choices.Add(choice);
            }
        }

        // Only a JSON true enables freeform. Absent, false or the string "true" all read as false.
        var allowFreeform = message.Content.TryGetProperty("allow_freeform", out var freeformElement)
            && freeformElement.ValueKind == JsonValueKind.True;

        request = new CopilotUserInputRequest(requestId, question, choices, allowFreeform);
        return true;
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        // A non-string value such as a numeric request_id 42 reads as null.
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
