/*
 * Exercises skill discovery against real temporary folders. SkillFolderScanner walks a root folder
 * and returns one entry per subfolder that holds SKILL.md, with its slug, its front-matter name
 * and description, and a list of coded problems. SkillDocumentParser reads that metadata block
 * from a stream. Each test builds its tree in a TempFolder, which deletes itself on dispose, then
 * checks the skills, the truncation flag or the failure code.
 */
using System.Text;
using TallaTia.Libs.Skills.Discovery;

namespace TallaTia.Libs.Tests;

public sealed class SkillTests
{
    /// <summary>
    /// Minimal valid document: a front-matter block fenced by "---" lines with both required keys,
    /// followed by a body.
    /// </summary>
    private const string GoodSkill = "---\nname: Review\ndescription: Reviews a change\n---\nBody\n";

    [Fact]
    public void ScanListsSkillFoldersWithTheirMetadata()
    {
        using var root = new TempFolder();
        root.Write("review/SKILL.md", GoodSkill);
        // A nested file must not become a second skill, and a folder without SKILL.md must be
        // skipped, so Single sees only "review".
        root.Write("review/notes/a.txt", "a");
        root.Write("plain/readme.txt", "not a skill");

        var result = new SkillFolderScanner().Scan(root.Path);

        Assert.True(result.Succeeded);
        Assert.False(result.Truncated);
        var skill = Assert.Single(result.Skills);
        Assert.Equal(("review", "Review", "Reviews a change"), (skill.Slug, skill.Name, skill.Description));
        Assert.True(skill.IsLoadable);
        Assert.Empty(skill.Problems);
    }

    [Fact]
    public void ParseContentReadsNameAndDescription()
    {
        var metadata = Parse(GoodSkill);

        Assert.Equal("Review", metadata.Name);
        Assert.Equal("Reviews a change", metadata.Description);
        Assert.Empty(metadata.Problems);
    }

    [Theory]
    [InlineData("---\nname: Review\n---\n", SkillProblemCodes.MissingDescription)]
    [InlineData("---\nname: [a\n---\n", SkillProblemCodes.UnreadableMetadata)]
    [InlineData("---\nname: [unclosed\ndescription: x\n---\n", SkillProblemCodes.UnreadableMetadata)]
    [InlineData("---\n- a\n- b\n---\n", SkillProblemCodes.UnreadableMetadata)]
    [InlineData("---\nname: Review\n", SkillProblemCodes.UnreadableMetadata)]
    public void ParseContentReportsMetadataProblems(string content, string code)
    {
        var metadata = Parse(content);

        // Single also proves that each bad case yields exactly one problem, e.g. the unclosed
        // bracket with a description present gives no extra MissingDescription.
        Assert.Equal(code, Assert.Single(metadata.Problems).Code);
    }

    [Fact]
    public void ScanReportsInvalidSlugsAndEscapingLinks()
    {
        using var root = new TempFolder();
        using var outside = new TempFolder();
        outside.Write("SKILL.md", GoodSkill);
        root.Write("-bad/SKILL.md", GoodSkill);
        // The link points to a real skill outside the root, so only the escape is wrong with it.
        Directory.CreateSymbolicLink(Path.Combine(root.Path, "linked"), outside.Path);

        var skills = new SkillFolderScanner().Scan(root.Path).Skills;

        // "-bad" sorts before "linked" because '-' comes before 'l'.
        Assert.Equal(["-bad", "linked"], skills.Select(skill => skill.Slug));
        Assert.Contains(skills[0].Problems, problem => problem.Code == SkillProblemCodes.InvalidSlug);
        Assert.Equal(SkillProblemCodes.UnsafeLink, Assert.Single(skills[1].Problems).Code);
        Assert.All(skills, skill => Assert.False(skill.IsLoadable));
    }

    [Fact]
    public void AnEscapingSkillFileIsNotOpenedWhenTheWalkStopsBeforeIt()
    {
        using var root = new TempFolder();
        using var outside = new TempFolder();
        var skill = Directory.CreateDirectory(Path.Combine(root.Path, "big")).FullName;
        // SKILL.md itself is a file link leading outside the root; the walk must reject it without
        // reading the target.
        File.CreateSymbolicLink(Path.Combine(skill, "SKILL.md"), outside.Write("SKILL.md", GoodSkill));
        // Sparse files over the byte limit, until the folder lists one before SKILL.md.
        for (var index = 0; Path.GetFileName(Directory.EnumerateFileSystemEntries(skill).First()) == "SKILL.md"; index++)
        {
            using var file = File.Create(Path.Combine(skill, $"part{index}.bin"));
            // SetLength grows the file without writing data, and one byte over the per-skill limit
            // makes a single file enough to trip TooLarge.
            file.SetLength(SkillFolderLimits.MaxBytesPerSkill + 1);
        }

        var scanned = Assert.Single(new SkillFolderScanner().Scan(root.Path).Skills);

        Assert.Null(scanned.Name);
        // Name stays null and the link problem comes before the size problem, so the target's
        // metadata was never parsed.
        Assert.Equal([SkillProblemCodes.UnsafeLink, SkillProblemCodes.TooLarge], scanned.Problems.Select(problem => problem.Code));
    }

    [Fact]
    public void ScanKeepsTheFirstSkillsByNameAndReportsTruncation()
    {
        using var root = new TempFolder();
        for (var index = 0; index < SkillFolderLimits.MaxSkillsPerFolder + 1; index++)
        {
            // D3 padding makes name order match index order, so the kept skills are s000 up to the
            // limit minus one; expecting "s199" ties this test to a limit of 200.
            root.Write($"s{index:D3}/SKILL.md", GoodSkill);
        }

        var result = new SkillFolderScanner().Scan(root.Path);

        Assert.True(result.Truncated);
        Assert.True(result.Succeeded);
        Assert.Equal(SkillFolderLimits.MaxSkillsPerFolder, result.Skills.Count);
        Assert.Equal("s199", result.Skills[^1].Slug);
    }

    [Fact]
    public async Task ScanOfAMissingFolderOrAFileFails()
    {
        using var root = new TempFolder();
        var file = root.Write("file.txt", "x");
        var scanner = new SkillFolderScanner();

        // The async and sync entry points report failures through the same Failure property.
        var missing = await scanner.ScanAsync(Path.Combine(root.Path, "absent"));

        Assert.Equal(SkillFolderScanFailure.NotFound, missing.Failure);
        Assert.Empty(missing.Skills);
        Assert.Equal(SkillFolderScanFailure.NotADirectory, scanner.Scan(file).Failure);
    }

    /// <summary>
    /// Wraps the text as UTF-8 bytes so parsing runs on a stream, as it would for a file.
    /// </summary>
    private static SkillDocumentMetadata Parse(string content) =>
        new SkillDocumentParser().ParseContent(new MemoryStream(Encoding.UTF8.GetBytes(content)));
}
