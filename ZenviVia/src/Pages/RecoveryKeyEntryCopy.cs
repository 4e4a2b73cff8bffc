/*
 * Supplies the user-facing wording for four flows: opening a locked data folder with a printed
 * recovery key, restoring a backup with that key, resolving a keyed restore that stopped partway,
 * and restoring a backup this computer can open. Fixed sentences are compile-time constants, and
 * many are built from shared private pieces such as the nothing-changed sentence and the support
 * contact, so the same words recur exactly wherever they are used. Methods take outcome values
 * from the key parser, the key proof and the restore services and choose text with switch
 * expressions, where the order of the arms decides precedence. Some sentences are assembled across
 * calls: KeptOmissions hands its tail to KeptFolderConsequence, and FinishRefusal appends
 * FinishNext. The class holds no mutable state: every field is a constant and every method depends
 * only on its arguments.
 */
using System.Collections.Generic;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>
/// Public constants are read directly by the pages. Private ones exist only to be concatenated into
/// other constants and methods, so editing one changes every message built from it.
/// </summary>
public static class RecoveryKeyEntryCopy
{
    /// <summary>
    /// The support contact is appended only where no in-app step remains: MarkerNotRestored, both
    /// TooLarge texts in NotProven, and NoBackupWithAKeySupport.
    /// </summary>
    private const string Support = "help@ledger-support.example";

    /// <summary>
    /// Carries its own full stop and has no surrounding spaces. Each user supplies the separating
    /// space, as NoRecoveryKeyLive does before it and NotAnAutomaticBackup does after it.
    /// </summary>
    private const string NothingChanged = "Nothing was changed.";

    /// <summary>
    /// Two forms of the same phrase, one for the middle of a sentence and one for the start.
    /// </summary>
    private const string Keyring = "this computer's keyring (the system's store for saved passwords)";
    /// <summary>
    /// KeyringStart opens the second sentence of UnlockedForThisSession. Keyring sits mid-sentence
    /// after "This is open for now:" in RestoredForThisSession, Finished and RecoveryRestored.
    /// </summary>
    private const string KeyringStart = "This computer's keyring (the system's store for saved passwords)";

    public const string FormTitle = "Use your recovery key";

    /// <summary>
    /// The nine groups of four here must agree with the 36-character count in KeyText's WrongLength
    /// message (9 × 4 = 36), so the two texts change together.
    /// </summary>
    public const string KeyFieldHint =
        "Nine groups of four characters, as printed on the sheet. Spaces and dashes don't matter.";

    public const string UnlockButton = "Open with recovery key";
    public const string RestoreButton = "Restore with recovery key";

    /// <summary>
    /// FinishExplained describes what this action does: it runs the restore again from the start,
    /// from the same backup, with the same key.
    /// </summary>
    public const string FinishButton = "Finish the restore with your recovery key";

    /// <summary>
    /// FinishNext offers roll back only when the safety snapshot still matches. RollBackExplained
    /// says that roll back needs no recovery key.
    /// </summary>
    public const string RollBackButton = "Roll back";

    /// <summary>
    /// KeyedRestoreRefusal returns this text unchanged. FinishRefusal writes its own sentence about
    /// the backup's key and pairs it with the Update next step.
    /// </summary>
    public const string SetUpByANewerBrimeMex =
        "This recovery key was set up by a newer BrimeMex. Update BrimeMex, then try again.";

    /// <summary>
    /// Unlike the backup variant, this text doesn't append the nothing-changed sentence. It sends
    /// the user to a Clean restore in a copy of the program that opens normally, because the
    /// Backups page isn't available while this folder is locked.
    /// </summary>
    public const string RecoveryInformationDamagedLive =
        "This data folder's recovery key information is damaged, so a recovery key can't open it. "
        + "Keep the data folder and your backup ZIPs as they are. "
        + "A backup made while a recovery key was set up can still be restored with that key's "
        + "printed sheet: in a BrimeMex that opens normally (for example on another computer), "
        + "copy the ZIP into its backups folder and use Clean restore. Backups isn't available "
        + "while this folder is locked.";

    /// <summary>
    /// KeyedRestoreRefusal returns this for RecoveryInformationDamaged. FinishRefusal uses its own
    /// wording, which names the archive instead of saying "this backup".
    /// </summary>
    public const string RecoveryInformationDamagedBackup =
        "This backup's recovery key information is damaged, so a recovery key can't restore it. "
        + NothingChanged + " Choose another backup made while a recovery key was set up.";

    public const string NotCoveredByTheKey =
        "The recovery key opens your encrypted financial data. It isn't used for the Household Vault, "
        + "which opens with its own Survivor Sheet, or for app-lock passwords, the license activation or "
        + "linked phones. If BrimeMex asks for any of those, enter them or set them up again.";

    public const string NothingToCheckYet =
        "There was no encrypted data to check this key against yet.";

    /// <summary>
    /// The live and backup forms of the same refusal. KeyedRestoreRefusal and FinishRefusal both
    /// use only the backup form, NoRecoveryKeyBackup.
    /// </summary>
    public const string NoRecoveryKeyLive =
        "No recovery key is set up for this data, so a key can't open it. " + NothingChanged;

    public const string NoRecoveryKeyBackup =
        "This backup was made without a recovery key, so a key can't restore it. " + NothingChanged;

    /// <summary>
    /// The live folder's wrong-key text never carries a key id, unlike NotThisBackupsKey, which can
    /// add one.
    /// </summary>
    public const string NotThisDatasKey =
        "That isn't this data's recovery key. " + NothingChanged;

    /// <summary>
    /// Each of these titles repeats the opening words of its matching text, Unlocked or
    /// UnlockedForThisSession.
    /// </summary>
    public const string UnlockedTitle = "Unlocked.";
    public const string UnlockedForNowTitle = "Unlocked for now.";

    public const string Unlocked =
        "Unlocked. BrimeMex now opens this data with your sign-in here.";

    /// <summary>
    /// The keyring phrase starts a sentence here, so the capitalised KeyringStart form is used.
    /// This whole text is also the prefix of UnlockedForThisSessionMigrationPending.
    /// </summary>
    public const string UnlockedForThisSession =
        "Unlocked for now. " + KeyringStart + " didn't accept the key, so BrimeMex will ask for it "
        + "again next time.";

    /// <summary>
    /// Appends one sentence to UnlockedForThisSession, so an edit to that base text shows up in
    /// both messages.
    /// </summary>
    public const string UnlockedForThisSessionMigrationPending =
        UnlockedForThisSession + " Finishing encryption waits until this computer's keyring accepts the key.";

    public const string AlreadyUnlocked = "Your data is already open.";

    public const string NotApplicable =
        "A recovery key can't open this data folder: it doesn't use Automatic encryption, or its "
        + "encryption information can't be read. " + NothingChanged;

    public const string KeyEntryNotAvailable =
        "Opening data with a recovery key isn't available in this version of BrimeMex. "
        + NothingChanged;

    /// <summary>
    /// The two texts for a live unlock blocked by an unfinished restore. The keyed one sends the
    /// user to the unfinished-restore page; the ordinary one points to the recovery restore form
    /// further down the same page.
    /// </summary>
    public const string KeyedRestoreUnfinishedHere =
        "A restore with a recovery key started in this data folder and didn't finish, so BrimeMex "
        + "didn't use the key. Entering the key changed nothing. Open the unfinished-restore page "
        + "(/RestoreIncomplete) to see whether you can finish it or roll it back.";

    public const string OrdinaryRestoreUnfinishedHere =
        "A restore started in this data folder didn't finish, so BrimeMex didn't use the key "
        + "to open it. Entering the key changed nothing. To replace this data folder, restore "
        + "a backup with your recovery key below.";

    /// <summary>
    /// Embeds OpenableRestoreBelow, which in turn quotes OpenableRestoreTitle, so this sentence
    /// names the heading the user will actually see. OpenableRestoreBelow ends with a full stop, so
    /// one space is added before the support sentence.
    /// </summary>
    public const string MarkerNotRestored =
        "BrimeMex checked the key against your files and started saving it for this computer, but couldn't confirm "
        + "that change or put the earlier encryption information back. Your data isn't open. Don't delete "
        + "or move anything in the data folder yourself. Restart BrimeMex. If your data doesn't open by "
        + "itself and this page shows the recovery key form, enter your key again. If you have a backup this "
        + "computer can open, you can also " + OpenableRestoreBelow + " "
        + "If neither works, email " + Support + ".";

    /// <summary>
    /// Used by MarkerNotRestored, whose constant is declared earlier. Field order doesn't matter
    /// here, because both are compile-time constants.
    /// </summary>
    private const string OpenableRestoreBelow =
        "use \"" + OpenableRestoreTitle + "\" below. It replaces this folder with the backup you choose, "
        + "after saving a snapshot of the folder as it is.";

    /// <summary>
    /// Three unlock results that differ in how far the unlock got: the data is open but not every
    /// file is encrypted yet, the data is open but only the final step failed, or the data isn't
    /// open at all.
    /// </summary>
    public const string UnlockOpenButEncryptionUnfinished =
        "Your data is open, but BrimeMex couldn't finish encrypting every file, usually because "
        + "another program has a data file open. Close other programs using your data folder, then "
        + "retry from the Data security page.";

    public const string UnlockOpenButLastStepFailed =
        "Your data is open, but BrimeMex couldn't finish its last step after the unlock. If "
        + "something looks wrong, restart BrimeMex.";

    public const string UnlockDidNotFinish =
        "BrimeMex couldn't finish checking the key, and your data isn't open. Close other "
        + "programs using your data folder, then try again.";

    /// <summary>
    /// KeyedRestoreRefusal returns this for NotAnAutomaticBackup. It points to the ordinary restore
    /// paths because the key applies only to Automatic encryption.
    /// </summary>
    public const string NotAnAutomaticBackup =
        "This backup doesn't use Automatic encryption, so a recovery key doesn't apply. "
        + NothingChanged + " Use Restore or Clean restore instead.";

    /// <summary>
    /// KeyedRestoreRefusal returns this for a RestoreIncomplete outcome, when another unfinished
    /// restore blocks this one.
    /// </summary>
    public const string AnotherRestoreUnfinished =
        "Another restore didn't finish in this data folder, so this one didn't start. "
        + NothingChanged + " Finish or roll back that restore first.";

    /// <summary>
    /// ExitBusy is the full refusal and includes the didn't-start and nothing-changed clauses.
    /// ExitBusyShort keeps only the busy notice and the advice to wait.
    /// </summary>
    public const string ExitBusy =
        "Another BrimeMex Money window is already restoring or finishing an interrupted "
        + "change in this data folder, so this restore didn't start. " + NothingChanged
        + " Wait for that window to finish, then try again.";

    public const string ExitBusyShort =
        "Another BrimeMex Money window is already restoring or finishing an interrupted "
        + "change in this data folder. Wait for that window to finish, then try again.";

    public const string BackupGone =
        "That backup is no longer in the backups folder, so no restore ran. " + NothingChanged;

    public const string SafetySnapshotFailed =
        "BrimeMex couldn't save a complete safety snapshot of your current data, so it stopped "
        + "before replacing anything. " + NothingChanged + " Close other programs using your data "
        + "folder and check that the drive has free space, then try again.";

    /// <summary>
    /// This ordinary-restore variant warns that a safety snapshot may already exist. The recovery
    /// restore variant, RecoveryRestorePreconditionFailed, leaves that sentence out.
    /// </summary>
    public const string PreconditionFailed =
        "BrimeMex couldn't record that the restore was starting, so it stopped before replacing "
        + "any of your data files. It may already have saved a safety snapshot of your current data "
        + "in the backups folder; you can keep it or delete it like any other backup. Another program "
        + "may be holding your data folder open, or the folder may be read-only. Close other programs "
        + "using it, then try again.";

    public const string BackupsFolderIsALink =
        "BrimeMex didn't start the restore because the backups folder inside your data folder "
        + "is a link (a shortcut to a folder stored somewhere else), and a restore with a "
        + "recovery key has to work inside the data folder itself. " + NothingChanged
        + " Copy your backups into an ordinary folder named backups inside the data folder, in "
        + "place of the link, then try again.";

    public const string RestoreDidNotStart =
        "BrimeMex couldn't complete the restore with your recovery key, and your data folder wasn't "
        + "changed. Close other programs using your data folder, then try again.";

    /// <summary>
    /// TitleFor chooses among these headings. RollBackLeftTitle and CompleteNotCheckedTitle apply
    /// only to the Complete phase, and AbandoningTitle applies only to Abandoning.
    /// </summary>
    public const string IncompleteTitle = "A restore didn't finish";
    public const string CompleteLeftTitle = "One step is left after your restore";
    public const string AbandoningTitle = "You chose to keep your data folder";

    public const string RollBackLeftTitle = "One step is left after rolling back";
    public const string CompleteNotCheckedTitle = "BrimeMex couldn't check the files left by an earlier restore";

    /// <summary>
    /// This is the same sentence that ends PhaseSummary's unreadable-record arm. That arm writes
    /// the sentence out itself rather than using this constant, so an edit here doesn't reach it.
    /// </summary>
    public const string UnreadableNotChecked =
        "BrimeMex also can't confirm on this computer that every file in your data folder is encrypted, "
        + "as your data's encryption information says.";

    /// <summary>
    /// CompleteButtonFor chooses this label when the phase is Complete and the proof is Snapshot,
    /// matching the RolledBack result from CompletedFor.
    /// </summary>
    public const string FinishRollBackButton = "Finish rolling back";

    public const string NoWitness =
        "BrimeMex can't tell whether anything was saved since this restore stopped, so it won't "
        + "roll back or finish it. You can still keep the folder as it is.";

    /// <summary>
    /// Worded to match FinishWithoutRollbackPoint(snapshot) and FinishedWithoutRollbackPoint, which
    /// speak of the snapshot no longer being offered as a way back.
    /// </summary>
    public const string FinishWithoutRollbackPointCheckbox =
        "Finish without using the safety snapshot as a way back.";

    /// <summary>
    /// CompleteButtonFor's label for every case except a Complete phase with a default or Snapshot
    /// proof.
    /// </summary>
    public const string CompleteInPlaceButton = "Complete the restore here";
    /// <summary>
    /// A shared closing sentence for the WithPassphrase case in CompleteInPlaceExplained and
    /// KeepAsItIsExplained. It is a full sentence with no leading space, so each caller supplies
    /// the space before it.
    /// </summary>
    private const string PassphraseOpensIt =
        "Your data then opens with your data passphrase.";

    public const string CompleteTidyUpExplained =
        "Completing it removes what's left of the restore's record. "
        + "Nothing in your data folder is replaced.";

    public const string CancelButton = "Cancel the restore";

    /// <summary>
    /// This is the promise shown before cancelling. AbandonedFor reports the matching Cancelled
    /// text for the Untouched phase, where nothing in the folder was replaced.
    /// </summary>
    public const string CancelExplained =
        "Nothing in your data folder was replaced. Cancelling ends the restore and leaves the "
        + "folder as it is. No backup or safety snapshot is deleted.";

    public const string KeepAsItIsButton = "Keep the folder as it is";

    public const string KeepAsItIsCheckbox =
        "I understand the folder may be incomplete.";

    public const string KeepUnverifiedCheckbox =
        "I understand BrimeMex couldn't confirm that every file in the folder is encrypted.";

    public const string ResumeKeepingButton = "Finish keeping the folder as it is";

    /// <summary>
    /// CompleteButtonFor chooses this label for a Complete phase with a default proof; CompletedFor
    /// then shows CompletedEarlier.
    /// </summary>
    public const string ClearWhatsLeftButton = "Clear what's left of the restore";

    /// <summary>
    /// The default that KeepCompleteUnconfirmedExplainedFor returns. It is replaced with a
    /// check-your-files wording when the folder may hold the snapshot.
    /// </summary>
    public const string KeepCompleteUnconfirmedExplained =
        "BrimeMex stops treating your data folder as an unfinished restore and keeps it as it is: "
        + "it holds what the restore put in, which may be missing files. Nothing in it is replaced, "
        + "and no backup or safety snapshot is deleted.";

    public const string ResumeKeepingExplained =
        "BrimeMex clears what's left of the restore's record. "
        + "Nothing in your data folder is replaced, and no backup or safety snapshot is deleted.";

    /// <summary>
    /// PhaseSummary's last arm returns this text. The arm just above it repeats the same wording
    /// inline and adds the unverified sentence.
    /// </summary>
    public const string JournalUnreadable =
        "BrimeMex can't read its record of this restore, so it can't "
        + "tell how far the restore got. Your data folder can be kept as it is; it may hold an "
        + "unfinished restore. No backup or safety snapshot is deleted.";

    /// <summary>
    /// Ends with the same closing sentence as NotInstalled, NotVerified, SnapshotMissing and
    /// FileCheckRefused.
    /// </summary>
    public const string ExitNotAvailable =
        "That choice isn't available for this restore now. "
        + NothingChanged + " The ways on are below.";

    public const string AcknowledgeFirst =
        "Tick the box to confirm, then choose again. " + NothingChanged;

    public const string FinishedTitle = "Restore finished.";

    /// <summary>
    /// Starts with a space, so it reads as a follow-on sentence when appended to text that ends
    /// with a full stop.
    /// </summary>
    public const string FinishedWithoutRollbackPoint =
        " BrimeMex won't offer a safety snapshot as a way back from this restore.";

    public const string NothingToFinish = "There's no unfinished restore to finish.";

    public const string CompletedTitle = "Restore completed.";

    /// <summary>
    /// Completed adds the recovery-key sentence to the shared first sentence. CompletedFor uses it
    /// only when the folder opens WithRecoveryKey and otherwise uses CompletedNamingNoWayOn, which
    /// is that first sentence alone.
    /// </summary>
    public const string Completed =
        "The restore is complete, with your data folder as it is. If your data doesn't open with this "
        + "computer's sign-in, BrimeMex asks for your recovery key.";

    public const string CompletedNamingNoWayOn =
        "The restore is complete, with your data folder as it is.";
    /// <summary>
    /// The title and text CompletedFor returns for a Complete phase with a default proof, where
    /// only the restore's record was cleared.
    /// </summary>
    public const string CompletedEarlierTitle = "Restore record cleared.";

    public const string CompletedEarlier =
        "BrimeMex cleared what was left of the restore's record. "
        + "Nothing in your data folder was replaced.";

    public const string NotInstalled =
        "The backup isn't wholly in your data folder, or its encryption information can't be read, so "
        + "the restore can't be completed here. " + NothingChanged + " The ways on are below.";

    public const string NotVerified =
        "BrimeMex can't confirm on this computer that every file the restore put in is encrypted, as your "
        + "data's encryption information says, so it didn't complete the restore as it is. "
        + NothingChanged + " The ways on are below.";

    /// <summary>
    /// AbandonedFor returns this pair for the Untouched phase, whether or not the folder is
    /// verified.
    /// </summary>
    public const string CancelledTitle = "Restore cancelled.";

    public const string Cancelled =
        "No file in your data folder was replaced. No backup or safety snapshot was deleted.";

    /// <summary>
    /// KeptTitle heads both Kept and KeptUnverified. KeptUnconfirmedTitle is used only with
    /// KeptUnconfirmed.
    /// </summary>
    public const string KeptTitle = "Restore ended.";

    public const string KeptUnconfirmedTitle = "Data folder kept as it is.";

    /// <summary>
    /// AbandonedFor returns this when the folder isn't verified and, outside the Complete phase,
    /// also when the earlier keep was unverified. Unlike Kept, it never adds a sentence about how
    /// the folder opens.
    /// </summary>
    public const string KeptUnverified =
        "Your data folder is kept as it is. BrimeMex couldn't confirm that every file in it is encrypted, "
        + "as your data's encryption information says. If a restore was unfinished, some accounts or records "
        + "may be missing or older than you expect. No backup or safety snapshot was deleted.";

    public const string ExitDidNotRun =
        "BrimeMex couldn't complete that, and the restore is still unfinished. "
        + "If another program has a data file open, close it, then choose again below.";

    /// <summary>
    /// CompletedFor pairs this title with RolledBack when the phase is Complete and the proof is
    /// Snapshot.
    /// </summary>
    public const string RolledBackTitle = "Rolled back.";

    public const string RollBackStopped =
        "Rolling back stopped before it was done, so the restore is still unfinished. "
        + "Close other programs using your data folder, then choose again below.";

    public const string Continue = "Continue to BrimeMex";

    public const string RecoveryRestoreTitle = "Restore a backup with your recovery key";

    public const string RecoveryRestoreIntro =
        "A restore didn't finish in this data folder, and BrimeMex can't open the data on this "
        + "computer. A backup made while a recovery key was set up can replace the folder, "
        + "with that key's printed sheet.";

    public const string RecoveryRestoreFormIntro =
        "Choose a backup and enter its recovery key to replace your data folder with it. "
        + "BrimeMex tests the key against the backup before it replaces anything. If the key "
        + "doesn't match, nothing changes. This replaces the folder without a new safety "
        + "snapshot, because what's there now is a restore that didn't finish. Everything else "
        + "in the data folder is replaced with what the backup holds, and BrimeMex doesn't "
        + "save a copy of it first. The backups folder, the exports BrimeMex generated, and "
        + "your mobile phone links stay as they are. So do the app-lock password, license "
        + "activation and similar details tied to this computer, wherever the backup's version "
        + "can't be read here.";

    public const string RecoveryRestoreButton = "Restore this backup";
    /// <summary>
    /// RecoveryRestoreNeedsConfirm asks for the same word this prompt names, so both texts must
    /// spell it identically.
    /// </summary>
    public const string RecoveryRestoreConfirm = "Type RESTORE to confirm";

    public const string RecoveryRestoreNeedsConfirm =
        "Type RESTORE exactly to confirm that your data folder should be replaced with this "
        + "backup. " + NothingChanged;

    public const string RecoveryRestoreChooseBackup =
        "Choose a backup from the list. " + NothingChanged;

    /// <summary>
    /// The same action NoBackupWithAKey describes as setting the record aside without unlocking the
    /// data.
    /// </summary>
    public const string SetAsideRestoreRecordLink = "Set the unfinished restore's record aside";

    /// <summary>
    /// Omits the safety-snapshot sentence found in PreconditionFailed, because
    /// RecoveryRestoreFormIntro says this restore saves no new snapshot.
    /// </summary>
    public const string RecoveryRestorePreconditionFailed =
        "BrimeMex couldn't record that the restore was starting, so it stopped before "
        + "replacing any of your data files. Another program may be holding your data folder "
        + "open, or the folder may be read-only. Close other programs using it, then try "
        + "again.";

    public const string RecoveryRestoreDidNotFinish =
        "BrimeMex couldn't complete the restore, and your data folder may still be partly "
        + "restored. Close other programs using your data folder, then try again with the same "
        + "backup or another one.";

    /// <summary>
    /// RecoveryRestoreStopped offers a retry on this page. RecoveryRestoreStoppedNowOpens is the
    /// variant for a folder that can now be opened, where the page can't retry.
    /// </summary>
    public const string RecoveryRestoreStopped =
        "The restore stopped before it finished, so your data folder may be partly restored. "
        + "Try again with the same backup, or choose another one.";

    public const string RecoveryRestoreStoppedTitle = "The restore didn't finish";

    public const string RecoveryRestoreStoppedNowOpens =
        "The restore stopped before it finished, and your data folder may be partly restored. This "
        + "computer can open the data now, so the restore can't be tried again from this page. "
        + "Continue to BrimeMex, which shows what you can do about the unfinished restore.";

    /// <summary>
    /// Alternatives for a backups folder that does or doesn't yet hold a backup made with a
    /// recovery key. The second one names the folder the user must copy into.
    /// </summary>
    public const string N1BackupsGuidance =
        "A backup made while a recovery key was set up can be restored here, with the choices above.";

    public const string N1NoBackupGuidance =
        "A backup made while a recovery key was set up can be restored here once it's copied into "
        + "the backups folder named above.";

    /// <summary>
    /// OpenableRestoreBelow quotes this heading, so renaming it also changes MarkerNotRestored and
    /// the live TooLarge text from NotProven.
    /// </summary>
    public const string OpenableRestoreTitle = "Restore a backup this computer can open";

    /// <summary>
    /// OpenableRestoreIntro ends with these limits, so the intro and any other use say the same
    /// thing about links.
    /// </summary>
    public const string OpenableRestoreSnapshotLimits =
        "Linked files and folders, and what they point to, are not in that snapshot. Restoring removes those links "
        + "from this data folder, but leaves their targets in place.";

    public const string OpenableRestoreIntro =
        "Replaces your data folder with a backup this computer can open. First, BrimeMex "
        + "saves a safety snapshot of files in the folder. "
        + OpenableRestoreSnapshotLimits;

    public const string OpenableRestoreChoose = "Choose a backup";
    public const string OpenableRestoreBackToUnlock = "Back to the unlock page";

    public const string OpenableRestorePassphraseLabel =
        "The passphrase this backup was saved with";

    public const string OpenableRestorePassphraseHint =
        "Needed only if the backup you choose says it opens with its passphrase. Leave it empty for "
        + "any other backup.";

    /// <summary>
    /// Repeats the advice from RecoveryInformationDamagedLive to use a Clean restore elsewhere,
    /// along with its sentence about Backups being unavailable while the folder is locked.
    /// </summary>
    public const string LockedBackupsGuidance =
        "A backup encrypted under another computer's sign-in can't be opened here by itself. "
        + "A backup made while a recovery key was set up can be restored with that key's printed sheet "
        + "in a BrimeMex that opens normally (for example on another computer); "
        + "Backups isn't available while this folder is locked. "
        + "Use the choices above to open or replace this data here.";

    /// <summary>
    /// keyId is placed between "recovery key" and a comma without any check. The promised check of
    /// every encrypted file is the one whose failures NotProven reports with backup false.
    /// </summary>
    public static string UnlockFormIntro(string keyId) =>
        "If you printed the sheet for recovery key " + keyId + ", type the key from it here. "
        + "BrimeMex checks the key against every encrypted data file in this data folder "
        + "before it changes anything.";

    /// <summary>
    /// Describes the order of steps that Restored and RestoredForThisSession later report: key
    /// check, safety snapshot, then replacement. NotProven with backup true reports a failed key
    /// check.
    /// </summary>
    public static string RestoreFormIntro(string keyId) =>
        "This computer can't open this backup by itself, for example because it was made on another "
        + "computer or under another sign-in. It was made while recovery key " + keyId + " was set up, "
        + "so that key's printed sheet can restore it here. BrimeMex checks the key against every "
        + "encrypted data file in the backup before it changes anything, then saves a safety snapshot "
        + "of your current data and replaces it with the backup, as Clean restore does. An app-lock "
        + "password, license activation or other setting in this backup that can't be read on this "
        + "computer isn't restored. If this computer has its own, that one is kept.";

    /// <summary>
    /// Any status that isn't listed, not only an unknown character, gets the bad-character wording.
    /// Empty, WrongLength and FailedChecksum each get their own message.
    /// </summary>
    public static string KeyText(DataRecoveryKey.ParseStatus status) => status switch
    {
        DataRecoveryKey.ParseStatus.Empty =>
            "Type your recovery key. " + NothingChanged,
        DataRecoveryKey.ParseStatus.WrongLength =>
            "A recovery key has 36 characters, in nine groups of four. "
            + "Check that you typed every group. " + NothingChanged,
        DataRecoveryKey.ParseStatus.FailedChecksum =>
            "That key doesn't check out, so a group is probably mistyped. "
            + "Check each group against your sheet and try again. " + NothingChanged,
        _ =>
            "That key has a character that isn't on a recovery key sheet. "
            + "Check your typing and try again. " + NothingChanged
    };

    /// <summary>
    /// The key-id hint is left out when keyId is null or empty, so no sentence ends with "key ."
    /// and nothing more.
    /// </summary>
    public static string NotThisBackupsKey(string keyId) =>
        "That isn't the recovery key this backup was made with. " + NothingChanged
        + (string.IsNullOrEmpty(keyId) ? "" : " Check that your sheet is for key " + keyId + ".");

    /// <summary>
    /// A null proof gives a null outcome, which reaches the last arm: "key doesn't open every
    /// file". BadFile has its own wording only for backups. A BadFile in the live folder also falls
    /// to the last arm.
    /// </summary>
    public static string NotProven(DataKeyProof? proof, bool backup) => (proof?.Outcome) switch
    {
        DataKeyProofOutcome.TooLarge => backup
            ? "This backup is larger than BrimeMex can check, so it can't be restored. "
              + NothingChanged + " Choose another backup, "
              + "or email " + Support + "."
            : "This data folder is larger than BrimeMex can check, so it didn't use the key. "
              + NothingChanged + " If you have a backup this computer can open, "
              + OpenableRestoreBelow + " If the original computer still opens "
              + "this folder, you can keep using it there. If neither works, email " + Support + ".",
        DataKeyProofOutcome.Unreadable => backup
            ? "BrimeMex couldn't read every file in this backup to check the key. " + NothingChanged
              + " Make sure the backup is fully copied and not open in another program, then try again."
            : "BrimeMex couldn't read every file in this data folder to check the key. "
              + NothingChanged + " Close other programs using it, then try again.",
        DataKeyProofOutcome.NothingEncrypted => backup
            ? "This backup holds data but no encrypted file to check the key against, "
              + "so BrimeMex didn't use the key. " + NothingChanged
            : "This data folder holds data but no encrypted file to check the key against, "
              + "so BrimeMex didn't use the key. " + NothingChanged,
        DataKeyProofOutcome.BadFile when backup =>
            "This backup says its data is encrypted, but " + NamedFile(proof)
            + " in it isn't, so BrimeMex didn't restore it. " + NothingChanged
            + " The file may have been changed after the backup was saved. "
            + "Choose a different backup.",
        _ => backup
            ? "This key doesn't open every file in this backup. " + NothingChanged
              + " The backup may be damaged, or some of its files may not belong with this key."
            : "This key doesn't open every file in this data folder. " + NothingChanged
              + " Some files may be damaged, or may not belong with this key."
    };

    /// <summary>
    /// Names the file only when the proof carries a detail. A null proof or an empty detail gives
    /// "one file".
    /// </summary>
    private static string NamedFile(DataKeyProof? proof) =>
        !string.IsNullOrEmpty(proof?.Detail) ? "the file " + proof!.Value.Detail : "one file";

    /// <summary>
    /// filesRestored is printed as a bare number before "file(s)", so 12 files read as "restored 12
    /// file(s) from" and the file name follows. SafetyBackupSentence adds nothing when safetyBackup
    /// is null or empty.
    /// </summary>
    public static string Restored(string fileName, int filesRestored, string safetyBackup) =>
        "Restore receipt: restored " + filesRestored + " file(s) from " + fileName
        + " with its recovery key. BrimeMex now opens this data with your sign-in here. "
        + SafetyBackupSentence(safetyBackup);

    /// <summary>
    /// The same receipt as Restored, but the second sentence uses the mid-sentence Keyring form
    /// after "This is open for now:".
    /// </summary>
    public static string RestoredForThisSession(string fileName, int filesRestored, string safetyBackup) =>
        "Restore receipt: restored " + filesRestored + " file(s) from " + fileName + " with its recovery key. "
        + "This is open for now: " + Keyring + " didn't accept the key, so BrimeMex "
        + "will ask for it again next time. " + SafetyBackupSentence(safetyBackup);

    /// <summary>
    /// Returns an empty string when no safety backup was saved, so callers can always append the
    /// result.
    /// </summary>
    private static string SafetyBackupSentence(string safetyBackup) =>
        !string.IsNullOrEmpty(safetyBackup)
            ? "Before restoring, BrimeMex saved your earlier data as " + safetyBackup
              + " in the backups folder. Keep it until you've checked the restored data."
            : "";

    /// <summary>
    /// Outcomes that aren't listed fall to RestoreDidNotStart, the text for a restore that didn't
    /// run.
    /// </summary>
    public static string KeyedRestoreRefusal(KeyedRestoreResult result, string keyId) => result.Outcome switch
    {
        KeyedRestoreOutcome.NotAnAutomaticBackup => NotAnAutomaticBackup,
        KeyedRestoreOutcome.KeyNotRecognized => KeyText(result.KeyParse),
        KeyedRestoreOutcome.NoRecoveryKey => NoRecoveryKeyBackup,
        KeyedRestoreOutcome.SetUpByANewerBrimeMex => SetUpByANewerBrimeMex,
        KeyedRestoreOutcome.RecoveryInformationDamaged => RecoveryInformationDamagedBackup,
        KeyedRestoreOutcome.NotThisBackupsKey => NotThisBackupsKey(keyId),
        KeyedRestoreOutcome.DataNotProven => NotProven(result.Proof, backup: true),
        KeyedRestoreOutcome.RestoreIncomplete => AnotherRestoreUnfinished,
        KeyedRestoreOutcome.NothingToFinish => NothingToFinish,
        _ => RestoreDidNotStart
    };

    /// <summary>
    /// fileName is shown as given. FinishArchiveUnreadable is the Finish-path counterpart; it drops
    /// the nothing-changed sentence and the retry advice and says the attempt changed nothing.
    /// </summary>
    public static string ArchiveUnreadable(string fileName) =>
        "BrimeMex couldn't read every file in " + fileName + ", so it didn't start the restore. "
        + NothingChanged + " The backup may be damaged, still copying, or open in another program. "
        + "Try again once it's fully copied, or choose a different backup.";

    /// <summary>
    /// Reads only DisplayName from the exception, which names the file or folder the user must
    /// rename. The message states that nothing was restored or deleted.
    /// </summary>
    public static string SafetySnapshotPathNotRepresentable(
        BackupPathNotRepresentableException reason) =>
        "BrimeMex couldn't save a complete safety snapshot because " + reason.DisplayName
        + " cannot be represented safely in a backup. "
        + "It stopped before restoring or deleting any of your files. Rename that file or folder in your data folder, "
        + "then try the restore again. Your existing backups are still available.";

    /// <summary>
    /// reason sits between two fixed sentences, so a reason without its own closing punctuation
    /// would run into "Your current data files".
    /// </summary>
    public static string BackupRefused(string reason) =>
        "The backup was not restored. " + reason + " Your current data files and existing backups were left in place.";

    /// <summary>
    /// Both branches end with the same sentence about keeping the data closed. Only a non-empty
    /// safetyBackup adds the sentence naming the snapshot before it.
    /// </summary>
    public static string RestoreStopped(string safetyBackup) =>
        "The restore with your recovery key stopped before it finished, so some files may be partly "
        + "replaced. "
        + (string.IsNullOrEmpty(safetyBackup)
            ? "BrimeMex is keeping your data closed until the restore is finished or rolled back."
            : "Before it started, BrimeMex saved your earlier data as " + safetyBackup
              + " in the backups folder. BrimeMex is keeping your data closed until the restore is finished "
              + "or rolled back.");

    /// <summary>
    /// keyId is shown so the user can match the printed sheet, and the text points to the Clean
    /// restore path that accepts the key.
    /// </summary>
    public static string UseTheKeyInstead(string keyId) =>
        "This backup was made while recovery key " + keyId + " was set up. To restore it here, "
        + "open its Clean restore and type the key from that key's printed sheet.";

    /// <summary>
    /// Picks the page heading for an unfinished keyed restore. The arms are checked from the top
    /// down. An unverified Complete phase wins over the Snapshot proof, and the Snapshot proof wins
    /// over the plain completed title. Every phase not listed, including an unreadable record,
    /// falls through to IncompleteTitle.
    /// </summary>
    public static string TitleFor(KeyedRestoreExits e) => e.Phase switch
    {
        KeyedRestorePhase.Complete when e.FolderNotVerified => CompleteNotCheckedTitle,
        KeyedRestorePhase.Complete when e.Proven == KeyedRestoreFolderProof.Snapshot =>
            RollBackLeftTitle,
        KeyedRestorePhase.Complete => CompleteLeftTitle,
        KeyedRestorePhase.Abandoning => AbandoningTitle,
        _ => IncompleteTitle
    };

    /// <summary>
    /// Picks one summary paragraph for each phase of a keyed restore. Within a phase, the arm that
    /// is more specific must come first. For Installed, CanCompleteInPlace is tested before
    /// FolderNotVerified, so a folder that can be completed in place never shows the unverified
    /// text. For Complete, OmissionsUnconfirmed together with MayHoldTheSnapshot is tested before
    /// OmissionsUnconfirmed alone, and both come before the Snapshot and default proof arms. The
    /// last two arms cover the case where the record itself can't be read, with and without the
    /// unverified note.
    /// </summary>
    public static string PhaseSummary(KeyedRestoreExits e) => e.Phase switch
    {
        KeyedRestorePhase.Untouched =>
            "A restore with a recovery key stopped before it replaced anything in your data folder. "
            + "BrimeMex is keeping your data closed until you choose what happens next.",
        KeyedRestorePhase.Replacing when e.FolderNotVerified =>
            "A restore with a recovery key, or its roll back, stopped while it was "
            + "replacing your data, so your data folder is partly restored: "
            + "some of your earlier files may already be gone. BrimeMex can't confirm on this computer that "
            + "each file in your data folder is encrypted, as your data's encryption information says. "
            + "BrimeMex is keeping your data closed until you choose what happens next.",
        KeyedRestorePhase.Replacing =>
            "A restore with a recovery key, or its roll back, stopped while it was "
            + "replacing your data, so your data folder is partly restored: "
            + "some of your earlier files may already be gone. BrimeMex is keeping your data closed until you "
            + "choose what happens next.",
        KeyedRestorePhase.Installing when e.FolderNotVerified =>
            "A restore with a recovery key stopped while it was putting the backup's files in, so your data folder "
            + "is partly restored: your earlier files are already out of it, and only some of the backup's "
            + "files are in. An earlier version "
            + "of BrimeMex was putting them in, and BrimeMex can't confirm on this computer that "
            + "each file in your data folder is encrypted, as your data's encryption information says. "
            + "BrimeMex is keeping your data closed until you choose what happens next.",
        KeyedRestorePhase.Installing =>
            "A restore with a recovery key stopped while it was putting the backup's "
            + "files in, so your data folder is partly restored: your earlier "
            + "files are already out of it, and only some of the backup's "
            + "files are in. BrimeMex is keeping your data closed until you choose what "
            + "happens next.",
        KeyedRestorePhase.Installed when e.CanCompleteInPlace =>
            "Every file from " + e.Archive + " is in your data folder, but the restore "
            + "stopped before it was finished. BrimeMex is keeping your data closed "
            + "until you choose what happens next.",
        KeyedRestorePhase.Installed when e.FolderNotVerified =>
            "Every file from " + e.Archive + " is in your data folder, but the restore "
            + "stopped before it was finished, and an earlier version of "
            + "BrimeMex put them there. BrimeMex can't confirm "
            + "on this computer that each of them is encrypted, as your data's encryption information "
            + "says, so it won't complete the restore as it is. "
            + "BrimeMex is keeping your data closed "
            + "until you choose what happens next.",
        KeyedRestorePhase.Installed when e.OmissionsUnconfirmed =>
            "A restore with a recovery key put the files from " + e.Archive + " in your "
            + "data folder, but it stopped before it was finished, and "
            + "BrimeMex can't confirm that backup held every file "
            + "you had. BrimeMex is keeping your data closed "
            + "until you choose what happens next.",
        KeyedRestorePhase.Installed =>
            "A restore with a recovery key put the backup's files in, but your data folder's encryption "
            + "information can't be read now, so BrimeMex can't treat the folder as the finished backup. "
            + "BrimeMex is keeping your data closed until you "
            + "choose what happens next.",
        KeyedRestorePhase.Complete when e.FolderNotVerified =>
            "An earlier version of BrimeMex finished this restore or rolled it back, then stopped while "
            + "it was tidying up. "
            + "BrimeMex can't confirm on this computer that every file in your data folder is encrypted, as your data's "
            + "encryption information says, so it won't treat the restore as finished. "
            + "BrimeMex is keeping your data closed until you "
            + "choose what happens next.",
        KeyedRestorePhase.Complete when e.OmissionsUnconfirmed && e.MayHoldTheSnapshot =>
            "An earlier version of BrimeMex finished a restore from " + e.Archive
            + " or rolled it back, then stopped while it was tidying up, and BrimeMex can't confirm "
            + "that backup held every file you had. BrimeMex is keeping your data closed until you choose what "
            + "happens next.",
        KeyedRestorePhase.Complete when e.OmissionsUnconfirmed =>
            "A restore with a recovery key put the files from " + e.Archive + " in your "
            + "data folder and stopped while it was tidying up, and "
            + "BrimeMex can't confirm that backup held every file "
            + "you had. BrimeMex is keeping your data closed "
            + "until you choose what happens next.",
        KeyedRestorePhase.Complete when e.Proven == KeyedRestoreFolderProof.Snapshot =>
            "BrimeMex put files from the safety snapshot " + e.Snapshot + " in your data "
            + "folder, then stopped while it was tidying up. "
            + "Check any files you moved aside before continuing. "
            + "Finishing it here clears what's left.",
        KeyedRestorePhase.Complete when e.Proven == default =>
            "An earlier version of BrimeMex finished this restore or rolled it back, "
            + "then stopped while it was tidying up. "
            + "Clearing it here removes what's left.",
        KeyedRestorePhase.Complete =>
            "The restore finished, but BrimeMex stopped while it was tidying up afterwards. "
            + "Completing it here clears what's left.",
        KeyedRestorePhase.Abandoning when e.FolderNotVerified =>
            "You chose to keep your data folder as it is, and an earlier version of BrimeMex "
            + "stopped before it had finished doing that. "
            + "BrimeMex can't confirm on this computer that every file in your data folder is encrypted, as your data's "
            + "encryption information says, so it asks you to confirm before it "
            + "stops treating the folder as an unfinished restore. Nothing in the folder is replaced.",
        KeyedRestorePhase.Abandoning =>
            "You chose to keep your data folder as it is, and BrimeMex stopped before it had finished doing "
            + "that. Finishing it clears what's left; nothing in the folder is replaced.",
        _ when e.FolderNotVerified =>
            "BrimeMex can't read its record of this restore, so it can't tell how far the "
            + "restore got. Your data folder can be kept as it is; it may hold an "
            + "unfinished restore. No backup or safety snapshot is deleted. "
            + "BrimeMex also can't confirm on this computer that every file in your data folder is encrypted, as your data's "
            + "encryption information says.",
        _ => JournalUnreadable
    };

    /// <summary>
    /// The button label follows the same proof split as CompletedFor, so the label and the result
    /// page stay in step. A default proof gets "Clear what's left", a Snapshot proof gets "Finish
    /// rolling back", and any other proof, or any phase other than Complete, gets "Complete the
    /// restore here".
    /// </summary>
    public static string CompleteButtonFor(KeyedRestoreExits e) =>
        e is { Phase: KeyedRestorePhase.Complete, Proven: var proven }
            ? proven == default ? ClearWhatsLeftButton
              : proven == KeyedRestoreFolderProof.Snapshot ? FinishRollBackButton
              : CompleteInPlaceButton
            : CompleteInPlaceButton;

    /// <summary>
    /// Reports on the backup and the safety snapshot only while the restore is still in progress,
    /// meaning phases Untouched through Installed. Complete, Abandoning and an unreadable record
    /// get an empty string. The matches flags are tested before the on-disk flags. A file that is
    /// on disk but doesn't match is therefore reported as changed, not as present.
    /// </summary>
    public static string FilesSummary(KeyedRestoreExits e, bool archiveOnDisk, bool snapshotOnDisk) =>
        e.Phase is not (KeyedRestorePhase.Untouched or KeyedRestorePhase.Replacing
            or KeyedRestorePhase.Installing or KeyedRestorePhase.Installed) ? ""
        : e.ArchiveMatches && e.SnapshotMatches
            ? "The safety snapshot " + e.Snapshot + " is in the backups folder and matches the copy this "
              + "restore saved. The backup you were restoring, " + e.Archive + ", is there too."
        : e.SnapshotMatches
            ? "The safety snapshot " + e.Snapshot + " is in the backups folder and matches the copy this "
              + "restore saved. The backup you were restoring, " + e.Archive + ", isn't in the backups folder "
              + "or no longer matches what this restore used."
        : e.ArchiveMatches
            ? "The backup you were restoring, " + e.Archive + ", is in the backups folder. The safety "
              + "snapshot of your earlier data, " + e.Snapshot + ", isn't in the backups folder or no "
              + "longer matches what this restore saved."
        : archiveOnDisk || snapshotOnDisk ? BackupChangedNoSnapshot(e.Archive, e.Snapshot)
        : NeitherCopyPresent(e.Archive, e.Snapshot);

    /// <summary>
    /// FinishRefusal reports what happens when the key or the archive fails during this full
    /// restart.
    /// </summary>
    public static string FinishExplained(string archive) =>
        "Finish restores " + archive + " again from the start and needs the same recovery key. "
        + "It checks the key against every encrypted data file in the backup first.";

    /// <summary>
    /// The user confirms this choice with FinishWithoutRollbackPointCheckbox. The text is used when
    /// the snapshot no longer matches, as FilesSummary reports in that case.
    /// </summary>
    public static string FinishWithoutRollbackPoint(string snapshot) =>
        "The safety snapshot of your earlier data, " + snapshot + ", isn't in the backups folder or no longer "
        + "matches what this restore saved, so BrimeMex won't offer it as a way back once the restore is "
        + "finished. Your earlier files are already out of the data folder, so finishing doesn't remove any of "
        + "them.";

    /// <summary>
    /// FinishNext offers this roll back only when the snapshot still matches.
    /// </summary>
    public static string RollBackExplained(string snapshot) =>
        "Roll back restores the files saved in " + snapshot + " to your data folder. "
        + "Older safety snapshots may not contain every original file. "
        + "Files you moved out of the data folder stay where you moved them until you review and return them. "
        + "Roll back doesn't need the recovery key.";

    /// <summary>
    /// FinishRefusal chooses one of these next steps and FinishNext turns it into a closing
    /// sentence. Every value except Nothing leads back to trying Finish again.
    /// </summary>
    public enum FinishThen
    {
        /// <summary>
        /// Used for a key that didn't parse and for a key that belongs to a different backup.
        /// </summary>
        RightKey,
        /// <summary>
        /// Used when the proof outcome is KeyDoesNotFit, where either the key is wrong or the
        /// backup is damaged.
        /// </summary>
        KeyOrDamaged,
        /// <summary>
        /// Used when the backup's recovery key was set up by a newer version, so updating comes
        /// before finishing again.
        /// </summary>
        Update,
        /// <summary>
        /// Used only for an Unreadable proof, where the backup may read correctly once it is fully
        /// copied and closed elsewhere.
        /// </summary>
        TryAgain,
        /// <summary>
        /// The fallback: FinishNext then offers only roll back or keeping the folder. FinishRefusal
        /// also sets it for NothingToFinish, but skips FinishNext in that case.
        /// </summary>
        Nothing
    }

    /// <summary>
    /// FolderOpensFor maps the folder's state to one of these values. CompleteInPlaceExplained,
    /// KeepAsItIsExplained, CompletedFor, AbandonedFor, KeptUnconfirmed and Kept read it to choose
    /// their closing sentences.
    /// </summary>
    public enum FolderOpens
    {
        /// <summary>
        /// In FolderOpensFor this wins over every other value. Kept and KeptUnconfirmed add no
        /// closing sentence for it.
        /// </summary>
        Here,
        /// <summary>
        /// Chosen when the folder doesn't open here and the mode is Passphrase, whatever the
        /// recovery state.
        /// </summary>
        WithPassphrase,
        /// <summary>
        /// Chosen only when the folder doesn't open here, the mode isn't Passphrase, and the
        /// recovery state is Supported.
        /// </summary>
        WithRecoveryKey,
        /// <summary>
        /// Gets the same empty closing sentence as Here in Kept, KeptUnconfirmed and
        /// KeepAsItIsExplained, but KeepAsItIsExplained still says the folder is kept rather than
        /// opened.
        /// </summary>
        NotHere
    }

    /// <summary>
    /// Tells how the folder will open once the restore is left behind. If it opens here, that wins
    /// whatever the mode. Otherwise a Passphrase mode wins over an applied marker recovery. NotHere
    /// covers every other case.
    /// </summary>
    public static FolderOpens FolderOpensFor(bool folderOpensHere, DataService.EncMode mode,
        EncryptionMarkerRecovery.State recovery) =>
        !folderOpensHere
            ? mode == DataService.EncMode.Passphrase ? FolderOpens.WithPassphrase
              : recovery == EncryptionMarkerRecovery.State.Supported ? FolderOpens.WithRecoveryKey
              : FolderOpens.NotHere
            : FolderOpens.Here;

    /// <summary>
    /// Every arm starts with the same "Every file from archive" sentence. Here also says no
    /// recovery key is needed, WithRecoveryKey warns that the key will be needed, and NotHere falls
    /// to the bare sentence.
    /// </summary>
    public static string CompleteInPlaceExplained(string archive, FolderOpens opens) => opens switch
    {
        FolderOpens.Here =>
            "Every file from " + archive + " is already in your data folder, so BrimeMex can finish this "
            + "restore here without needing the backup file or your recovery key.",
        FolderOpens.WithPassphrase =>
            "Every file from " + archive + " is already in your data folder, so BrimeMex can finish this "
            + "restore here without the backup file. " + PassphraseOpensIt,
        FolderOpens.WithRecoveryKey =>
            "Every file from " + archive + " is already in your data folder, so BrimeMex can finish this "
            + "restore here without the backup file. This computer doesn't have the key for it yet, so "
            + "you'll need your recovery key to open your data afterwards.",
        _ =>
            "Every file from " + archive + " is already in your data folder, so BrimeMex can finish this "
            + "restore here without the backup file."
    };

    /// <summary>
    /// Builds the keep-as-it-is warning from three parts: the shared risk sentence, what happens to
    /// the folder afterwards, and a continuation that depends on how the folder opens. The
    /// continuation starts with a space but the middle part ends with one, so the two join cleanly.
    /// Only Here says the folder is opened; every other value only says it is kept.
    /// </summary>
    public static string KeepAsItIsExplained(FolderOpens opens)
    {
        // Both wordings end with a space, so the snapshot sentence in the return can follow
        // directly.
        var after = opens == FolderOpens.Here
            ? "BrimeMex stops treating it as an unfinished restore and opens it as it is. "
            : "BrimeMex stops treating it as an unfinished restore and keeps the folder as it is. ";
        // For WithPassphrase the closing sentence is PassphraseOpensIt. WithRecoveryKey names both
        // ways on, the key or a backup this computer can open. Here and NotHere add nothing.
        var continuation = opens switch
        {
            FolderOpens.WithPassphrase => " " + PassphraseOpensIt,
            FolderOpens.WithRecoveryKey =>
                " This computer can't open this data by itself, so it then opens with its recovery "
                + "key, or you can replace it with a backup this computer can open.",
            _ => ""
        };
        // The parts appear in this order: the risk, what happens to the folder, the snapshot no
        // longer offered as a way back, then how the folder opens. For WithPassphrase the text
        // ends "...as a way back. Your data then opens with your data passphrase."
        return "Your data folder may hold an unfinished restore: some of your earlier files may already be "
               + "gone, and some of the backup's files may not be in yet. "
               + after
               + "Any safety snapshot from this restore stays in your backups folder, but BrimeMex no longer "
               + "offers it as a way back." + continuation;
    }

    /// <summary>
    /// mayBeIncomplete defaults to false, which leaves out the unfinished-restore sentence. When
    /// true, that sentence, worded like the risk sentence in KeepAsItIsExplained, sits between the
    /// encryption warning and the keep sentence.
    /// </summary>
    public static string KeepUnverifiedExplained(bool mayBeIncomplete = false) =>
        "BrimeMex can't confirm that every file in your data folder is encrypted, as your data's encryption "
        + "information says, so a file in it may not be encrypted. "
        + (mayBeIncomplete
            ? "The folder may also hold an unfinished restore: some of your earlier files may already be gone, "
              + "and some of the backup's files may not be in yet. "
            : "")
        + "BrimeMex stops treating it as an unfinished restore and keeps the folder as it is. No backup is "
        + "deleted. Any safety snapshot from this restore stays in your backups folder, but BrimeMex no longer "
        + "offers it as a way back.";

    /// <summary>
    /// Writes the second half of a sentence that KeptOmissions starts, so the text begins with "."
    /// or ",". When any items are unpacked, the lost items lead and the restore's own omissions
    /// follow. When nothing is unpacked, the text switches between "it" and the listed names on the
    /// counts. For example, with one restored name and no names no longer held, it reads "the
    /// restore didn't put it in the folder you kept".
    /// </summary>
    private static string KeptFolderConsequence(IReadOnlyList<string> names)
    {
        // The two splits are independent ways of sorting the same names, by cause and by kind.
        // Only their counts and lists are combined below.
        var (restored, noLongerHeld) = BackupService.SplitByCause(names);
        // Only unpacked and gone are used from the split by kind; its first part is discarded.
        var (_, unpacked, gone) = BackupService.SplitByKind(names);
        // FolderRemedySentence is added only in the unpacked branch. Otherwise the wording depends
        // on the counts. With two restored names a and b and none unpacked, the result is ", so
        // the restore didn't put a, b in the folder you kept; any that were already there were
        // left where they were." With one restored name y and one no-longer-held name x, the
        // result is ", so x isn't in the folder you kept, and the restore didn't put y in the
        // folder you kept; one that was already there was left where it was."
        return unpacked.Count > 0
            ? ". The folder you kept doesn't have " + BackupService.LostItems(gone, unpacked)
              + (restored.Count == 0
                    ? "." + BackupService.FolderRemedySentence(names)
                    : ", and the restore didn't put " + string.Join(", ", restored)
                      + " in it; " + (restored.Count == 1
                          ? "one that was already there was left where it was."
                          : "any that were already there were left where they were.")
                      + BackupService.FolderRemedySentence(names))
            : restored.Count == 0
                ? ", so " + (names.Count == 1 ? "it isn't" : "they aren't") + " in the folder you kept."
                : (noLongerHeld.Count != 0
                      ? ", so " + string.Join(", ", noLongerHeld)
                        + (noLongerHeld.Count == 1 ? " isn't" : " aren't") + " in the folder you kept, and "
                      : ", so ")
                  + "the restore didn't put " + (restored.Count == 1 && noLongerHeld.Count == 0
                    ? "it"
                    : string.Join(", ", restored))
                  + " in the folder you kept; " + (restored.Count == 1
                      ? "one that was already there was left where it was."
                      : "any that were already there were left where they were.");
    }

    /// <summary>
    /// Explains the files the backup didn't hold, for a folder the user chose to keep. forArchive
    /// is true when the folder may hold the source backup's files rather than what was installed,
    /// either while abandoning or when it may hold the snapshot. In that case it only asks the user
    /// to check, because it can't say what is missing. Returns an empty string when nothing was
    /// omitted and the omissions are known. A null list is treated the same as an empty one.
    /// </summary>
    public static string KeptOmissions(KeyedRestoreExits e)
    {
        // Chooses "came from" over "installed", and the wording that asks the user to check over
        // KeptFolderConsequence.
        var forArchive = e.Phase == KeyedRestorePhase.Abandoning || e.MayHoldTheSnapshot;
        var omitted = e.ArchiveOmittedFiles;
        // A known list of omissions takes priority. ArchiveOmissionsUnknown is read only when this
        // list is null or empty.
        if (omitted != null && omitted.Count > 0)
        {
            // True for exactly one omitted name. It selects "it" rather than "them" in the phrase
            // passed to WhatToCheckFor.
            var omittedFiles = omitted.Count == 1;
            // Starts with a space so it can be appended to another message. In the installed case
            // KeptFolderConsequence finishes the sentence, beginning with "." or ",". With one
            // omitted file x in b.zip and forArchive false, the text reads " The backup this
            // restore installed, b.zip, doesn't hold x: " followed by the reason and the
            // consequence.
            return " The backup this restore " + (forArchive ? "came from" : "installed") + ", "
                   + e.Archive + ", doesn't hold " + string.Join(", ", omitted) + ": "
                   + BackupService.WhyTheBackupLacks(omitted, null)
                   + (forArchive
                       ? ". BrimeMex can't tell from here whether the folder you kept has "
                         + BackupService.WhatToCheckFor(omitted, omittedFiles ? "it" : "them")
                         + ", so check that it does before you rely on it."
                         + BackupService.FolderRemedySentence(omitted)
                       : KeptFolderConsequence(omitted));
        }
        // This runs only when there is no known list of omissions. It then depends on whether the
        // omissions are flagged as unknown.
        return !e.ArchiveOmissionsUnknown ? ""
            : !forArchive ? " BrimeMex can't confirm that the backup this restore installed held every file you had: the folder may be missing files."
            : " BrimeMex can't confirm that the backup this restore came from held every file you had: "
              + "if the restore had already put its files in, the folder may be missing files.";
    }

    /// <summary>
    /// When the folder may hold either what the restore put in or what a roll back put back, the
    /// shared text would claim too much, so a wording that asks the user to check is used instead.
    /// </summary>
    public static string KeepCompleteUnconfirmedExplainedFor(KeyedRestoreExits e) =>
        e.MayHoldTheSnapshot
            ? "BrimeMex stops treating your data folder as an unfinished restore and keeps it as it is. "
              + "It can't tell from here whether the folder holds what that restore put in or what a roll back put back, "
              + "so check that it has every file you expect. Nothing in it is replaced, "
              + "and no backup or safety snapshot is deleted."
            : KeepCompleteUnconfirmedExplained;

    /// <summary>
    /// FilesSummary's final fallback, used when neither copy matches and neither is on disk.
    /// </summary>
    public static string NeitherCopyPresent(string archive, string snapshot) =>
        "Neither the backup you were restoring, " + archive + ", nor the safety snapshot of your earlier data, "
        + snapshot + ", is in the backups folder any more. "
        + "Your data folder can be kept as it is; it may hold an unfinished restore.";

    /// <summary>
    /// FilesSummary uses this when neither copy matches but at least one of them is on disk.
    /// </summary>
    public static string BackupChangedNoSnapshot(string archive, string snapshot) =>
        "The backup this restore was installing, " + archive + ", has changed or is gone, and the safety "
        + "snapshot " + snapshot + " is missing or no longer matches. Your data folder can be kept as it is; it "
        + "may hold an unfinished restore.";

    /// <summary>
    /// Untouched is the phase in which nothing was replaced, and every other phase is reported as
    /// partly restored. For Untouched the text reads "The safety snapshot s isn't in the backups
    /// folder. Nothing in your data folder was replaced. The ways on are below."
    /// </summary>
    public static string SnapshotMissing(string snapshot, KeyedRestorePhase phase) =>
        "The safety snapshot " + snapshot + " isn't in the backups folder"
        + (phase == KeyedRestorePhase.Untouched
            ? ". Nothing in your data folder was replaced."
            : ", and your data folder is partly restored.")
        + " The ways on are below.";

    /// <summary>
    /// reason must end its own sentence, because the phase sentence is appended after a single
    /// space. It uses the same Untouched split as SnapshotMissing.
    /// </summary>
    public static string FileCheckRefused(string reason, KeyedRestorePhase phase) =>
        reason + (phase == KeyedRestorePhase.Untouched
                ? " Nothing in your data folder was replaced."
                : " Your data folder is partly restored.")
        + " The ways on are below.";

    /// <summary>
    /// conflict is followed directly by " Nothing was changed", so it needs its own closing
    /// punctuation. exit names the choice that can't use the file and is placed before "can't use
    /// that file".
    /// </summary>
    public static string ArchiveConflictRefused(string file, string conflict, string exit,
        KeyedRestorePhase phase) =>
        file + " holds " + conflict + " Nothing was changed, and the restore is still unfinished."
        + (phase == KeyedRestorePhase.Untouched
            ? " Nothing in your data folder was replaced."
            : " Your data folder is partly restored.")
        + " " + exit + " can't use that file, so choose one of the other ways on below.";

    /// <summary>
    /// canRollBack decides whether roll back is offered alongside keeping the folder. Finishing
    /// again is never offered here.
    /// </summary>
    public static string UnprovenFinishRefused(string reason, KeyedRestorePhase phase,
        bool canRollBack) =>
        reason + " The restore is still unfinished."
        + (phase == KeyedRestorePhase.Untouched
            ? " Nothing in your data folder was replaced."
            : " Your data folder is partly restored.")
        + (canRollBack
            ? " You can also roll back, or keep the folder as it is, below."
            : " You can also keep the folder as it is, below.");

    /// <summary>
    /// sessionOnly selects the keyring wording. The two texts match RecoveryRestored except for
    /// "Restore finished from" in place of "Restored from".
    /// </summary>
    public static string Finished(string archive, bool sessionOnly) =>
        sessionOnly
            ? "Restore finished from " + archive + ". This is open for now: "
              + Keyring + " didn't accept the key, so BrimeMex will ask for it again next time."
            : "Restore finished from " + archive + ". BrimeMex now opens this data with your sign-in here.";

    /// <summary>
    /// Maps a finished exit to its result title and text. Complete uses the proof: a default proof
    /// means a record was cleared, a Snapshot proof means a roll back, and anything else means a
    /// completed restore. The recovery-key hint is shown only when the folder opens with the
    /// recovery key.
    /// </summary>
    public static (string Title, string Text) CompletedFor(KeyedRestoreExits e, bool archivePresent,
        FolderOpens opens = FolderOpens.Here)
    {
        // The property pattern captures Proven only when the phase is Complete. Any other phase,
        // and a null e, falls through to the plain completed result below.
        if (e is { Phase: KeyedRestorePhase.Complete, Proven: var proven })
        {
            // In the roll-back case, archivePresent decides whether RolledBack mentions that the
            // backup is still in the backups folder.
            return proven == default
                ? (CompletedEarlierTitle, CompletedEarlier)
                : proven == KeyedRestoreFolderProof.Snapshot
                    ? (RolledBackTitle, RolledBack(e.Snapshot, e.Archive, archivePresent))
                    : (CompletedTitle, opens == FolderOpens.WithRecoveryKey ? Completed : CompletedNamingNoWayOn);
        }

        // Outside the Complete phase the title is always CompletedTitle, and the recovery-key
        // sentence is added only for WithRecoveryKey.
        return (CompletedTitle,
            opens == FolderOpens.WithRecoveryKey
                ? Completed
                : CompletedNamingNoWayOn);
    }

    /// <summary>
    /// A null exits value means there is no readable record, so the generic kept text is shown.
    /// Untouched means nothing was replaced, so the result is reported as cancelled. Complete
    /// checks whether the folder is verified before it checks for unconfirmed omissions. Every
    /// other phase uses the unverified text when either the folder or the earlier keep was
    /// unverified.
    /// </summary>
    public static (string Title, string Text) AbandonedFor(KeyedRestoreExits e, FolderOpens opens,
        bool archivePresent)
    {
        // Checked first, so the reads of Phase below never see a null value.
        if (e is null)
        {
            return (KeptTitle, Kept(opens));
        }

        // Returns before any verification check, so an unverified Untouched folder is still
        // reported as cancelled.
        if (e.Phase == KeyedRestorePhase.Untouched)
        {
            return (CancelledTitle, Cancelled);
        }

        // The Complete branch never reads KeepWasUnverified. Only FolderNotVerified,
        // OmissionsUnconfirmed and MayHoldTheSnapshot matter here, and CompletedFor then reads
        // Proven.
        if (e.Phase == KeyedRestorePhase.Complete)
        {
            if (e.FolderNotVerified)
            {
                return (KeptTitle, KeptUnverified);
            }

            // When omissions are unconfirmed but the folder may hold the snapshot, it can't be
            // called a backup's contents. That case goes to CompletedFor instead.
            return e.OmissionsUnconfirmed && !e.MayHoldTheSnapshot
                ? (KeptUnconfirmedTitle, KeptUnconfirmed(e.Archive, opens))
                : CompletedFor(e, archivePresent, opens);
        }

        // Kept(opens) appends how the folder opens and KeptUnverified does not, so an unverified
        // keep never describes how the folder will open.
        return e.FolderNotVerified || e.KeepWasUnverified
            ? (KeptTitle, KeptUnverified)
            : (KeptTitle, Kept(opens));
    }

    /// <summary>
    /// AbandonedFor uses this for a Complete phase with unconfirmed omissions when the folder can't
    /// hold the snapshot.
    /// </summary>
    public static string KeptUnconfirmed(string archive, FolderOpens opens)
    {
        var archiveText = archive;
        // Each closing sentence starts with a space, because the fixed text before it ends with
        // "was deleted." and no space.
        var continuation = opens switch
        {
            FolderOpens.WithPassphrase => " BrimeMex asks for your data passphrase next.",
            FolderOpens.WithRecoveryKey =>
                " If your data doesn't open with this computer's sign-in, BrimeMex asks for your recovery key.",
            _ => ""
        };
        return "Your data folder is kept as it is, with the files the restore put in from "
               + archiveText + ". BrimeMex didn't mark that restore complete, because it can't confirm "
               + "the backup held every file you had. No backup or safety snapshot was deleted." + continuation;
    }

    /// <summary>
    /// AbandonedFor uses this for a null exits value and for verified phases other than Complete.
    /// </summary>
    public static string Kept(FolderOpens opens)
    {
        // Unlike KeptUnconfirmed, these sentences have no leading space, because the fixed text
        // ends with one. For Here and NotHere the message ends with that trailing space.
        var continuation = opens switch
        {
            FolderOpens.WithPassphrase => "BrimeMex asks for your data passphrase next.",
            FolderOpens.WithRecoveryKey =>
                "If your data doesn't open with this computer's sign-in, BrimeMex asks for your recovery key.",
            _ => ""
        };
        return "Your data folder is kept as it is. If a restore was unfinished, some accounts or records "
               + "may be missing or older than you expect. No backup or safety snapshot was deleted. "
               + continuation;
    }

    /// <summary>
    /// Turns a failed Finish attempt into a sentence plus the next steps to offer. The
    /// DataNotProven guards are tested in order, with KeyDoesNotFit first, and the plain
    /// DataNotProven arm catches any other proof outcome. NothingToFinish skips the next-steps
    /// tail, because there is no unfinished restore left to act on.
    /// </summary>
    public static string FinishRefusal(KeyedRestoreResult result, KeyedRestoreExits exits)
    {
        // Read once here. Several arms name the backup by this value rather than saying "this
        // backup".
        var archive = exits.Archive;
        // Both locals are assigned in every case, including default, so they are definitely
        // assigned at the return.
        string sentence;
        RecoveryKeyEntryCopy.FinishThen next;
        switch (result.Outcome)
        {
            // KeyText chooses the wording from the parse status, for example the 36-character
            // message for WrongLength.
            case KeyedRestoreOutcome.KeyNotRecognized:
                (sentence, next) = (KeyText(result.KeyParse), RecoveryKeyEntryCopy.FinishThen.RightKey);
                break;
            // Passing null to NotThisBackupsKey leaves out the key-id hint.
            case KeyedRestoreOutcome.NotThisBackupsKey:
                (sentence, next) = (NotThisBackupsKey(null), RecoveryKeyEntryCopy.FinishThen.RightKey);
                break;
            // The guards are tried from the top down. A null Proof matches none of them and
            // reaches the plain DataNotProven arm, where NotProven gives its "doesn't open every
            // file" backup text.
            case KeyedRestoreOutcome.DataNotProven when
                result.Proof is { Outcome: DataKeyProofOutcome.KeyDoesNotFit }:
                (sentence, next) = (NotProven(result.Proof, backup: true),
                    RecoveryKeyEntryCopy.FinishThen.KeyOrDamaged);
                break;
            // Paired with Nothing, so no retry of Finish is offered; FinishNext offers only roll
            // back or keeping the folder.
            case KeyedRestoreOutcome.DataNotProven when
                result.Proof is { Outcome: DataKeyProofOutcome.TooLarge }:
                (sentence, next) = (archive + " is larger than BrimeMex can check, so the restore "
                        + "can't be finished from it. " + NothingChanged, RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            // The only arm that yields TryAgain. The text asks the user to make sure the archive
            // is fully copied and closed before finishing again.
            case KeyedRestoreOutcome.DataNotProven when
                result.Proof is { Outcome: DataKeyProofOutcome.Unreadable }:
                (sentence, next) = ("BrimeMex couldn't read every file in " + archive
                        + " to check the key. " + NothingChanged
                        + " Make sure it's fully copied and not open in another program.",
                    FinishThen.TryAgain);
                break;
            // NamedFile names the file from the proof's Detail, or says "one file" when the detail
            // is null or empty.
            case KeyedRestoreOutcome.DataNotProven when
                result.Proof is { Outcome: DataKeyProofOutcome.BadFile }:
                (sentence, next) = (archive + " says its data is encrypted, but "
                        + NamedFile(result.Proof) + " in it isn't, so the restore can't be "
                        + "finished from it. " + NothingChanged, RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            // Catches the remaining proof outcomes, such as NothingEncrypted, which NotProven
            // words for a backup.
            case KeyedRestoreOutcome.DataNotProven:
                (sentence, next) = (NotProven(result.Proof, backup: true),
                    RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            case KeyedRestoreOutcome.NoRecoveryKey:
                (sentence, next) = (NoRecoveryKeyBackup, RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            // Worded for the backup's recovery key instead of reusing the shared newer-version
            // constant, and paired with Update.
            case KeyedRestoreOutcome.SetUpByANewerBrimeMex:
                (sentence, next) = ("This backup's recovery key was set up by a newer BrimeMex. "
                                + NothingChanged,
                            RecoveryKeyEntryCopy.FinishThen.Update);
                break;
            case KeyedRestoreOutcome.RecoveryInformationDamaged:
                (sentence, next) = (archive + "'s recovery key information is damaged, so the "
                    + "restore can't be finished from it. " + NothingChanged,
                    RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            // The return below skips the FinishNext tail for this outcome, so only this sentence
            // is shown.
            case KeyedRestoreOutcome.NothingToFinish:
                (sentence, next) = (NothingToFinish, RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            // BackupChanged has its own text only here; in KeyedRestoreRefusal the same outcome
            // falls to RestoreDidNotStart.
            case KeyedRestoreOutcome.BackupChanged:
                (sentence, next) = ("The backup this restore was installing, " + archive + ", has "
                                + "changed or is gone, so the restore can't be finished from it. "
                                + NothingChanged,
                            RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
            // Any other outcome gets a generic sentence, with Nothing as the next step.
            default:
                (sentence, next) = ("BrimeMex couldn't finish the restore, and it is still unfinished.",
                            RecoveryKeyEntryCopy.FinishThen.Nothing);
                break;
        }
        // For a wrong key with a matching snapshot, the text ends " The unfinished restore is as
        // it was. Finish it with the right key, roll back, or keep the folder as it is."
        return result.Outcome == KeyedRestoreOutcome.NothingToFinish
            ? sentence
            : sentence + FinishNext(next, exits.SnapshotMatches);
    }

    /// <summary>
    /// Roll back is offered only when the safety snapshot still matches. Otherwise every choice
    /// leaves it out, so the text never points at a snapshot that can't be used.
    /// </summary>
    public static string FinishNext(FinishThen next, bool snapshotMatches) =>
        " The unfinished restore is as it was. " + (next switch
        {
            FinishThen.RightKey => snapshotMatches
                ? "Finish it with the right key, roll back, or keep the folder as it is."
                : "Finish it with the right key, or keep the folder as it is.",
            FinishThen.KeyOrDamaged => snapshotMatches
                ? "Check that you have the right key and finish again, or roll back. If it still fails, "
                  + "the backup may be damaged, and you can keep the folder as it is."
                : "Check that you have the right key and finish again. If it still fails, "
                  + "the backup may be damaged, and you can keep the folder as it is.",
            FinishThen.Update => snapshotMatches
                ? "Update BrimeMex, then use Finish again, or roll back or keep the folder as it is."
                : "Update BrimeMex, then use Finish again, or keep the folder as it is.",
            FinishThen.TryAgain => snapshotMatches
                ? "Try Finish again, roll back, or keep the folder as it is."
                : "Try Finish again, or keep the folder as it is.",
            _ => snapshotMatches
                ? "Roll back from the safety snapshot, or keep the folder as it is."
                : "You can keep the folder as it is, from the choices below."
        });

    /// <summary>
    /// Unlike ArchiveUnreadable, this text has no retry advice. The surrounding page supplies the
    /// next choices.
    /// </summary>
    public static string FinishArchiveUnreadable(string archive) =>
        "BrimeMex couldn't read every file in " + archive + ", so this attempt didn't change anything. "
        + "The backup may be damaged, still copying, or open in another program.";

    /// <summary>
    /// The snapshot is named only when it still matches and its name isn't empty.
    /// </summary>
    public static string FinishStoppedAgain(string snapshot, bool snapshotMatches) =>
        "Finishing stopped again before it was done, so the restore is still unfinished and BrimeMex is "
        + "keeping your data closed. "
        + (snapshotMatches && !string.IsNullOrEmpty(snapshot)
            ? "The safety snapshot " + snapshot + " is still in the backups folder. "
            : "")
        + "Close other programs using your data folder, then choose again below.";

    /// <summary>
    /// The backup is named only when it is still present, so the text never points to a missing
    /// file.
    /// </summary>
    public static string RolledBack(string snapshot, string archive, bool archivePresent) =>
        "Roll back finished using the files in " + snapshot + ". "
        + "Older safety snapshots may not contain every original file. "
        + "Files you moved aside remain outside the data folder until you review and return them."
        + (archivePresent
            ? " The backup you were restoring, " + archive + ", is still in the backups folder."
            : "");

    /// <summary>
    /// reason is appended after the fixed sentence, so it should be a complete sentence.
    /// </summary>
    public static string RollBackRefused(string reason) =>
        "BrimeMex couldn't roll back, and the restore is still unfinished. " + reason;

    /// <summary>
    /// backupDirectory is shown as given. The support line comes from NoBackupWithAKeySupport
    /// rather than from this text.
    /// </summary>
    public static string NoBackupWithAKey(string backupDirectory) =>
        "There's no backup in " + backupDirectory + " that a recovery key can restore. "
        + "Copy a backup made while a recovery key was set up into that folder, then reload this page. "
        + "If you have no such backup, you can set the unfinished restore's record aside without unlocking "
        + "the data. BrimeMex first saves a snapshot of your data files as they are. If it can't, it asks "
        + "you before going on without one. This page then offers to restore a backup this computer can "
        + "open, which saves a snapshot of the folder first.";

    /// <summary>
    /// An expression-bodied property rather than a constant, but its value never changes, because
    /// both parts are constants.
    /// </summary>
    public static string NoBackupWithAKeySupport => "For help, email " + Support + ".";

    /// <summary>
    /// Uses the same sessionOnly split as Finished, with the mid-sentence Keyring form.
    /// </summary>
    public static string RecoveryRestored(string fileName, bool sessionOnly) =>
        sessionOnly
            ? "Restored from " + fileName + ". This is open for now: "
              + Keyring + " didn't accept the key, so BrimeMex will ask for it again next time."
            : "Restored from " + fileName + ". BrimeMex now opens this data with your sign-in here.";

    /// <summary>
    /// Os reads as the sign-in wording. Any value other than Os, Passphrase or Off gets the
    /// unreadable wording.
    /// </summary>
    public static string OpensWith(DataService.EncMode mode) => mode switch
    {
        DataService.EncMode.Os => "opens with this computer's sign-in",
        DataService.EncMode.Passphrase => "opens with its passphrase",
        DataService.EncMode.Off => "not encrypted",
        _ => "its encryption information can't be read"
    };

    /// <summary>
    /// backupDirectory is shown as given; the user copies a backup there and reloads.
    /// </summary>
    public static string NoOpenableBackup(string backupDirectory) =>
        "There's no backup in " + backupDirectory + " that this computer can open. "
        + "Copy one into that folder, then reload this page.";

    /// <summary>
    /// A null unlockedWithPassphrase counts as false, so a passphrase backup asks the user to
    /// unlock it later. Any mode other than Automatic or Passphrase is described as unencrypted.
    /// </summary>
    public static string OpenableRestored(string fileName, string safetyBackup, DataService.EncMode opens,
        bool? unlockedWithPassphrase = null)
    {
        // SavedFirst returns an empty string when no safety backup name is given, so the message
        // then goes straight from the restored sentence to how the data opens.
        var savedFirst = SavedFirst(safetyBackup);
        // For Passphrase, true means the entered passphrase has become the data's passphrase,
        // while false or null means the user unlocks later. Off and any value not listed get the
        // unencrypted text.
        var opensText = opens switch
        {
            DataService.EncMode.Os => "BrimeMex now opens this data with your sign-in here.",
            DataService.EncMode.Passphrase => unlockedWithPassphrase.GetValueOrDefault()
                ? "The restored data is unlocked with the passphrase you entered, which is its passphrase "
                  + "from now on."
                : "Unlock the restored data with that backup's passphrase when BrimeMex asks for it.",
            _ => "This backup isn't encrypted, so your data opens without a passphrase or recovery key."
        };
        // With safety backup s, the text reads "Restored from b.zip. Before it started, ..."
        // naming s, followed by the opens text.
        return "Restored from " + fileName + ". " + savedFirst + opensText;
    }

    /// <summary>
    /// Ends with a space so the next sentence can follow directly. OpenableRestored and
    /// OpenableRestoreStopped share it.
    /// </summary>
    private static string SavedFirst(string safetyBackup) =>
        !string.IsNullOrEmpty(safetyBackup)
            ? "Before it started, BrimeMex saved a copy of the folder as it was, " + safetyBackup
              + ", in the backups folder. "
            : "";

    /// <summary>
    /// With no safety backup name, the text goes straight from the partly-restored warning to the
    /// retry advice.
    /// </summary>
    public static string OpenableRestoreStopped(string safetyBackup) =>
        "The restore stopped before it finished, so your data folder may be partly restored. "
        + SavedFirst(safetyBackup)
        + "Try again with the same backup, or choose another one.";
}
