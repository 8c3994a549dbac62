using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Providers.Omp;

/// <summary>
/// Runs one turn over OMP's long-lived <c>--mode rpc</c> stdin/stdout channel
/// and turns its event stream into the provider's standard CliMessages.
///
/// This class owns the whole conversation: it writes the handshake and the
/// prompt itself, interleaves reads with user-input and steering writes, and
/// decides when the run is over.
/// </summary>
internal sealed class OmpRpcSession
{
    /// <summary>Grace period for outstanding dialog answers when the run ends.</summary>
    private static readonly TimeSpan DialogDrainTimeout = TimeSpan.FromSeconds(2.5);

    /// <summary>Time allowed for the best-effort abort before writing is abandoned.</summary>
    private static readonly TimeSpan AbortWriteTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Time allowed for the stdout drain to stop once the exit wait is over.</summary>
    private static readonly TimeSpan DrainStopTimeout = TimeSpan.FromSeconds(1);

    private readonly IOmpRpcProcess _process;
    private readonly OmpJsonEventMapper.StreamingState _eventState;
    private readonly OmpRpcSessionSettings _settings;
    private readonly OmpRpcOutcome _outcome;
    private readonly OmpRpcWriter _writer;
    private readonly OmpSteerTracker _steerTracker;
    private readonly TimeSpan _steerReplyTimeout;

    private OmpPendingQuestions _questions;
    private string _prompt = string.Empty;
    private string? _sessionId;
    private string? _rejection;
    private string? _rejectionSource;
    private bool _promptSent;
    private bool _settled;
    private bool _endedWithoutAgent;
    private bool _interruptModeRejected;
    private string? _promptStatus;
    private JsonElement? _promptError;

    public OmpRpcSession(
        IOmpRpcProcess process,
        OmpJsonEventMapper.StreamingState eventState,
        OmpRpcSessionSettings settings,
        OmpRpcOutcome outcome)
    {
        _process = process;
        _eventState = eventState;
        _settings = settings;
        _outcome = outcome;
        _writer = new OmpRpcWriter(process);
        _steerTracker = new OmpSteerTracker(settings.Steering);
        // Without a configured timeout, steer replies wait for the provider default.
        _steerReplyTimeout = settings.SteerDeliveryTimeout ?? OmpOptions.DefaultSteerDeliveryTimeout;
    }

    public async IAsyncEnumerable<CliMessage> RunAsync(
        string prompt,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _prompt = prompt;
        using var questions = new OmpPendingQuestions(
            _settings.UserInputHandler,
            _settings.QuestionTimeout,
            _writer,
            cancellationToken);
        // Handlers reach the pending questions through this field. The instance is disposed when
        // RunAsync ends.
        _questions = questions;

        // Set once the process has been shut down on an orderly path; otherwise
        // the run is aborted when the enumeration ends.
        var completed = false;
        try
        {
            // set_ask_dialog is negotiated before get_state when a user input
            // handler is present.
            ExceptionDispatchInfo? loopFailure = null;
            try
            {
                var handshakeRecord = _settings.UserInputHandler is null
                    ? OmpRpcProtocol.BuildGetState()
                    : OmpRpcProtocol.BuildSetAskDialog();
                // The first frame decides the handshake order. With a handler the order is
                // set_ask_dialog, then get_state, then prompt. Without one it is get_state, then
                // prompt. Each later step is written from the response handler of the step before
                // it.
                await _writer.TrySendAsync(handshakeRecord, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                loopFailure = ExceptionDispatchInfo.Capture(error);
            }

            while (loopFailure is null)
            {
                string? line;
                try
                {
                    line = await _process.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    loopFailure = ExceptionDispatchInfo.Capture(error);
                    break;
                }

                if (line is null)
                {
                    break;
                }

                LineResult result;
                try
                {
                    result = await HandleLineAsync(line, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    loopFailure = ExceptionDispatchInfo.Capture(error);
                    break;
                }

                foreach (var message in result.Messages)
                {
                    // Messages are yielded outside the try blocks because C# does not allow yield
                    // return inside a try that has a catch clause. That is why failures are
                    // captured into loopFailure instead of being thrown directly.
                    yield return message;
                }

                if (result.EndsRun)
                {
                    break;
                }
            }

            // From here on nothing writes prompt or steer frames.
            EndSteering();

            if (loopFailure is not null)
            {
                // The caller stopped consuming while the run had not settled:
                // abort it; any other failure just stops the process.
                if (loopFailure.SourceException is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    await CancelRunAsync().ConfigureAwait(false);
                }
                else
                {
                    await StopProcessAsync(closeInputFirst: true).ConfigureAwait(false);
                }

                // completed is set before rethrowing so that the finally block does not cancel or
                // stop a process that was already handled on this path.
                completed = true;
                // Throw rethrows the captured exception with its original stack trace.
                loopFailure.Throw();
            }

            var tail = await EndRunAsync(cancellationToken).ConfigureAwait(false);
            completed = true;

            foreach (var message in tail)
            {
                yield return message;
            }
        }
        finally
        {
            // This is repeated here so that steering is detached even when the loop exits through
            // an exception or early disposal.
            EndSteering();

            // Dialogs that never got an answer are cancelled: an unanswered
            // extension_ui_request blocks OMP's exit.
            questions.CancelOutstanding();
            await questions.WaitForOutstandingAsync(DialogDrainTimeout).ConfigureAwait(false);

            // completed is still false when the consumer disposes the enumerator early, for
            // example by breaking out of await foreach. Disposal runs this finally block, so the
            // run is aborted here.
            if (!completed)
            {
                await CancelRunAsync().ConfigureAwait(false);
            }
        }
    }

    // ------------------------------------------------------------------
    // Line dispatch
    // ------------------------------------------------------------------

    private readonly record struct LineResult(IReadOnlyList<CliMessage> Messages, bool EndsRun)
    {
        public static LineResult None => new(Array.Empty<CliMessage>(), EndsRun: false);

        public static LineResult End => new(Array.Empty<CliMessage>(), EndsRun: true);

        public static LineResult From(IReadOnlyList<CliMessage> messages) => new(messages, EndsRun: false);
    }

    private async Task<LineResult> HandleLineAsync(string line, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return LineResult.None;
        }

        JsonElement frame;
        try
        {
            // The parsed document is disposed at the end of this block, so the root element is
            // cloned to keep the frame usable after disposal.
            using var document = JsonDocument.Parse(line);
            frame = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Not JSON at all: let the event state decide.
            return LineResult.From(_eventState.ProcessOutputLine(line));
        }

        switch (OmpRpcProtocol.ReadString(frame, "type"))
        {
            case "ready":
            case "available_commands_update":
                return LineResult.None;

            case "response":
                return await HandleResponseAsync(frame, cancellationToken).ConfigureAwait(false);

            case "extension_ui_request":
                return await HandleDialogAsync(frame, cancellationToken).ConfigureAwait(false);

            case "prompt_result":
                return HandlePromptResult(frame);

            case "session_settled":
                // Settling ends the read loop, and it also lets a missing exit code count as
                // success.
                _settled = true;
                return LineResult.End;

            case "message_update":
                // OMP ships a full snapshot alongside each delta; it is
                // stripped so the mapper sees the delta content alone.
                return LineResult.From(_eventState.ProcessOutputLine(
                    WithoutStaleSnapshot(frame, line)));

            case "agent_start":
                OpenSteerWindow();
                return LineResult.From(_eventState.ProcessOutputLine(line));

            case "agent_end":
                _steerTracker.CloseWindow();
                return LineResult.From(_eventState.ProcessOutputLine(line));
        }

        var steeredText = OmpRpcProtocol.ReadSteeringUserMessageText(frame);
        if (steeredText is not null)
        {
            // A steering message becomes a fresh user turn within the same OMP
            // session; only the steer tracker records it. Nothing reaches the
            // output converter.
            _steerTracker.OnSteeringMessage(steeredText);
            return LineResult.None;
        }

        return LineResult.From(_eventState.ProcessOutputLine(line));
    }

    /// <summary>
    /// Rewrites an RPC frame that carries stacked assistant snapshots into a
    /// content-only delta frame. Snapshot sections go away:
    /// - the top-level <c>message</c> of a <c>message_update</c>, and
    /// - the streaming event's <c>partial</c>, except on toolcall_* deltas,
    ///   where <c>partial</c> is kept whole.
    /// </summary>
    private static string WithoutStaleSnapshot(JsonElement frame, string line)
    {
        var assistantType = frame.TryGetProperty("assistantMessageEvent", out var assistantEvent)
            ? OmpRpcProtocol.ReadString(assistantEvent, "type")
            : null;
        // toolcall_* deltas keep partial whole, so the tool call content reaches the mapper.
        var keepPartial = assistantType is not null && assistantType.StartsWith("toolcall_", StringComparison.Ordinal);

        var hasTopMessage = frame.TryGetProperty("message", out _);
        // When assistantMessageEvent is absent, assistantEvent is the default element with kind
        // Undefined. The object check keeps TryGetProperty from being called on it.
        var hasPartial = !keepPartial &&
                         assistantEvent.ValueKind == JsonValueKind.Object &&
                         assistantEvent.TryGetProperty("partial", out _);
        if (!hasTopMessage && !hasPartial)
        {
            return line;
        }

        // The line is parsed again as a mutable node, because JsonElement cannot be edited. A root
        // that is not an object is passed through unchanged.
        if (JsonNode.Parse(line) is not JsonObject node)
        {
            return line;
        }

        node.Remove("message");
        // messageId is removed together with the top-level snapshot, even when only partial
        // triggered the rewrite.
        node.Remove("messageId");
        if (!keepPartial && node["assistantMessageEvent"] is JsonObject streaming)
        {
            streaming.Remove("partial");
        }

        return node.ToJsonString();
    }

    // ------------------------------------------------------------------
    // Responses
    // ------------------------------------------------------------------

    private async Task<LineResult> HandleResponseAsync(JsonElement response, CancellationToken cancellationToken)
    {
        switch (OmpRpcProtocol.ReadString(response, "id"))
        {
            case "tallatia-set-ask-dialog":
                if (!IsSuccess(response))
                {
                    // The rejection is recorded on the outcome, and EndRunAsync then returns no
                    // messages for it.
                    _outcome.AskDialogRejection = ReadError(response);
                    return LineResult.End;
                }

                // The ask dialog is enabled; now query the session state.
                await _writer.TrySendAsync(OmpRpcProtocol.BuildGetState(), cancellationToken).ConfigureAwait(false);
                return LineResult.None;

            case "tallatia-get-state":
                return await HandleStateResponseAsync(response, cancellationToken).ConfigureAwait(false);

            case "tallatia-prompt":
                return HandlePromptResponse(response);

            case "tallatia-set-interrupt-mode":
                // A rejected interrupt mode is remembered, and it blocks every later steer window.
                _interruptModeRejected = !IsSuccess(response);
                return LineResult.None;
        }

        if (OmpRpcProtocol.TryReadSteerReply(response, out var steerReply))
        {
            _steerTracker.OnReply(steerReply);
        }

        return LineResult.None;
    }

    private async Task<LineResult> HandleStateResponseAsync(JsonElement response, CancellationToken cancellationToken)
    {
        if (!IsSuccess(response))
        {
            // A rejected get_state ends the run before the prompt is sent, so _promptSent stays
            // false and no abort follows.
            Reject("OMP rejected get_state: " + ReadError(response), source: "get_state");
            return LineResult.End;
        }

        var sessionId = response.TryGetProperty("data", out var data)
            ? OmpRpcProtocol.ReadString(data, "sessionId")
            : null;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            Reject("OMP did not report a session id in its get_state reply.", source: "get_state");
            return LineResult.End;
        }

        _sessionId = sessionId;
        // A synthetic session record is fed to the event state, so the mapper learns the session
        // id and working directory.
        var messages = _eventState.ProcessOutputLine(BuildSessionRecord(sessionId));

        // With steering enabled, the interrupt mode is negotiated before the
        // prompt is sent.
        if (_settings.Steering is not null)
        {
            await _writer.TrySendAsync(OmpRpcProtocol.BuildSetInterruptMode(), cancellationToken).ConfigureAwait(false);
        }

        // _promptSent records whether the prompt write succeeded. CancelRunAsync sends an abort
        // only when it is true.
        _promptSent = await _writer.TrySendAsync(OmpRpcProtocol.BuildPrompt(_prompt, _settings.Images), cancellationToken)
            .ConfigureAwait(false);
        return LineResult.From(messages);
    }

    private LineResult HandlePromptResponse(JsonElement response)
    {
        if (!IsSuccess(response))
        {
            Reject(ReadError(response), source: "prompt");
            return LineResult.End;
        }

        // agentInvoked=false: the prompt was absorbed without starting a turn.
        // There is no agent to wait for, so the run is over.
        if (response.TryGetProperty("data", out var data) &&
            OmpRpcProtocol.ReadBoolean(data, "agentInvoked") is false)
        {
            // agentInvoked=false ends the run immediately, and no session_settled is awaited.
            _endedWithoutAgent = true;
            return LineResult.End;
        }

        return LineResult.None;
    }

    // ------------------------------------------------------------------
    // prompt_result
    // ------------------------------------------------------------------

    private LineResult HandlePromptResult(JsonElement result)
    {
        // Results carrying another command's id do not belong to this prompt.
        if (OmpRpcProtocol.ReadString(result, "id") is not (null or "tallatia-prompt"))
        {
            return LineResult.None;
        }

        _promptStatus = OmpRpcProtocol.ReadString(result, "status");
        // Only an object-valued error is kept. Any other shape leaves _promptError null, and the
        // failure message falls back to generic text.
        _promptError = result.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
            ? error
            : null;

        if (OmpRpcProtocol.ReadBoolean(result, "agentInvoked") is false)
        {
            // This is the same agent-less end as in the prompt response. Either frame may arrive
            // first.
            _endedWithoutAgent = true;
            return LineResult.End;
        }

        return LineResult.None;
    }

    // ------------------------------------------------------------------
    // extension_ui_request dispatch
    // ------------------------------------------------------------------

    private async Task<LineResult> HandleDialogAsync(JsonElement request, CancellationToken cancellationToken)
    {
        var method = OmpRpcProtocol.ReadString(request, "method");

        if (method == "cancel")
        {
            // A cancel frame refers to an earlier request through targetId and carries no id of
            // its own, so it is handled before the id check.
            _questions.Cancel(OmpRpcProtocol.ReadString(request, "targetId"));
            return LineResult.None;
        }

        var requestId = OmpRpcProtocol.ReadString(request, "id");
        if (string.IsNullOrEmpty(requestId))
        {
            return LineResult.None;
        }

        if (method == "ask")
        {
            if (_settings.UserInputHandler is not null &&
                OmpUserInputRequest.TryParse(request, out var userInput))
            {
                // A request message is emitted only when the question actually started. If Start
                // refuses, nothing is surfaced.
                return _questions.Start(userInput)
                    ? LineResult.From([new CliMessage("extension_ui_request", request)])
                    : LineResult.None;
            }

            // MarkHostCancelled makes a later aborted prompt_result complete as aborted rather
            // than fail.
            _questions.MarkHostCancelled();
            await _writer.TrySendAsync(OmpRpcProtocol.BuildDialogCancelled(requestId), cancellationToken)
                .ConfigureAwait(false);
            return LineResult.None;
        }

        // Interactive methods the host does not implement must be answered
        // with { cancelled: true }, or the question blocks OMP's extension
        // dispatch indefinitely.
        if (!OmpRpcProtocol.ExpectsDialogResponse(method))
        {
            return LineResult.None;
        }

        if (_settings.UserInputHandler is null)
        {
            // Without a handler the host itself cancels the dialog.
            _questions.MarkHostCancelled();
        }

        await _writer.TrySendAsync(OmpRpcProtocol.BuildDialogCancelled(requestId), cancellationToken)
            .ConfigureAwait(false);
        return LineResult.None;
    }

    // ------------------------------------------------------------------
    // Steer window and steering requests
    // ------------------------------------------------------------------

    private void OpenSteerWindow()
    {
        var steering = _settings.Steering;
        // No steer window opens if OMP rejected set_interrupt_mode, or if the tracker refuses to
        // open one.
        if (steering is null || _interruptModeRejected || !_steerTracker.TryOpen())
        {
            return;
        }

        steering.Attach(SteerRequestAsync);
    }

    private void EndSteering()
    {
        _steerTracker.Finish();
        _settings.Steering?.Detach();
    }

    /// <summary>
    /// Implements the SteerAsync delivery protocol: register the pending reply
    /// BEFORE writing (the response can outrun the write), then wait, bounded by
    /// the delivery timeout. A timeout or run cancellation abandons the steer.
    /// </summary>
    private async Task<OmpSteerResult> SteerRequestAsync(string steerId, string text, CancellationToken cancellationToken)
    {
        // The reply slot is registered before the steer frame is written, because OMP's response
        // can arrive before the write returns.
        if (!_steerTracker.TryRegister(steerId, text, out var steer))
        {
            return OmpSteerResult.NotSteerable;
        }

        try
        {
            if (!await _writer.TrySendAsync(OmpRpcProtocol.BuildSteer(steer.RequestId, text), cancellationToken).ConfigureAwait(false))
            {
                _steerTracker.Abandon(steer);
                return OmpSteerResult.NotSteerable;
            }

            // The wait is bounded by the delivery timeout. A timeout raises TimeoutException,
            // which abandons the steer below.
            return await steer.Reply.Task.WaitAsync(_steerReplyTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is TimeoutException or OperationCanceledException)
        {
            _steerTracker.Abandon(steer);
            return OmpSteerResult.NotSteerable;
        }
    }

    // ------------------------------------------------------------------
    // Orderly completion and shutdown
    // ------------------------------------------------------------------

    private async Task<IReadOnlyList<CliMessage>> EndRunAsync(CancellationToken cancellationToken)
    {
        _questions.CancelOutstanding();
        // Closing stdin here signals OMP to exit before the exit wait begins.
        await _writer.CloseAsync().ConfigureAwait(false);

        // A missing exit code counts as success only when the run is known to
        // be over.
        var runIsOver = _settled || _endedWithoutAgent ||
                        _rejection is not null || _outcome.AskDialogRejection is not null;
        var exitCode = await AwaitExitAsync(cancellationToken).ConfigureAwait(false);
        // Example: a null exit code after session_settled becomes 0. A null exit code with no
        // settle, no agent-less end and no rejection becomes 1.
        var effectiveExitCode = exitCode ?? (runIsOver ? 0 : 1);

        var standardError = await ReadStandardErrorAsync().ConfigureAwait(false);

        // An ask-dialog rejection is reported through the outcome object, so no terminal message
        // is produced for it.
        if (_outcome.AskDialogRejection is not null)
        {
            return Array.Empty<CliMessage>();
        }

        if (_rejection is not null)
        {
            return [CreateRejectionMessage(_rejection, _rejectionSource, standardError)];
        }

        if (_settled || _endedWithoutAgent)
        {
            return CompleteFromPromptResult(effectiveExitCode, standardError);
        }

        var messages = _eventState.Complete(effectiveExitCode, standardError);
        // A non-zero exit, or a failure that already names its source event, is returned as
        // classified by the event state.
        if (effectiveExitCode is not 0 ||
            messages.Any(message => message.Type == "terminal.failed" &&
                                    message.Content.TryGetProperty("source_event_type", out _)))
        {
            return messages;
        }

        // Otherwise the run ended with exit 0 but never settled. Any non-JSON lines the mapper
        // collected are carried into the unsettled failure.
        var invalidOutputLines = messages
            .Where(message => message.Type == "terminal.failed")
            .Select(message => message.Content.TryGetProperty("invalid_output_lines", out var lines)
                ? (JsonElement?)lines
                : null)
            .FirstOrDefault(lines => lines is not null);
        return [CreateUnsettledMessage(standardError, effectiveExitCode, invalidOutputLines)];
    }

    /// <summary>Completion semantics when the RPC channel was used end to end.</summary>
    private IReadOnlyList<CliMessage> CompleteFromPromptResult(int exitCode, string standardError)
    {
        // A prompt error takes precedence over the exit code.
        if (_promptStatus is "error")
        {
            return [CreatePromptErrorMessage(standardError, exitCode)];
        }

        // A non-zero exit is classified by the event state.
        if (exitCode is not 0)
        {
            return _eventState.Complete(exitCode, standardError);
        }

        if (_promptStatus is "aborted")
        {
            // An abort after the host cancelled a question completes as
            // aborted; any other abort is a failure.
            return _questions.HostCancelled
                ? [CreateAbortedCompletionMessage()]
                : [CreateAbortedFailureMessage(standardError)];
        }

        return _eventState.Complete(exitCode, standardError);
    }

    private async Task CancelRunAsync()
    {
        // An abort is sent only when a prompt is in flight. Before the prompt, or after settling,
        // there is nothing to abort.
        if (_promptSent && !_settled)
        {
            // The abort write has its own timeout so a stuck stdin cannot hold up shutdown.
            using (var writeTimeout = new CancellationTokenSource(AbortWriteTimeout))
            {
                try
                {
                    await _writer.TrySendAsync(OmpRpcProtocol.BuildAbort(), writeTimeout.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Shutdown path: best effort.
                }
            }

            // Wait for the session to settle before the process is stopped.
            await DrainUntilSettledAsync().ConfigureAwait(false);
        }

        // stdin is already closed at this point, so the stop skips closing it again.
        await _writer.CloseAsync().ConfigureAwait(false);
        await StopProcessAsync(closeInputFirst: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits, bounded by the exit timeout, for the process to exit while its
    /// stdout is drained. On a timeout the process is stopped and null is
    /// returned.
    /// </summary>
    private async Task<int?> AwaitExitAsync(CancellationToken cancellationToken)
    {
        using var drainCancellation = new CancellationTokenSource();
        // stdout is drained concurrently so that the process can exit without blocking on a full
        // pipe.
        var outputDrain = DrainOutputAsync(drainCancellation.Token);
        try
        {
            try
            {
                // The exit wait is bounded by ExitTimeout. Caller cancellation propagates as
                // OperationCanceledException, and only a timeout stops the process and yields
                // null.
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
            // The drain is cancelled before it is awaited. Otherwise a process that never closes
            // stdout would hold the drain until DrainStopTimeout.
            await drainCancellation.CancelAsync().ConfigureAwait(false);
            try
            {
                await outputDrain.WaitAsync(DrainStopTimeout).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The drain is best effort.
            }
        }
    }

    /// <summary>
    /// Consumes the rest of the RPC output, bounded by the exit timeout, until
    /// the session settles or the prompt turns out to have started no agent.
    /// Cancel frames from OMP still close the matching pending questions.
    /// </summary>
    private async Task DrainUntilSettledAsync()
    {
        // The whole drain shares a single ExitTimeout deadline, not a deadline per line.
        using var drainCancellation = new CancellationTokenSource(_settings.ExitTimeout);
        try
        {
            while (true)
            {
                var line = await _process.ReadLineAsync(drainCancellation.Token).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                JsonElement frame;
                try
                {
                    using var document = JsonDocument.Parse(line);
                    frame = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // Non-JSON lines are skipped here, because nothing is being mapped anymore.
                    continue;
                }

                switch (OmpRpcProtocol.ReadString(frame, "type"))
                {
                    case "session_settled":
                        _settled = true;
                        return;
                    // A prompt that started no agent will never settle, so waiting ends here.
                    case "prompt_result" when OmpRpcProtocol.ReadBoolean(frame, "agentInvoked") is false:
                        return;
                    case "extension_ui_request":
                        if (OmpRpcProtocol.ReadString(frame, "method") == "cancel")
                        {
                            _questions.Cancel(OmpRpcProtocol.ReadString(frame, "targetId"));
                        }
                        break;
                }
            }
        }
        catch (Exception)
        {
            // Stream failure or the drain deadline both mean "stop waiting".
        }
    }

    /// <summary>
    /// Optionally closes stdin, then waits for the process to exit, stopping it
    /// if waiting fails.
    /// </summary>
    private async Task StopProcessAsync(bool closeInputFirst = true)
    {
        if (closeInputFirst)
        {
            await _writer.CloseAsync().ConfigureAwait(false);
        }

        try
        {
            // CancellationToken.None is passed so that an already cancelled caller token cannot
            // cut the exit wait short.
            await AwaitExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // If waiting fails for any reason, the process is stopped outright.
            await _process.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads and discards stdout until it ends or the drain is cancelled, so
    /// the process is not blocked on a full pipe while it exits.
    /// </summary>
    private async Task DrainOutputAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _process.ReadLineAsync(cancellationToken).ConfigureAwait(false) is not null)
            {
                // Intentionally discarded while waiting for the process to exit.
            }
        }
        catch (Exception)
        {
            // Shutdown race: the process was killed under us.
        }
    }

    // ------------------------------------------------------------------
    // Stderr, rejections, and failure messages
    // ------------------------------------------------------------------

    private async Task<string> ReadStandardErrorAsync()
    {
        try
        {
            // The pipe closes with the process, so this normally ends at once;
            // the bound guards against a descendant that inherited the handle.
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

    private string BuildSessionRecord(string sessionId)
    {
        var record = new Dictionary<string, object?>
        {
            ["type"] = "session",
            ["id"] = sessionId
        };
        if (!string.IsNullOrWhiteSpace(_settings.WorkingDirectory))
        {
            // The working directory is made absolute so the record does not depend on the current
            // directory of this process.
            record["cwd"] = Path.GetFullPath(_settings.WorkingDirectory);
        }

        return JsonSerializer.Serialize(record);
    }

    private CliMessage CreateRejectionMessage(string text, string? source, string standardError)
    {
        var payload = CreateFailurePayload(text, "rejected", standardError);
        // Example: the source "get_state" becomes "rpc_get_state".
        payload["source_event_type"] = $"rpc_{source}";
        return new CliMessage("terminal.failed", JsonSerializer.SerializeToElement(payload));
    }

    private CliMessage CreateUnsettledMessage(
        string standardError,
        int exitCode,
        JsonElement? invalidOutputLines)
    {
        var text = new StringBuilder("OMP ended before the run settled.");
        if (!string.IsNullOrWhiteSpace(standardError))
        {
            text.AppendLine().Append(standardError.Trim());
        }

        // Entries whose value is null become empty strings, so the joined text keeps one line per
        // entry.
        var invalidOutput = invalidOutputLines is { } lines
            ? lines.EnumerateArray().Select(line => line.GetString() ?? string.Empty).ToArray()
            : Array.Empty<string>();
        if (invalidOutput.Length > 0)
        {
            text.AppendLine()
                .Append("OMP returned non-JSON output:")
                .AppendLine()
                .Append(string.Join(Environment.NewLine, invalidOutput));
        }

        var payload = CreateFailurePayload(text.ToString(), "unsettled", standardError);
        payload["exit_code"] = exitCode;
        if (invalidOutput.Length > 0)
        {
            payload["invalid_output_lines"] = invalidOutput;
        }

        return new CliMessage("terminal.failed", JsonSerializer.SerializeToElement(payload));
    }

    private CliMessage CreatePromptErrorMessage(string standardError, int exitCode)
    {
        var error = _promptError;
        var message = error is { } promptError
            ? OmpRpcProtocol.ReadString(promptError, "message")
            : null;
        var text = string.IsNullOrEmpty(message) ? "OMP reported a failed prompt." : message;

        var payload = CreateFailurePayload(text, "error", standardError);
        payload["source_event_type"] = "prompt_result";
        if (error is { } promptErrorDocument)
        {
            AddIfNotEmpty(payload, "provider", OmpRpcProtocol.ReadString(promptErrorDocument, "provider"));
            AddIfNotEmpty(payload, "model", OmpRpcProtocol.ReadString(promptErrorDocument, "model"));
            if (promptErrorDocument.TryGetProperty("httpStatus", out var status) && status.TryGetInt32(out var statusCode))
            {
                payload["http_status"] = statusCode;
            }

            if (OmpRpcProtocol.ReadBoolean(promptErrorDocument, "retryable") is { } retryable)
            {
                payload["retryable"] = retryable;
            }
        }

        if (exitCode is not 0)
        {
            payload["exit_code"] = exitCode;
        }

        return new CliMessage("terminal.failed", JsonSerializer.SerializeToElement(payload));
    }

    private CliMessage CreateAbortedCompletionMessage()
    {
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "terminal.completed",
            ["stop_reason"] = "aborted",
            ["source_event_type"] = "prompt_result"
        };
        AddSessionId(payload);
        return new CliMessage("terminal.completed", JsonSerializer.SerializeToElement(payload));
    }

    private CliMessage CreateAbortedFailureMessage(string standardError)
    {
        var payload = CreateFailurePayload("OMP aborted the run.", "aborted", standardError);
        payload["source_event_type"] = "prompt_result";
        return new CliMessage("terminal.failed", JsonSerializer.SerializeToElement(payload));
    }

    private Dictionary<string, object?> CreateFailurePayload(string text, string stopReason, string standardError)
    {
        // The same text is stored under text, error and message.
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "terminal.failed",
            ["text"] = text,
            ["error"] = text,
            ["message"] = text,
            ["stop_reason"] = stopReason
        };
        AddSessionId(payload);
        AddIfNotEmpty(payload, "stderr", standardError.Trim());
        return payload;
    }

    private void AddSessionId(Dictionary<string, object?> payload)
    {
        if (!string.IsNullOrWhiteSpace(_sessionId))
        {
            payload["session_id"] = _sessionId;
            // The session id is written in both snake_case and camelCase.
            payload["sessionId"] = _sessionId;
        }
    }

    private static void AddIfNotEmpty(Dictionary<string, object?> payload, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            payload[key] = value;
        }
    }

    private static bool IsSuccess(JsonElement response) =>
        response.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True;

    /// <summary>
    /// An absent or empty error string is replaced by fixed text, so rejection messages are never
    /// blank.
    /// </summary>
    private static string ReadError(JsonElement response) =>
        OmpRpcProtocol.ReadString(response, "error") is { Length: > 0 } error ? error : "no error text";
}
