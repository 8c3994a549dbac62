using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace TallaTia.Libs.Providers.Copilot;

/// <summary>
/// A live handle to the carrier session currently running the dispatched run.
///
/// <para>
/// The host pre-mints an opaque <c>steer_id</c> before the run starts, so ledger
/// correlation is stable from the moment dispatch is issued.
/// </para>
/// </summary>
public sealed class CopilotRunSteering
{
    private readonly object _gate = new();
    /// <summary>
    /// Null while no turn is attached; SteerAsync then answers NotSteerable instead of throwing.
    /// </summary>
    private Func<string, string, CancellationToken, Task<CopilotSteerResult>>? _sink;

    /// <summary>
    /// Raised once the verdict for a steer is final.
    ///
    /// <para>
    /// A remote operator's steer is the one case where acceptance does not mean
    /// success, so the host must hear the real outcome out of band instead of
    /// polling the carrier.
    /// </para>
    /// </summary>
    public event EventHandler<CopilotSteerOutcomeEventArgs>? OutcomeObserved;

    /// <summary>
    /// Steers the run that is currently executing.
    /// </summary>
    public Task<CopilotSteerResult> SteerAsync(
        string steerId,
        string text,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(steerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        // Copied under the gate and invoked outside it, so a sink that awaits never holds the
        // gate. A Detach after the copy still lets this call reach the old sink.
        Func<string, string, CancellationToken, Task<CopilotSteerResult>>? sink;
        lock (_gate)
        {
            sink = _sink;
        }

        return sink is null
            ? Task.FromResult(CopilotSteerResult.NotSteerable)
            : sink(steerId, text, cancellationToken);
    }

    internal void Attach(Func<string, string, CancellationToken, Task<CopilotSteerResult>> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        lock (_gate)
        {
            // Replaces any earlier sink; the last Attach wins.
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
    /// Reports the final verdict for an accepted steer.
    /// </summary>
    internal void Report(string steerId, CopilotSteerOutcome outcome)
    {
        // Handlers run synchronously on the reporting thread. CopilotSteerTurn calls this only
        // after releasing its own gate.
        OutcomeObserved?.Invoke(this, new CopilotSteerOutcomeEventArgs(steerId, outcome));
    }
}

/// <summary>
/// Tracks the steers accepted for one dispatched turn.
///
/// <para>
/// Kept out of the client so the bookkeeping can be exercised without a running
/// copilot process.
/// </para>
/// </summary>
internal sealed class CopilotSteerTurn
{
    private readonly CopilotRunSteering _handle;
    /// <summary>
    /// How long an accepted steer waits for its user.message before it is reported NotConsumed.
    /// Counted from acceptance, not from the SteerAsync call.
    /// </summary>
    private readonly TimeSpan _deliveryTimeout;
    private readonly object _gate = new();
    /// <summary>
    /// Matched by id to reject duplicates and by text for user messages. Find returns the oldest
    /// entry, so of two steers with equal text the earlier one is retired first.
    /// </summary>
    private readonly List<PendingSteer> _steers = [];

    private Func<string, CancellationToken, Task>? _sendSteer;
    private bool _running;
    private bool _closed;

    public CopilotSteerTurn(CopilotRunSteering handle, TimeSpan deliveryTimeout)
    {
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        _deliveryTimeout = deliveryTimeout;
    }

    /// <summary>
    /// Opens the turn and starts it under the same lock steers are checked in under.
    ///
    /// <para>
    /// Setting the send sink alone would open a window in which a steer that no carrier
    /// session has consumed could still be accepted.
    /// </para>
    /// </summary>
    public Task Start(
        Func<string, CancellationToken, Task> sendSteer,
        Func<Task> startTurn)
    {
        ArgumentNullException.ThrowIfNull(sendSteer);
        ArgumentNullException.ThrowIfNull(startTurn);

        lock (_gate)
        {
            _sendSteer = sendSteer;
            // startTurn's synchronous part runs under the gate, so steers from other threads wait
            // until it returns its task. A task that faults later does not reset _running.
            _running = true;
            try
            {
                return startTurn();
            }
            catch
            {
                // The sink stays set, but with _running false every steer is still rejected.
                _running = false;
                throw;
            }
        }
    }

    public Task<CopilotSteerResult> SteerAsync(
        string steerId,
        string text,
        CancellationToken cancellationToken)
    {
        PendingSteer? steer;
        Task sendTask;

        lock (_gate)
        {
            // A TimedOut entry still held here blocks reuse of its id for the rest of the turn.
            if (!_running || _sendSteer is null || _steers.Exists(pending => pending.SteerId == steerId))
            {
                return Task.FromResult(CopilotSteerResult.NotSteerable);
            }

            // Listed before the send so that a user.message arriving before acceptance completes
            // can already be attributed to this steer.
            steer = new PendingSteer(steerId, text);
            _steers.Add(steer);

            try
            {
                sendTask = _sendSteer(text, cancellationToken);
            }
            catch (Exception)
            {
                // A synchronous send failure reports no outcome; the caller only sees
                // NotSteerable.
                Remove(steer);
                return Task.FromResult(CopilotSteerResult.NotSteerable);
            }
        }

        // Acceptance is awaited outside the gate.
        return AwaitAcceptanceAsync(steer, sendTask);
    }

    /// <summary>
    /// Retires the steer whose text matches an observed user message.
    ///
    /// <para>
    /// A message that matches no steer stays unattributed rather than guessed.
    /// </para>
    /// </summary>
    public void ObserveUserMessage(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return;
        }

        PendingSteer? consumed = null;
        lock (_gate)
        {
            // Exact ordinal match. A steer still in Sending can match too, and is then settled as
            // Consumed here.
            var candidate = _steers.Find(pending => string.Equals(pending.Text, content, StringComparison.Ordinal));
            if (candidate is null)
            {
                return;
            }

            // A TimedOut entry is only released here: its deadline already reported NotConsumed,
            // so no second verdict is sent.
            Remove(candidate);
            if (candidate.State == SteerState.TimedOut)
            {
                return;
            }

            consumed = candidate;
        }

        // Reported outside the gate so handlers can call back into this turn.
        _handle.Report(consumed.SteerId, CopilotSteerOutcome.Consumed);
    }

    /// <summary>
    /// Closes the turn and resolves what is left in flight.
    ///
    /// <para>
    /// A steer the server already accepted has no run left to land in, so it reports
    /// <see cref="CopilotSteerOutcome.NotConsumed"/> rather than leaving the host's
    /// ledger open forever. One that timed out has already reported its final verdict
    /// and is only released here. One still being sent is settled once its acceptance
    /// resolves.
    /// </para>
    /// </summary>
    public void Close()
    {
        var undelivered = new List<PendingSteer>();

        lock (_gate)
        {
            _running = false;
            _closed = true;

            // FindAll returns a copy, so removing inside the loop is fine. Sending steers are left
            // in place for AwaitAcceptanceAsync, which sees _closed.
            foreach (var steer in _steers.FindAll(pending => pending.State != SteerState.Sending))
            {
                if (steer.State == SteerState.Accepted)
                {
                    undelivered.Add(steer);
                }

                Remove(steer);
            }
        }

        foreach (var steer in undelivered)
        {
            _handle.Report(steer.SteerId, CopilotSteerOutcome.NotConsumed);
        }
    }

    /// <summary>
    /// Resolves a steer's acceptance and holds the correlation until the run can no
    /// longer react to it.
    ///
    /// <para>
    /// The steer is already in the ledger before the send is even attempted, so
    /// dropping it on rejection leaves exactly one state that means "settled for
    /// good": the entry still there but marked <see cref="SteerState.TimedOut"/>. A
    /// <c>user.message</c> arriving for it is then recognised as one this dispatch
    /// could no longer claim, and left unattributed.
    /// </para>
    /// </summary>
    private async Task<CopilotSteerResult> AwaitAcceptanceAsync(PendingSteer steer, Task sendTask)
    {
        try
        {
            await sendTask.ConfigureAwait(false);
        }
        catch (Exception)
        {
            lock (_gate)
            {
                // Only a user.message removes a Sending entry, and it has already reported
                // Consumed. Answering Sent keeps the caller consistent with that verdict.
                if (steer.Removed)
                {
                    return CopilotSteerResult.Sent;
                }

                // A rejected send leaves without reporting any outcome.
                Remove(steer);
            }

            return CopilotSteerResult.NotSteerable;
        }

        CopilotSteerOutcome? closedOutcome = null;

        lock (_gate)
        {
            // Removed here means a user.message already consumed the steer during the send.
            if (!steer.Removed)
            {
                if (_closed)
                {
                    // The turn ended while the server was still accepting this steer, after
                    // Close had already settled everything it could see. The run has no
                    // session left to land it in, so it ended unconsumed.
                    Remove(steer);
                    closedOutcome = CopilotSteerOutcome.NotConsumed;
                }
                else
                {
                    steer.State = SteerState.Accepted;
                    ArmDeadline(steer);
                }
            }
        }

        if (closedOutcome is { } outcome)
        {
            _handle.Report(steer.SteerId, outcome);
        }

        return CopilotSteerResult.Sent;
    }

    private void ArmDeadline(PendingSteer steer)
    {
        var deadline = new CancellationTokenSource();
        steer.Deadline = deadline;
        // Not awaited. It reports on expiry and stops early through Remove's Cancel.
        ExpireAsync(steer, deadline.Token);
    }

    private async Task ExpireAsync(PendingSteer steer, CancellationToken token)
    {
        try
        {
            await Task.Delay(_deliveryTimeout, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A user.message arrived in time, or the turn ended.
            return;
        }

        lock (_gate)
        {
            // Rechecked under the gate because the delay can finish just as a removal cancels it.
            if (steer.Removed || steer.State != SteerState.Accepted)
            {
                return;
            }

            // Marked rather than removed, so a user.message that finally shows up now
            // still has something to match against and is not mistaken for an
            // autonomous continuation.
            steer.State = SteerState.TimedOut;
        }

        _handle.Report(steer.SteerId, CopilotSteerOutcome.NotConsumed);
    }

    private void Remove(PendingSteer steer)
    {
        steer.Removed = true;
        // Cancelling ends the pending delay, so ExpireAsync returns without reporting.
        steer.Deadline?.Cancel();
        _steers.Remove(steer);
    }

    private sealed class PendingSteer
    {
        public PendingSteer(string steerId, string text)
        {
            SteerId = steerId;
            Text = text;
        }

        public string SteerId { get; }

        public string Text { get; }

        public SteerState State { get; set; } = SteerState.Sending;

        public CancellationTokenSource? Deadline { get; set; }

        /// <summary>
        /// Lets continuations that still hold the entry see that it has left the list.
        /// </summary>
        public bool Removed { get; set; }
    }

    private enum SteerState
    {
        /// <summary>
        /// The server has not accepted the steer yet.
        /// </summary>
        Sending,

        /// <summary>
        /// Accepted; awaiting the verdict from <c>user.message</c> or the deadline.
        /// </summary>
        Accepted,

        /// <summary>
        /// Resolved by the deadline. Kept only so a late <c>user.message</c> is
        /// recognised as undeliverable rather than autonomous.
        /// </summary>
        TimedOut,
    }
}
