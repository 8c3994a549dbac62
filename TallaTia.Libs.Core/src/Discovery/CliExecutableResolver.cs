namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Finds executable files by name on the search path and in given folders. Path enumerations are
/// kept for a short while in <see cref="CliResolutionCache.Shared"/>.
/// </summary>
public sealed class CliExecutableResolver
{
    private const string AgentCliPathVariable = "TALLATIA_AGENT_CLI_PATH";
    private const string PathVariable = "PATH";
    private const string PathExtVariable = "PATHEXT";
    private const string DefaultPathExt = ".COM;.EXE;.BAT;.CMD";

    private readonly CliResolutionCache _cache = CliResolutionCache.Shared;

    /// <summary>
    /// A value with a folder part is checked as a path; a bare name is looked up like
    /// <see cref="ResolveExecutablePaths"/> and its first hit returned. Null when nothing fits.
    /// </summary>
    public string? ResolveExecutablePath(string pathOrName, IReadOnlyDictionary<string, string?>? environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pathOrName);
        if (!HasFolderPart(pathOrName))
        {
            return ResolveExecutablePaths(pathOrName, environment).FirstOrDefault();
        }

        var fullPath = Path.GetFullPath(pathOrName);
        return GetFileNames(Path.GetFileName(fullPath), environment)
            .Select(name => Path.Combine(Path.GetDirectoryName(fullPath)!, name))
            .FirstOrDefault(IsExecutableFile);
    }

    /// <summary>
    /// Every match of a name in, in order, the process folder, the current folder, the folders of
    /// TALLATIA_AGENT_CLI_PATH and the folders of PATH; duplicates are dropped.
    /// </summary>
    public IReadOnlyList<string> ResolveExecutablePaths(string name, IReadOnlyDictionary<string, string?>? environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (HasFolderPart(name))
        {
            return ResolveExecutablePath(name, environment) is { } path ? [path] : [];
        }

        var directories = new List<string>();
        if (System.Environment.ProcessPath is { } processPath && Path.GetDirectoryName(processPath) is { Length: > 0 } processDirectory)
        {
            directories.Add(processDirectory);
        }

        directories.Add(Directory.GetCurrentDirectory());
        directories.AddRange(SplitDirectories(GetValue(environment, AgentCliPathVariable)));
        directories.AddRange(SplitDirectories(GetValue(environment, PathVariable)));
        return Search("search-path", name, directories, environment);
    }

    /// <summary>
    /// Every match of a name in the given folders, in their order.
    /// </summary>
    public IReadOnlyList<string> ResolveExecutablePathsInDirectories(
        string name,
        IEnumerable<string> directories,
        IReadOnlyDictionary<string, string?>? environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(directories);
        return Search("directories", name, directories.ToArray(), environment);
    }

    public static bool HasWindowsPolicy(CliInstallDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return descriptor.WindowsExecutablePolicy != CliWindowsExecutablePolicy.None;
    }

    /// <summary>
    /// The native binary of the first layout target installed in the folder's node_modules, or
    /// null.
    /// </summary>
    public string? FindPackagedBinary(CliPackagedBinaryLayout layout, string directory)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        return layout.Targets
            .Select(target => Path.Combine(
                [directory, "node_modules", .. target.PlatformPackage.Split('/', StringSplitOptions.RemoveEmptyEntries), target.BinaryPath]))
            .FirstOrDefault(IsExecutableFile);
    }

    /// <summary>
    /// The npm prefix folders on Windows, which hold the global node_modules: the folders of the
    /// descriptor's npm install strategies.
    /// </summary>
    public IReadOnlyList<string> GetNpmPrefixDirectories(
        CliInstallDescriptor descriptor,
        IReadOnlyDictionary<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return descriptor.InstallStrategies
            .Where(strategy => strategy.Kind == CliInstallKind.Npm)
            .SelectMany(strategy => strategy.GetWellKnownDirectories(CliPlatform.Windows, environment))
            .ToArray();
    }

    private IReadOnlyList<string> Search(
        string operation,
        string name,
        IReadOnlyList<string> directories,
        IReadOnlyDictionary<string, string?>? environment)
    {
        var names = GetFileNames(name, environment);
        var key = new CliResolutionKey(
            operation,
            name,
            string.Join('\n', names),
            string.Join('\n', directories),
            GetValue(environment, PathVariable) ?? string.Empty,
            GetValue(environment, PathExtVariable) ?? string.Empty,
            GetValue(environment, AgentCliPathVariable) ?? string.Empty,
            Directory.GetCurrentDirectory(),
            System.Environment.ProcessPath ?? string.Empty,
            OperatingSystem.IsWindows());
        if (_cache.TryGet(key, out var entry))
        {
            return entry.Paths;
        }

        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var seen = new HashSet<string>(comparer);
        var paths = new List<string>();
        foreach (var directory in directories)
        {
            foreach (var fileName in names)
            {
                string path;
                try
                {
                    path = Path.GetFullPath(Path.Combine(directory, fileName));
                }
                catch (ArgumentException)
                {
                    // A folder that is not a valid path matches nothing.
                    break;
                }

                if (IsExecutableFile(path) && seen.Add(path))
                {
                    paths.Add(path);
                }
            }
        }

        _cache.StorePaths(key, paths);
        return paths;
    }

    /// <summary>
    /// On Windows a name without an extension is tried with each PATHEXT extension in turn;
    /// elsewhere the name is used as it is.
    /// </summary>
    private static IReadOnlyList<string> GetFileNames(string name, IReadOnlyDictionary<string, string?>? environment)
    {
        if (!OperatingSystem.IsWindows() || Path.HasExtension(name))
        {
            return [name];
        }

        var extensions = GetValue(environment, PathExtVariable) is { Length: > 0 } pathExt ? pathExt : DefaultPathExt;
        return extensions
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(extension => name + extension.ToLowerInvariant())
            .ToArray();
    }

    private static bool IsExecutableFile(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        // Outside Windows a file must carry an execute bit to be run.
        return OperatingSystem.IsWindows() ||
            (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
    }

    private static bool HasFolderPart(string value) =>
        value.IndexOfAny(['/', '\\']) >= 0 || Path.IsPathRooted(value);

    private static IEnumerable<string> SplitDirectories(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Variable names are matched exactly, and also ignoring case on Windows.
    /// </summary>
    private static string? GetValue(IReadOnlyDictionary<string, string?>? environment, string name)
    {
        if (environment is null)
        {
            return System.Environment.GetEnvironmentVariable(name);
        }

        if (environment.TryGetValue(name, out var value) || !OperatingSystem.IsWindows())
        {
            return value;
        }

        return environment.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }
}
