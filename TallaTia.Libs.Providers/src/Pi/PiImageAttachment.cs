namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// A user-supplied image attached to a Pi prompt turn, carried as raw bytes plus its media type.
/// </summary>
public sealed record PiImageAttachment(string MediaType, byte[] Bytes);
