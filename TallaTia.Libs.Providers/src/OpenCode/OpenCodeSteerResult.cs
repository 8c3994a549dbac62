namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// Sent means the steer was delivered; NotSteerable means no turn could take it.
/// </summary>
public enum OpenCodeSteerResult
{
    Sent,
    NotSteerable,
}

public enum OpenCodeSteerOutcome
{
    Consumed,
    NotConsumed,
}
