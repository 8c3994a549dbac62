/*
 * Pairs a Copilot fusion preflight status with a message.
 */
namespace TallaTia.Libs.Providers.Copilot;

public sealed record CopilotFusionPreflightResult(
    CopilotFusionPreflightStatus Status,
    string Message);
