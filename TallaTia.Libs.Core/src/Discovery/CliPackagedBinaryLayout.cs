namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// The npm platform packages that carry a CLI's native binary; the first target whose binary
/// exists is used.
/// </summary>
public sealed record CliPackagedBinaryLayout(IReadOnlyList<CliPackagedBinaryTarget> Targets);

/// <summary>
/// One platform package, which may be scoped ("@scope/name"), and the binary's path inside it.
/// </summary>
public sealed record CliPackagedBinaryTarget(string PlatformPackage, string BinaryPath);
