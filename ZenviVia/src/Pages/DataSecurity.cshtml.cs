using System.Globalization;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace ZenviVia.Pages;

/// <summary>Data Security page — app-managed file encryption and passphrase management.</summary>
public class DataSecurityModel : PageModel
{
    private readonly DataService _data;
    private readonly BackupService _backup;
    private readonly ILogger<DataSecurityModel> _log;
    // Whether recovery keys are offered to the user in this build. Injected rather than
    // decided here, so each build can set it on its own.
    private readonly RecoveryKeyFeature _recoveryKeyFeature;
    private readonly VaultService? _vault;
    private readonly AccountSourceRecoveryGate? _recoveryGate;

    /// <summary>
    /// Marks which constructor dependency injection uses, since the class has two public
    /// constructors.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public DataSecurityModel(DataService data, BackupService backup, ILogger<DataSecurityModel> log,
        RecoveryKeyFeature recoveryKeyFeature, VaultService? vault = null,
        AccountSourceRecoveryGate? recoveryGate = null)
    {
        _data = data;
        _backup = backup;
        _log = log;
        _recoveryKeyFeature = recoveryKeyFeature;
        _vault = vault;
        _recoveryGate = recoveryGate;
    }

    // Test convenience: shipped user-facing state, and no vault or recovery gate.
    public DataSecurityModel(DataService data, ILogger<DataSecurityModel> log)
        : this(data, new BackupService(data, NullLogger<BackupService>.Instance, new MobileSyncMutationGate()), log,
            RecoveryKeyFeature.AsShipped)
    {
    }

    public bool Enabled => _data.EncryptionEnabled;

    public DataService.EncMode Mode => _data.EncryptionModeValue;

    /// <summary>True while a mode change is part-way; the page uses this to say the change is unfinished.</summary>
    public bool MigrationPending => _data.EncryptionMigrationPending;

    /// <summary>True when this build can use the OS keystore.</summary>
    public bool OsKeystoreAvailable => Core.DataProtector.IsAvailable;

    public string DataFolder => _data.DataFolder;

    private IReadOnlyList<SetAsideFolder>? _setAsideFolders;

    /// <summary>
    /// Data folders that were set aside, listed once per request.
    /// </summary>
    public IReadOnlyList<SetAsideFolder> SetAsideFolders => _setAsideFolders ??= _data.ListSetAsideData();

    /// <summary>Where the last change's migration stopped, so files can still be waiting.</summary>
    public EncryptionMigrationStop? MigrationStoppedOn => _data.EncryptionMigrationStoppedOn;

    /// <summary>
    /// The data folder was busy while the waiting-file list was being built during a POST, so
    /// <see cref="MigrationWaiting"/> is empty and <see cref="MigrationWaitingTotal"/> is 0 - which
    /// otherwise reads identically to "nothing is waiting".
    /// </summary>
    public bool MigrationWaitingBusy { get; private set; }

    private void ShowMigrationWaitingBusy()
    {
        // The busy flag, an empty list and a zero total are set together. The page can then tell
        // "couldn't list" apart from "nothing waiting", and the getter won't try to list again in
        // this request.
        MigrationWaitingBusy = true;
        MigrationWaitingTotal = 0;
        _migrationWaiting = Array.Empty<EncryptionMigrationWaitingFile>();
    }

    // Listing is best-effort during a POST: if the data folder is held elsewhere, the page says
    // that, instead of failing to load at all.
    private IReadOnlyList<EncryptionMigrationWaitingFile>? _migrationWaiting;

    public IReadOnlyList<EncryptionMigrationWaitingFile> MigrationWaiting
    {
        get
        {
            if (_migrationWaiting is null)
            {
                // At most 20 files are listed, and the total counts every waiting file. With no
                // migration pending, nothing is read from disk.
                try { (_migrationWaiting, MigrationWaitingTotal) = MigrationPending
                    ? _data.EncryptionMigrationFilesWaitingWithTotal(20)
                    : (Array.Empty<EncryptionMigrationWaitingFile>(), 0); }
                catch (DataFolderBusyException ex) when (HttpMethods.IsPost(Request.Method))
                {
                    _log.LogWarning(ex, "Data Security could not list migration files during a POST while the data folder was busy");
                    ShowMigrationWaitingBusy();
                }
            }
            return _migrationWaiting;
        }
    }

    /// <summary>How many files are waiting, in all; <see cref="MigrationWaiting"/> lists only the first 20.</summary>
    public int MigrationWaitingTotal { get; private set; }

    private IReadOnlyList<BackupInfo>? _recentBackups;
    private IReadOnlyList<DataService.MovedAsideCopyNotFound>? _movedCopiesNotFound;
    private bool _backupsUnlistable;

    /// <summary>Up to the five newest backups in <see cref="BackupDirectory"/>, newest first.</summary>
    public IReadOnlyList<BackupInfo> RecentBackups =>
        _recentBackups ??= ListBackupsBestEffort();

    private IReadOnlyList<BackupInfo> ListBackupsBestEffort()
    {
        try
        {
            // Only the first five entries are kept. The download link for an older new backup goes
            // through CreatedBackupFileName.
            return _backup.ListBackups().Take(5).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _log.LogWarning(ex, "Data Security couldn't list the backups folder");
            _backupsUnlistable = true;
            return Array.Empty<BackupInfo>();
        }
    }

    /// <summary>
    /// Moved-aside copies BrimeMex is still waiting to see returned. Empty when its record of
    /// them can't be read.
    /// </summary>
    public IReadOnlyList<DataService.MovedAsideCopyNotFound> MovedCopiesNotFound =>
        _movedCopiesNotFound ??= ListMovedCopiesNotFoundBestEffort();

    private IReadOnlyList<DataService.MovedAsideCopyNotFound> ListMovedCopiesNotFoundBestEffort()
    {
        try
        {
            return _data.MovedAsideCopiesNotFound();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException)
        {
            _log.LogWarning(ex, "Data Security couldn't read its record of moved-aside files");
            return Array.Empty<DataService.MovedAsideCopyNotFound>();
        }
    }

    /// <summary>
    /// Listing <see cref="BackupService.BackupDirectory"/> failed, so the page says so rather than
    /// saying there are no backups.
    /// </summary>
    public bool BackupsUnlistable
    {
        get
        {
            // Reading RecentBackups runs the listing if it hasn't run yet in this request, and
            // that listing is what sets _backupsUnlistable. Without this line the flag could be
            // read as false before any listing was tried.
            var _ = RecentBackups;
            return _backupsUnlistable;
        }
    }

    public string BackupDirectory => _backup.BackupDirectory;

    /// <summary>
    /// Filename of the backup the last button press actually created here: written by
    /// <c>OnPostBackupNow</c> when that backup is not among <see cref="RecentBackups"/> but is
    /// still on disk, and read by the page to decide whether to show its Download link.
    /// </summary>
    public string? CreatedBackupFileName { get; private set; }

    /// <summary>
    /// The notice shown after a data folder was set aside. The wording depends on whether its
    /// encryption information went with it (<paramref name="holdsEncryptionInformation"/>).
    /// </summary>
    public static string SetAsideReceipt(string folderPath, bool holdsEncryptionInformation = true)
    {
        if (!holdsEncryptionInformation)
        {
            // The folder has no data-encryption.json, so this text tells the user to put one back
            // before reopening.
            return $"Your data is set aside in {folderPath}. Nothing was deleted. Its encryption " +
                "information file (data-encryption.json) was missing, so none went with it. BrimeMex is " +
                "now using an empty data folder. To bring back earlier data, restore a backup from " +
                "Backups. To open the set-aside data again below, first put its matching " +
                "data-encryption.json inside that folder.";
        }
        return $"Your data is set aside in {folderPath}. Nothing was deleted, and its encryption " +
            "information went with it. BrimeMex is now using an empty data folder. To bring back earlier " +
            "data, restore a backup from Backups. If you find the passphrase or key later, or repair the " +
            "encryption information, open the set-aside data again below.";
    }

    /// <summary>
    /// The set-aside notice for a folder BrimeMex couldn't check; unlike <see cref="SetAsideReceipt"/>
    /// it says nothing about encryption information either way.
    /// </summary>
    public static string SetAsideReceiptUnchecked(string folderPath)
    {
        return $"Your data is set aside in {folderPath}. Nothing was deleted. BrimeMex is now using an " +
            "empty data folder. To bring back earlier data, restore a backup from Backups. BrimeMex " +
            "couldn't check that folder just now; Data Security below says what it can about opening " +
            "it again.";
    }

    /// <summary>
    /// The notice for a data folder set aside <em>as it was</em>, because BrimeMex couldn't tell how
    /// its data had been split; the parts are not put back together.
    /// </summary>
    public static string AsItIsReceipt(string folderPath)
    {
        return $"BrimeMex set aside what was in your data folder, as it was, in {folderPath}. " +
            "Nothing was deleted, and every other set-aside folder is as it was. BrimeMex couldn't tell " +
            "for certain how your data had been split, so it didn't put the parts back together; the " +
            "folders marked below may each hold only part of it. BrimeMex is now using an empty data " +
            "folder.";
    }

    /// <summary>
    /// The note for a set-aside folder that may hold only part of the data. <paramref name="asItIs"/>
    /// is a whole folder set aside as it was; <paramref name="partsNotHere"/> names where the rest may be.
    /// </summary>
    public static string MayBePartialCopy(bool asItIs, bool canOpen = true,
        IReadOnlyList<string>? partsNotHere = null)
    {
        return (asItIs
                ? "BrimeMex set this aside as it was, while a move of your data couldn't be finished, so it may hold only part of your data. "
                : "A move of your data into or out of this folder couldn't be finished, so it may hold only part of your data. ")
            + (partsNotHere is { Count: > 0 }
                ? "The rest may be in " + string.Join(" or ", partsNotHere) +
                    ", which isn't in your backups folder now."
                : "The rest may be in another folder marked like this one.")
            + (canOpen ? " Opening it again brings back only what is in this folder." : "");
    }

    /// <summary>The set-aside receipt after the user opened a folder again.</summary>
    public static string ReopenedReceipt(string reopened, string folderPath) =>
        $"BrimeMex opened {reopened} again. The data that was in your data folder is set aside in " +
        $"{folderPath}. Nothing was deleted.";

    /// <summary>
    /// What to say when the data opened again is still sealed.
    /// </summary>
    public static string StillLockedSuffix(DataService data, string setAsideFolderName) =>
        data.DescribeEncryptionLock() switch
        {
            EncryptionLockReason.Passphrase => " Unlock it below.",
            EncryptionLockReason.ComputerKeyUnavailable when data.MissingEncryptionInformation is null &&
                data.UndeterminedEncryptionInformation is null
                => " This computer still can't open it. To go back to the data you were using, set " +
                    $"this data aside again below, then open {setAsideFolderName} again from Data Security.",
            _ => " BrimeMex still can't open it. The ways out are below.",
        };

    /// <summary>Why a file couldn't be replaced while a migration was writing it.</summary>
    public static string MigrationStopCause(EncryptionMigrationStopCause cause) =>
        cause switch
        {
            EncryptionMigrationStopCause.FileInUse => "another program has it open",
            EncryptionMigrationStopCause.AccessDenied => "the system refused access to it. The file may be read-only, or its permissions may have changed",
            EncryptionMigrationStopCause.NoFreeSpace => "the drive is full",
            EncryptionMigrationStopCause.DoesNotOpen => "it starts like an encrypted file, but it doesn't open with your encryption key",
            _ => "it couldn't be replaced",
        };

    /// <summary>Why a file couldn't be read while a migration was checking it; null when there is nothing specific to say.</summary>
    public static string? MigrationReadStopCause(EncryptionMigrationStopCause cause) =>
        cause switch
        {
            EncryptionMigrationStopCause.FileInUse => "another program has it open",
            EncryptionMigrationStopCause.AccessDenied => "the system refused access to it. Its permissions may have changed",
            _ => null,
        };

    private const string PendingNoticeTail =
        "BrimeMex still has your encryption key, and the change is still pending. BrimeMex won't say every file is encrypted until this finishes.";

    /// <summary>The body of the notice shown while an encryption change is still pending.</summary>
    public static string PendingNoticeBody(EncryptionMigrationStop? stop)
    {
        // A stop that carries its own remedy uses it as is, ahead of the read and replace wording.
        if (stop?.Remedy is string remedy)
        {
            return remedy + " " + PendingNoticeTail;
        }
        // A file that couldn't be read may or may not be encrypted already, hence this separate
        // wording.
        if (stop is { CouldNotRead: true })
        {
            var cause = MigrationReadStopCause(stop.Cause);
            return "BrimeMex couldn't read " + stop.FileName + (cause != null ? ": " + cause : "") +
                ". Until it can, it can't tell whether that file is already encrypted. " + PendingNoticeTail;
        }
        if (stop is not null)
        {
            return $"BrimeMex couldn't encrypt {stop.FileName}: {MigrationStopCause(stop.Cause)}. " + PendingNoticeTail;
        }
        return "BrimeMex still has your encryption key, and the change is still pending, but at least one " +
            "app-managed file could not be replaced. BrimeMex won't say every file is encrypted until this finishes.";
    }

    /// <summary>The file the migration stopped at because it doesn't open with the key; null otherwise.</summary>
    public string? MigrationFileDoesNotOpen
    {
        get
        {
            var stop = _data.EncryptionMigrationStoppedOn;
            // Only a DoesNotOpen stop yields a name. Every other cause, and no stop at all, gives
            // null.
            return stop is null || stop.Cause != EncryptionMigrationStopCause.DoesNotOpen ? null : stop.FileName;
        }
    }

    /// <summary>How to finish when encryption stopped at a file that doesn't open with the key.</summary>
    public string DoesNotOpenStop(string fileName)
    {
        // The second way to finish is offered only for files the user added, because those can be
        // added again.
        var kind = HolderAddedFileKind(fileName);
        return "Encryption stopped at " + fileName + ". It starts like an encrypted file, but it doesn't open with your key. " +
            "That usually means it was damaged on disk, or it came from a copy of your data that used a different key. " +
            "BrimeMex left it exactly as it is and won't treat it as a plain file. " +
            $"To finish, close BrimeMex, replace {fileName} in {DataFolder} with the same file taken out of one of your backups (the .zip files in " +
            _backup.BackupDirectory + "), then reopen BrimeMex and retry here." +
            (kind != null
                ? $" This file is {kind}. If you still have the original, there's a second way to finish: move {fileName} out of {DataFolder} " +
                  "to another folder, such as your Desktop, retry here, and then add it again in BrimeMex."
                : "");
    }

    /// <summary>What kind of user-added file this is, or null when it is not one the user added.</summary>
    internal static string? HolderAddedFileKind(string fileName) =>
        fileName.StartsWith("invoice-attachments/expense-receipts/", StringComparison.Ordinal) ? "an expense receipt"
        : fileName.StartsWith("invoice-attachments/", StringComparison.Ordinal) ? "an invoice attachment"
        : fileName.StartsWith("receipt-evidence/", StringComparison.Ordinal) ? "a receipt photo"
        : fileName.StartsWith("invoice-logo.", StringComparison.Ordinal) && !fileName.Contains('/') ? "the invoice logo"
        : null;

    public string? Flash { get; private set; }

    public string? Error { get; private set; }

    public string? Warning { get; private set; }

    public bool ShowBackupsLink { get; private set; }

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // Setting Result here short-circuits the handler, so a request scoped to a partner never
        // runs any action on this page.
        if (_data.IsRequestScopedToPartner)
        {
            context.Result = RedirectToPage("/Index");
        }
        base.OnPageHandlerExecuting(context);
    }

    public const string SetAsideNoticeKey = "SetAsideNotice";

    public const string AlreadyFinishedReceipt =
        "BrimeMex found the record of a move of your data that had already finished, so nothing was moved.";

    // The minimum for a new passphrase and for a changed one.
    public const int MinPassphraseLength = 8;

    public const string EarlierBackupsAfterPassphraseChange =
        "Earlier passphrase-protected backups can still be used with Overlay Restore, keeping the new " +
        "passphrase; see Change your passphrase below.";

    // A restore started after the change and did not finish.
    public const string RestoreStartedAfterTheChange =
        "The encryption change finished, but a restore in this data folder started after it and did not " +
        "finish. BrimeMex is keeping balances and totals closed until a restore finishes cleanly. Open " +
        "/RecoverAccounts to see what happened.";

    // Added to the notice when the SQLite read copies didn't rebuild cleanly after a change.
    public const string ReadCopyNotRebuilt =
        "BrimeMex could not refresh its faster read copy of these files, so pages read the encrypted " +
        "files directly for now. It tries again the next time BrimeMex starts.";

    // The data folder was replaced or changed again before the receipt could be printed.
    public const string ChangedAgainEncryptionOff =
        "The encryption change finished, but this data folder was changed again before BrimeMex could " +
        "confirm it, by a restore, by example data, or by another BrimeMex window. Encryption is off " +
        "now. Turn it on again here if you want these files encrypted at rest.";
    public const string ChangedAgainEncryptionOn =
        "The encryption change finished, but this data folder was changed again before BrimeMex could " +
        "confirm it, by a restore, by example data, or by another BrimeMex window. Encryption is on " +
        "now, with the key settings those changes left, which may not be the ones this change made.";

    /// <summary>Shown after a recovery key was set up, where recovery keys are offered.</summary>
    public const string RecoveryKeySaved =
        "Recovery key set up. Backups made from now on can be restored with it; backups made before now can't. " +
        "Replacing or removing the key, or restoring a backup made without it, changes that for later backups.";

    public const string RecoveryKeyRemoved =
        "Recovery key removed. Backups made from now on can't be restored with a recovery key, unless you set " +
        "one up again or restore a backup made while one was set up. The printed sheet can still restore " +
        "backups made while it was set up.";

    public const string RecoveryKeyDarkLimitation =
        "This version of BrimeMex doesn't open data or restore backups with a recovery key.";

    // Shown next to the button that removes a key, where recovery keys are not offered.
    public const string RecoveryKeyRemoveWarningDark =
        "Removing it takes the key out of this data's encryption information, which later backups " +
        "copy. Backups already made aren't changed.";

    public const string RecoveryKeyRemovedDark =
        "Recovery key removed from this data's encryption information, which later backups copy. " +
        "Backups already made aren't changed.";

    public const string RecoveryKeyReceiptKey = "RecoveryKeyReceipt";

    /// <summary>Receipt value: the key was removed.</summary>
    public const string RecoveryKeyRemovedReceipt = "removed";

    private const string SavedReceiptPrefix = "saved:";

    /// <summary>
    /// The recovery-key panel's current state: the key's state, its id and the day it was created.
    /// </summary>
    public sealed record RecoveryKeyPanel(EncryptionMarkerRecovery.State State, string? KeyId, string? CreatedOn);

    public RecoveryKeyPanel RecoveryKey
    {
        get
        {
            var info = _data.RecoveryKeyInfo();
            // CreatedUtc is parsed with the invariant culture and round-trip kind, then shown in
            // local time. The month name in the format follows the current culture. A value that
            // fails to parse gives a null date and no exception.
            var when = DateTimeOffset.TryParse(
                    info.CreatedUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var created)
                ? created.ToLocalTime().ToString("MMMM d, yyyy")
                : null;
            return new RecoveryKeyPanel(info.State, info.KeyId, when);
        }
    }

    /// <summary>
    /// True when the request comes from this computer; the recovery-key actions gate on this.
    /// </summary>
    public bool RecoveryKeyOnThisComputer => StrictLoopback.IsStrictLoopback(HttpContext);

    /// <summary>
    /// Whether this build offers recovery keys to the user.
    /// </summary>
    public bool RecoveryKeysOffered => _recoveryKeyFeature.UserFacingEnabled;

    public static string RecoveryKeySavedReceipt(string keyId) => SavedReceiptPrefix + keyId;

    /// <summary>
    /// One-shot notice from a recovery-key action. Encryption and mode must look right
    /// before showing it, and the key must still be the one the receipt names.
    /// </summary>
    private void ShowRecoveryKeyReceipt()
    {
        // The receipt is read from TempData and so counts as used. It is shown at most once, even
        // when the checks below hide it.
        if (TempData[RecoveryKeyReceiptKey] is not string receipt) return;
        // A receipt is shown only while encryption is on in PortableKey mode. In any other state
        // it is dropped without a notice.
        if (!Enabled || Mode != DataService.EncMode.Os) return;

        var current = _data.RecoveryKeyInfo();
        if (receipt.StartsWith(SavedReceiptPrefix, StringComparison.Ordinal))
        {
            var keyId = receipt[SavedReceiptPrefix.Length..];
            // An empty key id, or one that differs from the current key, shows nothing. A key
            // replaced since the action then never gets the older receipt.
            if (RecoveryKeysOffered &&
                current.State == EncryptionMarkerRecovery.State.Supported &&
                keyId.Length > 0 &&
                string.Equals(current.KeyId, keyId, StringComparison.Ordinal))
            {
                Flash = RecoveryKeySaved;
                ShowBackupsLink = true;
            }
            return;
        }

        // "Key removed" is confirmed only if no key is present now. The wording depends on whether
        // recovery keys are offered.
        if (receipt == RecoveryKeyRemovedReceipt &&
            current.State == EncryptionMarkerRecovery.State.None)
        {
            Flash = RecoveryKeysOffered ? RecoveryKeyRemoved : RecoveryKeyRemovedDark;
        }
    }

    /// <summary>
    /// The computer-bound method's line: with a portable key it names that key, otherwise it says
    /// backups still need this computer.
    /// </summary>
    public string AutomaticModeLine
    {
        get
        {
            // A null key id means no portable key applies under this build's recovery-key setting,
            // so backups still need this computer.
            var keyId = AutomaticBackupReachCopy.PortableKeyId(_data.RecoveryKeyInfo(), _recoveryKeyFeature);
            return keyId is null
                ? "Mode: automatic - unlocks with your sign-in on this computer. Backups still need this "
                    + "computer-bound key; copying a ZIP alone does not make it recoverable on another computer."
                : AutomaticBackupReachCopy.WithKeyModeLine(keyId);
        }
    }

    private const string RestoreAccessHow =
        "close any program that has {0} open, or restore {1} permissions for your user account";

    /// <summary>
    /// The pronouns change for one file or many, so the template reads correctly either way.
    /// </summary>
    private static string HowToRestoreAccess(bool one) =>
        one ? string.Format(RestoreAccessHow, "it", "its") : string.Format(RestoreAccessHow, "them", "their");

    /// <summary>
    /// What a user can still do about files a backup left out: restore access to the unreadable ones,
    /// and keep the ones left out by their reserved name some other way.
    /// </summary>
    internal static string SkippedFilesRemedy(IReadOnlyList<string> skipped, int filesSkipped)
    {
        var reserved = SkippedByReservedName(skipped);
        // The count that was passed in and the list can disagree, so the larger one is taken and
        // the reserved names are subtracted. For example, with filesSkipped 4, three names listed
        // and one of them reserved, unreadable is 4 - 1 = 3. A zero or negative result means every
        // skipped file was left out by its reserved name.
        int unreadable = Math.Max(filesSkipped, skipped.Count) - reserved.Count;

        if (reserved.Count == 0)
        {
            return unreadable == 1
                ? $" Restore access to the file it couldn't read ({HowToRestoreAccess(true)}), then make another backup."
                : $" Restore access to the files it couldn't read ({HowToRestoreAccess(false)}), then make another backup.";
        }

        bool one = reserved.Count == 1;
        string them = one ? "it" : "them";
        var byDesign = $" {string.Join(", ", reserved)} {(one ? "is" : "are")} not in it, by design: BrimeMex always " +
               "leaves out a file named exports or decrypted-export at the top of the data folder, because its own export folders use those names. " +
               $"To keep {them}, rename {them} or move {them} into another folder and make another backup, or copy {them} somewhere separately.";
        if (unreadable <= 0) return byDesign;

        return (unreadable == 1
                   ? $" Restore access to the file it couldn't read ({HowToRestoreAccess(true)}), then make another backup."
                   : $" Restore access to the {unreadable} files it couldn't read ({HowToRestoreAccess(false)}), then make another backup.")
               + byDesign;
    }

    internal static string NotStoredExactlySentence(IReadOnlyList<string> notStoredExactly)
    {
        // At most five names are shown. For example, eight names show five plus "and 3 more".
        const int shown = 5;
        bool one = notStoredExactly.Count == 1;
        var named = notStoredExactly.Take(shown).Select(BackupService.DisplayName).ToList();
        return $"{notStoredExactly.Count} {(one ? "file or folder" : "files or folders")} whose name BrimeMex can't store exactly " +
               $"in a backup {(one ? "is" : "are")} not in it: {string.Join(", ", named)}" +
               (notStoredExactly.Count > shown ? $" and {notStoredExactly.Count - shown} more" : "") +
               $". Rename {(one ? "it" : "them")} in your data folder, then make another backup.";
    }

    internal static string FoldersNotListedSentence(IReadOnlyList<string> folders)
    {
        bool one = folders.Count == 1;
        // The same cap of five applies to folder names, with the rest counted.
        return $"BrimeMex couldn't list {BackupService.FoldersNamed(folders, n => n.Count > 5
            ? string.Join(", ", n.Take(5)) + $" and {n.Count - 5} more"
            : string.Join(", ", n))}, " +
               $"so this backup holds none of the files inside {(one ? "it" : "them")}, however many there are. " +
               $"Give your account access to list {(one ? "that folder" : "those folders")}, then make another backup.";
    }

    private static string NamedForReceipt(IReadOnlyList<string> names) => names.Count > 5
        ? string.Join(", ", names.Take(5)) + $" and {names.Count - 5} more"
        : string.Join(", ", names);

    /// <summary>
    /// The names the backup skipped because BrimeMex itself keeps them out.
    /// </summary>
    internal static IReadOnlyList<string> SkippedByReservedName(IReadOnlyList<string> skipped) =>
        BackupService.SplitByCause(skipped).Item1.Distinct(StringComparer.Ordinal).ToList();

    public void OnGet(string? setAside = null, string? reopened = null)
    {
        ShowRecoveryKeyReceipt();

        if (TempData.TryGetValue(SetAsideNoticeKey, out var n) && n is string setAsideNotice)
        {
            Warning = setAsideNotice;
        }

        var folder = string.IsNullOrEmpty(setAside)
            ? null
            : SetAsideFolders.FirstOrDefault(f => string.Equals(f.Name, setAside, StringComparison.OrdinalIgnoreCase));
        if (folder is null) return;

        if (string.IsNullOrEmpty(reopened))
        {
            Flash = folder.AsItIs
                ? AsItIsReceipt(folder.FullPath)
                : folder.CouldNotCheck
                    ? SetAsideReceiptUnchecked(folder.FullPath)
                    : SetAsideReceipt(folder.FullPath,
                        folder.HoldsEncryptionInformation || !folder.EncryptedWithoutInformation);
            ShowBackupsLink = true;
            return;
        }

        // The "reopened" receipt appears only once the reopened folder is no longer in the
        // set-aside list.
        if (SetAsideFolders.All(f => !string.Equals(f.Name, reopened, StringComparison.OrdinalIgnoreCase)))
            Flash = ReopenedReceipt(reopened, folder.FullPath);
    }

    public IActionResult OnPostReopen(string folderName, bool confirmReopen)
    {
        // Opening a set-aside folder puts its contents back into the real data folder.
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        if (!confirmReopen)
        {
            Error = "Nothing was moved. Tick the box to confirm.";
            return Page();
        }

        DataSetAsideResult result;
        try
        {
            // A null folder name becomes an empty one, so the service decides how to reject it.
            result = _data.ReopenSetAsideData(folderName ?? "");
        }
        catch (SetAsideMoveException ex)
        {
            _log.LogWarning(ex, "Reopen stopped at {Entry}", ex.EntryName);
            // Interrupted part-way: the gate is asked to look again before the unlock page takes
            // over.
            _recoveryGate?.ReconsiderAfterInterruptedRestore();
            return Redirect("/UnlockData");
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or
            IOException or UnauthorizedAccessException)
        {
            // Stopped part-way: the unlock page can finish it.
            if (_data.SetAsideUnfinished)
            {
                _log.LogWarning(ex, "Reopen stopped part-way");
                _recoveryGate?.ReconsiderAfterInterruptedRestore();
                return Redirect("/UnlockData");
            }

            // The ordinary move failures (a name clash, another program holding a file) get their
            // own message.
            _log.LogWarning(ex, "Reopen did not run");
            Error = ex.Message;
            return Page();
        }

        // The data folder in use may have changed: relock the vault and let the recovery gate
        // look again.
        _vault?.Relock();
        _recoveryGate?.ReconsiderAfterInterruptedRestore();
        if (result.NothingMoved)
        {
            // The move had already finished: the ordinary receipt would describe a move that
            // never happened. If the data is still sealed, say that on the unlock page.
            if (_data.EncryptionLocked)
            {
                // The unlock page reads its notice from this TempData key, so the notice survives
                // the redirect.
                TempData["UnlockDataNotice"] = AlreadyFinishedReceipt;
                return Redirect("/UnlockData");
            }
            Flash = AlreadyFinishedReceipt;
            return Page();
        }

        // If the data it returned is still sealed, the receipt goes to Unlock data instead.
        if (_data.EncryptionLocked)
        {
            TempData["UnlockDataNotice"] = ReopenedReceipt(result.ReopenedFolderName ?? "", result.FolderPath) +
                                           StillLockedSuffix(_data, result.FolderName);
            return Redirect("/UnlockData");
        }

        // Redirect so the receipt is shown on a fresh GET.
        return Redirect("/DataSecurity?reopened=" + Uri.EscapeDataString(result.ReopenedFolderName ?? "")
                        + "&setAside=" + Uri.EscapeDataString(result.FolderName));
    }

    public IActionResult OnPostBackupNow()
    {
        try
        {
            var result = _backup.CreateBackup("brimemex-backup-");
            // RecentBackups is first read here, after the backup exists, so the new file is listed
            // if it is among the five newest.
            bool createdListed = RecentBackups.Any(b => string.Equals(b.FileName, result.FileName,
                StringComparison.Ordinal));
            if (!createdListed &&
                BackupService.IsBackupFileName(result.FileName) &&
                System.IO.File.Exists(System.IO.Path.Combine(_backup.BackupDirectory, result.FileName)))
            {
                // A backup outside RecentBackups' five can still be downloadable;
                // key only the exact filename this press produced.
                CreatedBackupFileName = result.FileName;
            }
            // Either way the page can show a Download link for this backup.
            bool createdDownloadable = createdListed || CreatedBackupFileName is not null;

            // Folders BrimeMex couldn't list get a sentence of their own, apart from the files it
            // couldn't read.
            int notStored = result.NotStoredExactly.Count;
            var foldersUnlisted = BackupService.SplitByKind(result.SkippedFiles).folders;
            var listable = result.SkippedFiles.Where(n => !BackupService.IsUnlistedFolder(n)).ToList();
            // This number covers the skipped entries that are neither not-stored-exactly names nor
            // unlisted folders. For example, with 7 skipped, 2 not stored exactly and 1 unlisted
            // folder, the receipt counts 4. The same number decides whether SkippedFilesRemedy is
            // added.
            int reserved = result.FilesSkipped - notStored - foldersUnlisted.Count;
            Flash = result.FilesSkipped == 0
                ? $"Backup receipt: created {result.FileName} in {_backup.BackupDirectory}." + (createdDownloadable ? " Download it below." : "")
                : $"Backup receipt: created {result.FileName} in {_backup.BackupDirectory}. This backup is incomplete:" +
                    (reserved > 0 ? $" {reserved} file(s) {(SkippedByReservedName(listable).Count == 0 ? "could not be read and " : "")}are not in it: {NamedForReceipt(listable)}." : "") +
                    (foldersUnlisted.Count > 0 ? $" {FoldersNotListedSentence(foldersUnlisted)}" : "") +
                    (notStored > 0 ? $" {NotStoredExactlySentence(result.NotStoredExactly)}" : "") +
                    result.SkippedFilesListSentence +
                    (reserved > 0 ? SkippedFilesRemedy(listable, reserved) : "") +
                    (createdDownloadable ? " You can still download this one below." : "");
            // This is appended in both cases, after a complete or an incomplete receipt.
            Flash += BackupService.LinksLeftOutSentence(result.FileName, result.LinksLeftOut);
        }
        catch (BackupPathNotRepresentableException ex)
        {
            // A file whose name this writer cannot store exactly refuses the whole backup.
            _log.LogWarning(ex, "Backup from Data Security refused a filename it cannot store exactly");
            Error = ex.Message;
        }
        catch (LinksLeftOutNotRecordableException ex)
        {
            // The same for a record of the links a backup leaves out.
            _log.LogWarning(ex, "Backup from Data Security refused a record of the links it leaves out");
            Error = ex.Message;
        }
        catch (DataFolderBusyException ex)
        {
            _log.LogWarning(ex, "Backup from Data Security waited for another window's data-folder lease");
            Error = "BrimeMex did not make a backup in this window. " + ex.Message;
            // A busy folder also makes the waiting-file list unreadable. This marks it busy up
            // front, so the page doesn't try to list it and show an empty list that looks
            // complete.
            ShowMigrationWaitingBusy();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Nothing in the data folder changed before this failed: CreateBackup writes a
            // new file and doesn't touch the data files.
            _log.LogWarning(ex, "Backup from Data Security failed");
            Error = "BrimeMex couldn't make the backup. Nothing in your data folder changed. " +
                (EncryptionMigrationStop.Classify(ex) == EncryptionMigrationStopCause.NoFreeSpace
                    ? "The drive is full; free some space, then try again."
                    : ex is UnauthorizedAccessException
                        ? $"The system refused to let BrimeMex write in {_backup.BackupDirectory}. Restore that folder's permissions for your user account, then try again."
                        : $"BrimeMex couldn't make the backup in {_backup.BackupDirectory}. Close any program using that folder and check it has free space, then try again.");
        }

        return Page();
    }

    /// <summary>
    /// The exact text a user must type to move a file aside: the file name itself.
    /// </summary>
    public static string MoveFileAsideAcknowledgment(string fileName) => fileName;

    /// <summary>What a file holds, for a sentence that has to say what moving it aside gives up.</summary>
    public static string WhatTheFileHolds(string fileName)
    {
        // Backslashes become forward slashes and the name is lowercased before matching.
        // HolderAddedFileKind does neither, and it also requires the logo to sit at the top level.
        var name = fileName.Replace('\\', '/').ToLowerInvariant();
        return name.StartsWith("invoice-attachments/expense-receipts/", StringComparison.Ordinal) ? "an expense receipt"
            : name.StartsWith("invoice-attachments/", StringComparison.Ordinal) ? "an invoice attachment"
            : name.StartsWith("receipt-evidence/", StringComparison.Ordinal) ? "a receipt photo"
            : name.StartsWith("invoice-logo.", StringComparison.Ordinal) ? "your invoice logo"
            : $"the records BrimeMex keeps in {fileName}";
    }

    public IActionResult OnPostMoveFileAside(string fileName, string confirmFileName)
    {
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        // Only the typed confirmation is trimmed. The file name must match it exactly, case
        // included.
        if (string.IsNullOrEmpty(fileName) ||
            !string.Equals(confirmFileName?.Trim(), MoveFileAsideAcknowledgment(fileName), StringComparison.Ordinal))
        {
            Error = $"Nothing was moved. Type {fileName} to confirm.";
            return Page();
        }

        DataSetAsideResult result;
        try
        {
            result = _data.SetAsideUnconvertedFile(fileName);
        }
        catch (SetAsideMoveException ex)
        {
            _log.LogWarning(ex, "Moving {File} aside was refused", fileName);
            Error = $"BrimeMex couldn't move {ex.EntryName}, so nothing was moved. If another program has it open, close it. " +
                    "If its permissions changed, restore them for your user account. Then retry, or make a backup first below.";
            return Page();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Moving {File} aside did not run", fileName);
            Error = ex.Message;
            return Page();
        }

        var movedName = result.MovedFileName ?? fileName;
        var where = System.IO.Path.Combine(result.FolderPath, movedName.Replace('/', System.IO.Path.DirectorySeparatorChar));
        var moved = $"BrimeMex moved {movedName} to {where}.";

        // With that file out of the way, resume the migration here rather than asking for a restart.
        DataFolderGeneration generation;
        try
        {
            // The migration resumes under the write lease, with the generation captured for the
            // receipt check below.
            generation = ChangeAndCaptureGeneration(_data.ResumeEncryptionMigration);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Encryption follow-up could not finish after moving {File} aside", movedName);
            Warning = moved + " BrimeMex couldn't finish checking encryption after the move. Retry encryption, or reload Data Security to see its current state.";
            return Page();
        }

        if (_data.EncryptionMigrationPending)
        {
            // The move succeeded, but other files still block the migration. The message is a
            // Warning and no receipt is shown.
            Warning = moved + " Encryption still couldn't finish; the files it is waiting on are listed below.";
            return Page();
        }

        var receipt = $"BrimeMex moved {movedName} to {where} and finished encrypting without it. A README beside it says how to put it back.";
        try
        {
            // The same text is used for the receipt and for the read-copy warning. A failure here
            // keeps the move but explains that the receipt wasn't refreshed.
            PublishAfterShadowRebuild(generation, receipt, receipt);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Encryption finished after moving {File}; its receipt could not be refreshed", movedName);
            Warning = receipt + " BrimeMex couldn't refresh its receipt or read copies afterward. Wait for other work in this data folder to finish, then reload Data Security.";
        }
        return Page();
    }

    public IActionResult OnPostStopWaitingForMovedCopy(string copy, string confirmCopy)
    {
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        if (string.IsNullOrEmpty(copy) || !string.Equals(confirmCopy?.Trim(), copy, StringComparison.Ordinal))
        {
            Error = "Nothing was changed. Type " + copy + " to confirm.";
            return Page();
        }

        try { _data.StopWaitingForMovedAsideCopy(copy); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Stopping the wait for a moved-aside copy did not run");
            Error = ex.Message;
            return Page();
        }

        // Clearing the cache makes the page list the moved-aside copies again after the change.
        _movedCopiesNotFound = null;
        Flash = "BrimeMex no longer waits for " + copy + ". If that copy was encrypted with this folder's " +
                "key, it can't be opened once encryption is off.";
        return Page();
    }

    public IActionResult OnGetDownloadBackup(string fileName)
    {
        // Only serve a file this page would itself have listed: a full-backup ZIP straight under
        // the backup directory. Anything else - a name with a path in it, a different extension -
        // is not a backup as far as this page is concerned.
        if (!BackupService.IsBackupFileName(fileName)) return NotFound();

        var path = Path.Combine(_backup.BackupDirectory, fileName);
        // The file is sent as a zip named as on disk. A file deleted since the check gives
        // NotFound.
        return System.IO.File.Exists(path) ? PhysicalFile(path, "application/zip", fileName) : NotFound();
    }

    public IActionResult OnPostEnableOs()
    {
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        try
        {
            var generation = ChangeAndCaptureGeneration(() => _data.EnableEncryption(usePassphrase: false));
            var changeFinished = $"BrimeMex encrypted the app-managed files in {DataFolder} and created data-encryption.json there. " +
                                 "The unlock key is protected by this computer's OS keystore. Keep normal backups, delete old decrypted-export folders or plain copies " +
                                 "you no longer need, and use Turn off encryption here if you want these files plain again.";
            PublishAfterShadowRebuild(generation, "Encryption receipt: " + changeFinished, "Encryption is on. " + changeFinished);
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException
            or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Encryption change refused: a restore in this data folder did not finish");
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Enable encryption (OS keystore) failed");
            Error = ErrorCopy.CouldntFinish("Turning on encryption",
                "BrimeMex keeps reading every file it can still read, encrypted or not.",
                "Try again, or make a backup first.");
        }
        return Page();
    }

    public IActionResult OnPostEnablePassphrase(string passphrase, string confirm)
    {
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        // The length counts UTF-16 characters, and a passphrase made only of whitespace is refused
        // before the length check.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < MinPassphraseLength)
        {
            Error = $"Choose a passphrase of at least {MinPassphraseLength} characters.";
            return Page();
        }
        if (passphrase != confirm)
        {
            Error = "The two passphrases don't match.";
            return Page();
        }

        try
        {
            // The change and the generation capture happen under one lease. The receipt is
            // published after the read models are rebuilt.
            var generation = ChangeAndCaptureGeneration(() => _data.EnableEncryption(usePassphrase: true, passphrase: passphrase));
            var changeFinished = $"BrimeMex encrypted the app-managed files in {DataFolder} and created data-encryption.json there. " +
                                 "The unlock key is protected by your passphrase; there is no recovery if you lose it. " +
                                 "Keep the passphrase somewhere safe, delete old decrypted-export folders or plain copies you no longer need, and use Turn off encryption here if you want these files plain again.";
            PublishAfterShadowRebuild(generation, "Encryption receipt: " + changeFinished, "Encryption is on. " + changeFinished);
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException
            or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Encryption change refused: a restore in this data folder did not finish");
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Enable encryption (passphrase) failed");
            Error = ErrorCopy.CouldntFinish("Turning on encryption",
                "BrimeMex keeps reading every file it can still read, encrypted or not.",
                "Try again, or make a backup first.");
        }
        return Page();
    }

    /// <summary>
    /// Captures the data folder's generation under the write lease, then runs the change. Callers
    /// pass that generation to <see cref="PublishAfterShadowRebuild"/> to decide whether the
    /// completed change still belongs to this folder.
    /// </summary>
    private DataFolderGeneration ChangeAndCaptureGeneration(Action change)
    {
        // The generation is captured under the same write lease as the change, and before it runs.
        // Any later replacement or restore then shows as a change since this point. The lease is
        // released when this method returns.
        using var lease = _data.AcquireDataWriteLease();
        var generation = _data.CaptureDataFolderGeneration();
        change();
        return generation;
    }

    /// <summary>
    /// Rebuilds the SQLite read models, then publishes the receipt only if the data folder is still
    /// the one the change was made in and encryption is on.
    /// </summary>
    private void PublishAfterShadowRebuild(DataFolderGeneration generation, string receipt, string changeFinished)
    {
        // The read models are rebuilt before the lease is taken. The check that follows, under the
        // lease, decides whether this request still has a receipt to show for that rebuild.
        BusinessSqliteParityReport business = _data.MigrateBusinessSqliteFromFlatFiles();
        PersonalSqliteParityReport personal = _data.MigratePersonalSqliteFromFlatFiles();
        using var lease = _data.AcquireDataWriteLease();
        var change = _data.DataFolderChangedSince(generation);
        // An unfinished restore is checked first. It is reported as an Error, and neither the
        // read-copy warning nor the receipt is shown for this change.
        if (change == DataFolderChange.RestoreDidNotFinish)
        {
            _log.LogWarning("Encryption change finished; a restore that started after it did not " +
                   "finish, so the SQLite read models were not rebuilt");
            Error = RestoreStartedAfterTheChange;
            return;
        }
        // A folder that was replaced gets no receipt, and neither does a folder where encryption
        // is now off. With encryption still on, the user gets a Warning that the key settings may
        // differ. With it off, the user gets an Error.
        if (change == DataFolderChange.Replaced || !_data.EncryptionEnabled)
        {
            // The folder's contents are now what another change left; no receipt is printed.
            _log.LogWarning("Encryption change finished; the data folder was replaced or changed " +
                   "again before the receipt, so none was printed");
            if (_data.EncryptionEnabled)
            {
                Warning = ChangedAgainEncryptionOn;
                return;
            }

            Error = ChangedAgainEncryptionOff;
            return;
        }

        // This is reached only when the folder is unchanged and encryption is on. Even with the
        // read copies mismatched, the change itself finished, so the notice is a Warning and not
        // an Error.
        if (!business.IsMatch || !personal.IsMatch)
        {
            _log.LogWarning("Encryption change finished; SQLite read models did not rebuild cleanly. Business: {Business}. Personal: {Personal}",
                string.Join(" ", business.Differences), string.Join(" ", personal.Differences));
            Warning = changeFinished + " " + ReadCopyNotRebuilt;
        }
        else
        {
            Flash = receipt;
        }
    }

    public IActionResult OnPostDisable()
    {
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        try
        {
            _data.DisableEncryption();
            Flash = "Encryption is off. The app-managed files in " + DataFolder + " are plain files again. " +
                    "Turn encryption back on here when you want those files encrypted at rest again.";
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException
            or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Encryption change refused: a restore in this data folder did not finish");
            Error = ex.Message;
        }
        catch (EncryptionTurnOffWaitsForMovedFileException ex)
        {
            _log.LogWarning(ex, "Disable encryption waits for a file moved aside unread");
            Error = ex.Message;
        }
        catch (InvalidDataException ex) when (MigrationFileDoesNotOpen is string stuck)
        {
            _log.LogWarning(ex, "Disable encryption stopped on a file that does not open");
            Error = "Turning encryption off stopped, and nothing was changed: " + stuck +
                    " doesn't open with your encryption key, so BrimeMex can't write it back as a plain file. " +
                    "The \"Encryption needs to finish\" notice on this page says how to finish.";
        }
        catch (EncryptionChangeUnfinishedException ex)
        {
            _log.LogWarning(ex, "Turning encryption off refused: an earlier change has not finished");
            Error = ex.Message;
        }
        catch (EncryptionTurnOffLeftMovedCopyPlainException ex)
        {
            _log.LogWarning(ex, "Turning encryption off stopped with a moved copy left plain");
            Error = ex.Message;
        }
        catch (SealedClutterOpeningLimitException ex)
        {
            _log.LogWarning(ex, "Turning encryption off refused before plaintext conversion");
            Error = "Encryption is still on, and its key was not deleted. No plaintext conversion started. " +
                    $"The possibly sealed file {ex.RelativePath} is too large to open safely here. " +
                    "Keep the key and file unchanged, and contact support before trying to turn encryption off again.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Disable encryption failed");
            Error = ErrorCopy.CouldntFinish("Turning off encryption",
                "If it stopped before changing anything, your files are as they were. If it stopped part-way, some files are plain again and the rest are still encrypted; BrimeMex reads both with your key, and the next time it starts it tries to encrypt the plain ones again.",
                "If a file is open in another program, close it, then try again. If this page offers to move a file aside, you can move that one file aside, then try again.");
        }
        return Page();
    }

    /// <summary>
    /// Resumes a stopped encryption migration. Pressing it with nothing left to do is harmless.
    /// </summary>
    public IActionResult OnPostRetryMigration()
    {
        DataFolderGeneration generation;
        try
        {
            generation = ChangeAndCaptureGeneration(
                _data.ResumeEncryptionMigration);
            // Still pending is reported as a Warning, and no receipt is published.
            if (_data.EncryptionMigrationPending)
            {
                Warning = "Encryption still couldn't finish; the files it is waiting on are listed below.";
                return Page();
            }

            PublishAfterShadowRebuild(generation,
                "Encryption finished. Every financial file BrimeMex uses in the DataFolder is now protected at rest. " +
                "A file you moved aside into backups isn't one of them; it stays as it was until you put it back.",
                "Encryption finished. Every financial file BrimeMex uses in the DataFolder is now protected at rest. " +
                "A file you moved aside into backups isn't one of them; it stays as it was until you put it back.");
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException
            or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Encryption change refused: a restore in this data folder did not finish");
            Error = ex.Message;
        }
        catch (InvalidDataException ex) when (MigrationFileDoesNotOpen is string stuck)
        {
            _log.LogWarning(ex, "Resume encryption migration stopped on a file that does not open");
            // The same stuck file again: the short message relies on the notice already on the
            // page.
            Error = "Encryption stopped at " + stuck + " again. Nothing was changed.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Resume encryption migration failed");
            Error = ErrorCopy.CouldntFinish("Finishing encryption",
                "BrimeMex still has your encryption key, and the change is still pending; it did not fall back to plain files.",
                "Close any BrimeMex CSV open in Excel or another program, make sure the drive has free " +
                "space, then retry here.");
        }
        return Page();
    }

    public IActionResult OnPostExport()
    {
        try
        {
            var (exportDir, count) = _data.ExportDecryptedCopy();
            Flash = $"Export receipt: wrote {count} decrypted file(s) to {exportDir}. " +
                    $"Your encrypted originals in {DataFolder} were not changed. " +
                    "Protect that folder like a full household copy, then delete it when you're done — those copies are not encrypted.";
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException
            or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Encryption change refused: a restore in this data folder did not finish");
            Error = ex.Message;
        }
        catch (SealedClutterOpeningLimitException ex)
        {
            _log.LogWarning(ex, "Decrypted export refused before creating an output");
            Error = "No decrypted export was started by this attempt, and the encryption key remains available. " +
                    $"The possibly sealed file {ex.RelativePath} is too large to open safely here. " +
                    "Keep the key and file unchanged, and contact support before trying the export again.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Decrypted export failed");
            Error = ErrorCopy.CouldntFinish("The export",
                "Your encrypted data files weren't changed — this only writes copies into a separate 'decrypted-export' folder.",
                "A partial, unencrypted copy may have been started there; delete that folder, then try again.");
        }
        return Page();
    }

    /// <summary>
    /// Change the unlock key's passphrase - re-wraps the existing key, so nothing on disk is
    /// re-encrypted and no mode change or data migration happens.
    /// </summary>
    public IActionResult OnPostChangePassphrase(string current, string newPassphrase, string confirm)
    {
        var redirect = Services.ExploreGuards.ExploreOwnDataBoundary(this, "data-encryption");
        if (redirect != null) return redirect;

        if (string.IsNullOrWhiteSpace(newPassphrase) || newPassphrase.Length < MinPassphraseLength)
        {
            Error = $"Your new passphrase must be at least {MinPassphraseLength} characters.";
            return Page();
        }
        if (newPassphrase != confirm)
        {
            Error = "The two new passphrases don't match.";
            return Page();
        }

        try
        {
            // OS keystore mode: no passphrase is involved, so there's nothing to change -
            // ChangePassphrase simply reports false rather than erroring.
            bool changed;
            BackupResult? freshBackup = null;
            // One write section: the check, the re-wrap and the fresh backup.
            using (_data.AcquireDataWriteLease())
            {
                // A null current passphrase becomes empty, which counts as wrong. False also
                // covers OS keystore mode, where no passphrase exists.
                changed = _data.ChangePassphrase(current ?? string.Empty, newPassphrase);
                if (changed)
                {
                    // A failed backup doesn't undo the passphrase change. It only picks the
                    // Warning further down.
                    try { freshBackup = _backup.CreateBackupAfterPassphraseChange(); }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Passphrase changed; the fresh backup after it failed");
                    }
                }
            }
            if (!changed)
            {
                Error = "That current passphrase was wrong — nothing changed.";
            }
            else if (freshBackup is { FilesSkipped: 0 })
            {
                Flash = $"Passphrase changed. Use the new one next time you start the app. BrimeMex made a fresh backup, {freshBackup.FileName}, which opens with the new passphrase. {EarlierBackupsAfterPassphraseChange}" +
                    BackupService.LinksLeftOutSentence(freshBackup.FileName, freshBackup.LinksLeftOut);
                ShowBackupsLink = true;
            }
            else if (freshBackup is not null)
            {
                Warning = $"Passphrase changed. Use the new one next time you start the app. BrimeMex made a fresh backup, {freshBackup.FileName}, but it is incomplete: " +
                    $"{freshBackup.IncompleteDetail} " +
                    $"{EarlierBackupsAfterPassphraseChange}" +
                    BackupService.LinksLeftOutSentence(freshBackup.FileName, freshBackup.LinksLeftOut);
                ShowBackupsLink = true;
            }
            else
            {
                Warning = $"Passphrase changed. Use the new one next time you start the app. BrimeMex could not make a fresh backup after the change. Run Back up now on Backups. {EarlierBackupsAfterPassphraseChange}";
                ShowBackupsLink = true;
            }
        }
        catch (Exception ex) when (ex is IncompleteRestoreWriteRefusedException
            or SetAsideUnfinishedWriteRefusedException)
        {
            _log.LogWarning(ex, "Passphrase change refused: a restore in this data folder did not finish");
            Error = ex.Message;
        }
        return Page();
    }
}
