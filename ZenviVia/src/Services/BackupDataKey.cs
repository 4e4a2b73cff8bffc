using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// A backup's data-encryption key and whether plaintext backups are allowed; disposing
/// wipes the key bytes.
/// </summary>
public sealed class BackupDataKey : IDisposable
{
    internal BackupDataKey(byte[] dek, bool plaintextAllowed)
    {
        Dek = dek;
        PlaintextAllowed = plaintextAllowed;
    }

    internal byte[] Dek { get; }

    internal bool PlaintextAllowed { get; }

    /// <summary>
    /// The key array is zeroed in place, so the key must not be used after Dispose.
    /// </summary>
    public void Dispose()
        => CryptographicOperations.ZeroMemory(Dek);
}
