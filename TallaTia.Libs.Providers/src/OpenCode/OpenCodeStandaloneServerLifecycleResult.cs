namespace TallaTia.Libs.Providers.OpenCode;

/// <summary>
/// The outcome of a standalone server lifecycle step; a failure carries its error message.
/// </summary>
public sealed record OpenCodeStandaloneServerLifecycleResult(string? ErrorMessage);
