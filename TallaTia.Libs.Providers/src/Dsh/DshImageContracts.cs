/*
 * Image input support states, plus the reason codes used when an image cannot be delivered:
 * connection not advertising support, unsupported media type, size or count limits, or inline
 * rejection.
 */
namespace TallaTia.Libs.Providers.Dsh;

public enum DshImageInputState
{
    Supported,
    NotAdvertised,
    Unknown,
}

internal static class DshImageDeliveryReasons
{
    public const string ConnectionNotAdvertised = "connection_not_advertised";
    public const string UnsupportedMediaType = "unsupported_media_type";
    public const string ImageTooLarge = "image_too_large";
    public const string ImageCountLimit = "image_count_limit";
    public const string TotalSizeLimit = "total_size_limit";
    public const string InlineRejected = "inline_rejected";
}
