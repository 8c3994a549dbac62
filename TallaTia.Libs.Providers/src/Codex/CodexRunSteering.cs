namespace TallaTia.Libs.Providers.Codex;

/// <summary>
/// Fire-and-forget window used to steer a running Codex turn without blocking the sender.
/// </summary>
public sealed class CodexRunSteering
{
    private readonly object _gate = new();
    private Func<string, string, CancellationToken, Task<CodexSteerResult>>? _sink;

    /// <summary>
    /// Raised whenever a steer outcome becomes known.
    /// </summary>
    public event EventHandler<CodexSteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>
    /// Attempts to inject input while the active run is still alive.
    /// </summary>
    /// <param name="steerId">Unique steer identifier.</param>
    /// <param name="text">Injected input text.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Synchronous acceptance outcome.</returns>
    public Task<CodexSteerResult> SteerAsync(
        string steerId,
        string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        // Copy the sink under the lock but call it outside, so a slow sink never holds the gate
        // and blocks Attach or Detach. A Detach that lands after the copy still lets this one call
        // reach the old sink.
        Func<string, string, CancellationToken, Task<CodexSteerResult>>? sink;
        lock (_gate)
        {
            sink = _sink;
        }

        // With no run attached, the result is NotSteerable and nothing is sent.
        return sink is null
            ? Task.FromResult(CodexSteerResult.NotSteerable)
            : sink(steerId, text, cancellationToken);
    }

    internal void Attach(Func<string, string, CancellationToken, Task<CodexSteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        lock (_gate)
        {
            // A second Attach replaces the earlier sink rather than adding to it.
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

    /// <summary>
    /// Handlers run synchronously on the reporting thread; with no subscribers the outcome is
    /// dropped.
    /// </summary>
    internal void Report(string steerId, CodexSteerOutcome outcome)
        => OutcomeObserved?.Invoke(this, new CodexSteerOutcomeEventArgs(steerId, outcome));
}

/// <summary>
/// Async outcome event arguments.
/// </summary>
public sealed class CodexSteerOutcomeEventArgs : EventArgs
{
    /// <summary>Initializes a new instance of the <see cref="CodexSteerOutcomeEventArgs" /> class.</summary>
    /// <param name="steerId">Steer identifier.</param>
    /// <param name="outcome">Outcome.</param>
    public CodexSteerOutcomeEventArgs(string steerId, CodexSteerOutcome outcome)
    {
        SteerId = steerId;
        Outcome = outcome;
    }

    /// <summary>Steer identifier.</summary>
    public string SteerId { get; }

    /// <summary>Observed outcome.</summary>
    public CodexSteerOutcome Outcome { get; }
}
