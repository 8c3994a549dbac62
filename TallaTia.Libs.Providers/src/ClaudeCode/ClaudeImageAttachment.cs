namespace TallaTia.Libs.Providers.ClaudeCode;

using System.Text.Json.Serialization;

/// <summary>
/// Raw image bytes with the media type reported by the caller.
/// <see cref="Data"/> is excluded from JSON serialization.
/// </summary>
public sealed record ClaudeImageAttachment(string MediaType, [property: JsonIgnore] ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// The media type check ignores case, so "IMAGE/PNG" is accepted, and the stored MediaType
    /// keeps the caller's casing.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedMediaTypes = ["image/png", "image/jpeg", "image/gif", "image/webp"];

    public static bool IsSupportedMediaType(string? mediaType) =>
        mediaType is not null &&
        SupportedMediaTypes.Any(supported => string.Equals(supported, mediaType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Logs only the byte length, never the bytes themselves.
    /// </summary>
    public override string ToString() =>
        $"ClaudeImageAttachment {{ MediaType = {MediaType}, ByteLength = {Data.Length} }}";
}
