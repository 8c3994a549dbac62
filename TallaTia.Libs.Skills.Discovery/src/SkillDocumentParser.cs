/*
 * Extracts the name and description from the YAML front matter at the top of a SKILL.md. ParseFile
 * opens the file and passes the stream to ParseContent, which reads one bounded byte window,
 * decodes it, cuts out the block between the opening and closing "---" lines with
 * TrySplitFrontMatter, and hands that block to ParseYaml. I/O, framing and YAML errors come back
 * as SkillProblem entries on the metadata rather than as exceptions.
 */
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace TallaTia.Libs.Skills.Discovery;

public sealed partial class SkillDocumentParser
{
    public const string SkillFileName = "SKILL.md";
    private const string Delimiter = "---";
    private const string NameKey = "name";
    private const string DescriptionKey = "description";

    /// <summary>
    /// Reads at most 32 KiB of SKILL.md. Front matter that is not closed inside
    /// that window is reported as a problem and is not parsed as YAML.
    /// </summary>
    public SkillDocumentMetadata ParseFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            // A bufferSize of 1 turns off FileStream's own buffering, as ParseContent does its own
            // bounded read; the share flags let another process write or delete the file
            // meanwhile.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 1);
            return ParseContent(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A missing file lands here too, since FileNotFoundException is an IOException.
            return new SkillDocumentMetadata(null, null, [new SkillProblem(SkillProblemCodes.Unreadable, "SKILL.md cannot be read")]);
        }
    }

    public SkillDocumentMetadata ParseContent(Stream content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var byteWindow = new byte[SkillFolderLimits.MaxFrontMatterBytes];
        var bytesRead = ReadUpTo(content, byteWindow);
        // A full window means the content may go on past it, which TrySplitFrontMatter uses to
        // judge an unclosed block or a delimiter on the last line.
        var windowFull = bytesRead == byteWindow.Length;

        // The byte order mark is dropped so the opening line compares equal to the delimiter.
        var text = Encoding.UTF8.GetString(byteWindow, 0, bytesRead).TrimStart('\uFEFF');
        if (!TrySplitFrontMatter(text, windowFull, out var frontMatter, out var problem))
        {
            // A null problem means there is no front matter at all, reported as both name and
            // description missing.
            return problem is null ? Missing() : new SkillDocumentMetadata(null, null, [problem]);
        }

        return ParseYaml(frontMatter);
    }

    /// <summary>Reads up to <c>buffer.Length</c> bytes from <paramref name="content"/>.</summary>
    private static int ReadUpTo(Stream content, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // Read may return fewer bytes than asked for, so the loop goes on until the buffer is
            // full or Read returns 0 at end of stream.
            var read = content.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    private static bool TrySplitFrontMatter(string text, bool windowFull, out string frontMatter, out SkillProblem? problem)
    {
        frontMatter = string.Empty;
        problem = null;
        var cursor = 0;
        var frontMatterStart = -1;
        var frontMatterEnd = -1;

        while (cursor <= text.Length)
        {
            var newline = text.IndexOf('\n', cursor);
            var hasLine = newline >= 0;
            var lineEnd = hasLine ? newline : text.Length;
            // Trimming lets "---\r" from CRLF files count as the delimiter.
            var line = text[cursor..lineEnd].Trim();

            if (frontMatterStart < 0)
            {
                // The very first line must be the delimiter; anything else, including empty text,
                // means no front matter.
                if (line != Delimiter)
                {
                    return false;
                }

                frontMatterStart = hasLine ? newline + 1 : text.Length;
            }
            else if (line == Delimiter && (hasLine || !windowFull))
            {
                // The slice ends where the closing line starts, so the delimiter itself is
                // excluded.
                frontMatterEnd = cursor;
                break;
            }

            if (!hasLine)
            {
                break;
            }

            cursor = newline + 1;
        }

        if (frontMatterStart < 0)
        {
            return false;
        }

        if (frontMatterEnd < 0)
        {
            // For example "---\nname: x\n" with no closing line gives the not-closed problem; the
            // same text filling the window gives the oversized one.
            problem = windowFull
                ? new SkillProblem(SkillProblemCodes.OversizedMetadata, "SKILL.md front matter is larger than 32 KiB")
                : new SkillProblem(SkillProblemCodes.UnreadableMetadata, "SKILL.md front matter is not closed");
            return false;
        }

        frontMatter = text[frontMatterStart..frontMatterEnd];
        return true;
    }

    /// <summary>
    /// Reads the top-level name and description scalars. Broken YAML, an empty front matter and a
    /// root that is not a mapping all give the unreadable-metadata problem.
    /// </summary>
    private static SkillDocumentMetadata ParseYaml(string frontMatter)
    {
        YamlMappingNode root;
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(frontMatter));
            // Empty front matter yields no documents, and a scalar or list root is rejected alike.
            if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode mapping)
            {
                return Unreadable();
            }

            root = mapping;
        }
        catch (Exception exception) when (exception is YamlException or InvalidOperationException)
        {
            return Unreadable();
        }

        // Whitespace-only values count as absent; others are trimmed.
        var name = NonEmpty(ReadScalar(root, NameKey));
        var description = NonEmpty(ReadScalar(root, DescriptionKey));
        // The problems are taken from Missing(), so both paths report the same codes and messages.
        var problems = Missing().Problems
            .Where(problem => problem.Code == SkillProblemCodes.MissingName ? name is null : description is null)
            .ToArray();
        return new SkillDocumentMetadata(name, description, problems);
    }

    /// <summary>A key whose value is a list or a mapping reads as absent.</summary>
    private static string? ReadScalar(YamlMappingNode root, string key) =>
        root.Children.TryGetValue(new YamlScalarNode(key), out var node) && node is YamlScalarNode scalar
            ? scalar.Value
            : null;

    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static SkillDocumentMetadata Missing() => new(
        null,
        null,
        [
            new SkillProblem(SkillProblemCodes.MissingName, "SKILL.md front matter has no name"),
            new SkillProblem(SkillProblemCodes.MissingDescription, "SKILL.md front matter has no description"),
        ]);

    private static SkillDocumentMetadata Unreadable() => new(
        null,
        null,
        [new SkillProblem(SkillProblemCodes.UnreadableMetadata, "SKILL.md front matter cannot be read as YAML")]);
}
