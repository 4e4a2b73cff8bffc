using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ZenviVia.Core;

/// <summary>What a phone recovery archive says about itself: its own id, the household it
/// holds, when it was made, and the record and capture revisions its content must match.</summary>
public sealed record PhoneRecoveryMetadata(
    Guid ArchiveId,
    Guid HouseholdId,
    long CreatedAtUnixMilliseconds,
    string RecordRevision,
    string CaptureRevision);

/// <summary>One archived file: which it is, whether it was there, and its bytes (empty when absent).</summary>
public sealed record PhoneRecoveryMember(PhoneRecoveryFile File, bool Present, byte[] Content);

/// <summary>One receipt attachment carried in the archive.</summary>
public sealed record PhoneRecoveryAttachment(int ReceiptId, string FileName, byte[] Content);

/// <summary>
/// The phone's recovery archive: the household's record, capture and planning files and the
/// receipt attachments, sealed under the 32-byte recovery key with the app's AES-GCM envelope.
/// Schema 1 holds the record files, 2 adds the capture files and attachments, 3 the planning
/// files; the archive begins with "ZVPR" and its schema number, outside the envelope.
/// </summary>
public static class PhoneRecoveryArchive
{
    private static readonly byte[] Magic = "ZVPR"u8.ToArray();
    private const byte CurrentSchema = 3;

    /// <summary>Seals a schema-3 archive of all three member groups and the attachments.</summary>
    public static byte[] SealWithPlanning(
        PhoneRecoveryMetadata metadata,
        IReadOnlyList<PhoneRecoveryMember> fileMembers,
        IReadOnlyList<PhoneRecoveryMember> captureMembers,
        IReadOnlyList<PhoneRecoveryMember> planningMembers,
        IReadOnlyList<PhoneRecoveryAttachment> attachments,
        ReadOnlySpan<byte> recoveryKey)
    {
        if (recoveryKey.Length != 32)
            throw new ArgumentException("Recovery key must contain 32 bytes.", nameof(recoveryKey));
        var body = new MemoryStream();
        body.Write(metadata.ArchiveId.ToByteArray());
        body.Write(metadata.HouseholdId.ToByteArray());
        WriteInt64(body, metadata.CreatedAtUnixMilliseconds);
        WriteText(body, metadata.RecordRevision);
        WriteText(body, metadata.CaptureRevision);
        var members = fileMembers.Concat(captureMembers).Concat(planningMembers).ToList();
        WriteInt32(body, members.Count);
        foreach (var member in members)
        {
            WriteInt32(body, (int)member.File);
            body.WriteByte(member.Present ? (byte)1 : (byte)0);
            WriteBytes(body, member.Present ? member.Content : []);
        }
        WriteInt32(body, attachments.Count);
        foreach (var attachment in attachments)
        {
            WriteInt32(body, attachment.ReceiptId);
            WriteText(body, attachment.FileName);
            WriteBytes(body, attachment.Content);
        }
        var plain = body.ToArray();
        var key = recoveryKey.ToArray();
        try
        {
            var sealed_ = AesGcmEnvelope.Encrypt(key, plain);
            var archive = new byte[Magic.Length + 1 + sealed_.Length];
            Magic.CopyTo(archive, 0);
            archive[Magic.Length] = CurrentSchema;
            sealed_.CopyTo(archive, Magic.Length + 1);
            return archive;
        }
        finally
        {
            // The plaintext copies of the household's files are wiped once sealed.
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(body.GetBuffer());
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Opens an archive under the recovery key. A key that doesn't open it throws
    /// CryptographicException; anything that isn't an archive of a known schema, or whose
    /// content is cut short or malformed, throws InvalidDataException.
    /// </summary>
    public static PhoneRecoveryArchiveContents Open(byte[] archive, ReadOnlySpan<byte> recoveryKey)
    {
        ArgumentNullException.ThrowIfNull(archive);
        if (recoveryKey.Length != 32)
            throw new ArgumentException("Recovery key must contain 32 bytes.", nameof(recoveryKey));
        if (archive.Length < Magic.Length + 1 || !archive.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("This is not a BrimeMex phone recovery archive.");
        var schema = archive[Magic.Length];
        if (schema is < 1 or > CurrentSchema)
            throw new InvalidDataException("This phone recovery archive was made by a newer BrimeMex.");
        var key = recoveryKey.ToArray();
        byte[] plain;
        try
        {
            plain = AesGcmEnvelope.Decrypt(key, archive[(Magic.Length + 1)..]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        try
        {
            return PhoneRecoveryArchiveContents.Parse(schema, plain);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plain);
            throw;
        }
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteBytes(Stream stream, byte[] bytes)
    {
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes);
    }

    private static void WriteText(Stream stream, string text) => WriteBytes(stream, Encoding.UTF8.GetBytes(text));
}

/// <summary>
/// An opened phone recovery archive. Its member bytes point into one plaintext buffer, which
/// Dispose wipes; absent members read as empty.
/// </summary>
public sealed class PhoneRecoveryArchiveContents : IDisposable
{
    private readonly byte[] _plain;
    private readonly Dictionary<PhoneRecoveryFile, (bool Present, int Offset, int Length)> _members = new();
    private readonly List<(int ReceiptId, string FileName, int Offset, int Length)> _attachments = new();

    private PhoneRecoveryArchiveContents(byte[] plain, int schemaVersion, PhoneRecoveryMetadata metadata)
    {
        _plain = plain;
        SchemaVersion = schemaVersion;
        Metadata = metadata;
    }

    public int SchemaVersion { get; }

    public PhoneRecoveryMetadata Metadata { get; }

    public int AttachmentCount => _attachments.Count;

    public bool IsPresent(PhoneRecoveryFile file) => _members.TryGetValue(file, out var member) && member.Present;

    public ReadOnlySpan<byte> GetContent(PhoneRecoveryFile file)
        => _members.TryGetValue(file, out var member) && member.Present
            ? _plain.AsSpan(member.Offset, member.Length)
            : ReadOnlySpan<byte>.Empty;

    public int AttachmentReceiptId(int index) => _attachments[index].ReceiptId;

    public string AttachmentFileName(int index) => _attachments[index].FileName;

    public ReadOnlySpan<byte> AttachmentContent(int index)
        => _plain.AsSpan(_attachments[index].Offset, _attachments[index].Length);

    public void Dispose() => CryptographicOperations.ZeroMemory(_plain);

    internal static PhoneRecoveryArchiveContents Parse(int schema, byte[] plain)
    {
        var at = 0;
        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > plain.Length - at)
                throw new InvalidDataException("The phone recovery archive is cut short or malformed.");
            var span = plain.AsSpan(at, count);
            at += count;
            return span;
        }
        int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        string Text() => new UTF8Encoding(false, true).GetString(Take(Int32()));

        try
        {
            var archiveId = new Guid(Take(16));
            var householdId = new Guid(Take(16));
            var created = BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            var metadata = new PhoneRecoveryMetadata(archiveId, householdId, created, Text(), Text());
            var contents = new PhoneRecoveryArchiveContents(plain, schema, metadata);
            var memberCount = Int32();
            for (var i = 0; i < memberCount; i++)
            {
                var file = (PhoneRecoveryFile)Int32();
                var present = Take(1)[0] switch
                {
                    0 => false,
                    1 => true,
                    _ => throw new InvalidDataException("The phone recovery archive is cut short or malformed."),
                };
                var length = Int32();
                var offset = at;
                Take(length);
                // A member named twice is refused rather than one copy silently winning.
                if (!Enum.IsDefined(file) || !contents._members.TryAdd(file, (present, offset, length)))
                    throw new InvalidDataException("The phone recovery archive is cut short or malformed.");
            }
            var attachmentCount = Int32();
            if (attachmentCount < 0)
                throw new InvalidDataException("The phone recovery archive is cut short or malformed.");
            for (var i = 0; i < attachmentCount; i++)
            {
                var receiptId = Int32();
                var fileName = Text();
                var length = Int32();
                var offset = at;
                Take(length);
                contents._attachments.Add((receiptId, fileName, offset, length));
            }
            if (at != plain.Length)
                throw new InvalidDataException("The phone recovery archive is cut short or malformed.");
            return contents;
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("The phone recovery archive is cut short or malformed.", ex);
        }
    }
}
