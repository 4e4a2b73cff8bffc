using System.Security.Cryptography;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Proves a data key against files: every encrypted file examined must open under the key,
/// within the <see cref="DataKeyProofLimits"/> bounds. Links are never followed.
/// </summary>
public static class DataKeyProver
{
    /// <summary>True for an ordinary directory (not a link, not a file).</summary>
    public static bool IsRealDirectory(string path) => PathProbe.Probe(path) == PathKind.Directory;

    /// <summary>True when anything at all sits at the path, a dangling link included.</summary>
    public static bool Exists(string path) => PathProbe.MayBeOccupied(path);

    /// <summary>True when the folder holds a personal or business SQLite store, data the file
    /// proof doesn't open.</summary>
    public static bool HasSqliteStore(string root)
        => PathProbe.MayBeOccupied(Path.Combine(root, DataService.PersonalSqliteFileName))
            || PathProbe.MayBeOccupied(Path.Combine(root, DataService.BusinessSqliteFileName));

    /// <summary>
    /// Adds the files of one subtree of <paramref name="root"/> to <paramref name="found"/> as
    /// relative paths. Returns the relative path of the first link, special entry or unlistable
    /// folder met (the subtree itself when it isn't a folder), or null when there was none.
    /// </summary>
    public static string? InventoryRefusingLinks(string root, string subtree, List<string> found)
    {
        switch (PathProbe.Probe(Path.Combine(root, subtree)))
        {
            case PathKind.Absent:
                return null;
            case PathKind.Directory:
                break;
            default:
                return subtree;
        }
        var folders = new Stack<string>();
        folders.Push(subtree);
        while (folders.Count > 0)
        {
            var relativeFolder = folders.Pop();
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(Path.Combine(root, relativeFolder)).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return relativeFolder;
            }
            foreach (var entry in entries)
            {
                var relative = Path.Combine(relativeFolder, Path.GetFileName(entry));
                switch (PathProbe.Probe(entry))
                {
                    case PathKind.Directory:
                        folders.Push(relative);
                        break;
                    case PathKind.File:
                        found.Add(relative);
                        break;
                    default:
                        return relative;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Proves every entry is sealed under <paramref name="dek"/>: a plaintext entry is a
    /// BadFile. No entries at all is FolderHasNoData.
    /// </summary>
    public static DataKeyProof ProveEverySealed(byte[] dek, IReadOnlyList<DataKeyProofEntry> entries)
        => Prove(dek, entries, null, _ => false, holdsOtherData: false);

    /// <summary>
    /// Proves the listed files of <paramref name="root"/> under <paramref name="dek"/>. Plaintext
    /// files are seen, not proven, unless <paramref name="requireSealed"/> makes them a BadFile.
    /// </summary>
    public static DataKeyProof ProveFiles(byte[] dek, string root, IReadOnlyList<string> relativePaths,
        bool hasSqliteStore, DataKeyProofLimits? limits, bool requireSealed)
        => Prove(dek, FileEntries(root, relativePaths), limits, _ => !requireSealed, hasSqliteStore);

    /// <summary>
    /// Proves a staged restore: the same files the live folder's proof takes (the encryptable
    /// names, the gateway-owned files and subtrees, less subtree clutter). A plaintext entry
    /// passes only when it is adoptable legacy plaintext and <paramref name="requireSealed"/> is
    /// false.
    /// </summary>
    public static DataKeyProof ProveStagedRestore(byte[] dek, string stagingRoot, DataKeyProofLimits? limits,
        Func<string, bool> isAdoptableLegacyPlaintext, bool requireSealed)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingRoot));
        if (!IsRealDirectory(root))
        {
            return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, ".");
        }
        var found = new List<string>();
        try
        {
            foreach (var name in DataService.EncryptableGlobs
                .SelectMany(glob => Directory.EnumerateFiles(root, glob).Select(path => Path.GetFileName(path)))
                .Concat(DataService.GatewayOwnedNamedFiles)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var full = Path.Combine(root, name);
                switch (PathProbe.Probe(full))
                {
                    case PathKind.Absent:
                        break;
                    case PathKind.File:
                        found.Add(name);
                        break;
                    default:
                        return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, name);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, ".");
        }
        foreach (var subtree in DataService.GatewayOwnedSubtrees)
        {
            var refused = InventoryRefusingLinks(root, subtree, found);
            if (refused != null)
            {
                return new DataKeyProof(DataKeyProofOutcome.Unreadable, 0, 0, refused);
            }
        }
        found.RemoveAll(DataService.IsGatewaySubtreeClutter);
        return Prove(dek, FileEntries(root, found), limits,
            relative => !requireSealed && isAdoptableLegacyPlaintext(relative), HasSqliteStore(root));
    }

    private static List<DataKeyProofEntry> FileEntries(string root, IReadOnlyList<string> relativePaths)
        => relativePaths.Select(relative => new DataKeyProofEntry(relative,
            () => new FileStream(Path.Combine(root, relative), FileMode.Open, FileAccess.Read, FileShare.Read))).ToList();

    private static DataKeyProof Prove(byte[] dek, IReadOnlyList<DataKeyProofEntry> entries, DataKeyProofLimits? limits,
        Func<string, bool> plaintextAdmitted, bool holdsOtherData)
    {
        ArgumentNullException.ThrowIfNull(dek);
        limits ??= DataKeyProofLimits.Default;
        if (entries.Count > limits.MaxFiles)
        {
            return new DataKeyProof(DataKeyProofOutcome.TooLarge, 0, 0, null);
        }
        int opened = 0, plaintext = 0;
        long total = 0;
        foreach (var entry in entries)
        {
            byte[] bytes;
            try
            {
                using var stream = entry.Open();
                var length = entry.DeclaredLength ?? stream.Length;
                total += length;
                if (length > limits.MaxFileBytes || total > limits.MaxTotalBytes)
                {
                    return new DataKeyProof(DataKeyProofOutcome.TooLarge, opened, plaintext, entry.RelativePath);
                }
                bytes = new byte[length];
                // A file that is shorter than its size said can't be read as it stands.
                stream.ReadExactly(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new DataKeyProof(DataKeyProofOutcome.Unreadable, opened, plaintext, entry.RelativePath);
            }
            try
            {
                if (!AesGcmEnvelope.MayBeEnvelope(bytes))
                {
                    if (!plaintextAdmitted(entry.RelativePath))
                    {
                        return new DataKeyProof(DataKeyProofOutcome.BadFile, opened, plaintext, entry.RelativePath);
                    }
                    plaintext++;
                    continue;
                }
                byte[] plain;
                try { plain = AesGcmEnvelope.Decrypt(dek, bytes); }
                catch (CryptographicException)
                {
                    return new DataKeyProof(DataKeyProofOutcome.KeyDoesNotFit, opened, plaintext, entry.RelativePath);
                }
                CryptographicOperations.ZeroMemory(plain);
                opened++;
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        var outcome = opened > 0 ? DataKeyProofOutcome.Proven
            : plaintext > 0 || holdsOtherData ? DataKeyProofOutcome.NothingEncrypted
            : DataKeyProofOutcome.FolderHasNoData;
        return new DataKeyProof(outcome, opened, plaintext);
    }
}
