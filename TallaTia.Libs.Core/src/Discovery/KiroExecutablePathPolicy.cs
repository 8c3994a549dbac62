namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Defines the narrow executable-identity policy for Kiro CLI. Default shell
/// aliases and launcher wrappers are never accepted.
/// </summary>
public static class KiroExecutablePathPolicy
{
    private const string ExecutableNamePrefix = "kiro-cli";

    public static bool IsAcceptedPath(string? resolvedPath)
    {
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return false;
        }

        // Both separators are checked on every platform.
        var separator = resolvedPath.LastIndexOfAny(['/', '\\']);
        var fileName = separator < 0 ? resolvedPath : resolvedPath[(separator + 1)..];
        // This is a case-insensitive prefix test, so names such as "KIRO-CLI.exe" or
        // "kiro-cli-chat" also pass.
        return fileName.StartsWith(ExecutableNamePrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<string> SelectAcceptedPaths(IEnumerable<string?> resolvedPaths)
    {
        ArgumentNullException.ThrowIfNull(resolvedPaths);
        // Null and blank entries are dropped and the input order is kept.
        return resolvedPaths.Where(IsAcceptedPath).Select(static path => path!).ToArray();
    }
}
