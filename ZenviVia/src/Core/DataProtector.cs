using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZenviVia.Core;

/// <summary>
/// Local secret protection at the app-layer encryptor/decryptor seam.
///
/// Windows: DPAPI (CurrentUser scope).
/// macOS: Keychain backend.
/// Linux: Secret Service backend.
/// Android: Android Keystore backend.
///
/// When no backend is present, or the AsyncLocal no-backend test seam is armed,
/// bytes pass through unprotected.
/// </summary>
public static class DataProtector
{
    /// <summary>
    /// Windows and macOS count as available without a runtime probe; Linux and Android depend on
    /// their backend's check.
    /// </summary>
    public static bool IsAvailable =>
        !s_noBackendSimulated.Value
            && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                || (OperatingSystem.IsLinux() && LinuxSecretProtector.IsAvailable)
#if ANDROID
                || AndroidKeystoreProtector.IsAvailable
#endif
                );

    /// <summary>
    /// Test seam: while the returned scope is alive, the current execution context
    /// behaves as if no protection backend were available (raw/literal mode). The
    /// flag is AsyncLocal, so it flows with the calling test and does not leak to
    /// unrelated concurrent flows. Arming throws unless an xUnit assembly is loaded.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static IDisposable SimulateNoBackendForTests()
    {
        // Arms only when an assembly whose name starts with "xunit" is loaded, so ordinary app
        // runs cannot switch to plaintext this way.
        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => (a.GetName().Name ?? "")
            .StartsWith("xunit", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "DataProtector.SimulateNoBackendForTests is a test seam and only arms inside a test run.");
        }

        // The prior value is saved so nested scopes restore correctly when disposed in reverse
        // order.
        bool previous = s_noBackendSimulated.Value;
        s_noBackendSimulated.Value = true;
        return new NoBackendScope(previous);
    }

    private static readonly AsyncLocal<bool> s_noBackendSimulated = new();

    private sealed class NoBackendScope(bool previous) : IDisposable
    {
        /// <summary>
        /// Restores the value in the disposing execution context; disposing it in a different async
        /// flow does not reset the original one.
        /// </summary>
        public void Dispose() => s_noBackendSimulated.Value = previous;
    }

    public static byte[] Protect(byte[] plaintext)
    {
        // While the test seam is armed, input is returned unchanged, and Unprotect mirrors this.
        // Data protected in that mode stays plaintext.
        if (s_noBackendSimulated.Value) return plaintext;
        if (OperatingSystem.IsWindows()) return ProtectWindows(plaintext);
        if (OperatingSystem.IsMacOS()) return MacKeychainProtector.Protect(plaintext);
        // Linux falls back to returning the input unchanged when Secret Service is absent. Bytes
        // must be unprotected under the same backend state as they were protected.
        if (OperatingSystem.IsLinux()) return LinuxSecretProtector.ProtectOrPassThrough(plaintext);
#if ANDROID
        return AndroidKeystoreProtector.IsAvailable ? AndroidKeystoreProtector.Protect(plaintext) : plaintext;
#else
        return plaintext;
#endif
    }

    public static byte[] Unprotect(byte[] ciphertext)
    {
        if (s_noBackendSimulated.Value) return ciphertext;
        if (OperatingSystem.IsWindows()) return UnprotectWindows(ciphertext);
        if (OperatingSystem.IsMacOS()) return MacKeychainProtector.Unprotect(ciphertext);
        if (OperatingSystem.IsLinux()) return LinuxSecretProtector.UnprotectOrPassThrough(ciphertext);
#if ANDROID
        return AndroidKeystoreProtector.IsAvailable ? AndroidKeystoreProtector.Unprotect(ciphertext) : ciphertext;
#else
        return ciphertext;
#endif
    }

    /// <summary>Which backend is in use (never the key bytes). On
    /// Android it reports whether the key is hardware-backed.</summary>
    public static string BackendDescription =>
        s_noBackendSimulated.Value ? "none (plaintext)"
        : OperatingSystem.IsWindows() ? "windows-dpapi"
        : OperatingSystem.IsMacOS() ? "macos-keychain"
        : OperatingSystem.IsLinux() && LinuxSecretProtector.IsAvailable ? "linux-secret-service"
#if ANDROID
        : AndroidKeystoreProtector.IsAvailable
            ? $"android-keystore ({(AndroidKeystoreProtector.HardwareBacked is { } hb ? (hb ? "hardware-backed" : "software-backed") : "backing-unknown")})"
#endif
        : "none (plaintext)";

    /// <summary>
    /// True when the shared crossplatform envelope may be emitted: a backend is
    /// present and the platform is not Windows.
    /// </summary>
    public static bool EmitsSharedEnvelope => IsAvailable && !OperatingSystem.IsWindows();

#if ANDROID
    /// <summary>True when the Android Keystore backend is available.</summary>
    public static bool AndroidBackendArmed => AndroidKeystoreProtector.IsAvailable;

    public static void RegisterAndroidRuntime(IntPtr javaVm) =>
        AndroidJni.Register(javaVm);
#endif

    public static byte[] ProtectString(string plaintext) =>
        Protect(Encoding.UTF8.GetBytes(plaintext));

    public static string UnprotectString(byte[] ciphertext) =>
        Encoding.UTF8.GetString(Unprotect(ciphertext));

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, optionalEntropy: null, DataProtectionScope.CurrentUser);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, optionalEntropy: null, DataProtectionScope.CurrentUser);
}
