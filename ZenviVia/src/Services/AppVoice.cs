namespace ZenviVia.Services;

/// <summary>
/// The app voices a user can pick on Settings (AppPreferences.AppVoice). The voice changes the
/// wrapper of friendly copy only; numbers, warnings, privacy and security text never change.
/// </summary>
public static class AppVoiceTone
{
    public const string Warm = "warm";
    public const string Plain = "plain";

    /// <summary>Any unknown or missing value maps to the default voice, warm.</summary>
    public static string Normalize(string? voice) =>
        string.Equals(voice?.Trim(), Plain, StringComparison.OrdinalIgnoreCase) ? Plain : Warm;

    public static string Label(string? voice) => Normalize(voice) == Plain ? "Plain" : "Warm";
}

/// <summary>Where a piece of copy appears; only Safe copy may take the chosen voice.</summary>
public enum AppVoiceContext
{
    Safe,
}

/// <summary>One voice as the Settings page offers it, with a sample line in that voice.</summary>
public sealed record AppVoicePreviewOption(string Voice, string Label, string Sample);

/// <summary>Voiced copy looked up by key, with the warm text as the fallback for every voice.</summary>
public static class AppVoiceCopy
{
    private static readonly Dictionary<string, (string Warm, string Plain)> Copy = new(StringComparer.Ordinal)
    {
        ["settings.appVoice.saved"] = ("Saved locally. BrimeMex will talk to you in a warm voice.", "Saved locally. Voice: plain."),
        ["settings.appVoice.sample"] = ("Nice work — this month is fully caught up.", "This month is up to date."),
        ["reports.empty.title"] = ("Your reports are waiting for a little history", "No report data yet"),
        ["reports.empty.hint"] = ("Import a statement or add your accounts, and the views fill in as your months build up.",
            "Import transactions or add accounts to fill these reports."),
    };

    public static IReadOnlyList<AppVoicePreviewOption> PreviewOptions { get; } =
    [
        new(AppVoiceTone.Warm, AppVoiceTone.Label(AppVoiceTone.Warm), Text("settings.appVoice.sample", AppVoiceTone.Warm, AppVoiceContext.Safe)),
        new(AppVoiceTone.Plain, AppVoiceTone.Label(AppVoiceTone.Plain), Text("settings.appVoice.sample", AppVoiceTone.Plain, AppVoiceContext.Safe)),
    ];

    public static string Text(string key, string? voice, AppVoiceContext context)
    {
        if (!Copy.TryGetValue(key, out var text)) return "";
        return context == AppVoiceContext.Safe && AppVoiceTone.Normalize(voice) == AppVoiceTone.Plain ? text.Plain : text.Warm;
    }
}
