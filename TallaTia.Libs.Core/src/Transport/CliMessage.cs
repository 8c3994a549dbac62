using System.Text.Json;

namespace TallaTia.Libs.Core.Transport;

/// <summary>
/// One message read from or written to an agent CLI: its type and the whole wire object as JSON.
/// </summary>
public sealed record CliMessage(string Type, JsonElement Content);
