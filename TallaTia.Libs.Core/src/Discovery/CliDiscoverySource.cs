namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Where a discovered executable was found; None for a result that found nothing.
/// </summary>
public enum CliDiscoverySource
{
    None,
    Configured,
    AgentCliPath,
    Path,
    WellKnownLocation,
}
