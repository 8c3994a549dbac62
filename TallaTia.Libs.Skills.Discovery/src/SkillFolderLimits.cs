/*
 * Fixed caps that bound a scan: metadata bytes, files and bytes per skill, skills per folder, slug
 * shape.
 */
namespace TallaTia.Libs.Skills.Discovery;

public static class SkillFolderLimits
{
    public const int MaxFrontMatterBytes = 32 * 1024;
    public const int MaxFilesPerSkill = 500;
    public const long MaxBytesPerSkill = 20L * 1024 * 1024;
    public const int MaxSkillsPerFolder = 200;
    public const string SlugPattern = "^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$";
}
