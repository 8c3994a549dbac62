namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>One steering request's resolution: the request id and how it resolved.</summary>
internal sealed record ClaudeSteerResolution(string SteerId, ClaudeSteerOutcome Outcome);
