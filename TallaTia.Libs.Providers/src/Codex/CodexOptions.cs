/*
 * Enums reporting whether a steer message was sent and whether Codex consumed it.
 */
namespace TallaTia.Libs.Providers.Codex;

public enum CodexSteerResult
{
    Sent,
    NotSteerable,
}

public enum CodexSteerOutcome
{
    Consumed,
    NotConsumed,
}
