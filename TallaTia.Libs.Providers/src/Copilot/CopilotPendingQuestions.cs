/*
 * Bridges Copilot SDK user-input requests to a host callback and reports them on an event channel.
 * RecordRequested queues the SDK's requested events. HandleAsync then claims the queued entry
 * whose question text matches, registers a pending question with its own cancellable token, emits
 * a UserInputRequested event and awaits the handler. RecordCompleted lets Copilot withdraw a
 * question by cancelling that token, and Dispose cancels all of them. A pause clock runs while any
 * question is pending, and PausedDuration sums those intervals; Attach supplies the writer and
 * progress callback, which are skipped until it is called.
 */
using System.Diagnostics;
using System.Threading.Channels;
using GitHub.Copilot;

namespace TallaTia.Libs.Providers.Copilot;

internal sealed class CopilotPendingQuestions : IDisposable
{
    private readonly Func<CopilotUserInputRequest, CancellationToken, Task<CopilotUserInputResponse>> _handler;
    private readonly object _gate = new();
    /// <summary>
    /// SDK requested events not yet claimed by HandleAsync, kept in arrival order so duplicates of
    /// one question text are claimed first-in first-out.
    /// </summary>
    private readonly List<QueuedRequest> _queued = [];
    /// <summary>
    /// Questions currently awaiting the handler; the count going from zero to one and back starts
    /// and stops the pause clock.
    /// </summary>
    private readonly List<PendingQuestion> _pending = [];
    private readonly TimeSpan _questionTimeout;
    private readonly CancellationTokenSource _shutdown;
    private ChannelWriter<CopilotSdkStreamEvent>? _writer;
    private Action? _recordProgress;
    private int _generatedIds;
    /// <summary>
    /// Set to 1 on the first decline and never reset.
    /// </summary>
    private int _declined;
    /// <summary>
    /// Stopwatch timestamp when the current pause began, or -1 when nothing is pending.
    /// </summary>
    private long _pauseStartedTimestamp = -1;
    private TimeSpan _pausedDuration = TimeSpan.Zero;

    public CopilotPendingQuestions(
        Func<CopilotUserInputRequest, CancellationToken, Task<CopilotUserInputResponse>> handler,
        TimeSpan questionTimeout,
        CancellationToken callerToken)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _questionTimeout = questionTimeout;
        // Linked so that cancelling the caller's token has the same effect as Dispose on every
        // pending and future question.
        _shutdown = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
    }

    public int PendingCount
    {
        get
        {
            lock (_gate)
                return _pending.Count;
        }
    }

    public TimeSpan PausedDuration
    {
        get
        {
            lock (_gate)
            {
                // Adds the interval still running, so a closed pause of 2 s plus a current one 1 s
                // old reads as 3 s.
                return _pauseStartedTimestamp < 0
                    ? _pausedDuration
                    : _pausedDuration + Stopwatch.GetElapsedTime(_pauseStartedTimestamp);
            }
        }
    }

    public bool HasDeclinedQuestion => Volatile.Read(ref _declined) != 0;

    public void Attach(ChannelWriter<CopilotSdkStreamEvent> writer, Action recordProgress)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(recordProgress);

        lock (_gate)
        {
            _writer = writer;
            _recordProgress = recordProgress;
        }
    }

    public void RecordRequested(UserInputRequestedData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        lock (_gate)
        {
            // A pending question with no SDK id was asked before this event arrived; queuing it
            // would leave an entry that a later question with the same text could wrongly claim.
            if (_pending.Any(pending => pending.SdkRequestId is null &&
                string.Equals(pending.Question, data.Question, StringComparison.Ordinal)))
            {
                return;
            }

            _queued.Add(new QueuedRequest(data.RequestId, data.ToolCallId, data.Question));
        }
    }

    public CopilotSdkStreamEvent? RecordCompleted(string requestId)
    {
        if (string.IsNullOrEmpty(requestId))
            return null;

        lock (_gate)
        {
            // Answered or already withdrawn questions are skipped, so a late or repeated
            // completion yields no second event.
            var pending = _pending.FirstOrDefault(pending =>
                !pending.Answered && !pending.CompletedByCopilot &&
                string.Equals(pending.SdkRequestId, requestId, StringComparison.Ordinal));
            if (pending is not null)
            {
                pending.CompletedByCopilot = true;
                // Cancelling wakes HandleAsync, whose catch sees CompletedByCopilot and ends
                // without reporting a decline.
                pending.Source.Cancel();
                return new CopilotSdkStreamEvent(
                    CopilotSdkStreamEventType.UserInputCompleted,
                    RequestId: pending.QuestionId);
            }

            // A completion for a question the handler has not reached yet just drops the queued
            // entry, so HandleAsync may later fall back to a generated id.
            var queued = _queued.FindIndex(queued => string.Equals(queued.RequestId, requestId, StringComparison.Ordinal));
            if (queued >= 0)
                _queued.RemoveAt(queued);

            return null;
        }
    }

    public async Task<UserInputResponse?> HandleAsync(UserInputRequest request, UserInputInvocation invocation)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(invocation);

        var question = request.Question ?? string.Empty;
        // After shutdown no question is shown; the SDK gets a decline at once.
        if (_shutdown.IsCancellationRequested)
            throw new CopilotUserInputDeclinedException(question);

        var choices = request.Choices is { Count: > 0 }
            ? request.Choices.ToArray()
            : Array.Empty<string>();
        var allowFreeform = request.AllowFreeform == true;
        PendingQuestion pending;
        CopilotUserInputRequest userRequest;
        ChannelWriter<CopilotSdkStreamEvent>? writer;
        lock (_gate)
        {
            var index = _queued.FindIndex(queued => string.Equals(queued.Question, question, StringComparison.Ordinal));
            var queued = index >= 0 ? _queued[index] : null;
            if (queued is not null)
                _queued.RemoveAt(index);

            // Whitespace-only ids count as empty, so tool call id "  " with request id "r1" gives
            // "r1"; with neither, the first generated id for session s is "copilot-input-s-1".
            var questionId = FirstNonEmpty(queued?.ToolCallId, queued?.RequestId) ??
                             $"copilot-input-{invocation.SessionId}-{Interlocked.Increment(ref _generatedIds)}";
            var source = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
            pending = new PendingQuestion(questionId, queued?.RequestId, question, source);
            // With an infinite timeout only shutdown or a Copilot completion can cancel the wait.
            if (_questionTimeout != Timeout.InfiniteTimeSpan)
                source.CancelAfter(_questionTimeout);
            if (_pending.Count == 0)
                _pauseStartedTimestamp = Stopwatch.GetTimestamp();
            _pending.Add(pending);
            userRequest = new CopilotUserInputRequest(questionId, question, choices, allowFreeform);
            writer = _writer;
        }

        // TryWrite's result is ignored, so with no attached writer or a full or closed channel the
        // event is dropped while the handler still runs.
        writer?.TryWrite(new CopilotSdkStreamEvent(
            CopilotSdkStreamEventType.UserInputRequested,
            invocation.SessionId,
            RequestId: userRequest.RequestId,
            Content: question,
            Choices: choices,
            AllowFreeform: allowFreeform));

        UserInputResponse? answer = null;
        string? declineReason = null;
        try
        {
            var handlerTask = _handler(userRequest, pending.Source.Token);
            // Reading Exception on a faulted handler task marks it observed; the wait below can
            // stop watching the task on cancellation, and its fault would otherwise go unobserved.
            _ = handlerTask.ContinueWith(
                task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // WaitAsync stops waiting when the token fires even if the handler ignores the token.
            var response = await handlerTask.WaitAsync(pending.Source.Token).ConfigureAwait(false);
            answer = response?.ToSdkResponse(userRequest);
            if (answer is null)
            {
                // Either the handler returned null or ToSdkResponse rejected its response.
                declineReason = "the answer is empty, has more than one value, or is not an offered choice";
            }
            else
            {
                // Marked under the lock so RecordCompleted, which checks Answered under the same
                // lock, cannot withdraw the question once it has an answer.
                lock (_gate)
                    pending.Answered = true;
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException) when (pending.CompletedByCopilot)
        {
        }
        catch (OperationCanceledException)
        {
            // Only the per-question timeout is left as a cause, since shutdown and Copilot
            // completion are caught above.
            declineReason = $"it was not answered within {_questionTimeout}";
        }
        catch (Exception ex)
        {
            declineReason = $"the handler failed: {ex.Message}";
        }
        finally
        {
            // Runs on every exit path, so the pause clock always stops even when the handler
            // throws. Once removed, no completion can cancel the source, so it is released here.
            RemovePending(pending);
            pending.Source.Dispose();
        }

        if (answer is not null)
            return answer;

        // Shutdown and Copilot withdrawal end quietly; only timeouts, handler failures and
        // unusable answers set the flag and emit an Error event.
        if (declineReason is not null && !_shutdown.IsCancellationRequested && !pending.CompletedByCopilot)
        {
            Volatile.Write(ref _declined, 1);
            writer?.TryWrite(new CopilotSdkStreamEvent(
                CopilotSdkStreamEventType.Error,
                invocation.SessionId,
                Message: $"Copilot question '{userRequest.RequestId}' was declined: {declineReason}."));
        }

        // Every path without an answer ends here, including shutdown and withdrawal, so the SDK
        // receives a decline rather than null.
        throw new CopilotUserInputDeclinedException(userRequest.RequestId);
    }

    public void Dispose()
    {
        // Cancelling the shutdown source also cancels each question's linked source, so waiting
        // HandleAsync calls end through the shutdown catch.
        _shutdown.Cancel();
        _shutdown.Dispose();
    }

    private void RemovePending(PendingQuestion pending)
    {
        Action? progress = null;
        lock (_gate)
        {
            // A question already removed returns without touching the clock.
            if (!_pending.Remove(pending))
                return;
            if (_pending.Count == 0)
            {
                // The clock stops only when the last pending question leaves, so overlapping
                // questions count as one pause.
                _pausedDuration += Stopwatch.GetElapsedTime(_pauseStartedTimestamp);
                _pauseStartedTimestamp = -1;
                progress = _recordProgress;
            }
        }
        // Invoked after the lock is released, so the callback never runs while _gate is held.
        progress?.Invoke();
    }

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Holds the SDK's ids for a question until HandleAsync matches it by text.
    /// </summary>
    private sealed record QueuedRequest(string RequestId, string? ToolCallId, string Question);

    private sealed class PendingQuestion
    {
        public PendingQuestion(string questionId, string? sdkRequestId, string question, CancellationTokenSource source)
        {
            QuestionId = questionId;
            SdkRequestId = sdkRequestId;
            Question = question;
            Source = source;
        }

        public string QuestionId { get; }
        public string? SdkRequestId { get; }
        public string Question { get; }
        public CancellationTokenSource Source { get; }
        public bool Answered { get; set; }
        public bool CompletedByCopilot { get; set; }
    }
}
