using Microsoft.AspNetCore.Http;

namespace ZenviVia.Services;

/// <summary>
/// The JSON refusals the gates give the browser extension's uploads, which read a body rather than
/// follow a redirect. Each says plainly that nothing was saved.
/// </summary>
public static class ExtensionUploadRefusal
{
    private static readonly string[] UploadPaths = ["/api/import-from-extension", "/api/intake-pdf"];

    public static bool IsExtensionUploadPath(PathString path)
        => UploadPaths.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));

    public sealed record Refusal(bool ok, string error, string message);

    public static Refusal NotSaved() => new(false, "not_saved",
        "BrimeMex is finishing an interrupted change in this data folder, so nothing was saved. Open BrimeMex to resolve it, then capture again.");

    public static Refusal DataLocked() => new(false, "data_locked",
        "Your data is encrypted and locked, so nothing was saved. Unlock it in BrimeMex, then capture again.");

    public static Refusal EncryptionMigrationPending() => new(false, "encryption_migration_pending",
        "BrimeMex is finishing an interrupted encryption change, so nothing was saved. Open Data Security in BrimeMex, then capture again.");
}
