using System;
using System.Threading;
using System.Threading.Tasks;

namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// Observation raised when a steer registered earlier has finished.
/// </summary>
public sealed class PiSteerOutcomeEventArgs : EventArgs
{
    /// <summary>Initializes a new outcome observation.</summary>
    public PiSteerOutcomeEventArgs(string steerId, PiSteerOutcome outcome)
    {
        SteerId = steerId;
        Outcome = outcome;
    }

    /// <summary>The id the host chose when it called <see cref="PiRunSteering.SteerAsync"/>.</summary>
    public string SteerId { get; }

    /// <summary>How the steer resolved.</summary>
    public PiSteerOutcome Outcome { get; }
}

/// <summary>
/// Handle for steering a live Pi run.
///
/// Steering is injected by the running transport, and this object is the surface the host
/// uses to reach it.
///
/// The handle carries no run state of its own. It holds at most one steering sink, which the
/// transport attaches while its run is live. While attached, every call is forwarded to it;
/// while detached, there is nothing steerable and <see cref="SteerAsync"/> returns
/// <see cref="PiSteerResult.NotSteerable"/>.
///
/// <see cref="OutcomeObserved"/> only reports what happened while the host had an event
/// handler attached.
///
/// Observations that were reported while no handler was attached are dropped, never queued for
/// the next subscriber, to support hosts that attach per turn or not at all:
///
/// <code>
/// var steering = options.Steering!;
/// steering.OutcomeObserved += OnOutcome;
/// try
/// {
///     var result = await steering.SteerAsync("deploy-to-production-55", "Use production, not staging.");
///     Record(result);
/// }
/// finally
/// {
///     steering.OutcomeObserved -= OnOutcome;
/// }
/// </code>
/// </summary>
public sealed class PiRunSteering
{
    /// <summary>
    /// Guards only the swap and the read of the sink reference; sink calls run outside the lock so
    /// a slow transport never blocks Attach or Detach.
    /// </summary>
    private readonly object _gate = new();
    private Func<string, string, CancellationToken, Task<PiSteerResult>>? _sink;

    /// <summary>Raised when a steer registered earlier has finished.</summary>
    public event EventHandler<PiSteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>
    /// Injects <paramref name="text"/> into the current agent turn.
    ///
    /// Returns <see cref="PiSteerResult.NotSteerable"/> when no sink is attached. The run
    /// this targets may already be winding down, so losing the race with the run finishing
    /// is not an error.
    /// </summary>
    /// <param name="steerId">
    /// Host-allocated key for one app-level steer.
    /// </param>
    /// <param name="text">The text to inject verbatim.</param>
    /// <param name="cancellationToken">
    /// The caller's cancellation token, passed on to the attached sink.
    /// </param>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="steerId"/> is empty or whitespace.
    /// </exception>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="text"/> is null. Whitespace-only text resolves to
    /// <see cref="PiSteerResult.NotSteerable"/> without dispatch.
    /// </exception>
    public Task<PiSteerResult> SteerAsync(
        string steerId,
        string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        ArgumentNullException.ThrowIfNull(text);

        Func<string, string, CancellationToken, Task<PiSteerResult>>? sink;
        // Take a local copy under the lock so a concurrent Detach between the null check and the
        // call cannot null the field out from under us.
        lock (_gate)
        {
            sink = _sink;
        }

        // A detached handle and blank text both resolve as NotSteerable rather than throwing,
        // since losing the race with a finishing run is expected.
        if (sink is null || string.IsNullOrWhiteSpace(text))
        {
            return Task.FromResult(PiSteerResult.NotSteerable);
        }

        // The sink's task is returned as is; its result, faults and cancellation belong to the
        // transport.
        return sink(steerId, text, cancellationToken);
    }

    /// <summary>
    /// Connects this handle to the live transport's steering sink.
    /// </summary>
    internal void Attach(Func<string, string, CancellationToken, Task<PiSteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            // A second Attach replaces the earlier sink, so the handle never forwards to more than
            // one transport.
            _sink = sink;
        }
    }

    /// <summary>
    /// Disconnects the handle from no-longer-live transport.
    /// </summary>
    internal void Detach()
    {
        lock (_gate)
        {
            _sink = null;
        }
    }

    /// <summary>Reports how an earlier steer resolved. Runs on the caller's thread.</summary>
    internal void Report(string steerId, PiSteerOutcome outcome)
    {
        // The delegate is read once, so a handler removed concurrently may still get this call;
        // with no handler the observation is simply lost.
        OutcomeObserved?.Invoke(this, new PiSteerOutcomeEventArgs(steerId, outcome));
    }
}
