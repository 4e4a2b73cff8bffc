/*
 * Wraps and unwraps a 32-byte vault key under a key derived from two secrets: a 32-byte Recovery
 * Kit secret and a passphrase. The passphrase is stretched with Argon2id over a random 16-byte
 * salt. That result keys an HMAC-SHA256 over the kit secret, and HKDF-Expand turns the HMAC into
 * the 32-byte wrap key. Encryption and decryption go to DeviceWrapService, and both calls get
 * additional data built from the wrap context. The returned MobileRecoveryWrap holds everything
 * needed to unwrap except the two secrets.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace ZenviVia.Services;

public sealed class RecoveryKitService
{
    /// <summary>
    /// Stored salts are checked against SaltBytes on every derive, so changing these sizes makes
    /// existing wraps fail validation.
    /// </summary>
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int KeyBytes = 32;
    /// <summary>
    /// This text is the HKDF info input; altering it changes every derived wrap key, and existing
    /// wraps would no longer decrypt.
    /// </summary>
    private const string RecoveryWrapInfo = "brimemex-recovery-wrap-v1";

    private readonly IMobileSyncRandom _random;

    /// <summary>
    /// With no random source given, a cryptographic one is used; passing one lets callers supply
    /// fixed bytes.
    /// </summary>
    public RecoveryKitService(IMobileSyncRandom? random = null)
    {
        _random = random ?? new CryptographicMobileSyncRandom();
    }

    public MobileRecoveryWrap WrapVaultKey(
        byte[] recoveryKit,
        string passphrase,
        MobileRecoveryWrapContext context,
        byte[] vaultKey)
    {
        // All inputs are validated before any randomness is drawn or any Argon2 work is done.
        ValidateRecoveryInputs(recoveryKit, passphrase, context, vaultKey);
        var salt = _random.GetBytes(SaltBytes);
        // These length checks catch a random source that returns a different byte count than
        // requested, before the bytes reach derivation or the cipher.
        if (salt.Length != SaltBytes)
            throw new CryptographicException("Recovery salt RNG returned the wrong length.");
        var nonce = _random.GetBytes(NonceBytes);
        if (nonce.Length != NonceBytes)
            throw new CryptographicException("Recovery wrap nonce RNG returned the wrong length.");
        // The current Argon2 parameters are recorded in the wrap, so unwrapping repeats exactly
        // this cost setting.
        var argon = MobileRecoveryArgon2Parameters.Current;
        var aad = BuildAad(context);
        var key = DeriveWrapKey(recoveryKit, passphrase, salt, argon);
        var ciphertextTag = DeviceWrapService.EncryptCtTag(key, nonce, vaultKey, aad);
        return new MobileRecoveryWrap(context, salt, argon, nonce, ciphertextTag);
    }

    public static byte[] UnwrapVaultKey(byte[] recoveryKit, string passphrase, MobileRecoveryWrap wrap)
    {
        ArgumentNullException.ThrowIfNull(wrap);
        ValidateRecoveryKit(recoveryKit);
        ValidatePassphrase(passphrase);
        // Uses the salt and Argon2 parameters stored in the wrap, not Current, so the key matches
        // the one derived at wrap time even after Current changes.
        var key = DeriveWrapKey(recoveryKit, passphrase, wrap.Salt, wrap.Argon2);
        return DeviceWrapService.DecryptCtTag(key, wrap.Nonce, wrap.CiphertextTag, BuildAad(wrap.Context));
    }

    public static byte[] DeriveWrapKey(
        byte[] recoveryKit,
        string passphrase,
        byte[] salt,
        MobileRecoveryArgon2Parameters argon)
    {
        ValidateRecoveryKit(recoveryKit);
        ValidatePassphrase(passphrase);
        if (salt is null || salt.Length != SaltBytes)
            throw new ArgumentException("Recovery salt must be 16 bytes.", nameof(salt));
        var passStretch = DerivePassStretch(passphrase, salt, argon);
        // The stretched passphrase is the HMAC key and the kit secret is the message, so the
        // result depends on both secrets.
        var mixed = HMACSHA256.HashData(passStretch, recoveryKit);
        // Expand only, with no Extract step: the 32-byte HMAC output serves as the pseudorandom
        // key, and the output is exactly KeyBytes long.
        return HKDF.Expand(
            HashAlgorithmName.SHA256,
            mixed,
            KeyBytes,
            Encoding.UTF8.GetBytes(RecoveryWrapInfo));
    }

    public static byte[] DerivePassStretch(
        string passphrase,
        byte[] salt,
        MobileRecoveryArgon2Parameters argon)
    {
        ValidatePassphrase(passphrase);
        if (salt is null || salt.Length != SaltBytes)
            throw new ArgumentException("Recovery salt must be 16 bytes.", nameof(salt));
        // Every Argon2id parameter must be positive; a zero or negative value is rejected before
        // hashing.
        if (argon.MemoryKiB <= 0 || argon.Iterations <= 0 || argon.Parallelism <= 0 || argon.DerivedKeyBytes <= 0)
            throw new ArgumentException("Invalid Argon2id parameters.", nameof(argon));
        // The passphrase is hashed as UTF-8 bytes, so text that looks the same but uses different
        // Unicode code points yields a different key.
        using var hash = new Argon2id(Encoding.UTF8.GetBytes(passphrase))
        {
            Salt = salt,
            MemorySize = argon.MemoryKiB,
            Iterations = argon.Iterations,
            DegreeOfParallelism = argon.Parallelism,
        };
        return hash.GetBytes(argon.DerivedKeyBytes);
    }

    public static byte[] BuildAad(MobileRecoveryWrapContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both wrap and unwrap build the additional data here, so this serialization must produce
        // identical bytes for the same context.
        return MobileCanonicalFields.Serialize(context.ToAadFields());
    }

    private static void ValidateRecoveryInputs(
        byte[] recoveryKit,
        string passphrase,
        MobileRecoveryWrapContext context,
        byte[] vaultKey)
    {
        ValidateRecoveryKit(recoveryKit);
        ValidatePassphrase(passphrase);
        ArgumentNullException.ThrowIfNull(context);
        if (vaultKey is null || vaultKey.Length != KeyBytes)
            throw new ArgumentException("Vault key must be 32 bytes.", nameof(vaultKey));
    }

    private static void ValidateRecoveryKit(byte[] recoveryKit)
    {
        if (recoveryKit is null || recoveryKit.Length != KeyBytes)
            throw new ArgumentException("Recovery Kit secret must be 32 bytes.", nameof(recoveryKit));
    }

    private static void ValidatePassphrase(string passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        // Only null and empty passphrases are rejected; a whitespace-only passphrase passes.
        if (passphrase.Length == 0)
            throw new ArgumentException("A recovery passphrase is required.", nameof(passphrase));
    }
}
