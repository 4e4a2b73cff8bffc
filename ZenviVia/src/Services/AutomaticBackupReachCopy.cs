namespace ZenviVia.Services;

/// <summary>
/// The one wording of what a "press the button, no passphrase" backup can, and cannot,
/// be restored on, shared by the pages that show a backup so they can't say two different
/// things about the same backup. With Automatic encryption on, a backup is bound to this
/// computer's sign-in key; while a recovery key is set up (see
/// <see cref="ZenviVia.Core.EncryptionMarkerRecovery"/>), a backup made then can also be
/// restored on another computer with that key's printed sheet.
/// </summary>
public static class AutomaticBackupReachCopy
{
    // Operating systems a recovery key's printed sheet works on.
    private const string Platforms = "(Windows, macOS, or Linux with a working keyring)";

    /// <summary>
    /// The MachineBound strings take no key id. The WithKey strings and methods name a key, and
    /// only PortableKeyId yields one.
    /// </summary>
    public const string MachineBoundTitle =
        "Backups made now are tied to this computer.";

    /// <summary>
    /// Names passphrase encryption as the route that restores on another computer, so a user on
    /// Automatic encryption sees an alternative.
    /// </summary>
    public const string MachineBoundBody =
        "Automatic encryption is on, so BrimeMex can restore a backup made now only on this computer, " +
        "under your sign-in. A copy in OneDrive, Dropbox, Google Drive, or iCloud Drive can't be " +
        "restored on another computer, so it doesn't cover a hard-drive failure, a stolen laptop, " +
        "or a fire. A backup made while passphrase encryption is on can be restored on another " +
        "computer with the passphrase set when it was made.";

    /// <summary>One-sentence version for the switch on the Backup page.</summary>
    public const string MachineBoundListHint =
        "BrimeMex can restore a backup made while Automatic encryption was on only on the computer " +
        "and sign-in that made it.";

    /// <summary>One-sentence version for the "copy it to a second place" advice.</summary>
    public const string MachineBoundOffComputer =
        "Automatic encryption is on, so a copy made any of these ways restores only on this " +
        "computer, under your sign-in. It covers losing the data folder, not losing this computer.";

    /// <summary>One sentence for a backup that is already on disk - the "restore me" receipt.</summary>
    public const string MachineBoundReceipt =
        "Automatic encryption is on, so BrimeMex can restore this backup only on this computer, " +
        "under your sign-in. A copy kept off this computer keeps the .zip if the backups folder is " +
        "lost, but it doesn't help if this computer is lost. ";

    /// <summary>The mode line, written without the promise.</summary>
    public const string MachineBoundModeLine =
        "Mode: automatic - unlocks with your sign-in on this computer. Backups still need this " +
        "computer-bound key; copying a ZIP alone does not make it recoverable on another computer.";

    /// <summary>
    /// The counterpart of MachineBoundTitle for when a recovery key is set up. A page shows one
    /// title or the other.
    /// </summary>
    public const string WithKeyTitle =
        "Backups made now can also be restored on another computer, with your recovery key's printed sheet.";

    /// <summary>
    /// Appended to both WithKeyOffComputer and WithKeyBody, so the two keep the same wording about
    /// older backups.
    /// </summary>
    private const string OlderBackups =
        "A backup made before this key was set up restores on this computer. If a different recovery key was set up " +
        "when it was made, that key's printed sheet also restores it, on BrimeMex Money 1.27 or later.";

    /// <summary>
    /// Same rule as MachineBoundListHint, plus the exception for backups made while a key was set
    /// up.
    /// </summary>
    public const string WithKeyListHint =
        "BrimeMex can restore a backup made while Automatic encryption was on only on the computer and " +
        "sign-in that made it, unless a recovery key was set up when it was made. Then that key's " +
        "printed sheet also restores it on another computer running BrimeMex Money 1.27 or later.";

    /// <summary>
    /// Reach follows the key that was set up when the zip was made, so replacing or removing the
    /// key later doesn't change it.
    /// </summary>
    public const string WithKeyOffComputer =
        "Automatic encryption is on and a recovery key is set up, so a backup zip made while it is set up " +
        "can also be restored on another computer running BrimeMex Money 1.27 or later with that key's printed " +
        "sheet, even if the key is removed or replaced later. A synced or mirrored data folder carries " +
        "whichever key was set up when it was last copied. " + OlderBackups;

    /// <summary>
    /// This spells the platform list out inline instead of using Platforms, so a change to the list
    /// has to be made in both places.
    /// </summary>
    public const string WithKeyNewComputer =
        "Automatic-encryption backups made without a recovery key need the original computer-bound key " +
        "and sign-in; copying the ZIP to a new computer does not transfer that key. A backup made while " +
        "a recovery key was set up can instead be restored on BrimeMex Money 1.27 or later (Windows, macOS, or " +
        "Linux with a working keyring) with that key's printed sheet.";

    /// <summary>Key id whose portable sheet may be named as restoring an Automatic backup, if the marker's key is still active.</summary>
    public static string? PortableKeyId(RecoveryKeyStatus status, RecoveryKeyFeature feature) =>
        feature.UserFacingEnabled &&
        status.State == ZenviVia.Core.EncryptionMarkerRecovery.State.Supported &&
        !string.IsNullOrEmpty(status.KeyId)
            ? status.KeyId
            : null;

    /// <summary>Off-computer version with a recovery key id: a zip made now restores off this computer, under the printed sheet's key.</summary>
    public static string WithKeyBody(string keyId) =>
        $"Automatic encryption is on, and recovery key {keyId} is set up. BrimeMex can restore a backup " +
        $"made now on this computer, under your sign-in, " +
        $"or on another computer running BrimeMex Money 1.27 or later {Platforms}, with that key's printed sheet. " +
        "So a backup made now and kept in OneDrive, Dropbox, Google Drive, or iCloud Drive can still be " +
        "restored after a hard-drive failure, a stolen laptop, or a fire, if you still have the sheet. " +
        OlderBackups;

    /// <summary>Receipt sentence with a recovery key id.</summary>
    public static string WithKeyReceipt(string keyId) =>
        $"Automatic encryption is on and recovery key {keyId} is set up, so BrimeMex can restore this backup on this computer, " +
        $"or on another computer running BrimeMex Money 1.27 or later {Platforms} with that key's printed sheet. " +
        "A copy kept off this computer can still be restored if this computer is lost, as long as you also have the sheet. ";

    /// <summary>Mode line with a recovery key id.</summary>
    public static string WithKeyModeLine(string keyId) =>
        "Mode: automatic - unlocks with your sign-in on this computer. Backups made while recovery key " +
        keyId + " is set up can also be restored on another computer running BrimeMex Money 1.27 or later " +
        "with that key's printed sheet; backups made before a key was set up still need this computer-bound key.";
}
