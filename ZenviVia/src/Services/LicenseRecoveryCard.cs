namespace ZenviVia.Services;

/// <summary>
/// Plain-text license recovery card for lost devices and support recovery.
/// It carries the same key/email material already written to license.dat
/// after activation, so production app surfaces require an unlocked encrypted
/// session before rendering or downloading it.
/// </summary>
public static class LicenseRecoveryCard
{
    public const string FileName = "ZenviVia-license-recovery.txt";

    /// <summary>
    /// Null or blank inputs never throw: key and email become empty lines, tier falls back to
    /// "Personal", device to "this device".
    /// </summary>
    public static string Build(string? licenseKey, string? licenseEmail, string? tierLabel, string? deviceName, DateTimeOffset generatedAtUtc)
    {
        licenseKey = (licenseKey ?? "").Trim();
        licenseEmail = (licenseEmail ?? "").Trim();
        tierLabel = string.IsNullOrWhiteSpace(tierLabel) ? "Personal" : tierLabel.Trim();
        deviceName = string.IsNullOrWhiteSpace(deviceName) ? "this device" : deviceName.Trim();
        // The trailing empty element makes the text end with a newline; Environment.NewLine gives
        // CRLF on Windows and LF elsewhere.
        return string.Join(Environment.NewLine,
        [
            "BrimeMex Money license recovery card",
            $"Generated: {generatedAtUtc:yyyy-MM-dd HH:mm} UTC",
            "Device: " + deviceName,
            "",
            "Tier: " + tierLabel,
            "License email: " + licenseEmail,
            "License key:",
            "  " + licenseKey,
            "",
            "Useful links:",
            "  Download: https://app.example/download",
            "  Setup walkthrough: https://app.example/getting-started",
            "  Mac early access steps: https://app.example/mac",
            "  Support: hi@app.example",
            "",
            "Keep this somewhere you already trust for passwords or important documents.",
            "Anyone with this key and checkout email can activate your license, so do not",
            "paste it in public support threads.",
            "",
            "This card protects your license key, not your financial data. Back up your",
            "BrimeMex Money data folder separately.",
            ""
        ]);
    }
}
