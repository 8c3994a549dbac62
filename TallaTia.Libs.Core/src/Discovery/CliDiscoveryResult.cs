/*
 * Holds the outcome of looking up one provider's command-line executable: the resolved path and
 * how it was found, the install kind, the version or why probing it failed, every location
 * checked, shadowed installs and skipped command scripts.
 */
namespace TallaTia.Libs.Core.Discovery;

public sealed record CliDiscoveryResult
{
    public CliDiscoveryResult(string ProviderName)
    {
        this.ProviderName = ProviderName;
        // The lists start empty rather than null, so callers can enumerate them without null
        // checks unless an initializer replaces them.
        ProbedLocations = Array.Empty<string>();
        ShadowedInstalls = Array.Empty<CliShadowedInstall>();
        SkippedCommandScripts = Array.Empty<string>();
    }

    public string ProviderName { get; init; }

    /// <summary>
    /// Being found depends only on ResolvedPath; a set NotFoundReason or a missing Version does not
    /// change it.
    /// </summary>
    public bool IsFound => ResolvedPath is not null;

    public string? ResolvedPath { get; init; }

    public CliDiscoverySource Source { get; init; }

    public CliInstallKind InstallKind { get; init; }

    public string? Version { get; init; }

    public CliVersionProbeFailure? VersionFailure { get; init; }

    public IReadOnlyList<string> ProbedLocations { get; init; }

    public IReadOnlyList<CliShadowedInstall> ShadowedInstalls { get; init; }

    public CliExecutableNotFoundReason? NotFoundReason { get; init; }

    public IReadOnlyList<string> SkippedCommandScripts { get; init; }

    /// <summary>
    /// Lets a positional pattern such as `var (name) = result` pull out just the provider name.
    /// </summary>
    public void Deconstruct(out string ProviderName)
    {
        ProviderName = this.ProviderName;
    }
}
