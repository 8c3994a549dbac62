/*
 * Parses control requests that arrive as CLI messages into ControlRequest records, and builds the
 * control_response messages that answer them. TryParseRequest reads a request_id plus a nested
 * request object holding subtype, tool_name, tool_use_id, input and requires_user_interaction.
 * BuildAllowResponse and BuildDenyResponse both pass a decision to BuildResponse, which wraps it
 * in one envelope and echoes the request id back. The allow path needs the RequestId and original
 * Input that the parsed record carries.
 */
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.ClaudeCode;

using System.Text.Json;
using System.Text.Json.Nodes;

internal static class ClaudeControlProtocol
{
    internal const string ControlResponseType = "control_response";
    internal const string CanUseToolSubtype = "can_use_tool";
    internal const string FixedDenyMessage = "This tool call needs a permission that cannot be granted in this session.";
    internal const string QuestionUnavailableMessage = "The user cannot be asked a question in this session.";
    internal const string QuestionTimedOutMessage = "No answer was received from the user in time.";
    internal const string NoAnswerMessage = "The user gave no answer.";
    internal const string QuestionCancelledMessage = "The run was cancelled before the user answered.";

    internal static bool TryParseRequest(CliMessage message, out ControlRequest? request)
    {
        request = null;
        // Anything other than a control_request whose content is a JSON object is rejected, and
        // request stays null on every false return.
        if (!string.Equals(message.Type, "control_request", StringComparison.Ordinal) ||
            message.Content.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var requestId = GetString(message.Content, "request_id");
        // GetString treats empty strings like missing ones, so an empty request_id also fails
        // parsing.
        if (requestId is null || !message.Content.TryGetProperty("request", out var body) ||
            body.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var subtype = GetString(body, "subtype");
        if (subtype is null)
        {
            return false;
        }

        // A missing input leaves a default element with ValueKind Undefined, and
        // BuildAllowResponse then starts from an empty object.
        var input = body.TryGetProperty("input", out var inputElement) ? inputElement : default;
        // ToolName falls back to an empty string so the record's comparisons never see null, and
        // requires_user_interaction counts only when it is the JSON literal true.
        request = new ControlRequest(
            requestId,
            subtype,
            GetString(body, "tool_name") ?? string.Empty,
            GetString(body, "tool_use_id"),
            input,
            body.TryGetProperty("requires_user_interaction", out var requiresUser) &&
            requiresUser.ValueKind == JsonValueKind.True);
        return true;
    }

    internal static bool IsControlResponseEcho(CliMessage message) =>
        string.Equals(message.Type, ControlResponseType, StringComparison.Ordinal);

    internal static CliMessage BuildAllowResponse(
        string requestId,
        JsonElement originalInput,
        IReadOnlyDictionary<string, IReadOnlyList<string>> answers)
    {
        // Re-parsing the raw text yields a mutable copy, so the original element is not altered.
        // Any non-object input becomes {}.
        var updatedInput =
            (JsonNode.Parse(
                originalInput.ValueKind == JsonValueKind.Object ? originalInput.GetRawText() : "{}") as JsonObject)
            ?? new JsonObject();
        var answerObject = new JsonObject();
        // Each question maps to one joined string: ["red","blue"] becomes "red, blue". Any
        // existing "answers" key in the input is replaced.
        foreach (var (question, values) in answers)
        {
            answerObject[question] = JoinAnswer(values);
        }

        updatedInput["answers"] = answerObject;
        return BuildResponse(requestId, new JsonObject { ["behavior"] = "allow", ["updatedInput"] = updatedInput });
    }

    internal static CliMessage BuildDenyResponse(string requestId, string message) =>
        BuildResponse(requestId, new JsonObject { ["behavior"] = "deny", ["message"] = message });

    internal static string JoinAnswer(IReadOnlyList<string> values) =>
        string.Join(", ", values);

    private static CliMessage BuildResponse(string requestId, JsonObject decision)
    {
        var payload = new JsonObject
        {
            ["type"] = ControlResponseType,
            ["response"] = new JsonObject
            {
                ["subtype"] = "success",
                ["request_id"] = requestId,
                ["response"] = decision
            }
        };
        // Deny decisions also go out with subtype success. The decision itself sits in
        // response.response.
        return new CliMessage(ControlResponseType, JsonSerializer.SerializeToElement(payload));
    }

    private static string? GetString(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(propertyName, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        value.GetString() is { Length: > 0 } text
            ? text
            : null;

    internal sealed record ControlRequest(
        string RequestId,
        string Subtype,
        string ToolName,
        string? ToolUseId,
        JsonElement Input,
        bool RequiresUserInteraction)
    {
        /// <summary>
        /// Every request for which this is true also satisfies IsToolPermission.
        /// </summary>
        public bool IsUserQuestion =>
            string.Equals(Subtype, CanUseToolSubtype, StringComparison.Ordinal) &&
            string.Equals(ToolName, "AskUserQuestion", StringComparison.Ordinal);

        public bool IsToolPermission =>
            string.Equals(Subtype, CanUseToolSubtype, StringComparison.Ordinal);
    }
}
