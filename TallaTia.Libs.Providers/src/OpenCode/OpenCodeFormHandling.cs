using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Typed OpenCode question/permission event envelope parsing and classification.
/// </summary>
public sealed class OpenCodeEventEnvelope
{
    /// <summary>
    /// Gets the OpenCode SSE event name.
    /// </summary>
    public string? EventName { get; init; }

    /// <summary>
    /// Gets the parsed JSON event payload.
    /// </summary>
    public JsonElement Data { get; init; }

    /// <summary>
    /// Gets the OpenCode event type.
    /// </summary>
    public string? EventType => TryGetString(Data, "type");

    /// <summary>
    /// Gets the source OpenCode session ID when the event includes one.
    /// </summary>
    public string? SessionId
    {
        get
        {
            if (Data.ValueKind != JsonValueKind.Object
                || !Data.TryGetProperty("data", out var payload)
                || payload.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The top-level data.sessionID wins. The form's sessionID is used only when that is
            // missing or not a string.
            return TryGetString(payload, "sessionID")
                ?? (payload.TryGetProperty("form", out var form)
                    ? TryGetString(form, "sessionID")
                    : null);
        }
    }

    /// <summary>
    /// Gets the typed OpenCode form when the event contains one.
    /// </summary>
    public OpenCodeFormInfo? Form
    {
        get
        {
            // Payload returns the data element whatever its kind, and TryGetProperty throws on any
            // non-object element, including default, so the kind check must come first.
            if (Payload.ValueKind != JsonValueKind.Object
                || !Payload.TryGetProperty("form", out var form)
                || form.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A form whose members have the wrong JSON type, such as fields given as a string,
            // throws JsonException and is reported as no form, the same as an absent one. The form
            // is deserialized again on every read, so callers that use it more than once should
            // hold the result.
            try
            {
                return JsonSerializer.Deserialize<OpenCodeFormInfo>(
                    form,
                    OpenCodeFormJson.Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Gets the event payload body.
    /// </summary>
    public JsonElement Payload
    {
        get
        {
            if (Data.ValueKind == JsonValueKind.Object
                && Data.TryGetProperty("data", out var payload))
            {
                return payload;
            }

            // default has ValueKind Undefined, so callers must check ValueKind before reading it.
            // A data value that is present but not an object is returned as is.
            return default;
        }
    }

    private static string? TryGetString(JsonElement element, string propertyName)
    {
        // A non-object element, a missing property or a non-string value such as a number all
        // yield null, because GetString throws for kinds other than String and Null.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }
}

/// <summary>
/// One OpenCode form option.
/// </summary>
public sealed class OpenCodeFormOption
{
    /// <summary>
    /// Gets the submitted option value.
    /// </summary>
    [JsonPropertyName("value")]
    public string? Value { get; init; }

    /// <summary>
    /// Gets the display label.
    /// </summary>
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    /// <summary>
    /// Gets the optional display description.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

/// <summary>
/// One OpenCode form field.
/// </summary>
public sealed class OpenCodeFormField
{
    /// <summary>
    /// Gets the answer key.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Gets the field title.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// Gets the field description.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// Gets the field type.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>
    /// Gets whether the field accepts custom text.
    /// </summary>
    [JsonPropertyName("custom")]
    public bool Custom { get; init; }

    /// <summary>
    /// Gets the selectable options.
    /// </summary>
    [JsonPropertyName("options")]
    public List<OpenCodeFormOption> Options { get; init; } = [];
}

/// <summary>
/// OpenCode form tool metadata reference.
/// </summary>
public sealed class OpenCodeFormToolReference
{
    /// <summary>
    /// Gets the message ID.
    /// </summary>
    [JsonPropertyName("messageID")]
    public string? MessageId { get; init; }

    /// <summary>
    /// Gets the tool call ID.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }
}

/// <summary>
/// OpenCode form metadata.
/// </summary>
public sealed class OpenCodeFormMetadata
{
    /// <summary>
    /// Gets the form kind.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    /// <summary>
    /// Gets the optional tool reference.
    /// </summary>
    [JsonPropertyName("tool")]
    public OpenCodeFormToolReference? Tool { get; init; }
}

/// <summary>
/// Typed OpenCode form carried by question and permission events.
/// </summary>
public sealed class OpenCodeFormInfo
{
    /// <summary>
    /// Gets the form ID.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Gets the source OpenCode session ID.
    /// </summary>
    [JsonPropertyName("sessionID")]
    public string? SessionId { get; init; }

    /// <summary>
    /// Gets the form title.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// Gets the form kind.
    /// </summary>
    [JsonIgnore]
    public string? Kind => Metadata?.Kind;

    /// <summary>
    /// Gets the form fields.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<OpenCodeFormField> Fields { get; init; } = [];

    /// <summary>
    /// Gets the optional metadata.
    /// </summary>
    [JsonPropertyName("metadata")]
    public OpenCodeFormMetadata? Metadata { get; init; }

    /// <summary>
    /// Gets the raw form lifecycle state.
    /// </summary>
    [JsonPropertyName("state")]
    public JsonElement? State { get; init; }

    /// <summary>
    /// Gets the normalized lifecycle state name.
    /// </summary>
    [JsonIgnore]
    public string? StateName => State is { ValueKind: JsonValueKind.Object } value
        && value.TryGetProperty("status", out var status)
        && status.ValueKind == JsonValueKind.String
            ? status.GetString()
            : State is { ValueKind: JsonValueKind.String } direct
                ? direct.GetString()
                : null;
}

/// <summary>
/// Answer submission for an OpenCode form.
/// </summary>
public sealed class OpenCodeFormReplyRequest
{
    /// <summary>
    /// Gets field key/value answers to submit.
    /// </summary>
    [JsonPropertyName("answer")]
    public IReadOnlyDictionary<string, object?> Answer { get; init; } =
        new Dictionary<string, object?>(StringComparer.Ordinal);
}

internal static class OpenCodeFormJson
{
    /// <summary>
    /// Web defaults plus case-insensitive matching, so "sessionId" and "sessionID" both bind. One
    /// shared instance is kept because options cache type metadata and become read-only after first
    /// use.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };
}
