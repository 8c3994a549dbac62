/*
 * Guards Fusion model requests against the Copilot SDK and runtime. It checks a request before any
 * session is created or restored, then checks that the runtime reported the requested model and
 * tier. It also builds a graded compatibility verdict with a diagnostic message. GetSdkVersion and
 * HasTypedFusionTierApi probe the loaded SDK assembly by reflection, and their results feed the
 * exception text and the checks. Failures surface as CopilotFusionCompatibilityException with a
 * bracketed code prefix. All members are static and share no state.
 */
using System.Reflection;
using GitHub.Copilot;

namespace TallaTia.Libs.Providers.Copilot;

internal static class CopilotFusionCompatibility
{
    internal const bool GatewayMapsTypedFusionTier = true;

    internal static string? GetSdkVersion()
    {
        var assembly = typeof(CopilotClient).Assembly;
        // Prefers the informational version and keeps only the text before the first '+', so
        // "1.2.3+abc" becomes "1.2.3". If that attribute is absent, it falls back to the assembly
        // version, and returns null when neither exists.
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                   ?.InformationalVersion.Split('+', 2,
                       StringSplitOptions.None)[0]
               ?? assembly.GetName().Version?.ToString();
    }

    /// <summary>
    /// Re-evaluated by reflection on each access. It is true only when both create and restore
    /// configurations carry a Capi property of exactly CapiSessionOptions, and that type has
    /// FusionTier.
    /// </summary>
    internal static bool HasTypedFusionTierApi =>
        typeof(CapiSessionOptions).GetProperty("FusionTier") is not null &&
        typeof(SessionConfig).GetProperty("Capi")?.PropertyType == typeof(CapiSessionOptions) &&
        typeof(ResumeSessionConfig).GetProperty("Capi")?.PropertyType == typeof(CapiSessionOptions);

    /// <summary>
    /// Exact match ignoring case, so "Fusion" passes, while "fusion-x" and null do not.
    /// </summary>
    internal static bool IsFusionModel(string? model) =>
        string.Equals(model, "fusion", StringComparison.OrdinalIgnoreCase);

    internal static void ThrowIfGatewayCannotApply(CopilotSdkRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Enum.IsDefined catches values cast from integers outside the three members, such as
        // (CopilotFusionTier)7.
        var invalidTier =
            request.FusionTier is { } requestedTier &&
            !Enum.IsDefined<CopilotFusionTier>(requestedTier);
        var tierWithoutFusion =
            request.FusionTier is not null && !IsFusionModel(request.Model);
        // Malformed input is rejected first with the copilot_fusion_invalid code, before any SDK
        // capability question.
        if (invalidTier || tierWithoutFusion)
        {
            var reason = invalidTier
                ? "the Fusion tier is not one of standard, high, or max"
                : "a concrete Fusion tier was supplied with a non-Fusion model";
            throw new CopilotFusionCompatibilityException(
                $"[copilot_fusion_invalid] Fusion request model='{request.Model ?? "unspecified"}' is invalid: {reason}. " +
                $"Executable: {request.CliPath}; SDK version: {GetSdkVersion() ?? "unknown"}. " +
                "No session was created or restored, and no prompt was sent.");
        }

        // A request passes here when it is not an explicit reset and is either non-Fusion or runs
        // on an SDK with the typed tier API. For example, model "fusion" with tier High on such an
        // SDK returns. An explicit reset is always rejected.
        if (!request.FusionTierIsExplicitlyUnset &&
            !(IsFusionModel(request.Model) && !HasTypedFusionTierApi))
        {
            return;
        }

        // Uses the lowercased enum name, so High reads "high".
        var tier = request.FusionTier?.ToString().ToLowerInvariant() ?? "unspecified";
        var reasonText = request.FusionTierIsExplicitlyUnset
            ? "an explicit Fusion tier reset to the official default has no verified native reset on this SDK"
            : "the SDK gateway has no verified mapping from a Fusion tier into native create or restore session configuration";
        throw new CopilotFusionCompatibilityException(
            $"[copilot_fusion_unsupported] Fusion request model='{request.Model ?? "unspecified"}', requested tier='{tier}' " +
            $"is unsupported by the SDK gateway. Executable: {request.CliPath}; SDK version: {GetSdkVersion() ?? "unknown"}. " +
            $"Reason: {reasonText}. No session was created or restored, and no prompt was sent.");
    }

    internal static void EnsureRuntimeApplied(
        string? requestedModel,
        CopilotFusionTier? requestedTier,
        string? actualModel,
        string? actualTier)
    {
        // Only requests for the Fusion model are verified; anything else returns without checking.
        if (!IsFusionModel(requestedModel)) return;
        // Passes when the runtime reports "fusion" or "auto" with a nonblank tier, and either no
        // tier was requested or the wire token matches ordinally. Requested Max with actual tier
        // "max" passes, but "MAX" fails.
        if ((IsFusionModel(actualModel) || string.Equals(actualModel, "auto", StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrWhiteSpace(actualTier)
            && (requestedTier is null
                || string.Equals(
                    CopilotFusionTierJsonConverter.ToWireValue(requestedTier.Value),
                    actualTier,
                    StringComparison.Ordinal)))
        {
            return;
        }

        throw new CopilotFusionCompatibilityException(
            "[copilot_fusion_unsupported] The runtime did not apply the requested Fusion configuration: " +
            $"requested tier='{requestedTier?.ToString().ToLowerInvariant() ?? "unspecified"}', " +
            $"actual model='{actualModel}', actual tier='{actualTier ?? "unknown"}'. " +
            "No prompt was sent.");
    }

    /// <summary>
    /// Has no side effects. It sorts findings into unsupported and unknown lists; any unsupported
    /// reason outranks unknown ones, and the status is Supported only when both lists are empty.
    /// </summary>
    internal static CopilotFusionCompatibilityResult Evaluate(
        string? executablePath,
        string? cliVersion,
        bool? cliSupportsTier,
        string? sdkVersion,
        bool sdkHasTypedTierApi,
        bool gatewayMapsTier,
        string? model,
        CopilotFusionTier? tier,
        CopilotFusionOperation operation,
        bool officialDefaultVerified,
        bool resetSupported)
    {
        var unsupportedReasons = new List<string>();
        var unknownReasons = new List<string>();

        if (tier is not null && !IsFusionModel(model))
        {
            unsupportedReasons.Add("a Fusion tier can only be used with model 'fusion'");
        }

        if (operation == CopilotFusionOperation.Reset && tier is not null)
        {
            unsupportedReasons.Add("an explicit Fusion tier reset cannot also specify a concrete tier");
        }

        if (cliVersion is null)
        {
            unknownReasons.Add("the resolved CLI version could not be determined");
        }

        if (cliSupportsTier is null)
        {
            unknownReasons.Add("the resolved CLI's tier capability could not be determined from its help or parser output");
        }
        else if (cliSupportsTier == false)
        {
            unsupportedReasons.Add("the resolved CLI does not support the '--fusion-tier' option");
        }

        if (sdkVersion is null)
        {
            unknownReasons.Add("the resolved GitHub.Copilot.SDK version could not be determined");
        }

        if (!sdkHasTypedTierApi)
        {
            unsupportedReasons.Add(
                "the resolved GitHub.Copilot.SDK has no typed Fusion tier field for both create and restore configuration");
        }

        if (!gatewayMapsTier)
        {
            unsupportedReasons.Add(
                "the SDK gateway does not map Fusion tiers into native session configuration");
        }

        // With no tier requested, the effective tier is the official default, so an unverified
        // default makes the outcome Unknown rather than Unsupported.
        if (tier is null && !officialDefaultVerified)
        {
            unknownReasons.Add("the official default for an unspecified Fusion tier is unverified");
        }

        if (operation == CopilotFusionOperation.Reset && !resetSupported)
        {
            // Absence of a separate behavior-changing reset API deliberately remains
            // unsupported rather than being treated as an ignorable no-op.
            unsupportedReasons.Add("native reset to the official Fusion default is unsupported or unverified");
        }

        var status = unsupportedReasons.Count > 0
            ? CopilotFusionCompatibilityStatus.Unsupported
            : unknownReasons.Count > 0
                ? CopilotFusionCompatibilityStatus.Unknown
                : CopilotFusionCompatibilityStatus.Supported;
        // Unsupported reasons are listed before unknown ones, and each group keeps its check
        // order.
        var reasons = unsupportedReasons.Concat(unknownReasons).ToArray();
        var versionText = $"CLI version: {cliVersion ?? "unknown"}; executable: {executablePath ?? "unknown"}; " +
                          $"SDK version: {sdkVersion ?? "unknown"}.";
        var requested = tier?.ToString().ToLowerInvariant() ?? "unspecified";
        // An effective tier is named only for Supported results; a null tier then reads "official
        // default".
        var effective = status == CopilotFusionCompatibilityStatus.Supported
            ? (tier?.ToString().ToLowerInvariant() ?? "official default")
            : "unknown";
        var diagnosticCode = status switch
        {
            CopilotFusionCompatibilityStatus.Unknown => "copilot_fusion_unknown",
            CopilotFusionCompatibilityStatus.Unsupported => "copilot_fusion_unsupported",
            _ => "copilot_fusion_supported"
        };
        // For a non-Supported status, it appends the sentence saying no session or prompt
        // happened. For example, a Supported "fusion" request with no tier gives
        // "[copilot_fusion_supported] ... effective tier='official default' is supported." with no
        // Reason part.
        var message = $"[{diagnosticCode}] Fusion request model='{model ?? "unspecified"}', requested tier='{requested}', " +
                      $"effective tier='{effective}' " +
                      $"is {status.ToString().ToLowerInvariant()}. {versionText} " +
                      (reasons.Length == 0 ? string.Empty : "Reason: " + string.Join("; ", reasons) + ". ") +
                      (status == CopilotFusionCompatibilityStatus.Supported ? string.Empty : "No session was created or restored, and no prompt was sent.");
        return new(status, message);
    }
}
