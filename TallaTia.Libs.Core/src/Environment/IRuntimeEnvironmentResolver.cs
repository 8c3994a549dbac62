namespace TallaTia.Libs.Core.Environment;

/// <summary>
/// Supplies the environment that child CLIs would run with; a host hands one in when that differs
/// from the library process's own. A null value marks a variable as unset.
/// </summary>
public interface IRuntimeEnvironmentResolver
{
    Task<IReadOnlyDictionary<string, string?>> ResolveAsync(CancellationToken cancellationToken);
}
