using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TallaTia.Libs.Providers.Pi;

/// <summary>
/// Materialises the embedded Pi question extension on disk so the Pi process can load it.
/// </summary>
/// <remarks>
/// <para>
/// The file is embedded in this assembly as a manifest resource and extracted at runtime to a
/// directory named after a hash of its content. The on-disk name stays <c>ask-user-question.ts</c>.
/// </para>
/// <para>
/// The file is written only when something on disk is not byte-for-byte the embedded content,
/// and the write is an atomic temporary-file-and-rename, so concurrent calls are safe and the
/// common steady-state call is one read. Different embedded content is extracted to different
/// directories.
/// </para>
/// </remarks>
internal static class PiQuestionExtension
{
    internal const string ResourceName = "TallaTia.Libs.Providers.Pi.Extensions.ask-user-question.ts";

    /// <summary>Bare file name of the extracted extension.</summary>
    internal const string FileName = "ask-user-question.ts";

    /// <summary>Writes the embedded extension to the default cache root and returns its full path.</summary>
    public static string EnsureExtracted()
        => EnsureExtracted(Path.Combine(Path.GetTempPath(), "tallatia-libs", "pi-extensions"));

    /// <summary>Writes the embedded extension beside other content versions under <paramref name="rootDirectory"/>.</summary>
    internal static string EnsureExtracted(string rootDirectory)
    {
        var content = ReadResource();
        // Sixteen hex characters are the first eight bytes of the SHA-256 digest, so each distinct
        // embedded content gets its own directory and an unchanged build always resolves to the
        // same path.
        var key = Convert.ToHexStringLower(SHA256.HashData(content)).Substring(0, 16);
        var directory = Path.Combine(rootDirectory, key);
        var path = Path.Combine(directory, FileName);

        // Compares the full bytes, not only existence, so a truncated or foreign file at the path
        // is replaced instead of returned.
        if (HasContent(path, content))
        {
            return path;
        }

        CreateDirectory(directory);

        // A unique temporary name per call keeps concurrent writers from writing into each other's
        // partial file before the rename.
        var temporaryPath = Path.Combine(directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temporaryPath, content);
            try
            {
                // The rename replaces the target in one step, so a reader sees either the old file
                // or the complete new one, never a partial write.
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch (IOException) when (HasContent(path, content))
            {
                // A concurrent caller replaced the same content-addressed file first.
            }
        }
        finally
        {
            // Runs on success too; after a successful move the temporary file no longer exists and
            // the delete has nothing to remove.
            TryDelete(temporaryPath);
        }

        return path;
    }

    private static byte[] ReadResource()
    {
        using var resource = typeof(PiQuestionExtension).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The embedded Pi extension '{ResourceName}' is missing from {typeof(PiQuestionExtension).Assembly.GetName().Name}.");
        using var content = new MemoryStream();
        resource.CopyTo(content);
        return content.ToArray();
    }

    private static bool HasContent(string path, byte[] content)
    {
        try
        {
            // Read or permission failures count as a mismatch, so the caller falls through to
            // rewriting the file.
            return File.Exists(path) && content.AsSpan().SequenceEqual(File.ReadAllBytes(path));
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void CreateDirectory(string directory)
    {
        if (Directory.Exists(directory))
        {
            return;
        }

        // Unix permissions cannot be passed on Windows, so the directory there gets default
        // permissions.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            return;
        }

        // Owner-only access on the new directory keeps other local users from swapping the file
        // the Pi process will load; an existing directory keeps its permissions.
        Directory.CreateDirectory(
            directory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The temporary file has already been replaced or is no longer accessible.
        }
    }
}
