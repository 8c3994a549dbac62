using System;
using System.Threading;
using System.Threading.Tasks;

namespace TallaTia.Libs.Providers.Codebuddy;

/// <summary>
/// The outcome of one in-flight steer, reported to the caller.
/// </summary>
public sealed class CodebuddySteerOutcomeEventArgs(string steerId, CodebuddySteerOutcome outcome) : EventArgs
{
    /// <summary>
    /// The identifier of the steer this outcome belongs to.
    /// </summary>
    public string SteerId { get; } = steerId;

    /// <summary>
    /// Whether the injected turn was consumed into the running turn or left undelivered.
    /// </summary>
    public CodebuddySteerOutcome Outcome { get; } = outcome;
}

/// <summary>
/// The session handle an <see cref="ICodebuddyTurnReconciler"/> receives, through which it injects
/// one or more steering turns into a running session. It is valid only while a sink is attached;
/// once detached, every call is answered as not steerable.
/// </summary>
public sealed class CodebuddyRunSteering
{
    private readonly object _gate = new();
    private Func<string, string, CancellationToken, Task<CodebuddySteerResult>>? _sink;

    /// <summary>
    /// Raised once a steer's outcome is known.
    /// </summary>
    public event EventHandler<CodebuddySteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>
    /// Injects one ↑ steering prompt into the running session and waits for its acknowledgment.
    /// Pass <paramref name="steerId"/> to tie the eventual outcome back to the delivery attempt
    /// being tracked.
    /// </summary>
    public Task<CodebuddySteerResult> SteerAsync(string steerId, string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        Func<string, string, CancellationToken, Task<CodebuddySteerResult>>? sink;
        // The sink is read under the lock but invoked outside it, so a slow send never blocks
        // Attach or Detach; a Detach racing this call still lets the already-read sink run.
        lock (_gate) sink = _sink;
        // Blank text is answered as not steerable without reaching the sink, the same as when no
        // sink is attached.
        return sink is null || string.IsNullOrWhiteSpace(text)
            ? Task.FromResult(CodebuddySteerResult.NotSteerable)
            : sink(steerId, text, cancellationToken);
    }

    /// <summary>
    /// Attaching replaces any sink already present; there is only ever one.
    /// </summary>
    internal void Attach(Func<string, string, CancellationToken, Task<CodebuddySteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate) _sink = sink;
    }

    internal void Detach()
    {
        lock (_gate) _sink = null;
    }

    /// <summary>
    /// Handlers run synchronously on the reporting thread, with no lock held.
    /// </summary>
    internal void Report(string steerId, CodebuddySteerOutcome outcome)
        => OutcomeObserved?.Invoke(this, new CodebuddySteerOutcomeEventArgs(steerId, outcome));
}
