namespace TallaTia.Libs.Providers.Omp;

using System.Text.Json.Serialization;

/// <summary>
/// A user-supplied image attached to an Oh My Pi prompt turn, carried as raw bytes plus
/// its media type.
/// </summary>
public sealed record OmpImageAttachment(string MediaType, [property: JsonIgnore] byte[] Bytes)
{
    /// <summary>Raw byte count of <see cref="Bytes"/>.</summary>
    public int ByteLength => Bytes.Length;

    /// <inheritdoc />
    public override string ToString() =>
        $"OmpImageAttachment {{ MediaType = {MediaType}, ByteLength = {Bytes.Length} }}";
}
