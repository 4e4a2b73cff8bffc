using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVia.Core.Models;
using Konscious.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Example-data sentinel: true when this Data folder has been loaded from demo/sample-data, so other
    /// surfaces can label everything as "(example)" until the folder is reset for the real household.
    /// Keyed on <c>demo-household.txt</c>; removed by <see cref="ClearDemoData"/>.
    /// </summary>
    public bool IsDemoData()
    {
        try
        {
            // The marker file alone decides; its contents are not read here.
            if (File.Exists(Path.Combine(_dataFolder, "demo-household.txt")))
            {
                return true;
            }

            // No marker: a partners.csv whose first real partner row names Acme still reads as example data.
            string partnersPath = Path.Combine(_dataFolder, "partners.csv");
            if (!File.Exists(partnersPath))
            {
                return false;
            }
            foreach (string raw in File.ReadLines(partnersPath))
            {
                string line = raw.TrimStart();
                // Skips blank lines, comments and the header row so the first real partner row is
                // the one tested.
                if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("PartnerId", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string[] cells = line.Split(',');
                // A row without a second column ends the check as not-example instead of moving to
                // the next row.
                if (cells.Length < 2)
                {
                    return false;
                }
                // Splits the name cell on whitespace and matches whole words, so "Acme Corp"
                // matches but "Acmeville" does not.
                return cells[1].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Any(tok => tok.Equals("Acme", StringComparison.OrdinalIgnoreCase));
            }
            // Only header, comment or blank lines were found.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Id of the loaded household from this folder's marker, or null when no recognizable marker.</summary>
    public string? CurrentDemoHouseholdId()
    {
        try
        {
            string markerFile = Path.Combine(_dataFolder, "demo-household.txt");
            if (!File.Exists(markerFile))
            {
                return null;
            }
            foreach (string raw in File.ReadLines(markerFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("id=", StringComparison.OrdinalIgnoreCase))
                {
                    string id = line[3..].Trim();
                    // An id not in DemoHouseholds.All yields null, so a stale or edited marker is
                    // not trusted as a household id.
                    return DemoHouseholds.All.Any(h => h.Id == id) ? id : null;
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the data folder should offer to load demo data: this install isn't request-scoped to a
    /// partner, the folder isn't already example data, and a bundled demo payload exists.
    /// </summary>
    public bool ShouldOfferDemoLoad()
    {
        // FindDemoSourceFolder(null) checks that the default household's payload exists.
        return !IsRequestScopedToPartner && !IsDemoData() && FindDemoSourceFolder(null) != null;
    }

    /// <summary>True when the folder holds real household data beyond the example-data fingerprint, empty header-only CSVs, and optionally the built-in category seed.</summary>
    public bool HasUserData(bool ignoreAppSeededDefaults = false)
    {
        if (IsDemoData())
        {
            // Checked first so a demo folder never reports user data, even with populated CSVs.
            return false; // whole folder is example data; never "user"
        }
        try
        {
            if (!Directory.Exists(_dataFolder))
            {
                return false;
            }
            // Null when no demo payload is found; then every file is weighed, not just demo
            // basenames.
            HashSet<string>? demoNames = DemoCanonicalFileNames();
            foreach (string path in Directory.GetFiles(_dataFolder))
            {
                string fileName = Path.GetFileName(path);
                // Example-data marker file: carries no household data, so its presence alone must
                // not count as user data.
                if (string.Equals(fileName, "demo-household.txt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // First-run default category list.
                if (ignoreAppSeededDefaults && string.Equals(fileName, "categories.csv", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // When the example-data payload is known, only its basenames are weighed.
                if (demoNames is not null && !demoNames.Contains(fileName))
                {
                    continue;
                }
                string ext = Path.GetExtension(fileName).ToLowerInvariant();
                // A CSV counts only with at least two non-comment lines, a header plus one row;
                // header-only shells are ignored.
                if (ext == ".csv")
                {
                    if (!HasDataRows(path))
                    {
                        continue;
                    }
                    return true;
                }
                // Other known extensions count as soon as they exist, whatever their size.
                if (ext == ".md" || ext == ".txt" || ext == ".json" || ext == ".png")
                {
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>True when every file in the folder is explore/header footprint we wipe — no real ledger rows or user notes.</summary>
    public bool IsFolderPristineForExplore()
    {
        try
        {
            if (!Directory.Exists(_dataFolder))
            {
                return true;
            }
            foreach (string path in Directory.GetFiles(_dataFolder))
            {
                string fileName = Path.GetFileName(path);
                if (string.Equals(fileName, "demo-household.txt", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (ExploreFurnitureFileNames.Contains(fileName))
                {
                    continue;
                }
                // Empty placeholder CSVs stay in the clearable set without counting as household
                // content; rows with real data still block.
                if (Path.GetExtension(fileName).Equals(".csv", StringComparison.OrdinalIgnoreCase) && !HasDataRows(path))
                {
                    continue;
                }
                return false;
            }
            // Any file in any subfolder, at any depth, blocks the pristine state.
            foreach (string sub in Directory.GetDirectories(_dataFolder))
            {
                if (Directory.EnumerateFiles(sub, "*", SearchOption.AllDirectories).Any())
                {
                    return false;
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Basenames of everything in the bundled example-data copy (excluding never-in-demo content), for Reset to remove without guessing.</summary>
    private HashSet<string>? DemoCanonicalFileNames()
    {
        // Null here lets callers refuse to delete anything when the payload list can't be known.
        string? src = FindDemoRoot();
        if (src == null)
        {
            return null;
        }
        try
        {
            List<string> localFiles = Directory.GetFiles(src).ToList();
            string householdsDir = Path.Combine(src, "households");
            if (Directory.Exists(householdsDir))
            {
                foreach (string sub in Directory.GetDirectories(householdsDir))
                {
                    // Includes files from every household set folder, so a switch between
                    // households can still recognize the other set's files.
                    localFiles.AddRange(Directory.GetFiles(sub));
                }
            }
            var names = new HashSet<string>(
                localFiles.Select(f => Path.GetFileName(f)).Where(f => IsDemoDataFileName(f) && !NeverDemoFileNames.Contains(f)),
                StringComparer.OrdinalIgnoreCase);
            return names;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the file has at least two non-blank, non-comment lines, read as a header and one
    /// data row; an unreadable file counts as having none.
    /// </summary>
    private static bool HasDataRows(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            int lineCount = 0;
            foreach (string line in File.ReadLines(path))
            {
                string trimmed = line.TrimStart();
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                {
                    continue;
                }

                lineCount++;
                // Stops at the second line so large files are not read to the end.
                if (lineCount >= 2)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Where the demo data lives, or null if it can't be located. Probes in order:
    /// explicit override (tests) → ZENVIVIA_ASSET_ROOT env (tests) → a demo-data folder beside the
    /// running assembly → walking up from the base directory (dev/test runs).
    /// </summary>
    private string? FindDemoRoot()
    {
        // When an override is set, the other probes are never tried, even if the override folder
        // is gone.
        if (_demoSourceRootOverride != null)
        {
            // A pinned root (unit tests) never auto-discovers. Return it only if it still exists,
            // else "no payload".
            return Directory.Exists(_demoSourceRootOverride) ? _demoSourceRootOverride : null;
        }
        string? assetRoot = Environment.GetEnvironmentVariable("ZENVIVIA_ASSET_ROOT");
        if (!string.IsNullOrWhiteSpace(assetRoot))
        {
            string candidate = Path.Combine(assetRoot, "demo-data");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        string beside = Path.Combine(AppContext.BaseDirectory, "demo-data");
        if (Directory.Exists(beside))
        {
            return beside;
        }
        DirectoryInfo? dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks the base directory and at most five parents, six folders in all.
        for (int i = 0; i < 6 && dir != null; dir = dir.Parent, i++)
        {
            string walked = Path.Combine(dir.FullName, "demo-data");
            if (Directory.Exists(walked))
            {
                return walked;
            }
        }
        return null;
    }

    /// <summary>The bundled folder to copy for this request: the demo root for the default household,
    /// or its <c>households/&lt;subfolder&gt;</c> set folder; null if that payload isn't shipped.</summary>
    public string? FindDemoSourceFolder(string? householdId = null)
    {
        string? root = FindDemoRoot();
        if (root == null)
        {
            return null;
        }
        // An unknown id gives null here, meaning "not shipped".
        DemoHouseholds.Household hh = DemoHouseholds.ById(householdId);
        if (hh is null)
        {
            return null;
        }
        // A household without a subfolder uses the demo root itself.
        if (hh.Subfolder == null)
        {
            return root;
        }
        string sub = Path.Combine(root, "households", hh.Subfolder);
        return Directory.Exists(sub) ? sub : null;
    }

    /// <summary>
    /// Copy the bundled demo data over the data folder, overwriting the shipped shells with populated
    /// history. Only demo data files are copied and never-in-demo entity files are skipped.
    /// </summary>
    public DemoLoadResult LoadDemoIntoDataFolder(string? householdId = null, DateTime? asOf = null) =>
        WithDataWriteLock(() =>
        {
            string? demoRoot = FindDemoRoot();
            string? source = FindDemoSourceFolder(householdId);
            // The root is needed too, because the cleanup below lists owned names from the whole
            // payload.
            if (demoRoot == null || source == null)
            {
                return new DemoLoadResult
                {
                    Success = false,
                    Message = "Could not locate the demo data."
                };
            }

            // Ensure the folder exists rather than gating the write on it.
            if (!Directory.Exists(_dataFolder))
            {
                Directory.CreateDirectory(_dataFolder);
            }

            int copied = 0;
            int skipped = 0;
            List<string> errors = new();
            // Every payload basename (copied or not) is kept out of the cleanup below.
            HashSet<string> payload = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> loaded = new(StringComparer.OrdinalIgnoreCase);
            foreach (string sourcePath in Directory.GetFiles(source))
            {
                string fileName = Path.GetFileName(sourcePath);
                if (!IsLoadableDemoFileName(fileName))
                {
                    skipped++;
                    continue;
                }
                if (NeverDemoFileNames.Contains(fileName))
                {
                    skipped++;
                    continue;
                }
                // Added before the copy, so a file that failed to copy is still not deleted as
                // leftover from another set.
                payload.Add(fileName);
                try
                {
                    File.Copy(sourcePath, Path.Combine(_dataFolder, fileName), overwrite: true);
                    copied++;
                    loaded.Add(fileName);
                }
                catch (Exception ex)
                {
                    errors.Add(fileName);
                    if (_log is { } logger)
                    {
                        logger.LogWarning(ex, "Demo load could not copy {File}", fileName);
                    }
                }
            }

            // Example-data files and explore residue that this payload doesn't carry are removed.
            try
            {
                HashSet<string> owned = DemoCanonicalFileNames() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in Directory.GetFiles(_dataFolder))
                {
                    string fileName = Path.GetFileName(path);
                    bool explore = ExplorePlayResidueFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);
                    // Deletes only owned names or explore residue missing from this payload;
                    // never-in-demo and unknown files are kept.
                    if ((owned.Contains(fileName) || explore) && !payload.Contains(fileName))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch
                        {
                            // Leave the file; the loaded demo is still usable.
                        }
                    }
                }
            }
            catch
            {
                // Folder enumeration failed; demo files are loaded, explore residue is cosmetic.
            }

            // Align the loaded files' chronology to the as-of date.
            DemoChronologyAlignment alignment = AlignLoadedDemoChronology(
                loaded,
                (asOf ?? DateTime.Today).Date);
            foreach (string ae in alignment.Errors)
            {
                // Case-insensitive dedupe, so a file that failed both to copy and to align is
                // counted once.
                if (!errors.Contains(ae, StringComparer.OrdinalIgnoreCase))
                {
                    errors.Add(ae);
                }
            }

            // Caches and SQLite shadows are rebuilt after the files underneath them have been
            // replaced.
            InvalidateLedgerCaches();
            RefreshBusinessSqliteShadowAfterDataFolderReplace();
            RefreshPersonalSqliteShadowAfterDataFolderReplace();

            // Falls back to the default household only for the display name.
            DemoHouseholds.Household hh = DemoHouseholds.ById(householdId) ?? DemoHouseholds.Default;
            bool success = errors.Count == 0;
            return new DemoLoadResult
            {
                Success = success,
                Copied = copied,
                Skipped = skipped,
                Errors = errors,
                ChronologyAnchorDate = alignment.AnchorDate,
                AlignedThrough = alignment.AlignedThrough,
                ChronologyShiftDays = alignment.ShiftDays,
                ChronologyValuesShifted = alignment.ValuesShifted,
                Message = errors.Count != 0
                    ? $"Loaded {copied} files; {errors.Count} failed."
                    : alignment.AlignedThrough is { } at
                        ? $"Loaded the demo: {hh.DisplayName} ({copied} files). Dates aligned through {at:MMM d, yyyy}."
                        : $"Loaded the demo: {hh.DisplayName} ({copied} files)."
            };
        });

    /// <summary>True when transparent encryption is on for this household's data.</summary>
    public bool EncryptionEnabled { get { EnsureEncryptionInit(); return _encMode != EncMode.Off; } }

    /// <summary>Which unlock mode is active (off / passphrase / os keystore).</summary>
    public EncMode EncryptionModeValue { get { EnsureEncryptionInit(); return _encMode; } }

    /// <summary>True when encryption is on but the DEK is not available (passphrase not yet entered).</summary>
    public bool EncryptionLocked { get { EnsureEncryptionInit(); return _encMode != EncMode.Off && _dek == null; } }

    /// <summary>True when the encryption marker exists but is unreadable or its key could not be unwrapped
    /// (fail closed instead of reverting to plaintext). Writes are refused until it is repaired.</summary>
    public bool EncryptionError { get { EnsureEncryptionInit(); return _encMode == EncMode.Error; } }

    /// <summary>
    /// Runs <paramref name="useDek"/> with the unwrapped data key while holding the encryption gate.
    /// When the key is unavailable (encryption off or not yet unlocked) it throws rather than handing
    /// the callback a missing key.
    /// </summary>
    internal T WithUnwrappedDek<T>(DekAccessor<T> useDek)
    {
        // Lock for the whole call so a concurrent lock/disable can't change the key mid-use.
        lock (_encGate)
        {
            EnsureEncryptionInit();
            if (_encMode == EncMode.Off)
            {
                throw new InvalidOperationException("Enable data encryption before opening the keyed business store.");
            }
            if (_dek == null)
            {
                throw new InvalidOperationException("Unlock data encryption before opening the keyed business store.");
            }
            // The callback runs inside the gate, so the key it receives stays current until it
            // returns.
            return useDek(_dek);
        }
    }

    private void EnsureEncryptionInit()
    {
        if (_encInitialized)
        {
            return;
        }
        lock (_encGate)
        {
            if (_encInitialized)
            {
                return;
            }
            try
            {
                // A marker file that exists but can't be read fails closed instead of reading as plaintext.
                string markerPath = Path.Combine(_dataFolder, EncMarkerFile);
                // Checked separately because ReadEncMarker returns null both for a missing file
                // and for an unreadable one; only the missing case may mean Off.
                bool markerSlotOccupied = File.Exists(markerPath);
                EncMarker? m = ReadEncMarker();
                if (m == null)
                {
                    // An occupied but unparsable marker becomes Error, which blocks writes in
                    // MaybeEncrypt, instead of Off, which would let plaintext overwrite encrypted
                    // files.
                    _encMode = markerSlotOccupied ? EncMode.Error : EncMode.Off; _dek = null;
                }
                else if (!m.Enabled)
                {
                    _encMode = EncMode.Off; _dek = null;
                }
                else if (string.Equals(m.Mode, "passphrase", StringComparison.OrdinalIgnoreCase))
                {
                    _encMode = EncMode.Passphrase; _dek = null;
                }
                else if (!DataProtector.IsAvailable)
                {
                    // OS-keystore mode without a working keystore on this machine: stays locked.
                    _encMode = EncMode.Os; _dek = null;
                }
                else
                {
                    try
                    {
                        _dek = DataProtector.Unprotect(Convert.FromBase64String(m.WrappedDek!));
                        _encMode = EncMode.Os;
                    }
                    catch
                    {
                        // OS-mode key that will not unwrap: files may already be ciphertext, so
                        // this fails closed rather than falling back to Off.
                        _encMode = EncMode.Error; // don't fall back to plaintext with ciphertext on disk
                        _dek = null;
                    }
                }
            }
            catch
            {
                _encMode = EncMode.Error; // fail closed, not off
                _dek = null;
            }
            // Set last so the unlocked fast-path check above only returns true once _encMode and
            // _dek are final; a reader that sees the flag never acts on a default mode.
            _encInitialized = true; // AFTER the mode settles so concurrent readers never see a half-initialized posture
        }
    }

    /// <summary>Turns on transparent encryption and encrypts every existing file in place. Passphrase mode
    /// wraps a random DEK under an Argon2id KEK; keystore mode wraps it with the OS user-scope protector.</summary>
    public void EnableEncryption(bool usePassphrase, string? passphrase = null)
    {
        lock (_encGate)
        {
            EnsureEncryptionInit();
            if (_encMode != EncMode.Off)
            {
                throw new InvalidOperationException("Encryption is already enabled.");
            }

            // 32-byte data key, matching the 32-byte KEK from DeriveKek.
            byte[] dek = RandomNumberGenerator.GetBytes(32);
            EncMarker m;
            if (usePassphrase)
            {
                if (string.IsNullOrWhiteSpace(passphrase))
                {
                    throw new ArgumentException("A passphrase is required for passphrase mode.", nameof(passphrase));
                }
                // 16-byte random salt per passphrase; stored base64 in the marker so unlock can
                // re-derive the same KEK.
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                byte[] kek = DeriveKek(passphrase, salt);
                m = new EncMarker
                {
                    Enabled = true,
                    Mode = "passphrase",
                    SaltB64 = Convert.ToBase64String(salt),
                    WrappedDek = Convert.ToBase64String(AesGcmEnvelope.Encrypt(kek, dek))
                };
                _encMode = EncMode.Passphrase;
            }
            else
            {
                if (!DataProtector.IsAvailable)
                {
                    throw new InvalidOperationException("OS-keystore mode needs Windows or macOS; use passphrase mode here.");
                }
                m = new EncMarker { Enabled = true, Mode = "os", WrappedDek = Convert.ToBase64String(DataProtector.Protect(dek)) };
                _encMode = EncMode.Os;
            }

            _dek = dek;
            _encInitialized = true;
            // The marker is written before any file is rewritten, so a crash mid-migration leaves
            // enabled-mode on disk and the next run reads the mixed files, decrypting enveloped
            // ones and passing plaintext ones through.
            WriteEncMarker(m);        // commit the marker BEFORE migrating: a crash mid-loop then leaves a
                                      // truthful marker (enabled, mixed plaintext/encrypted files)
            MigrateEncryptExisting(); // plaintext → envelope; a retry after a crash converges
            InvalidatePersonalSqliteReadSnapshotCache();
        }
    }

    /// <summary>Decrypts every file and removes encryption. Requires the data key in memory (unlocked).</summary>
    public void DisableEncryption()
    {
        lock (_encGate)
        {
            EnsureEncryptionInit();
            if (_encMode == EncMode.Off)
            {
                return;
            }
            if (_dek == null)
            {
                throw new InvalidOperationException("Unlock with your passphrase before turning encryption off.");
            }

            // Read every file under the current key before dropping it.
            Dictionary<string, byte[]> priorPlaintext = EncryptableFiles()
                .ToDictionary(f => f, ReadDataBytes, StringComparer.Ordinal);
            // Mode goes Off before the rewrite loop so WriteDataBytes stores plaintext instead of
            // re-encrypting with the key.
            _dek = null;
            _encMode = EncMode.Off;
            _encInitialized = true;
            foreach (KeyValuePair<string, byte[]> kv in priorPlaintext)
            {
                WriteDataBytes(kv.Key, kv.Value);
            }

            // The marker is removed only after every file is plaintext; if a write throws first,
            // the marker stays and the data remains readable under the old mode.
            DeleteEncMarker();
            DeleteBusinessSqliteShadowIfExists();
            DeletePersonalSqliteShadowIfExists();
            InvalidatePersonalSqliteReadSnapshotCache();
        }
    }

    /// <summary>Unlocks passphrase-mode data in memory. OS-keystore mode unlocks automatically. Returns
    /// false on a wrong passphrase (caller should ask again).</summary>
    public bool UnlockData(string passphrase)
    {
        lock (_encGate)
        {
            EnsureEncryptionInit();
            if (_encMode != EncMode.Passphrase)
            {
                // In keystore mode the passphrase is ignored; the result only reports whether a
                // key is already loaded.
                return _dek != null; // keystore mode: either already unlocked or can't be unlocked by passphrase
            }
            if (_dek != null)
            {
                return true;
            }
            EncMarker? m = ReadEncMarker();
            if (m == null)
            {
                return false;
            }
            try
            {
                byte[] kek = DeriveKek(passphrase, Convert.FromBase64String(m.SaltB64!));
                _dek = AesGcmEnvelope.Decrypt(kek, Convert.FromBase64String(m.WrappedDek!));
                InvalidatePersonalSqliteReadSnapshotCache();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Changes the passphrase by re-wrapping the existing DEK under a new KEK (data untouched).</summary>
    public bool ChangePassphrase(string current, string newPassphrase)
    {
        lock (_encGate)
        {
            EnsureEncryptionInit();
            if (_encMode != EncMode.Passphrase || _dek == null)
            {
                return false;
            }
            EncMarker? m = ReadEncMarker();
            if (m == null)
            {
                return false;
            }
            try
            {
                byte[] curKek = DeriveKek(current, Convert.FromBase64String(m.SaltB64!));
                byte[] cur = AesGcmEnvelope.Decrypt(curKek, Convert.FromBase64String(m.WrappedDek!));
                // Re-deriving from the current passphrase and comparing with the in-memory key
                // proves the caller knows the old passphrase, not just that the data is unlocked.
                if (!cur.SequenceEqual(_dek))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            // A fresh salt is drawn for the new KEK; only the wrapped key changes, so no data file
            // is rewritten.
            byte[] newSalt = RandomNumberGenerator.GetBytes(16);
            byte[] newKek = DeriveKek(newPassphrase, newSalt);
            m.SaltB64 = Convert.ToBase64String(newSalt);
            m.WrappedDek = Convert.ToBase64String(AesGcmEnvelope.Encrypt(newKek, _dek));
            WriteEncMarker(m);
            return true;
        }
    }

    /// <summary>Writes decrypted copies of every data file to a sibling folder for your own backup or to
    /// switch encryption off. Requires the data key in memory.</summary>
    public (string Path, int FileCount) ExportDecryptedCopy()
    {
        lock (_encGate) // same lock as EnableEncryption/UnlockData/DisableEncryption: no mode flip mid-loop
        {
            EnsureEncryptionInit();
            // With encryption Off there is no key and reads return stored bytes, so exporting is
            // allowed; only the enabled-but-locked state is refused.
            if (_encMode != EncMode.Off && _dek == null)
            {
                throw new InvalidOperationException("Unlock with your passphrase before exporting.");
            }
            string path = Path.Combine(_dataFolder, "decrypted-export");
            Directory.CreateDirectory(path);
            int count = 0;
            foreach (string rel in EncryptableFiles())
            {
                // Relative paths keep their subfolders under the export folder, so files with the
                // same name in different subtrees do not collide.
                string dest = Path.Combine(path, rel);
                string? parent = Path.GetDirectoryName(dest);
                if (parent != null)
                {
                    Directory.CreateDirectory(parent);
                }
                File.WriteAllBytes(dest, ReadDataBytes(rel));
                count++;
            }
            return (path, count);
        }
    }

    /// <summary>Encrypt file contents for persistence at rest when a data key is in memory; refuses to
    /// write while the encryption posture is in error.</summary>
    private byte[] MaybeEncrypt(byte[] plaintext)
    {
        if (_encMode == EncMode.Error)
        {
            // Refuse, for the same reason we refuse to read: writing plaintext here would silently mutate
            // an encrypted household. Repair the marker/key first.
            throw new InvalidOperationException("Encryption is enabled but the data key could not be loaded (corrupt marker or lost OS key). Refusing to write so encrypted data isn't overwritten with plaintext — restore from backup or fix the key.");
        }
        // Copied to a local so a concurrent disable clearing the field can't flip between the null
        // check and the encrypt call.
        byte[]? dek = _dek;
        if (dek == null)
        {
            return plaintext;
        }
        return AesGcmEnvelope.Encrypt(dek, plaintext);
    }

    /// <summary>Decrypt on read if the file is enveloped and the data key is available.</summary>
    private byte[] MaybeDecrypt(byte[] stored)
    {
        byte[]? dek = _dek;
        // Files without the envelope header pass through as-is, which lets a folder with mixed
        // plaintext and encrypted files be read during migration.
        if (dek == null || !AesGcmEnvelope.LooksEnveloped(stored))
        {
            return stored;
        }
        try
        {
            return AesGcmEnvelope.Decrypt(dek, stored);
        }
        catch (Exception ex)
        {
            // Enveloped ciphertext that does not authenticate: fail loud rather than returning the raw
            // ciphertext, which a caller could otherwise save back over the encrypted file.
            throw new InvalidDataException(
                "An encrypted data file could not be decrypted — it may be corrupted or was written under a different key. " +
                "Refusing to read it to avoid overwriting your data.", ex);
        }
    }

    /// <summary>All data-file paths the feature owns, relative to the data folder.</summary>
    private List<string> EncryptableFiles() =>
        EncryptableGlobs.SelectMany(EnumerateDataFiles)
            .Concat(GatewayOwnedNamedFiles.Where(DataFileExists))
            .Concat(GatewayOwnedSubtrees.SelectMany(EnumerateDataFilesRecursive))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Re-writes every data file through the file gateway: <see cref="MaybeDecrypt"/>
    /// strips ciphertext and <see cref="MaybeEncrypt"/> writes it under the current key.</summary>
    private void MigrateEncryptExisting()
    {
        foreach (string rel in EncryptableFiles())
        {
            if (!DataFileExists(rel))
            {
                continue;
            }
            // Round-trips each file through the gateway: MaybeDecrypt returns plaintext files
            // unchanged and MaybeEncrypt wraps them under the new key, so rerunning after a
            // partial pass converges.
            WriteDataBytes(rel, ReadDataBytes(rel));
        }
    }

    public RsuForecast LoadRsuForecast(string fileName = "imports/PotentialIncomeForecastExport.csv")
    {
        static string[] Split(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                // A quote only toggles the quoted state and is dropped; commas inside quotes stay
                // in the field, and a doubled "" yields nothing.
                if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { fields.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            fields.Add(current.ToString());
            return fields.ToArray();
        }
        var forecast = new RsuForecast();
        if (!DataFileExists(fileName)) return forecast;
        var lines = ReadDataLines(fileName);
        for (int i = 0; i < lines.Length; i++)
        {
            var f = Split(lines[i]);
            // Tested before the exact "Stock Price" line; both start with "Stock Price", so the
            // equality check on the next line keeps the date row from being parsed as a price.
            if (f.Length >= 1 && f[0].StartsWith("Stock Price as of date", StringComparison.OrdinalIgnoreCase) && f.Length >= 2 && DateTime.TryParse(f[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) forecast.AsOf = d;
            if (f.Length >= 2 && f[0].StartsWith("Stock Price", StringComparison.OrdinalIgnoreCase) && f[0].Equals("Stock Price", StringComparison.OrdinalIgnoreCase)) forecast.StockPrice = ParseMoney(f[1]);
            // The values sit on the row below the label: total in column 0, unvested in column 1.
            if (f.Length >= 2 && f[0].StartsWith("Total remaining value", StringComparison.OrdinalIgnoreCase) && i + 1 < lines.Length)
            {
                var n = Split(lines[i + 1]);
                if (n.Length >= 2) { forecast.TotalRemainingValue = ParseMoney(n[0]); forecast.UnvestedValue = ParseMoney(n[1]); }
            }
            if (f.Length >= 2 && f[0].StartsWith("Unpaid cash dividends", StringComparison.OrdinalIgnoreCase) && i + 1 < lines.Length)
            {
                var n = Split(lines[i + 1]);
                // The dividend amount is column 1 of the row below.
                if (n.Length >= 2) forecast.CashDividends = ParseMoney(n[1]);
            }
            var eventHeader = System.Text.RegularExpressions.Regex.Match(f[0] ?? "", @"^(\d{4})\s+Events$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (eventHeader.Success)
            {
                _ = int.Parse(eventHeader.Groups[1].Value);
                // Skips the year header and the column-header row under it; the outer loop's i++
                // then continues past where this block stopped.
                i += 2;
                for (; i < lines.Length; i++)
                {
                    var x = Split(lines[i]);
                    // A blank row or a "Total" row ends the year's block.
                    if (x.Length == 0 || string.IsNullOrWhiteSpace(x[0]) || x[0].StartsWith("Total", StringComparison.OrdinalIgnoreCase)) break;
                    // Rows need six fields and MM/dd/yyyy dates in columns 0 and 2; other rows are
                    // skipped without ending the block.
                    if (x.Length >= 6 && DateTime.TryParseExact(x[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var vest) && DateTime.TryParseExact(x[2], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var award) && int.TryParse(x[3], NumberStyles.Any, CultureInfo.InvariantCulture, out var qty))
                    {
                        forecast.Events.Add(new RsuVestEvent { VestDate = vest, AwardCode = x[1].Trim(), AwardDate = award, Quantity = qty, EstimatedValue = ParseMoney(x[4]), CashDividends = ParseMoney(x[5]) });
                    }
                }
            }
        }
        return forecast;
    }

    public List<K401QuarterPoint> Load401kHistory(string fileName = "retirement-401k-history.csv")
    {
        var points = new List<K401QuarterPoint>();
        if (!DataFileExists(fileName)) return points;
        foreach (var line in ReadDataLines(fileName))
        {
            // Lines with a leading space are not treated as comments or headers; only a line
            // starting exactly with '#' or "QuarterEnd" is skipped.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith("QuarterEnd", StringComparison.OrdinalIgnoreCase)) continue;
            var f = ParseCsvLine(line);
            if (f.Length >= 4 && DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                points.Add(new K401QuarterPoint { QuarterEnd = d, VestedBalance = ParseMoney(f[1]), LoanOutstanding = ParseMoney(f[2]), TotalPlanValue = ParseMoney(f[3]), Notes = f.Length > 4 ? f[4] : "" });
            }
        }
        // Sorted by quarter end, since the file may list quarters in any order.
        return points.OrderBy(r => r.QuarterEnd).ToList();
    }
}
