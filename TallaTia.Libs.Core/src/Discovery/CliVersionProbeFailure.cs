namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Why a version probe gave no version; None when it gave one.
/// </summary>
public enum CliVersionProbeFailure
{
    None,
    ProcessStartFailed,
    TimedOut,
    CommandFailed,
    InvalidOutput,
}
