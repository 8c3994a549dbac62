/*
 * Reasons a whole folder scan fails before any skill is examined.
 */
namespace TallaTia.Libs.Skills.Discovery;

public enum SkillFolderScanFailure
{
    NotFound,
    NotADirectory,
    AccessDenied
}
