namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// Sent means the steer was delivered; NotSteerable means no turn could take it.
/// </summary>
public enum PiSteerResult
{
    Sent,
    NotSteerable,
}

public enum PiSteerOutcome
{
    Consumed,
    NotConsumed,
}
