namespace TallaTia.Libs.Core.Process;

/// <summary>
/// How a run ended and what it printed; the exit code of a timed-out run is -1.
/// </summary>
public sealed record ProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut);
