/*
 * Discovers skills in the immediate subfolders of one folder and reports each with its metadata,
 * problems and a change fingerprint. Scan checks the folder, resolves its real path through
 * SkillPathResolver, lists candidate subfolders, sorts them by slug and keeps at most the
 * per-folder limit, then ScanSkill validates each one. ScanSkill walks the skill tree with a
 * SkillWalkState that collects files, byte totals and link findings. It parses the skill file
 * through SkillDocumentParser when that file is not an escaping link, and hashes the file list
 * only when no problem was recorded. Every link is resolved to a real path and must stay inside
 * the scanned folder's real path.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TallaTia.Libs.Skills.Discovery;

public sealed class SkillFolderScanner : ISkillFolderScanner
{
    /// <summary>
    /// 1 to 64 characters, starting with a letter or digit.
    /// </summary>
    private static readonly Regex SlugRegex = new(
        SkillFolderLimits.SlugPattern,
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Inaccessible entries surface as exceptions instead of being dropped, only one level is
    /// listed, and no attribute is skipped, so hidden and system entries are seen too.
    /// </summary>
    private static readonly EnumerationOptions StrictEnumeration = new()
    {
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.None
    };

    /// <summary>
    /// Shared by every ScanSkill call on this instance to read the skill file's name, description
    /// and problems.
    /// </summary>
    private readonly SkillDocumentParser _parser = new();

    public SkillFolderScanResult Scan(string folderPath, CancellationToken cancellationToken = default)
    {
        // Cancellation throws OperationCanceledException, which none of the catches below handle.
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        cancellationToken.ThrowIfCancellationRequested();
        // Relative paths are taken against the current working directory; dot segments are left
        // for TryResolveRealPath to handle.
        string root = SkillPathResolver.MakeAbsolute(folderPath);
        SkillFolderScanFailure? folderFailure = CheckFolder(root);
        if (folderFailure is not null)
        {
            return Failed(folderFailure.Value);
        }

        // A root whose real path cannot be resolved, for instance because links nest more than 40
        // deep, is reported as access denied.
        if (!SkillPathResolver.TryResolveRealPath(root, out string rootReal))
        {
            return Failed(SkillFolderScanFailure.AccessDenied);
        }

        List<Candidate> candidates;
        try
        {
            candidates = ListCandidates(root, rootReal, cancellationToken);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // this filter must stay ahead of the broader one or a vanished folder would read as
            // access denied.
            return Failed(SkillFolderScanFailure.NotFound);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failed(SkillFolderScanFailure.AccessDenied);
        }

        // Ordinal sorting makes the order, and so which candidates survive truncation, independent
        // of culture and enumeration order.
        candidates.Sort(static (left, right) => string.CompareOrdinal(left.Slug, right.Slug));
        // Example: 250 candidates give truncated = true and only the first 200 slugs in ordinal
        // order are scanned; exactly 200 is not truncated.
        bool truncated = candidates.Count > SkillFolderLimits.MaxSkillsPerFolder;
        var skills = new List<DiscoveredSkill>(Math.Min(candidates.Count, SkillFolderLimits.MaxSkillsPerFolder));
        foreach (Candidate candidate in candidates.Take(SkillFolderLimits.MaxSkillsPerFolder))
        {
            skills.Add(ScanSkill(candidate, rootReal, cancellationToken));
        }

        // A null failure marks success, even when some or all skills carry problems.
        return new SkillFolderScanResult(skills, truncated, null);
    }

    public Task<SkillFolderScanResult> ScanAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        // The synchronous scan runs on a thread-pool thread; a token cancelled before it starts
        // yields a cancelled task without scanning.
        return Task.Run(() => Scan(folderPath, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Returns null only when the path exists and has the Directory attribute; a regular file
    /// yields NotADirectory.
    /// </summary>
    private static SkillFolderScanFailure? CheckFolder(string root)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(root);
            return (attributes & FileAttributes.Directory) == 0 ? SkillFolderScanFailure.NotADirectory : null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Matched before the broader filter because these types are IOException subclasses.
            return SkillFolderScanFailure.NotFound;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SkillFolderScanFailure.AccessDenied;
        }
    }

    /// <summary>
    /// Collects subfolders that hold a skill file or are links resolving outside the root; the
    /// latter are kept without looking inside so they can be reported as unsafe. Enumeration errors
    /// propagate to Scan.
    /// </summary>
    private static List<Candidate> ListCandidates(
        string root,
        string rootReal,
        CancellationToken cancellationToken)
    {
        var candidates = new List<Candidate>();
        foreach (string entry in Directory.EnumerateFileSystemEntries(root, "*", StrictEnumeration))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string name = Path.GetFileName(entry);
            // Directory.Exists follows links, so a link to a directory is still considered.
            if (name.StartsWith('.') || !Directory.Exists(entry))
            {
                continue;
            }

            bool escapesRoot = false;
            if (SkillPathResolver.IsLink(entry))
            {
                // A link whose real path cannot be resolved is treated like one pointing outside
                // the root.
                escapesRoot = !SkillPathResolver.TryResolveRealPath(entry, out string candidateReal) ||
                    !SkillPathResolver.IsWithin(candidateReal, rootReal);
            }

            // Short-circuiting means HasSkillFile never runs on an escaping link, so nothing
            // outside the root is read here.
            if (escapesRoot || HasSkillFile(entry))
            {
                candidates.Add(new Candidate(name, entry, escapesRoot));
            }
        }

        return candidates;
    }

    /// <summary>
    /// The name comparison demands an exact, case-sensitive match, since the enumeration pattern
    /// may match case-insensitively on some file systems, and File.Exists rules out a directory of
    /// that name. Read errors just mean the folder is not a candidate.
    /// </summary>
    private static bool HasSkillFile(string folder)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(folder, SkillDocumentParser.SkillFileName, StrictEnumeration)
                .Any(path => Path.GetFileName(path) == SkillDocumentParser.SkillFileName && File.Exists(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private DiscoveredSkill ScanSkill(Candidate candidate, string rootReal, CancellationToken cancellationToken)
    {
        var problems = new List<SkillProblem>();
        Match match = SlugRegex.Match(candidate.Slug);
        // The pattern's $ can also match before a final newline, so a name ending in a newline
        // would match one character short; comparing lengths rejects it. An invalid slug is
        // recorded but scanning continues.
        if (!match.Success || match.Length != candidate.Slug.Length)
        {
            problems.Add(new SkillProblem(SkillProblemCodes.InvalidSlug, "Folder name is not a valid skill name"));
        }

        // Non-link folders are resolved too, and the real path found here seeds the visited set
        // below.
        if (candidate.EscapesRoot ||
            !SkillPathResolver.TryResolveRealPath(candidate.Path, out string skillReal) ||
            !SkillPathResolver.IsWithin(skillReal, rootReal))
        {
            problems.Add(new SkillProblem(
                SkillProblemCodes.UnsafeLink,
                "Skill folder is a link that points outside the scanned folder"));
            return new DiscoveredSkill(candidate.Slug, candidate.Path, null, null, null, problems);
        }

        var walk = new SkillWalkState(rootReal);
        try
        {
            // Seeding with the skill's own real path stops a link inside the skill that points
            // back at the skill folder from being walked again.
            var visited = new HashSet<string>(StringComparer.Ordinal) { skillReal };
            WalkDirectory(candidate.Path, string.Empty, walk, visited, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure anywhere in the tree discards this skill's partial results only;
            // other skills are still scanned.
            problems.Add(new SkillProblem(SkillProblemCodes.Unreadable, "Skill files cannot be read"));
            return new DiscoveredSkill(candidate.Slug, candidate.Path, null, null, null, problems);
        }

        // A walk stopped at a limit may not have reached SKILL.md, so its link is checked here too.
        string skillFile = Path.Combine(candidate.Path, SkillDocumentParser.SkillFileName);
        if (walk.Stopped && SkillPathResolver.IsLink(skillFile) &&
            (!SkillPathResolver.TryResolveRealPath(skillFile, out string skillFileReal) ||
             !SkillPathResolver.IsWithin(skillFileReal, rootReal)))
        {
            // Setting both flags reports the link and also keeps the parser from reading a file
            // outside the root.
            walk.UnsafeLinkFound = true;
            walk.SkillFileUnsafe = true;
        }

        if (walk.UnsafeLinkFound)
        {
            problems.Add(new SkillProblem(
                SkillProblemCodes.UnsafeLink,
                "Skill contains a link that points outside the scanned folder"));
        }

        if (walk.TooLarge)
        {
            problems.Add(new SkillProblem(SkillProblemCodes.TooLarge, "Skill has more than 500 files or more than 20 MiB"));
        }

        string? name = null;
        string? description = null;
        // The skill file is parsed whenever it was not flagged as an escaping link, including
        // after a walk stopped at a limit.
        if (!walk.SkillFileUnsafe)
        {
            SkillDocumentMetadata document = _parser.ParseFile(skillFile);
            name = document.Name;
            description = document.Description;
            problems.AddRange(document.Problems);
        }

        // Any problem, including an invalid slug, a stopped walk or a parser problem, suppresses
        // the fingerprint, so a fingerprint always covers a complete file list.
        string? fingerprint = problems.Count == 0 ? ComputeFingerprint(walk.Files) : null;
        return new DiscoveredSkill(candidate.Slug, candidate.Path, name, description, fingerprint, problems);
    }

    /// <summary>
    /// Depth-first walk that records files through walk.AddFile under slash-separated relative
    /// paths, so recorded paths do not depend on the platform's separator.
    /// </summary>
    private static void WalkDirectory(
        string folder,
        string relativePrefix,
        SkillWalkState walk,
        HashSet<string> visited,
        CancellationToken cancellationToken)
    {
        foreach (string entry in Directory.EnumerateFileSystemEntries(folder, "*", StrictEnumeration))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A limit hit anywhere, even in a nested call, ends this loop and every enclosing one
            // at their next entry.
            if (walk.Stopped)
            {
                return;
            }

            string name = Path.GetFileName(entry);
            string relativePath = relativePrefix + name;
            string? resolvedReal = null;
            if (SkillPathResolver.IsLink(entry))
            {
                if (!SkillPathResolver.TryResolveRealPath(entry, out resolvedReal) ||
                    !SkillPathResolver.IsWithin(resolvedReal, walk.RootReal))
                {
                    walk.UnsafeLinkFound = true;
                    // relativePath equals the bare file name only at the skill's top level, so a
                    // nested file of that name does not block parsing.
                    if (relativePath == SkillDocumentParser.SkillFileName)
                    {
                        walk.SkillFileUnsafe = true;
                    }

                    // Escaping links are never followed or counted as files.
                    continue;
                }
            }

            if (Directory.Exists(entry))
            {
                // Plain subdirectories are always walked; a directory reached through a link is
                // walked only the first time its real path is seen, which breaks link cycles.
                if (resolvedReal is null || visited.Add(resolvedReal))
                {
                    WalkDirectory(entry, relativePath + "/", walk, visited, cancellationToken);
                }

                continue;
            }

            // Entries that are neither an existing directory nor an existing file, such as a
            // dangling link whose target path stays inside the root, are ignored.
            if (File.Exists(entry))
            {
                walk.AddFile(relativePath, new FileInfo(entry));
            }
        }
    }

    /// <summary>
    /// Sorts the list in place, then hashes one path|size|ticks line per file, joined by newlines,
    /// with SHA-256 into 64 lowercase hex characters. Example: b.txt (5 bytes, ticks 10) and a.md
    /// (3 bytes, ticks 7) give a.md|3|7, a newline, then b.txt|5|10. Contents are not read; the
    /// value depends only on paths, sizes and write times.
    /// </summary>
    private static string ComputeFingerprint(List<SkillFileEntry> files)
    {
        files.Sort(static (left, right) => string.CompareOrdinal(left.RelativePath, right.RelativePath));
        var builder = new StringBuilder();
        for (int index = 0; index < files.Count; index++)
        {
            SkillFileEntry file = files[index];
            if (index > 0)
            {
                builder.Append('\n');
            }

            builder.Append(file.RelativePath)
                .Append('|')
                .Append(file.Size.ToString(CultureInfo.InvariantCulture))
                .Append('|')
                .Append(file.LastWriteTicks.ToString(CultureInfo.InvariantCulture));
        }

        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// Failures carry no skills and are never marked truncated.
    /// </summary>
    private static SkillFolderScanResult Failed(SkillFolderScanFailure failure)
    {
        return new SkillFolderScanResult([], false, failure);
    }

    /// <summary>
    /// EscapesRoot is set during listing when the folder itself is a link resolving outside the
    /// root.
    /// </summary>
    private sealed record Candidate(string Slug, string Path, bool EscapesRoot);

    /// <summary>
    /// LastWriteTicks is the UTC last write time in ticks, as taken in AddFile.
    /// </summary>
    private sealed record SkillFileEntry(string RelativePath, long Size, long LastWriteTicks);

    /// <summary>
    /// Per-skill accumulator shared by every recursive WalkDirectory call for one skill; ScanSkill
    /// creates a new one for each skill.
    /// </summary>
    private sealed class SkillWalkState
    {
        public SkillWalkState(string rootReal)
        {
            RootReal = rootReal;
            Files = [];
        }

        public string RootReal { get; }

        public List<SkillFileEntry> Files { get; }

        public long TotalBytes { get; private set; }

        public bool Stopped { get; private set; }

        public bool TooLarge { get; private set; }

        public bool UnsafeLinkFound { get; set; }

        public bool SkillFileUnsafe { get; set; }

        public void AddFile(string relativePath, FileInfo file)
        {
            // The count check comes first: 500 files are accepted and the 501st stops the walk
            // without being added.
            if (Files.Count >= SkillFolderLimits.MaxFilesPerSkill)
            {
                Stop(tooLarge: true);
                return;
            }

            long length = file.Length;
            // A total of exactly 20 MiB (20,971,520 bytes) is allowed. Example: with 20,000,000
            // bytes counted, a 1,000,000-byte file makes 21,000,000, which stops the walk and is
            // not added.
            if (TotalBytes + length > SkillFolderLimits.MaxBytesPerSkill)
            {
                Stop(tooLarge: true);
                return;
            }

            TotalBytes += length;
            Files.Add(new SkillFileEntry(relativePath, length, file.LastWriteTimeUtc.Ticks));
        }

        /// <summary>
        /// Once set, Stopped is never cleared; the walk loops check it before each entry.
        /// </summary>
        private void Stop(bool tooLarge)
        {
            TooLarge = tooLarge;
            Stopped = true;
        }
    }
}

internal static class SkillPathResolver
{
    /// <summary>
    /// Bounds how deeply link resolution may nest, which ends cycles such as a link pointing to
    /// itself.
    /// </summary>
    private const int MaxLinkHops = 40;

    /// <summary>
    /// Case-insensitive on Windows and macOS and ordinal elsewhere, for both the equality and the
    /// prefix test.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    public static string MakeAbsolute(string path)
    {
        return Path.IsPathRooted(path) ? path : Path.Combine(Directory.GetCurrentDirectory(), path);
    }

    public static bool TryResolveRealPath(string absolutePath, out string realPath)
    {
        return TryResolve(absolutePath, 0, out realPath);
    }

    public static bool IsWithin(string path, string root)
    {
        if (string.Equals(path, root, PathComparison))
        {
            return true;
        }

        // The trailing separator keeps out a sibling with a shared prefix: with root /data/skills,
        // /data/skills2/x is rejected while /data/skills/x is accepted.
        string prefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, PathComparison);
    }

    public static bool IsLink(string path)
    {
        // A non-null LinkTarget marks a link; whether its target exists is not checked.
        return new FileInfo(path).LinkTarget is not null;
    }

    /// <summary>
    /// Rebuilds the path from its root one component at a time; a link component's target, taken
    /// against the directory reached so far when relative, is resolved recursively and replaces the
    /// path built so far. Components need not exist, and false comes only from exceeding
    /// MaxLinkHops.
    /// </summary>
    private static bool TryResolve(string absolutePath, int hops, out string realPath)
    {
        realPath = string.Empty;
        string root = Path.GetPathRoot(absolutePath) ?? string.Empty;
        string resolved = root;
        string relative = absolutePath[root.Length..];
        string[] components = relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (string component in components)
        {
            if (component == ".")
            {
                continue;
            }

            if (component == "..")
            {
                // Steps out of the already-resolved path, so after a link it leaves the link's
                // target; at the root it stays put. Example: /a/link/.. with link pointing to /x/y
                // gives /x.
                resolved = Path.GetDirectoryName(resolved) ?? resolved;
                continue;
            }

            string candidate = Path.Combine(resolved, component);
            string? target = new FileInfo(candidate).LinkTarget;
            if (target is null)
            {
                resolved = candidate;
                continue;
            }

            // hops counts nesting depth, not the total number of links met along one path.
            if (hops >= MaxLinkHops)
            {
                return false;
            }

            string nextPath = Path.IsPathRooted(target) ? target : Path.Combine(resolved, target);
            if (!TryResolve(nextPath, hops + 1, out string nestedReal))
            {
                return false;
            }

            resolved = nestedReal;
        }

        realPath = resolved;
        return true;
    }
}
