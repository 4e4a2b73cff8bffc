using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>The unlock screen's words for a hold whose encryption information says encryption is
/// off while a store was not shown to be plain.</summary>
public static class EncryptionOffCopy
{
    /// <summary>The page heading: a store still sealed, or one that couldn't be read.</summary>
    public static string Title(EncryptionOffHold hold) => hold.SealedStore != null
        ? "Encryption is off, but some of your data is still encrypted"
        : "Encryption is off, but BrimeMex can't read all of your data";
}
