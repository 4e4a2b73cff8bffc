namespace ZenviVia.Core;

/// <summary>
/// Wraps and unwraps the data-encryption key with the operating system's protection
/// (<see cref="PlatformDataKeyProtector"/> in the app; a fake in tests).
/// </summary>
public interface IDataKeyProtector
{
    /// <summary>False when no OS protection backend is present.</summary>
    bool IsAvailable { get; }
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
