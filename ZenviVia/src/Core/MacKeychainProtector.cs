using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace ZenviVia.Core;

/// <summary>
/// macOS protector keeping a local AES master key in a Keychain
/// generic-password item, read and written through /usr/bin/security.
/// The master key is machine-local and is never exported.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacKeychainProtector
{
    /// <summary>Creates one 256-bit master key if no Keychain item exists.
    /// Refusals fail closed.</summary>
    internal static byte[] Protect(byte[] plaintext) =>
        Store.Protect(plaintext);

    /// <summary>CryptographicException if the local master key is absent,
    /// malformed, or does not decrypt the stored value. A locked Keychain
    /// or a refused request is not treated as a missing key.</summary>
    internal static byte[] Unprotect(byte[] ciphertext) =>
        Store.Unprotect(ciphertext);

    /// <summary>Invokes the Security CLI without entering a shell.
    /// Exit 44 means the item is truly absent. Input, when given, is
    /// written to its standard input.</summary>
    private static (int ExitCode, string Output, string StandardError) RunSecurity(
        string[] args, string? input)
    {
        var info = new ProcessStartInfo("/usr/bin/security")
        {
            RedirectStandardInput = input is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in args)
            info.ArgumentList.Add(arg);

        using var process = Process.Start(info)
            ?? throw new CryptographicException("could not start /usr/bin/security");
        if (input is not null)
        {
            process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
        }
        string output = process.StandardOutput.ReadToEnd();
        string standardError = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, standardError);
    }

    // App-lifetime store bound to the real Security invocation.
    private static readonly MacKeychainStore Store = new(RunSecurity);
}

/// <summary>Keychain master-key store over an injectable security CLI
/// runner.</summary>
internal sealed class MacKeychainStore
{
    /// <summary>Returns the exit code and output of one security
    /// invocation; does not throw for non-zero exits — interpreting them is
    /// the caller's job.</summary>
    private readonly Func<string[], string?, (int ExitCode, string Output, string StandardError)> _runSecurity;
    private const string KeychainService = "com.minovo.zenvivia.master-key";
    private const string KeychainAccount = "ZenviVia";
    /// <summary>The key once read or created; later calls reuse it.</summary>
    private byte[]? _cachedKey;
    private readonly object _gate = new();

    /// <param name="runSecurity">Runs one security invocation; exit 44
    /// means the item is absent.</param>
    internal MacKeychainStore(
        Func<string[], string?, (int ExitCode, string Output, string StandardError)> runSecurity)
    {
        _runSecurity = runSecurity;
    }

    internal byte[] Protect(byte[] plaintext) =>
        AesGcmEnvelope.Encrypt(GetMasterKey(allowCreate: true), plaintext);

    internal byte[] Unprotect(byte[] ciphertext) =>
        AesGcmEnvelope.Decrypt(GetMasterKey(allowCreate: false), ciphertext);

    private byte[] GetMasterKey(bool allowCreate)
    {
        lock (_gate)
        {
            if (_cachedKey is not null) return _cachedKey;

            byte[]? key = TryReadKey();
            if (key is not null)
                return _cachedKey = key;

            // Creating a key here could not decrypt existing data, so a missing key is an error.
            if (!allowCreate)
                throw new CryptographicException(
                    "The Keychain master key is missing. Existing encrypted data requires its original key.");

            byte[] candidate = RandomNumberGenerator.GetBytes(32);
            try
            {
                WriteKey(candidate);
                // The key is read back from the Keychain instead of using candidate, so a
                // concurrent item that already existed (exit 45) wins and is cached.
                return _cachedKey = TryReadKey() ?? throw new CryptographicException(
                    "The Keychain master key could not be verified after creation.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(candidate);
            }
        }
    }

    private byte[]? TryReadKey()
    {
        (int exitCode, string output, _) = _runSecurity(
            ["find-generic-password", "-s", KeychainService, "-a", KeychainAccount, "-w"], null);
        // Exit 44: no such item.
        if (exitCode == 44)
            return null;
        if (exitCode != 0)
            throw new CryptographicException(
                $"Keychain read failed (exit {exitCode}). Unlock or allow access " +
                "to the existing Keychain item and try again.");

        byte[] key;
        try
        {
            key = Convert.FromBase64String(output.Trim());
        }
        catch (FormatException)
        {
            throw new CryptographicException(
                "The existing Keychain master key is malformed; it has not been replaced.");
        }
        if (key.Length == 32) return key;
        CryptographicOperations.ZeroMemory(key);
        throw new CryptographicException(
            "The existing Keychain master key has an invalid length; it has not been replaced.");
    }

    private void WriteKey(byte[] key)
    {
        string encoded = Convert.ToBase64String(key);
        // The command goes to security's standard input (-i), so the key never appears in its
        // argument list. A failure -i does not report in its exit code is caught by the read-back.
        int exitCode = _runSecurity(["-i"],
            $"add-generic-password -s \"{KeychainService}\" -a \"{KeychainAccount}\" -w \"{encoded}\"").ExitCode;
        // 45 means an item already exists; nothing is overwritten and the read-back afterwards
        // returns whichever key is stored.
        if (exitCode is 0 or 45) return;
        throw new CryptographicException(
            $"Keychain write failed (exit {exitCode}). No replacement key was stored.");
    }
}
