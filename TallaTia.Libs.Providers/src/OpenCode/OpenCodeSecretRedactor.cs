/*
 * The known secret is replaced first with ordinal matching, then each whole line of the form
 * "server password <value>" keeps its prefix and has the value masked.
 */
using System.Text.RegularExpressions;

namespace TallaTia.Libs.Providers.OpenCode;

// Scrubs a known secret and "server password" lines out of server output.
internal static partial class OpenCodeSecretRedactor
{
    internal const string Marker = "<redacted>";

    public static string Redact(string? text, string? secret)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text!;
        }

        var s = text;
        if (!string.IsNullOrEmpty(secret))
        {
            s = s.Replace(secret, Marker, StringComparison.Ordinal);
        }

        // Group 1 keeps the leading whitespace and label; "  server password abc" becomes "
        // server password <redacted>".
        return PasswordLineRegex().Replace(s, m => m.Groups[1].Value + Marker);
    }

    [GeneratedRegex(@"^([ \t]*server password[ \t]+)\S+[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex PasswordLineRegex();
}
