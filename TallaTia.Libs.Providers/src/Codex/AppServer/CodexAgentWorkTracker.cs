using System.Text.Json;
using TallaTia.Libs.Core.AgentWork;

namespace TallaTia.Libs.Providers.Codex.AppServer;

/// <summary>
/// Derives the Agent Work (subagent) signal from Codex App Server traffic.
///
/// A parent thread dispatches children through the <c>spawnAgent</c> collab tool call (child thread ids
/// in the receiver list, path in <c>item.prompt</c>), and the same call carries per-agent states. Child
/// activity items and ordinary turn, status and token-usage notifications on a child thread update its
/// record. The tracker keeps one record per child thread it sees and diffs every snapshot against the
/// previous one.
///
/// <para>
/// Both inputs are handled: the ordinary JSON-RPC notifications accepted by
/// <see cref="Observe"/>, and the Exec log lines read by <see cref="ObserveExecLine"/>.
/// </para>
///
/// The tracker takes no locks; callers serialise access.
/// </summary>
internal sealed class CodexAgentWorkTracker
{
    internal const string ProviderKey = "codex";
    internal const int MaxTitleLength = 200;
    internal const int MaxSummaryLength = 4000;

    // JSON-RPC notification taxonomy as delivered on the wire.
    private const string ItemStartedMethod = "item/started";
    private const string ItemCompletedMethod = "item/completed";
    private const string TurnStartedMethod = "turn/started";
    private const string TurnCompletedMethod = "turn/completed";
    private const string ThreadStatusChangedMethod = "thread/status/changed";
    private const string TokenUsageUpdatedMethod = "thread/tokenUsage/updated";

    private const string CollabItemType = "collabAgentToolCall";
    private const string CollabExecItemType = "collab_tool_call";   // Exec wire spelling of the same type
    private const string ActivityItemType = "subAgentActivity";     // carries its own thread id
    private const string AgentMessageItemType = "agentMessage";
    private const string SpawnTool = "spawnagent";
    private const string SystemErrorStatus = "systemerror";

    private readonly TimeProvider _timeProvider;
    private readonly Dictionary<string, WorkRecord> _records = new(StringComparer.Ordinal);
    /// <summary>
    /// Insertion order keeps items in first-seen order, so the signature does not depend on
    /// dictionary enumeration order.
    /// </summary>
    private readonly List<WorkRecord> _order = [];
    private string? _lastSignature;
    private long _sequence;

    public CodexAgentWorkTracker(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Applies a JSON-RPC notification. Returns nothing — consumers take a snapshot once per read batch
    /// rather than per message, so they pay for one snapshot per batch instead of one per notification.
    /// </summary>
    public void Observe(string method, JsonElement parameters)
    {
        ArgumentException.ThrowIfNullOrEmpty(method);

        var threadId = ReadString(parameters, "threadId");
        switch (method)
        {
            case ItemStartedMethod:
                ObserveItem(parameters, threadId, completed: false);
                break;
            case ItemCompletedMethod:
                ObserveItem(parameters, threadId, completed: true);
                break;
            case TurnStartedMethod:
                // Turns on untracked threads, such as the parent itself, are ignored here and in
                // the other thread-level cases.
                if (threadId is not null && _records.TryGetValue(threadId, out var started))
                {
                    ApplyStatus(started, "running", summary: null);
                }

                break;
            case TurnCompletedMethod:
                ObserveTurnCompleted(parameters, threadId);
                break;
            case ThreadStatusChangedMethod:
                // A thread whose status is systemError is marked as failed.
                if (threadId is not null
                    && _records.TryGetValue(threadId, out var status)
                    && TryGetObject(parameters, "status", out var statusObject))
                {
                    var statusType = ToKey(ReadString(statusObject, "type"));
                    if (statusType == SystemErrorStatus)
                    {
                        ApplyStatus(status, "failed", summary: null);
                    }
                }

                break;
            case TokenUsageUpdatedMethod:
                ObserveTokenUsage(parameters, threadId);
                break;
        }
    }

    /// <summary>
    /// Applies one Exec log line, returning a snapshot only when the line carried a collab tool call
    /// (<c>collab_tool_call</c>) and something changed.
    ///
    /// <para>
    /// Parsing is bounded to the lines containing the collab tag, so other line types on a long
    /// log are never materialised.
    /// </para>
    /// </summary>
    public AgentWorkSnapshot? ObserveExecLine(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        // This cheap substring check avoids parsing lines that cannot hold a collab call. A line
        // that contains the tag but is not valid JSON makes JsonDocument.Parse throw.
        if (!line.Contains(CollabExecItemType, StringComparison.Ordinal))
        {
            return null;
        }

        using var root = JsonDocument.Parse(line);
        var element = root.RootElement;
        if (element.ValueKind != JsonValueKind.Object
            || !TryGetObject(element, "item", out var item)
            || ReadString(item, "type") != CollabExecItemType)
        {
            return null;
        }

        ObserveCollab(item);
        return TakeSnapshot();
    }

    /// <summary>
    /// Returns the current items plus a monotonically increasing sequence when anything changed since
    /// the last call, or <see langword="null"/> while nothing has. Consumers emit only on a changed
    /// value, so call this once per read batch rather than once per notification.
    /// </summary>
    public AgentWorkSnapshot? TakeSnapshot()
    {
        var items = BuildItems();
        // While no child has been seen and nothing has been emitted, there is no empty first
        // snapshot. Records are never removed, so once a snapshot has been emitted the item list
        // never shrinks.
        if (items.Count == 0 && _lastSignature is null)
        {
            return null;
        }

        // The serialized item list is the change signature, so any visible field difference,
        // including token counts or timestamps, produces a new snapshot. An unchanged list
        // produces none.
        var signature = JsonSerializer.Serialize(items, AgentWorkSnapshot.JsonOptions);
        if (string.Equals(signature, _lastSignature, StringComparison.Ordinal))
        {
            return null;
        }

        _lastSignature = signature;
        // The sequence advances only when a snapshot is returned, so consumers see consecutive
        // numbers for distinct states.
        _sequence += 1;
        return new AgentWorkSnapshot(_sequence, items);
    }

    /// <summary>Current items without allocating a snapshot. Exposed for tests and diagnostics.</summary>
    internal IReadOnlyList<AgentWorkItem> CurrentItems => BuildItems();

    private void ObserveItem(JsonElement parameters, string? threadId, bool completed)
    {
        if (!TryGetObject(parameters, "item", out var item))
        {
            return;
        }

        var type = ReadString(item, "type");
        switch (type)
        {
            case CollabItemType:
                ObserveCollab(item);
                break;
            case ActivityItemType:
                ObserveActivity(item, threadId);
                break;
            default:
                // Tool uses attributed to a child thread back its live tool-use count.
                if (completed && type is not null && ToolLikeItemTypes.Contains(type))
                {
                    if (threadId is not null && _records.TryGetValue(threadId, out var record))
                    {
                        record.ToolUses = (record.ToolUses ?? 0) + 1;
                    }
                }

                break;
        }
    }

    private void ObserveCollab(JsonElement item)
    {
        var tool = ToKey(ReadString(item, "tool"));
        if (tool == SpawnTool)
        {
            var parent = ResolveParent(ReadString(item, "senderThreadId", "sender_thread_id"));
            var path = ReadString(item, "prompt");
            var callId = ReadString(item, "id");
            // A receiver that is already tracked keeps its first title, parent and call id; a
            // repeated spawn does not reset it. Empty ids are filtered out by ReadStrings.
            foreach (var receiver in ReadStrings(item, "receiverThreadIds", "receiver_thread_ids"))
            {
                if (!_records.ContainsKey(receiver))
                {
                    AddRecord(receiver, path, parent, callId);
                }
            }
        }

        // Spawn handling runs before the states, so receivers created by this same call already
        // have records and pick up their states here.
        if (!TryGetObject(item, "agentsStates", "agents_states", out var states))
        {
            return;
        }

        foreach (var state in states.EnumerateObject())
        {
            // States for threads that were never spawned or seen are ignored rather than creating
            // records.
            if (!_records.TryGetValue(state.Name, out var record))
            {
                continue;
            }

            var status = ReadString(state.Value, "status");
            if (status is not null)
            {
                var message = ReadString(state.Value, "message");
                // Any status string the mapper does not recognise is reported as stopped.
                ApplyStatus(record, MapCollabState(status), message);
            }
        }
    }

    private void ObserveActivity(JsonElement item, string? reportingThreadId)
    {
        var threadId = ReadString(item, "agentThreadId", "agent_thread_id");
        var kind = ToKey(ReadString(item, "kind"));
        // The child's own thread id is taken from the item, not the notification, because the
        // parent thread is the one reporting it.
        if (threadId is null || kind is null || threadId == reportingThreadId)
        {
            return; // a thread cannot report its own activity
        }

        if (!_records.TryGetValue(threadId, out var record))
        {
            // Activity for a child not spawned through a collab call still creates a record,
            // titled by its agent path.
            record = AddRecord(threadId, title: ReadString(item, "agentPath"), parent: ResolveParent(reportingThreadId), toolUseId: null);
        }

        switch (kind)
        {
            case "started":
                ApplyStatus(record, "running", summary: null);
                break;
            case "interacted":
                // Interaction only promotes a starting child; it never reopens a finished one.
                if (record.Status == "starting") ApplyStatus(record, "running", summary: null);
                break;
            case "interrupted":
                ApplyStatus(record, "stopped", summary: null);
                break;
            case "completed":
                ApplyStatus(record, "completed", summary: null);
                break;
            default:
                break;
        }
    }

    private void ObserveTurnCompleted(JsonElement parameters, string? threadId)
    {
        if (threadId is null
            || !_records.TryGetValue(threadId, out var record)
            || !TryGetObject(parameters, "turn", out var turn))
        {
            return;
        }

        string? summaryStatus = ToKey(ReadString(turn, "status")) switch
        {
            "completed" => "completed",
            "failed" => "failed",
            "interrupted" => "stopped",
            _ => null
        };

        if (summaryStatus is not null)
        {
            // Only a completed turn supplies a summary; failed and stopped turns leave it empty.
            ApplyStatus(record, summaryStatus, summaryStatus == "completed" ? LastAgentMessage(turn) : null);
        }
    }

    private void ObserveTokenUsage(JsonElement parameters, string? threadId)
    {
        if (threadId is null
            || !_records.TryGetValue(threadId, out var record)
            || !TryGetObject(parameters, "tokenUsage", out var tokenUsage)
            || !TryGetObject(tokenUsage, "last", out var last)
            || !TryReadNumber(last, "totalTokens", out var tokens))
        {
            return;
        }

        // Each update's "last" total is added on, so the count is the sum of the per-update
        // figures reported for this thread.
        record.TotalTokens = (record.TotalTokens ?? 0L) + tokens;
    }

    private WorkRecord? ResolveParent(string? threadId)
    {
        return threadId is not null && _records.TryGetValue(threadId, out var record) ? record : null;
    }

    private WorkRecord AddRecord(
        string threadId,
        string? title,
        WorkRecord? parent,
        string? toolUseId)
    {
        // The start time is when the tracker first saw the thread, not a provider timestamp.
        var record = new WorkRecord(threadId, _timeProvider.GetUtcNow())
        {
            // A child with no visible task still gets a record with an empty title.
            Title = Truncate(title, MaxTitleLength) ?? string.Empty,
            ParentThreadId = parent is null ? null : parent.ParentThreadId ?? parent.ThreadId,
            ToolUseId = toolUseId
        };

        _records[threadId] = record;
        _order.Add(record);
        return record;
    }

    /// <summary>
    /// Updates a record's status, stamping the end time when it moves to a final status.
    /// </summary>
    private void ApplyStatus(WorkRecord record, string status, string? summary)
    {
        // A repeated status changes nothing except filling a missing summary. This is how a
        // summary that arrives after the final status is kept.
        if (record.Status == status)
        {
            // Keep a summary that arrived after the status itself.
            if (IsFinished(status) && record.Summary is null && summary is not null)
            {
                record.Summary = Truncate(summary, MaxSummaryLength);
            }

            return;
        }

        if (IsActive(status))
        {
            // Clearing EndedAt means the next final status stamps a new end time, so the reported
            // duration then runs from the first sighting to that later end.
            if (IsFinished(record.Status))
            {
                // A finished thread that becomes active again goes back to running with its end
                // time and summary cleared.
                record.EndedAt = null;
                record.Summary = null;
            }

            record.Status = status;
            return;
        }

        // A stopped record can still become completed or failed, but completed and failed are
        // final against other final statuses. The IsActive branch above runs first, so an active
        // status still reopens them.
        if (record.Status is "completed" or "failed")
        {
            return; // a completed or failed record is never overwritten
        }

        record.Status = status;
        record.EndedAt = _timeProvider.GetUtcNow();
        record.Summary = Truncate(summary, MaxSummaryLength);
    }

    private List<AgentWorkItem> BuildItems()
    {
        var items = new List<AgentWorkItem>(_order.Count);

        foreach (var record in _order)
        {
            var usage = BuildUsage(record);
            items.Add(new AgentWorkItem(
                PrefixId(record.ThreadId),
                "subagent",
                record.ParentThreadId is null ? null : PrefixId(record.ParentThreadId),
                record.Status,
                record.Title,
                null,
                record.StartedAt,
                record.EndedAt,
                null,
                record.Summary,
                usage,
                record.ToolUseId,
                false));
        }

        return items;
    }

    private AgentWorkUsage? BuildUsage(WorkRecord record)
    {
        // Usage stays null until a token or tool-use figure has been seen, rather than showing
        // zeros.
        if (record.TotalTokens is null && record.ToolUses is null)
        {
            return null;
        }

        // Duration is reported only once the record has an end time; running records report null.
        var durationMs = record.EndedAt is { } ended
            ? (long)(ended - record.StartedAt).TotalMilliseconds
            : (long?)null;

        return new AgentWorkUsage(record.TotalTokens, record.ToolUses, durationMs);
    }

    private static string PrefixId(string threadId) => ProviderKey + ":" + threadId;

    /// <summary>
    /// A null or unknown provider status maps to stopped.
    /// </summary>
    private static string MapCollabState(string? providerStatus) => ToKey(providerStatus) switch
    {
        "pendinginit" => "starting",
        "running" => "running",
        "completed" => "completed",
        "errored" or "failed" => "failed",
        _ => "stopped"
    };

    private static bool IsActive(string status) => status is "starting" or "running";

    private static bool IsFinished(string status) =>
        status is "completed" or "failed" or "stopped";

    private static string? LastAgentMessage(JsonElement turn)
    {
        string? message = null;
        if (TryGetArray(turn, "items", out var items))
        {
            foreach (var item in items.EnumerateArray())
            {
                if (ReadString(item, "type") == AgentMessageItemType)
                {
                    // The last agent message with text wins, and a later message without text does
                    // not erase an earlier one.
                    message = ReadString(item, "text") ?? message;
                }
            }
        }

        return message;
    }

    /// <summary>
    /// Collapses a provider enum spelling onto a lowercase tag so that camelCase (<c>spawnAgent</c>,
    /// <c>pendingInit</c>), snake_case (<c>collab_tool_call</c>, <c>pending_init</c>) and PascalCase
    /// (<c>SpawnAgent</c>, <c>PendingInit</c>, <c>CollabToolCall</c>) all compare equal.
    /// </summary>
    private static string? ToKey(string? value)
    {
        // Every non-letter is dropped, digits included. For example, "pending_init" and
        // "PendingInit" both become "pendinginit".
        return value is not null
            ? new string(value.Where(char.IsLetter).ToArray()).ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// The result is never longer than maxLength. For example, a 4500-character summary becomes its
    /// first 3999 characters plus the ellipsis, which is 4000 in total.
    /// </summary>
    private static string? Truncate(string? value, int maxLength) =>
        value is null || value.Length <= maxLength ? value : value[..(maxLength - 1)] + "…";

    private static string? ReadString(JsonElement element, string name, string? alternateName = null)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var found = FindProperty(element, name, alternateName);
        // A property that exists but is not a string reads as null.
        return found is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
    }

    private static IEnumerable<string> ReadStrings(JsonElement element, string name, string alternateName)
    {
        if (!TryGetArray(element, name, alternateName, out var array))
        {
            yield break;
        }

        foreach (var entry in array.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String
                && entry.GetString() is { Length: > 0 } value)
            {
                yield return value;
            }
        }
    }

    private static bool TryReadNumber(JsonElement element, string name, out long value)
    {
        var found = FindProperty(element, name, alternateName: null);
        // Numbers that are fractional or outside the long range are treated as absent.
        if (found is { ValueKind: JsonValueKind.Number } number
            && number.TryGetInt64(out value))
        {
            return true;
        }

        value = 0L;
        return false;
    }

    private static bool TryGetObject(JsonElement element, string name, out JsonElement value) =>
        TryGetObject(element, name, alternateName: null, out value);

    private static bool TryGetObject(JsonElement element, string name, string? alternateName, out JsonElement value)
    {
        var found = FindProperty(element, name, alternateName);
        if (found is { ValueKind: JsonValueKind.Object } obj)
        {
            value = obj;
            return true;
        }

        value = default;
        return false;
    }

    private static bool TryGetArray(JsonElement element, string name, out JsonElement value) =>
        TryGetArray(element, name, alternateName: null, out value);

    private static bool TryGetArray(JsonElement element, string name, string? alternateName, out JsonElement value)
    {
        var found = FindProperty(element, name, alternateName);
        if (found is { ValueKind: JsonValueKind.Array } array)
        {
            value = array;
            return true;
        }

        value = default;
        return false;
    }

    // Codex may serialise in camelCase or snake_case depending on where the payload came from, so
    // these payloads cannot assume one spelling.
    private static JsonElement? FindProperty(JsonElement element, string name, string? alternateName)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // When both spellings are present, the primary name wins.
        if (element.TryGetProperty(name, out var camel))
        {
            return camel;
        }

        return alternateName is not null && element.TryGetProperty(alternateName, out var snake) ? snake : null;
    }

    private static readonly HashSet<string> ToolLikeItemTypes =
    [
        "commandExecution",
        "fileChange",
        "mcpToolCall",
        "webSearch",
        "dynamicToolCall"
    ];

    /// <summary>
    /// Mutable scratch state for an item. Never leaves the tracker; snapshots copy what they need.
    /// </summary>
    private sealed class WorkRecord
    {
        public WorkRecord(string threadId, DateTimeOffset startedAt)
        {
            ThreadId = threadId;
            StartedAt = startedAt;
            Title = string.Empty;
            Status = "starting";
        }

        public string ThreadId { get; }
        public DateTimeOffset StartedAt { get; }
        public string Title { get; set; }
        public string? ParentThreadId { get; init; }
        public string? ToolUseId { get; init; }
        public string Status { get; set; }
        public DateTimeOffset? EndedAt { get; set; }
        public string? Summary { get; set; }
        public long? TotalTokens { get; set; }
        public int? ToolUses { get; set; }
    }
}
