/*
 * Summarizes a CLI init message into its version, plugins, skill names and tool names. Reading is
 * lenient: missing or mistyped fields become null or empty lists rather than failing.
 * FindUnexposedPlugins matches configured plugin directories against the reported plugin paths. It
 * collects directories with no matching plugin, and plugins whose name prefix starts no skill.
 * Describe renders a one-line diagnostic from the same data.
 */
using System.Text.Json;

namespace TallaTia.Libs.Providers.ClaudeCode;

internal sealed record ClaudeInitSummary(
    string? Version,
    IReadOnlyList<ClaudeInitPlugin> Plugins,
    IReadOnlyList<string> Skills,
    IReadOnlyList<string> Tools)
{
    public bool HasArtifactTool => Tools.Contains("Artifact", StringComparer.Ordinal);

    /// <summary>
    /// This is recomputed on each access. Skills without a colon count under "(none)", so
    /// ["a:x","a:y","b"] gives a=2 and (none)=1.
    /// </summary>
    public IReadOnlyDictionary<string, int> SkillPrefixCounts => Skills
        .Select(skill => PrefixOf(skill))
        .GroupBy(prefix => prefix, StringComparer.Ordinal)
        .OrderBy(group => group.Key, StringComparer.Ordinal)
        .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);

    public static bool TryParse(JsonElement message, out ClaudeInitSummary summary)
    {
        // Returns an empty summary rather than leaving the out value unset.
        if (message.ValueKind != JsonValueKind.Object)
        {
            summary = new ClaudeInitSummary(null, [], [], []);
            return false;
        }

        summary = new ClaudeInitSummary(
            ReadString(message, "claude_code_version"),
            ReadArray(message, "plugins").Select(ReadPlugin).OfType<ClaudeInitPlugin>().ToArray(),
            ReadStrings(message, "skills"),
            ReadStrings(message, "tools"));
        return true;
    }

    public static ClaudeUnexposedPlugins FindUnexposedPlugins(
        ClaudeInitSummary summary,
        IReadOnlyList<string> pluginDirectories)
    {
        var plugins = new List<ClaudeInitPlugin>();
        var missingDirectories = new List<string>();
        // Path matching ignores case only on Windows.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        foreach (var directory in pluginDirectories)
        {
            // Both sides are made absolute and stripped of a trailing separator, so "plugins/a/"
            // matches its absolute form. Relative paths resolve against the current directory.
            var normalizedDirectory = NormalizePath(directory);
            // If several plugins share a path, only the first is checked.
            var plugin = summary.Plugins.FirstOrDefault(candidate =>
                candidate.Path is not null && string.Equals(
                    NormalizePath(candidate.Path),
                    normalizedDirectory,
                    comparison));
            if (plugin is null)
            {
                // Unmatched directories are reported as given, not normalized.
                missingDirectories.Add(directory);
                continue;
            }

            // A plugin counts as exposed once any skill starts with its name and a colon. For
            // example, plugin "tools" is exposed by "tools:build".
            var prefix = $"{plugin.Name}:";
            if (!summary.Skills.Any(skill => skill.StartsWith(prefix, StringComparison.Ordinal)))
            {
                plugins.Add(plugin);
            }
        }

        return new ClaudeUnexposedPlugins(plugins, missingDirectories);
    }

    public string Describe()
    {
        var plugins = Plugins.Count == 0
            ? "(none)"
            : string.Join(", ", Plugins.Select(plugin => $"{plugin.Name} ({plugin.Source ?? "unknown source"})"));
        var prefixes = SkillPrefixCounts.Count == 0
            ? "(none)"
            : string.Join(", ", SkillPrefixCounts.Select(pair => $"{pair.Key}={pair.Value}"));
        return
            $"version={Version ?? "(unknown)"} plugins={plugins} skills={Skills.Count} skillPrefixes={prefixes} tools={Tools.Count} artifact={HasArtifactTool}";
    }

    private static string PrefixOf(string skill)
    {
        var colon = skill.IndexOf(':', StringComparison.Ordinal);
        return colon < 0 ? "(none)" : skill[..colon];
    }

    /// <summary>
    /// If GetFullPath rejects malformed input, the trimmed raw path is used so matching can still
    /// proceed.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Callers pass only object elements, since TryGetProperty throws on other kinds.
    /// </summary>
    private static string? ReadString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static IEnumerable<JsonElement> ReadArray(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : [];

    /// <summary>
    /// Non-string entries are skipped, so the null-forgiving GetString cannot see a JSON null.
    /// </summary>
    private static IReadOnlyList<string> ReadStrings(JsonElement element, string property) =>
        ReadArray(element, property)
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .ToArray();

    /// <summary>
    /// Non-object entries yield null rather than throwing in ReadString.
    /// </summary>
    private static ClaudeInitPlugin? ReadPlugin(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var name = ReadString(element, "name");
        return name is { Length: > 0 }
            ? new ClaudeInitPlugin(name, ReadString(element, "source"), ReadString(element, "path"))
            : null;
    }
}
