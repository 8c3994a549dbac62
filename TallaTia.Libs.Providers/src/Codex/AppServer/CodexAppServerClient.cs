using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using CyneVio.CodexSharpSDK.Models;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace TallaTia.Libs.Providers.Codex.AppServer;

/// <summary>
/// Speaks the <c>codex app-server</c> protocol over the process's standard streams.
/// </summary>
internal sealed class CodexAppServerClient : IAsyncDisposable
{
    internal const string UserInputFeatureName = "default_mode_request_user_input";

    private const string ClientName = "tallatia-libs";
    private const string ClientVersion = "1.0.0";
    private const string InitializeMethod = "initialize";
    private const string InitializedMethod = "initialized";
    private const string ThreadStartMethod = "thread/start";
    private const string ThreadResumeMethod = "thread/resume";
    private const string TurnStartMethod = "turn/start";
    private const string TurnSteerMethod = "turn/steer";
    private const string TurnInterruptMethod = "turn/interrupt";
    private const string FeatureListMethod = "experimentalFeature/list";
    private const string UserInputRequestMethod = "item/tool/requestUserInput";
    private const string CommandApprovalMethod = "item/commandExecution/requestApproval";
    private const string FileChangeApprovalMethod = "item/fileChange/requestApproval";
    private const string ServerRequestResolvedMethod = "serverRequest/resolved";

    /// <summary>
    /// These are JSON-RPC error codes. -32601 and -32602 are the reserved method-not-found and
    /// invalid-params codes, and -32000 is in the server-error range.
    /// </summary>
    private const int DeclinedErrorCode = -32000;
    private const int MethodNotFoundErrorCode = -32601;
    private const int InvalidParamsErrorCode = -32602;
    private const string DeclinedMessage = "The user did not answer the question.";
    private const string UnsupportedRequestMessageFormat = "TallaTia does not handle the server request '{0}'.";

    private readonly TextReader _reader;
    private readonly TextWriter _writer;
    private readonly ILogger _logger;
    private readonly CodexUserInputHandler? _userInputHandler;
    private readonly TimeSpan _questionTimeout;

    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pendingRequests = new();
    private readonly ConcurrentDictionary<long, PendingSteer> _pendingSteers = new();
    private readonly CodexAppServerRequestMap _serverRequests = new();
    private readonly ConcurrentDictionary<Task, byte> _questionTasks = new();

    /// <summary>
    /// One counter serves both RequestAsync and steers, so every pending id is unique.
    /// </summary>
    private long _nextRequestId;
    private Task? _readLoop;
    private readonly CodexAgentWorkTracker _agentWork = new(activeTurnCount: null);
    private readonly object _agentWorkLock = new();
    private ActiveTurn? _activeTurn;
    private int _connectionClosed;
    private int _disposed;

    internal static readonly TimeSpan InterruptTimeout = TimeSpan.FromSeconds(5);

    private sealed class PendingSteer
    {
        private int _resolved;

        public PendingSteer(
            long requestId,
            string steerId,
            string threadId,
            string expectedTurnId,
            ActiveTurn turn,
            CodexRunSteering steering)
        {
            RequestId = requestId;
            SteerId = steerId;
            ThreadId = threadId;
            ExpectedTurnId = expectedTurnId;
            Turn = turn;
            Steering = steering;
        }

        public long RequestId { get; }
        public string SteerId { get; }
        public string ThreadId { get; }
        public string ExpectedTurnId { get; }
        public ActiveTurn Turn { get; }
        public CodexRunSteering Steering { get; }

        /// <summary>
        /// Resolution can race between the response, the delivery timeout, a failed turn, the read
        /// loop ending and disposal. Only the first caller wins, so Report runs once per steer.
        /// </summary>
        public bool TryResolve() => Interlocked.Exchange(ref _resolved, 1) == 0;
    }

    public CodexAppServerClient(
        TextReader reader,
        TextWriter writer,
        CodexUserInputHandler? userInputHandler,
        TimeSpan questionTimeout,
        ILogger? logger = null)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _userInputHandler = userInputHandler;
        _questionTimeout = questionTimeout;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public void Start()
    {
        ThrowIfDisposed();
        if (_readLoop is not null)
        {
            return;
        }

        _readLoop = Task.Run(() => ReadLoopAsync(_shutdown.Token));
    }

    /// <summary>Performs the mandatory initialize/initialized handshake.</summary>
    /// <returns>The agent's user agent string.</returns>
    public async Task<string> InitializeAsync(CancellationToken cancellationToken)
    {
        var parameters = new JsonObject
        {
            ["clientInfo"] = new JsonObject
            {
                ["name"] = ClientName,
                ["version"] = ClientVersion,
            },
            ["capabilities"] = new JsonObject
            {
                ["experimentalApi"] = true,
            },
        };

        // Start must have run first, since only the read loop completes requests. Without it this
        // waits until cancelled.
        var result = await RequestAsync(InitializeMethod, parameters, cancellationToken).ConfigureAwait(false);
        // The initialized notification is sent only after the initialize response has arrived.
        await NotifyAsync(InitializedMethod, null, cancellationToken).ConfigureAwait(false);
        return ReadString(result, "userAgent");
    }

    /// <remarks>Pages through <c>experimentalFeature/list</c> until the feature is seen or the server stops paging.</remarks>
    public async Task<bool> HasExperimentalFeatureAsync(string name, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        string? cursor = null;
        do
        {
            var parameters = new JsonObject();
            if (cursor is not null)
            {
                parameters["cursor"] = cursor;
            }

            var result = await RequestAsync(FeatureListMethod, parameters, cancellationToken).ConfigureAwait(false);
            if (result.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var feature in data.EnumerateArray())
                {
                    if (string.Equals(ReadString(feature, "name"), name, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            // Paging stops when nextCursor is missing or not a string. A page without a data array
            // simply matches nothing.
            cursor = ReadString(result, "nextCursor");
        }
        while (cursor is not null);

        return false;
    }

    /// <summary>Creates a thread and returns its id.</summary>
    public async Task<string> StartThreadAsync(JsonObject threadParameters, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(threadParameters);

        // threadParameters is attached to the outgoing message as is, so it must not already have
        // a parent.
        var result = await RequestAsync(ThreadStartMethod, threadParameters, cancellationToken).ConfigureAwait(false);
        return ReadThreadId(result);
    }

    /// <summary>Resumes a thread and returns its id.</summary>
    public async Task<string> ResumeThreadAsync(string threadId, JsonObject threadParameters, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        ArgumentNullException.ThrowIfNull(threadParameters);

        // Copied for the same reason as in RunTurnAsync. threadId overrides any threadId already
        // in threadParameters.
        var parameters = new JsonObject(threadParameters.Select(
            pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value?.DeepClone())))
        {
            ["threadId"] = threadId,
        };

        var result = await RequestAsync(ThreadResumeMethod, parameters, cancellationToken).ConfigureAwait(false);
        return ReadThreadId(result);
    }

    public async System.Collections.Generic.IAsyncEnumerable<ThreadEvent> RunTurnAsync(
        string threadId,
        JsonArray input,
        JsonObject turnParameters,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The parameters are copied so the caller's objects are never mutated or re-parented.
        // threadId and input are assigned after the copy, so they override keys of the same name.
        turnParameters = new JsonObject(turnParameters.Select(
            pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value?.DeepClone())))
        {
            ["threadId"] = threadId,
            ["input"] = input.DeepClone(),
        };

        var turn = BeginTurn(threadId, cancellationToken);
        try
        {
            await RequestAsync(TurnStartMethod, turnParameters, turn.CancellationToken).ConfigureAwait(false);

            await foreach (var codexEvent in turn.Events.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                yield return codexEvent;
            }
        }
        finally
        {
            // EndTurn runs before StopTurnAsync so the slot is already free when the interrupt
            // goes out.
            EndTurn(turn);

            // On caller cancellation no questions are declined and no turn/interrupt is sent.
            // Otherwise both happen, even after a completed turn.
            if (!cancellationToken.IsCancellationRequested)
            {
                await StopTurnAsync(threadId, turn).ConfigureAwait(false);
            }
        }
    }

    /// <returns>Whether the steer was asked before the active turn completed.</returns>
    public async Task<CodexSteerResult> TrySteerAsync(
        string steerId,
        string threadId,
        string text,
        TimeSpan deliveryTimeout,
        CodexRunSteering steering,
        CancellationToken cancellationToken)
    {
        // A zero or negative timeout sends nothing.
        if (deliveryTimeout <= TimeSpan.Zero)
        {
            return CodexSteerResult.NotAsked;
        }

        // This read is unsynchronised. It is checked again under the lock below.
        var activeTurn = _activeTurn;
        if (activeTurn is null ||
            !string.Equals(activeTurn.ThreadId, threadId, StringComparison.Ordinal))
        {
            return CodexSteerResult.NotAsked;
        }

        // The reference and closing checks run under LifecycleGate, the same lock
        // HandleNotification takes to set IsClosing, so a steer is never sent for a turn whose
        // terminal event has already been queued.
        string expectedTurnId;
        lock (activeTurn.LifecycleGate)
        {
            // The CAS can lose only after the read loop has already removed the
            // active turn. Recheck so a steer never targets a closed turn.
            if (!ReferenceEquals(activeTurn, _activeTurn) ||
                _activeTurn is not { IsClosing: false } ||
                activeTurn.TurnId is null)
            {
                return CodexSteerResult.NotAsked;
            }

            // A steer id is asked at most once per turn.
            if (!activeTurn.SeenSteerIds.Add(steerId))
            {
                return CodexSteerResult.NotAsked;
            }

            expectedTurnId = activeTurn.TurnId;
        }

        var parameters = new JsonObject
        {
            ["threadId"] = threadId,
            ["expectedTurnId"] = expectedTurnId,
            ["input"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = text,
                },
            },
        };

        // The steer takes its id from the same counter as RequestAsync, so steer ids and ordinary
        // request ids never collide in _pendingRequests.
        var pending = new PendingSteer(
            Interlocked.Increment(ref _nextRequestId),
            steerId,
            threadId,
            expectedTurnId,
            activeTurn,
            steering);
        // Registered before the frame is written, so a response that arrives before
        // SendRequestFrameAsync returns still finds the steer in HandleResponse.
        _pendingSteers[pending.RequestId] = pending;

        Task<JsonElement> responseTask;
        try
        {
            responseTask = await SendRequestFrameAsync(pending.RequestId, TurnSteerMethod, parameters, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Removing the id from SeenSteerIds lets the same steer be asked again after a failed
            // write.
            RemoveUnsentSteer(pending);
            throw;
        }

        // Not awaited. The outcome reaches the caller only through steering.Report, and Asked
        // means the frame was written, not that the turn took it.
        _ = ObserveSteerOutcomeAsync(pending, responseTask, deliveryTimeout);
        return CodexSteerResult.Asked;
    }

    /// <summary>Answers a codex user question. A null response declines it.</summary>
    /// <returns>False when the question no longer exists.</returns>
    public async Task<bool> RespondToUserQuestionAsync(string requestId, CodexUserQuestionResponse? response, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(requestId);

        if (!_serverRequests.TryBeginResponse(requestId, out var rawId))
        {
            return false;
        }

        var reply = response is null
            ? BuildErrorReply(rawId, DeclinedErrorCode, DeclinedMessage)
            : BuildAnswerReply(rawId, response);

        await WriteAsync(reply, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Cancel first so the read loop stops, then fail waiting requests and steers. Completing
        // the channel with an exception makes the consumer's ReadAllAsync throw.
        await _shutdown.CancelAsync().ConfigureAwait(false);
        FailPendingRequests(new OperationCanceledException("The codex app-server connection was closed."));
        ResolvePendingSteers();

        _activeTurn?.Events.Writer.TryComplete(new IOException("The codex app-server connection was closed."));

        if (_readLoop is not null)
        {
            try
            {
                // ReadLineAsync takes no token, so the loop may stay blocked until a line or end
                // of stream arrives. The wait is therefore capped at one second.
                await _readLoop.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The read loop reports its own failure through the pending requests above.
            }
        }

        _shutdown.Dispose();
        _writeGate.Dispose();
    }

    private ActiveTurn BeginTurn(string threadId, CancellationToken cancellationToken)
    {
        var turn = new ActiveTurn(threadId, cancellationToken);
        // The compare-exchange enforces a single turn per connection. The rejected turn is
        // disposed so its linked token source does not leak.
        if (Interlocked.CompareExchange(ref _activeTurn, turn, null) is not null)
        {
            turn.Dispose();
            throw new InvalidOperationException("Only one turn can run on a codex app-server connection at a time.");
        }

        return turn;
    }

    private void EndTurn(ActiveTurn turn)
    {
        // The slot is cleared only if it still holds this turn.
        Interlocked.CompareExchange(ref _activeTurn, null, turn);
        turn.Events.Writer.TryComplete();
        turn.Dispose();
    }

    private async Task StopTurnAsync(string threadId, ActiveTurn turn)
    {
        // Every open question is declined, not only those of this turn.
        foreach (var key in _serverRequests.OpenKeys())
        {
            try
            {
                await RespondToUserQuestionAsync(key, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                _logger.LogDebug(exception, "Could not decline user question {RequestId} while stopping.", key);
            }
        }

        // A null TurnId means turn/started never arrived, so there is no turn id to interrupt.
        if (turn.TurnId is null)
        {
            return;
        }

        try
        {
            // Bounded by InterruptTimeout (5 s) and independent of the caller's token, which may
            // already be cancelled.
            using var interruptCts = new CancellationTokenSource(InterruptTimeout);
            var parameters = new JsonObject
            {
                ["threadId"] = threadId,
                ["turnId"] = turn.TurnId,
            };

            await RequestAsync(TurnInterruptMethod, parameters, interruptCts.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not ObjectDisposedException)
        {
            _logger.LogWarning(exception, "codex app-server did not confirm turn/interrupt for turn {TurnId}.", turn.TurnId);
        }
    }

    private async Task<JsonElement> RequestAsync(string method, JsonObject? parameters, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        var id = Interlocked.Increment(ref _nextRequestId);
        // Continuations run asynchronously, so code awaiting a response never runs inline on the
        // read loop and cannot hold up reading the next line.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingRequests[id] = completion;

        // The callback and HandleResponse both use TryRemove, so only one of them completes the
        // request.
        using var registration = cancellationToken.Register(() =>
        {
            if (_pendingRequests.TryRemove(id, out var pending))
            {
                pending.TrySetCanceled(cancellationToken);
            }
        });

        var message = new JsonObject
        {
            ["id"] = id,
            ["method"] = method,
        };
        if (parameters is not null)
        {
            message["params"] = parameters;
        }

        try
        {
            await WriteAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _pendingRequests.TryRemove(id, out _);
            throw;
        }

        return await completion.Task.ConfigureAwait(false);
    }

    private async Task<Task<JsonElement>> SendRequestFrameAsync(
        long id,
        string method,
        JsonObject parameters,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        var completion = new TaskCompletionSource<JsonElement>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_pendingRequests.TryAdd(id, completion))
        {
            throw new InvalidOperationException(
                $"A codex app-server request with id {id} is already pending.");
        }

        var message = new JsonObject
        {
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters,
        };

        try
        {
            await WriteAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            if (_pendingRequests.TryRemove(id, out var pending))
            {
                pending.TrySetCanceled(cancellationToken);
            }

            throw;
        }

        return completion.Task;
    }

    private async Task ObserveSteerOutcomeAsync(
        PendingSteer pending,
        Task<JsonElement> responseTask,
        TimeSpan deliveryTimeout)
    {
        try
        {
            // WaitAsync throws TimeoutException after deliveryTimeout but leaves the request
            // pending. ResolveSteer then cancels it through CancelPendingRequest.
            var response = await responseTask.WaitAsync(deliveryTimeout).ConfigureAwait(false);
            var returnedTurnId = ReadString(response, "turnId");
            ResolveSteer(
                pending,
                string.Equals(returnedTurnId, pending.ExpectedTurnId, StringComparison.Ordinal)
                    ? CodexSteerOutcome.Consumed
                    : CodexSteerOutcome.NotConsumed);
        }
        catch (TimeoutException)
        {
            ResolveSteer(pending, CodexSteerOutcome.NotConsumed);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(
                exception,
                "Codex steer {SteerId} was not confirmed by the active turn.",
                pending.SteerId);
            ResolveSteer(pending, CodexSteerOutcome.NotConsumed);
        }
    }

    private void ResolvePendingSteers(ActiveTurn? turn = null)
    {
        foreach (var pending in _pendingSteers.Values)
        {
            if (turn is null || ReferenceEquals(pending.Turn, turn))
            {
                ResolveSteer(pending, CodexSteerOutcome.NotConsumed);
            }
        }
    }

    private void ResolveSteer(PendingSteer pending, CodexSteerOutcome outcome)
    {
        if (!pending.TryResolve())
        {
            return;
        }

        _pendingSteers.TryRemove(pending.RequestId, out _);
        // Removing the completion makes a late turn/steer response find nothing in HandleResponse,
        // so a steer already reported as NotConsumed is never reported again.
        CancelPendingRequest(pending.RequestId);

        try
        {
            pending.Steering.Report(pending.SteerId, outcome);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "A Codex steering outcome observer failed for steer {SteerId}.",
                pending.SteerId);
        }
    }

    private void RemoveUnsentSteer(PendingSteer pending)
    {
        _pendingSteers.TryRemove(pending.RequestId, out _);
        CancelPendingRequest(pending.RequestId);
        lock (pending.Turn.LifecycleGate)
        {
            pending.Turn.SeenSteerIds.Remove(pending.SteerId);
        }
    }

    private void CancelPendingRequest(long requestId)
    {
        if (_pendingRequests.TryRemove(requestId, out var completion))
        {
            completion.TrySetCanceled();
        }
    }

    private async Task NotifyAsync(string method, JsonObject? parameters, CancellationToken cancellationToken)
    {
        var message = new JsonObject { ["method"] = method };
        if (parameters is not null)
        {
            message["params"] = parameters;
        }

        await WriteAsync(message, cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteAsync(JsonObject message, CancellationToken cancellationToken)
    {
        var line = message.ToJsonString();

        // The line is serialised before taking the gate, so the gate covers only I/O. It stops
        // concurrent replies, steers and requests from interleaving lines.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // ToJsonString with default options writes no newlines, so each message is exactly one
            // line.
            await _writer.WriteLineAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
            await _writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await _reader.ReadLineAsync().ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                HandleLine(line);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Disposal cancels the read loop deliberately.
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "codex app-server read loop failed.");
        }
        finally
        {
            Volatile.Write(ref _connectionClosed, 1);
            FailPendingRequests(new IOException("The codex app-server process exited before it answered."));
            ResolvePendingSteers();
            _activeTurn?.Events.Writer.TryComplete(new IOException("The codex app-server process exited during a turn."));
        }
    }

    private void HandleLine(string line)
    {
        // The root is cloned because the document is disposed when this method returns. Elements
        // are handed to awaiting callers, to question parsing and to the event mapper.
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement.Clone();

        var id = root.TryGetProperty("id", out var idElement);
        var method = root.TryGetProperty("method", out var methodElement);

        // An id with a method is a server request, a method alone is a notification, and an id
        // alone answers one of our requests.
        if (id && method)
        {
            var parameters = root.TryGetProperty("params", out var parametersElement) ? parametersElement : default;
            // A null method becomes empty and falls to the unsupported-request reply.
            HandleServerRequest(methodElement.GetString() ?? string.Empty, idElement, parameters);
            return;
        }

        if (method)
        {
            var parameters = root.TryGetProperty("params", out var parametersElement) ? parametersElement : default;
            HandleNotification(methodElement.GetString() ?? string.Empty, parameters);
            return;
        }

        if (id)
        {
            HandleResponse(idElement, root);
        }
    }

    private void HandleResponse(JsonElement idElement, JsonElement root)
    {
        // Only numeric ids can be ours, since requests are sent with long ids.
        if (idElement.ValueKind != JsonValueKind.Number || !idElement.TryGetInt64(out var id))
        {
            return;
        }

        if (!_pendingRequests.TryRemove(id, out var completion))
        {
            return;
        }

        // Both this method and ObserveSteerOutcomeAsync compare the returned turnId with
        // ExpectedTurnId. Whichever runs first decides, because TryResolve admits one.
        _pendingSteers.TryGetValue(id, out var pendingSteer);

        if (root.TryGetProperty("error", out var error))
        {
            completion.TrySetException(new InvalidOperationException(ReadString(error, "message") ?? "codex app-server returned an error."));
            if (pendingSteer is not null)
            {
                ResolveSteer(pendingSteer, CodexSteerOutcome.NotConsumed);
            }
            return;
        }

        // A missing result yields a default element. ReadString returns null for it and
        // ReadThreadId throws.
        var result = root.TryGetProperty("result", out var resultElement) ? resultElement : default;
        completion.TrySetResult(result);

        if (pendingSteer is not null)
        {
            var returnedTurnId = ReadString(result, "turnId");
            ResolveSteer(
                pendingSteer,
                string.Equals(returnedTurnId, pendingSteer.ExpectedTurnId, StringComparison.Ordinal)
                    ? CodexSteerOutcome.Consumed
                    : CodexSteerOutcome.NotConsumed);
        }
    }

    private void HandleNotification(string method, JsonElement parameters)
    {
        // Codex announces here once a request has been answered; there is nothing to do.
        if (method == ServerRequestResolvedMethod)
        {
            _logger.LogDebug("codex app-server resolved a server request: {Parameters}", parameters.GetRawText());
            return;
        }

        // Agent work is observed even with no active turn. It is flushed to the next turn that
        // receives a notification.
        ObserveAgentWork(method, parameters);

        var turn = _activeTurn;
        if (turn is null)
        {
            return;
        }

        // The snapshot is queued before the mapped event, so it precedes that event in the
        // channel.
        FlushAgentWork(turn);

        if (method == "turn/started")
        {
            var turnId = ReadTurnId(parameters);
            if (!string.IsNullOrWhiteSpace(turnId))
            {
                lock (turn.LifecycleGate)
                {
                    // The first turn/started wins, and later ones do not change the id steers
                    // target.
                    turn.TurnId ??= turnId;
                }
            }
        }

        ThreadEvent? mapped;
        try
        {
            // A mapper failure drops only this notification, so the read loop keeps running.
            mapped = turn.Mapper.Map(method, parameters, turn.TurnId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not map codex app-server notification {Method}.", method);
            return;
        }

        if (mapped is not null)
        {
            // IsClosing is set before the terminal event is queued, so no steer can start once the
            // consumer may see the end of the turn.
            var terminalTurnEvent = mapped is TurnCompletedEvent or TurnFailedEvent;
            if (terminalTurnEvent)
            {
                // Close the steering gate under the same lock used by
                // TrySteerAsync before EndTurn can remove _activeTurn.
                lock (turn.LifecycleGate)
                {
                    turn.IsClosing = true;
                }
            }

            if (mapped is TurnFailedEvent)
            {
                // A failed turn reports its pending steers as not consumed. After a completed turn
                // they wait for their responses or timeouts.
                ResolvePendingSteers(turn);
            }

            turn.Events.Writer.TryWrite(mapped);
        }
    }

    private void ObserveAgentWork(string method, JsonElement parameters)
    {
        try
        {
            lock (_agentWorkLock)
            {
                _agentWork.Observe(method, parameters);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Could not observe codex agent work in notification {Method}.", method);
        }
    }

    private void FlushAgentWork(ActiveTurn turn)
    {
        try
        {
            lock (_agentWorkLock)
            {
                TallaTia.Libs.Core.AgentWork.AgentWorkSnapshot? snapshot = _agentWork.TakeSnapshot();
                if (snapshot is not null)
                {
                    turn.Events.Writer.TryWrite(new CodexAgentWorkSnapshotEvent(snapshot));
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not build the codex agent work snapshot.");
        }
    }

    private void HandleServerRequest(string method, JsonElement idElement, JsonElement parameters)
    {
        // The id is kept as a JsonNode so replies echo it with the type it arrived with. The key
        // is its raw text, so the string "1" and the number 1 are different questions.
        var rawId = JsonNode.Parse(idElement.GetRawText());
        var key = idElement.GetRawText();

        switch (method)
        {
            case UserInputRequestMethod:
                StartQuestion(key, rawId, parameters);
                break;

            case CommandApprovalMethod:
            case FileChangeApprovalMethod:
                // Approval prompts are not surfaced; decline them.
                _ = WriteOnceAsync(key, BuildResultReply(rawId, new JsonObject { ["decision"] = "decline" }));
                break;

            default:
                _logger.LogWarning("codex app-server sent an unsupported server request {Method}.", method);
                _ = WriteOnceAsync(key, BuildErrorReply(rawId, MethodNotFoundErrorCode,
                    string.Format(UnsupportedRequestMessageFormat, method)));
                break;
        }
    }

    /// <summary>
    /// Handles one user-input request. Runs concurrently with the protocol loop.
    /// </summary>
    private void StartQuestion(string key, JsonNode? rawId, JsonElement parameters)
    {
        CodexUserQuestionRequest request;
        try
        {
            request = ParseQuestionRequest(key, parameters);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException or KeyNotFoundException)
        {
            _logger.LogWarning(exception, "codex app-server sent a malformed user-input request {RequestId}.", key);
            _ = WriteOnceAsync(key, BuildErrorReply(rawId, InvalidParamsErrorCode, "Malformed user-input request."));
            return;
        }

        // A duplicate request id gets no second reply, so the reply to the first one stands.
        if (!_serverRequests.TryRegister(key, rawId))
        {
            _logger.LogDebug("Ignoring a duplicate user-input request {RequestId}.", key);
            return;
        }

        if (_userInputHandler is null)
        {
            // Leaves the registry now, so stopping the turn does not decline it a second time.
            _serverRequests.TryBeginResponse(key, out _);
            _ = WriteOnceAsync(key, BuildErrorReply(rawId, DeclinedErrorCode, DeclinedMessage));
            return;
        }

        _activeTurn?.Events.Writer.TryWrite(new CodexUserQuestionEvent(request));

        // Handlers are cancelled when the turn is disposed. Without a turn they are cancelled only
        // at shutdown.
        var runToken = _activeTurn?.CancellationToken ?? _shutdown.Token;
        var task = Task.Run(() => AnswerQuestionAsync(request, runToken));
        _questionTasks[task] = 0;
        _ = task.ContinueWith(
            static (finished, state) =>
            {
                if (state is ConcurrentDictionary<Task, byte> tasks)
                {
                    tasks.TryRemove(finished, out _);
                }
            },
            _questionTasks,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task AnswerQuestionAsync(CodexUserQuestionRequest request, CancellationToken runToken)
    {
        using var questionCts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
        if (_questionTimeout != Timeout.InfiniteTimeSpan)
        {
            questionCts.CancelAfter(_questionTimeout);
        }

        CodexUserQuestionResponse? response = null;
        try
        {
            // WaitAsync enforces the timeout even on a handler that ignores its token.
            response = await _userInputHandler!(request, questionCts.Token).WaitAsync(questionCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (runToken.IsCancellationRequested)
        {
            // The run is stopping; the question is declined below.
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("User question {RequestId} timed out and was declined.", request.RequestId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The user-input handler failed for question {RequestId}; it was declined.", request.RequestId);
        }

        try
        {
            // A reply is always attempted, and a null response declines. CancellationToken.None
            // lets it go out after the run token has fired.
            await RespondToUserQuestionAsync(request.RequestId, response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            _logger.LogDebug(exception, "Could not deliver the reply to user question {RequestId}; the connection is closed.", request.RequestId);
        }
    }

    private async Task WriteOnceAsync(string key, JsonObject reply)
    {
        try
        {
            await WriteAsync(reply, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            _logger.LogDebug(exception, "Could not reply to codex app-server request {RequestId}.", key);
        }
    }

    private void FailPendingRequests(Exception exception)
    {
        // TryRemove inside the loop keeps a concurrent cancel or response from completing the same
        // request twice.
        foreach (var (id, completion) in _pendingRequests)
        {
            if (_pendingRequests.TryRemove(id, out _))
            {
                completion.TrySetException(exception);
            }
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, nameof(CodexAppServerClient));
    }

    private static CodexUserQuestionRequest ParseQuestionRequest(string key, JsonElement parameters)
    {
        var questions = new List<CodexUserQuestion>();
        if (parameters.TryGetProperty("questions", out var questionsElement) &&
            questionsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in questionsElement.EnumerateArray())
            {
                var options = new List<CodexUserQuestionOption>();
                if (element.TryGetProperty("options", out var optionsElement) &&
                    optionsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var option in optionsElement.EnumerateArray())
                    {
                        options.Add(new CodexUserQuestionOption(
                            ReadString(option, "label") ?? string.Empty,
                            ReadString(option, "description") ?? string.Empty));
                    }
                }

                // A question without an id throws InvalidOperationException, which StartQuestion
                // turns into an invalid-params reply.
                questions.Add(new CodexUserQuestion(
                    ReadString(element, "id") ?? throw new InvalidOperationException("question id is missing"),
                    ReadString(element, "header") ?? string.Empty,
                    ReadString(element, "question") ?? string.Empty,
                    ReadBool(element, "isOther"),
                    ReadBool(element, "isSecret"),
                    options));
            }
        }

        // isBlocking defaults to true. Only a literal false makes a question non-blocking.
        var isBlocking = !parameters.TryGetProperty("isBlocking", out var blockingElement) ||
                         blockingElement.ValueKind != JsonValueKind.False;

        // GetInt64 throws FormatException for a non-integer such as 1.5, which also becomes an
        // invalid-params reply.
        long? autoResolutionMs = parameters.TryGetProperty("autoResolutionMs", out var autoElement) &&
                                 autoElement.ValueKind == JsonValueKind.Number
            ? autoElement.GetInt64()
            : null;

        return new CodexUserQuestionRequest(
            key,
            ReadString(parameters, "threadId") ?? string.Empty,
            ReadString(parameters, "turnId") ?? string.Empty,
            ReadString(parameters, "itemId") ?? string.Empty,
            isBlocking,
            questions,
            autoResolutionMs);
    }

    private static JsonObject BuildAnswerReply(JsonNode? rawId, CodexUserQuestionResponse response)
    {
        var answers = new JsonObject();
        foreach (var (questionId, questionAnswers) in response.Answers)
        {
            var values = new JsonArray();
            foreach (var answer in questionAnswers)
            {
                values.Add(answer);
            }

            answers[questionId] = new JsonObject { ["answers"] = values };
        }

        return BuildResultReply(rawId, new JsonObject { ["answers"] = answers });
    }

    /// <summary>
    /// rawId is deep-cloned because a JsonNode can have only one parent, and the same parsed id may
    /// be used in more than one reply.
    /// </summary>
    private static JsonObject BuildResultReply(JsonNode? rawId, JsonObject result)
    {
        return new JsonObject
        {
            ["id"] = rawId?.DeepClone(),
            ["result"] = result,
        };
    }

    private static JsonObject BuildErrorReply(JsonNode? rawId, int code, string message)
    {
        return new JsonObject
        {
            ["id"] = rawId?.DeepClone(),
            ["error"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message,
            },
        };
    }

    private static string? ReadString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(property, out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static bool ReadBool(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(property, out var value) &&
               value.ValueKind == JsonValueKind.True;
    }

    private static string? ReadTurnId(JsonElement result)
    {
        return result.ValueKind == JsonValueKind.Object &&
               result.TryGetProperty("turn", out var turn)
            ? ReadString(turn, "id")
            : null;
    }

    private static string ReadThreadId(JsonElement result)
    {
        if (result.ValueKind == JsonValueKind.Object &&
            result.TryGetProperty("thread", out var thread))
        {
            var threadId = ReadString(thread, "id");
            if (!string.IsNullOrEmpty(threadId))
            {
                return threadId;
            }
        }

        throw new InvalidOperationException("codex app-server did not return a thread id.");
    }

    /// <summary>
    /// Tracks one running turn.
    /// </summary>
    private sealed class ActiveTurn : IDisposable
    {
        private readonly CancellationTokenSource _questionScope;

        public ActiveTurn(string threadId, CancellationToken cancellationToken)
        {
            ThreadId = threadId;
            // Linked to the caller's token. Dispose cancels it first, so running question handlers
            // see the turn end.
            _questionScope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Only RunTurnAsync reads the channel. The read loop, EndTurn, StartQuestion and
            // DisposeAsync all write or complete it.
            Events = Channel.CreateUnbounded<ThreadEvent>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
            });
        }

        public string ThreadId { get; }
        public CodexAppServerEventMapper Mapper { get; } = new();
        public Channel<ThreadEvent> Events { get; }
        public object LifecycleGate { get; } = new();
        public HashSet<string> SeenSteerIds { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// TurnId and IsClosing are written under LifecycleGate.
        /// </summary>
        public string? TurnId { get; set; }
        public bool IsClosing { get; set; }

        public CancellationToken CancellationToken => _questionScope.Token;

        public void Dispose()
        {
            _questionScope.Cancel();
            _questionScope.Dispose();
        }
    }
}
