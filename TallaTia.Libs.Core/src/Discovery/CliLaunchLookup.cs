namespace TallaTia.Libs.Core.Discovery;

using System;
using System.Collections.Generic;

/// <summary>
/// 解析一次启动走显式路径还是自动发现。
/// 显式路径显示 provider 被选择的结果；当它不可用时应当降级回自动发现，
/// 而不是直接给用户一个 "not found" 错误。
/// </summary>
internal static class CliLaunchLookup
{
    /// <summary>
    /// 当 <paramref name="explicitPath"/> 指向可执行文件时使用；否则回退到
    /// provider 的自动发现，并返回自动发现的结果。
    /// </summary>
    public static CliExecutableLookupResult Resolve(
        CliExecutableResolver resolver,
        string providerName,
        IEnumerable<string> candidates,
        string? explicitPath,
        IReadOnlyDictionary<string, string>? environmentVariables)
    {
        ArgumentNullException.ThrowIfNull(resolver);

        // No explicit path means plain discovery; a blank string is treated the same as null.
        if (string.IsNullOrWhiteSpace(explicitPath))
        {
            return resolver.ResolveProviderExecutable(providerName, candidates, environmentVariables);
        }

        var pinned = resolver.ResolveExecutablePath(explicitPath, environmentVariables);
        if (pinned is not null)
        {
            // A working explicit path reports itself as the only accepted path, so the cache
            // stores exactly that one.
            return new CliExecutableLookupResult(pinned, null, Array.Empty<string>())
            {
                AcceptedPaths = [pinned],
            };
        }

        // 显式路径无效。在报告这个问题之前，先看自动发现是否能找到可用的可执行文件；
        // 平稳降级优先于错误。
        // When discovery also fails, its not-found result is what the caller sees, not a complaint
        // about the explicit path.
        return resolver.ResolveProviderExecutable(providerName, candidates, environmentVariables);
    }
}
