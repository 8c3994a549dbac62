/*
 * Builds the fixed JSON request lines sent to Pi over stdin and parses the reply and event records
 * read back from stdout. PiRpcWriter sends lines through a one-slot semaphore and refuses to send
 * once it is closed. PiSteerTracker pairs each registered steer with its reply, found by its
 * generated request id, and with its echo as a user message in the event stream; it reports a
 * steer as consumed only once the evidence is complete. Open must come before any registration,
 * and Finish settles every steer still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// A matched steer RPC reply. Pi's success value is Disposition: queued accepted, handled consumed.
/// </summary>
internal readonly record struct SteerReply(string RequestId, bool Success, string? Disposition);

/// <summary>
/// Line-oriented Pi JSONL RPC protocol helpers and fixed request frames.
/// </summary>
internal static class PiRpcProtocol
{
    /// <summary>
    /// Fixed ids identify the replies to the one-off state, prompt and abort requests; steer
    /// requests instead get the prefix plus a per-tracker counter.
    /// </summary>
    public const string StateRequestId = "tallatia-get-state";
    public const string PromptRequestId = "tallatia-prompt";
    public const string AbortRequestId = "tallatia-abort";
    public const string SteerRequestIdPrefix = "tallatia-steer-";
    public const string SteerCommand = "steer";
    public const string MessageStartType = "message_start";
    public const string AgentEndType = "agent_end";
    public const string DispositionQueued = "queued";
    public const string DispositionHandled = "handled";
    public const string ResponseType = "response";
    public const string AgentSettledType = "agent_settled";

    public const string ExtensionUiRequestType = "extension_ui_request";
    /// <summary>
    /// IsQuestionToolConflict searches stderr for this substring with an ordinal, case-sensitive
    /// match.
    /// </summary>
    public static readonly string QuestionToolConflictText = "Tool \"ask_user_question\" conflicts with";

    public static string BuildGetState() => Serialize(new Dictionary<string, object?>
    {
        ["id"] = StateRequestId,
        ["type"] = "get_state",
    });

    public static string BuildPrompt(string message, IReadOnlyList<PiImageAttachment>? images = null)
    {
        var record = new Dictionary<string, object?>
        {
            ["id"] = PromptRequestId,
            ["type"] = "prompt",
            ["message"] = message,
        };
        // For a null or empty list the images key is left out entirely rather than sent as an
        // empty array.
        if (images is not null && images.Count > 0)
        {
            // Each attachment becomes an image block with base64 data, so every 3 raw bytes take 4
            // characters in the frame.
            record["images"] = images.Select(image => new Dictionary<string, object?>
            {
                ["type"] = "image",
                ["data"] = Convert.ToBase64String(image.Bytes),
                ["mimeType"] = image.MediaType,
            }).ToArray();
        }

        return Serialize(record);
    }

    public static string BuildAbort() => Serialize(new Dictionary<string, object?>
    {
        ["id"] = AbortRequestId,
        ["type"] = "abort",
    });

    public static string BuildSteer(string requestId, string message) => Serialize(new Dictionary<string, object?>
    {
        ["id"] = requestId,
        ["type"] = SteerCommand,
        ["message"] = message,
    });

    /// <summary>
    /// Reads a correlated steer response with its success flag and optional disposition.
    /// </summary>
    public static bool TryReadSteerReply(JsonElement record, out SteerReply reply)
    {
        var isSteerResponse = ReadString(record, "type") == ResponseType
            && ReadString(record, "command") == SteerCommand;
        // Every check must pass: the id must be a non-empty string carrying the steer prefix, and
        // success must be a JSON boolean. Success given as the string "true", or absent, rejects
        // the whole record and leaves reply at its default.
        if (!isSteerResponse
            || ReadString(record, "id") is not { Length: > 0 } id
            || !id.StartsWith(SteerRequestIdPrefix, StringComparison.Ordinal)
            || !record.TryGetProperty("success", out var success)
            || success.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            reply = default;
            return false;
        }

        // Disposition is optional; a missing data member, non-object data or a non-string
        // disposition yields null, which PiSteerTracker.OnReply treats as not steerable.
        var disposition = record.TryGetProperty("data", out var data)
            ? ReadString(data, "disposition")
            : null;
        reply = new SteerReply(id, success.ValueKind is JsonValueKind.True, disposition);
        return true;
    }

    /// <summary>
    /// Returns a text-only user prompt body, including a prompt sent through Pi steer injection.
    /// </summary>
    public static string? ReadUserMessageText(JsonElement record)
    {
        // Only message_start records whose message has role "user" and a content member qualify.
        if (ReadString(record, "type") != MessageStartType
            || !record.TryGetProperty("message", out var message)
            || ReadString(message, "role") != "user"
            || !message.TryGetProperty("content", out var content))
        {
            return null;
        }

        if (content.ValueKind == JsonValueKind.String)
        {
            return content.GetString();
        }

        if (content.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Image blocks are skipped, so [image, text "hi"] yields "hi". Two text blocks, or any
        // block of another type, give null. An array holding only images also gives null, because
        // text is never set.
        string? text = null;
        foreach (var block in content.EnumerateArray())
        {
            var type = ReadString(block, "type");
            if (type == "image")
            {
                continue;
            }

            // An ambiguous multi-part prompt body has no single meaning to echo-suppress or match.
            if (type != "text" || text is not null)
            {
                return null;
            }

            // A text block without a string text leaves text null, so a later text block is still
            // accepted rather than treated as a second part.
            text = ReadString(block, "text");
        }

        return text;
    }

    public static string BuildDialogValue(string dialogId, string value) => Serialize(new Dictionary<string, object?>
    {
        ["type"] = "extension_ui_response",
        ["id"] = dialogId,
        ["value"] = value,
    });

    public static string BuildDialogCancelled(string dialogId) => Serialize(new Dictionary<string, object?>
    {
        ["type"] = "extension_ui_response",
        ["id"] = dialogId,
        ["cancelled"] = true,
    });

    /// <summary>
    /// True only for these four exact method names; any other name, including one in different
    /// case, returns false.
    /// </summary>
    public static bool ExpectsDialogResponse(string method) =>
        method is "select" or "confirm" or "input" or "editor";

    public static bool IsQuestionToolConflict(string? standardError) =>
        standardError is not null && standardError.Contains(QuestionToolConflictText, StringComparison.Ordinal);

    /// <summary>
    /// Returns null instead of throwing when the element is not an object, the property is absent
    /// or the value is not a JSON string, so lookups can be chained over records of unknown shape.
    /// </summary>
    public static string? ReadString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static string Serialize(Dictionary<string, object?> record) => JsonSerializer.Serialize(record);
}

/// <summary>
/// Serializes stdin writes and closes the transport without losing cancellation behavior.
/// </summary>
internal sealed class PiRpcWriter
{
    /// <summary>
    /// Bounds how long CloseAsync waits behind an in-flight send before it closes input anyway.
    /// </summary>
    private static readonly TimeSpan CloseWaitTimeout = TimeSpan.FromSeconds(2);
    private readonly IPiRpcProcess _process;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Volatile because CloseAsync may set it without holding the gate once its wait has timed out.
    /// </summary>
    private volatile bool _closed;

    public PiRpcWriter(IPiRpcProcess process)
    {
        _process = process;
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<bool> TrySendAsync(string line, CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, the exception leaves before the try, so the finally
        // does not release a slot that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_closed)
            {
                return false;
            }

            // Cancellation during the write propagates as an exception rather than false, since
            // only IO, disposed and invalid-operation errors are turned into false.
            await _process.WriteLineAsync(line, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task CloseAsync()
    {
        // After two seconds without the gate, input is closed anyway while the blocked send may
        // still be writing; Release is skipped because this call does not own the slot.
        var held = await _gate.WaitAsync(CloseWaitTimeout).ConfigureAwait(false);
        try
        {
            // Setting the flag before closing means a send queued behind the gate returns false
            // instead of writing to closed input.
            _closed = true;
            _process.CloseInput();
        }
        finally
        {
            if (held)
            {
                _gate.Release();
            }
        }
    }
}

/// <summary>
/// Correlates runner steer calls with Pi replies and observed prompt echoes.
/// </summary>
internal sealed class PiSteerTracker
{
    /// <summary>
    /// Guards every field below; reports and task completions are made after leaving it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Ids are never removed, so a reused steer id is rejected even after its first steer has been
    /// resolved.
    /// </summary>
    private readonly HashSet<string> _steerIds = [];
    /// <summary>
    /// Holds steers still awaiting their reply, their echo or both, keyed by generated request id;
    /// each entry is removed once it is resolved.
    /// </summary>
    private readonly Dictionary<string, PendingSteer> _openByRequestId = [];
    private string _prompt = string.Empty;
    /// <summary>
    /// Only the first user message after Open is compared against the prompt.
    /// </summary>
    private bool _promptEchoPending;
    private bool _accepting;
    private int _sequence;
    private PiRunSteering? _steering;

    public PiSteerTracker(PiRunSteering steering)
    {
        _steering = steering;
    }

    public void Open(string prompt)
    {
        lock (_gate)
        {
            _prompt = prompt;
            _promptEchoPending = true;
            _accepting = true;
        }
    }

    public bool TryRegister(string steerId, string text, out PendingSteer steer)
    {
        lock (_gate)
        {
            // Registration fails before Open, after CloseWindow or Finish, and for a duplicate
            // steer id; steer is then null.
            if (!_accepting || !_steerIds.Add(steerId))
            {
                steer = null!;
                return false;
            }
            // The sequence is bumped before both uses, so the first steer gets request id
            // "tallatia-steer-1" and sequence 1.
            steer = new PendingSteer(steerId, PiRpcProtocol.SteerRequestIdPrefix + ++_sequence, text, _sequence);
            _openByRequestId[steer.RequestId] = steer;
            return true;
        }
    }

    /// <summary>
    /// Removes the entry without completing Reply or reporting any outcome.
    /// </summary>
    public void Abandon(PendingSteer steer)
    {
        lock (_gate)
        {
            _openByRequestId.Remove(steer.RequestId);
        }
    }

    public void OnReply(SteerReply reply)
    {
        PendingSteer? steer;
        PiSteerResult result;
        PiSteerOutcome? outcome = null;
        lock (_gate)
        {
            // Replies for unknown or already resolved request ids are ignored.
            if (!_openByRequestId.TryGetValue(reply.RequestId, out steer))
            {
                return;
            }
            // A failed reply, or a disposition other than queued or handled (including none),
            // completes the steer as NotSteerable and reports nothing.
            if (!reply.Success
                || reply.Disposition is not (PiRpcProtocol.DispositionQueued or PiRpcProtocol.DispositionHandled))
            {
                _openByRequestId.Remove(reply.RequestId);
                result = PiSteerResult.NotSteerable;
            }
            else if (reply.Disposition == PiRpcProtocol.DispositionHandled)
            {
                _openByRequestId.Remove(reply.RequestId);
                result = PiSteerResult.Sent;
                outcome = PiSteerOutcome.Consumed;
            }
            else if (steer.State == PiSteerState.Injected)
            {
                _openByRequestId.Remove(reply.RequestId);
                result = PiSteerResult.Sent;
                outcome = PiSteerOutcome.Consumed;
            }
            else
            {
                steer.State = PiSteerState.Accepted;
                result = PiSteerResult.Sent;
            }
        }

        // Reply was created with asynchronous continuations, so awaiters do not run inline on this
        // thread.
        steer.Reply.TrySetResult(result);
        if (outcome is { } reportedOutcome)
        {
            _steering?.Report(steer.SteerId, reportedOutcome);
        }
    }

    public void OnUserMessage(string text)
    {
        PendingSteer? steer;
        var suppressReportedCorrelation = false;
        lock (_gate)
        {
            // If that first message differs from the prompt, the flag is still cleared and the
            // text goes on to steer matching.
            if (_promptEchoPending)
            {
                _promptEchoPending = false;
                if (string.Equals(text, _prompt, StringComparison.Ordinal)) return;
            }

            // Among open steers not yet echoed and carrying exactly this text, the lowest sequence
            // wins. Two steers both saying "stop", numbered 1 and 2, therefore claim echoes in
            // registration order.
            steer = _openByRequestId.Values
                .Where(steer => steer.State != PiSteerState.Injected && string.Equals(steer.Text, text, StringComparison.Ordinal))
                .OrderBy(steer => steer.Sequence)
                .FirstOrDefault();
            if (steer is null)
            {
                return;
            }

            // An Accepted steer already has its reply result, so the echo completes it as
            // consumed. Otherwise it is marked Injected and waits for OnReply.
            if (steer.State == PiSteerState.Accepted)
            {
                _openByRequestId.Remove(steer.RequestId);
                suppressReportedCorrelation = true;
            }
            else
            {
                steer.State = PiSteerState.Injected;
            }
        }

        if (suppressReportedCorrelation)
        {
            _steering?.Report(steer.SteerId, PiSteerOutcome.Consumed);
        }
    }

    public void CloseWindow()
    {
        lock (_gate)
        {
            // Stops new registrations but keeps open steers, so their replies and echoes still
            // resolve.
            _accepting = false;
        }
    }

    public void Finish()
    {
        List<PendingSteer> steers;
        lock (_gate)
        {
            _accepting = false;
            // Entries are snapshotted and cleared under the lock, then settled outside it in
            // sequence order.
            steers = _openByRequestId.Values.OrderBy(steer => steer.Sequence).ToList();
            _openByRequestId.Clear();
        }

        foreach (var steer in steers)
        {
            switch (steer.State)
            {
                // Queued but never echoed: its reply already said Sent, so only the NotConsumed
                // report is still owed.
                case PiSteerState.Accepted:
                    _steering?.Report(steer.SteerId, PiSteerOutcome.NotConsumed);
                    break;
                // Echoed but never replied: it is counted as sent and consumed.
                case PiSteerState.Injected:
                    steer.Reply.TrySetResult(PiSteerResult.Sent);
                    _steering?.Report(steer.SteerId, PiSteerOutcome.Consumed);
                    break;
                // Neither Accepted nor Injected: it completes as NotSteerable with no report.
                default:
                    steer.Reply.TrySetResult(PiSteerResult.NotSteerable);
                    break;
            }
        }
    }

    internal sealed class PendingSteer
    {
        public PendingSteer(string steerId, string requestId, string text, int sequence)
        {
            SteerId = steerId;
            RequestId = requestId;
            Text = text;
            Sequence = sequence;
            Reply = new TaskCompletionSource<PiSteerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        public string SteerId { get; }
        public string RequestId { get; }
        public string Text { get; }
        public int Sequence { get; }
        /// <summary>
        /// Changed only while the owning tracker holds its lock.
        /// </summary>
        public PiSteerState State { get; set; }
        public TaskCompletionSource<PiSteerResult> Reply { get; }
    }
}

/// <summary>
/// Result observed from Pi's event stream after the selected process exits.
/// </summary>
internal sealed class PiRpcOutcome
{
    public string? QuestionToolConflict { get; set; }
}
