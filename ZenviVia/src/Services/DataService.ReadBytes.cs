namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// A data file's bytes, opened when sealed, read the way ReadDataText reads text: under the
    /// write lease, after financial-write recovery, with a missing contained file read as empty.
    /// A binary read (receipts, attachments) is refused whenever encryption is on but locked;
    /// otherwise only app-owned markerless text names are.
    /// </summary>
    private byte[] ReadDataBytes(string fileName, bool binary)
    {
        BeforeDataFileRead?.Invoke(fileName);
        using var lease = AcquireDataWriteLease();
        var readSignature = EnsureEncryptionInit(true, false, null, true);
        long readGeneration = Volatile.Read(ref _financialReadGeneration);
        RecoverFinancialWrite();
        if (!File.Exists(DataPath(fileName)) && IsMissingContainedDataFile(fileName))
        {
            RefuseLockedEmptyRead(fileName, binary,
                readGeneration == Volatile.Read(ref _financialReadGeneration) ? readSignature : null, true);
            return Array.Empty<byte>();
        }
        var stored = ReadContainedDataBytes(fileName);
        if (stored.Length == 0) RefuseLockedEmptyRead(fileName, binary);
        return MaybeDecrypt(stored, fileName, null);
    }
}
