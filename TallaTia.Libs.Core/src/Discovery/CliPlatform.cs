namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// The platforms a CLI runs on; install strategies combine them as flags.
/// </summary>
[Flags]
public enum CliPlatform
{
    Windows = 1,
    MacOS = 2,
    Linux = 4,
}
