/*
 * Tracks steering requests through one window: TryOpen moves it from idle to accepting,
 * TryRegister records each request under a generated request id while accepting, and CloseWindow
 * or Finish closes it. A request's reply and the echoed steering message can arrive in either
 * order, so State records which came first: a successful reply marks it Accepted, a matching
 * message marks it Injected, and the second of the two removes it and reports Consumed. One lock
 * guards all shared state, while Reply completion and reports run after the lock is released.
 */
using System.Threading.Tasks;

namespace TallaTia.Libs.Providers.Omp;

internal sealed class OmpSteerTracker
{
    private readonly OmpRunSteering? _steering;
    private readonly object _gate = new();
    /// <summary>
    /// Holds every steer id ever registered, even after removal or abandonment, so a repeated id is
    /// refused for the tracker's lifetime.
    /// </summary>
    private readonly HashSet<string> _steerIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingSteer> _openByRequestId = new(StringComparer.Ordinal);
    private OmpSteerWindow _window = OmpSteerWindow.Idle;
    private int _sequence;

    public OmpSteerTracker(OmpRunSteering? steering)
    {
        _steering = steering;
    }

    /// <summary>
    /// The window never returns to Idle once closed, so only the first call can succeed.
    /// </summary>
    public bool TryOpen()
    {
        lock (_gate)
        {
            if (_window != OmpSteerWindow.Idle)
            {
                return false;
            }

            _window = OmpSteerWindow.Accepting;
            return true;
        }
    }

    public bool TryRegister(string steerId, string text, out PendingSteer? steer)
    {
        lock (_gate)
        {
            if (_window != OmpSteerWindow.Accepting || !_steerIds.Add(steerId))
            {
                steer = null;
                return false;
            }

            // The counter is incremented before the request id is built, so the first steer gets
            // sequence 1 and id "tallatia-steer-1".
            steer = new PendingSteer(steerId, $"tallatia-steer-{++_sequence}", text, _sequence);
            _openByRequestId[steer.RequestId] = steer;
            return true;
        }
    }

    /// <summary>
    /// Removes the request without completing Reply or reporting, and the steer id stays taken.
    /// </summary>
    public void Abandon(PendingSteer steer)
    {
        lock (_gate)
        {
            _openByRequestId.Remove(steer.RequestId);
        }
    }

    public void OnReply(OmpSteerReply reply)
    {
        PendingSteer? pending;
        var result = OmpSteerResult.NotSteerable;
        var consumedWhileWaitingForReply = false;
        lock (_gate)
        {
            // Replies for unknown or already removed request ids are ignored.
            if (!_openByRequestId.TryGetValue(reply.RequestId, out pending))
            {
                return;
            }

            // A failed reply drops the request and completes Reply with NotSteerable, even if its
            // message was already seen, and reports nothing.
            if (!reply.Success)
            {
                _openByRequestId.Remove(reply.RequestId);
            }
            else if (pending.State == OmpSteerState.Injected)
            {
                _openByRequestId.Remove(reply.RequestId);
                result = OmpSteerResult.Sent;
                consumedWhileWaitingForReply = true;
            }
            else
            {
                pending.State = OmpSteerState.Accepted;
                result = OmpSteerResult.Sent;
            }
        }

        pending.Reply.TrySetResult(result);
        if (consumedWhileWaitingForReply)
        {
            _steering?.Report(pending.SteerId, OmpSteerOutcome.Consumed);
        }
    }

    public void OnSteeringMessage(string text)
    {
        PendingSteer? pending;
        var consumedAcceptedSteer = false;
        lock (_gate)
        {
            // Text must match exactly, and the lowest sequence wins, so identical texts pair in
            // registration order: with sequences 2 and 5 pending, the first message takes 2 and
            // the next takes 5.
            pending = _openByRequestId.Values
                .Where(steer => steer.State != OmpSteerState.Injected &&
                    string.Equals(steer.Text, text, StringComparison.Ordinal))
                .OrderBy(steer => steer.Sequence)
                .FirstOrDefault();
            if (pending is null)
            {
                return;
            }

            if (pending.State == OmpSteerState.Accepted)
            {
                _openByRequestId.Remove(pending.RequestId);
                consumedAcceptedSteer = true;
            }
            else
            {
                pending.State = OmpSteerState.Injected;
            }
        }

        if (consumedAcceptedSteer)
        {
            _steering?.Report(pending.SteerId, OmpSteerOutcome.Consumed);
        }
    }

    public void CloseWindow()
    {
        lock (_gate)
        {
            _window = OmpSteerWindow.Closed;
        }
    }

    /// <summary>
    /// Settles whatever is still open, in sequence order: Accepted steers already hold Sent and are
    /// reported NotConsumed, Injected ones get Sent and Consumed, and unanswered ones get
    /// NotSteerable.
    /// </summary>
    public void Finish()
    {
        List<PendingSteer> pending;
        lock (_gate)
        {
            _window = OmpSteerWindow.Closed;
            pending = _openByRequestId.Values.OrderBy(steer => steer.Sequence).ToList();
            _openByRequestId.Clear();
        }

        foreach (var steer in pending)
        {
            switch (steer.State)
            {
                case OmpSteerState.Accepted:
                    _steering?.Report(steer.SteerId, OmpSteerOutcome.NotConsumed);
                    break;
                case OmpSteerState.Injected:
                    steer.Reply.TrySetResult(OmpSteerResult.Sent);
                    _steering?.Report(steer.SteerId, OmpSteerOutcome.Consumed);
                    break;
                default:
                    steer.Reply.TrySetResult(OmpSteerResult.NotSteerable);
                    break;
            }
        }
    }

    internal sealed class PendingSteer
    {
        public PendingSteer(string steerId, string requestId, string text, int sequence)
        {
            SteerId = steerId;
            RequestId = requestId;
            Text = text;
            Sequence = sequence;
            // Continuations of awaiters run asynchronously rather than inline on the thread that
            // calls TrySetResult.
            Reply = new TaskCompletionSource<OmpSteerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string SteerId { get; }

        public string RequestId { get; }

        public string Text { get; }

        public int Sequence { get; }

        public OmpSteerState State { get; set; }

        public TaskCompletionSource<OmpSteerResult> Reply { get; }
    }
}
