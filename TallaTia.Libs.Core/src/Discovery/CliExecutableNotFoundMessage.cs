/*
 * Builds the failure message for a missing CLI executable. When lookup found only command scripts,
 * it appends the rejected script paths and a reinstall hint that names the npm package if the
 * registry knows one.
 */
using System.Globalization;

namespace TallaTia.Libs.Core.Discovery;

internal static class CliExecutableNotFoundMessage
{
    public static string Describe(string baseMessage, string? providerName, CliExecutableLookupResult lookup)
    {
        // Any other reason, including null on a successful lookup, returns the base message
        // unchanged.
        if (lookup.NotFoundReason != CliExecutableNotFoundReason.OnlyCommandScriptsFound)
        {
            return baseMessage;
        }

        var package = CliInstallRegistry.FindByProviderName(providerName)?.NpmPackage;
        // When no npm package is known, the hint leaves out the npm step.
        var installHint = string.IsNullOrWhiteSpace(package)
            ? "Reinstall it with its native installer."
            : $"Reinstall it with its native installer, or run 'npm install -g {package}' and check that its platform package was installed (npm skips optional dependencies with --omit=optional).";
        // Skipped scripts are joined with commas, so two scripts read "a, b".
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} On Windows this agent requires its native executable, but only command script(s) were found: {1}. {2}",
            baseMessage,
            string.Join(", ", lookup.SkippedCommandScripts),
            installHint);
    }
}
