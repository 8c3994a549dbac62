using GitHub.Copilot.SDK;

namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// Pairs a compatibility status with the message that explains it to the caller.
/// </summary>
internal sealed record CopilotFusionCompatibilityResult(
    CopilotFusionCompatibilityStatus Status,
    string Message);

/// <summary>
/// Derives from InvalidOperationException, so existing handlers for that type also catch it.
/// </summary>
internal sealed class CopilotFusionCompatibilityException : InvalidOperationException
{
    public CopilotFusionCompatibilityException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
