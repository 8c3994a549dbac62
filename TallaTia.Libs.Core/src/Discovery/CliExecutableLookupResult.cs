using System;
using System.Collections.Generic;

namespace TallaTia.Libs.Core.Discovery;

/// <summary>
/// Describes why a runtime CLI executable was or was not discovered.
/// </summary>
public sealed record CliExecutableLookupResult
{
    /// <summary>
    /// Initializes a new <see cref="CliExecutableLookupResult"/> instance.
    /// </summary>
    public CliExecutableLookupResult(
        string? ResolvedPath,
        CliExecutableNotFoundReason? NotFoundReason,
        IReadOnlyList<string> SkippedCommandScripts)
    {
        // IsFound depends only on ResolvedPath being non-null, so a result with a path and a
        // NotFoundReason still counts as found.
        this.ResolvedPath = ResolvedPath;
        this.NotFoundReason = NotFoundReason;
        this.SkippedCommandScripts = SkippedCommandScripts;
        // AcceptedPaths is not a constructor parameter, so it starts empty rather than null;
        // callers wanting probe detail set it with an init or with-expression.
        AcceptedPaths = Array.Empty<string>();
    }

    /// <summary>
    /// Gets the resolved executable path when lookup succeeded.
    /// </summary>
    public string? ResolvedPath { get; init; }

    /// <summary>
    /// Gets the classified reason for lookup failure, or <see langword="null"/> when lookup succeeded.
    /// </summary>
    public CliExecutableNotFoundReason? NotFoundReason { get; init; }

    /// <summary>
    /// Gets repo-local or npm command scripts that were detected but rejected by the executable policy.
    /// </summary>
    public IReadOnlyList<string> SkippedCommandScripts { get; init; }

    /// <summary>
    /// Gets a value indicating whether lookup succeeded.
    /// </summary>
    public bool IsFound => ResolvedPath != null;

    /// <summary>
    /// Gets the accepted executable paths for probe detail, ordered by discovery priority.
    /// </summary>
    public IReadOnlyList<string> AcceptedPaths { get; init; }

    /// <summary>
    /// Deconstructs the lookup result into its constructor values.
    /// </summary>
    public void Deconstruct(
        out string? ResolvedPath,
        out CliExecutableNotFoundReason? NotFoundReason,
        out IReadOnlyList<string> SkippedCommandScripts)
    {
        // Only the three constructor values are deconstructed, so AcceptedPaths and IsFound are
        // dropped by positional patterns and tuple assignments.
        ResolvedPath = this.ResolvedPath;
        NotFoundReason = this.NotFoundReason;
        SkippedCommandScripts = this.SkippedCommandScripts;
    }
}
