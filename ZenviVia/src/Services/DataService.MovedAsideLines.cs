using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed partial class DataService
{
    /// <summary>Folders in the backups folder that single files were set aside into start with this.</summary>
    private const string FileSetAsidePrefix = "files-set-aside-";

    /// <summary>The record, in the data folder, of files moved aside without being read, which
    /// may therefore be encrypted with this folder's key.</summary>
    private const string FileSetAsideMayBeEncryptedRecord = "moved-aside-may-be-encrypted.txt";

    /// <summary>Seal-as-is record entries for moved-aside copies start with this.</summary>
    private const string MovedCopyRecordPrefix = "moved-copy:";

    private string FileSetAsideMayBeEncryptedRecordPath => DataPath(FileSetAsideMayBeEncryptedRecord);

    /// <summary>
    /// One line of the moved-aside records: the set-aside folder, the name inside it (base64, as
    /// it may hold spaces and slashes), the data key id it was moved under, and its fingerprint
    /// ("" until the sealed copy exists), space-separated and ending in a newline.
    /// </summary>
    private static string CustodyWitnessLine(string parent, string name, string key, string fingerprint)
        => parent + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)) + " " + key + " " + fingerprint + "\n";

    /// <summary>
    /// Reads one moved-aside line written by <see cref="CustodyWitnessLine"/>; null for a line
    /// of any other shape, or one whose folder or name could lead out of the backups folder.
    /// </summary>
    private static (string Parent, string Name, string Key, string Fingerprint)? ParseMovedAsideLine(string line)
    {
        var parts = line.TrimEnd('\r').Split(' ');
        if (parts.Length != 4 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return null;
        }
        string name;
        try
        {
            name = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(parts[1]));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
        var parent = parts[0];
        if (parent is "." or ".." || parent.IndexOfAny(['/', '\\']) >= 0
            || name.Length == 0 || Path.IsPathRooted(name)
            || name.Split('/', '\\').Any(segment => segment is "" or "." or ".."))
        {
            return null;
        }
        return (parent, name, parts[2], parts[3]);
    }

    /// <summary>
    /// The record of moved-aside copies as text, for rewriting it: "" when there is none yet.
    /// A record that is there but can't be read throws, so a rewrite never drops its lines.
    /// </summary>
    private string ReadCustodyWitnessForRewrite()
    {
        var path = DataPath(MovedAsideCustodyFile);
        return PathProbe.Probe(path) switch
        {
            PathKind.Absent => "",
            PathKind.File => Encoding.UTF8.GetString(DurableFile.ReadAllBytesShared(path)),
            _ => throw new IOException("Something other than BrimeMex's record of moved-aside files is at " + path + "."),
        };
    }

    /// <summary>
    /// The copies the record of moved-aside files names; null when the record can't be read.
    /// <paramref name="partlyUnreadable"/> is set when some line isn't one BrimeMex wrote.
    /// </summary>
    private List<(string Parent, string Name, string Key, string Fingerprint)>? CustodyWitnessLines(out bool partlyUnreadable)
    {
        partlyUnreadable = false;
        string text;
        try
        {
            text = ReadCustodyWitnessForRewrite();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
        var copies = new List<(string Parent, string Name, string Key, string Fingerprint)>();
        foreach (var line in text.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }
            if (ParseMovedAsideLine(line) is { } copy)
            {
                copies.Add(copy);
            }
            else
            {
                partlyUnreadable = true;
            }
        }
        return copies;
    }

    /// <summary>
    /// The recorded copies BrimeMex can't find as it left them: nothing is where it moved the
    /// copy, or a file is there that the recorded fingerprint doesn't prove is the same one.
    /// Copies moved under another data key are marked so.
    /// </summary>
    private List<MovedAsideCopyNotFound> WitnessedCopiesNotFound(
        IEnumerable<(string Parent, string Name, string Key, string Fingerprint)> custody)
    {
        var key = DataKeyId();
        var notFound = new List<MovedAsideCopyNotFound>();
        foreach (var (parent, name, copyKey, fingerprint) in custody)
        {
            var path = Path.Combine(SetAsideParentPath, parent, name.Replace('/', Path.DirectorySeparatorChar));
            var present = PathProbe.MayBeOccupied(path);
            var proven = present && fingerprint.Length > 0
                && string.Equals(FileFingerprintOrEmpty(path), fingerprint, StringComparison.Ordinal);
            if (proven)
            {
                continue;
            }
            notFound.Add(new MovedAsideCopyNotFound(parent + "/" + name, path)
            {
                RecordedUnderAnotherKey = !string.Equals(copyKey, key, StringComparison.Ordinal),
                PresentButNotProven = present,
            });
        }
        return notFound;
    }

    /// <summary>All recorded copies BrimeMex can't find as it left them (none while
    /// encryption is off, when there is no key to wait on).</summary>
    public IReadOnlyList<MovedAsideCopyNotFound> MovedAsideCopiesNotFound()
    {
        using var lease = AcquireDataWriteLease();
        EnsureEncryptionInit(false, false, null, false);
        lock (_encGate)
        {
            if (_encMode == EncMode.Off)
            {
                return [];
            }
            return CustodyWitnessLines(out _) is { } custody
                ? WitnessedCopiesNotFound(custody)
                : [];
        }
    }

    /// <summary>
    /// Records the fingerprint the copy at <paramref name="file"/> has now in its line of the
    /// record of moved-aside files, once it has been rewritten. The record is left as it is
    /// when no line names the copy or nothing changed.
    /// </summary>
    private void RefreshCustodyFingerprint(string file)
    {
        var fingerprint = FileFingerprintOrEmpty(file);
        var kept = new StringBuilder();
        var changed = false;
        foreach (var line in ReadCustodyWitnessForRewrite().Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }
            if (ParseMovedAsideLine(line) is { } copy
                && string.Equals(Path.Combine(SetAsideParentPath, copy.Parent, copy.Name.Replace('/', Path.DirectorySeparatorChar)), file, StringComparison.Ordinal)
                && !string.Equals(copy.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                kept.Append(CustodyWitnessLine(copy.Parent, copy.Name, copy.Key, fingerprint));
                changed = true;
                continue;
            }
            kept.Append(line).Append('\n');
        }
        if (changed)
        {
            WriteRawAtomic(MovedAsideCustodyFile, Encoding.UTF8.GetBytes(kept.ToString()));
        }
    }
}
