/*
 * Recognizes a Pi extension UI "input" request whose title holds a marker line followed by a JSON
 * question payload, and turns it into normalized question records; the response record turns
 * answers back into a dialog value. TryFromCliMessage checks the message envelope, then passes the
 * id and title to TryParseDialogTitle, which validates the payload. Malformed input returns false
 * with a null request instead of throwing; only a null message throws.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Pi;

/// <summary>One normalized ask_user_question option.</summary>
public sealed record PiUserQuestionOption(string Label, string Description);

/// <summary>One normalized ask_user_question question.</summary>
public sealed record PiUserQuestion(
    string Question,
    string Header,
    bool MultiSelect,
    IReadOnlyList<PiUserQuestionOption> Options);

/// <summary>One pending Pi user-input request surfaced as a CLI message.</summary>
public sealed record PiUserInputRequest(
    string RequestId,
    string ToolCallId,
    IReadOnlyList<PiUserQuestion> Questions)
{
    public const string MessageType = "extension_ui_request";
    public const string QuestionToolName = "ask_user_question";
    public const int WireVersion = 1;
    public const string WireMarker = "tallatia:ask_user_question:v1";

    public static bool TryFromCliMessage(CliMessage message, out PiUserInputRequest? request)
    {
        request = null;
        ArgumentNullException.ThrowIfNull(message);

        JsonElement raw = message.Content;
        // The type must match ordinally, and the content must be an object with method "input", a
        // non-empty string id and a string title, which may be empty.
        if (!string.Equals(message.Type, MessageType, StringComparison.Ordinal) ||
            raw.ValueKind != JsonValueKind.Object ||
            ReadString(raw, "method") != "input" ||
            ReadString(raw, "id") is not { Length: > 0 } id ||
            ReadString(raw, "title") is not { } title)
        {
            return false;
        }

        return TryParseDialogTitle(id, title, out request);
    }

    internal static bool TryParseDialogTitle(
        string requestId,
        string title,
        out PiUserInputRequest? request)
    {
        request = null;
        // The first line of the title, once trimmed, must equal the marker, and a title with no
        // newline is rejected. For "tallatia:ask_user_question:v1\n{...}" the newline is at index
        // 29, so the JSON is read from index 30.
        int marker = title.IndexOf('\n');
        if (marker < 0 ||
            title.AsSpan(0, marker).Trim().CompareTo(WireMarker.AsSpan(), StringComparison.Ordinal) != 0)
        {
            return false;
        }

        JsonDocument document;
        try
        {
            // Only JsonException is caught, so text after the marker that is not valid JSON simply
            // makes the title unrecognized.
            document = JsonDocument.Parse(title.AsMemory(marker + 1));
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("questions", out JsonElement questions) ||
                questions.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var normalized = new List<PiUserQuestion>();
            // A question without a non-empty question string, or an option without a string label,
            // rejects the whole request rather than being skipped. An empty questions array is
            // accepted and yields a request with no questions.
            foreach (JsonElement item in questions.EnumerateArray())
            {
                if (ReadString(item, "question") is not { Length: > 0 } text)
                {
                    return false;
                }

                var options = new List<PiUserQuestionOption>();
                // Missing or non-array options leave the question with an empty option list.
                if (item.TryGetProperty("options", out JsonElement rawOptions) &&
                    rawOptions.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement option in rawOptions.EnumerateArray())
                    {
                        if (ReadString(option, "label") is not { } label)
                        {
                            return false;
                        }

                        options.Add(new PiUserQuestionOption(
                            label,
                            ReadString(option, "description") ?? string.Empty));
                    }
                }

                normalized.Add(new PiUserQuestion(
                    text,
                    ReadString(item, "header") ?? string.Empty,
                    item.TryGetProperty("multiSelect", out JsonElement multi) &&
                        multi.ValueKind == JsonValueKind.True,
                    options));
            }

            // The request id stands in when toolCallId is missing, not a string or empty.
            string toolCallId = ReadString(root, "toolCallId") is { Length: > 0 } supplied
                ? supplied
                : requestId;
            request = new PiUserInputRequest(requestId, toolCallId, normalized);
            return true;
        }
    }

    /// <summary>
    /// Returns null when the element is not an object, lacks the property or holds a non-string, so
    /// callers test with null checks and patterns.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
        => element.ValueKind is JsonValueKind.Object &&
            element.TryGetProperty(propertyName, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
}

/// <summary>Normalized answers to a user-input request.</summary>
public sealed record PiUserInputResponse(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Answers)
{
    internal string ToDialogValue()
    {
        var answers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, IReadOnlyList<string>> item in Answers)
        {
            // Multiple answers are joined into one string, so ["A", "B"] becomes "A, B" and an
            // empty list becomes an empty string.
            answers[item.Key] = string.Join(", ", item.Value);
        }

        // The result has the form {"answers":{"key":"joined text"}}.
        return JsonSerializer.Serialize(new Dictionary<string, object?> { ["answers"] = answers });
    }
}
