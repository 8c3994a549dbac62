/*
 * Finds local installs of the CLI a descriptor describes, without running them unless version
 * checks are on. It builds one environment snapshot and a string comparer from the platform, which
 * every later step shares. Candidate paths come from a configured path, PATH lookups and each
 * strategy's well-known directories, and are deduplicated by full path. They are then filtered or
 * reordered by the Windows script policy and by provider policy, and each is tagged with an
 * install kind. Candidates are optionally version-probed in order: the first with a version wins,
 * and the rest are reported as shadowed.
 */
using System.Diagnostics.CodeAnalysis;
using TallaTia.Libs.Core.Environment;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Discovers local command-line tools without executing installer scripts or network installers.
/// </summary>
public sealed class CliDiscoveryService
{
    /// <summary>
    /// Directories listed here, split on the platform path separator, relabel PATH hits found
    /// directly inside them as AgentCliPath. They also appear among the probed locations.
    /// </summary>
    private const string AgentCliPathVariable = "TALLATIA_AGENT_CLI_PATH";
    private const string PathVariable = "PATH";
    /// <summary>
    /// Provider names are compared ordinally in ApplyProviderPolicy, so a descriptor whose name
    /// differs only in case gets no provider-specific policy.
    /// </summary>
    private const string CopilotProviderName = "Copilot";
    private const string KiroProviderName = "Kiro";

    private readonly CliExecutableResolver _executableResolver;
    private readonly CliProcessManager _processManager;
    /// <summary>
    /// Used only when the options supply no environment variables; when this is also null, the
    /// current process environment is read.
    /// </summary>
    private readonly IRuntimeEnvironmentResolver? _runtimeEnvironmentResolver;
    /// <summary>
    /// Called once per DiscoverAsync. The public constructor passes CurrentPlatform, and the
    /// internal one lets another platform be supplied.
    /// </summary>
    private readonly Func<CliPlatform> _platform;

    /// <summary>
    /// Initializes a discovery service with the supplied metadata-only collaborators.
    /// </summary>
    public CliDiscoveryService(
        CliExecutableResolver executableResolver,
        CliProcessManager processManager,
        IRuntimeEnvironmentResolver? runtimeEnvironmentResolver = null)
        : this(executableResolver, processManager, runtimeEnvironmentResolver, CurrentPlatform)
    {
    }

    /// <summary>
    /// The resolver and process manager are required, while the environment resolver may be null.
    /// </summary>
    internal CliDiscoveryService(
        CliExecutableResolver executableResolver,
        CliProcessManager processManager,
        IRuntimeEnvironmentResolver? runtimeEnvironmentResolver,
        Func<CliPlatform> platform)
    {
        _executableResolver = executableResolver ?? throw new ArgumentNullException(nameof(executableResolver));
        _processManager = processManager ?? throw new ArgumentNullException(nameof(processManager));
        _runtimeEnvironmentResolver = runtimeEnvironmentResolver;
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    /// <summary>
    /// Discovers one CLI. Library callers can bypass this and inspect cached descriptors directly.
    /// </summary>
    public async Task<CliDiscoveryResult> DiscoverAsync(
        CliInstallDescriptor descriptor,
        CliDiscoveryOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        options ??= new CliDiscoveryOptions();
        cancellationToken.ThrowIfCancellationRequested();

        // On Windows, paths and variable names match case-insensitively, so "C:\Tools\a.exe" and
        // "c:\tools\A.EXE" collapse to one candidate. Elsewhere they stay distinct.
        var platform = _platform();
        var comparer = platform == CliPlatform.Windows
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var environment = await ResolveEnvironmentAsync(options, comparer, cancellationToken)
            .ConfigureAwait(false);
        var variants = GetExecutableNames(descriptor);
        var strategies = GetApplicableStrategies(descriptor, platform, environment);
        // Built from directory lists independently of the candidates, so it records where lookups
        // were attempted, not where files were found.
        var probedLocations = BuildProbedLocations(options, variants, environment, strategies, comparer);
        // List order is priority order: the configured path, then PATH results per executable
        // name, then well-known directories per strategy.
        var candidates = CollectCandidates(options, variants, environment, strategies, comparer);
        var skippedScripts = new List<string>();
        // May drop script candidates and insert packaged binaries. skippedScripts is filled as a
        // side effect and later decides the not-found reason.
        candidates = ApplyWindowsExecutablePolicy(
            descriptor, platform, environment, candidates, comparer, skippedScripts);
        // Runs after the Windows policy, so provider rules also see packaged binaries that were
        // inserted there.
        candidates = ApplyProviderPolicy(descriptor.ProviderName, options, candidates, comparer);

        if (candidates.Count == 0)
        {
            return new CliDiscoveryResult(descriptor.ProviderName)
            {
                ProbedLocations = probedLocations,
                // Native fallback exhausted after scripts were skipped, so the failure
                // is about the policy, not absence of files. Report it as such
                // instead of claiming there was nothing on PATH to find.
                NotFoundReason = skippedScripts.Count > 0
                    ? CliExecutableNotFoundReason.OnlyCommandScriptsFound
                    : CliExecutableNotFoundReason.NotFound,
                SkippedCommandScripts = skippedScripts,
            };
        }

        // Classification runs only on surviving candidates, because it touches the file system
        // (link resolution, directory checks).
        var attributed = candidates
            .Select(candidate => candidate with
            {
                InstallKind = ClassifyInstallKind(candidate.Path, descriptor, strategies, comparer, platform),
            })
            .ToArray();

        // Without verification the first candidate wins. Version and VersionFailure stay null, and
        // every shadowed entry gets a null failure.
        if (!options.VerifyVersion)
        {
            return BuildResult(
                descriptor,
                attributed,
                0,
                null,
                null,
                new CliVersionProbeFailure?[attributed.Length],
                probedLocations,
                skippedScripts);
        }

        // Probes run one at a time in candidate order and stop at the first usable version.
        // Example: with candidates [A, B, C], A fails and B reports "1.2.0". B wins, failures
        // holds A's failure and B's own Failure value, and C is never probed, so its slot stays
        // null.
        var probe = new CliVersionProbe(_processManager, options.VersionProbeTimeout);
        var failures = new CliVersionProbeFailure?[attributed.Length];
        for (var index = 0; index < attributed.Length; index++)
        {
            var probeResult = await probe.ProbeVersionAsync(
                    attributed[index].Path, descriptor.VersionArgumentSets, environment, cancellationToken)
                .ConfigureAwait(false);
            failures[index] = probeResult.Failure;
            // A version that is empty or whitespace counts as no version, and the next candidate
            // is probed.
            if (!string.IsNullOrWhiteSpace(probeResult.Version))
            {
                return BuildResult(
                    descriptor,
                    attributed,
                    index,
                    probeResult.Version,
                    CliVersionProbeFailure.None,
                    failures,
                    probedLocations,
                    skippedScripts);
            }
        }

        // When every probe fails, the first candidate still wins with no version, and the failure
        // shown is its own.
        return BuildResult(
            descriptor,
            attributed,
            0,
            null,
            failures[0],
            failures,
            probedLocations,
            skippedScripts);
    }

    /// <summary>
    /// Sequentially discovers all descriptors; one missing CLI never aborts many.
    /// </summary>
    public async Task<IReadOnlyList<CliDiscoveryResult>> DiscoverAllAsync(
        IEnumerable<CliInstallDescriptor> descriptors,
        CliDiscoveryOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Descriptors are awaited one after another with the same options and token. A missing CLI
        // yields a not-found result rather than an exception, so the loop carries on. A thrown
        // exception, such as cancellation, ends it.
        ArgumentNullException.ThrowIfNull(descriptors);
        var results = new List<CliDiscoveryResult>();
        foreach (var descriptor in descriptors)
        {
            results.Add(await DiscoverAsync(descriptor, options, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    /// <summary>
    /// Any operating system other than Windows or macOS is treated as Linux.
    /// </summary>
    internal static CliPlatform CurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return CliPlatform.Windows;
        }

        return OperatingSystem.IsMacOS() ? CliPlatform.MacOS : CliPlatform.Linux;
    }

    /// <summary>
    /// Precedence is explicit option variables, then the runtime resolver, then the process
    /// environment.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string?>> ResolveEnvironmentAsync(
        CliDiscoveryOptions options,
        StringComparer comparer,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string?> source;
        if (options.EnvironmentVariables is not null)
        {
            source = options.EnvironmentVariables;
        }
        else if (_runtimeEnvironmentResolver is not null)
        {
            source = await _runtimeEnvironmentResolver.ResolveAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            source = ReadProcessEnvironment();
        }

        // Re-keys the source with the platform comparer, so a lookup of "PATH" finds "Path" on
        // Windows. Keys that differ only in case collapse, and the later one overwrites the
        // earlier.
        var effective = new Dictionary<string, string?>(comparer);
        foreach (var pair in source)
        {
            effective[pair.Key] = pair.Value;
        }

        return effective;
    }

    /// <summary>
    /// Non-string keys are skipped and non-string values become null. ResolveEnvironmentAsync later
    /// re-keys the result with the platform comparer.
    /// </summary>
    private static Dictionary<string, string?> ReadProcessEnvironment()
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
        {
            if (entry.Key is string key)
            {
                result[key] = entry.Value as string;
            }
        }

        return result;
    }

    private static IReadOnlyList<string> GetExecutableNames(CliInstallDescriptor descriptor)
    {
        // Blank names are dropped, names are trimmed, and exact duplicates are removed. Removal is
        // ordinal, so "tool" and "TOOL" both survive even on Windows.
        return descriptor.ExecutableCandidates
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private static IReadOnlyList<ApplicableStrategy> GetApplicableStrategies(
        CliInstallDescriptor descriptor,
        CliPlatform platform,
        IReadOnlyDictionary<string, string?> environment)
    {
        // Strategies that do not apply to the platform are discarded. Each kept strategy's
        // directories are resolved once here and reused for candidate collection, probed locations
        // and install-kind classification.
        return descriptor.InstallStrategies
            .Where(strategy => strategy.AppliesTo(platform))
            .Select(strategy => new ApplicableStrategy(
                strategy,
                strategy.GetWellKnownDirectories(platform, environment)))
            .ToArray();
    }

    private List<Candidate> CollectCandidates(
        CliDiscoveryOptions options,
        IReadOnlyList<string> executableNames,
        IReadOnlyDictionary<string, string?> environment,
        IReadOnlyList<ApplicableStrategy> strategies,
        StringComparer comparer)
    {
        var candidates = new List<Candidate>();
        var paths = new HashSet<string>(comparer);
        var agentDirectories = SplitDirectories(GetValue(environment, AgentCliPathVariable));

        // A configured path is resolved against the environment and added first, so it leads the
        // list unless a later policy moves or drops it.
        if (!string.IsNullOrWhiteSpace(options.ConfiguredExecutablePath))
        {
            var resolved = _executableResolver.ResolveExecutablePath(
                options.ConfiguredExecutablePath!, environment);
            AddCandidate(candidates, paths, resolved, CliDiscoverySource.Configured);
        }

        foreach (var executableName in executableNames)
        {
            foreach (var path in _executableResolver.ResolveExecutablePaths(executableName, environment))
            {
                // A PATH hit whose parent directory is one of the agent directories is labeled
                // AgentCliPath; every other PATH hit is labeled Path.
                var source = IsInDirectories(path, agentDirectories, comparer)
                    ? CliDiscoverySource.AgentCliPath
                    : CliDiscoverySource.Path;
                AddCandidate(candidates, paths, path, source);
            }
        }

        // A file already found on PATH keeps its PATH source here, because AddCandidate keeps the
        // first occurrence of each full path.
        foreach (var strategy in strategies)
        {
            foreach (var executableName in executableNames)
            {
                foreach (var path in _executableResolver.ResolveExecutablePathsInDirectories(
                             executableName, strategy.Directories, environment))
                {
                    AddCandidate(candidates, paths, path, CliDiscoverySource.WellKnownLocation);
                }
            }
        }

        return candidates;
    }

    private static void AddCandidate(
        List<Candidate> candidates,
        HashSet<string> seen,
        string? path,
        CliDiscoverySource source)
    {
        // A null or blank path means the resolver found nothing, so it is ignored.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // GetFullPath resolves relative paths against the current directory before deduplication.
        // The first occurrence wins both position and source.
        var fullPath = System.IO.Path.GetFullPath(path);
        if (seen.Add(fullPath))
        {
            candidates.Add(new Candidate(fullPath, source, CliInstallKind.Unknown));
        }
    }

    private List<Candidate> ApplyWindowsExecutablePolicy(
        CliInstallDescriptor descriptor,
        CliPlatform platform,
        IReadOnlyDictionary<string, string?> environment,
        List<Candidate> candidates,
        StringComparer comparer,
        List<string> skippedScripts)
    {
        // Applies only on Windows, and only when the resolver reports a Windows policy for the
        // descriptor.
        if (platform != CliPlatform.Windows || !CliExecutableResolver.HasWindowsPolicy(descriptor))
        {
            return candidates;
        }

        // Scripts are non-configured candidates without an .exe extension. A configured path is
        // never treated as a script.
        var scripts = candidates
            .Where(candidate => candidate.Source != CliDiscoverySource.Configured && !IsNativeExecutable(candidate.Path))
            .ToList();
        var requireNative = descriptor.WindowsExecutablePolicy == CliWindowsExecutablePolicy.RequireNative;
        // Under RequireNative, scripts are removed by record equality and their paths recorded as
        // skipped; otherwise every candidate is kept.
        var result = requireNative
            ? candidates.Where(candidate => !scripts.Contains(candidate)).ToList()
            : [.. candidates];
        if (requireNative)
        {
            skippedScripts.AddRange(scripts.Select(candidate => candidate.Path));
        }

        if (descriptor.PackagedBinaryLayout is null)
        {
            return result;
        }

        var layout = descriptor.PackagedBinaryLayout;
        var packaged = new List<Candidate>();
        var packagedPaths = new HashSet<string>(comparer);
        // Packaged binaries are looked for beside each script's directory and inherit that
        // script's source. Those found under npm prefix directories are labeled WellKnownLocation.
        foreach (var script in scripts)
        {
            var scriptDirectory = System.IO.Path.GetDirectoryName(script.Path);
            if (scriptDirectory is null)
            {
                continue;
            }

            var path = _executableResolver.FindPackagedBinary(layout, scriptDirectory);
            AddCandidate(packaged, packagedPaths, path, script.Source);
        }

        foreach (var prefix in _executableResolver.GetNpmPrefixDirectories(descriptor, environment))
        {
            var path = _executableResolver.FindPackagedBinary(layout, prefix);
            AddCandidate(packaged, packagedPaths, path, CliDiscoverySource.WellKnownLocation);
        }

        // Without RequireNative, packaged binaries go just before the first script so they outrank
        // it. Example: [configured x.cmd, a.cmd, b.exe] with packaged p.exe becomes [x.cmd, p.exe,
        // a.cmd, b.exe]. Under RequireNative they are appended.
        var insertAt = requireNative
            ? result.Count
            : result.FindIndex(candidate => candidate.Source != CliDiscoverySource.Configured && !IsNativeExecutable(candidate.Path));
        // FindIndex returns -1 when no script remains, so packaged binaries are appended.
        if (insertAt < 0)
        {
            insertAt = result.Count;
        }

        // A packaged path that is already a candidate is not added again and keeps its existing
        // position.
        var existing = result.Select(candidate => candidate.Path).ToHashSet(comparer);
        result.InsertRange(insertAt, packaged.Where(candidate => !existing.Contains(candidate.Path)));
        return result;
    }

    /// <summary>
    /// Only the .exe extension counts as native; .cmd, .bat, .ps1 and extensionless files are all
    /// treated as scripts.
    /// </summary>
    private static bool IsNativeExecutable(string path) =>
        string.Equals(System.IO.Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);

    private static List<Candidate> ApplyProviderPolicy(
        string providerName,
        CliDiscoveryOptions options,
        List<Candidate> candidates,
        StringComparer comparer)
    {
        // For Kiro, only paths the Kiro policy accepts are kept, in their existing order; this can
        // empty the list.
        if (string.Equals(providerName, KiroProviderName, StringComparison.Ordinal))
        {
            var accepted = KiroExecutablePathPolicy.SelectAcceptedPaths(
                    candidates.Select(candidate => candidate.Path))
                .ToHashSet(comparer);
            return candidates.Where(candidate => accepted.Contains(candidate.Path)).ToList();
        }

        // For Copilot without a configured path, the preferred path moves to the front. When it is
        // already first or absent, the order is unchanged, and a configured path is never
        // displaced.
        if (string.Equals(providerName, CopilotProviderName, StringComparison.Ordinal) &&
            string.IsNullOrWhiteSpace(options.ConfiguredExecutablePath))
        {
            var preferred = CopilotExecutablePathPolicy.SelectPreferredPath(
                candidates.Select(candidate => candidate.Path));
            var index = preferred is null
                ? -1
                : candidates.FindIndex(candidate => comparer.Equals(candidate.Path, preferred));
            if (index > 0)
            {
                var candidate = candidates[index];
                candidates.RemoveAt(index);
                candidates.Insert(0, candidate);
            }
        }

        return candidates;
    }

    private static CliInstallKind ClassifyInstallKind(
        string path,
        CliInstallDescriptor descriptor,
        IReadOnlyList<ApplicableStrategy> strategies,
        StringComparer comparer,
        CliPlatform platform)
    {
        // A reference check is enough here, because DiscoverAsync passes one of the two static
        // comparer instances.
        var comparison = comparer == StringComparer.OrdinalIgnoreCase
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The separator follows the target platform, not the running process, for directory
        // containment and npm markers.
        var separator = platform == CliPlatform.Windows ? '\\' : '/';
        var linkTarget = ResolveFinalLinkTarget(path);
        var layout = descriptor.PackagedBinaryLayout;
        // Checks run in this order: the packaged layout's platform package, then each strategy's
        // directories (matching the path or its final link target), then npm package markers for
        // Npm strategies. The first match decides, so strategy order matters.
        if (layout is not null && IsInsideLayoutPlatformPackage(path, layout, comparison))
        {
            return CliInstallKind.Npm;
        }

        foreach (var strategy in strategies)
        {
            foreach (var directory in strategy.Directories)
            {
                if (IsUnderDirectory(path, directory, separator, comparison) ||
                    linkTarget is not null && IsUnderDirectory(linkTarget, directory, separator, comparison))
                {
                    return strategy.Strategy.Kind;
                }
            }

            if (strategy.Strategy.Kind != CliInstallKind.Npm)
            {
                continue;
            }

            if (IsNpmInstall(path, linkTarget, descriptor.NpmPackage, separator, comparison))
            {
                return strategy.Strategy.Kind;
            }
        }

        return CliInstallKind.Unknown;
    }

    private static bool IsInsideLayoutPlatformPackage(
        string path,
        CliPackagedBinaryLayout layout,
        StringComparison comparison) =>
        layout.Targets.Any(target =>
        {
            // The scoped package name is rebuilt with the runtime separator, and a trailing
            // separator is added. Example: "@scope/pkg" gives "node_modules\@scope\pkg\" on
            // Windows, which requires the path to lie inside that package, not in a sibling whose
            // name merely starts the same.
            var segments = target.PlatformPackage.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var marker = $"node_modules{System.IO.Path.DirectorySeparatorChar}{string.Join(
                System.IO.Path.DirectorySeparatorChar, segments)}{System.IO.Path.DirectorySeparatorChar}";
            return path.Contains(marker, comparison);
        });

    private static bool IsNpmInstall(
        string path,
        string? linkTarget,
        string? npmPackage,
        char separator,
        StringComparison comparison)
    {
        // Without a package name, npm membership cannot be judged, so the check fails.
        if (string.IsNullOrWhiteSpace(npmPackage))
        {
            return false;
        }

        var segments = npmPackage.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var marker = $"node_modules{separator}{string.Join(separator, segments)}";
        // A link whose final target lies under node_modules/<package> counts as an npm install.
        if (linkTarget is not null && linkTarget.Contains(marker, comparison))
        {
            return true;
        }

        var directory = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        // Otherwise the check looks for a node_modules/<package> directory beside the executable
        // itself.
        return System.IO.Directory.Exists(System.IO.Path.Combine(
            new[] { directory, "node_modules" }.Concat(segments).ToArray()));
    }

    /// <summary>
    /// Returns the final target of a link, or null when the path is not a link or resolution throws
    /// an I/O or access error. Other exceptions propagate.
    /// </summary>
    private static string? ResolveFinalLinkTarget(string path)
    {
        try
        {
            return new System.IO.FileInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName;
        }
        catch (System.IO.IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return null;
    }

    private static bool IsUnderDirectory(
        string path,
        string directory,
        char separator,
        StringComparison comparison)
    {
        // Trailing separators are trimmed and one separator is appended, so "C:\tools" does not
        // match "C:\toolsX\a.exe". A directory made only of separators yields false.
        var normalized = directory.TrimEnd('/', '\\');
        return normalized.Length > 0 && path.StartsWith(normalized + separator, comparison);
    }

    private static bool IsInDirectories(
        string path,
        IReadOnlyList<string> directories,
        StringComparer comparer)
    {
        // Only the path's immediate parent is compared, after full-path normalization and trimming
        // the trailing separator; files in nested subdirectories do not match.
        if (directories.Count == 0)
        {
            return false;
        }

        var directory = System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        foreach (var candidateDirectory in directories)
        {
            var normalized = NormalizeDirectory(candidateDirectory);
            if (normalized is not null && comparer.Equals(normalized, System.IO.Path.TrimEndingDirectorySeparator(directory)))
            {
                return true;
            }
        }

        return false;
    }

    private static string? NormalizeDirectory(string directory)
    {
        try
        {
            return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(directory));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static IReadOnlyList<string> SplitDirectories(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        // Splits on ';' on Windows and ':' elsewhere, trimming entries and dropping empty ones.
        return value
            .Split(
                System.IO.Path.PathSeparator,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string? GetValue(
        IReadOnlyDictionary<string, string?> environment,
        string name)
    {
        // A missing variable and a variable whose value is null both yield null.
        return environment.TryGetValue(name, out var value) ? value : null;
    }

    private static IReadOnlyList<string> BuildProbedLocations(
        CliDiscoveryOptions options,
        IReadOnlyList<string> executableNames,
        IReadOnlyDictionary<string, string?> environment,
        IReadOnlyList<ApplicableStrategy> strategies,
        StringComparer comparer)
    {
        // Locations are kept in order: configured path, process directory, current directory,
        // agent directories, PATH, then strategy directories. Each directory is paired with every
        // executable name; for example, PATH "/a:/b" and name "tool" give "/a/tool" and "/b/tool".
        var locations = new List<string>();
        var seen = new HashSet<string>(comparer);

        void AddLocation(string? location)
        {
            // Only non-null strings reach this point: the configured path is checked first, and
            // Path.Combine does not return null. Entries are not passed through GetFullPath, so
            // different spellings of the same file can both appear.
            if (seen.Add(location!))
            {
                locations.Add(location!);
            }
        }

        if (!string.IsNullOrWhiteSpace(options.ConfiguredExecutablePath))
        {
            AddLocation(options.ConfiguredExecutablePath);
        }

        // Record the directory-derived locations that are actually probed.
        var directories = new List<string?>();
        var processDirectory = System.Environment.ProcessPath is { } processPath
            ? System.IO.Path.GetDirectoryName(processPath)
            : null;
        if (!string.IsNullOrWhiteSpace(processDirectory))
        {
            directories.Add(processDirectory);
        }

        directories.Add(System.IO.Directory.GetCurrentDirectory());
        directories.AddRange(SplitDirectories(GetValue(environment, AgentCliPathVariable)));
        directories.AddRange(SplitDirectories(GetValue(environment, PathVariable)));
        foreach (var directory in directories)
        {
            foreach (var executableName in executableNames)
            {
                AddLocation(System.IO.Path.Combine(directory!, executableName));
            }
        }

        foreach (var strategy in strategies)
        {
            foreach (var directory in strategy.Directories)
            {
                foreach (var executableName in executableNames)
                {
                    AddLocation(System.IO.Path.Combine(directory, executableName));
                }
            }
        }

        return locations;
    }

    private static CliDiscoveryResult BuildResult(
        CliInstallDescriptor descriptor,
        IReadOnlyList<Candidate> candidates,
        int winnerIndex,
        string? version,
        CliVersionProbeFailure? versionFailure,
        IReadOnlyList<CliVersionProbeFailure?> failures,
        IReadOnlyList<string> probedLocations,
        IReadOnlyList<string> skippedScripts)
    {
        // winnerIndex is always valid because callers reach here only with a non-empty list.
        // failures must have at least as many entries as candidates, and both callers size it from
        // the same array.
        var winner = candidates[winnerIndex];
        var shadowed = new List<CliShadowedInstall>();
        // Every non-winner is reported as shadowed, in candidate order, with its own probe
        // failure, or null if it was never probed.
        for (var index = 0; index < candidates.Count; index++)
        {
            if (index == winnerIndex)
            {
                continue;
            }

            var candidate = candidates[index];
            shadowed.Add(new CliShadowedInstall(
                candidate.Path,
                candidate.Source,
                candidate.InstallKind,
                failures[index]));
        }

        return new CliDiscoveryResult(descriptor.ProviderName)
        {
            ResolvedPath = winner.Path,
            Source = winner.Source,
            InstallKind = winner.InstallKind,
            Version = version,
            VersionFailure = versionFailure,
            ProbedLocations = probedLocations,
            ShadowedInstalls = shadowed,
            SkippedCommandScripts = skippedScripts,
        };
    }

    /// <summary>
    /// Record value equality lets the Windows policy remove scripts with Contains. Install kind
    /// starts as Unknown and is set by a with-expression.
    /// </summary>
    private sealed record Candidate(
        string Path,
        CliDiscoverySource Source,
        CliInstallKind InstallKind);

    /// <summary>
    /// Pairs a strategy with its directories, resolved once for the current platform and
    /// environment.
    /// </summary>
    private sealed record ApplicableStrategy(
        CliInstallStrategy Strategy,
        IReadOnlyList<string> Directories);
}
