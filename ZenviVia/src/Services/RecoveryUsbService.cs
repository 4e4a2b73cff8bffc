using System.Text;
using System.Text.Json;
namespace ZenviVia.Services;

// Creates and refreshes the portable Recovery USB: one plain folder that
// carries a WINDOWS copy of the app, the encrypted vault files, the survivor
// sheet PDF and a one-click launcher, so the sealed vault can be opened later
// on a different computer with an ordinary browser. Optional by design.

public sealed class RecoveryUsbService
{
    public const string RecoveryFolderName = "BrimeMex Money Recovery";
    public const string MarkerFileName = ".brimemex-recovery-usb.json";
    public const string LauncherFileName = "Open BrimeMex Money Vault.cmd";
    public const string SheetFileName = "Survivor Sheet.pdf";
    public const string ReadmeFileName = "README - Start Here.txt";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly DataService _data;
    private readonly VaultService _vault;
    private readonly PreferencesService _preferences;
    private readonly SurvivorSheetPdfService _sheet;
    private readonly RecoveryAppSource _source;
    private readonly ILogger<RecoveryUsbService> _log;
    private readonly Func<IEnumerable<string>> _candidateRoots;

    // Test hook: fires immediately before the sealed files are read for copying,
    // so a test can prove a seal racing the USB write fails instead of shipping
    // a half-sealed vault. Null in production.
    internal Action? CopyingVaultFiles;

    public RecoveryUsbService(
        DataService data,
        VaultService vault,
        PreferencesService preferences,
        SurvivorSheetPdfService sheet,
        RecoveryAppSource source,
        ILogger<RecoveryUsbService> log,
        Func<IEnumerable<string>>? candidateRoots = null)
    {
        _data = data;
        _vault = vault;
        _preferences = preferences;
        _sheet = sheet;
        _source = source;
        _log = log;
        // By default candidates come from the machine's drives; a caller can supply its own.
        _candidateRoots = candidateRoots ?? RecoveryDriveRoots;
    }

    // Removable and fixed drives that exist, for the optional "choose a location"
    // suggestions. Never required — the owner can always type a folder instead.
    public IReadOnlyList<string> SuggestedLocations()
    {
        try
        {
            // Any failure while enumerating gives an empty list; this never throws. Roots are
            // de-duplicated case-insensitively.
            return _candidateRoots().Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return []; }
    }

    public RecoveryUsbStatus GetStatus()
    {
        var prefs = _preferences.Get();
        // With no vault, both fingerprints are empty. The whitespace checks below then keep
        // usbFresh, markerFresh and sheetConfirmed false.
        var fingerprints = _vault.IsCreated ? _vault.GetFileFingerprints() : new VaultFileFingerprints("", "");
        var liveLocation = ResolveConnectedLocation(prefs);
        // ResolveConnectedLocation may have stored a newly found location, so re-read to avoid
        // reporting the stale one.
        prefs = _preferences.Get();
        var isConnected = TryReadMarker(liveLocation, out var marker)
            && string.Equals(marker.RecoveryId, prefs.VaultRecoveryId, StringComparison.OrdinalIgnoreCase);

        // Keep the recorded "the vault has entries" fact true across restarts: once
        // the sealed vault has been unlocked on this device, fold the observed state
        // into the record so a locked restart doesn't undo it.
        var hasItems = prefs.VaultRecoveryHasItems;
        if (_vault.IsUnlocked)
        {
            try
            {
                hasItems = _vault.LoadEntries().Count > 0;
                if (hasItems != prefs.VaultRecoveryHasItems)
                {
                    _preferences.Update(p => p.VaultRecoveryHasItems = hasItems);
                    prefs = _preferences.Get();
                }
            }
            catch { hasItems = false; }
        }

        // Saved requires both a timestamp and a pairing id.
        var saved = prefs.VaultRecoverySavedUtc.HasValue && !string.IsNullOrWhiteSpace(prefs.VaultRecoveryId);
        var usbFresh = saved
            && !string.IsNullOrWhiteSpace(fingerprints.Content)
            && string.Equals(prefs.VaultRecoveryContentFingerprint, fingerprints.Content, StringComparison.Ordinal);
        var markerFresh = saved
            && !string.IsNullOrWhiteSpace(fingerprints.Marker)
            && string.Equals(prefs.VaultRecoveryMarkerFingerprint, fingerprints.Marker, StringComparison.Ordinal);
        var sourceOk = _source.TryValidate(out var sourceMessage);
        var locationRecorded = !string.IsNullOrWhiteSpace(prefs.VaultRecoveryLocation);
        // Confirmation is tied to the marker fingerprint at the time it was given. A later
        // passphrase or kit code change that moves the fingerprint makes it lapse.
        var sheetConfirmed = prefs.VaultSurvivorSheetConfirmedUtc.HasValue
            && !string.IsNullOrWhiteSpace(fingerprints.Marker)
            && string.Equals(prefs.VaultSurvivorSheetMarkerFingerprint, fingerprints.Marker, StringComparison.Ordinal);
        return new RecoveryUsbStatus
        {
            VaultCreated = _vault.IsCreated,
            VaultUnlocked = _vault.IsUnlocked,
            HasItems = hasItems,
            SheetConfirmed = sheetConfirmed,
            LocationRecorded = locationRecorded,
            UsbSaved = saved,
            UsbFresh = usbFresh,
            MarkerFresh = markerFresh,
            IsConnected = isConnected,
            CanQuickRefresh = isConnected && saved && !usbFresh && markerFresh && sourceOk,
            NeedsSheetRefresh = saved && !markerFresh,
            SavedLocation = prefs.VaultRecoveryLocation,
            SavedUtc = prefs.VaultRecoverySavedUtc,
            SourceAvailable = sourceOk,
            SourceMessage = sourceMessage,
            IsReady = hasItems && sheetConfirmed && locationRecorded && saved && usbFresh
        };
    }

    public bool ConfirmSurvivorSheet()
    {
        // With no vault this records "", which never counts as confirmed because of the whitespace
        // check in GetStatus.
        var markerFingerprint = _vault.IsCreated ? _vault.GetFileFingerprints().Marker : "";
        return _preferences.Update(p =>
        {
            p.VaultSurvivorSheetConfirmedUtc = DateTime.UtcNow;
            p.VaultSurvivorSheetMarkerFingerprint = markerFingerprint;
        });
    }

    // Full write: a fresh portable copy, the current vault files, a new
    // Survivor Sheet rendered with the current passphrase and kit code, and a
    // new marker whose pairing id the sealed vault will then record.
    public RecoveryUsbWriteResult Create(string selectedLocation, string passphrase, bool keepPassphraseSeparate)
    {
        if (!_vault.IsCreated) return RecoveryUsbWriteResult.Fail("Seal the vault before creating its Recovery USB.");
        if (!_vault.IsUnlocked) return RecoveryUsbWriteResult.Fail("Unlock the sealed vault before creating its Recovery USB.");
        // Passphrase, kit code and source are all checked before any path is touched, so these
        // failures write nothing.
        if (!_vault.VerifyPassphrase(passphrase))
            return RecoveryUsbWriteResult.Fail("That family passphrase did not open this vault. Nothing was written.");

        // The PDF must carry a kit code the vault actually uses. No code on this
        // device means no sheet.
        if (!_vault.TryGetLocalKitCode(out var kitCode))
            return RecoveryUsbWriteResult.Fail(
                "This computer can't reproduce the printed kit code, so it can't build the Recovery USB. Create it from the computer where the vault was first sealed.");

        if (!_source.TryValidate(out var sourceMessage))
            return RecoveryUsbWriteResult.Fail(sourceMessage);

        string target;
        try { target = NormalizeTarget(selectedLocation); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Recovery USB target path rejected: {Selected}", selectedLocation);
            return RecoveryUsbWriteResult.Fail("Choose a writable USB drive or folder, then try again.");
        }
        // This compares the normalized target, so a drive root whose recovery child is elsewhere
        // still passes.
        if (PathsOverlap(target, _data.DataFolder))
            return RecoveryUsbWriteResult.Fail("Choose a location outside BrimeMex's data folder so backups cannot contain themselves.");

        // A fresh pairing id on every full write means a drive made earlier no longer matches the
        // record and stops counting as connected.
        var recoveryId = Guid.NewGuid().ToString("N");
        // Capture the data-folder generation before reading the sealed files, and
        // re-check it before anything is published: a restore or example load that
        // races this write would otherwise put an incompatible vault onto the drive
        // under a fresh pairing id.
        var generation = _data.CaptureDataFolderGeneration();
        // Fingerprints are taken before the copy and go into both the marker and the local record.
        // Freshness is measured against this moment, not the end of the write.
        var fingerprints = _vault.GetFileFingerprints();
        try
        {
            WriteFreshFolder(target, recoveryId, generation, fingerprints, kitCode, passphrase, keepPassphraseSeparate);
            // The marker and pairing id are already on the drive. If the local record of it
            // won't save, the next readiness check would file a perfectly good USB under
            // "never created" — say so plainly instead of reporting a clean success.
            if (!SaveState(recoveryId, target, fingerprints))
                return new RecoveryUsbWriteResult(false,
                    $"The Recovery USB was saved at {target}, but BrimeMex could not record that location on this computer. Write the location down, check that the data folder is writable, and try again so readiness can track it.",
                    target);
            return RecoveryUsbWriteResult.Ok(target, "Recovery USB saved. Keep the USB and Survivor Sheet where your trusted person can find them.");
        }
        catch (DataFolderChangedWhileWriting ex)
        {
            _log.LogWarning("Recovery USB not written at {Target}: {Reason}", target, ex.Message);
            return RecoveryUsbWriteResult.Fail(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.LogWarning(ex, "Recovery USB write failed at {Target}", target);
            return RecoveryUsbWriteResult.Fail("BrimeMex could not write that Recovery USB. Nothing in your vault changed. Check that the drive is connected, writable, and has enough free space, then try again.");
        }
    }

    // Cheap refresh when the marker has not changed: replace the app copy, the
    // sealed vault files, the launcher, the readme and the marker (same pairing id),
    // and keep the existing Survivor Sheet.
    public RecoveryUsbWriteResult QuickRefresh()
    {
        var status = GetStatus();
        // GetStatus may already have moved the recorded location to a drive found by scanning.
        if (!status.IsConnected || string.IsNullOrWhiteSpace(status.SavedLocation))
            return RecoveryUsbWriteResult.Fail("Connect the recorded Recovery USB, then try again.");
        if (!status.MarkerFresh)
            return RecoveryUsbWriteResult.Fail("The family passphrase or kit code changed. Refresh from the Vault page so BrimeMex can make a new Survivor Sheet.");
        if (!_source.TryValidate(out var sourceMessage))
            return RecoveryUsbWriteResult.Fail(sourceMessage);

        var prefs = _preferences.Get();
        // Generation captured before the sealed files are read, rechecked before
        // anything is published — see Create above.
        var generation = _data.CaptureDataFolderGeneration();
        var fingerprints = _vault.GetFileFingerprints();
        try
        {
            // The existing pairing id is reused so the kept sheet and the local record stay paired
            // with the drive.
            RefreshFolder(status.SavedLocation!, prefs.VaultRecoveryId, generation, fingerprints);
            if (!SaveState(prefs.VaultRecoveryId, status.SavedLocation, fingerprints))
                return new RecoveryUsbWriteResult(false,
                    $"The Recovery USB at {status.SavedLocation} was refreshed, but BrimeMex could not update its local readiness record. Check that the data folder is writable, then refresh once more.",
                    status.SavedLocation);
            return RecoveryUsbWriteResult.Ok(status.SavedLocation, "Recovery USB refreshed with the current sealed vault and browser app.");
        }
        catch (DataFolderChangedWhileWriting ex)
        {
            _log.LogWarning("Recovery USB not refreshed at {Target}: {Reason}", status.SavedLocation, ex.Message);
            return RecoveryUsbWriteResult.Fail(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.LogWarning(ex, "Recovery USB refresh failed at {Target}", status.SavedLocation);
            return RecoveryUsbWriteResult.Fail("BrimeMex could not refresh that Recovery USB. The previous copy was left in place when possible. Reconnect the drive and try again.");
        }
    }

    // Aborts (leaving the committed folder untouched) if the preserved data folder
    // changed since the generation was captured — the sealed files being staged
    // then may be an incompatible mix of the old and new installs.
    private void WriteFreshFolder(string target, string recoveryId, DataFolderGeneration generation, VaultFileFingerprints fingerprints, string kitCode, string passphrase, bool keepPassphraseSeparate)
    {
        WithStagedFolder(target, stage =>
        {
            WritePortableApp(stage);
            WriteVaultFiles(stage);

            var sheet = _sheet.Render(kitCode, passphrase, keepPassphraseSeparate);
            File.WriteAllBytes(Path.Combine(stage, SheetFileName), sheet);

            WriteCommonFiles(stage, recoveryId, fingerprints);
            // This runs last inside the build, after every read from the data folder and before
            // the swap. Throwing here discards the stage and leaves the published folder as it
            // was.
            RequireSameDataFolder(generation);
        });
    }

    private void RequireSameDataFolder(DataFolderGeneration generation)
    {
        switch (_data.DataFolderChangedSince(generation))
        {
            case DataFolderChange.Replaced:
                throw new DataFolderChangedWhileWriting(
                    "Nothing was written to the Recovery USB. The files in BrimeMex's data folder were replaced while it was being written, by a restore or by example data being loaded or cleared. Try again once that has finished.");
            case DataFolderChange.RestoreDidNotFinish:
                throw new DataFolderChangedWhileWriting(
                    "Nothing was written to the Recovery USB. A restore in BrimeMex's data folder did not finish. Open /RecoverAccounts to see what happened, then try again.");
        }
    }

    private void RefreshFolder(string target, string recoveryId, DataFolderGeneration generation, VaultFileFingerprints fingerprints)
    {
        WithStagedFolder(target, stage =>
        {
            // Carry the Survivor Sheet forward byte for byte, replace everything
            // else with the current sealed vault + current app.
            CopyDirectory(target, stage);
            var appDir = Path.Combine(stage, "App");
            if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
            var vaultDir = Path.Combine(stage, "VaultData");
            if (Directory.Exists(vaultDir)) Directory.Delete(vaultDir, true);

            WritePortableApp(stage);
            WriteVaultFiles(stage);
            WriteCommonFiles(stage, recoveryId, fingerprints);
            // Same check as in WriteFreshFolder: it comes after all reads and before the swap.
            RequireSameDataFolder(generation);
        });
    }

    private void WritePortableApp(string stage)
    {
        var appDir = Path.Combine(stage, "App");
        Directory.CreateDirectory(appDir);
        // The copy is always named ZenviVia.exe, the name the launcher starts.
        File.Copy(_source.ExecutablePath, Path.Combine(appDir, "ZenviVia.exe"), overwrite: true);
        CopyDirectory(_source.WwwrootPath, Path.Combine(appDir, "wwwroot"));
    }

    // Only the sealed files — never any pre-seal data file or local backup.
    private void WriteVaultFiles(string stage)
    {
        // This fires before the key file is read.
        CopyingVaultFiles?.Invoke(); // test hook for a racing seal

        var vaultDir = Path.Combine(stage, "VaultData");
        Directory.CreateDirectory(vaultDir);

        var keyPath = Path.Combine(_data.DataFolder, "vault-key.json");
        // The key is required. A missing key throws FileNotFoundException, an IOException, which
        // Create and QuickRefresh turn into a failed write. The blob is copied only when present.
        File.Copy(keyPath, Path.Combine(vaultDir, "vault-key.json"), overwrite: true);

        var blobPath = Path.Combine(_data.DataFolder, "household-vault.dat");
        if (File.Exists(blobPath))
            File.Copy(blobPath, Path.Combine(vaultDir, "household-vault.dat"), overwrite: true);
    }

    private const string LauncherText =
        "@echo off\r\n" +
        "setlocal\r\n" +
        "set \"ZENVIVIA_DATA_FOLDER=%~dp0VaultData\"\r\n" +
        "start \"\" \"%~dp0App\\ZenviVia.exe\" --open-browser --open-path=/Vault\r\n";

    private const string ReadmeText =
        "BRIMEMEX MONEY RECOVERY USB\r\n" +
        "\r\n" +
        "1. Double-click Open BrimeMex Money Vault.cmd.\r\n" +
        "2. If Windows shows a security warning, confirm the publisher is MinoVo LLC (the company behind BrimeMex Money), then allow it to run.\r\n" +
        "3. Your normal browser will open directly to the sealed vault.\r\n" +
        "4. Enter the family passphrase and kit code from Survivor Sheet.pdf.\r\n" +
        "\r\n" +
        "Keep the USB connected until you have finished reading the vault, then click the button named \"Seal now\" at the top of the vault page before unplugging the USB.\r\n" +
        "The vault opens in the computer's own web browser — nothing extra to install — and nothing in the vault is sent over the internet.\r\n" +
        "Do not run ZenviVia.exe by itself: the launcher points it at the VaultData folder on this USB and asks it to open the browser.\r\n";

    private static void WriteCommonFiles(string stage, string recoveryId, VaultFileFingerprints fingerprints)
    {
        // cmd.exe would read a byte-order mark as part of the first command, so none is written.
        // The constants already use CRLF line endings.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false); // CRLF .cmd/.txt; no BOM
        File.WriteAllText(Path.Combine(stage, LauncherFileName), LauncherText, utf8);
        File.WriteAllText(Path.Combine(stage, ReadmeFileName), ReadmeText, utf8);
        var marker = new RecoveryUsbMarker
        {
            RecoveryId = recoveryId,
            SavedUtc = DateTime.UtcNow,
            ContentFingerprint = fingerprints.Content,
            VaultMarkerFingerprint = fingerprints.Marker
        };
        File.WriteAllText(Path.Combine(stage, MarkerFileName), JsonSerializer.Serialize(marker, JsonOptions));
    }

    // Writes the whole folder into a sibling staging directory, then swaps it
    // into place by rename so a failure leaves whatever folder was there before
    // untouched. The previous folder is pulled aside for the swap (so the destination
    // never holds two copies at once — less free space needed on the USB), moved back
    // if the new copy can't be published, and deleted only once the swap succeeds.
    private static void WithStagedFolder(string target, Action<string> build)
    {
        // A parentless path is raised as IOException so the callers' exception filters catch it.
        var parent = Path.GetDirectoryName(target)
            ?? throw new IOException("The selected path has no parent folder.");
        // The parent is created so a typed folder that does not exist yet can still be used.
        Directory.CreateDirectory(parent);
        // Stage and pulled-aside folders sit beside the target so Directory.Move stays a rename on
        // one volume; Directory.Move between volumes throws. The GUID suffix keeps repeated or
        // concurrent runs from colliding.
        var stage = Path.Combine(parent, ".gpm-recovery-writing-" + Guid.NewGuid().ToString("N"));
        var displaced = Path.Combine(parent, ".gpm-recovery-previous-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            build(stage);
            // Pull the old folder aside only after the build succeeded, so a failed build never
            // touches it. The rename keeps free-space needs at one copy plus the stage, not two
            // full copies.
            if (Directory.Exists(target)) Directory.Move(target, displaced);
            try
            {
                Directory.Move(stage, target);
            }
            catch
            {
                // Put the previous folder back rather than leave the drive empty.
                if (Directory.Exists(displaced) && !Directory.Exists(target)) Directory.Move(displaced, target);
                throw;
            }
            try { if (Directory.Exists(displaced)) Directory.Delete(displaced, true); }
            catch { /* new folder is published; a stale prior copy is harmless */ }
        }
        finally
        {
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            // Delete the pulled-aside copy only when a target exists. If putting the old folder
            // back also failed, the pulled-aside folder is the only remaining copy and is kept.
            try { if (Directory.Exists(displaced) && Directory.Exists(target)) Directory.Delete(displaced, true); } catch { }
        }
    }

    // false = the facts could NOT be written down (e.g. a read-only data folder) and the next
    // readiness check will read them back as "never created" — so it is reported separately from
    // a failed USB write rather than persisted as nothing.
    private bool SaveState(string recoveryId, string target, VaultFileFingerprints fingerprints)
        => _preferences.Update(p =>
        {
            p.VaultRecoveryId = recoveryId;
            p.VaultRecoveryLocation = target;
            p.VaultRecoverySavedUtc = DateTime.UtcNow;
            p.VaultRecoveryContentFingerprint = fingerprints.Content;
            p.VaultRecoveryMarkerFingerprint = fingerprints.Marker;
        });

    // The recorded folder first (when its marker still matches); otherwise scan the
    // removable/known roots for the same pairing id. A match becomes the new recorded
    // location, so readiness survives a drive-letter change without changing what counts as
    // fresh — the fingerprints still come from the sealed vault itself.
    private string? ResolveConnectedLocation(AppPreferences prefs)
    {
        if (TryReadMarker(prefs.VaultRecoveryLocation, out var recorded)
            && string.Equals(recorded.RecoveryId, prefs.VaultRecoveryId, StringComparison.OrdinalIgnoreCase))
            return prefs.VaultRecoveryLocation;
        // Without a pairing id there is nothing to match on a scan.
        if (string.IsNullOrWhiteSpace(prefs.VaultRecoveryId)) return prefs.VaultRecoveryLocation;
        try
        {
            foreach (var root in _candidateRoots())
            {
                // Each root is checked at its "BrimeMex Money Recovery" child, the same place
                // Create writes to. Any exception here ends the scan and falls back to the
                // recorded location.
                var candidate = NormalizeTarget(root);
                if (TryReadMarker(candidate, out var marker)
                    && string.Equals(marker.RecoveryId, prefs.VaultRecoveryId, StringComparison.OrdinalIgnoreCase))
                {
                    // The found location is returned even if recording it fails.
                    _preferences.Update(p => p.VaultRecoveryLocation = candidate);
                    return candidate;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Recovery USB scan skipped");
        }
        return prefs.VaultRecoveryLocation;
    }

    public static bool TryReadMarker(string? recoveryFolder, out RecoveryUsbMarker marker)
    {
        marker = new RecoveryUsbMarker();
        if (string.IsNullOrWhiteSpace(recoveryFolder)) return false;
        try
        {
            var path = Path.Combine(recoveryFolder, MarkerFileName);
            if (!File.Exists(path)) return false;
            marker = JsonSerializer.Deserialize<RecoveryUsbMarker>(File.ReadAllText(path)) ?? new RecoveryUsbMarker();
            // Only version 1 markers with a pairing id count. A JSON "null" becomes an empty
            // marker and fails here, and malformed JSON fails via the catch.
            return marker.Version == 1 && !string.IsNullOrWhiteSpace(marker.RecoveryId);
        }
        catch { return false; }
    }

    // The folder the owner selected is where the Recovery USB lives: selecting a
    // drive root puts it in a dedicated child folder (never scattered across the
    // drive's top level); selecting an existing folder already named "BrimeMex
    // Money Recovery" is used as-is.
    private static string NormalizeTarget(string selectedLocation)
    {
        if (string.IsNullOrWhiteSpace(selectedLocation)) throw new IOException("No location was selected.");
        // Surrounding whitespace and double quotes are stripped so a quoted path still resolves.
        var full = Path.GetFullPath(selectedLocation.Trim().Trim('"'));
        // Trailing separators are trimmed first, because GetFileName of "...\BrimeMex Money
        // Recovery\" is empty. Example: "E:\" becomes "E:\BrimeMex Money Recovery", and
        // "D:\Backups\BrimeMex Money Recovery\" is used without the trailing slash.
        var leaf = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.Equals(leaf, RecoveryFolderName, StringComparison.OrdinalIgnoreCase)
            ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : Path.Combine(full, RecoveryFolderName);
    }

    private static bool PathsOverlap(string a, string b)
    {
        var x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A separator is appended before comparing so "C:\Data2" is not taken as inside "C:\Data".
        // Both directions are checked: target inside the data folder, or the data folder inside
        // the target.
        return x.StartsWith(y, StringComparison.OrdinalIgnoreCase) || y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    // Candidates for the optional "choose a location" suggestions: ready removable
    // and fixed drives, removable ones first, each given as its root folder.
    private static IEnumerable<string> RecoveryDriveRoots()
    {
        // OrderBy is stable, so removable drives come first and each group keeps the system's
        // order.
        foreach (var d in DriveInfo.GetDrives().OrderBy(d => d.DriveType == DriveType.Removable ? 0 : 1))
        {
            bool ok;
            // IsReady can throw for a drive that disappears; such a drive is skipped.
            try { ok = d.DriveType is DriveType.Removable or DriveType.Fixed && d.IsReady; }
            catch { ok = false; }
            if (ok) yield return d.RootDirectory.FullName;
        }
    }

    // A restore or dataset-handling action moved/cleared the data folder's vault files
    // partway through a read-then-write — the folder isn't single-generation anymore.
    private sealed class DataFolderChangedWhileWriting(string message) : Exception(message);
}

public sealed class RecoveryUsbMarker
{
    /// <summary>
    /// TryReadMarker accepts only this version.
    /// </summary>
    public int Version { get; set; } = 1;
    public string RecoveryId { get; set; } = "";
    public DateTime SavedUtc { get; set; }
    public string ContentFingerprint { get; set; } = "";
    public string VaultMarkerFingerprint { get; set; } = "";
}

public sealed class RecoveryUsbStatus
{
    public bool VaultCreated { get; init; }
    public bool VaultUnlocked { get; init; }
    public bool HasItems { get; init; }
    public bool SheetConfirmed { get; init; }
    public bool LocationRecorded { get; init; }
    public bool UsbSaved { get; init; }
    public bool UsbFresh { get; init; }
    public bool MarkerFresh { get; init; }
    public bool IsConnected { get; init; }
    public bool CanQuickRefresh { get; init; }
    public bool NeedsSheetRefresh { get; init; }
    public bool IsReady { get; init; }
    public bool SourceAvailable { get; init; }
    public string? SavedLocation { get; init; }
    public DateTime? SavedUtc { get; init; }
    public string SourceMessage { get; init; } = "";
    /// <summary>
    /// Every flag is false and the location and time are null.
    /// </summary>
    public static RecoveryUsbStatus Empty { get; } = new();
}

public sealed record RecoveryUsbWriteResult(bool Success, string Message, string? Location)
{
    public static RecoveryUsbWriteResult Ok(string location, string message) => new(true, message, location);
    public static RecoveryUsbWriteResult Fail(string message) => new(false, message, null);
}

// Small relative-time formatting shared by the vault backup/drill status rows.
public static class RelativeTime
{
    public static string Humanize(DateTime? d)
    {
        if (d is null) return "—";
        // A value of Unspecified kind is treated as local time by ToUniversalTime.
        var days = (DateTime.UtcNow - d.Value.ToUniversalTime()).TotalDays;
        if (days < 1) return "today";
        if (days < 2) return "yesterday";
        if (days < 30) return $"{(int)days}d ago";
        // Months are 30 days and years 365 days, truncated. For example, 45 days gives "1mo ago"
        // and 400 days gives "1y ago".
        if (days < 365) return $"{(int)(days / 30)}mo ago";
        return $"{(int)(days / 365)}y ago";
    }
}
