using TallaTia.Libs.Providers.Omp;

namespace TallaTia.Libs.Providers.Omp;

/// <summary>Reports how a mid-run steer message was applied, matching omp's <c>SteerResult</c>.</summary>
public sealed class OmpSteerOutcomeEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a steer outcome payload.
    /// </summary>
    /// <param name="steerId">OMP's <c>SteerResult.steerId</c>, echoed back by a steerable <c>SubagentExecutor</c>.</param>
    /// <param name="outcome">The reported mid-run acknowledgement outcome.</param>
    public OmpSteerOutcomeEventArgs(string steerId, OmpSteerOutcome outcome)
    {
        SteerId = steerId;
        Outcome = outcome;
    }

    /// <summary>OMP's <c>SteerResult</c>.steerId.</summary>
    public string SteerId { get; }

    /// <summary>The ack contract disambiguating delivery success from steer success.</summary>
    public OmpSteerOutcome Outcome { get; }
}

/// <summary>Provider-scoped handle for steering an <c>omp run</c>, attached while it is in flight.
/// omp ships no wire steering protocol, so the handle stays detached, and every
/// <see cref="SteerAsync"/> resolves <see cref="OmpSteerResult.NotSteerable"/>, when no
/// <see cref="TallaTia.Libs.Providers.OmpAIProvider"/> is running (idle, and single-turn mode where the subprocess exits after its one
/// turn). A provider-private affordance behind an explicit cast, like <see cref="OmpRpcSteering"/>
/// and <see cref="OmpUserInterview"/>: absent from the cross-provider interface and the public API
/// surface gate.</summary>
public sealed class OmpRunSteering
{
    private readonly object _gate = new();
    private Func<string, string, CancellationToken, Task<OmpSteerResult>>? _sink;

    /// <summary>
    /// Raised after the provider observes an unsolicited OMP runner-extension
    /// <c>steer_outcome</c> frame.
    /// </summary>
    public event EventHandler<OmpSteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>Steers the in-flight run, nudging the task the subagent is already working on, via its steering id
    /// (OMP's <c>SteerResult</c>.steerId). Delivery is immediate, not batched to one message per turn. Never throws for an absent,
    /// exited, or non-steerable subagent.</summary>
    /// <param name="steerId">OMP's <c>SteerResult.steerId</c>, echoed back by a steerable <c>SubagentExecutor</c>.</param>
    /// <param name="text">The steer text.</param>
    /// <param name="cancellationToken">A forwarded token.</param>
    /// <returns>The measured send result; see <see cref="OmpSteerResult"/>.</returns>
    public Task<OmpSteerResult> SteerAsync(string steerId, string text, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace steer id throws, unlike a missing sink, which never does.
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        ArgumentNullException.ThrowIfNull(text);
        Func<string, string, CancellationToken, Task<OmpSteerResult>>? sink;
        // The sink is read once under the lock and then called outside it, so a concurrent Detach
        // cannot null it mid-call and a slow send never blocks Attach or Detach.
        lock (_gate) sink = _sink;
        // Whitespace-only text is treated like a detached handle and resolves NotSteerable instead
        // of throwing, since only a null text throws.
        if (sink is null || string.IsNullOrWhiteSpace(text)) return Task.FromResult(OmpSteerResult.NotSteerable);
        return sink(steerId, text, cancellationToken);
    }

    /// <summary>
    /// Replaces any earlier sink, so the most recent Attach wins until Detach.
    /// </summary>
    internal void Attach(Func<string, string, CancellationToken, Task<OmpSteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate) _sink = sink;
    }

    internal void Detach()
    {
        // After this, every SteerAsync resolves NotSteerable until the next Attach.
        lock (_gate) _sink = null;
    }

    /// <summary>
    /// Raised on the caller's thread with no lock held; a handler that throws propagates to the
    /// caller of Report.
    /// </summary>
    internal void Report(string steerId, OmpSteerOutcome outcome)
        => OutcomeObserved?.Invoke(this, new OmpSteerOutcomeEventArgs(steerId, outcome));
}
