namespace ZenviVia.Services;

/// <summary>
/// What opening an encrypted data folder with its recovery key came to (RecoveryUnlockResult);
/// the unlock page words each one (UnlockData.MessageFor).
/// </summary>
public enum RecoveryUnlockOutcome
{
    /// <summary>This attempt opened the folder and the key was remembered for this computer.</summary>
    Opened,
    /// <summary>This attempt opened the folder for this session only.</summary>
    OpenedButKeyNotRemembered,
    /// <summary>The folder was already open.</summary>
    AlreadyOpen,
    /// <summary>A restore with a recovery key is unfinished here, so the key was not used.</summary>
    KeyedRestoreUnfinished,
    /// <summary>The folder does not use Automatic encryption, or its encryption information can't be read.</summary>
    KeyedDataUnavailable,
    /// <summary>The text is not a recovery key (see RecoveryUnlockResult.KeyText).</summary>
    NotACorrectKey,
    /// <summary>No recovery key is set up for this data.</summary>
    NoKeyConfigured,
    /// <summary>The recovery key was set up by a newer version.</summary>
    UnsupportedRecoveryFormat,
    /// <summary>The folder's recovery key information is damaged.</summary>
    InformationUnreadable,
    /// <summary>The key is a real key but not this data's.</summary>
    DifferentDataFolder,
    /// <summary>The key opened the wrap but did not prove the live files (RecoveryUnlockResult.Proof).</summary>
    NotAProofOfThisData,
    /// <summary>Saving the key for this computer could not be confirmed nor the earlier marker put back.</summary>
    BindingRefused,
}
