/*
 * Expands install-directory templates into concrete paths for one platform.
 * GetWellKnownDirectories returns an empty list when the platform flag is not set. Otherwise it
 * passes the templates to the expander, which copies the environment into a dictionary and expands
 * each template in order. A template is dropped if it is blank, if it starts with ~ and no home
 * variable is set, or if it keeps an unresolved %NAME% token. Each surviving path gets its
 * separators normalised to the platform.
 */
using System;
using System.Collections.Generic;

namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// 描述 provider 的 well-known 安装位置契约。
/// 契约只声明模式，实际发现在运行时由 <see cref="CliInstallStrategyRegistry"/> 执行，
/// 这样契约本身不会固化当前机器上的任何安装状态。
/// </summary>
public sealed record CliInstallStrategy(
    CliInstallKind Kind,
    CliPlatform Platforms,
    IReadOnlyList<string> WellKnownDirectories,
    bool SupportsVersionPin)
{
    /// <summary>
    /// 判断通用契约在给定平台上是否生效。
    /// Windows 专属的 well-known 目录会被 provider 排除在其他平台上。
    /// </summary>
    public bool AppliesTo(CliPlatform platform) =>
        (Platforms & platform) != 0;

    /// <summary>
    /// 把 well-known 模式展开成真实目录。
    /// 发现器依赖这里返回的结果做优先级排序和 PATH 去噪，
    /// 所以表达式和嵌套 token 都在这一处收敛。
    /// </summary>
    public IReadOnlyList<string> GetWellKnownDirectories(
        CliPlatform platform,
        IReadOnlyDictionary<string, string?> environment)
    {
        // A null environment throws even when the platform does not apply, because this check runs
        // before AppliesTo.
        ArgumentNullException.ThrowIfNull(environment);
        // isWindows is true only when the platform equals Windows exactly, so a combined flag
        // value expands with Unix rules.
        return !AppliesTo(platform)
            ? System.Array.Empty<string>()
            : CliInstallDirectoryExpander.Expand(WellKnownDirectories, platform == CliPlatform.Windows, environment);
    }
}

internal static class CliInstallDirectoryExpander
{
    /// <summary>
    /// The name is one or more non-% characters, so "%LOCALAPPDATA%\x" captures LOCALAPPDATA, while
    /// a lone % or "%%" stays literal.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VariableTokenRegex = new(
        "%(?<name>[^%]+)%",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    internal static IReadOnlyList<string> Expand(
        IEnumerable<string> templates,
        bool isWindows,
        IReadOnlyDictionary<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(environment);

        // On Windows, "%localappdata%" finds the key LOCALAPPDATA, and keys differing only by case
        // collapse into one slot, where the last value copied wins.
        var comparer = isWindows ? System.StringComparer.OrdinalIgnoreCase : System.StringComparer.Ordinal;
        var variables = new Dictionary<string, string?>(comparer);
        foreach (var variable in environment)
        {
            variables[variable.Key] = variable.Value;
        }

        // Output keeps template order, and rejected templates are silently skipped.
        var expanded = new List<string>();
        foreach (var template in templates)
        {
            if (TryExpand(template, isWindows, variables, out var directory))
            {
                expanded.Add(directory);
            }
        }

        return expanded;
    }

    private static bool TryExpand(
        string template,
        bool isWindows,
        IReadOnlyDictionary<string, string?> variables,
        out string directory)
    {
        directory = string.Empty;
        if (string.IsNullOrWhiteSpace(template))
        {
            return false;
        }

        var expanded = template;
        // Only "~", "~/…" or "~\…" expand, so "~user/x" is left unchanged.
        if (expanded.StartsWith('~') && (expanded.Length == 1 || expanded[1] == '/' || expanded[1] == '\\'))
        {
            var home = GetVariable(variables, isWindows ? "USERPROFILE" : "HOME");
            // A missing home variable rejects the template instead of yielding a relative path.
            if (string.IsNullOrWhiteSpace(home))
            {
                return false;
            }

            // For example, "~/.local/bin" with HOME "/home/a" becomes "/home/a/.local/bin".
            expanded = string.Concat(home, expanded.AsSpan(1));
        }

        var hasUnresolvedToken = false;
        // A single pass replaces each token, so a substituted value containing %X% is not expanded
        // again. Unresolved tokens are kept in place and set the flag.
        expanded = VariableTokenRegex.Replace(expanded, match =>
        {
            var value = GetVariable(variables, match.Groups["name"].Value);
            if (string.IsNullOrWhiteSpace(value))
            {
                hasUnresolvedToken = true;
                return match.Value;
            }

            return value;
        });
        // One missing or blank variable rejects the whole template.
        if (hasUnresolvedToken || string.IsNullOrWhiteSpace(expanded))
        {
            return false;
        }

        // For example, "C:/tools/bin" on Windows becomes "C:\tools\bin".
        directory = isWindows
            ? expanded.Replace('/', '\\')
            : expanded.Replace('\\', '/');
        return true;
    }

    private static string? GetVariable(IReadOnlyDictionary<string, string?> variables, string name) =>
        variables.TryGetValue(name, out var value) ? value : null;
}
