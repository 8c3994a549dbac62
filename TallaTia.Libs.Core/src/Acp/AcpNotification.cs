using System.Text.Json;

namespace TallaTia.Libs.Core.Acp;

/// <summary>
/// One ACP notification: its method and its params.
/// </summary>
public sealed record AcpNotification(string Method, JsonElement Parameters);
