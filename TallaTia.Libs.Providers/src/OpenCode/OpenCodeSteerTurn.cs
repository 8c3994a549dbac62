/*
 * Manages one turn's steer window on the shared steering handle: Start installs SteerAsync as its
 * sink and Dispose removes it. SteerAsync sends steers one at a time under _sendGate, records a
 * deadline source per steer id in _pending, and starts a timer that reports NotConsumed if no
 * delivery is seen in time. Delivered, the timer and EndAsync each remove the entry under _sync
 * before reporting, so only whichever removes it first reports, and a pending entry is reported at
 * most once.
 */
namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// The mid-run steer window of one turn: accepts steers once started, unless a pending form
/// withholds it, and stops accepting them when ended. Each sent steer holds a deadline of its
/// own; a steer not delivered before it is reported as not-consumed.
/// </summary>
internal sealed class OpenCodeSteerTurn(
    OpenCodeHttpClient client,
    string sessionId,
    OpenCodeRunSteering handle,
    TimeSpan deliveryTimeout) : IDisposable
{
    private readonly object _sync = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly Dictionary<string, CancellationTokenSource> _pending = new(StringComparer.Ordinal);
    private bool _running;
    /// <summary>
    /// Until Start replaces it, no form is treated as pending.
    /// </summary>
    private Func<bool> _hasPendingForm = () => false;

    public void Start(Func<bool> hasPendingForm)
    {
        lock (_sync)
        {
            _hasPendingForm = hasPendingForm;
            _running = true;
        }

        // Attached only after _running is set, so the first steer through the handle finds the
        // turn open.
        handle.Attach(SteerAsync);
    }

    public void Delivered(string inboxId)
    {
        if (string.IsNullOrEmpty(inboxId))
        {
            return;
        }

        lock (_sync)
        {
            if (!_pending.Remove(inboxId, out var deadline))
            {
                return;
            }

            // Cancelling ends DeadlineAsync's delay, so its timer exits without reporting.
            deadline.Cancel();
        }

        handle.Report(inboxId, OpenCodeSteerOutcome.Consumed);
    }

    public async Task EndAsync()
    {
        // Holding the send gate lets an in-flight send finish and register its entry first, so
        // that entry is reported here.
        await _sendGate.WaitAsync().ConfigureAwait(false);
        List<string> unresolved;
        try
        {
            lock (_sync)
            {
                _running = false;
                unresolved = [.. _pending.Keys];
                foreach (var deadline in _pending.Values)
                {
                    deadline.Cancel();
                }

                _pending.Clear();
            }
        }
        finally
        {
            _sendGate.Release();
        }

        // Reports are raised outside the lock, so event handlers never run while _sync is held.
        foreach (var steerId in unresolved)
        {
            handle.Report(steerId, OpenCodeSteerOutcome.NotConsumed);
        }
    }

    public void Dispose()
    {
        handle.Detach();
    }

    private async Task<OpenCodeSteerResult> SteerAsync(string steerId, string text, CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled wait returns NotSteerable before any state changes.
            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return OpenCodeSteerResult.NotSteerable;
        }

        try
        {
            CancellationTokenSource deadline;
            lock (_sync)
            {
                if (!_running || _hasPendingForm())
                {
                    return OpenCodeSteerResult.NotSteerable;
                }

                // The entry exists before the send, so a delivery notice arriving mid-send can
                // still resolve it; the deadline is then already cancelled.
                deadline = new CancellationTokenSource();
                _pending[steerId] = deadline;
            }

            try
            {
                await client.SendSteerAsync(sessionId, steerId, text, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A failed send drops the entry without raising an outcome; the caller learns of
                // it from the returned NotSteerable.
                RemoveSilently(steerId, deadline);
                return OpenCodeSteerResult.NotSteerable;
            }
            catch (Exception)
            {
                RemoveSilently(steerId, deadline);
                return OpenCodeSteerResult.NotSteerable;
            }

            // The timer is not awaited, so the caller gets Sent right after the send.
            _ = DeadlineAsync(steerId, deadline.Token);
            return OpenCodeSteerResult.Sent;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private void RemoveSilently(string steerId, CancellationTokenSource deadline)
    {
        lock (_sync)
        {
            // another path may have resolved this steer already
            if (_pending.Remove(steerId))
            {
                deadline.Cancel();
            }
        }
    }

    private async Task DeadlineAsync(string steerId, CancellationToken token)
    {
        try
        {
            await Task.Delay(deliveryTimeout, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_sync)
        {
            // Removal fails when Delivered, EndAsync or a failed send already resolved the steer.
            if (!_pending.Remove(steerId))
            {
                return;
            }
        }

        handle.Report(steerId, OpenCodeSteerOutcome.NotConsumed);
    }
}
