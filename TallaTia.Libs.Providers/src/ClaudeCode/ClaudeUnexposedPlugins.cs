namespace TallaTia.Libs.Providers.ClaudeCode;

/// <summary>
/// Plugin-load divergence observed in a session's initialize response: registered plugins whose skill directory
/// claude did not expose, and plugins passed explicitly that the registered set did not cover.
/// </summary>
internal sealed record ClaudeUnexposedPlugins(
    IReadOnlyList<ClaudeInitPlugin> RegisteredWithoutSkills,
    IReadOnlyList<string> PassedWithoutRegistration);
