using System.Text;
using System.Text.RegularExpressions;

namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>
/// Command-line description and redaction rules for the diagnosis log: only flags are listed, and a flag's
/// value is shown only for flags known to carry no secret.
/// </summary>
internal static class ClaudeLaunchDiagnostics
{
    private const string SettingsFlag = "--settings";

    /// <summary>The flags whose value is shown as given.</summary>
    private static readonly IReadOnlySet<string> ShownValueFlags = new HashSet<string>(StringComparer.Ordinal)
    {
        "--plugin-dir",
        "--add-dir",
        "--model",
        "--permission-mode",
        "--session-id",
        "--resume",
        "--effort",
        "--thinking-display",
        "--debug-file"
    };

    /// <summary>The environment variables that carry credentials; only presence is ever logged.</summary>
    private static readonly string[] CredentialVariables =
    {
        "ANTHROPIC_AUTH_TOKEN",
        "ANTHROPIC_API_KEY",
        "ANTHROPIC_BASE_URL"
    };

    /// <summary>
    /// Only lowercase double-dash names count as flags, so a value such as "-x", "--Foo" or plain
    /// text is never mistaken for a flag and always treated as a value or skipped.
    /// </summary>
    private static readonly Regex FlagNamePattern = new("^--[a-z][a-z0-9-]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A space-joined command line: flags without a value are shown bare, a listed flag is shown with its value,
    /// inline JSON settings are size-only, and any other value is left out.
    /// </summary>
    public static string DescribeArguments(IReadOnlyList<string> arguments)
    {
        var parts = new List<string>();
        for (var index = 0; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (!IsFlagName(argument))
            {
                continue;
            }

            // A following token that is itself a flag means this flag is bare; the last argument
            // never has a value.
            var hasValue = index + 1 < arguments.Count && !IsFlagName(arguments[index + 1]);
            if (!hasValue)
            {
                parts.Add(argument);
                continue;
            }

            // The value is consumed here so the loop never inspects it again, even when it is not
            // shown.
            var value = arguments[++index];
            if (string.Equals(argument, SettingsFlag, StringComparison.Ordinal))
            {
                parts.Add(DescribeSettings(value));
            }
            else if (ShownValueFlags.Contains(argument))
            {
                parts.Add(argument + " " + value);
            }
            else
            {
                // Unlisted flags keep only their name, since their value may hold a secret.
                parts.Add(argument);
            }
        }

        return string.Join(' ', parts);
    }

    /// <summary>The child environment: the explicitly set non-credential variables plus credential presence.</summary>
    public static string DescribeEnvironment(IReadOnlyDictionary<string, string> environment)
    {
        // Only names are listed, never values; credential variables are excluded here and reported
        // by presence below.
        var regular = environment
            .Where(pair => pair.Value is not null && !CredentialVariables.Contains(pair.Key, StringComparer.Ordinal))
            .Select(pair => pair.Key)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        // An empty value counts as absent, the same as a missing key.
        var credentials = CredentialVariables.Select(name =>
            $"{name}={(string.IsNullOrEmpty(environment.GetValueOrDefault(name)) ? "absent" : "present")}");
        // Example: {"FOO":"1"} with no credentials gives "FOO; ANTHROPIC_AUTH_TOKEN=absent,
        // ANTHROPIC_API_KEY=absent, ANTHROPIC_BASE_URL=absent".
        return (regular.Length == 0 ? "(none)" : string.Join(", ", regular)) + "; " + string.Join(", ", credentials);
    }

    /// <summary>
    /// The message shape a control write carries to the child's stdin: its type and, for control envelopes, its subtype.
    /// The payload content — which could carry a prompt or a credential — is never logged.
    /// </summary>
    public static string DescribeStdinMessage(Libs.Core.Transport.CliMessage message)
    {
        // Counts UTF-8 bytes of the raw JSON text, so multibyte characters count more than once.
        var bytes = Encoding.UTF8.GetByteCount(message.Content.GetRawText());
        var subtype = ReadSubtype(message);
        return subtype is null ? $"type={message.Type} bytes={bytes}" : $"type={message.Type} subtype={subtype} bytes={bytes}";
    }

    private static bool IsFlagName(string argument) => FlagNamePattern.IsMatch(argument);

    /// <summary>An inline JSON settings value is never printed; any other settings value is shown as given.</summary>
    private static string DescribeSettings(string value) =>
        value.TrimStart().StartsWith('{') ? $"{SettingsFlag} inline-json({value.Length} chars)" : SettingsFlag + " " + value;

    /// <summary>The subtype of a control request/response, whether on the envelope itself or nested in request/response.</summary>
    private static string? ReadSubtype(Libs.Core.Transport.CliMessage message)
    {
        if (message.Content.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        // A subtype on the envelope itself wins over one nested in request or response.
        var subtype = TryReadString(message.Content, "subtype");
        if (subtype is not null)
        {
            return subtype;
        }

        foreach (var nested in new[] { "request", "response" })
        {
            if (message.Content.TryGetProperty(nested, out var element) && element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                subtype = TryReadString(element, "subtype");
                if (subtype is not null)
                {
                    return subtype;
                }
            }
        }

        return null;
    }

    private static string? TryReadString(System.Text.Json.JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;
}
