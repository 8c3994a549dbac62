namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>
/// How one steering request resolved, as raised by <see cref="ClaudeRunSteering.OutcomeObserved"/>.
/// </summary>
public sealed class ClaudeSteerOutcomeEventArgs(string steerId, ClaudeSteerOutcome outcome) : EventArgs
{
    /// <summary>The id the steering request was made with.</summary>
    public string SteerId { get; } = steerId;

    /// <summary>How the request was resolved.</summary>
    public ClaudeSteerOutcome Outcome { get; } = outcome;
}

/// <summary>
/// Mid-stream message authority for one active Claude run: enter additional text into the conversation the
/// model is still generating. A sink is attached while the run is live and detached afterwards.
/// </summary>
public sealed class ClaudeRunSteering
{
    /// <summary>
    /// Guards only swaps and reads of the sink; the sink itself is invoked outside the lock.
    /// </summary>
    private readonly object _gate = new();
    private Func<string, string?, CancellationToken, Task<ClaudeSteerResult>>? _sink;

    /// <summary>Raised when the outcome of a steering request is reported.</summary>
    public event EventHandler<ClaudeSteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>
    /// Delivers <paramref name="text"/>, made with <paramref name="steerId"/>, into the running conversation through
    /// the attached sink, or completes with <see cref="ClaudeSteerResult.NotSteerable"/> when no run is attached.
    /// </summary>
    public Task<ClaudeSteerResult> SteerAsync(string steerId, string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        Func<string, string?, CancellationToken, Task<ClaudeSteerResult>>? sink;
        lock (_gate)
        {
            // The sink is copied under the lock so a concurrent detach cannot null it between the
            // check and the call.
            sink = _sink;
        }

        // A sink captured just before detach may still be called after detach.
        return sink is null ? Task.FromResult(ClaudeSteerResult.NotSteerable) : sink(steerId, text, cancellationToken);
    }

    /// <summary>Points steering at a live run; <paramref name="sink"/> delivers steering text into it.</summary>
    internal void Attach(Func<string, string?, CancellationToken, Task<ClaudeSteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            // A second attach replaces the earlier sink without notice.
            _sink = sink;
        }
    }

    /// <summary>Detaches the sink; later steering requests complete as not steerable.</summary>
    internal void Detach()
    {
        lock (_gate)
        {
            _sink = null;
        }
    }

    /// <summary>
    /// Handlers run synchronously on the reporting thread; an exception from a handler propagates
    /// to the caller of Report.
    /// </summary>
    internal void Report(ClaudeSteerResolution resolution) =>
        OutcomeObserved?.Invoke(this, new ClaudeSteerOutcomeEventArgs(resolution.SteerId, resolution.Outcome));
}
