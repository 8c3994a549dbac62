namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// How discovery on Windows treats command scripts (any file that is not an .exe).
/// </summary>
public enum CliWindowsExecutablePolicy
{
    /// <summary>Scripts and native executables are taken as found.</summary>
    None,

    /// <summary>Scripts are dropped and reported; packaged native binaries are added at the end.</summary>
    RequireNative,

    /// <summary>Scripts are kept, and packaged native binaries go just ahead of the first one.</summary>
    PreferNative,
}
