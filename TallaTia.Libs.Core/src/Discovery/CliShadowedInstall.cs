namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// A candidate that lost to the resolved executable, with its version probe failure if it was
/// probed.
/// </summary>
public sealed record CliShadowedInstall(
    string Path,
    CliDiscoverySource Source,
    CliInstallKind InstallKind,
    CliVersionProbeFailure? VersionFailure);
