using System.Text.Json;
using TallaTia.Libs.Core.AgentWork;
using TallaTia.Libs.Core.Transport;

namespace TallaTia.Libs.Tests;

public sealed class AgentWorkTests
{
    [Fact]
    public void SnapshotRoundTripsThroughCliMessage()
    {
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
        Assert.Equal(snapshot.Items, read.Items);
    }

    [Fact]
    public void OtherTypesAndMalformedContentAreRejected()
    {
        var content = new AgentWorkSnapshot(1, []).ToCliMessage().Content;
        Assert.False(AgentWorkSnapshot.TryFromCliMessage(new CliMessage("assistant", content), out _));
        Assert.False(AgentWorkSnapshot.TryFromCliMessage(
            new CliMessage(AgentWorkSnapshot.MessageType, JsonSerializer.SerializeToElement(new[] { 1 })), out _));
        Assert.False(AgentWorkSnapshot.TryFromCliMessage(
            new CliMessage(AgentWorkSnapshot.MessageType, JsonSerializer.SerializeToElement(new { sequence = "x" })),
            out var snapshot));
        Assert.Null(snapshot);
    }
}
