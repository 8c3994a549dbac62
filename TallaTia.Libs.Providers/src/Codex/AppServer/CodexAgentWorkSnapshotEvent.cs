using CyneVio.CodexSharpSDK.Models;
using SharedAgentWork = TallaTia.Libs.Core.AgentWork;

namespace TallaTia.Libs.Providers.Codex.AppServer;

/// <summary>
/// Agent work snapshot event payload.
/// </summary>
public sealed record CodexAgentWorkSnapshotEvent(SharedAgentWork.AgentWorkSnapshot Snapshot)
    : ThreadEvent(EventType)
{
    /// <summary>
    /// Event type marker.
    /// </summary>
    public const string EventType = "agent_work_snapshot";
}
