using System.Security.Cryptography;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed partial class DataService
{
    /// <summary>The migration-hold exit's own set-aside record in the data folder
    /// (MigrationHoldExits.SetAsideJournalFileName); while it is there that move hasn't finished.</summary>
    private const string MigrationHoldSetAsideJournalFileName = "migration-hold-set-aside.json";

    /// <summary>
    /// Refuses a write while the marker-less folder holds a store whose encryption couldn't be
    /// told: writing plaintext beside it could replace sealed data.
    /// </summary>
    private void RefuseUndeterminedEncryptionWrite()
    {
        var store = _markerUndeterminedStore;
        if (store != null)
        {
            throw new InvalidOperationException(
                "BrimeMex couldn't tell whether your data is encrypted: its encryption information file, "
                + "data-encryption.json, is missing and " + store + " couldn't be read. Nothing was changed. "
                + "If another program is using that file or its permissions changed, fix that, then try again.");
        }
    }

    /// <summary>
    /// Requires the phone household's data to be encrypted under a loaded key before its files
    /// are read or written, so recovery members are never handled as plaintext.
    /// </summary>
    private void RequireLocalHouseholdEncryption()
    {
        RefuseUndeterminedEncryptionWrite();
        if (_encMode is EncMode.Off or EncMode.Error || _dek == null)
        {
            throw new InvalidOperationException(
                "The household's data must be encrypted and unlocked on this device before its records are used.");
        }
    }

    /// <summary>
    /// Refuses a move whose destination isn't an ordinary folder: the data folder and the
    /// backups folder, and for a reopen the set-aside folder that becomes the data. A link there
    /// could send the household's files outside the data folder.
    /// </summary>
    private void RefuseUnsafeHouseholdDestination(string? source)
    {
        var unsafePlace = PathProbe.Probe(_dataFolder) != PathKind.Directory
            ? "your data folder"
            : PathProbe.Probe(SetAsideParentPath) is not (PathKind.Directory or PathKind.Absent)
                ? "the backups folder in your data folder"
                : source != null && PathProbe.Probe(Path.Combine(SetAsideParentPath, source)) != PathKind.Directory
                    ? "the set-aside folder " + source
                    : null;
        if (unsafePlace != null)
        {
            throw new InvalidOperationException(
                "BrimeMex won't move your data: " + unsafePlace + " isn't an ordinary folder (it may be a "
                + "shortcut or link, or something else now sits there). Nothing was moved.");
        }
    }

    /// <summary>
    /// Refuses a set-aside or reopen while the migration-hold exit's own move of this household
    /// hasn't finished, so two moves never share the data folder.
    /// </summary>
    private void RefuseWhileAMigrationHoldMoveIsUnfinished()
    {
        if (PathProbe.MayBeOccupied(Path.Combine(_dataFolder, MigrationHoldSetAsideJournalFileName)))
        {
            throw new InvalidOperationException(
                "BrimeMex hasn't finished setting this household aside after an update. Finish that first, "
                + "from the recovery screen. Nothing was moved.");
        }
    }

    /// <summary>
    /// Checks whether a waiting file could be moved aside now: Failing when another program
    /// holds it (it can't be opened alone), Unreadable when it can't be opened at all,
    /// Enveloped when it already holds an encrypted envelope, Healthy otherwise.
    /// </summary>
    private static FileProbe ProbeForMoveAside(string path)
    {
        try
        {
            using var alone = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var head = new byte[1];
            var got = alone.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            return AesGcmEnvelope.MayBeEnvelope(head.AsSpan(0, got)) ? FileProbe.Enveloped : FileProbe.Healthy;
        }
        catch (UnauthorizedAccessException)
        {
            return FileProbe.Unreadable;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return FileProbe.Unreadable;
        }
        catch (IOException)
        {
            // A sharing violation or lock: the file is in use now.
            return FileProbe.Failing;
        }
    }

    /// <summary>
    /// The SHA-256 digest (hex) of the phone recovery members as stored now: each record,
    /// capture and planning member's name, whether it is present, and its content, length
    /// prefixed in archive order.
    /// </summary>
    private string ComputePhoneRecoveryStoredDigest()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Encoding.UTF8.GetBytes("phone-recovery-stored-v1"));
        void Member(string name, bool present, Func<byte[]> read)
        {
            var content = present ? read() : [];
            try
            {
                var nameBytes = Encoding.UTF8.GetBytes(name);
                Span<byte> length = stackalloc byte[8];
                System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(length, nameBytes.Length);
                hash.AppendData(length);
                hash.AppendData(nameBytes);
                hash.AppendData(new[] { present ? (byte)1 : (byte)0 });
                System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(length, content.Length);
                hash.AppendData(length);
                hash.AppendData(content);
            }
            finally { CryptographicOperations.ZeroMemory(content); }
        }
        for (var index = 0; index < PhoneRecoveryNames.Length; index++)
        {
            var i = index;
            Member(PhoneRecoveryNames[i], File.Exists(Path.Combine(_dataFolder, PhoneRecoveryNames[i])),
                () => ReadPhoneRecoveryMember(i));
        }
        for (var index = 0; index < PhoneRecoveryCaptureNames.Length; index++)
        {
            var i = index;
            Member(PhoneRecoveryCaptureNames[i], File.Exists(Path.Combine(_dataFolder, PhoneRecoveryCaptureNames[i])),
                () => ReadPhoneRecoveryCaptureMember(i));
        }
        for (var index = 0; index < PhoneRecoveryPlanningNames.Length; index++)
        {
            var i = index;
            Member(PhoneRecoveryPlanningNames[i], DataFileExists(PhoneRecoveryPlanningNames[i]),
                () => ReadPhoneRecoveryPlanningMember(i));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
