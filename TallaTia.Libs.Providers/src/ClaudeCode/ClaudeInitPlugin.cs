namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>
/// One plugin reported in the session's initialize response: its name, source and path.
/// </summary>
internal sealed record ClaudeInitPlugin(string? Name, string? Source, string Path);
