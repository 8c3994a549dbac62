using System.Text.Json;
using TallaTia.Libs.Core.AgentWork;
using TallaTia.Libs.Core.Transport;
using TallaTia.Libs.Providers.Codex.AppServer;

namespace TallaTia.Libs.Tests;

/// <summary>
/// Covers the snapshot wire format and the Codex tracker that builds snapshots from thread events.
/// </summary>
public sealed class AgentWorkTests
{
    [Fact]
    public void SnapshotRoundTripsThroughCliMessage()
    {
        // A fixed timestamp keeps the value comparison of items deterministic.
        var started = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        var snapshot = new AgentWorkSnapshot(7,
        [
            new AgentWorkItem("main", "main", null, AgentWorkStatuses.Running, "Turn", null, started, null, null, null,
                new AgentWorkUsage(1200, 3, 4500), null, true),
            new AgentWorkItem("tool-1", "tool", "main", AgentWorkStatuses.Completed, "grep", "src", started,
                started.AddSeconds(2), null, "3 hits", null, "tu_1", false),
        ]);

        var message = snapshot.ToCliMessage();

        Assert.Equal(AgentWorkSnapshot.MessageType, message.Type);
        Assert.True(AgentWorkSnapshot.TryFromCliMessage(message, out var read));
        Assert.Equal(7, read!.Sequence);
        // Items compare by value, so every field, null ones and the final flag included, must
        // survive the round trip.
        Assert.Equal(snapshot.Items, read.Items);
    }

    [Fact]
    public void OtherTypesAndMalformedContentAreRejected()
    {
        // Content that is otherwise valid is refused under another type. Array content and a
        // non-numeric sequence are refused as well, and the out value is null on failure.
        var content = new AgentWorkSnapshot(1, []).ToCliMessage().Content;
        Assert.False(AgentWorkSnapshot.TryFromCliMessage(new CliMessage("assistant", content), out _));
        Assert.False(AgentWorkSnapshot.TryFromCliMessage(
            new CliMessage(AgentWorkSnapshot.MessageType, JsonSerializer.SerializeToElement(new[] { 1 })), out _));
        Assert.False(AgentWorkSnapshot.TryFromCliMessage(
            new CliMessage(AgentWorkSnapshot.MessageType, JsonSerializer.SerializeToElement(new { sequence = "x" })),
            out var snapshot));
        Assert.Null(snapshot);
    }

    [Fact]
    public void CodexTrackerFollowsSpawnedChildThreadsInSnapshots()
    {
        var tracker = new CodexAgentWorkTracker();
        // One spawnAgent call gives one item per receiver thread. Each item has a "codex:" id
        // prefix and takes the prompt as its title and the call id as its tool use id. pendingInit
        // maps to "starting".
        tracker.Observe("item/started", Json.Parse("""
            {"threadId":"parent","item":{"type":"collabAgentToolCall","tool":"spawnAgent","id":"call-1","prompt":"review",
             "receiverThreadIds":["c1","c2"],"agentsStates":{"c1":{"status":"pendingInit"},"c2":{"status":"running"}}}}
            """));

        var first = tracker.TakeSnapshot();
        // A second take with no new events returns null, so snapshots appear only after a change.
        Assert.Null(tracker.TakeSnapshot());
        tracker.Observe("turn/started", Json.Parse("""{"threadId":"c1"}"""));
        tracker.Observe("item/completed", Json.Parse("""{"threadId":"c1","item":{"type":"commandExecution"}}"""));
        // The two usage updates are summed, 150 + 50 = 200, and the completed commandExecution
        // counts as one tool use.
        tracker.Observe("thread/tokenUsage/updated", Json.Parse("""{"threadId":"c1","tokenUsage":{"last":{"totalTokens":150}}}"""));
        tracker.Observe("thread/tokenUsage/updated", Json.Parse("""{"threadId":"c1","tokenUsage":{"last":{"totalTokens":50}}}"""));
        tracker.Observe("thread/status/changed", Json.Parse("""{"threadId":"c1","status":{"type":"systemError"}}"""));
        tracker.Observe("turn/completed", Json.Parse("""
            {"threadId":"c2","turn":{"status":"completed","items":[{"type":"agentMessage","text":"done"},{"type":"agentMessage"}]}}
            """));
        // c2 had already completed, so this later systemError leaves it "completed", while the
        // same event failed c1.
        tracker.Observe("thread/status/changed", Json.Parse("""{"threadId":"c2","status":{"type":"systemError"}}"""));
        var second = tracker.TakeSnapshot();

        Assert.Equal(1, first!.Sequence);
        Assert.Equal(
            [("codex:c1", null, "starting", "review", "call-1"), ("codex:c2", null, "running", "review", "call-1")],
            first.Items.Select(item => (item.Id, item.ParentId, item.Status, item.Title, item.ToolUseId)));
        // The sequence advances per snapshot taken, not per event observed.
        Assert.Equal(2, second!.Sequence);
        // The second agentMessage has no text and does not clear the summary "done".
        Assert.Equal([("failed", null), ("completed", "done")], second.Items.Select(item => (item.Status, item.Summary)));
        Assert.Equal((200L, 1), (second.Items[0].Usage!.TotalTokens, second.Items[0].Usage!.ToolUses));
        Assert.Null(second.Items[1].Usage);
        Assert.All(second.Items, item => Assert.NotNull(item.EndedAt));
    }

    [Fact]
    public void CodexExecLineWithACollabCallGivesASnapshot()
    {
        var tracker = new CodexAgentWorkTracker();

        // Exec lines use dotted types and snake_case names. A line without a collab call gives no
        // snapshot.
        Assert.Null(tracker.ObserveExecLine("""{"type":"item.completed","item":{"type":"agent_message","text":"hi"}}"""));
        var snapshot = tracker.ObserveExecLine("""
            {"type":"item.started","item":{"type":"collab_tool_call","tool":"spawn_agent","receiver_thread_ids":["c9"],"prompt":"fix"}}
            """);

        var item = Assert.Single(snapshot!.Items);
        Assert.Equal((1L, "codex:c9", "starting", "fix"), (snapshot.Sequence, item.Id, item.Status, item.Title));
    }
}
