/*
 * Records that carry skill-folder scan results: each found skill with its metadata, fingerprint
 * and problems, the overall scan outcome, and the metadata parsed from one document.
 */
using System.Collections.Immutable;

namespace TallaTia.Libs.Skills.Discovery;

public sealed record DiscoveredSkill(
    string Slug,
    string Path,
    string? Name,
    string? Description,
    string? Fingerprint,
    IReadOnlyList<SkillProblem> Problems)
{
    /// <summary>
    /// A skill with any problem, or without a fingerprint, is not loadable.
    /// </summary>
    public bool IsLoadable => Problems.Count == 0 && Fingerprint is not null;
}

public sealed record SkillFolderScanResult(
    IReadOnlyList<DiscoveredSkill> Skills,
    bool Truncated,
    SkillFolderScanFailure? Failure)
{
    public bool Succeeded => Failure is null;
}

public sealed record SkillDocumentMetadata(
    string? Name,
    string? Description,
    IReadOnlyList<SkillProblem> Problems);
