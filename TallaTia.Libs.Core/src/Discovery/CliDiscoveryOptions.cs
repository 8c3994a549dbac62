namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Per-call discovery settings.
/// </summary>
public sealed record CliDiscoveryOptions
{
    /// <summary>
    /// The environment to search with; when null, the runtime environment resolver's, else the
    /// process's own. A null value marks a variable as unset.
    /// </summary>
    public IReadOnlyDictionary<string, string?>? EnvironmentVariables { get; init; }

    /// <summary>
    /// A path or name the host configured; it is tried before any search.
    /// </summary>
    public string? ConfiguredExecutablePath { get; init; }

    public bool VerifyVersion { get; init; } = true;

    /// <summary>
    /// The limit for each version command; null means <see cref="CliVersionProbe.DefaultTimeout"/>.
    /// </summary>
    public TimeSpan? VersionProbeTimeout { get; init; }
}
