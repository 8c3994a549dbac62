using System.Text.Json;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Response returned by OpenCode's session interruption endpoint.
/// </summary>
public sealed class OpenCodeSessionInterruptResponse
{
    /// <summary>
    /// Gets a value indicating whether OpenCode accepted the interruption.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("interrupted")]
    public bool Interrupted { get; init; }
}
