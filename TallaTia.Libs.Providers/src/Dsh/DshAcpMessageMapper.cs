/*
 * Turns ACP results and notifications from dsh into CliMessage values whose JSON payload always
 * carries a "type" field equal to the message type. The public factories build session lifecycle,
 * assistant, image delivery and terminal messages. NormalizeNotification maps each session/update
 * notification onto exactly one message, chosen by its update kind. Every path goes through
 * Create, which serializes a dictionary payload. Text and stop-reason lookups use TryGetString and
 * ExtractText, which return null instead of throwing when a property is missing or has the wrong
 * type.
 */
using System.Text.Json;
using TallaTia.Libs.Core.Acp;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Dsh;

internal static class DshAcpMessageMapper
{
    public static CliMessage CreateSessionLifecycleMessage(AcpSessionHandle sessionHandle)
    {
        // A handle flagged as resumed yields "session.resumed", otherwise "session.started"; both
        // carry only the session id.
        return Create(sessionHandle.IsResumed ? "session.resumed" : "session.started", new Dictionary<string, object>
        {
            ["session_id"] = sessionHandle.SessionId
        });
    }

    public static CliMessage CreateTerminalMessage(string sessionId, JsonElement promptResult)
    {
        // Falls back to "status" when "stopReason" is absent or not a string; when both are
        // missing the value is null, which CreateTerminal treats as completed.
        var stopReason = TryGetString(promptResult, "stopReason") ?? TryGetString(promptResult, "status");
        return CreateTerminal(sessionId, stopReason, ExtractText(promptResult), promptResult);
    }

    public static CliMessage CreateAssistantMessage(string sessionId, string text, JsonElement rawPayload)
    {
        return Create("assistant", new Dictionary<string, object>
        {
            ["session_id"] = sessionId,
            ["text"] = text,
            ["update"] = rawPayload
        });
    }

    public static CliMessage CreateImageDeliveryMessage(string sessionId, IReadOnlyList<DshImageDeliveryItem> images)
    {
        return Create("image.delivery", new Dictionary<string, object>
        {
            ["session_id"] = sessionId,
            ["images"] = images
                .Select(image => new
                {
                    image_id = image.ImageId,
                    media_type = image.MediaType,
                    byte_count = image.ByteCount,
                    transport = image.Inlined ? "inline" : "manifest",
                    reason = image.Reason
                })
                .ToArray()
        });
    }

    public static CliMessage CreateTerminalFailureMessage(string sessionId, string message)
    {
        return Create("terminal.failed", new Dictionary<string, object>
        {
            ["session_id"] = sessionId,
            ["message"] = message
        });
    }

    /// <summary>
    /// Only end_turn, completed and success, in any case, count as success. This is not the inverse
    /// of IsFailureStopReason, so a reason such as max_tokens, or no reason at all, is unsuccessful
    /// here yet still maps to terminal.completed.
    /// </summary>
    public static bool IsSuccessfulStopReason(JsonElement promptResult)
    {
        var stopReason = TryGetString(promptResult, "stopReason") ?? TryGetString(promptResult, "status");
        return string.Equals(stopReason, "end_turn", StringComparison.OrdinalIgnoreCase)
               || string.Equals(stopReason, "completed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(stopReason, "success", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetResultText(JsonElement promptResult, out string text)
    {
        // The null-forgiving operator only silences the compiler: text is null when no text is
        // found, and the method then returns false.
        text = ExtractText(promptResult)!;
        return !string.IsNullOrEmpty(text);
    }

    public static IReadOnlyList<CliMessage> NormalizeNotification(AcpNotification notification)
    {
        // Anything other than an object-valued session/update (the method name is matched
        // case-insensitively) passes through unchanged as a single session.notification.
        if (!string.Equals(notification.Method, "session/update", StringComparison.OrdinalIgnoreCase) ||
            notification.Parameters.ValueKind != JsonValueKind.Object)
        {
            return [Create("session.notification", new Dictionary<string, object>
            {
                ["method"] = notification.Method,
                ["params"] = notification.Parameters
            })];
        }

        var parameters = notification.Parameters;
        var sessionId = TryGetString(parameters, "sessionId") ?? string.Empty;
        // Payloads may nest the update under "update" or put its fields directly in params; both
        // shapes are read the same way.
        var update = parameters.TryGetProperty("update", out var updateElement) && updateElement.ValueKind == JsonValueKind.Object
            ? updateElement
            : parameters;
        // Kind matching below is case-sensitive; a missing or unrecognised kind, including
        // "unknown", becomes a generic session.update.
        var kind = TryGetString(update, "sessionUpdate") ?? TryGetString(update, "kind") ?? "unknown";

        return kind switch
        {
            "agent_message_chunk" or "assistant" => [CreateUpdate("assistant", sessionId, update, ExtractText(update))],
            "agent_thought_chunk" or "thought" => [CreateUpdate("assistant.thought", sessionId, update, ExtractText(update))],
            "tool_call" => [CreateUpdate("tool.call", sessionId, AcpToolKindAnnotator.Annotate(update))],
            "tool_call_update" => [CreateUpdate("tool.update", sessionId, AcpToolKindAnnotator.Annotate(update))],
            "error" => [CreateTerminalFailureMessage(sessionId, TryGetString(update, "message") ?? ExtractText(update) ?? "dsh reported an error.")],
            "prompt_completed" => [CreateTerminal(sessionId, TryGetString(update, "stopReason"), ExtractText(update) ?? ExtractResultText(parameters), update)],
            _ => [CreateUpdate("session.update", sessionId, update)]
        };
    }

    private static CliMessage CreateTerminal(string sessionId, string? stopReason, string? text, JsonElement rawPayload)
    {
        // Only error, failed, cancelled and rejected (any case) count as failure; a null or any
        // other reason completes.
        var messageType = IsFailureStopReason(stopReason) ? "terminal.failed" : "terminal.completed";
        // A null stop reason or text stays in the dictionary and serializes as JSON null.
        return Create(messageType, new Dictionary<string, object>
        {
            ["session_id"] = sessionId,
            ["stop_reason"] = stopReason!,
            ["text"] = text!,
            ["result"] = rawPayload
        });
    }

    private static CliMessage CreateUpdate(string messageType, string sessionId, JsonElement update, string? text = null)
    {
        return Create(messageType, new Dictionary<string, object>
        {
            ["session_id"] = sessionId,
            ["text"] = text!,
            ["update"] = update
        });
    }

    private static CliMessage Create(string messageType, Dictionary<string, object> payload)
    {
        // Writes "type" into the caller's dictionary, overwriting any existing key, so consumers
        // of the serialized element see the type without the CliMessage wrapper.
        payload["type"] = messageType;
        return new CliMessage(messageType, JsonSerializer.SerializeToElement(payload));
    }

    private static string? ExtractText(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Lookup order is text, then message, then content.text. For example,
        // {"content":{"text":"hi"}} yields "hi", and a non-string "text" is skipped rather than
        // failing.
        return TryGetString(element, "text")
               ?? TryGetString(element, "message")
               ?? (element.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Object
                   ? TryGetString(content, "text")
                   : null);
    }

    private static string? ExtractResultText(JsonElement parameters)
    {
        return parameters.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
            ? ExtractText(result)
            : null;
    }

    private static bool IsFailureStopReason(string? stopReason)
    {
        return string.Equals(stopReason, "error", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(stopReason, "failed", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(stopReason, "cancelled", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(stopReason, "rejected", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        // Returns null for a non-object element, a missing property, or a non-string value such as
        // a number.
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(propertyName, out var property) &&
               property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }
}
