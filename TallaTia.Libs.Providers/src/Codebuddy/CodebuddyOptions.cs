/*
 * Enums reporting whether a steer message was sent and whether Codebuddy consumed it.
 */
namespace TallaTia.Libs.Providers.Codebuddy;

public enum CodebuddySteerResult
{
    Sent,
    NotSteerable,
}

public enum CodebuddySteerOutcome
{
    Consumed,
    NotConsumed,
}
