namespace ZenviVia.Services;

/// <summary>Why a backup's data key could not be unwrapped; None means it was.</summary>
public enum BackupDataKeyRefusal
{
    None,
    NoKey,
    PassphraseRequired,
    PassphraseWrong,
    Unreadable,
}

/// <summary>The folder's proven state before a raw export or push: encrypted, encryption on but
/// not enabled in the marker, proven plain, or not proven plain (never treated as plain).</summary>
public enum RawWriteFolderState
{
    NotProvenPlain,
    Plain,
    Encrypted,
    Unencrypted,
}
