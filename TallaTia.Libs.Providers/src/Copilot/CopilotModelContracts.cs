using System.Text.Json;
using System.Text.Json.Serialization;

namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// A closed set of native Fusion quality tiers exposed by the Copilot SDK/CLI.
/// </summary>
[JsonConverter(typeof(CopilotFusionTierJsonConverter))]
public enum CopilotFusionTier
{
    /// <summary>The official standard Fusion tier.</summary>
    Standard,

    /// <summary>The official high Fusion tier.</summary>
    High,

    /// <summary>The official maximum Fusion tier.</summary>
    Max
}

/// <summary>
/// Serializes Fusion tiers as CLI wire tokens while preserving .NET enum names.
/// </summary>
public sealed class CopilotFusionTierJsonConverter : JsonConverter<CopilotFusionTier>
{
    /// <summary>
    /// Matching is exact and case-sensitive: "High" or " high" are rejected, and tier is left as
    /// Standard on failure.
    /// </summary>
    public static bool TryParseWireValue(string? value, out CopilotFusionTier tier)
    {
        tier = value switch
        {
            "standard" => CopilotFusionTier.Standard,
            "high" => CopilotFusionTier.High,
            "max" => CopilotFusionTier.Max,
            _ => default
        };
        return value is "standard" or "high" or "max";
    }

    /// <summary>
    /// Values outside the three members, such as integer casts, throw rather than writing a number.
    /// </summary>
    public static string ToWireValue(CopilotFusionTier value) => value switch
    {
        CopilotFusionTier.Standard => "standard",
        CopilotFusionTier.High => "high",
        CopilotFusionTier.Max => "max",
        _ => throw new JsonException("Fusion tier must be one of standard, high, or max.")
    };

    public override CopilotFusionTier Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numeric tokens are rejected, so the enum cannot be read from its underlying integer.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Fusion tier must be a string: standard, high, or max.");
        }

        return TryParseWireValue(reader.GetString(), out var tier)
            ? tier
            : throw new JsonException("Fusion tier must be one of standard, high, or max.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        CopilotFusionTier value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(ToWireValue(value));
    }
}

/// <summary>
/// Represents an inline image attachment sent directly in the ACP prompt.
/// </summary>
public sealed record CopilotImageAttachment(
    string MediaType,
    [property: JsonIgnore] ReadOnlyMemory<byte> Data,
    string? FileName = null)
{
    /// <summary>
    /// Reports only the byte length so logging a record never prints the image data; Data is also
    /// excluded from JSON.
    /// </summary>
    public override string ToString() =>
        $"CopilotImageAttachment {{ MediaType = {MediaType}, FileName = {FileName ?? "null"}, ByteLength = {Data.Length} }}";
}

/// <summary>
/// Models the configured image-input capability for a specific OpenAI-compatible target.
/// </summary>
public sealed record CopilotModelImageCapability(
    bool SupportsVision,
    int? MaxPromptImages = null,
    int? MaxPromptImageSize = null,
    IReadOnlyList<string>? SupportedMediaTypes = null);
