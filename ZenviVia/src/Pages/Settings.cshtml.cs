/*
 * Backs the settings page: a GET copies current values from the data, license, preferences and
 * folder-watcher services into read-only properties for the view, and each POST handler changes
 * one setting and then redirects. The POST handlers write through a service, set a success or
 * error message in TempData, and most redirect back to this page with a fragment naming the
 * section, so the following GET reloads fresh values and shows the message once. A page-level
 * filter runs before every handler and sends partner-scoped requests to the index instead. The
 * folder-watcher handlers first pass through a guard whose result, when it returns one, replaces
 * the handler's own.
 */
using System.Reflection;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// The desktop notifier is optional and defaults to null, so the page still builds when none is
/// supplied; desktop availability then reads as false.
/// </summary>
public class SettingsModel(DataService data, LicenseService license, PreferencesService prefs,
    DownloadsWatcherService watcher, DesktopNotifier? desktop = null) : PageModel
{
    private readonly DataService _data = data;
    private readonly LicenseService _license = license;
    private readonly PreferencesService _prefs = prefs;
    private readonly DownloadsWatcherService _watcher = watcher;
    private readonly DesktopNotifier? _desktop = desktop;

    public string AppVersion { get; private set; } = "dev";
    public string LocalUrl { get; private set; } = "http://localhost:5000";
    public string DataFolder { get; private set; } = "";
    public bool BillReminderDesktop { get; private set; }
    /// <summary>
    /// A null notifier and an unavailable one are treated the same, so the desktop toggle is
    /// refused in both cases.
    /// </summary>
    public bool DesktopNotificationsAvailable => _desktop?.IsAvailable ?? false;
    public string LicenseEmail { get; private set; } = "";
    public string Os { get; private set; } = "";
    public string DownloadsWatchFolder { get; private set; } = "";
    public string AdditionalImportFolder { get; private set; } = "";
    public string DownloadsDefaultWatchFolder { get; private set; } = "";

    public bool Activated { get; private set; }
    public int TaxYear { get; private set; }

    // The app port is user-configurable so a port already in
    // local use doesn't silently take the browser extension off the app.
    // RunningPort is what this process is actually listening on right
    // now (auto-fell-back when the preferred port was taken); PreferredPort
    // is what was asked for. They differ only when startup had to fall
    // back — this is what makes that visible instead of the user
    // wondering why the extension shows "BrimeMex is not running".
    public int RunningPort { get; private set; }
    public int PreferredPort { get; private set; }
    /// <summary>
    /// Both ports are only set in Load, so before Load runs both are 0 and this reads false.
    /// </summary>
    public bool PortFellBack => RunningPort != PreferredPort;
    public int AppPortMin => 1024;
    public int AppPortMax => 65533;

    // True when the preferences file exists but can't be read/parsed.
    // In that state every toggle below would silently snap back to its
    // default rather than show what actually happened — surface the
    // real state instead.
    public bool PreferencesUnreadable { get; private set; }
    public bool AutoBackup { get; private set; }
    public bool WeeklyDigest { get; private set; }
    public bool BillReminder { get; private set; }
    public bool DownloadsWatcher { get; private set; }
    public bool DownloadsWatcherArmed { get; private set; }
    /// <summary>
    /// The disabled check comes first, so a watcher that is off always reads "Off" whatever its
    /// armed state; enabled but not armed gives "On (paused)".
    /// </summary>
    public string DownloadsWatcherStatus =>
        !DownloadsWatcher ? "Off" : !DownloadsWatcherArmed ? "On (paused)" : "On";
    public string AppVoice { get; private set; } = "warm";
    public IReadOnlyList<AppVoicePreviewOption> AppVoiceOptions { get; } = AppVoiceCopy.PreviewOptions;
    public string AppVoiceLabel => AppVoiceTone.Label(AppVoice);
    public string AppVoiceContract =>
        "Voice changes the wrapper, not the numbers. Warnings, privacy, security, and money explanations never change.";

    /// <summary>
    /// TempData keeps these across the redirect each POST handler returns, so the message set in a
    /// POST is shown by the next GET.
    /// </summary>
    [TempData] public string? SuccessMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // Setting context.Result short-circuits the handler, so no setting can be read or changed
        // on a partner-scoped request; the base call still runs either way.
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet() => Load();

    private void Load()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        AppVersion = version is null ? "dev" : $"{version.Major}.{version.Minor}.{version.Build}";
        // The local port of the current connection is used as the running port, and the local URL
        // is built from it rather than from the saved preference.
        RunningPort = HttpContext.Connection.LocalPort;
        LocalUrl = $"http://localhost:{RunningPort}";
        DataFolder = _data.DataFolder;
        Activated = _license.IsActivated;
        LicenseEmail = _license.Email;
        TaxYear = 2026;
        Os = SystemDisplay.FriendlyCurrentOsDescription();
        PreferencesUnreadable = _prefs.IsFileUnreadable();
        AppPreferences prefs = _prefs.Get();
        PreferredPort = prefs.AppPort;
        AutoBackup = prefs.AutoBackupOnStartup;
        WeeklyDigest = prefs.WeeklyDigestEmailEnabled;
        BillReminder = prefs.BillReminderEmailEnabled;
        BillReminderDesktop = prefs.BillReminderDesktopEnabled;
        // The saved voice goes through the same normalizer used when saving, so the page shows a
        // value from the known set even if the stored text is odd.
        AppVoice = AppVoiceTone.Normalize(prefs.AppVoice);
        // Watcher state comes from the live service rather than from preferences, so the armed
        // flag reflects whether watching actually started.
        DownloadsWatcher = _watcher.Enabled;
        DownloadsWatcherArmed = _watcher.IsArmed;
        DownloadsWatchFolder = _watcher.WatchFolder;
        AdditionalImportFolder = _watcher.AdditionalWatchFolder;
        DownloadsDefaultWatchFolder = _watcher.DefaultWatchFolder;
    }

    public IActionResult OnPostToggleAutoBackup(bool enable)
    {
        // Update returns false when the change could not be persisted; the message then tells the
        // user the old value still applies.
        if (!_prefs.Update(p => p.AutoBackupOnStartup = enable))
        {
            ErrorMessage = "That setting could not be saved. Your previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "protection");
        }
        SuccessMessage = enable
            ? "Saved locally. Startup backups will run at most once every few hours when BrimeMex starts."
            : "Saved locally. Startup backups are off; manual backups still work from Backups.";
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "protection");
    }

    // Opt-in SMTP reminder channel for the existing local email digest. It
    // does not create a background scheduler or require a license.
    public IActionResult OnPostToggleBillReminder(bool enable)
    {
        if (!_prefs.Update(p => p.BillReminderEmailEnabled = enable))
        {
            ErrorMessage = "That setting could not be saved. Your previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
        }
        SuccessMessage = enable
            ? "Saved. Bill reminders are on; private email mode keeps payees and amounts out unless you choose detailed emails."
            : "Saved. Bill reminders are off; your Calendar is unchanged.";
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
    }

    public IActionResult OnPostToggleBillReminderDesktop(bool enable)
    {
        // Only turning the reminder on is refused without a desktop notifier, so a saved "on" can
        // still be turned off from a browser session.
        if (enable && !DesktopNotificationsAvailable)
        {
            ErrorMessage = "Desktop reminders need the BrimeMex desktop window, and this copy is running in a browser. Nothing changed.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
        }

        if (!_prefs.Update(p => p.BillReminderDesktopEnabled = enable))
        {
            ErrorMessage = "That setting could not be saved. Your previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
        }

        SuccessMessage = enable
            ? "Saved. Desktop bill reminders are on. They appear only while BrimeMex is open, and show how many bills and which day, never payees or amounts."
            : "Saved. Desktop bill reminders are off; your Calendar is unchanged.";
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
    }

    // Opt-in SMTP email channel for the local weekly digest.
    public IActionResult OnPostToggleDigest(bool enable)
    {
        if (!_prefs.Update(p => p.WeeklyDigestEmailEnabled = enable))
        {
            ErrorMessage = "That setting could not be saved. Your previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
        }
        SuccessMessage = enable
            ? "Saved. Weekly digest nudges are on; private email mode keeps dollar amounts out unless you choose detailed copy."
            : "Saved. Weekly digest nudges are off; the local dashboard is unchanged.";
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "notifications");
    }

    // Folder watcher: a local setting, persisted
    // locally and not sent anywhere, so it parallels
    // OnPostToggleAutoBackup and OnPostToggleDigest. Turning it on
    // starts watching; turning it off stops it — both handled by the service.
    public IActionResult OnPostToggleWatcher(bool enable)
    {
        // The guard is consulted only when enabling; turning watching off is never blocked, and a
        // blocked request returns before anything is saved.
        if (enable && ExploreGuards.ExploreOwnDataBoundary(this, "downloads-watcher") is IActionResult blocked)
            return blocked;

        // The service both persists the choice and starts or stops watching, reporting whether the
        // save worked and whether watching is now armed.
        WatcherToggleResult result = _watcher.SetEnabled(enable);
        if (!result.Saved)
        {
            ErrorMessage = "The import-folder setting could not be saved. The previous setting is still in effect. Check that the data folder is writable, then try again.";
            // This failure path redirects without a section fragment, unlike the success paths
            // below.
            return RedirectToPage();
        }

        // Three outcomes: off gives a success message, on and armed gives success, and on but not
        // armed is shown as an error even though the choice was saved.
        if (!enable)
            SuccessMessage = "Saved locally. BrimeMex stopped watching the import folder; manual import still works.";
        else if (result.Armed)
            SuccessMessage = "Saved locally. BrimeMex is watching the import folder and will still preview files before importing.";
        else
            ErrorMessage = "Saved your choice, but we couldn't start watching the selected folder just now — it may be missing or locked. We'll keep retrying, and you can still import from the Import page.";

        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "files-imports");
    }

    public IActionResult OnPostSetWatcherFolder(string? folder, bool useDefault = false)
    {
        // The guard is keyed on the stored watcher preference, not on this request, so while
        // watching is off the folder can be changed without it.
        if (_prefs.Get().DownloadsWatcherEnabled &&
            ExploreGuards.ExploreOwnDataBoundary(this, "downloads-watcher") is IActionResult blocked)
            return blocked;

        // With useDefault set, null is passed and any typed folder text is ignored.
        WatcherToggleResult result = useDefault ? _watcher.SetFolderOverride(null) : _watcher.SetFolderOverride(folder);
        if (!result.Saved)
        {
            ErrorMessage = "The import-folder setting could not be saved. The previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage();
        }

        // Branch order matters: an enabled but unarmed watcher reports an error even on a reset to
        // default; a blank folder is reported as a reset like useDefault; in the last branch the
        // only remaining false case is a disabled watcher.
        if (result.Enabled && !result.Armed)
            ErrorMessage = "Saved your folder, but we couldn't start watching the selected folder just now — it may be missing or locked. We'll keep retrying, and you can still import from the Import page.";
        else if (useDefault || string.IsNullOrWhiteSpace(folder))
            SuccessMessage = "Saved locally. Import folder reset to Downloads; BrimeMex will still preview files before importing.";
        else
            SuccessMessage = result.Enabled && result.Armed
                ? "Saved locally. BrimeMex is watching the selected folder and will still preview files before importing."
                : "Saved locally. Import folder saved; turn watching on when you want BrimeMex to monitor it.";
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "files-imports");
    }

    public IActionResult OnPostSetAdditionalImportFolder(string? folder, bool clear = false)
    {
        if (_prefs.Get().DownloadsWatcherEnabled &&
            ExploreGuards.ExploreOwnDataBoundary(this, "downloads-watcher") is IActionResult blocked)
            return blocked;

        // Clearing sends null, so the typed folder text is ignored when clear is set.
        WatcherToggleResult result = _watcher.SetAdditionalFolder(clear ? null : folder);
        if (!result.Saved)
        {
            ErrorMessage = "The import-folder setting could not be saved. The previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage();
        }

        // The existence check uses the folder the service returned, not the raw input, so a saved
        // path that is currently missing still saves but shows an error.
        if (clear || string.IsNullOrWhiteSpace(folder))
            SuccessMessage = "Saved locally. The additional import folder is off; Downloads remains unchanged.";
        else if (!Directory.Exists(result.Folder))
            ErrorMessage = "Saved the additional folder, but BrimeMex can't find it right now. Downloads remains available, and BrimeMex will retry this folder when it reconnects.";
        else
            SuccessMessage = result.Enabled
                ? "Saved locally. BrimeMex is watching Downloads and the additional import folder; every import still needs review."
                : "Saved locally. The additional import folder will be watched when folder watching is turned on.";

        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "files-imports");
    }

    public IActionResult OnPostSetAppVoice(string? voice)
    {
        // The voice is normalized before saving, so whatever text arrives is stored in the same
        // form Load later reads back.
        string normalized = AppVoiceTone.Normalize(voice);
        if (!_prefs.Update(p => p.AppVoice = normalized))
        {
            ErrorMessage = "That setting could not be saved. Your previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "display-voice");
        }

        // The confirmation text is looked up by key for the chosen voice, so its wording follows
        // the newly saved voice.
        SuccessMessage = AppVoiceCopy.Text("settings.appVoice.saved", normalized, AppVoiceContext.Safe);
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "display-voice");
    }

    public IActionResult OnPostSetPort(int port)
    {
        // The range check runs before any write, so an out-of-range port leaves the saved
        // preference untouched.
        if (!AppPortRange.IsValid(port))
        {
            ErrorMessage = $"Choose a port between {1024} and {65533}. Lower numbers are reserved by your system.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "advanced-local");
        }

        if (!_prefs.Update(p => p.AppPort = port))
        {
            ErrorMessage = "That setting could not be saved. Your previous setting is still in effect. Check that the data folder is writable, then try again.";
            return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "advanced-local");
        }

        // Compared against the port this request arrived on: a match needs no restart, while any
        // other port only applies at the next start, and the message reminds the user to update
        // the extension's URL.
        SuccessMessage = port == HttpContext.Connection.LocalPort
            ? $"Saved locally. BrimeMex is already running on port {port}."
            : $"Saved locally. BrimeMex will use port {port} the next time you start it. If you use the browser extension, update its Local BrimeMex URL to the new port too.";
        return RedirectToPage(pageName: null, pageHandler: null, routeValues: null, fragment: "advanced-local");
    }
}
