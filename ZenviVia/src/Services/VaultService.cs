using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The household secret vault: a passphrase plus a Kit Code sealing a small
/// vault of entries inside <c>household-vault.dat</c>. The Kit Code is either
/// typed in or read from this device's protected local copy.
///
/// <code>
///   vault-key.json       { version, salt(16B b64), wrappedDek(b64) }
///   vault-kit.dat        DPAPI(kit) — device-only convenience copy of the Kit Code
///   household-vault.dat  versioned frame over JSON entries under the DEK
///   KEK = HKDF-Expand(HMAC-SHA256(Argon2id(passphrase, salt), kitSecret),
///                     info "gpm-household-vault-wrap-v1")
///   kitSecret = HKDF(kit bytes, info "gpm-vault-kit-v1")
/// </code>
///
/// Locking model: the DEK lives only in memory and is dropped after 15 minutes
/// without a touch.
/// </summary>
public sealed class VaultService
{
    /// <summary>
    /// The three file names are the on-disk layout. IsCreated looks only at the marker, so a store
    /// file without a marker reads as no vault.
    /// </summary>
    public const string MarkerFile = "vault-key.json";
    public const string KitFile = "vault-kit.dat";
    public const string StoreFile = "household-vault.dat";

    /// <summary>
    /// WrapInfo is both the HKDF info for the KEK and the AAD of the wrapped DEK. Changing it,
    /// KitExpandInfo or StoreAad leaves every existing marker or store unopenable.
    /// </summary>
    private const string WrapInfo = "gpm-household-vault-wrap-v1";
    private const string KitExpandInfo = "gpm-vault-kit-v1";
    private const string StoreAad = "gpm-household-vault-store-v1";
    private const byte StoreVersion = 1;
    /// <summary>
    /// 20 bytes = 160 bits = exactly 32 base32 chars, so there is no partial last char, and
    /// TryParseKitCode expects 32 + 2 check chars = 34.
    /// </summary>
    private const int KitCodeBytes = 20; // → 32 Crockford base32 chars, shown as 8 groups of 4

    /// <summary>Time with no sealed-secret request before the vault relocks.</summary>
    private const int RelockMinutes = 15;

    private readonly DataService _data;
    private readonly object _gate = new();
    private byte[]? _dek;
    private DateTime _lastTouchUtc = DateTime.MinValue;

    /// <summary>
    /// A freshly generated Kit Code, held until the app takes it to show it once.
    /// Cleared when taken.
    /// </summary>
    private string? _pendingSheetCode;

    /// <summary>
    /// Clock for the idle timeout — DateTime.UtcNow in production, replaceable
    /// by tests to advance lock timeouts without sleeping.
    /// </summary>
    public Func<DateTime> UtcNow = () => DateTime.UtcNow;

    private const string Base32Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ0123456789"; // Crockford, no I/L/O/U

    public VaultService(DataService data) => _data = data;

    private string PathOf(string file) => Path.Combine(_data.DataFolder, file);

    /// <summary>True once <see cref="Create"/> has sealed a vault in this data folder.</summary>
    public bool IsCreated => File.Exists(PathOf(MarkerFile));

    /// <summary>
    /// True when the vault is unlocked AND the idle window has not elapsed.
    /// An expired idle lock wipes the DEK here.
    /// </summary>
    public bool IsUnlocked
    {
        get
        {
            lock (_gate)
            {
                if (_dek is null)
                    return false;
                // Checked on read, so an expired session is wiped even if nothing calls Touch or
                // Relock.
                if (IdleExpired)
                {
                    RelockCore();
                    return false;
                }
                return true;
            }
        }
    }

    /// <summary>
    /// While locked, the touch time is DateTime.MinValue, so this stays true until Create or Unlock
    /// sets it. The comparison is strict: exactly 15 idle minutes still counts as open.
    /// </summary>
    private bool IdleExpired => UtcNow() - _lastTouchUtc > TimeSpan.FromMinutes(RelockMinutes);

    /// <summary>
    /// True when this device's Kit Code is stored in a form it can actually read
    /// back. An inspection only: nothing is rewritten.
    /// </summary>
    public bool LocalKitAvailable
    {
        get
        {
            if (!DataProtector.IsAvailable || !File.Exists(PathOf(KitFile)))
                return false;
            try
            {
                // Decrypting is the only way to learn whether DPAPI can still read this copy; the
                // bytes themselves are discarded.
                DataProtector.Unprotect(File.ReadAllBytes(PathOf(KitFile)));
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Records that a sealed entry was read or edited, advancing the idle clock.
    /// Relocks if the idle window already elapsed; no-op when already locked.
    /// </summary>
    public void Touch()
    {
        lock (_gate)
        {
            if (_dek is null)
                return;
            // A late touch never revives an expired session; the DEK is wiped instead.
            if (IdleExpired)
            {
                RelockCore();
                return;
            }
            _lastTouchUtc = UtcNow();
        }
    }

    /// <summary>
    /// Drops the DEK so memory can't keep being read back.
    /// </summary>
    public void Relock()
    {
        lock (_gate)
            RelockCore();
    }

    /// <summary>
    /// The freshly generated Kit Code awaiting its first disclosure, or null.
    /// Non-destructive.
    /// </summary>
    public string? PeekPendingSheetCode()
    {
        lock (_gate)
            return _pendingSheetCode;
    }

    /// <summary>
    /// Takes the freshly generated Kit Code — one-shot by design: it is cleared
    /// as it is returned.
    /// </summary>
    public string? TakePendingSheetCode()
    {
        lock (_gate)
        {
            var code = _pendingSheetCode;
            _pendingSheetCode = null;
            return code;
        }
    }

    private void RelockCore()
    {
        // Zero the array before dropping the reference so the key bytes don't stay in memory until
        // collection.
        if (_dek is not null)
            CryptographicOperations.ZeroMemory(_dek);
        _dek = null;
        // MinValue keeps IdleExpired true for as long as the vault is locked.
        _lastTouchUtc = DateTime.MinValue;
    }

    // ------------------------------------------------------------------
    // Create / unlock
    // ------------------------------------------------------------------

    /// <summary>
    /// First-time setup: generates the Kit Code, wraps a fresh DEK under the
    /// passphrase, and opens the vault. Returns the Kit Code for the operator,
    /// formatted for hand-copying.
    /// </summary>
    public string Create(string passphrase)
    {
        // Throws for short passphrases before taking the lock, unlike Unlock, which only returns
        // false for an empty one.
        ValidatePassphrase(passphrase);
        lock (_gate)
        {
            if (IsCreated)
                throw new InvalidOperationException("The vault is already sealed.");

            var kitBytes = RandomNumberGenerator.GetBytes(KitCodeBytes);
            var kitSecret = ExpandKit(kitBytes);
            var dek = RandomNumberGenerator.GetBytes(32);

            // The marker is written first, and once it exists IsCreated is true. Without DPAPI no
            // local copy is written, so the returned code is the only way to unlock, and
            // ChangePassphrase, RegenerateKit and VerifyPassphrase return false on this device.
            WriteMarker(WrapDek(passphrase, kitSecret, dek));
            StoreLocalKit(kitBytes);

            _dek = dek; // create keeps the session open
            _lastTouchUtc = UtcNow();
            // Kept for PeekPendingSheetCode and TakePendingSheetCode as well as returned here.
            _pendingSheetCode = FormatKitCode(kitBytes);
            return _pendingSheetCode;
        }
    }

    /// <summary>
    /// Derives the vault key from the passphrase and either the typed Kit Code
    /// or, when none is given, this device's stored one.
    /// </summary>
    public bool Unlock(string passphrase, string? kitCode = null)
    {
        if (string.IsNullOrEmpty(passphrase))
            return false;

        lock (_gate)
        {
            // An open, unexpired session returns true without deriving anything from the
            // passphrase, and it refreshes the idle clock.
            if (_dek is not null)
            {
                if (!IdleExpired)
                {
                    _lastTouchUtc = UtcNow();
                    return true;
                }
                RelockCore();
            }

            var marker = ReadMarker();
            if (marker is null)
                return false;

            byte[]? kitSecret = null;
            try
            {
                // A typed Kit Code takes precedence over the stored one. A malformed code fails
                // here, before the costly Argon2 step.
                if (kitCode is not null)
                {
                    if (!TryParseKitCode(kitCode, out var typedKit))
                        return false;
                    kitSecret = ExpandKit(typedKit);
                }
                else
                {
                    var localKit = LoadLocalKit();
                    if (localKit is null)
                        return false;
                    kitSecret = ExpandKit(localKit);
                    CryptographicOperations.ZeroMemory(localKit);
                }
                var kek = DeriveKek(passphrase, kitSecret, Convert.FromBase64String(marker.SaltB64));
                // The version check is on the wrapped frame; marker.Version is not read. Any
                // exception from base64, derivation or unwrapping ends in the catch as false.
                _dek = AesGcmEnvelope.DecryptVersioned(kek, Convert.FromBase64String(marker.WrappedDekB64),
                    v => v == StoreVersion, _ => Encoding.UTF8.GetBytes(WrapInfo));
                _lastTouchUtc = UtcNow();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try.
                if (kitSecret is not null)
                    CryptographicOperations.ZeroMemory(kitSecret);
            }
        }
    }

    /// <summary>
    /// Re-wraps the same DEK under a new passphrase; entries are untouched.
    /// Returns false if the vault isn't open, the current passphrase is wrong,
    /// or no local Kit Code is readable.
    /// </summary>
    public bool ChangePassphrase(string current, string newPassphrase)
    {
        // The new passphrase is validated first and throws rather than returning false.
        ValidatePassphrase(newPassphrase);

        lock (_gate)
        {
            if (!IsUnlocked || _dek is null)
                return false;
            if (!VerifyAgainstMarker(current))
                return false;

            // Only the device's stored Kit Code is used here, so a session opened with a typed
            // code alone cannot change the passphrase.
            var kitBytes = LoadLocalKit();
            if (kitBytes is null)
                return false;
            var kitSecret = ExpandKit(kitBytes);
            CryptographicOperations.ZeroMemory(kitBytes);

            try
            {
                // Only the marker changes: same DEK, new salt. The store stays readable with no
                // re-encryption.
                WriteMarker(WrapDek(newPassphrase, kitSecret, _dek));
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(kitSecret);
            }
        }
    }

    /// <summary>
    /// Issues a fresh Kit Code and returns it formatted; null if the vault
    /// isn't open or the passphrase is wrong.
    /// </summary>
    public string? RegenerateKit(string passphrase)
    {
        lock (_gate)
        {
            if (!IsUnlocked || _dek is null)
                return null;
            if (!VerifyAgainstMarker(passphrase))
                return null;

            // A new kit secret means a new KEK. After WriteMarker the previous Kit Code no longer
            // unwraps the DEK, while the passphrase stays the same.
            var kitBytes = RandomNumberGenerator.GetBytes(KitCodeBytes);
            var kitSecret = ExpandKit(kitBytes);
            WriteMarker(WrapDek(passphrase, kitSecret, _dek));
            StoreLocalKit(kitBytes);
            _pendingSheetCode = FormatKitCode(kitBytes);
            return _pendingSheetCode;
        }
    }

    /// <summary>
    /// Reads this device's stored Kit Code, formatted; false when none is readable.
    /// </summary>
    public bool TryGetLocalKitCode(out string kitCode)
    {
        kitCode = "";
        var kitBytes = LoadLocalKit();
        if (kitBytes is null)
            return false;
        kitCode = FormatKitCode(kitBytes);
        CryptographicOperations.ZeroMemory(kitBytes);
        return true;
    }

    // ------------------------------------------------------------------
    // Verify passphrase
    // ------------------------------------------------------------------

    /// <summary>
    /// True when the vault is unlocked and the passphrase re-derives the KEK
    /// that unwraps the marker's DEK to the in-memory DEK.
    /// </summary>
    public bool VerifyPassphrase(string passphrase)
    {
        if (string.IsNullOrEmpty(passphrase))
            return false;

        lock (_gate)
        {
            if (!IsUnlocked)
                return false;
            return VerifyAgainstMarker(passphrase);
        }
    }

    /// <summary>
    /// SHA-256 over the on-disk marker and store files: Content hashes both
    /// file hashes together, Marker is the marker file's own hash. A missing
    /// file contributes an empty hash; Marker is empty when the marker is absent.
    /// </summary>
    public VaultFileFingerprints GetFileFingerprints()
    {
        lock (_gate)
        {
            var markerPath = PathOf(MarkerFile);
            var storePath = PathOf(StoreFile);
            // Each hash is 32 bytes or empty, so Content hashes 64, 32 or 0 bytes depending on
            // which files exist.
            byte[] marker = File.Exists(markerPath)
                ? SHA256.HashData(File.ReadAllBytes(markerPath))
                : Array.Empty<byte>();
            byte[] store = File.Exists(storePath)
                ? SHA256.HashData(File.ReadAllBytes(storePath))
                : Array.Empty<byte>();
            return new VaultFileFingerprints(
                Convert.ToHexString(SHA256.HashData(marker.Concat(store).ToArray())),
                marker.Length == 0 ? "" : Convert.ToHexString(marker));
        }
    }

    /// <summary>
    /// True when the passphrase + this PC's local Kit Code re-derive the KEK
    /// that unwraps the marker's DEK to the in-memory DEK. Memory-hard.
    /// </summary>
    private bool VerifyAgainstMarker(string passphrase)
    {
        var marker = ReadMarker();
        var kitBytes = LoadLocalKit();
        var kitSecret = kitBytes is null ? null : ExpandKit(kitBytes);
        if (kitBytes is not null)
            CryptographicOperations.ZeroMemory(kitBytes);
        // Requires the stored local kit, so a setup without one always fails verification.
        if (marker is null || kitSecret is null || _dek is null)
            return false;
        try
        {
            var kek = DeriveKek(passphrase, kitSecret, Convert.FromBase64String(marker.SaltB64));
            var dek = AesGcmEnvelope.DecryptVersioned(kek, Convert.FromBase64String(marker.WrappedDekB64),
                v => v == StoreVersion, _ => Encoding.UTF8.GetBytes(WrapInfo));
            // Compares against the live DEK rather than trusting a successful unwrap alone, so a
            // marker wrapping a different DEK does not verify. The comparison is constant-time.
            var ok = CryptographicOperations.FixedTimeEquals(dek, _dek);
            CryptographicOperations.ZeroMemory(dek);
            return ok;
        }
        catch
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kitSecret);
        }
    }

    // ------------------------------------------------------------------
    // Entries
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the sealed entries; an empty list when there is no store yet.
    /// </summary>
    public IReadOnlyList<VaultEntry> LoadEntries()
    {
        lock (_gate)
        {
            if (!IsUnlocked || _dek is null)
                throw new InvalidOperationException("Unlock the vault before reading sealed entries.");

            var storePath = PathOf(StoreFile);
            if (!File.Exists(storePath))
                return Array.Empty<VaultEntry>();

            var file = File.ReadAllBytes(storePath);
            var json = AesGcmEnvelope.DecryptVersioned(_dek, file,
                v => v == StoreVersion, _ => Encoding.UTF8.GetBytes(StoreAad));
            // The result is ordered by section rank, then by title ignoring case, not in stored
            // order. A JSON null yields an empty list.
            return (JsonSerializer.Deserialize<List<VaultEntry>>(json) ?? new List<VaultEntry>())
                .OrderBy(e => HandoffSectionRankFor(e.Section))
                .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public void SaveEntries(IEnumerable<VaultEntry> entries)
    {
        lock (_gate)
        {
            if (!IsUnlocked || _dek is null)
                throw new InvalidOperationException("Unlock the vault before writing sealed entries.");

            // Entries are written in the order given; only LoadEntries sorts.
            var json = JsonSerializer.SerializeToUtf8Bytes(entries.ToList(), JsonOpts);
            // A fresh random 12-byte nonce on every save, because reusing a nonce under the same
            // AES-GCM key breaks its confidentiality.
            var sealed_ = AesGcmEnvelope.EncryptVersioned(_dek, StoreVersion, json, Encoding.UTF8.GetBytes(StoreAad),
                RandomNumberGenerator.GetBytes(12));
            DurableFile.WriteAllBytesAtomic(PathOf(StoreFile), sealed_);
        }
    }

    private static int HandoffSectionRankFor(string section)
        => DataService.HandoffSectionRank(section);

    // ------------------------------------------------------------------
    // Crypto
    // ------------------------------------------------------------------

    // The wrap KEK: memory-hard derivation from the passphrase, bound to the
    // Kit-Code-derived secret with HMAC, then expanded with HKDF.
    private static byte[] DeriveKek(string passphrase, byte[] kitSecret, byte[] salt)
    {
        using var argon = new Konscious.Security.Cryptography.Argon2id(Encoding.UTF8.GetBytes(passphrase));
        argon.Salt = salt;
        // Konscious takes MemorySize in KiB: 65536 KiB = 64 MiB. These three values are built into
        // every existing marker, and changing any of them stops existing vaults from opening.
        argon.MemorySize = 65536; // 64 MB
        argon.Iterations = 3;
        argon.DegreeOfParallelism = 2;
        var derived = argon.GetBytes(32);
        // HMAC keyed by the Argon2 output over the kit secret, so the KEK needs both the
        // passphrase and the Kit Code.
        var bound = HMACSHA256.HashData(derived, kitSecret);
        CryptographicOperations.ZeroMemory(derived);
        return HKDF.Expand(HashAlgorithmName.SHA256, bound, 32, Encoding.UTF8.GetBytes(WrapInfo));
    }

    private static byte[] ExpandKit(byte[] kitBytes)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, kitBytes, 32,
            info: Encoding.UTF8.GetBytes(KitExpandInfo));

    private VaultMarker WrapDek(string passphrase, byte[] kitSecret, byte[] dek)
    {
        // A fresh salt on every wrap, so each rewritten marker differs even for the same DEK and
        // passphrase.
        var salt = RandomNumberGenerator.GetBytes(16);
        var kek = DeriveKek(passphrase, kitSecret, salt);
        var sealed_ = AesGcmEnvelope.EncryptVersioned(kek, StoreVersion, dek, Encoding.UTF8.GetBytes(WrapInfo),
            RandomNumberGenerator.GetBytes(12));
        return new VaultMarker
        {
            Version = StoreVersion,
            SaltB64 = Convert.ToBase64String(salt),
            WrappedDekB64 = Convert.ToBase64String(sealed_),
        };
    }

    // ------------------------------------------------------------------
    // Kit Code formatting: Crockford base32, 4-char groups + 2-char check
    // ------------------------------------------------------------------

    /// <summary>Formats the 20 raw bytes as "XXXX-XXXX-…-XXXX-CC" (8 groups of 4 plus a 2-char check).</summary>
    public static string FormatKitCode(byte[] kitBytes)
    {
        // 20 bytes become 32 chars in 8 groups of 4, plus "-" and 2 check chars, 42 chars in all.
        // The check is the first 10 bits of SHA-256 over the raw bytes.
        var raw = ToBase32(kitBytes);          // 32 chars
        var check = ToBase32(SHA256.HashData(kitBytes)).Substring(0, 2);
        return string.Join("-", Enumerable.Range(0, 8).Select(i => raw.Substring(i * 4, 4))) + "-" + check;
    }

    /// <summary>
    /// Parses a typed Kit Code into the 20 raw bytes, ignoring separators and
    /// case, and rejecting a bad check pair.
    /// </summary>
    public static bool TryParseKitCode(string? code, out byte[] kitBytes)
    {
        kitBytes = Array.Empty<byte>();
        // Keeping only letters and digits drops hyphens and spaces. I, L, O and U are outside the
        // alphabet, so TryFromBase32 fails on them.
        var cleaned = new string((code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // 20 * 8 / 5 + 2 = 34: 32 data chars plus 2 check chars.
        if (cleaned.Length != KitCodeBytes * 8 / 5 + 2)
            return false;
        var rawPart = cleaned.Substring(0, cleaned.Length - 2);
        var checkPart = cleaned.Substring(cleaned.Length - 2);
        if (!TryFromBase32(rawPart, out var raw) || raw.Length != KitCodeBytes)
            return false;
        var expectedCheck = ToBase32(SHA256.HashData(raw)).Substring(0, 2);
        // checkPart is always 2 chars here, so this is an exact match. A random typo slips past
        // the check about 1 time in 1024 (32 × 32).
        if (!expectedCheck.StartsWith(checkPart, StringComparison.Ordinal))
            return false;
        kitBytes = raw;
        return true;
    }

    /// <summary>
    /// Crockford base32 without padding.
    /// </summary>
    private static string ToBase32(byte[] bytes)
    {
        var sb = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bitsLeft = 0;
        foreach (var b in bytes)
        {
            // Only the low bits of buffer are ever read, so bits shifted past the width of int do
            // not matter.
            buffer = (buffer << 8) | b;
            bitsLeft += 8;
            while (bitsLeft >= 5)
            {
                bitsLeft -= 5;
                sb.Append(Base32Alphabet[(buffer >> bitsLeft) & 31]);
            }
        }
        // Pads a partial last group with zero bits. This never happens for 20-byte kits; for the
        // 32-byte hash it only affects chars past the 2 used.
        if (bitsLeft > 0)
            sb.Append(Base32Alphabet[(buffer << (5 - bitsLeft)) & 31]);
        return sb.ToString();
    }

    private static bool TryFromBase32(string raw, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        int buffer = 0, bitsLeft = 0;
        var result = new List<byte>(raw.Length * 5 / 8);
        foreach (var ch in raw)
        {
            var idx = Base32Alphabet.IndexOf(ch);
            if (idx < 0)
                return false;
            buffer = (buffer << 5) | idx;
            bitsLeft += 5;
            // Fewer than 8 leftover bits at the end are dropped. 32 chars give exactly 20 bytes;
            // other lengths are rejected by the caller's length check.
            if (bitsLeft >= 8)
            {
                bitsLeft -= 8;
                result.Add((byte)((buffer >> bitsLeft) & 0xFF));
            }
        }
        bytes = result.ToArray();
        return true;
    }

    // ------------------------------------------------------------------
    // Marker / kit file I/O
    // ------------------------------------------------------------------

    private VaultMarker? ReadMarker()
    {
        try
        {
            var p = PathOf(MarkerFile);
            // Unreadable or malformed marker JSON reads as no marker, which Unlock reports as
            // false.
            return File.Exists(p) ? JsonSerializer.Deserialize<VaultMarker>(File.ReadAllText(p)) : null;
        }
        catch
        {
            return null;
        }
    }

    private void WriteMarker(VaultMarker marker)
        => DurableFile.WriteAllTextAtomic(PathOf(MarkerFile), JsonSerializer.Serialize(marker, JsonOpts));

    private void StoreLocalKit(byte[] kitBytes)
    {
        // Device-only convenience. Never fatal: write it only when DPAPI is
        // available, and treat a cryptographic refusal as "no local kit"
        // rather than failing create or regenerate.
        if (!DataProtector.IsAvailable)
            return;
        byte[] protectedKit;
        try
        {
            protectedKit = DataProtector.Protect(kitBytes);
        }
        catch (CryptographicException)
        {
            return;
        }
        DurableFile.WriteAllBytesAtomic(PathOf(KitFile), protectedKit);
    }

    private byte[]? LoadLocalKit()
    {
        try
        {
            var p = PathOf(KitFile);
            // Any DPAPI or file failure reads as no local kit.
            return DataProtector.IsAvailable && File.Exists(p) ? DataProtector.Unprotect(File.ReadAllBytes(p)) : null;
        }
        catch
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static void ValidatePassphrase(string passphrase)
    {
        // Length counts UTF-16 code units, so the minimum is 8 of those.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 8)
            throw new ArgumentException("The family passphrase needs at least 8 characters.", nameof(passphrase));
    }
}

public sealed class VaultMarker
{
    public int Version { get; set; } = 1;
    public string SaltB64 { get; set; } = "";
    public string WrappedDekB64 { get; set; } = "";
}

/// <summary>
/// Fingerprints of the vault files: <see cref="Content"/> covers the marker and
/// the store together, <see cref="Marker"/> the marker file alone.
/// </summary>
public sealed record VaultFileFingerprints(string Content, string Marker);

public sealed class VaultEntry
{
    public int Id { get; set; }
    public string Section { get; set; } = "Access";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    // The checklist form's notes also bind here; a blank one stays "" rather than a missing required field.
    [System.ComponentModel.DataAnnotations.DisplayFormat(ConvertEmptyStringToNull = false)] public string Notes { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
}
