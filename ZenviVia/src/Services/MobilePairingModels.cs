/*
 * Manages a household's 32-byte vault key in an injected store: GetOrCreateCurrent loads the saved
 * key or creates one at epoch 1, PrepareRotation builds a successor one epoch later without saving
 * it, and CommitRotation saves that successor only if the store still holds its predecessor, then
 * runs an optional hook. Rotate chains prepare and commit with no gap between them. Every load,
 * save and comparison runs under one per-instance lock, and records pass ValidateRecord before
 * use. The two records at the end hold pairing-session data, and the internal one adds settable
 * progress state.
 */
using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>Local household vault key wrapped by mobile pairing. This type still lacks portable zeroization.</summary>
public sealed class MobileVaultKeyService
{
    private readonly IMobileVaultKeyStore _store;
    private readonly IMobileSyncRandom _random;
    private readonly Action<MobileVaultKeyRotation>? _rotationHook;
    /// <summary>
    /// Guards store access for this instance only; C# locks are reentrant, so PrepareRotation can
    /// call GetOrCreateCurrent while already holding this lock.
    /// </summary>
    private readonly object _gate = new();

    public MobileVaultKeyService(
        IMobileVaultKeyStore store,
        IMobileSyncRandom? random = null,
        Action<MobileVaultKeyRotation>? rotationHook = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Falls back to CryptographicMobileSyncRandom when no random source is injected.
        _random = random ?? new CryptographicMobileSyncRandom();
        _rotationHook = rotationHook;
    }

    /// <summary>
    /// Creates only the first key for a household. Rotation is explicit so an ordinary pairing
    /// wrap cannot orphan queued changes or delivery messages from the previous vault key.
    /// </summary>
    public MobileVaultKeyRecord GetOrCreateCurrent(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);

        lock (_gate)
        {
            MobileVaultKeyRecord? current = _store.Load(householdId);
            if (current is not null)
            {
                // A stored record that fails validation throws here instead of being returned or
                // replaced.
                ValidateRecord(current, nameof(current));
                return current;
            }

            // Reached only when the store has nothing for this household, so every household's
            // first key has epoch 1.
            MobileVaultKeyRecord created = NewRecord(rotationEpoch: 1);
            _store.Save(householdId, created);
            return created;
        }
    }

    public MobileVaultKeyRotation Rotate(string householdId)
    {
        // Leaves the caller no point between prepare and commit to persist state the successor
        // needs.
        MobileVaultKeyRotation rotation = PrepareRotation(householdId);
        CommitRotation(householdId, rotation);
        return rotation;
    }

    /// <summary>
    /// Creates the successor without changing secure storage. Callers must persist every
    /// domain state needed by the successor before calling <see cref="CommitRotation"/>.
    /// </summary>
    public MobileVaultKeyRotation PrepareRotation(string householdId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);

        lock (_gate)
        {
            // If the household has no key yet, this saves a first one at epoch 1, so the successor
            // gets epoch 2.
            MobileVaultKeyRecord current = GetOrCreateCurrent(householdId);
            // Tries at most 8 times and accepts a successor only when both its identifier and its
            // key bytes differ from the current ones; otherwise it draws fresh material again.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                MobileVaultKeyRecord successor = NewRecord(current.RotationEpoch + 1);
                if (!string.Equals(successor.VaultKeyId, current.VaultKeyId, StringComparison.Ordinal) &&
                    !CryptographicOperations.FixedTimeEquals(successor.VaultKey, current.VaultKey))
                    return new MobileVaultKeyRotation(current, successor);
            }
            throw new CryptographicException(
                "Mobile vault-key rotation could not generate a distinct key and identifier.");
        }
    }

    /// <summary>
    /// Conditionally commits a prepared key. A caller supplying a rebuildable hook may retry
    /// this commit idempotently if visibility fails after the successor is already committed.
    /// </summary>
    public void CommitRotation(string householdId, MobileVaultKeyRotation rotation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(householdId);
        ArgumentNullException.ThrowIfNull(rotation);
        // Validation runs before the lock is taken, so a malformed rotation never reaches the
        // store.
        ValidateRotation(rotation, nameof(rotation));

        lock (_gate)
        {
            MobileVaultKeyRecord current = _store.Load(householdId)
                ?? throw new InvalidOperationException("The current mobile vault key disappeared before rotation commit.");
            // The store already holds the successor, as after an earlier commit, so a retry
            // returns here without saving and without invoking the hook again.
            if (SameKey(current, rotation.Current)) return;
            // Any record other than the predecessor means another writer changed the key first,
            // and committing would overwrite that change.
            if (!SameKey(current, rotation.Previous))
                throw new InvalidOperationException("The current mobile vault key changed before rotation commit.");
            _store.Save(householdId, rotation.Current);
            // The hook runs after the save and still inside the lock, so if it throws the new key
            // stays saved.
            _rotationHook?.Invoke(rotation);
        }
    }

    private MobileVaultKeyRecord NewRecord(long rotationEpoch)
    {
        // Each prepared successor obtains fresh cryptographic key and identifier material.
        // A rejected caller-generated identifier never becomes the source of later entropy.
        byte[] key = _random.GetBytes(32);
        // These length checks reject an injected random source that returns a buffer of the wrong
        // size.
        if (key.Length != 32) throw new CryptographicException("Mobile vault key RNG returned the wrong length.");
        byte[] suffix = _random.GetBytes(8);
        if (suffix.Length != 8) throw new CryptographicException("Mobile vault-key identifier RNG returned the wrong length.");
        var record = new MobileVaultKeyRecord("vk_" + MobileCryptoBytes.Hex(suffix), rotationEpoch, key);
        ValidateRecord(record, nameof(record));
        return record;
    }

    internal static void ValidateRotation(MobileVaultKeyRotation rotation, string paramName)
    {
        ValidateRecord(rotation.Previous, paramName);
        ValidateRecord(rotation.Current, paramName);
        // For example, a previous epoch of 3 accepts only a current epoch of 4.
        if (rotation.Current.RotationEpoch != rotation.Previous.RotationEpoch + 1)
            throw new ArgumentException("Prepared mobile vault-key rotation must advance exactly one epoch.", paramName);
        if (string.Equals(rotation.Current.VaultKeyId, rotation.Previous.VaultKeyId, StringComparison.Ordinal))
            throw new ArgumentException("Prepared mobile vault-key rotation must use a new identifier.", paramName);
        if (CryptographicOperations.FixedTimeEquals(
            rotation.Current.VaultKey, rotation.Previous.VaultKey))
            throw new ArgumentException("Prepared mobile vault-key rotation must use new key bytes.", paramName);
    }

    internal static void ValidateRecord(MobileVaultKeyRecord record, string paramName)
    {
        ArgumentNullException.ThrowIfNull(record, paramName);
        if (record.RotationEpoch < 1) throw new ArgumentException("Mobile vault-key rotation epoch must be positive.", paramName);
        // A null key also fails, because its null length compares unequal to 32.
        if (record.VaultKey?.Length != 32)
            throw new ArgumentException("Mobile vault key must be 32 bytes.", paramName);
        // The identifier must be the vk_ prefix followed by 1 to 64 characters, for a total of 4
        // to 67, and those characters may only be ASCII letters, digits, underscore and hyphen.
        if (record.VaultKeyId is not { Length: >= 4 and <= 67 } ||
            !record.VaultKeyId.StartsWith("vk_", StringComparison.Ordinal) ||
            record.VaultKeyId.AsSpan(3).ContainsAnyExcept(
                "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ_-"))
            throw new ArgumentException("Mobile vault-key identifier is invalid.", paramName);
    }

    /// <summary>
    /// Two records count as the same key only when epoch, identifier and key bytes all match, and
    /// FixedTimeEquals returns false for arrays of different lengths.
    /// </summary>
    private static bool SameKey(MobileVaultKeyRecord left, MobileVaultKeyRecord right) =>
        left.RotationEpoch == right.RotationEpoch &&
        string.Equals(left.VaultKeyId, right.VaultKeyId, StringComparison.Ordinal) &&
        CryptographicOperations.FixedTimeEquals(left.VaultKey, right.VaultKey);
}

/// <summary>
/// Public record carrying only display fields and two readiness flags, with no household, token,
/// relay URL, signing keys, offer or vault key.
/// </summary>
public sealed record MobilePairingSessionView(
    string PairingId,
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAtUtc,
    string QrPayloadJson,
    string QrSvgDataUri,
    bool PhoneRevealReceived,
    bool SasReady);

internal sealed record MobilePairingSession(
    string PairingId,
    string HouseholdId,
    string DeviceId,
    string DeviceName,
    string DeviceToken,
    string RelayBaseUrl,
    DateTimeOffset CreatedAtUtc,
    MobilePairingDesktopOffer Offer,
    byte[] HeadSigningPublicKey,
    byte[] WrapSigningPublicKey,
    MobileVaultKeyRecord LockedVaultKey,
    string QrPayloadJson,
    string QrSvgDataUri)
{
    /// <summary>
    /// These four properties are settable, unlike the positional members, so pairing progress can
    /// be recorded on the same session instance.
    /// </summary>
    public MobilePairingPhoneReveal? PhoneReveal { get; set; }
    public MobilePairingResult? PairingResult { get; set; }
    public bool OpeningPosted { get; set; }
    public MobilePairingStage Stage { get; set; }
}
