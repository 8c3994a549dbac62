/*
 * Enums naming where Copilot credentials come from, plus the send and consume outcomes of a steer.
 */
namespace TallaTia.Libs.Providers.Copilot;

public enum CopilotAuthSource
{
    LoggedInUser,
    GitHubToken,
}

public enum CopilotSteerResult
{
    Sent,
    NotSteerable,
}

public enum CopilotSteerOutcome
{
    Consumed,
    NotConsumed,
}
