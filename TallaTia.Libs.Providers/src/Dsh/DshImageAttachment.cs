/*
 * One chat image, with the manifest line used when it is not inlined.
 */
namespace TallaTia.Libs.Providers.Dsh;

public sealed record DshImageAttachment(
    string ImageId,
    string MediaType,
    byte[] Bytes,
    string ManifestLine);
