namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// How a discovered executable was installed, as far as its path tells.
/// </summary>
public enum CliInstallKind
{
    Unknown,
    Npm,
}
