/*
 * Enums reporting whether a steer message was sent and whether Claude consumed it.
 */
using System.Text.Json;

namespace TallaTia.Libs.Providers.ClaudeCode;

public enum ClaudeSteerResult
{
    Sent,
    NotSteerable,
}

public enum ClaudeSteerOutcome
{
    Consumed,
    NotConsumed,
}
