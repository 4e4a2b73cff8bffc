using ZenviVia.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Reads/writes the encrypted license.dat file in the home data folder,
/// falling back to (and migrating) the legacy plaintext license.json.
/// </summary>
public class LicenseService
{
    private readonly LicenseInfo _info;
    private readonly string _plaintextPath;
    private readonly string _encryptedPath;
    private readonly ILogger<LicenseService>? _log;
    /// <summary>
    /// Null when built through the first constructor; save and clear then run without waiting on
    /// mobile sync.
    /// </summary>
    private readonly MobileSyncMutationGate? _mobileSyncMutationGate;
    // Guards _info. Held only around the load/copy/save of the license files,
    // never around a network call.
    private readonly object _infoGate = new();

    public LicenseService(DataService data, ILogger<LicenseService>? log = null)
        : this(data, log, migrateOnLoad: true) { }

    public LicenseService(DataService data, MobileSyncMutationGate mobileSyncMutationGate,
        ILogger<LicenseService>? log = null, LegacyMigrationRecoveryGate? migration = null)
        : this(data, log, migration?.Blocking != true)
    {
        _mobileSyncMutationGate = mobileSyncMutationGate ?? throw new ArgumentNullException(nameof(mobileSyncMutationGate));
    }

    private LicenseService(DataService data, ILogger<LicenseService>? log, bool migrateOnLoad)
    {
        _log = log;
        _plaintextPath = Path.Combine(data.HomeDataFolder, "license.json");
        _encryptedPath = Path.Combine(data.HomeDataFolder, "license.dat");
        // Runs in the constructor, so creating an instance may rewrite license.json into
        // license.dat.
        _info = LoadDurableInfo(migrateOnLoad);
    }

    /// <summary>
    /// True when a license is saved on disk. Read from disk by a fresh instance
    /// that does not migrate the legacy plaintext file.
    /// </summary>
    public static bool HasSavedKey(DataService data) =>
        new LicenseService(data, null, migrateOnLoad: false).IsActivated;

    /// <summary>
    /// Each getter rereads the files, so changes written by another instance show up, at the cost
    /// of a disk read and decrypt per call.
    /// </summary>
    public bool IsActivated =>
        !string.IsNullOrWhiteSpace(ReloadFromDisk().LicenseKey);
    public string LicenseKey => ReloadFromDisk().LicenseKey ?? "";
    public string Subdomain => ReloadFromDisk().Subdomain ?? "";
    public string Hostname => ReloadFromDisk().Hostname ?? "";
    public string Email => ReloadFromDisk().Email ?? "";

    /// <summary>
    /// Force a fresh read of the saved license key from disk.
    /// </summary>
    internal string ReloadDurableLicenseKey() => ReloadFromDisk().LicenseKey ?? "";

    /// <summary>
    /// Save a license from the in-app activation form.
    /// Validation is intentionally shallow — the license server returns
    /// authoritative valid/bad_email/license_not_found responses; this just
    /// rejects obvious typos.
    /// </summary>
    public void SaveLicense(string licenseKey, string email)
    {
        licenseKey = (licenseKey ?? "").Trim();
        email = (email ?? "").Trim();
        // Example: "gp_live_" plus 8 to 128 letters, digits, "_" or "-"; "gp_live_abc" fails for
        // being too short.
        if (!Regex.IsMatch(licenseKey, @"^gp_live_[A-Za-z0-9_-]{8,128}$"))
            throw new ArgumentException("That doesn't look like a license key — it starts with gp_live_ followed by letters and digits. Copy it straight from your welcome email.", nameof(licenseKey));
        // Only a rough shape check; 254 is the longest address length allowed by the mail
        // standards.
        if (email.Length == 0 || email.Length > 254 || !email.Contains('@') || email.Contains(' '))
            throw new ArgumentException("Enter the email address you used at checkout — it's in the same welcome email as the key.", nameof(email));

        var gateHeld = false;
        try
        {
            if (_mobileSyncMutationGate != null)
            {
                // Taken before _infoGate and released after it, so the two locks always nest in
                // the same order.
                _mobileSyncMutationGate.Wait();
                gateHeld = true;
            }
            lock (_infoGate)
            {
                // Preserve Subdomain/Hostname if they are already on disk. Those
                // fields are bound to the device, so activating a different key
                // must not force a second device identity.
                CopyInto(_info, LoadDurableInfo(migratePlaintext: false));
                // Only key and email change; Subdomain and Hostname come from the copy above.
                _info.LicenseKey = licenseKey;
                _info.Email = email;
                var json = JsonSerializer.Serialize(_info);
                // Without data protection the license is written as plaintext license.json, and
                // any existing license.dat is left in place and still read first.
                if (DataProtector.IsAvailable)
                {
                    var encrypted = DataProtector.ProtectString(json);
                    // Temp-write + flush + swap, then remove the legacy plaintext — in
                    // that order, so a crash between steps leaves a readable license
                    // file, never an absent one.
                    DurableFile.WriteAllBytesAtomic(_encryptedPath, encrypted);
                    if (File.Exists(_plaintextPath))
                    {
                        // Deleted only after the encrypted write has succeeded, so a failed write
                        // leaves the plaintext copy readable.
                        File.Delete(_plaintextPath);
                    }
                }
                else
                {
                    DurableFile.WriteAllTextAtomic(_plaintextPath, json);
                }
            }
            _log?.LogInformation("License saved from the in-app activation form");
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate!.Release();
        }
    }

    /// <summary>
    /// Delete the saved key and device identity from <c>license.dat</c>, and the
    /// legacy <c>license.json</c> if one is still around. The sibling to
    /// <see cref="SaveLicense"/>. A file that can't be deleted is logged and
    /// skipped; the in-memory key, device identity and email are cleared either way.
    /// </summary>
    public void ClearSavedKey()
    {
        var gateHeld = false;
        try {
            if (_mobileSyncMutationGate != null)
            {
                _mobileSyncMutationGate.Wait();
                gateHeld = true;
            }
            lock (_infoGate)
            {
                // Each file is tried independently; a failure on license.dat does not stop
                // deleting license.json.
                foreach (var path in new[] { _encryptedPath, _plaintextPath })
                {
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch (Exception ex)
                    {
                        _log?.LogWarning(ex, "Couldn't delete {Path} while clearing the saved key", path);
                    }
                }

                // Cleared even if a delete failed, but the next getter rereads disk, so a file
                // that survived will bring the key back.
                _info.LicenseKey = null;
                _info.Subdomain = null;
                _info.Hostname = null;
                _info.Email = null;
            }
            _log?.LogInformation("Saved license key cleared at the user's request");
        }
        finally {
            if (gateHeld)
                _mobileSyncMutationGate!.Release();
        }
    }

    private LicenseInfo ReloadFromDisk()
    {
        lock (_infoGate)
        {
            CopyInto(_info, LoadDurableInfo(migratePlaintext: false));
            // Returns the shared object; callers read one property right away, so a later write
            // can change what they see.
            return _info;
        }
    }

    /// <summary>
    /// Throws if the bytes cannot be unprotected or are not JSON; returns null for a literal JSON
    /// null.
    /// </summary>
    private static LicenseInfo? ReadLicenseFile(byte[] fileBytes) =>
        JsonSerializer.Deserialize<LicenseInfo>(DataProtector.UnprotectString(fileBytes));

    internal static void ThrowIfLicenseFileNotReadableHere(byte[] fileBytes)
    {
        // Also propagates any decrypt or parse exception, so a file from another machine or user
        // fails here.
        if (ReadLicenseFile(fileBytes) is null)
            throw new InvalidDataException("license.dat does not hold a license record.");
    }

    private static LicenseInfo? ReadPlaintextLicenseJson(string json) =>
        JsonSerializer.Deserialize<LicenseInfo>(json);

    internal static void ThrowIfPlaintextLicenseFileNotReadable(byte[] fileBytes)
    {
        if (ReadPlaintextLicenseJson(System.Text.Encoding.UTF8.GetString(fileBytes)) is null)
            throw new InvalidDataException("license.json does not hold a license record.");
    }

    /// <summary>
    /// Load the license, preferring the encrypted license.dat.
    ///
    /// A malformed or temporarily unreadable license.dat degrades to the
    /// plaintext file (or a not-activated state); loading never overwrites
    /// the encrypted file.
    /// </summary>
    private LicenseInfo LoadDurableInfo(bool migratePlaintext)
    {
        if (File.Exists(_encryptedPath))
        {
            try
            {
                // A JSON null body yields an empty, not-activated record instead of falling back
                // to license.json.
                return ReadLicenseFile(DurableFile.ReadAllBytesShared(_encryptedPath))
                    ?? new LicenseInfo();
            }
            catch (Exception ex)
            {
                // Any failure falls through to the plaintext file; license.dat is left untouched
                // for a later attempt.
                _log?.LogWarning(ex, "license.dat unreadable; falling back to license.json if present");
            }
        }

        // Encrypted file absent or unreadable: read the legacy plaintext file
        // as-is, and migrate it to the encrypted file only when asked to.
        if (File.Exists(_plaintextPath))
        {
            try
            {
                var json = System.Text.Encoding.UTF8.GetString(
                    DurableFile.ReadAllBytesShared(_plaintextPath));
                // Parsed before migrating, so the returned info does not depend on whether
                // migration succeeded.
                var info = ReadPlaintextLicenseJson(json) ?? new LicenseInfo();
                if (migratePlaintext)
                    TryMigrateToEncrypted(json);
                return info;
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "license.json malformed; treating as not-activated");
                // Returns without migrating, so a malformed plaintext file is never copied into
                // license.dat.
                return new LicenseInfo();
            }
        }

        return new LicenseInfo();
    }

    /// <summary>
    /// Replaces every field, including with nulls, so the in-memory record always mirrors the file
    /// just read.
    /// </summary>
    private static void CopyInto(LicenseInfo target, LicenseInfo source)
    {
        target.LicenseKey = source.LicenseKey;
        target.Subdomain = source.Subdomain;
        target.Hostname = source.Hostname;
        target.Email = source.Email;
    }

    /// <summary>
    /// license.json → license.dat carry-forward, so the license is encrypted
    /// at rest from the first launch instead of waiting for a save.
    /// Idempotent and best-effort: on any failure the plaintext file remains
    /// the readable copy and the next load retries.
    /// </summary>
    private void TryMigrateToEncrypted(string plaintextJson)
    {
        // Without data protection the plaintext file stays as the only copy.
        if (!DataProtector.IsAvailable) return;
        try
        {
            // Temp-write + flush + swap, then remove the legacy plaintext: the
            // license must read as ABSENT (soft not-activated) or PRESENT —
            // never break — across any crash point mid-migration.
            var encrypted = DataProtector.ProtectString(plaintextJson);
            // Writes the original JSON text unchanged, so the encrypted copy holds exactly what
            // license.json held.
            DurableFile.WriteAllBytesAtomic(_encryptedPath, encrypted);
            // If this delete fails, both files remain; license.dat is read first, so the migration
            // is not repeated.
            File.Delete(_plaintextPath);
            _log?.LogInformation("license.json migrated to encrypted license.dat ({Bytes} bytes)", encrypted.Length);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "license.json → license.dat migration failed");
        }
    }

    /// <summary>
    /// The JSON names are the on-disk format for both files; renaming one makes existing licenses
    /// load as empty.
    /// </summary>
    private class LicenseInfo
    {
        [JsonPropertyName("license_key")] public string? LicenseKey { get; set; }
        [JsonPropertyName("subdomain")] public string? Subdomain { get; set; }
        [JsonPropertyName("hostname")] public string? Hostname { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}
