/*
 * Stable string codes naming the kinds of problem attached to a discovered skill; the scanner
 * itself reports invalid-slug, unsafe-link, too-large and unreadable.
 */
namespace TallaTia.Libs.Skills.Discovery;

public static class SkillProblemCodes
{
    public const string MissingName = "missing-name";
    public const string MissingDescription = "missing-description";
    public const string UnreadableMetadata = "unreadable-metadata";
    public const string OversizedMetadata = "oversized-metadata";
    public const string InvalidSlug = "invalid-slug";
    public const string UnsafeLink = "unsafe-link";
    public const string TooLarge = "too-large";
    public const string Unreadable = "unreadable";
}
