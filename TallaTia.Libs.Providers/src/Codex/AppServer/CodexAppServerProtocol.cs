/*
 * Turns the named notifications from a codex app-server child process into SDK thread events,
 * starts and stops that process, and tracks requests the server sends that still need a reply. Map
 * is called once per notification, in arrival order, and can filter by turn id. It keeps running
 * token totals, the text of the last completed agent message and the last error that will not be
 * retried, and uses them when the turn completes, so each mapper instance holds the state of one
 * notification stream. Start builds a launch with exactly the given environment and exposes the
 * child's stdin and stdout as Input and Output. DisposeAsync closes stdin, waits briefly for the
 * child to exit and then kills the process tree. The request map removes an entry at the moment a
 * reply is begun, so each request can be answered only once.
 */
namespace TallaTia.Libs.Providers.Codex.AppServer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Threading;
    using System.Threading.Tasks;
    using CyneVio.CodexSharpSDK.Models;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    /// <summary>
    /// Maps a subset of App-server notifications into thread events.
    /// </summary>
    internal sealed class CodexAppServerEventMapper
{
    /// <summary>
    /// The switch in Map compares against these method names exactly, including case.
    /// </summary>
    private const string TurnStartedMethod = "turn/started";
    private const string TurnCompletedMethod = "turn/completed";
    private const string ItemStartedMethod = "item/started";
    private const string ItemCompletedMethod = "item/completed";
    private const string TokenUsageUpdatedMethod = "thread/tokenUsage/updated";
    private const string ErrorMethod = "error";
    private const string TurnInterruptedMessage = "Codex turn was interrupted.";
    private const string TurnFailedMessage = "Codex turn failed.";
    private const string EmptyErrorMessage = "";

    /// <summary>
    /// Item kinds that can produce a started event.
    /// Anything else is suppressed.
    /// </summary>
    private static readonly HashSet<string> StartedItemTypes = new(StringComparer.Ordinal)
    {
        "commandExecution",
        "fileChange",
        "mcpToolCall",
        "webSearch"
    };

    /// <summary>
    /// Token counters grow with every matching usage notification, and nothing in this class resets
    /// them.
    /// </summary>
    private long _inputTokens;
    private long _cachedInputTokens;
    private long _outputTokens;
    /// <summary>
    /// Filled in as notifications arrive and read only by MapTurnCompleted.
    /// </summary>
    private string? _resultText;
    private string? _lastErrorMessage;

    /// <summary>
    /// Returns null for notifications that produce no event, including those for other turns and
    /// unknown methods. A null expectedTurnId turns off turn filtering.
    /// </summary>
    public ThreadEvent? Map(string method, JsonElement parameters, string? expectedTurnId)
    {
        ArgumentException.ThrowIfNullOrEmpty(method);

        switch (method)
        {
            case TurnStartedMethod:
                // turn/started and turn/completed carry the id at turn.id (IsTurn), while usage,
                // item and error notifications carry a top-level turnId (IsTurnId).
                return IsTurn(parameters, expectedTurnId) ? new TurnStartedEvent() : null;
            case TokenUsageUpdatedMethod:
                // Usage notifications only update the counters and never emit an event.
                if (IsTurnId(parameters, expectedTurnId))
                {
                    AccumulateUsage(parameters);
                }

                return null;
            case ItemStartedMethod:
                return MapItemEvent(parameters, expectedTurnId, started: true);
            case ItemCompletedMethod:
                return MapItemEvent(parameters, expectedTurnId, started: false);
            case ErrorMethod:
                // An error is recorded only when willRetry is present and literally false. A
                // missing or true willRetry is ignored, so errors that will be retried do not
                // become the turn's failure message.
                if (IsTurnId(parameters, expectedTurnId)
                    && TryGetProperty(parameters, "willRetry", out var willRetry)
                    && willRetry.ValueKind == JsonValueKind.False)
                {
                    _lastErrorMessage = ReadErrorMessage(parameters);
                }

                return null;
            case TurnCompletedMethod:
                return IsTurn(parameters, expectedTurnId) ? MapTurnCompleted(parameters) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// A missing type or id becomes an empty string, and an empty type falls to the unknown branch.
    /// userMessage yields null so callers drop it. Unknown items keep a Clone of the element, which
    /// stays usable after the source JsonDocument is disposed.
    /// </summary>
    public static ThreadItem? ParseItem(JsonElement item)
    {
        var type = ReadString(item, "type") ?? string.Empty;
        var id = ReadString(item, "id") ?? string.Empty;

        return type switch
        {
            "userMessage" => null,
            "agentMessage" => new AgentMessageItem(id, ReadString(item, "text") ?? string.Empty),
            "reasoning" => new ReasoningItem(id, JoinStrings(item, "summary", "content")),
            "commandExecution" => new CommandExecutionItem(
                id,
                ReadString(item, "command") ?? string.Empty,
                ReadString(item, "aggregatedOutput") ?? string.Empty,
                ReadInt(item, "exitCode"),
                MapCommandStatus(ReadString(item, "status"))),
            "fileChange" => new FileChangeItem(id, ReadChanges(item), MapPatchStatus(ReadString(item, "status"))),
            "mcpToolCall" => new McpToolCallItem(
                id,
                ReadString(item, "server") ?? string.Empty,
                ReadString(item, "tool") ?? string.Empty,
                ReadNode(item, "arguments"),
                ReadMcpResult(item),
                ReadMcpError(item),
                MapMcpStatus(ReadString(item, "status"))),
            "webSearch" => new WebSearchItem(id, ReadString(item, "query") ?? string.Empty),
            _ => new UnknownThreadItem(id, type, item.Clone())
        };
    }

    /// <summary>
    /// The item must belong to the expected turn and be a JSON object under "item"; otherwise no
    /// event is produced.
    /// </summary>
    private ThreadEvent? MapItemEvent(JsonElement parameters, string? expectedTurnId, bool started)
    {
        if (!IsTurnId(parameters, expectedTurnId) || !TryGetProperty(parameters, "item", out var raw) || raw.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var item = ParseItem(raw);
        if (item is null)
        {
            return null;
        }

        // Only completed agent messages set the result, and the last one wins: completions with
        // text "a" and then "b" leave _resultText as "b".
        if (item is AgentMessageItem message && !started)
        {
            _resultText = message.Text;
        }

        // Started events are emitted only for the four kinds in StartedItemTypes, so agent
        // messages and reasoning appear only on completion. Completed events are emitted for every
        // parsed item.
        if (started)
        {
            return StartedItemTypes.Contains(ReadString(raw, "type") ?? string.Empty)
                ? new ItemStartedEvent(item)
                : null;
        }

        return new ItemCompletedEvent(item);
    }

    /// <summary>
    /// A turn/completed without a turn object is reported as a generic failure.
    /// </summary>
    private ThreadEvent MapTurnCompleted(JsonElement parameters)
    {
        if (!TryGetProperty(parameters, "turn", out var turn))
        {
            return new TurnFailedEvent(new ThreadError(TurnFailedMessage));
        }

        var status = ReadString(turn, "status");
        // Built from the running totals for every status, but used only by the completed case.
        var usage = new Usage((int)_inputTokens, (int)_cachedInputTokens, (int)_outputTokens);
        switch (status)
        {
            case "completed":
                return new TurnCompletedEvent(usage, _resultText);
            case "interrupted":
                return new TurnFailedEvent(new ThreadError(TurnInterruptedMessage));
            default:
                // Any other status, including a missing one, is a failure. The message is taken
                // from turn.error.message, then from the last error that will not be retried, then
                // from the generic text. For example, with no turn.error and an earlier error
                // "rate limit" whose willRetry was false, the failure reads "rate limit".
                var message = ReadErrorMessage(turn);
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = _lastErrorMessage;
                }

                return new TurnFailedEvent(new ThreadError(
                    string.IsNullOrWhiteSpace(message) ? TurnFailedMessage : message!));
        }
    }

    /// <summary>
    /// Adds the "last" breakdown inside tokenUsage, and missing fields count as zero. For example,
    /// updates with last.inputTokens 100 and then 50 give _inputTokens 150.
    /// </summary>
    private void AccumulateUsage(JsonElement parameters)
    {
        if (!TryGetProperty(parameters, "tokenUsage", out var usage)
            || !TryGetProperty(usage, "last", out var turn))
        {
            return;
        }

        _inputTokens += ReadLong(turn, "inputTokens");
        _cachedInputTokens += ReadLong(turn, "cachedInputTokens");
        _outputTokens += ReadLong(turn, "outputTokens");
    }

    private static bool IsTurn(JsonElement parameters, string? expectedTurnId)
        => expectedTurnId is null
            || (TryGetProperty(parameters, "turn", out var turn)
                && string.Equals(ReadString(turn, "id"), expectedTurnId, StringComparison.Ordinal));

    /// <summary>
    /// When an expected id is given, a notification with no string turnId does not match.
    /// </summary>
    private static bool IsTurnId(JsonElement parameters, string? expectedTurnId)
        => expectedTurnId is null
            || string.Equals(ReadString(parameters, "turnId"), expectedTurnId, StringComparison.Ordinal);

    /// <summary>
    /// Reads error.message; the ErrorMethod constant doubles as the property name "error". Returns
    /// the empty message when error is not an object or has no string message, and callers treat
    /// empty or whitespace text as absent.
    /// </summary>
    private static string ReadErrorMessage(JsonElement parameters)
    {
        if (!TryGetProperty(parameters, ErrorMethod, out var error) || error.ValueKind != JsonValueKind.Object)
        {
            return EmptyErrorMessage;
        }

        return ReadString(error, "message") ?? EmptyErrorMessage;
    }

    /// <summary>
    /// Only "inProgress" and "completed" are recognised; any other value, including null, maps to
    /// Failed. The patch and MCP status mappers below follow the same rule.
    /// </summary>
    private static CommandExecutionStatus MapCommandStatus(string? status) => status switch
    {
        "inProgress" => CommandExecutionStatus.InProgress,
        "completed" => CommandExecutionStatus.Completed,
        _ => CommandExecutionStatus.Failed
    };

    private static PatchApplyStatus MapPatchStatus(string? status) => status switch
    {
        "inProgress" => PatchApplyStatus.InProgress,
        "completed" => PatchApplyStatus.Completed,
        _ => PatchApplyStatus.Failed
    };

    private static McpToolCallStatus MapMcpStatus(string? status) => status switch
    {
        "inProgress" => McpToolCallStatus.InProgress,
        "completed" => McpToolCallStatus.Completed,
        _ => McpToolCallStatus.Failed
    };

    /// <summary>
    /// Each change's kind is an object whose "type" names the change. A missing or unrecognised
    /// kind counts as Update, and a missing path becomes an empty string.
    /// </summary>
    private static IReadOnlyList<FileUpdateChange> ReadChanges(JsonElement item)
    {
        if (!TryGetProperty(item, "changes", out var changes) || changes.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<FileUpdateChange>();
        }

        var results = new List<FileUpdateChange>();
        foreach (var change in changes.EnumerateArray())
        {
            var path = ReadString(change, "path") ?? string.Empty;
            var kind = TryGetProperty(change, "kind", out var kindProperty) ? ReadString(kindProperty, "type") : null;
            var patchKind = kind switch
            {
                "add" => PatchChangeKind.Add,
                "delete" => PatchChangeKind.Delete,
                _ => PatchChangeKind.Update
            };
            results.Add(new FileUpdateChange(path, patchKind));
        }

        return results;
    }

    /// <summary>
    /// Returns null unless "result" is an object. Each content block is re-parsed from its raw text
    /// into a JsonNode that does not depend on the source document.
    /// </summary>
    private static McpToolCallResult? ReadMcpResult(JsonElement item)
    {
        if (!TryGetProperty(item, "result", out var result) || result.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var content = new List<JsonNode>();
        if (TryGetProperty(result, "content", out var contentArray) && contentArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in contentArray.EnumerateArray())
            {
                // A block that is JSON null parses to a null node and is skipped.
                var node = JsonNode.Parse(block.GetRawText());
                if (node is not null)
                {
                    content.Add(node);
                }
            }
        }

        return new McpToolCallResult(content, ReadNode(result, "structuredContent"));
    }

    /// <summary>
    /// An MCP error exists only when the item has an error object with a non-empty message.
    /// </summary>
    private static McpToolCallError? ReadMcpError(JsonElement item)
    {
        var message = ReadErrorMessage(item);
        return string.IsNullOrEmpty(message) ? null : new McpToolCallError(message);
    }

    /// <summary>
    /// Joins the string entries of each named array in the given order, separated by newlines.
    /// Non-array properties and non-string entries are skipped. For example, summary ["a"] and
    /// content ["b","c"] give "a\nb\nc".
    /// </summary>
    private static string JoinStrings(JsonElement item, params string[] properties)
    {
        var builder = new StringBuilder();
        foreach (var property in properties)
        {
            if (!TryGetProperty(item, property, out var array) || array.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var value in array.EnumerateArray())
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append('\n');
                    }

                    builder.Append(value.GetString());
                }
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Absent properties and JSON null both give null; any other value is returned as an
    /// independent parsed copy.
    /// </summary>
    private static JsonNode? ReadNode(JsonElement element, string property)
    {
        if (!TryGetProperty(element, property, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return JsonNode.Parse(value.GetRawText());
    }

    /// <summary>
    /// GetInt32 throws if the number is not an integer that fits in Int32.
    /// </summary>
    private static int? ReadInt(JsonElement element, string property)
    {
        if (!TryGetProperty(element, property, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        return value.GetInt32();
    }

    /// <summary>
    /// A missing or non-numeric value reads as 0, so callers can add the result directly.
    /// </summary>
    private static long ReadLong(JsonElement element, string property)
    {
        if (!TryGetProperty(element, property, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        return value.GetInt64();
    }

    /// <summary>
    /// Values that are not JSON strings are treated as absent.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
    {
        if (!TryGetProperty(element, property, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// JsonElement.TryGetProperty throws on non-objects, including default elements. This wrapper
    /// returns false instead, so lookups can be chained on elements that may be missing or of the
    /// wrong kind.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string property, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out value))
        {
            return true;
        }

        value = default;
        return false;
    }
}

    /// <summary>
    /// A launched codex <c>app-server</c> process.
    ///
    /// Teardown first asks the process to exit by closing its input, then kills the whole
    /// process tree if it is still running.
    /// </summary>
    internal sealed class CodexAppServerProcess : IAsyncDisposable
{
    private const string AppServerArgument = "app-server";

    /// <summary>
    /// Shared by stdin, stdout and stderr so that no byte-order mark is written or expected on the
    /// streams.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// How long DisposeAsync waits after closing stdin before it kills the process.
    /// </summary>
    private static readonly TimeSpan GracefulExitTimeout = TimeSpan.FromSeconds(2);

    private readonly Process _process;
    private readonly ILogger _logger;
    /// <summary>
    /// 0 while live and 1 once disposal has begun; set with Interlocked so that disposal runs once.
    /// </summary>
    private int _disposed;

    private CodexAppServerProcess(Process process, ILogger logger)
    {
        _process = process;
        _logger = logger;
    }

    /// <summary>
    /// The raw redirected streams; callers do all reading and writing of protocol messages through
    /// them.
    /// </summary>
    public TextReader Output => _process.StandardOutput;

    public TextWriter Input => _process.StandardInput;

    /// <summary>
    /// Throws on a blank path or a null environment. If the launch fails, the Process is disposed
    /// before the exception is thrown.
    /// </summary>
    public static CodexAppServerProcess Start(
        string executablePath,
        IReadOnlyDictionary<string, string> environment,
        string? workingDirectory,
        ILogger? logger = null,
        TallaTia.Libs.Core.Process.ICliResourceLimitProvider? resourceLimitProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ArgumentNullException.ThrowIfNull(environment);

        var effectiveLogger = logger ?? NullLogger.Instance;
        var startInfo = CreateStartInfo(
            executablePath,
            environment,
            workingDirectory,
            OperatingSystem.IsWindows(),
            resourceLimitProvider?.GetCurrent(),
            TallaTia.Libs.Core.Process.CgroupScopeCapabilityProbe.Default,
            effectiveLogger);

        var process = new Process { StartInfo = startInfo };
        // The handler is attached before Start, and lines are delivered only after
        // BeginErrorReadLine is called.
        process.ErrorDataReceived += (_, args) =>
        {
            // Surface the app-server's stderr at debug level.
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                effectiveLogger.LogDebug("codex app-server: {Line}", args.Data);
            }
        };

        if (!process.Start())
        {
            process.Dispose();
            throw new InvalidOperationException($"Failed to start Codex app-server at '{executablePath}'.");
        }

        // Reading stderr asynchronously keeps that pipe drained while callers consume only stdout.
        process.BeginErrorReadLine();
        return new CodexAppServerProcess(process, effectiveLogger);
    }

    /// <summary>
    /// Builds the start info for the app-server.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(
        string executablePath,
        IReadOnlyDictionary<string, string> environment,
        string? workingDirectory,
        bool isWindows,
        TallaTia.Libs.Core.Process.CliResourceLimits? limits,
        TallaTia.Libs.Core.Process.CgroupScopeCapabilityProbe cgroupScopeProbe,
        ILogger? logger = null)
    {
        // All three streams are redirected, which requires UseShellExecute to be false.
        var startInfo = new ProcessStartInfo
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8NoBom,
            StandardOutputEncoding = Utf8NoBom,
            StandardErrorEncoding = Utf8NoBom,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Sets the executable and its single app-server argument, passing the platform flag
        // through.
        TallaTia.Libs.Core.Process.WindowsCommandScriptLaunch.ConfigureExecutable(
            startInfo,
            executablePath,
            new[] { AppServerArgument },
            isWindows);

        // A blank or nonexistent directory is ignored, and the child then starts in the current
        // directory.
        if (!string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        // Start with a clean environment and copy exactly the requested variables.
        startInfo.Environment.Clear();
        // The inherited environment was cleared above, so the child sees only these variables.
        foreach (var (key, value) in environment)
        {
            startInfo.Environment[key] = value;
        }

        // Apply the configured resource limits to the launch.
        TallaTia.Libs.Core.Process.CgroupScopeLauncher.Apply(startInfo, limits, cgroupScopeProbe, logger);

        return startInfo;
    }

    /// <summary>
    /// A second call, including a concurrent one, returns immediately because the Exchange has
    /// already set the flag.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        try
        {
            // Closing stdin asks codex to exit cleanly.
            _process.StandardInput.Close();

            using var exitCts = new CancellationTokenSource(GracefulExitTimeout);
            // On timeout, WaitForExitAsync throws OperationCanceledException, which the catch
            // below turns into the kill path.
            await _process.WaitForExitAsync(exitCts.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or InvalidOperationException)
        {
            // Fall through to a hard kill.
        }

        try
        {
            // The process can exit between this check and Kill; the resulting exceptions are only
            // logged.
            if (!_process.HasExited)
            {
                // Kill the whole tree, not just the process.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _logger.LogDebug(exception, "Could not stop the codex app-server process.");
        }
        finally
        {
            // Runs whether or not the kill succeeded, releasing the Process handle.
            _process.Dispose();
        }
    }
}

    /// <summary>
    /// Tracks server-initiated requests that still await the client's answer.
    /// </summary>
    internal sealed class CodexAppServerRequestMap
{
    /// <summary>
    /// Keys are compared ordinally, and the dictionary allows registration and replies from
    /// different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingServerRequest> _pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers a newly forwarded server-initiated request.
    /// </summary>
    /// <param name="key">Lookup key derived from the request id.</param>
    /// <param name="rawId">The request id exactly as codex sent it.</param>
    /// <returns><c>false</c> when the id is already outstanding.</returns>
    public bool TryRegister(string key, JsonNode? rawId)
    {
        // Null or empty keys throw rather than being stored.
        ArgumentException.ThrowIfNullOrEmpty(key);
        // For a duplicate key the existing entry is kept unchanged and false is returned.
        return _pending.TryAdd(key, new PendingServerRequest(rawId));
    }

    /// <summary>
    /// Begins responding to a request, removing it from the registry atomically.
    ///
    /// Removal happens here — before the response is sent — so a concurrent caller
    /// cannot emit a second answer once the caller has decided to answer.
    /// </summary>
    /// <param name="key">Lookup key derived from the request id.</param>
    /// <param name="rawId">The original request id, echoed back in the response.</param>
    /// <returns><c>false</c> when the request is unknown or already completed.</returns>
    public bool TryBeginResponse(string key, out JsonNode? rawId)
    {
        // rawId can also be null for a registered request whose id was null, so callers must rely
        // on the return value rather than on rawId.
        rawId = null;
        if (!_pending.TryRemove(key, out var pending))
        {
            return false;
        }

        rawId = pending.RawId;
        return true;
    }

    /// <summary>
    /// Reports whether the request is still awaiting an answer.
    /// </summary>
    /// <param name="key">Lookup key derived from the request id.</param>
    public bool IsOpen(string key) => _pending.ContainsKey(key);

    /// <summary>
    /// The keys of every request still awaiting an answer.
    /// </summary>
    public IReadOnlyList<string> OpenKeys() => _pending.Keys.ToArray();

    /// <summary>
    /// A server-initiated request awaiting the client's answer.
    /// </summary>
    /// <param name="RawId">The request id exactly as codex sent it.</param>
    private sealed record PendingServerRequest(JsonNode? RawId);
}
}
