using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TallaTia.Libs.Core.Acp;

namespace TallaTia.Libs.Providers.Codebuddy;

/// <summary>
/// Tracks the ↑ prompts a reconciler tries to inject on top of the turn the session was created
/// for, and reports whether each one was consumed.
/// </summary>
internal sealed class CodebuddySteerTracker
{
    private readonly Func<string, string, CancellationToken, Task<JsonElement>> _sendSteer;
    private readonly TimeSpan _deliveryTimeout;
    private readonly object _gate = new();
    private readonly List<SteerState> _steers = [];
    private readonly Dictionary<string, SteerState> _openById = new(StringComparer.Ordinal);

    // Every steer id ever accepted, open or closed. A steer's acknowledgment may arrive after its
    // deadline has closed it; this keeps such a late receipt distinguishable from a stray id that
    // was never sent.
    private readonly HashSet<string> _knownIds = new(StringComparer.Ordinal);
    private bool _windowOpen = true;

    public CodebuddySteerTracker(
        Func<string, string, CancellationToken, Task<JsonElement>> sendSteer,
        TimeSpan deliveryTimeout)
    {
        _sendSteer = sendSteer ?? throw new ArgumentNullException(nameof(sendSteer));
        _deliveryTimeout = deliveryTimeout;
    }

    /// <summary>
    /// Injects one ↑ steering prompt and waits for its acknowledgment, marking the steer accepted
    /// when that acknowledgment reports <c>steered</c>.
    /// </summary>
    /// <remarks>
    /// The acknowledgment is capped by a delivery deadline measured from the injection, and a
    /// caller's own cancellation still wins.
    /// </remarks>
    public async Task<CodebuddySteerResult> SteerAsync(string steerId, string text, CancellationToken cancellationToken = default)
    {
        SteerState state;
        lock (_gate)
        {
            // Add doubles as the duplicate check: an id seen before, even one already closed, is
            // refused, so each id is sent at most once.
            if (!_windowOpen || !_knownIds.Add(steerId))
                return CodebuddySteerResult.NotSteerable;

            state = new SteerState(steerId);
            _steers.Add(state);
            // Registered before sending, so an echo arriving ahead of the acknowledgment still
            // finds the steer open.
            _openById[steerId] = state;
        }

        JsonElement acknowledgment;
        try
        {
            // The linked source fires on whichever comes first, the caller's token or the delivery
            // timeout.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(_deliveryTimeout);
            acknowledgment = await _sendSteer(steerId, text, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure, including timeout or caller cancellation, leaves the steer unaccepted
            // and drops it from Finish's results.
            Abandon(state);
            return CodebuddySteerResult.NotSteerable;
        }

        lock (_gate)
        {
            // Finish may have run while the send was awaited; the outcome it reported must not be
            // changed by a late acknowledgment.
            if (state.Closed)
                return CodebuddySteerResult.NotSteerable;
            // Only a literal JSON true under "steered" counts; a missing property, false, or a
            // string such as "true" is treated as refused.
            if (!IsSteered(acknowledgment))
            {
                Abandon(state);
                return CodebuddySteerResult.NotSteerable;
            }

            state.Accepted = true;
        }

        return CodebuddySteerResult.Sent;
    }

    /// <summary>
    /// Marks a steer consumed when its turn echoes its own ↑ prompt back as a user message. Returns
    /// whether the notification carried the id of a known steer.
    /// </summary>
    public bool Observe(AcpNotification notification)
    {
        if (!TryGetUserMessageId(notification, out var messageId))
            return false;

        lock (_gate)
        {
            // A known but closed id is still reported as recognised, so a late echo is not
            // mistaken for a stray message.
            if (!_knownIds.Contains(messageId))
                return false;
            // Only steers still open are marked; an echo after Finish or Abandon changes nothing.
            if (_openById.TryGetValue(messageId, out var state))
                state.Injected = true;

            return true;
        }
    }

    /// <summary>
    /// Stops accepting new steers once the exchange behind the injection closes.
    /// </summary>
    /// <remarks>
    /// A steer whose acknowledgment has not yet arrived may still be accepted until
    /// <see cref="Finish"/> closes it.
    /// </remarks>
    public void CloseWindow()
    {
        lock (_gate)
            _windowOpen = false;
    }

    /// <summary>
    /// Closes the window, closes every open steer, and returns each accepted steer's outcome
    /// keyed by its id.
    /// </summary>
    public IReadOnlyList<(string SteerId, CodebuddySteerOutcome Outcome)> Finish()
    {
        lock (_gate)
        {
            // Finish also closes the window, so no steer can be opened after outcomes are
            // collected.
            _windowOpen = false;

            var outcomes = new List<(string SteerId, CodebuddySteerOutcome)>();
            foreach (var steer in _steers)
            {
                // Steers still awaiting acknowledgment are closed without an outcome; their send
                // then returns not steerable.
                if (steer.Accepted)
                    outcomes.Add((steer.Id, steer.Injected ? CodebuddySteerOutcome.Consumed : CodebuddySteerOutcome.NotConsumed));
                steer.Closed = true;
            }
            // Clearing the lists does not touch the known ids, so reusing an old id stays refused.
            _steers.Clear();
            _openById.Clear();
            return outcomes;
        }
    }

    /// <summary>
    /// Closes a steer the CLI did not accept. Removing it from the open set keeps a stale
    /// acknowledgment from rewriting an outcome already handed to the caller.
    /// </summary>
    private void Abandon(SteerState state)
    {
        lock (_gate)
        {
            state.Closed = true;
            // Removal keeps a refused steer out of Finish's outcomes.
            _steers.Remove(state);
            _openById.Remove(state.Id);
        }
    }

    private static bool IsSteered(JsonElement reply)
        => reply.ValueKind == JsonValueKind.Object
           && reply.TryGetProperty("steered", out var steered)
           && steered.ValueKind == JsonValueKind.True;

    private static bool TryGetUserMessageId(AcpNotification notification, out string messageId)
    {
        messageId = string.Empty;
        if (!string.Equals(notification.Method, "session/update", StringComparison.OrdinalIgnoreCase)
            || notification.Parameters.ValueKind != JsonValueKind.Object
            || !notification.Parameters.TryGetProperty("update", out var update)
            || update.ValueKind != JsonValueKind.Object
            || !update.TryGetProperty("sessionUpdate", out var kind)
            || kind.ValueKind != JsonValueKind.String
            || !string.Equals(kind.GetString(), "user_message_chunk", StringComparison.Ordinal)
            || !update.TryGetProperty("_meta", out var meta)
            || meta.ValueKind != JsonValueKind.Object
            || !meta.TryGetProperty("codebuddy.ai/messageId", out var id)
            || id.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // An empty id is rejected, so Observe never matches on it.
        messageId = id.GetString() ?? string.Empty;
        return messageId.Length > 0;
    }

    private sealed class SteerState(string id)
    {
        public string Id { get; } = id;

        public bool Accepted { get; set; }

        public bool Injected { get; set; }

        public bool Closed { get; set; }
    }
}
