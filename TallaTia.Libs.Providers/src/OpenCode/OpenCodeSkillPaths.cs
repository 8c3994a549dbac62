using System.Text.Json;
using System.Text.Json.Nodes;
using TallaTia.Libs.Core.Process;
using TallaTia.Libs.Providers;

namespace TallaTia.Libs.Providers.OpenCode;

// Passes configured skill paths to the managed OpenCode process through
// OPENCODE_CONFIG_CONTENT.skills.paths in its environment. When a custom base URL is set,
// the environment is left unchanged. An unparsable existing value is rejected rather than
// replaced.
internal static class OpenCodeSkillPaths
{
    internal const string ConfigContentVariable = "OPENCODE_CONFIG_CONTENT";

    // Returns the option's environment, with OPENCODE_CONFIG_CONTENT carrying the configured
    // skill paths wired in. Returns the options' environment unchanged when nothing applies.
    internal static IReadOnlyDictionary<string, string> Apply(OpenCodeOptions options)
    {
        // Blank entries are dropped and relative paths become absolute, so the duplicate check
        // compares resolved paths.
        var skillPaths = options.SkillPaths
            .Select(ArgumentValueNormalizer.NormalizeOptionalValue)
            .Where(path => path is not null)
            .Cast<string>()
            // Resolve relative paths against the current directory.
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A custom base URL leaves the environment as it is; so does an empty list of skill paths.
        if (skillPaths.Length == 0 || !string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            return options.EnvironmentVariables;
        }

        // A value set in the options takes priority over the current process environment, which
        // the child would otherwise inherit.
        var existing = options.EnvironmentVariables.TryGetValue(ConfigContentVariable, out var configured)
            ? configured
            : Environment.GetEnvironmentVariable(ConfigContentVariable);
        // This copies the dictionary, so the options' own dictionary is never changed.
        return new Dictionary<string, string>(options.EnvironmentVariables, StringComparer.Ordinal)
        {
            [ConfigContentVariable] = Merge(existing, skillPaths),
        };
    }

    private static string Merge(string? configured, IReadOnlyList<string> skillPaths)
    {
        try
        {
            // An empty or whitespace value starts a new object. Any other value must be a JSON
            // object, or the call fails rather than overwriting what the user configured.
            var root = string.IsNullOrWhiteSpace(configured)
                ? new JsonObject()
                : JsonNode.Parse(configured) as JsonObject
                    ?? throw new JsonException("OPENCODE_CONFIG_CONTENT must be a JSON object.");
            var skills = root["skills"] is null
                ? new JsonObject()
                : root["skills"] as JsonObject
                    ?? throw new JsonException("OPENCODE_CONFIG_CONTENT 'skills' must be a JSON object.");
            var paths = skills["paths"] is null
                ? new JsonArray()
                : skills["paths"] as JsonArray
                    ?? throw new JsonException("OPENCODE_CONFIG_CONTENT 'skills.paths' must be a JSON array.");
            foreach (var skillPath in skillPaths)
            {
                // Paths already listed are not added again, so applying this twice gives the same
                // result. Non-string entries in the array are kept as they are.
                if (!paths.Any(entry => entry is JsonValue value
                                        && value.TryGetValue<string>(out var existing)
                                        && string.Equals(existing, skillPath, StringComparison.Ordinal)))
                {
                    paths.Add(skillPath);
                }
            }

            skills["paths"] = paths;
            root["skills"] = skills;
            return root.ToJsonString();
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                "OpenCode SkillPaths cannot be added because the existing OPENCODE_CONFIG_CONTENT could not be extended: "
                + exception.Message,
                exception);
        }
    }
}
