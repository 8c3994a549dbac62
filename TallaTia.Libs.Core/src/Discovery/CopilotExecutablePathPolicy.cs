namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Defines which discovered path Copilot CLI prefers: the first one named as the Copilot
/// executable itself rather than a launcher wrapper. Nothing is ever rejected.
/// </summary>
public static class CopilotExecutablePathPolicy
{
    private const string ExecutableNamePrefix = "copilot";

    public static bool IsPreferredPath(string? resolvedPath)
    {
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return false;
        }

        // Both separators are checked on every platform.
        var separator = resolvedPath.LastIndexOfAny(['/', '\\']);
        var fileName = separator < 0 ? resolvedPath : resolvedPath[(separator + 1)..];
        // A case-insensitive prefix test, so "copilot", "copilot.exe" and "Copilot.cmd" all pass.
        return fileName.StartsWith(ExecutableNamePrefix, StringComparison.OrdinalIgnoreCase);
    }

    public static string? SelectPreferredPath(IEnumerable<string?> resolvedPaths)
    {
        ArgumentNullException.ThrowIfNull(resolvedPaths);
        // Null means no path is preferred, and the order is left as it is.
        return resolvedPaths.FirstOrDefault(IsPreferredPath);
    }
}
