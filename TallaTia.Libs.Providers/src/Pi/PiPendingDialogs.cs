/*
 * Runs Pi user-input dialog requests concurrently, one background task per request id, and writes
 * each answer back through the shared writer. Start launches RunAsync, which swallows every
 * failure. RunCoreAsync asks the handler under a token tied to a shared shutdown source and an
 * optional per-question timeout, then sends either a value reply or a cancelled reply.
 * CancelOutstanding trips the shutdown source, and WaitForOutstandingAsync gives unfinished tasks
 * a bounded time to end before Dispose.
 */
using System.Collections.Concurrent;

namespace TallaTia.Libs.Providers.Pi;

internal sealed class PiPendingDialogs : IDisposable
{
    /// <summary>
    /// Limits the cancelled reply sent after the caller token has fired, since that token can no
    /// longer carry the write.
    /// </summary>
    private static readonly TimeSpan CancelResponseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Nothing removes entries, so a request id that was seen before is refused by Start.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _tasks = new(StringComparer.Ordinal);
    private readonly Func<PiUserInputRequest, CancellationToken, Task<PiUserInputResponse?>> _handler;
    private readonly TimeSpan _questionTimeout;
    private readonly PiRpcWriter _writer;
    private readonly CancellationToken _callerToken;
    private readonly CancellationTokenSource _shutdown;

    public PiPendingDialogs(
        Func<PiUserInputRequest, CancellationToken, Task<PiUserInputResponse?>> handler,
        TimeSpan questionTimeout,
        PiRpcWriter writer,
        CancellationToken callerToken)
    {
        _handler = handler;
        _questionTimeout = questionTimeout;
        _writer = writer;
        _callerToken = callerToken;
        // Caller cancellation also cancels every handler through this link, while
        // CancelOutstanding can cancel it on its own.
        _shutdown = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
    }

    public bool Start(PiUserInputRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (_tasks.ContainsKey(request.RequestId))
        {
            return false;
        }

        _tasks[request.RequestId] = Task.Run(() => RunAsync(request));
        return true;
    }

    public void CancelOutstanding()
    {
        if (!_tasks.IsEmpty)
        {
            // This source is never reset, so handlers started after this call get an
            // already-cancelled token.
            _shutdown.Cancel();
        }
    }

    public async Task WaitForOutstandingAsync(TimeSpan timeout)
    {
        var ongoing = _tasks.Values.Where(task => !task.IsCompleted).ToArray();
        if (ongoing.Length == 0)
        {
            return;
        }

        try
        {
            await Task.WhenAll(ongoing).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch
        {
            // Handler shutdown cancellation is bounded by this overall timeout.
        }
    }

    public void Dispose()
    {
        _shutdown.Dispose();
    }

    private async Task RunAsync(PiUserInputRequest request)
    {
        try
        {
            await RunCoreAsync(request).ConfigureAwait(false);
        }
        catch
        {
            // Dialog responses are best-effort after the Pi stream or client closes.
        }
    }

    private async Task RunCoreAsync(PiUserInputRequest request)
    {
        using var handlerSource = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        if (_questionTimeout != Timeout.InfiniteTimeSpan)
        {
            handlerSource.CancelAfter(_questionTimeout);
        }

        string response;
        try
        {
            var handlerTask = _handler(request, handlerSource.Token);
            // Runs only when the handler faults and reads its exception, so that exception is
            // observed even after WaitAsync stops waiting for it.
            _ = handlerTask.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
            var result = await handlerTask.WaitAsync(handlerSource.Token).ConfigureAwait(false);
            response = result is null
                ? PiRpcProtocol.BuildDialogCancelled(request.RequestId)
                : PiRpcProtocol.BuildDialogValue(request.RequestId, result.ToDialogValue());
        }
        catch (OperationCanceledException) when (_callerToken.IsCancellationRequested)
        {
            // The caller stopped, but Pi is still told the dialog was cancelled, under the short
            // separate timeout.
            await SendCancelledAsync(request).ConfigureAwait(false);
            return;
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // Shutdown without caller cancellation sends no reply.
            return;
        }
        catch
        {
            // A per-question timeout cancels only handlerSource, so it lands here. For example, a
            // 30 s limit with no answer yields a cancelled reply.
            response = PiRpcProtocol.BuildDialogCancelled(request.RequestId);
        }

        await _writer.TrySendAsync(response, _callerToken).ConfigureAwait(false);
    }

    private async Task SendCancelledAsync(PiUserInputRequest request)
    {
        using var cancelSource = new CancellationTokenSource(CancelResponseTimeout);
        try
        {
            await _writer.TrySendAsync(PiRpcProtocol.BuildDialogCancelled(request.RequestId), cancelSource.Token).ConfigureAwait(false);
        }
        catch
        {
            // If the caller has asked us to stop, the dialog response is best-effort.
        }
    }
}
