/*
 * Holds a data key with its key id, a base64 identifier derived from it and a flag for plaintext.
 */
using System;
using System.Security.Cryptography;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed class KeyedRestoreKey : IDisposable
{
    internal KeyedRestoreKey(byte[] dek, string keyId, bool plaintextAllowed)
    {
        Dek = dek; KeyId = keyId; PlaintextAllowed = plaintextAllowed;
        DekId = Convert.ToBase64String(DataRecoveryWrap.DeriveDekId(dek));
    }
    internal byte[] Dek { get; }
    public string KeyId { get; }
    public string DekId { get; }
    internal bool PlaintextAllowed { get; }
    /// <summary>
    /// Zeroes the caller's array itself, because the constructor keeps that array by reference.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(Dek);
}
