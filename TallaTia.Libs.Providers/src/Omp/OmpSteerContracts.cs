namespace TallaTia.Libs.Providers.Omp;

/// <summary>
/// omp's reply to one steer request: the request id it answers and whether it took the steer.
/// </summary>
internal sealed record OmpSteerReply(string RequestId, bool Success);

/// <summary>
/// Idle until the run opens the window, then Accepting, then Closed for good.
/// </summary>
internal enum OmpSteerWindow
{
    Idle,
    Accepting,
    Closed,
}

/// <summary>
/// Registered means neither the reply nor the echoed steering text has arrived yet.
/// </summary>
internal enum OmpSteerState
{
    Registered,
    Accepted,
    Injected,
}
