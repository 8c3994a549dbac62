using System.Text.Json.Serialization;

namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// Values start at 1, so a default of 0 is not a defined tier; JSON goes through a custom
/// converter.
/// </summary>
[JsonConverter(typeof(CopilotFusionTierJsonConverter))]
public enum CopilotFusionTier
{
    Standard = 1,
    High = 2,
    Max = 3,
}

/// <summary>
/// NotChecked separates a skipped preflight from a Blocked result.
/// </summary>
public enum CopilotFusionPreflightStatus
{
    Supported,
    Blocked,
    NotChecked,
}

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
    Task<CopilotModelImageCapability> GetImageCapabilityAsync(
        CopilotOptions options,
        string model,
        CancellationToken cancellationToken = default);
}
