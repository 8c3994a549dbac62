namespace TallaTia.Libs.Providers.Omp;

/// <summary>
/// Sent means the steer was delivered; NotSteerable means no turn could take it.
/// </summary>
public enum OmpSteerResult
{
    Sent,
    NotSteerable,
}

public enum OmpSteerOutcome
{
    Consumed,
    NotConsumed,
}
