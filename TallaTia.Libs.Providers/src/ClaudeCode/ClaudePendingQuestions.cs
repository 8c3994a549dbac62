using System.Collections.Concurrent;

namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>
/// The run's outstanding interactive questions, each side computed out-of-band so the transcript thread
/// stays reserved for SDK protocol traffic. An answer is written back as the original input extended with
/// an <c>answers</c> map; an unanswerable question — the handler cancels or throws, its own timeout elapses,
/// or the caller cancels — is denied with an explanation. On caller cancellation the deny is sent within a
/// short deadline, and the run gives question tasks a bounded grace to send that deny and unwind before its
/// own cancellation.
/// </summary>
internal sealed class ClaudePendingQuestions : IDisposable
{
    private static readonly TimeSpan CancelDenyTimeout = TimeSpan.FromSeconds(2);

    private readonly Func<ClaudeUserInputRequest, CancellationToken, Task<ClaudeUserInputResponse>> _handler;
    private readonly TimeSpan _questionTimeout;
    private readonly ClaudeStdinWriter _writer;
    private readonly ClaudeStreamCompletionTracker _tracker;
    private readonly CancellationToken _callerToken;
    private readonly CancellationTokenSource _shutdown;
    private readonly ConcurrentDictionary<string, Task> _tasks = new(StringComparer.Ordinal);

    public ClaudePendingQuestions(
        Func<ClaudeUserInputRequest, CancellationToken, Task<ClaudeUserInputResponse>> handler,
        TimeSpan questionTimeout,
        ClaudeStdinWriter writer,
        ClaudeStreamCompletionTracker tracker,
        CancellationToken callerToken)
    {
        _handler = handler;
        _questionTimeout = questionTimeout;
        _writer = writer;
        _tracker = tracker;
        _callerToken = callerToken;
        _shutdown = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
    }

    /// <summary>Starts computing the answer for an incoming <c>can_use_tool</c> question, once per request id.</summary>
    public void Start(ClaudeUserInputRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A repeated request id is ignored so the same question is never answered twice or counted
        // pending twice.
        if (_tasks.ContainsKey(request.RequestId))
        {
            return;
        }

        // Pending is recorded before the task starts so the tracker cannot see the resolve before
        // the matching pending.
        _tracker.RecordQuestionPending();
        var task = Task.Run(() => RunAsync(request));
        _tasks[request.RequestId] = task;
    }

    /// <summary>Cancels every outstanding question computation (its unsent answer is then never written).</summary>
    public void CancelOutstanding()
    {
        if (!_tasks.IsEmpty)
        {
            // Cancels only when questions exist; the linked source also fires on caller
            // cancellation.
            _shutdown.Cancel();
        }
    }

    /// <summary>Gives unfinished question tasks a bounded grace to finish their deny and unwind before cancellation.</summary>
    public async Task WaitForOutstandingAsync(TimeSpan timeout)
    {
        var pending = _tasks.Values.Where(task => !task.IsCompleted).ToArray();
        if (pending.Length == 0)
        {
            return;
        }

        try
        {
            // Waiting stops at the timeout without cancelling the tasks; a timeout or task fault
            // is swallowed.
            await Task.WhenAll(pending).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The run's cancellation unwinds whatever did not finish in time.
        }
    }

    public void Dispose() => _shutdown.Dispose();

    private async Task RunAsync(ClaudeUserInputRequest request)
    {
        var resolved = 0;
        void Resolve()
        {
            // Resolve may be called from the catch paths and again in finally; the exchange makes
            // the tracker see exactly one resolution.
            if (Interlocked.Exchange(ref resolved, 1) == 0)
            {
                _tracker.RecordQuestionResolved();
            }
        }

        try
        {
            await RunCoreAsync(request, Resolve).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The run can already be gone; a failed question task must not bring the host down.
        }
        finally
        {
            Resolve();
        }
    }

    private async Task RunCoreAsync(ClaudeUserInputRequest request, Action resolve)
    {
        using var handlerSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        if (_questionTimeout != Timeout.InfiniteTimeSpan)
        {
            // An infinite timeout leaves the handler bounded only by shutdown and the caller.
            handlerSource.CancelAfter(_questionTimeout);
        }

        Libs.Core.Transport.CliMessage response;
        try
        {
            var handlerTask = _handler(request, handlerSource.Token);
            // Observes a faulted handler task's exception so it is not left unobserved when
            // WaitAsync abandons it.
            _ = handlerTask.ContinueWith(
                static task => { _ = task.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            var answer = await handlerTask.WaitAsync(handlerSource.Token).ConfigureAwait(false);
            // A null answer is denied rather than allowed with an empty answer map.
            response = answer is null
                ? ClaudeControlProtocol.BuildDenyResponse(request.RequestId, ClaudeControlProtocol.NoAnswerMessage)
                : ClaudeControlProtocol.BuildAllowResponse(request.RequestId, request.Input, answer.Answers);
        }
        catch (OperationCanceledException) when (_callerToken.IsCancellationRequested)
        {
            // Caller cancellation is checked first because it also trips the linked shutdown
            // source; this case still sends a deny, using its own deadline since the caller token
            // is already cancelled.
            resolve();
            await SendCancelDenyAsync(request).ConfigureAwait(false);
            return;
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // Shutdown without caller cancellation sends nothing; the unsent answer is dropped.
            return;
        }
        catch (OperationCanceledException) when (handlerSource.IsCancellationRequested)
        {
            // Reached only when the handler's own timeout elapsed.
            response = ClaudeControlProtocol.BuildDenyResponse(request.RequestId, ClaudeControlProtocol.QuestionTimedOutMessage);
        }
        catch (Exception exception)
        {
            response = ClaudeControlProtocol.BuildDenyResponse(
                request.RequestId,
                string.IsNullOrWhiteSpace(exception.Message) ? ClaudeControlProtocol.NoAnswerMessage : "The question handler failed: " + exception.Message);
        }

        // Resolved before the write so a slow or failing write cannot keep the question counted as
        // pending.
        resolve();
        await _writer.SendAsync(response, _callerToken).ConfigureAwait(false);
    }

    private async Task SendCancelDenyAsync(ClaudeUserInputRequest request)
    {
        // The deny gets a fresh two-second token because the caller token is already cancelled.
        using var denySource = new CancellationTokenSource(CancelDenyTimeout);
        try
        {
            await _writer.SendAsync(
                ClaudeControlProtocol.BuildDenyResponse(request.RequestId, ClaudeControlProtocol.QuestionCancelledMessage),
                denySource.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The run was already cancelled; a deny that cannot be sent is dropped.
        }
    }
}
