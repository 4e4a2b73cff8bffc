using System.Diagnostics;
using System.Security.Cryptography;

namespace ZenviVia.Services;

/// <summary>
/// Linux implementation of the receipt encryption provider — stores the per-install master key in
/// the desktop's Secret Service (libsecret) and uses the shared <see cref="AesGcmEnvelope"/> format
/// for the actual encryption and decryption.
///
/// This talks to the Secret Service through the <c>secret-tool</c> binary — the standard libsecret
/// CLI — rather than P/Invoking libsecret directly, so no native-library loading or marshalling is
/// needed. If <c>secret-tool</c> isn't installed, or no Secret Service answers, availability reads
/// as false.
/// </summary>
internal static class LinuxSecretProtector
{
    private static readonly object _gate = new();
    /// <summary>
    /// Set before the first attempt, so a failed probe is never retried; the provider stays
    /// unavailable until the process restarts.
    /// </summary>
    private static bool _probed;
    private static byte[]? _cachedKey;

    // Fixed attribute set: what makes this item findable across launches.
    private const string AttrServiceKey = "service";
    /// <summary>
    /// These attributes are how the key is found again. Changing them hides the stored key, and a
    /// new one gets generated, so earlier receipts no longer decrypt.
    /// </summary>
    private const string AttrServiceVal = "com.minovo.zenvivia.master-key";
    private const string AttrAccountKey = "account";
    private const string AttrAccountVal = "ZenviVia";
    private const string ItemLabel = "BrimeMex Money master key";

    /// <summary>
    /// The first call may run secret-tool and create and store a new key.
    /// </summary>
    internal static bool IsAvailable
    {
        get
        {
            lock (_gate)
            {
                Probe();
                return _cachedKey != null;
            }
        }
    }

    internal static byte[] Protect(byte[] plaintext) => AesGcmEnvelope.Encrypt(RequireKey(), plaintext);

    internal static byte[] Unprotect(byte[] ciphertext) => AesGcmEnvelope.Decrypt(RequireKey(), ciphertext);

    private static byte[] RequireKey()
    {
        lock (_gate)
        {
            Probe();
            return _cachedKey ?? throw new CryptographicException("Linux Secret Service unavailable.");
        }
    }

    /// <summary>Caches success or failure so a missing Secret Service doesn't spawn a process per call.</summary>
    private static void Probe()
    {
        if (_probed) return;
        // Marked before the try so that even a throwing lookup or write is not repeated.
        _probed = true;

        try { _cachedKey = GetOrCreateMasterKey(); }
        catch { _cachedKey = null; }
    }

    private static byte[] GetOrCreateMasterKey()
    {
        // Re-reading after the write returns whichever key actually ended up stored.
        var existing = TryReadKey();
        if (existing != null) return existing;

        var newKey = RandomNumberGenerator.GetBytes(32);
        WriteKey(newKey);

        return TryReadKey() ?? newKey;
    }

    /// <summary>Null if secret-tool can't be run, no Secret Service answered, or no item exists yet.</summary>
    private static byte[]? TryReadKey()
    {
        var (exitCode, stdout, _) = Run(null,
            "lookup", AttrServiceKey, AttrServiceVal, AttrAccountKey, AttrAccountVal);

        if (exitCode != 0) return null;
        var text = stdout.Trim();
        if (text.Length == 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(text);
            // A non-base64 item, or one that isn't 32 bytes, is treated like no item, so
            // GetOrCreateMasterKey generates a new key.
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Throws if the Secret Service rejects the write, so a failure here can't silently go unnoticed.</summary>
    /// <remarks>
    /// The secret is piped on stdin rather than passed as an argument so it never appears in this
    /// process's command line.
    /// </remarks>
    private static void WriteKey(byte[] key)
    {
        var base64 = Convert.ToBase64String(key);
        var (exitCode, _, stderr) = Run(base64,
            "store", "--label", ItemLabel,
            AttrServiceKey, AttrServiceVal, AttrAccountKey, AttrAccountVal);

        if (exitCode != 0)
        {
            throw new CryptographicException($"secret-tool store failed (exit {exitCode}): {stderr.Trim()}");
        }
    }

    private static (int ExitCode, string Stdout, string Stderr) Run(string? stdin, params string[] args)
    {
        var startInfo = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin != null,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each value as its own argument, so labels with spaces need no
        // quoting.
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)
            ?? throw new CryptographicException("could not start secret-tool");
        if (stdin != null)
        {
            process.StandardInput.Write(stdin);
            // Closing stdin gives secret-tool end of input. The reads below then wait for it to
            // exit.
            process.StandardInput.Close();
        }
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout, stderr);
    }
}
