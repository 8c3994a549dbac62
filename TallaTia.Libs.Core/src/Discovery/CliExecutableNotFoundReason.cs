namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Why no executable was found: nothing at all, or only command scripts that the Windows policy
/// refused.
/// </summary>
public enum CliExecutableNotFoundReason
{
    NotFound,
    OnlyCommandScriptsFound,
}
