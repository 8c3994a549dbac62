/*
 * Pairs a compatibility status with a message, treating only the Supported status as runnable, and
 * defines an InvalidOperationException for compatibility failures.
 */
namespace TallaTia.Libs.Providers.Copilot;

internal readonly record struct CopilotFusionCompatibilityResult(
    CopilotFusionCompatibilityStatus Status,
    string Message)
{
    public bool CanRun => Status == CopilotFusionCompatibilityStatus.Supported;
}

internal sealed class CopilotFusionCompatibilityException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);
