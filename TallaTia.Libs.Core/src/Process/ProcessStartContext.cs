namespace TallaTia.Libs.Core.Process;

/// <summary>
/// One program run: the program, its arguments, its environment changes and its limits.
/// </summary>
public sealed record ProcessStartContext
{
    public required string ExecutablePath { get; init; }

    /// <summary>
    /// Passed to the program one by one, with no shell in between.
    /// </summary>
    public IReadOnlyList<string> Arguments { get; init; } = [];

    /// <summary>
    /// Laid over the inherited environment; a null value removes the variable.
    /// </summary>
    public IReadOnlyDictionary<string, string?>? EnvironmentVariables { get; init; }

    /// <summary>
    /// After this the process tree is killed and the result reports TimedOut; null waits without
    /// limit.
    /// </summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>
    /// Characters kept of each output stream; the rest is read and dropped.
    /// </summary>
    public int MaxCapturedOutputCharacters { get; init; } = int.MaxValue;

    /// <summary>
    /// Runs the program at below-normal priority.
    /// </summary>
    public bool ApplyResourceLimits { get; init; }
}
