using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// macOS implementation of the receipt encryption provider — stores the per-install master key in
/// the login Keychain through /usr/bin/security's CLI rather than P/Invoking Security.framework
/// directly, so nothing here drags in a native library binding.
///
/// Encryption is an envelope: a random master key (one per install, kept in the Keychain) encrypts
/// each receipt blob through the shared <see cref="AesGcmEnvelope"/> format.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychainProtector
{
    /// <summary>
    /// The service and account identify the Keychain item. Changing either hides the stored key,
    /// and a new one gets generated, so earlier receipts no longer decrypt.
    /// </summary>
    private const string KeychainService = "com.minovo.zenvivia.master-key";
    private const string KeychainAccount = "ZenviVia";

    private static readonly object _gate = new();
    private static byte[]? _cachedKey;

    internal static byte[] Protect(byte[] plaintext)
    {
        var masterKey = GetOrCreateMasterKey();
        return AesGcmEnvelope.Encrypt(masterKey, plaintext);
    }

    internal static byte[] Unprotect(byte[] ciphertext)
    {
        var masterKey = GetOrCreateMasterKey();
        return AesGcmEnvelope.Decrypt(masterKey, ciphertext);
    }

    private static byte[] GetOrCreateMasterKey()
    {
        lock (_gate)
        {
            // Only a key is cached. If the Keychain can't be reached, every call runs security
            // again, and a failed write throws to the caller of Protect or Unprotect.
            if (_cachedKey != null) return _cachedKey;

            var existing = TryReadKey();
            if (existing != null) return _cachedKey = existing;

            var newKey = RandomNumberGenerator.GetBytes(32);
            WriteKey(newKey);

            // Re-reading returns whatever the Keychain actually holds after the write.
            var confirmed = TryReadKey();
            return _cachedKey = confirmed ?? newKey;
        }
    }

    /// <summary>Null if the Keychain can't be reached or no item exists yet.</summary>
    private static byte[]? TryReadKey()
    {
        var (exitCode, stdout, _) = RunSecurity(
            "find-generic-password", "-s", KeychainService, "-a", KeychainAccount, "-w");

        if (exitCode != 0) return null;
        var text = stdout.Trim();
        if (text.Length == 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(text);
            // A stored value of the wrong length reads as missing, so a new key is written over
            // it.
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Throws if the Keychain rejects the write, so a failure here can't silently go unnoticed.</summary>
    private static void WriteKey(byte[] key)
    {
        var base64 = Convert.ToBase64String(key);
        // -U updates an existing item instead of failing when one already exists. The command is
        // sent on security's standard input so the key never appears in its argument list.
        var (exitCode, stdout, stderr) = RunSecurityInteractive(
            $"add-generic-password -U -s \"{KeychainService}\" -a \"{KeychainAccount}\" -w \"{base64}\"");

        if (exitCode != 0 || stderr.Trim().Length != 0)
        {
            throw new CryptographicException($"Keychain write failed (exit {exitCode}): {stderr.Trim()}");
        }
    }

    private static (int ExitCode, string Stdout, string Stderr) RunSecurityInteractive(string command)
    {
        var startInfo = new ProcessStartInfo("/usr/bin/security")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("-i");

        using var process = Process.Start(startInfo)
            ?? throw new CryptographicException("could not start /usr/bin/security");
        process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout, stderr);
    }

    private static (int ExitCode, string Stdout, string Stderr) RunSecurity(params string[] args)
    {
        var startInfo = new ProcessStartInfo("/usr/bin/security")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)
            ?? throw new CryptographicException("could not start /usr/bin/security");
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout, stderr);
    }
}
