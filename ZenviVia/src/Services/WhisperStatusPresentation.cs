/*
 * Builds the status-strip items and the update-download decision from values the caller passes in,
 * holding no state of its own. ChooseUpdateDownloadForCurrentHost reads the host operating system
 * and hands it to ChooseUpdateDownload, which compares the Windows build with a fixed floor.
 * BuildServerItems adds at most one example-data item and at most one setup item, and the setup
 * item is gated by ShouldShowSetup. The Ask Glide helpers read and write a caller-supplied string
 * dictionary under one fixed key.
 */
namespace ZenviVia.Services;

public static class WhisperStatusPresentation
{
    public const string RootId = "gpm-whisper-status";
    public const string AskGlideDismissedKey = "gp-glide-firstrun-dismissed-v1";
    public const string UpdateDismissedKeyPrefix = "gpm.update.dismissed.";
    public const string DemoItemKey = "demo";
    public const string ExploreItemKey = "explore";
    public const string SetupItemKey = "setup";
    public const string AskGlideItemKey = "ask-glide";
    public const string UpdateItemKey = "update";
    /// <summary>
    /// The oldest Windows build the installer is offered on.
    /// </summary>
    public const int WindowsInstallerMinimumBuild = 26100;
    public const string WindowsInstallerFloorName = "Windows 11 24H2 (build 26100)";

    /// <summary>
    /// On hosts other than Windows the build is passed as 0, but ChooseUpdateDownload returns
    /// before using it because isWindows is false.
    /// </summary>
    public static UpdateDownloadChoice ChooseUpdateDownloadForCurrentHost()
        => ChooseUpdateDownload(
            OperatingSystem.IsWindows(),
            OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : 0);

    /// <summary>
    /// The version-floor decision for the "Download update" button:
    /// whether it downloads the installer or opens the download page,
    /// with the reason when the installer is held back.
    /// </summary>
    public static UpdateDownloadChoice ChooseUpdateDownload(bool isWindows, int windowsBuild)
    {
        // Hosts other than Windows never get the installer, and their reason is null rather than a
        // hold-back message.
        if (!isWindows) return new(UseInstaller: false, HoldBackReason: null);
        // The comparison is inclusive: build 26100 gets the installer, while build 26099 falls
        // through to the hold-back reason.
        if (windowsBuild >= WindowsInstallerMinimumBuild)
            return new(UseInstaller: true, HoldBackReason: null);

        // A build of 0 or less counts as unreadable, so the reason says the build could not be
        // read instead of quoting a meaningless number.
        string detected = windowsBuild > 0
            ? $"This computer reports Windows build {windowsBuild}"
            : "BrimeMex could not read this computer's Windows build";
        return new(
            UseInstaller: false,
            HoldBackReason: $"Newer versions need {WindowsInstallerFloorName} or later. {detected}, so the installer is not offered here; Download opens the download page instead. Your current version keeps running on this computer.");
    }

    public static IReadOnlyList<WhisperStatusItem> BuildServerItems(
        bool isDemoData,
        bool isExploring,
        string? demoSurname,
        SetupCompletionStatus setupStatus,
        string? requestPath,
        bool partnerScoped)
    {
        var items = new List<WhisperStatusItem>();
        string label = CleanSurname(demoSurname);

        // When isDemoData is true, exactly one of the two example-data items is added, chosen by
        // isExploring. Otherwise neither is added.
        if (isDemoData)
        {
            if (isExploring)
                items.Add(new(
                    ExploreItemKey,
                    "example data",
                    "/Activate",
                    $"Exploring with the fictional {label} household. Nothing here is real or yours to lose.",
                    "Make it yours"));
            else
                items.Add(new(
                    DemoItemKey,
                    "example household",
                    "/Setup",
                    $"Viewing the fictional {label} household. Changes don't affect real data.",
                    "Manage the example / load your own data"));
        }

        if (ShouldShowSetup(setupStatus, requestPath, partnerScoped))
        {
            // For example, 2 of 5 required steps done gives the short detail "setup 2/5".
            string detail = $"setup {setupStatus.RequiredDone}/{setupStatus.RequiredTotal}";
            // A null, empty or whitespace next-step label falls back to "Continue setup", and that
            // text is used both in the long message and as the button label.
            string banner = string.IsNullOrWhiteSpace(setupStatus.NextStepLabel)
                ? "Continue setup"
                : setupStatus.NextStepLabel!;
            items.Add(new(
                SetupItemKey,
                detail,
                setupStatus.NextStepLink ?? "/Setup",
                $"{setupStatus.RequiredDone} of {setupStatus.RequiredTotal} essentials done. Next: {banner}.",
                banner,
                "/Setup",
                "All steps"));
        }

        return items;
    }

    public static bool ShouldShowSetup(SetupCompletionStatus setupStatus, string? requestPath, bool partnerScoped)
    {
        // A null path becomes empty and matches none of the three excluded paths, so the setup
        // item still shows. Path matching ignores case, so "/setup" is excluded too.
        if (setupStatus.IsComplete || partnerScoped) return false;
        string path = requestPath ?? "";
        return !path.Equals("/Setup", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/Index", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the Ask Glide prompt has been dismissed. The flag name and
    /// value are the ones the home prompt used, so an earlier dismissal
    /// still counts.
    /// </summary>
    public static bool IsAskGlidePromoDismissed(IReadOnlyDictionary<string, string> storage)
        => storage.ContainsKey(AskGlideDismissedKey);

    /// <summary>
    /// The reader checks only that the key is present, so the stored value "1" itself is never
    /// compared.
    /// </summary>
    public static void MarkAskGlidePromoDismissed(IDictionary<string, string> storage)
        => storage[AskGlideDismissedKey] = "1";

    /// <summary>
    /// A null or blank surname becomes "demo", giving text such as "the fictional demo household".
    /// </summary>
    private static string CleanSurname(string? surname)
        => string.IsNullOrWhiteSpace(surname) ? "demo" : surname.Trim();

    public static readonly string[] NewUiStrings =
    [
        "example household",
        "example data",
        "Ask Glide",
        "setup",
        "available",
    ];
}
