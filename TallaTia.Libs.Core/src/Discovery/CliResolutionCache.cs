/*
 * Caches successful executable lookups in memory for a short time, keyed by every search input.
 * Only found results are stored, each expiring 60 seconds after the injected clock's current time.
 * Failures are never stored, so a later call rescans. Reads remove an expired entry when they see
 * it, and a write scans for all expired entries once the count exceeds 512.
 */
namespace TallaTia.Libs.Core.Discovery;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// Record equality covers every field, so a change to any input, such as PATH or the working
/// directory, selects a different slot.
/// </summary>
internal readonly record struct CliResolutionKey(
    string Operation,
    string Subject,
    string Names,
    string Directories,
    string Path,
    string PathExt,
    string AgentCliPath,
    string WorkingDirectory,
    string ProcessDirectory,
    bool IsWindows);

internal sealed record CliResolutionEntry(
    IReadOnlyList<string> Paths,
    CliExecutableLookupResult? Lookup,
    DateTimeOffset ExpiresAt);

/// <summary>
/// 位于 <see cref="CliExecutableResolver"/> 命中的那一层文件系统之上的短生命周期记忆。
/// 条目在插槽里持有绝对的过期时间；
/// 当条目数超过 <see cref="PruneThreshold"/> 时，<see cref="Store"/> 顺带剪掉过期项，
/// 缓存就不会长期保留已经死掉的 shim 路径。
/// </summary>
internal sealed class CliResolutionCache
{
    internal const int PruneThreshold = 512;

    // 在特定扫描范围内，一个确认存在的文件短时间复用是安全的。
    internal static readonly TimeSpan FoundResultLifetime = TimeSpan.FromSeconds(60);

    public static CliResolutionCache Shared { get; } = new(TimeProvider.System);

    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<CliResolutionKey, CliResolutionEntry> _entries = new();

    public CliResolutionCache(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public int Count => _entries.Count;

    public bool TryGet(CliResolutionKey key, out CliResolutionEntry entry)
    {
        if (_entries.TryGetValue(key, out var candidate))
        {
            // Expiry is exclusive, so an entry read at exactly ExpiresAt is already expired,
            // matching the >= in DropExpired.
            if (_timeProvider.GetUtcNow() < candidate.ExpiresAt)
            {
                entry = candidate;
                return true;
            }

            // 过期槽只有在本次读取看到的就是它时才会被移除；
            // 新插入的条目并发赢得槽时，就不会被这次不相关的读取清掉。
            _entries.TryRemove(new KeyValuePair<CliResolutionKey, CliResolutionEntry>(key, candidate));
        }

        // On a miss the entry is null, so callers must check the return value.
        entry = null!;
        return false;
    }

    /// <summary>
    /// 调用方需要重新验证这个键时，使用它来显式淘汰一条路径结果。
    /// </summary>
    public void Forget(CliResolutionKey key)
    {
        _entries.TryRemove(key, out _);
    }

    /// <summary>把一条成功的路径枚举写入给定键下面。保存较短的安全生命周期，让缺失 CLI 的调用能及时重试。</summary>
    public void StorePaths(CliResolutionKey key, IReadOnlyList<string> paths)
    {
        // An empty enumeration is not cached, so the next call searches again.
        if (paths.Count == 0)
        {
            return;
        }

        Store(key, new CliResolutionEntry(paths, Lookup: null, _timeProvider.GetUtcNow() + FoundResultLifetime));
    }

    /// <summary>把一条成功的单路径查找写入给定键下面。保存较短的安全生命周期，让缺失 CLI 的调用能及时重试。</summary>
    public void StoreLookup(CliResolutionKey key, CliExecutableLookupResult lookup)
    {
        if (!lookup.IsFound)
        {
            return;
        }

        // Without AcceptedPaths, the cached path list is a one-element list holding ResolvedPath.
        var paths = lookup.AcceptedPaths.Count > 0 ? lookup.AcceptedPaths : [lookup.ResolvedPath!];
        Store(key, new CliResolutionEntry(paths, lookup, _timeProvider.GetUtcNow() + FoundResultLifetime));
    }

    public void Clear() => _entries.Clear();

    private void Store(CliResolutionKey key, CliResolutionEntry entry)
    {
        _entries[key] = entry;
        // Pruning removes only expired entries; if all of them are still live, the count stays
        // above the threshold and each later Store scans again.
        if (_entries.Count > PruneThreshold)
        {
            DropExpired();
        }
    }

    private void DropExpired()
    {
        var now = _timeProvider.GetUtcNow();
        foreach (var slot in _entries)
        {
            if (now >= slot.Value.ExpiresAt)
            {
                // Removal by key and value deletes the slot only if it still holds this entry, so
                // a concurrently refreshed entry survives.
                _entries.TryRemove(slot);
            }
        }
    }
}
