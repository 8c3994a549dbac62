using System.Collections.Concurrent;
using TallaTia.Libs.Core.Acp;
using Microsoft.Extensions.Logging;

namespace TallaTia.Libs.Providers.Reasonix;

/// <summary>
/// Correlates the open user-input requests of a prompt turn and decides whether they are settled.
/// </summary>
/// <remarks>
/// <para>
/// A user-input request is answered as the permission request that carries it: the caller's handler
/// receives the parsed question and its response is turned into the <see cref="AcpPermissionDecision"/>
/// for that request.
/// </para>
/// <para>
/// A question the handler does not answer in time, whose handler fails, or that offers no option the user
/// could choose is declined.
/// </para>
/// </remarks>
internal sealed class ReasonixPendingQuestions
{
    private readonly Func<ReasonixUserInputRequest, CancellationToken, Task<ReasonixUserInputResponse>> _handler;
    private readonly TimeSpan _questionTimeout;
    private readonly CancellationToken _callerToken;
    private readonly ILogger _logger;
    private int _declined;

    public ReasonixPendingQuestions(
        Func<ReasonixUserInputRequest, CancellationToken, Task<ReasonixUserInputResponse>> handler,
        TimeSpan questionTimeout,
        CancellationToken callerToken,
        ILogger logger)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _questionTimeout = questionTimeout;
        _callerToken = callerToken;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets a value indicating whether at least one question of the turn was declined rather than answered.
    /// </summary>
    public bool HasDeclinedQuestion => Volatile.Read(ref _declined) != 0;

    /// <summary>
    /// Asks the host-tool handler about one permission request when it carries an open question.
    /// </summary>
    /// <returns>The user's answer for a host-tool question; <c>null</c> when the request is no question at all.</returns>
    public async Task<AcpPermissionDecision?> HandleAsync(AcpPermissionRequest permission, CancellationToken clientToken)
    {
        ArgumentNullException.ThrowIfNull(permission);

        if (!ReasonixUserInputRequest.IsQuestionRequest(permission))
        {
            return null;
        }

        // A question that fails to parse is declined without calling the handler.
        if (!ReasonixUserInputRequest.TryParse(permission, out ReasonixUserInputRequest? request))
        {
            _logger.LogWarning(
                "Reasonix question {QuestionId} has no option the user could choose; it is declined.",
                permission.ToolCallId);
            MarkDeclined();
            return ReasonixUserInputRequest.CreateDecline(permission);
        }

        // Either the caller's or the client's token ends the wait, with the timeout on top. The
        // source is disposed when the method returns.
        using var handlerSource = CancellationTokenSource.CreateLinkedTokenSource(_callerToken, clientToken);
        // Timeout.InfiniteTimeSpan means no per-question limit.
        if (_questionTimeout != Timeout.InfiniteTimeSpan)
        {
            handlerSource.CancelAfter(_questionTimeout);
        }

        // The handler is called inside the try, so a synchronous throw is declined like a faulted
        // task. The first catch separates a turn cancellation from the question timeout: if the
        // caller's or client's token has fired, the result is Cancelled and nothing is marked
        // declined, even when the timeout also elapsed.
        try
        {
            Task<ReasonixUserInputResponse?> handlerTask = _handler(request, handlerSource.Token);

            // Observe a handler fault even when it lands after the wait was given up.
            _ = handlerTask.ContinueWith(
                static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

            // Only the wait is bounded. After a timeout or cancellation the handler task keeps
            // running, and only its fault is observed.
            ReasonixUserInputResponse? response = await handlerTask.WaitAsync(handlerSource.Token).ConfigureAwait(false);
            AcpPermissionDecision decision = response is null ? request.CreateDecline() : response.ToOutcome(request);

            if (IsDecline(request, decision))
            {
                _logger.LogInformation(
                    "Reasonix question {QuestionId} was declined: the answer is not exactly one offered option.",
                    request.RequestId);
                MarkDeclined();
            }

            return decision;
        }
        catch (OperationCanceledException) when (_callerToken.IsCancellationRequested || clientToken.IsCancellationRequested)
        {
            // The turn itself was cancelled; the question is cancelled with it.
            return AcpPermissionDecision.Cancelled;
        }
        catch (OperationCanceledException)
        {
            // The user did not answer in time: dismiss the question so the turn can settle.
            _logger.LogInformation(
                "Reasonix question {QuestionId} was not answered within {QuestionTimeout}; it is declined.",
                request.RequestId,
                _questionTimeout);
            MarkDeclined();
            return request.CreateDecline();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "The user-input handler failed for Reasonix question {QuestionId}; it is declined.",
                request.RequestId);
            MarkDeclined();
            return request.CreateDecline();
        }
    }

    private static bool IsDecline(ReasonixUserInputRequest request, AcpPermissionDecision decision)
    {
        // A cancelled decision and a pick of the request's cancel option both count as declines.
        // Option ids compare ordinally.
        return decision.IsCancelled || string.Equals(decision.SelectedOptionId, request.CancelOptionId, StringComparison.Ordinal);
    }

    private void MarkDeclined()
    {
        // The flag is never reset, so one decline marks the whole turn. Writing 1 again is
        // harmless, so concurrent declines need no Interlocked.
        Volatile.Write(ref _declined, 1);
    }
}
