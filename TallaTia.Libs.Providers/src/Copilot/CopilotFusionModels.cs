/*
 * Declares the status and operation enums for Copilot fusion, plus two asynchronous hooks, a
 * fusion compatibility preflight and a per-model image capability reader, each taking
 * CopilotOptions and an optional cancellation token.
 */
namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// NotChecked separates a skipped preflight from a Blocked result.
/// </summary>
public enum CopilotFusionPreflightStatus
{
    Supported,
    Blocked,
    NotChecked,
}

/// <summary>
/// Internal, unlike the public preflight status, so its Unknown value stays separate from the
/// public NotChecked.
/// </summary>
internal enum CopilotFusionCompatibilityStatus
{
    Supported,
    Unsupported,
    Unknown,
}

internal enum CopilotFusionOperation
{
    Create,
    Restore,
    Reset,
}

/// <summary>
/// Compatibility preflight hook.
/// </summary>
public interface ICopilotFusionCompatibilityPreflight
{
    Task<CopilotFusionPreflightResult> CheckFusionCompatibilityAsync(
        CopilotOptions options,
        CancellationToken cancellationToken = default);
}

public interface ICopilotModelCapabilityReader
{
    /// <summary>
    /// The model name is passed separately from the options.
    /// </summary>
    Task<CopilotModelImageCapability> GetImageCapabilityAsync(
        CopilotOptions options,
        string model,
        CancellationToken cancellationToken = default);
}
