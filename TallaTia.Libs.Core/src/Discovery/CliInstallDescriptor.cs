namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// What discovery needs to know about one CLI; a host builds one per CLI.
/// </summary>
public sealed record CliInstallDescriptor(
    string ProviderName,
    IReadOnlyList<string> ExecutableCandidates)
{
    public IReadOnlyList<CliInstallStrategy> InstallStrategies { get; init; } = [];

    /// <summary>
    /// Tried in order by the version probe; with none, no version is read.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> VersionArgumentSets { get; init; } = [];

    public CliPackagedBinaryLayout? PackagedBinaryLayout { get; init; }

    /// <summary>
    /// The npm package name, which may be scoped ("@scope/name").
    /// </summary>
    public string? NpmPackage { get; init; }

    public CliWindowsExecutablePolicy WindowsExecutablePolicy { get; init; }
}
