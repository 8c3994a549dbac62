/*
 * TurnDeadline turns a turn timeout into cancellation of a CancellationTokenSource, with a clock
 * that stops while questions wait on the user. OpenCodeQuestionScope receives form-created events
 * and keeps only "question" forms. It cancels a form on the server when there is no handler or no
 * request can be built from it. Otherwise it records the form id as pending, pauses the deadline
 * and answers the form on a background task. Each finished question removes its id and resumes the
 * deadline. CloseAsync closes the deadline, ends all running questions, cancels the forms still
 * pending and can interrupt the session, all within a five-second budget.
 */
using System.Text.Json;
using System.Net;
using TallaTia.Libs.Providers;

namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Pauses are counted, so overlapping questions stop the clock once and restart it only when the
/// last one finishes; with an infinite timeout every call does nothing.
/// </summary>
internal sealed class TurnDeadline
{
    private readonly CancellationTokenSource _source;
    private readonly bool _finite;
    private readonly object _sync = new();
    /// <summary>
    /// Time budget left, cut at each first pause by the time since _armedAt; for example, with a 60
    /// s timeout and a pause after 20 s, 40 s remain and Resume rearms CancelAfter(40 s).
    /// </summary>
    private TimeSpan _remaining;
    private long _armedAt;
    private int _pauses;
    private bool _closed;

    public TurnDeadline(CancellationTokenSource source, TimeSpan timeout)
    {
        _source = source;
        _finite = timeout != Timeout.InfiniteTimeSpan;
        if (_finite)
        {
            _remaining = timeout;
            _armedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            _source.CancelAfter(timeout);
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (!_finite || _closed)
            {
                return;
            }

            // Post-increment means only the step from 0 to 1 pauses stopping the timer; nested
            // pauses only raise the count.
            if (_pauses++ == 0)
            {
                _remaining -= System.Diagnostics.Stopwatch.GetElapsedTime(_armedAt);
                _source.CancelAfter(Timeout.InfiniteTimeSpan);
            }
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            // A Resume with no matching Pause is ignored, and only the call that brings the count
            // back to zero restarts the timer.
            if (!_finite || _closed || _pauses == 0 || --_pauses > 0)
            {
                return;
            }

            // The budget may already be spent before the pause took effect, so the source is
            // cancelled at once instead of being rearmed with a zero or negative delay.
            if (_remaining <= TimeSpan.Zero)
            {
                _source.Cancel();
                return;
            }

            _armedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            _source.CancelAfter(_remaining);
        }
    }

    /// <summary>
    /// After Close, Pause and Resume do nothing, and the source's current timer is left as it is.
    /// </summary>
    public void Close()
    {
        lock (_sync)
        {
            _closed = true;
        }
    }
}

internal sealed class OpenCodeQuestionScope : IDisposable
{
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);
    private readonly OpenCodeHttpClient _client;
    private readonly string _sessionId;
    private readonly OpenCodeTurnInteraction? _interaction;
    private readonly TurnDeadline _deadline;
    private readonly CancellationTokenSource _turnEnded;
    /// <summary>
    /// Ids of question forms still being handled; the byte value is unused, so the dictionary works
    /// as a concurrent set.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _pending = new(StringComparer.Ordinal);

    public bool HasPending => !_pending.IsEmpty;

    public OpenCodeQuestionScope(
        OpenCodeHttpClient client,
        string sessionId,
        OpenCodeTurnInteraction? interaction,
        TurnDeadline deadline,
        CancellationToken turnToken)
    {
        _client = client;
        _sessionId = sessionId;
        _interaction = interaction;
        _deadline = deadline;
        // Linked so that cancelling the turn token or calling CloseAsync ends every running
        // question.
        _turnEnded = CancellationTokenSource.CreateLinkedTokenSource(turnToken);
    }

    public async Task OnFormCreatedAsync(OpenCodeFormInfo form, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(form);
        if (!string.Equals(form.Kind, "question", StringComparison.Ordinal) || string.IsNullOrEmpty(form.Id))
        {
            return;
        }

        if (_interaction is null)
        {
            await _client.CancelFormAsync(
                _sessionId,
                form.Id,
                OpenCodeUserInput.NoHandlerMessage,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!OpenCodeUserInput.TryCreateRequest(form, out var request))
        {
            await _client.CancelFormAsync(
                _sessionId,
                form.Id,
                OpenCodeUserInput.DeclinedMessage,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // A repeated event for the same form id is dropped, so each form pauses the deadline only
        // once.
        if (!_pending.TryAdd(form.Id, 0))
        {
            return;
        }

        _deadline.Pause();
        _interaction.OnQuestionAsked?.Invoke(request);
        // Not awaited, so the event handler returns while the user is still answering.
        _ = Task.Run(() => RunQuestionAsync(form.Id, request, _interaction));
    }

    public async Task CloseAsync(bool interruptSession)
    {
        _deadline.Close();
        // Cancelled before pending ids are taken, so background questions see the turn as ended
        // and return without replying or resuming the deadline.
        _turnEnded.Cancel();
        var interrupt = interruptSession && _interaction is not null;
        if (_pending.IsEmpty && !interrupt)
        {
            return;
        }

        // A separate token is used because the turn token may already be cancelled; all cancels
        // and the interrupt share these 5 s.
        using var independent = new CancellationTokenSource(CloseTimeout);
        foreach (var formId in _pending.Keys.ToArray())
        {
            // TryRemove decides the race with Release, so each form is cancelled either here or by
            // its own task, never by both.
            if (_pending.TryRemove(formId, out _))
            {
                await CancelBestEffortAsync(
                    formId,
                    OpenCodeUserInput.TurnEndedMessage,
                    independent.Token).ConfigureAwait(false);
            }
        }

        if (interrupt)
        {
            try
            {
                await _client.InterruptSessionAsync(_sessionId, independent.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsBestEffortFailure(exception))
            {
            }
        }
    }

    private async Task RunQuestionAsync(
        string formId,
        OpenCodeUserInputRequest request,
        OpenCodeTurnInteraction interaction)
    {
        try
        {
            using var questionSource = CancellationTokenSource.CreateLinkedTokenSource(_turnEnded.Token);
            if (interaction.QuestionTimeout != Timeout.InfiniteTimeSpan)
            {
                questionSource.CancelAfter(interaction.QuestionTimeout);
            }

            OpenCodeUserInputResponse? response = null;
            var timedOut = false;
            try
            {
                // WaitAsync stops the wait even when the handler ignores its token.
                response = await interaction.Handler(request, questionSource.Token).WaitAsync(questionSource.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (questionSource.IsCancellationRequested)
            {
                // Turn end wins over a question timeout: CloseAsync owns cleanup of this form, so
                // nothing is sent here.
                if (_turnEnded.IsCancellationRequested)
                {
                    return;
                }

                timedOut = true;
            }
            catch (Exception)
            {
                // A handler that throws counts as a declined question.
                response = null;
            }

            // The turn may have ended after the handler returned, in which case the reply is left
            // to CloseAsync.
            if (_turnEnded.IsCancellationRequested)
            {
                return;
            }

            using var settle = new CancellationTokenSource(CloseTimeout);
            try
            {
                if (timedOut)
                {
                    await _client.CancelFormAsync(
                            _sessionId,
                            formId,
                            OpenCodeUserInput.TimeoutMessage,
                            settle.Token)
                        .ConfigureAwait(false);
                    return;
                }

                if (response is null)
                {
                    await _client.CancelFormAsync(
                            _sessionId,
                            formId,
                            OpenCodeUserInput.DeclinedMessage,
                            settle.Token)
                        .ConfigureAwait(false);
                    return;
                }

                var answer = OpenCodeUserInput.CreateFormAnswer(request, response);
                try
                {
                    await _client.ReplyFormAsync(_sessionId, formId, answer, settle.Token).ConfigureAwait(false);
                }
                catch (OpenCodeApiException exception)
                    when (exception.StatusCode == HttpStatusCode.BadRequest)
                {
                    // A 400 reply from the server is answered by declining the form instead.
                    await _client.CancelFormAsync(
                            _sessionId,
                            formId,
                            OpenCodeUserInput.DeclinedMessage,
                            settle.Token)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Only reached once the turn is still running, so the pause taken for this form is
                // released exactly once.
                Release(formId);
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task CancelBestEffortAsync(string formId, string message, CancellationToken cancellationToken)
    {
        try
        {
            await _client.CancelFormAsync(_sessionId, formId, message, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsBestEffortFailure(exception))
        {
        }
    }

    private void Release(string formId)
    {
        // Only a successful removal resumes, matching the single Pause taken when the id was
        // added.
        if (_pending.TryRemove(formId, out _))
        {
            _deadline.Resume();
        }
    }

    /// <summary>
    /// Failures swallowed by the best-effort cancel and interrupt calls.
    /// </summary>
    private static bool IsBestEffortFailure(Exception exception)
        => exception is OpenCodeApiException or HttpRequestException
            or OperationCanceledException or InvalidOperationException;

    public void Dispose() => _turnEnded.Dispose();
}
