using System.Text.Json;
using System.Text.Json.Serialization;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Core.AgentWork;

/// <summary>Stable lifecycle status values for AgentWork records.</summary>
public static class AgentWorkStatuses
{
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Stopped = "stopped";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Running" or null counts as inactive.
    /// </summary>
    public static bool IsActive(string status)
        => string.Equals(status, Starting, StringComparison.Ordinal)
            || string.Equals(status, Running, StringComparison.Ordinal);
}

/// <summary>Token and timing metadata associated with an AgentWork item.</summary>
public sealed record AgentWorkUsage(
    long? TotalTokens = null,
    int? ToolUses = null,
    long? DurationMs = null);

/// <summary>
/// Represents one main execution, tool call, or background agent in the shared
/// CLI AgentWork contract.
/// </summary>
public sealed record AgentWorkItem(
    string Id,
    string Kind,
    string? ParentId,
    string Status,
    string? Title,
    string? Detail,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    DateTimeOffset? DeadlineAt,
    string? Summary,
    AgentWorkUsage? Usage,
    string? ToolUseId,
    bool BlocksCompletion);

/// <summary>
/// A complete probe-to-client snapshot of current AgentWork items. Sequence is
/// a positive event ordinal independent of persistence and transport ids.
/// </summary>
public sealed record AgentWorkSnapshot(
    long Sequence,
    IReadOnlyList<AgentWorkItem> Items)
{
    /// <summary>Stable CLI message type carrying this DTO.</summary>
    public const string MessageType = "agent_work_snapshot";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null members are omitted
    /// when writing, and an absent optional field reads back as null. The shared instance must not
    /// be modified once it has been used.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Wraps this value as a safe runtime diagnostic event.</summary>
    public CliMessage ToCliMessage()
        => new(MessageType, JsonSerializer.SerializeToElement(this, JsonOptions));

    /// <summary>
    /// Attempts to read an AgentWorkSnapshot. Unknown message types and
    /// malformed DTO content return false instead of forwarding raw content.
    /// </summary>
    public static bool TryFromCliMessage(CliMessage message, out AgentWorkSnapshot? snapshot)
    {
        snapshot = null;
        // The type must match exactly and the content must be a JSON object. Arrays, strings and
        // null are rejected before deserializing.
        if (!string.Equals(message.Type, MessageType, StringComparison.Ordinal)
            || message.Content.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        try
        {
            snapshot = JsonSerializer.Deserialize<AgentWorkSnapshot>(message.Content, JsonOptions);
            return snapshot is not null;
        }
        catch (JsonException)
        {
            // Only JsonException is turned into false. Any other exception from deserialization
            // propagates.
            return false;
        }
    }
}
