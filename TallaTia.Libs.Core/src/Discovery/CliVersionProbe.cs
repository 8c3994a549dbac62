/*
 * Finds a CLI's version by running an executable through CliProcessManager with one argument set
 * after another and taking the first three-part version token from its output. ProbeVersionAsync
 * walks the argument sets for one executable and stops at the first run that yields a version. The
 * multi-candidate TryGetVersionAsync repeats that over distinct non-blank executable paths. Each
 * run is bounded by the configured time limit and by an output cap. Timeouts, non-zero exits,
 * unreadable output and a fixed set of start exceptions become CliVersionProbeFailure values
 * instead of being thrown.
 */
using System.Text.RegularExpressions;
using TallaTia.Libs.Core.Process;

namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Executes fixed local Copilot version candidates without a shell and reduces
/// their standard output to safe version metadata. Raw output, executable
/// arguments, and child environment values are never returned by this type.
/// </summary>
public sealed partial class CliVersionProbe
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Passed to the process manager as MaxCapturedOutputCharacters for every version run.
    /// </summary>
    public const int MaxOutputCharacters = 32_768;

    private const string JpackageLauncherVariable = "_JPACKAGE_LAUNCHER";

    private readonly CliProcessManager _processManager;
    private readonly TimeSpan _timeout;

    public CliVersionProbe()
        : this(new CliProcessManager())
    {
    }

    public CliVersionProbe(CliProcessManager processManager, TimeSpan? timeout = null)
    {
        _processManager = processManager ?? throw new ArgumentNullException(nameof(processManager));
        // A null timeout falls back to five seconds; zero or negative limits are rejected below.
        _timeout = timeout ?? DefaultTimeout;
        if (_timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "The probe time limit must be positive.");
        }
    }

    /// <summary>
    /// Returns a new list on each call. Order matters because ProbeVersionAsync stops at the first
    /// set that yields a version, so "version" is tried before "--version" and "-v".
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> GetCopilotVersionArgumentSets()
        =>
        [
            ["version"],
            ["--version"],
            ["-v"],
        ];

    public async Task<CliVersionProbeResult> ProbeVersionAsync(
        string executablePath,
        IEnumerable<IReadOnlyList<string>> argumentSets,
        IReadOnlyDictionary<string, string?>? environmentVariables = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(argumentSets);

        // Materialized once so a lazy sequence is enumerated a single time.
        var argumentsToTry = argumentSets.ToArray();
        // Seeded with InvalidOutput so an empty list of argument sets still returns a null version
        // with a failure reason.
        var lastFailure = CliVersionProbeFailure.InvalidOutput;
        foreach (var arguments in argumentsToTry)
        {
            // Checked before each run so cancellation stops the loop between attempts as well as
            // during them.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await RunVersionCommandAsync(
                executablePath,
                arguments,
                environmentVariables,
                cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(result.Version))
            {
                return result;
            }

            // Only the last attempt's failure is kept. For example, if "version" times out and
            // "--version" exits with code 1, the result is CommandFailed.
            lastFailure = result.Failure;
        }

        return new CliVersionProbeResult(Version: null, lastFailure);
    }

    public async Task<string?> TryGetVersionAsync(
        string executablePath,
        IEnumerable<IReadOnlyList<string>> argumentSets,
        IReadOnlyDictionary<string, string?>? environmentVariables = null,
        CancellationToken cancellationToken = default)
    {
        var result = await ProbeVersionAsync(
            executablePath,
            argumentSets,
            environmentVariables,
            cancellationToken).ConfigureAwait(false);
        return result.Version;
    }

    public async Task<string?> TryGetVersionAsync(
        IEnumerable<string> executableCandidates,
        IEnumerable<IReadOnlyList<string>> argumentSets,
        IReadOnlyDictionary<string, string?>? environmentVariables = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(executableCandidates);
        ArgumentNullException.ThrowIfNull(argumentSets);

        // Blank paths are dropped and exact duplicates removed using ordinal comparison, so paths
        // differing only in letter case are both probed.
        var candidates = executableCandidates
            .Where(static candidate => !string.IsNullOrWhiteSpace(candidate))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Materialized once so the same sets are reused for every candidate.
        var argumentsToTry = argumentSets.ToArray();

        foreach (var executable in candidates)
        {
            var result = await ProbeVersionAsync(
                executable,
                argumentsToTry,
                environmentVariables,
                cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(result.Version))
            {
                return result.Version;
            }
        }

        // Reached when there are no candidates or none produced a version; per-candidate failure
        // reasons are not returned.
        return null;
    }

    private async Task<CliVersionProbeResult> RunVersionCommandAsync(
        string executablePath,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string?>? environmentVariables,
        CancellationToken cancellationToken)
    {
        ProcessResult processResult;
        // Only the exception types listed in IsProcessStartFailure become ProcessStartFailed; any
        // other exception, including cancellation, propagates to the caller.
        try
        {
            processResult = await _processManager.ExecuteAsync(new ProcessStartContext
            {
                ExecutablePath = executablePath,
                Arguments = arguments,
                EnvironmentVariables = BuildProbeEnvironment(environmentVariables),
                Timeout = _timeout,
                MaxCapturedOutputCharacters = MaxOutputCharacters,
                ApplyResourceLimits = false,
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsProcessStartFailure(exception))
        {
            return new CliVersionProbeResult(
                Version: null,
                CliVersionProbeFailure.ProcessStartFailed);
        }

        // A timeout is reported before the exit code is considered, and any non-zero exit is
        // reported before the output is parsed.
        if (processResult.TimedOut)
        {
            return new CliVersionProbeResult(Version: null, CliVersionProbeFailure.TimedOut);
        }

        if (processResult.ExitCode != 0)
        {
            return new CliVersionProbeResult(Version: null, CliVersionProbeFailure.CommandFailed);
        }

        // Standard error is searched only when standard output holds no version token.
        var version = ExtractVersion(processResult.StandardOutput)
            ?? ExtractVersion(processResult.StandardError);
        return version is null
            ? new CliVersionProbeResult(Version: null, CliVersionProbeFailure.InvalidOutput)
            : new CliVersionProbeResult(version, CliVersionProbeFailure.None);
    }

    private static IReadOnlyDictionary<string, string?> BuildProbeEnvironment(
        IReadOnlyDictionary<string, string?>? environmentVariables)
    {
        // Builds a new dictionary, so the caller's dictionary is not modified.
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (environmentVariables is not null)
        {
            foreach (var variable in environmentVariables)
            {
                result[variable.Key] = variable.Value;
            }
        }

        // A packaged application launcher may leak its launcher value into child
        // CLIs. Clear only that diagnostic variable so version probing stays
        // deterministic without replacing the inherited runtime environment.
        result[JpackageLauncherVariable] = null;
        return result!;
    }

    private static bool IsProcessStartFailure(Exception exception)
        => exception is System.ComponentModel.Win32Exception
            or FileNotFoundException
            or DirectoryNotFoundException
            or UnauthorizedAccessException
            or InvalidOperationException
            or ArgumentException;

    private static string? ExtractVersion(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        // Lines are trimmed and empty ones dropped. Lines starting with Node.js, npm, Error:,
        // Warning: or Usage: are skipped so their numbers are not mistaken for the CLI's version.
        // For example, "Node.js v20.1.0" followed by "1.2.3" yields "1.2.3".
        foreach (var rawLine in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (rawLine.StartsWith("Node.js ", StringComparison.OrdinalIgnoreCase)
                || rawLine.StartsWith("npm ", StringComparison.OrdinalIgnoreCase)
                || rawLine.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
                || rawLine.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)
                || rawLine.StartsWith("Usage:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var match = VersionTokenRegex().Match(rawLine);
            if (match.Success)
            {
                // The first matching line wins, and the optional leading "v" is outside the group.
                // For example, "copilot v0.0.5-beta.1" yields "0.0.5-beta.1".
                return match.Groups["version"].Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Needs three numeric parts, with optional prerelease and build suffixes. The lookarounds
    /// reject tokens glued to letters or digits, so "abc1.2.3" gives no match, and "1.2" never
    /// matches.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Za-z])v?(?<version>\d+\.\d+\.\d+(?:-[0-9A-Za-z]+(?:[.-][0-9A-Za-z]+)*)?(?:\+[0-9A-Za-z]+(?:[.-][0-9A-Za-z]+)*)?)(?![0-9A-Za-z+-])(?!\.[0-9A-Za-z])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex VersionTokenRegex();
}
