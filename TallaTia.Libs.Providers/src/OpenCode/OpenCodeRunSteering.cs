namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// The fate of one steer, reported from the steering layer.
/// </summary>
public sealed class OpenCodeSteerOutcomeEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OpenCodeSteerOutcomeEventArgs"/> class.
    /// </summary>
    public OpenCodeSteerOutcomeEventArgs(string steerId, OpenCodeSteerOutcome outcome)
    {
        SteerId = steerId;
        Outcome = outcome;
    }

    /// <summary>The id the caller chose for the steer.</summary>
    public string SteerId { get; }

    /// <summary>
    /// Consumed when the turn saw the steer delivered; NotConsumed when its deadline passed or the
    /// turn ended first.
    /// </summary>
    public OpenCodeSteerOutcome Outcome { get; }
}

/// <summary>
/// The endpoint a mid-run steer is aimed at, used to send steers into one run and to observe
/// their outcomes. A sink is attached while a turn accepts steers and detached afterwards.
/// </summary>
public sealed class OpenCodeRunSteering
{
    private readonly object _gate = new();
    private Func<string, string, CancellationToken, Task<OpenCodeSteerResult>>? _sink;

    /// <summary>
    /// Reports one steer's fate: <see cref="OpenCodeSteerOutcome.Consumed"/> when it was
    /// delivered, else <see cref="OpenCodeSteerOutcome.NotConsumed"/>.
    /// </summary>
    public event EventHandler<OpenCodeSteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>
    /// Offers <paramref name="text"/> to the running turn under the caller's own id. A steer
    /// with no attached turn resolves <see cref="OpenCodeSteerResult.NotSteerable"/>; otherwise
    /// the attached turn decides, and a sent steer's fate follows through
    /// <see cref="OutcomeObserved"/>.
    /// </summary>
    public Task<OpenCodeSteerResult> SteerAsync(
        string steerId,
        string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        Func<string, string, CancellationToken, Task<OpenCodeSteerResult>>? sink;
        // The sink is copied under the lock and called outside it, so a concurrent Detach cannot
        // null it between check and call, and a slow sink never blocks Attach or Detach.
        lock (_gate)
        {
            sink = _sink;
        }

        return sink is null
            ? Task.FromResult(OpenCodeSteerResult.NotSteerable)
            : sink(steerId, text, cancellationToken);
    }

    /// <summary>
    /// Replaces any sink already attached; the last Attach wins.
    /// </summary>
    internal void Attach(Func<string, string, CancellationToken, Task<OpenCodeSteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            _sink = sink;
        }
    }

    internal void Detach()
    {
        lock (_gate)
        {
            _sink = null;
        }
    }

    internal void Report(string steerId, OpenCodeSteerOutcome outcome)
    {
        // Handlers run synchronously on the reporting thread.
        OutcomeObserved?.Invoke(this, new OpenCodeSteerOutcomeEventArgs(steerId, outcome));
    }
}
