/*
 * Drives one Pi agent run over a line-based JSON RPC exchange with a subprocess and streams the
 * results as CliMessages. It first sends get_state and waits for the reply, which carries the
 * session id, before sending the prompt. It then routes every stdout line by its record type:
 * request responses, extension UI dialogs, settle and end events, and everything else, which goes
 * to the event mapper. The fields _settled, _promptHandled, _rejection and _recordsRead record how
 * the run went, and EndRunAsync reads them to choose the final messages. Steering is attached only
 * after the prompt is accepted and is detached on the way out; cancelling or abandoning the
 * enumeration sends an abort and stops the process.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Pi;

internal sealed class PiRpcSession
{
    /// <summary>
    /// How long the driver holds the run open for an in-flight question or permission dialog to finish
    /// after the agent settles or the caller walks away.
    /// </summary>
    private static readonly TimeSpan DialogDrainTimeout = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// How long a cancel waits to deliver Pi's interactive cancellation command.
    /// </summary>
    private static readonly TimeSpan AbortWriteTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Budget for the output drain to wind down once the wait for the subprocess to exit is over.
    /// </summary>
    private static readonly TimeSpan DrainStopTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Fallback used when the settings supply no UserInputHandler: it completes every question at
    /// once with a null response.
    /// </summary>
    private static readonly Func<PiUserInputRequest, CancellationToken, Task<PiUserInputResponse?>>
        DeclineEveryQuestion = static (_, _) => Task.FromResult<PiUserInputResponse?>(null);

    private readonly IPiRpcProcess _process;
    private readonly PiJsonEventMapper.StreamingState _eventState;
    private readonly PiRpcSessionSettings _settings;
    private readonly PiRpcOutcome _outcome;
    private readonly PiRpcWriter _writer;
    private readonly PiSteerTracker _steerTracker;
    private readonly TimeSpan _steerReplyTimeout;
    /// <summary>
    /// Assigned at the start of RunAsync, so the methods that dereference it with ! depend on being
    /// reached from inside a run.
    /// </summary>
    private PiPendingDialogs? _dialogs;
    private string? _sessionId;
    private string _prompt = string.Empty;
    private string? _rejection;
    private string? _rejectionSource;
    private bool _settled;
    private bool _promptHandled;
    /// <summary>
    /// Counts every non-blank stdout line, parsed or not; EndRunAsync uses zero to spot a process
    /// that failed before producing any output.
    /// </summary>
    private int _recordsRead;

    public PiRpcSession(
        IPiRpcProcess process,
        PiJsonEventMapper.StreamingState eventState,
        PiRpcSessionSettings settings,
        PiRpcOutcome outcome)
    {
        _process = process;
        _eventState = eventState;
        _settings = settings;
        _outcome = outcome;
        _writer = new PiRpcWriter(process);
        _steerTracker = new PiSteerTracker(settings.Steering);
        // A null delivery timeout in the settings falls back to the provider-wide default.
        _steerReplyTimeout = settings.SteerDeliveryTimeout ?? PiOptions.DefaultSteerDeliveryTimeout;
    }

    /// <summary>
    /// Failures inside the loop are captured with ExceptionDispatchInfo instead of being left to
    /// propagate, because C# does not allow yield return inside a try that has a catch. Cleanup can
    /// then run first, and the exception is rethrown with its original stack.
    /// </summary>
    public async IAsyncEnumerable<CliMessage> RunAsync(
        string prompt,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _prompt = prompt;
        // The using scope encloses the try/finally below, so the dialogs are disposed only after
        // the finally block has drained them.
        using var dialogs = new PiPendingDialogs(
            _settings.UserInputHandler ?? DeclineEveryQuestion,
            _settings.QuestionTimeout,
            _writer,
            cancellationToken);
        _dialogs = dialogs;

        // Set once the process has been shut down on a normal or failure path. If it is still
        // false in finally (the consumer stopped enumerating early, or EndRunAsync threw), the run
        // is aborted there.
        var runFinished = false;
        try
        {
            ExceptionDispatchInfo? failure = null;
            try
            {
                // Only get_state is sent here; the prompt follows from HandleStateResponseAsync
                // once the session id is known.
                await _writer.TrySendAsync(PiRpcProtocol.BuildGetState(), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }

            while (failure is null)
            {
                string? line;
                try
                {
                    line = await _process.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                    break;
                }

                // A null line means stdout has closed, so the run proceeds to EndRunAsync and the
                // exit code decides the outcome.
                if (line is null)
                {
                    break;
                }

                LineResult next;
                try
                {
                    next = await HandleLineAsync(line, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                    break;
                }

                foreach (var message in next.Messages)
                {
                    yield return message;
                }

                if (next.EndsRun)
                {
                    break;
                }
            }

            if (failure is not null)
            {
                // Only a cancellation caused by the caller's own token sends Pi an abort. An
                // OperationCanceledException whose token was not cancelled, or any other
                // exception, just closes input and waits for exit.
                if (failure.SourceException is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    await CancelRunAsync().ConfigureAwait(false);
                }
                else
                {
                    await StopProcessAsync().ConfigureAwait(false);
                }

                runFinished = true;
                failure.Throw();
            }

            // runFinished is set only after EndRunAsync returns, so an exception thrown from it
            // still reaches the abort in finally.
            var endMessages = await EndRunAsync(cancellationToken).ConfigureAwait(false);
            runFinished = true;
            foreach (var message in endMessages)
            {
                yield return message;
            }
        }
        finally
        {
            // The steer tracker is finished and steering detached before dialogs are cancelled, so
            // no new steer request can arrive while the session winds down. Outstanding dialogs
            // then get up to 2.5 s to finish.
            _steerTracker.Finish();
            _settings.Steering?.Detach();
            dialogs.CancelOutstanding();
            await dialogs.WaitForOutstandingAsync(DialogDrainTimeout).ConfigureAwait(false);

            if (!runFinished)
            {
                await CancelRunAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Blank lines are skipped and not counted. Lines that are not valid JSON still go to the event
    /// mapper as raw text.
    /// </summary>
    private async Task<LineResult> HandleLineAsync(string line, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return LineResult.None;
        }

        _recordsRead++;

        JsonElement record;
        try
        {
            using var document = JsonDocument.Parse(line);
            // Cloned because the JsonDocument is disposed at the end of this block.
            record = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return LineResult.From(_eventState.ProcessOutputLine(line));
        }

        switch (PiRpcProtocol.ReadString(record, "type"))
        {
            case PiRpcProtocol.ResponseType:
                return await HandleResponseAsync(record, cancellationToken).ConfigureAwait(false);
            case PiRpcProtocol.ExtensionUiRequestType:
                return await HandleDialogAsync(record, cancellationToken).ConfigureAwait(false);
            case PiRpcProtocol.AgentSettledType:
                // Settling ends the read loop; the settled flag makes EndRunAsync treat the run as
                // complete even if the exit wait times out.
                _settled = true;
                return LineResult.End;
            case PiRpcProtocol.AgentEndType:
                // The steer tracker's window is closed before the agent_end line is passed on to
                // the mapper as usual.
                _steerTracker.CloseWindow();
                return LineResult.From(_eventState.ProcessOutputLine(line));
        }

        // Records carrying user message text are shown to the steer tracker and still go through
        // the mapper below.
        var userMessageText = PiRpcProtocol.ReadUserMessageText(record);
        if (userMessageText is not null)
        {
            _steerTracker.OnUserMessage(userMessageText);
        }

        return LineResult.From(_eventState.ProcessOutputLine(line));
    }

    private async Task<LineResult> HandleResponseAsync(JsonElement response, CancellationToken cancellationToken)
    {
        // The state and prompt requests use fixed ids. Any other response is checked as a steer
        // reply, and a response matching none of these is dropped with no output.
        var correlationId = PiRpcProtocol.ReadString(response, "id");
        if (correlationId == PiRpcProtocol.StateRequestId)
        {
            return await HandleStateResponseAsync(response, cancellationToken).ConfigureAwait(false);
        }

        if (correlationId == PiRpcProtocol.PromptRequestId)
        {
            return HandlePromptResponse(response);
        }

        if (PiRpcProtocol.TryReadSteerReply(response, out var reply))
        {
            _steerTracker.OnReply(reply);
        }

        return LineResult.None;
    }

    private async Task<LineResult> HandleStateResponseAsync(JsonElement response, CancellationToken cancellationToken)
    {
        // IsSuccess accepts only a literal true, so a missing or non-boolean success field counts
        // as a rejection and ends the run.
        if (!IsSuccess(response))
        {
            Reject($"Pi rejected get_state: {ReadError(response)}", "get_state");
            return LineResult.End;
        }

        var data = response.TryGetProperty("data", out var dataElement)
            ? PiRpcProtocol.ReadString(dataElement, "sessionId")
            : null;
        if (string.IsNullOrWhiteSpace(data))
        {
            Reject("Pi did not report a session id in its get_state reply.", "get_state");
            return LineResult.End;
        }

        _sessionId = data;

        // Pi's event stream does not carry the session id, so it is announced once here as a session record.
        var messages = _eventState.ProcessOutputLine(BuildSessionRecord(data));
        // Sending the prompt only now ensures the session record is emitted before any event of
        // the turn.
        await _writer.TrySendAsync(PiRpcProtocol.BuildPrompt(_prompt, _settings.Images), cancellationToken)
            .ConfigureAwait(false);
        return LineResult.From(messages);
    }

    private LineResult HandlePromptResponse(JsonElement response)
    {
        if (!IsSuccess(response))
        {
            Reject(ReadError(response), "prompt");
            return LineResult.End;
        }

        // An extension that claimed the prompt outright started no turn at all, so nothing will settle.
        if (response.TryGetProperty("data", out var data)
            && string.Equals(PiRpcProtocol.ReadString(data, "disposition"), PiRpcProtocol.DispositionHandled, StringComparison.Ordinal))
        {
            // Ends the loop without _settled; EndRunAsync checks _promptHandled alongside it so
            // this still counts as a finished run.
            _promptHandled = true;
            return LineResult.End;
        }

        // Steering is opened with the prompt text and attached only once Pi has accepted the
        // prompt and a turn is under way.
        if (_settings.Steering is not null)
        {
            _steerTracker.Open(_prompt);
            _settings.Steering.Attach(SteerRequestAsync);
        }

        return LineResult.None;
    }

    private async Task<LineResult> HandleDialogAsync(JsonElement request, CancellationToken cancellationToken)
    {
        var method = PiRpcProtocol.ReadString(request, "method");
        var id = PiRpcProtocol.ReadString(request, "id");
        // Requests with no id, or of a kind that expects no reply, are ignored and produce no
        // message.
        if (string.IsNullOrEmpty(id) || !PiRpcProtocol.ExpectsDialogResponse(method))
        {
            return LineResult.None;
        }

        var dialog = new CliMessage(PiRpcProtocol.ExtensionUiRequestType, request);
        if (_settings.UserInputHandler is not null
            && string.Equals(method, "input", StringComparison.Ordinal)
            && PiUserInputRequest.TryFromCliMessage(dialog, out var question))
        {
            // Only input dialogs that parse into a question and have a handler are surfaced. If
            // Start returns false, nothing is emitted.
            return _dialogs!.Start(question) ? LineResult.From([dialog]) : LineResult.None;
        }

        // Every other dialog kind blocks Pi with no way to surface it, so it is answered as cancelled on
        // the spot rather than being left to hang the session.
        await _writer.TrySendAsync(PiRpcProtocol.BuildDialogCancelled(id), cancellationToken).ConfigureAwait(false);
        return LineResult.None;
    }

    /// <summary>
    /// Closes input first so Pi can exit, then waits for the exit. A timed-out wait returns null,
    /// which becomes 0 if the run is over and 1 otherwise; for example, settled plus timeout gives
    /// 0, while no settle and no rejection plus timeout gives 1.
    /// </summary>
    private async Task<IReadOnlyList<CliMessage>> EndRunAsync(CancellationToken cancellationToken)
    {
        _dialogs!.CancelOutstanding();
        await _writer.CloseAsync().ConfigureAwait(false);

        var runIsOver = _settled || _promptHandled || _rejection is not null;
        var exitCode = await AwaitExitAsync(cancellationToken).ConfigureAwait(false) ?? (runIsOver ? 0 : 1);
        var standardError = await ReadStandardErrorAsync().ConfigureAwait(false);

        // A rejection takes precedence over every other outcome and replaces the mapper's output
        // with a single failure message.
        if (_rejection is not null)
        {
            return [CreateRejectionMessage(_rejection, _rejectionSource!, standardError)];
        }

        if (_settled || _promptHandled)
        {
            return _eventState.Complete(exitCode, standardError);
        }

        // When Pi exits non-zero without writing a single record and stderr matches the
        // question-tool conflict, the trimmed stderr is put on the shared outcome and no messages
        // are returned.
        if (_recordsRead == 0 && exitCode != 0 && PiRpcProtocol.IsQuestionToolConflict(standardError))
        {
            _outcome.QuestionToolConflict = standardError.Trim();
            return [];
        }

        var finalMessages = _eventState.Complete(exitCode, standardError);
        // The mapper's own messages are kept when the exit code is non-zero or they already
        // contain a terminal.failed tied to a source event. Otherwise, for example on exit code 0
        // with no settle, they are replaced by one unsettled failure.
        if (exitCode != 0 || finalMessages.Any(message =>
            {
                return message.Type == "terminal.failed"
                       && message.Content.TryGetProperty("source_event_type", out _);
            }))
        {
            return finalMessages;
        }

        return [CreateUnsettledMessage(standardError, exitCode)];
    }

    /// <summary>
    /// Outstanding dialogs are awaited first so their answers can be written before the abort. The
    /// abort write has its own 2 s token, because the caller's token may already be cancelled, and
    /// any error from it is ignored.
    /// </summary>
    private async Task CancelRunAsync()
    {
        await _dialogs!.WaitForOutstandingAsync(DialogDrainTimeout).ConfigureAwait(false);

        using (var abortSource = new CancellationTokenSource(AbortWriteTimeout))
        {
            try
            {
                await _writer.TrySendAsync(PiRpcProtocol.BuildAbort(), abortSource.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        await _writer.CloseAsync().ConfigureAwait(false);
        // Input was just closed above, so StopProcessAsync is told not to close it again.
        await StopProcessAsync(closeInputFirst: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Called through the steering attachment. Any failure (not registered, send refused, timeout,
    /// cancellation) abandons the pending steer and reports NotSteerable rather than throwing.
    /// </summary>
    private async Task<PiSteerResult> SteerRequestAsync(string steerId, string text, CancellationToken cancellationToken)
    {
        if (!_steerTracker.TryRegister(steerId, text, out var steer))
        {
            return PiSteerResult.NotSteerable;
        }

        try
        {
            if (!await _writer.TrySendAsync(PiRpcProtocol.BuildSteer(steer.RequestId, text), cancellationToken)
                    .ConfigureAwait(false))
            {
                _steerTracker.Abandon(steer);
                return PiSteerResult.NotSteerable;
            }

            // Completes when the tracker receives the matching reply, which HandleResponseAsync
            // passes in through OnReply. Otherwise it times out after _steerReplyTimeout.
            return await steer.Reply.Task.WaitAsync(_steerReplyTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            _steerTracker.Abandon(steer);
            return PiSteerResult.NotSteerable;
        }
    }

    private async Task StopProcessAsync(bool closeInputFirst = true)
    {
        if (closeInputFirst)
        {
            await _writer.CloseAsync().ConfigureAwait(false);
        }

        // Uses no caller token, since the caller's own token may already be cancelled.
        try
        {
            // If waiting for exit fails for any reason, the process is stopped outright.
            await AwaitExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            await _process.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// While waiting, remaining stdout lines are read and discarded. On ExitTimeout the process is
    /// stopped and null is returned; cancellation through the token propagates to the caller.
    /// </summary>
    private async Task<int?> AwaitExitAsync(CancellationToken cancellationToken)
    {
        using var drainCancellation = new CancellationTokenSource();
        var drainTask = DrainOutputAsync(drainCancellation.Token);

        try
        {
            try
            {
                return await _process.WaitForExitAsync(cancellationToken).WaitAsync(_settings.ExitTimeout, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                await _process.StopAsync().ConfigureAwait(false);
                return null;
            }
        }
        finally
        {
            // The drain is cancelled and given at most 1 s to end; its failures are ignored.
            await drainCancellation.CancelAsync().ConfigureAwait(false);

            try
            {
                await drainTask.WaitAsync(DrainStopTimeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task DrainOutputAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _process.ReadLineAsync(cancellationToken).ConfigureAwait(false) is not null)
            {
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task<string> ReadStandardErrorAsync()
    {
        try
        {
            // Bounded by the same ExitTimeout; on any failure or timeout the stderr text is
            // treated as empty.
            return await _process.StandardError.WaitAsync(_settings.ExitTimeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private void Reject(string text, string source)
    {
        _rejection = text;
        _rejectionSource = source;
    }

    /// <summary>
    /// Builds a synthetic session record in the JSON shape the mapper reads. The working directory
    /// is resolved to a full path against this process's current directory.
    /// </summary>
    private string BuildSessionRecord(string sessionId)
    {
        var record = new Dictionary<string, object?>
        {
            ["type"] = "session",
            ["id"] = sessionId
        };
        if (!string.IsNullOrWhiteSpace(_settings.WorkingDirectory))
        {
            record["cwd"] = Path.GetFullPath(_settings.WorkingDirectory!);
        }

        return JsonSerializer.Serialize(record);
    }

    private CliMessage CreateRejectionMessage(string text, string source, string standardError)
    {
        // The same text goes under text, error and message. source_event_type becomes
        // rpc_get_state or rpc_prompt, depending on which request was rejected.
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "terminal.failed",
            ["text"] = text,
            ["error"] = text,
            ["message"] = text,
            ["stop_reason"] = "rejected",
            ["source_event_type"] = "rpc_" + source
        };
        AddSessionId(payload);
        if (!string.IsNullOrWhiteSpace(standardError))
        {
            payload["stderr"] = standardError.Trim();
        }

        return new CliMessage("terminal.failed", JsonSerializer.SerializeToElement(payload));
    }

    private CliMessage CreateUnsettledMessage(string standardError, int exitCode)
    {
        // Stderr, when present, is appended on a new line, for example "Pi ended before the run
        // settled." followed by the trimmed stderr.
        var text = string.IsNullOrWhiteSpace(standardError)
            ? "Pi ended before the run settled."
            : "Pi ended before the run settled." + Environment.NewLine + standardError.Trim();
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "terminal.failed",
            ["text"] = text,
            ["error"] = text,
            ["message"] = text,
            ["stop_reason"] = "unsettled",
            ["exit_code"] = exitCode
        };
        AddSessionId(payload);
        if (!string.IsNullOrWhiteSpace(standardError))
        {
            payload["stderr"] = standardError.Trim();
        }

        return new CliMessage("terminal.failed", JsonSerializer.SerializeToElement(payload));
    }

    /// <summary>
    /// Written under both snake_case and camelCase keys; nothing is added before get_state has
    /// supplied an id.
    /// </summary>
    private void AddSessionId(Dictionary<string, object?> payload)
    {
        if (!string.IsNullOrWhiteSpace(_sessionId))
        {
            payload["session_id"] = _sessionId;
            payload["sessionId"] = _sessionId;
        }
    }

    private static bool IsSuccess(JsonElement response)
    {
        return response.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True;
    }

    private static string ReadError(JsonElement response)
    {
        var error = PiRpcProtocol.ReadString(response, "error");
        // A missing or empty error field is reported as "no error text", so rejection messages are
        // never blank.
        return string.IsNullOrEmpty(error) ? "no error text" : error;
    }

    /// <summary>
    /// EndsRun tells RunAsync to stop reading after yielding Messages. None and End carry no
    /// messages, and From never ends the run.
    /// </summary>
    private readonly record struct LineResult(IReadOnlyList<CliMessage> Messages, bool EndsRun)
    {
        public static LineResult None => new(Array.Empty<CliMessage>(), false);

        public static LineResult End => new(Array.Empty<CliMessage>(), true);

        public static LineResult From(IReadOnlyList<CliMessage> messages)
        {
            return new LineResult(messages, false);
        }
    }
}
