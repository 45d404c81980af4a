/*
 * Resolves relative paths under a root directory, refuses reparse points on the way to a root or
 * destination, checks a file's size and SHA-256 against a release entry, and writes files durably
 * through a temporary file. The helpers keep no state and can be called in any order. ResolveUnder
 * and EnsureParents each confirm that a path stays under the root with a case-insensitive prefix
 * test. WriteDurable replaces the target only with bytes that were fully written and flushed.
 */
using System.Security.Cryptography;

namespace IxbeRel.Launcher.Core;

/// <summary>Path and file primitives shared by the payload, journal, and helper boundaries.</summary>
internal static class SafeFileSystem
{
    /// <summary>
    /// Returns the full path for a release-relative path, or throws if normalisation moves it
    /// outside the root; forward slashes are turned into the platform separator first.
    /// </summary>
    internal static string ResolveUnder(string root, string relativePath)
    {
        ContractValidator.ValidatePath(relativePath);
        // The root ends in exactly one separator, so the prefix test cannot accept a sibling: for
        // root "C:\Game", "C:\Game2\x" does not start with "C:\Game\".
        string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(normalizedRoot,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // For example, relative "../x" under "C:\Game\" normalises to "C:\x", fails the prefix
        // test and throws.
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Release path escaped the owned root.");
        }
        return full;
    }

    internal static void EnsureOwnedRoot(string root)
    {
        string full = Path.GetFullPath(root);
        // Walks from the root up to the top of the drive. Ancestors that do not exist yet are
        // skipped; any existing one that is a reparse point is rejected before anything is
        // created.
        for (var item = new DirectoryInfo(full); item is not null; item = item.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Installation root cannot traverse a reparse point.");
            }
        }
        Directory.CreateDirectory(full);
        // The root itself is checked again after creation, because the walk above skipped it if it
        // did not exist yet.
        if (IsReparse(full))
        {
            throw new InvalidDataException("Installation root cannot be a reparse point.");
        }
    }

    internal static void EnsureParents(string root, string destination)
    {
        // The destination's parent is accepted when it equals the root or starts with the root
        // plus a separator.
        string normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string parent = Path.GetDirectoryName(destination)
            ?? throw new InvalidDataException("File has no parent.");
        if (!parent.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            && !StringComparer.OrdinalIgnoreCase.Equals(parent, normalizedRoot))
        {
            throw new InvalidDataException("Destination escaped the owned root.");
        }
        string current = normalizedRoot;
        // For root "C:\Game" and parent "C:\Game\bin\x64" this gives "bin\x64", so the loop
        // creates and checks "C:\Game\bin" and then "C:\Game\bin\x64". When the parent is the root
        // itself, it gives "." and the loop only looks at the root again.
        string relative = Path.GetRelativePath(normalizedRoot, parent);
        if (IsReparse(current))
        {
            throw new InvalidDataException("Owned root is a reparse point.");
        }
        foreach (string part in relative.Split(Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            // The check before creation catches an existing link that CreateDirectory would
            // follow. The check after creation catches an entry that turned into a reparse point
            // in between.
            if (Directory.Exists(current) && IsReparse(current))
            {
                throw new InvalidDataException("Release path traverses a reparse point.");
            }
            Directory.CreateDirectory(current);
            if (IsReparse(current))
            {
                throw new InvalidDataException("Release path traverses a reparse point.");
            }
        }
    }

    /// <summary>
    /// A missing file, a reparse point or a wrong length returns false without throwing. Length is
    /// compared first, so a file of the wrong size is never read. The digest is compared as
    /// lowercase hex with ordinal comparison, so it matches only a lowercase Sha256 value.
    /// </summary>
    internal static async Task<bool> MatchesAsync(
        string path,
        ReleaseFile file,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        var info = new FileInfo(path);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != file.Size)
        {
            return false;
        }
        await using FileStream input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            131072,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] digest = await SHA256.HashDataAsync(input, cancellationToken);
        return StringComparer.Ordinal.Equals(Convert.ToHexStringLower(digest), file.Sha256);
    }

    /// <summary>
    /// File.GetAttributes throws for a path that does not exist, so callers test existence first or
    /// call this on a path they have just created.
    /// </summary>
    internal static bool IsReparse(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// The temporary name sits in the target's own directory with a random suffix, and CreateNew
    /// refuses an existing file. The data is flushed to disk before the move, so the target is
    /// either the old file or the complete new one. If the move succeeds the temp file is gone; on
    /// any failure the finally block deletes it.
    /// </summary>
    internal static void WriteDurable(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var output = new FileStream(
                       temp,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            {
                output.Write(bytes);
                output.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
