using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class DataHealthModel : PageModel
{
    private readonly DataService _data;
    private readonly BackupService _backup;
    private readonly SchemaStateService _schema;
    private readonly InvoiceService _invoices;                                                // 1.16
    private readonly PreferencesService _prefs;
    private readonly HouseholdBasicsService _basics;                   // 1.30
    private readonly Microsoft.Extensions.Logging.ILogger<DataHealthModel> _log;
    private readonly UnfinishedChangeSetAside _setAside;

    public IReadOnlyList<string> UnreadableSettingsFiles { get; private set; } = Array.Empty<string>();   // 1.29
    public DataHealthReport Report { get; private set; } = new();
    public OperationalTrustSnapshot OperationalTrust { get; private set; } = OperationalTrustSnapshot.Empty;  // 1.43
    public LedgerTabsModel LedgerTabs { get; private set; } = LedgerRoomPresentation.TabsFor("foundation", "/DataHealth", false);  // 1.44

    public DataHealthModel(DataService data, BackupService backup, SchemaStateService schema,
        InvoiceService invoices, PreferencesService prefs, HouseholdBasicsService basics,
        Microsoft.Extensions.Logging.ILogger<DataHealthModel> log, UnfinishedChangeSetAside setAside)
    { _setAside = setAside; _data = data; _backup = backup; _schema = schema; _invoices = invoices; _prefs = prefs; _basics = basics; _log = log; }

    public int SchemaVersion { get; private set; }
    public BackupInfo? LastBackup { get; private set; }
    public int BackupCount { get; private set; }

    // When the most recent financial save was interrupted mid-write.
    public DateTime? InterruptedSaveFinishedAtLocal { get; private set; }

    // The operational read failed.
    public bool AssessmentUnavailable { get; private set; }
    public bool UseDiagnosticLayout => Report.HasUnreadableCounts || AssessmentUnavailable;

    // The rest of the books' room read, read-only on Data Health.
    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;

    // Set-asides, and the books' account names for the note.
    public IReadOnlyList<SetAsideRecord> SetAsides { get; private set; } = Array.Empty<SetAsideRecord>();
    public IReadOnlyDictionary<int, string> SetAsideAccountNames { get; private set; } =
        new Dictionary<int, string>();

    /// <summary>The same whole-account note Money carries on its index line.</summary>
    public string SetAsideWhatToCheck(SetAsideRecord record, SetAsideKind kind)
    {
        // Only ids found in the loaded names are used; when any are missing, the third argument
        // tells the note that the list is partial. With 3 ids and 2 names found, names.Count 2 < 3
        // passes true.
        var names = record.AccountIds.Where(SetAsideAccountNames.ContainsKey)
            .Select(id => SetAsideAccountNames[id]).ToList();
        return UnfinishedChangeSetAside.WhatToCheck(
            kind, names, names.Count < record.AccountIds.Count);
    }

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // A partner-scoped request is sent to the index before any handler runs, including the
        // support-bundle download.
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        LedgerTabs = LedgerRoomPresentation.TabsFor(
            "foundation", CurrentPathOr("/DataHealth"), _data.IsRequestScopedToPartner);
        // Only FolderError is logged here; unreadable counts and a failed assessment surface on
        // the page through UseDiagnosticLayout rather than as warnings.
        Report = _data.GetDataHealth();                                             // always works; never throws
        // The model is the logging site. No-issue/no-seed-data is "no
        // rows"; "this folder cannot be used" is a failure that says so.
        if (!string.IsNullOrWhiteSpace(Report.FolderError))
            _log.LogWarning(
                "Data Health could not inspect the data folder: {Message}", Report.FolderError);

        // A schema that will not load leaves SchemaVersion at 0, so the page still renders; 0 is
        // the value shown when the version is unknown.
        try { SchemaVersion = _schema.Load().CurrentVersion; } catch { }
        try
        {
            // LastBackup is taken as the first entry, so ListBackups is relied on to return newest
            // first; an empty list leaves LastBackup null and BackupCount 0.
            var all = _backup.ListBackups();
            BackupCount = all.Count;
            LastBackup = all.FirstOrDefault();
        }
        catch { }

        UnreadableSettingsFiles = FindUnreadableSettingsFiles();

        SetAsides = _setAside.List();
        // Account names are read only when some set-aside actually names an account, so a
        // set-aside list with no account ids never touches the accounts file.
        if (SetAsides.Any(r => r.AccountIds.Count > 0))
        {
            try
            {
                var names = new Dictionary<int, string>();
                foreach (var a in _data.LoadAccounts())
                    if (!string.IsNullOrWhiteSpace(a.AccountName))
                        names[a.AccountId] = a.AccountName;
                SetAsideAccountNames = names;
            }
            catch (Exception ex)
            {
                // On failure the dictionary stays empty, and every note is then built as partial
                // rather than the page failing.
                _log.LogWarning(ex, "Data Health could not read account names for the set-aside note");
            }
        }

        // Read what the engine recorded about the last interrupted save.
        // The moment is kept as what was written (UTC); the page converts it
        // to the server's local time before showing it.
        InterruptedSaveFinishedAtLocal =
            _data.InterruptedFinancialSaveFinishedAtUtc?.ToLocalTime();

        // 1.30 note — Health leaves the settings file untouched on purpose.
        // Self-healing is a write the moment it reads the file, and a trouble
        // page only diagnoses — the page is also what reports the problem.

        // The operational read. When a ledger file holds bytes but no
        // rows the assessment itself cannot be trusted, and Health says so
        // instead of showing the "all clear" summary.
        if (Report.HasUnreadableCounts) return;
        // LastBackup and BackupCount are filled in above and feed this read, so the backup block
        // must run before it.
        try
        {
            OperationalTrust = BuildOperationalTrust(DateTime.Today);
            RoomRead = LedgerRoomPresentation.BuildFoundationRead(OperationalTrust);
        }
        catch (Exception ex)
        {
            // A throw here leaves OperationalTrust and RoomRead at their Empty defaults;
            // AssessmentUnavailable switches the page to the diagnostic layout so those defaults
            // are not shown as an all-clear.
            AssessmentUnavailable = true;
            _log.LogWarning(ex, "Data Health could not complete its operational assessment");
        }
    }

    /// <summary>
    /// Every settings file that holds bytes but would not read, so the
    /// page can name them and point at the support bundle instead of offering
    /// a reset that was never there.
    /// </summary>
    private IReadOnlyList<string> FindUnreadableSettingsFiles()
    {
        var files = new List<string>();
        void Check(string label, Func<bool> unreadable)
        {
            try { if (unreadable()) files.Add(label); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Data Health could not check {File}", label);
                // A check that throws counts as unreadable, so one failing store still gets named
                // on the page instead of hiding behind a log line.
                files.Add(label);   // an unreadable file is still an odd file
            }
        }

        Check("app-preferences.json (your settings)", _prefs.IsFileUnreadable);
        Check("household-basics.json (Household Basics answers)", _basics.IsProfileUnreadable);
        Check("saved-reports.json (saved reports)", _data.IsSavedReportsStoreUnreadable);
        Check("signal-dismissals.json (hidden signals)", _data.IsSignalDismissalsStoreUnreadable);
        return files;
    }

    /// <summary>The request path the layout draws the tabs from.</summary>
    private string CurrentPathOr(string fallback) =>
        PageContext?.HttpContext?.Request.Path.Value ?? fallback;

    // One operational read, built from processes that already exist:
    // the gate report, the data-sanity scan, the last-backup record, the
    // invoice proof summary, the cloud-tool settings store, and the
    // provider-call history the tools log through. Nothing is created;
    // nothing here can change.
    private OperationalTrustSnapshot BuildOperationalTrust(DateTime asOf)
    {
        var txReport = _data.GetTransactionReviewReport(null, asOf);
        var sanity = _data.GetDataSanityCheck();
        var prefs = _prefs.Get();

        // Proof is budgeting-only and a partner has no books of its
        // own, so a partner request does not open the invoice ledger.
        var proof = _data.IsRequestScopedToPartner
            ? InvoiceProofSummary.Empty : _invoices.GetProofSummary();

        // What the Check-before-sharing panel counts from the
        // cloud-tool settings store and the provider-call history.
        var activeTouches = CloudTouchpoints.All;
        var activeCount = activeTouches.Count;
        // Only the touchpoints keyed "glide" or "categorize" count as provider touches; every
        // entry in CloudTouchpoints.All counts toward the active total.
        var providerTouches = activeTouches.Count(t =>
            t.Key is "glide" or "categorize");

        return Services.OperationalTrust.Build(new OperationalTrustInput(
            txReport, sanity,
            LastBackup?.CreatedAt, BackupCount,
            prefs.AutoBackupOnStartup, proof,
            activeCount, providerTouches,
            500, 20, 15728640L,
            _data.IsRequestScopedToPartner, asOf,
            // What the newest backup left out, for the room read.
            LastBackup?.LinksLeftOutRecord.Count ?? 0,
            LastBackup?.LinksLeftOutRecord.State == LinksLeftOutState.Unreadable,
            // One file a backup missed is a trust obligation too.
            LastBackup?.SkippedFiles,
            LastBackup?.SkippedFilesFullyNamed ?? true));
    }


    /// <summary>The copy-ready report: text only, no
    /// account names, amounts, notes, or bank details.</summary>
    public IActionResult OnGetSupportBundle()
    {
        // The bundle handler repeats the reads OnGet does, because a separate GET request runs it
        // on a fresh page model with none of OnGet's properties set.
        var report = _data.GetDataHealth();
        DateTime? lastBackup = null;
        int backups = 0;
        try
        {
            var all = _backup.ListBackups();
            backups = all.Count;
            lastBackup = all.FirstOrDefault()?.CreatedAt;
        }
        catch { }
        int schema = 0;
        try { schema = _schema.Load().CurrentVersion; } catch { }

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var text = Services.SupportBundle.Build(new Services.SupportBundle.Input
        {
            AppVersion = version is null ? "dev"
                : $"{version.Major}.{version.Minor}.{version.Build}",
            OsDescription = Services.SystemDisplay.FriendlyCurrentOsDescription(),
            RuntimeDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            DataFolder = report.DataFolder,
            HomeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            FolderError = report.FolderError,
            FileCount = report.FileCount,
            TotalSize = report.TotalSizeFormatted,
            LastSaveUtc = report.LastSaveUtc,
            EncryptionMode = report.EncryptionMode,
            EncryptionLocked = report.EncryptionLocked,
            EncryptionError = report.EncryptionError,
            AccountCount = report.AccountCount,
            TransactionCount = report.TransactionCount,
            HoldingCount = report.HoldingCount,
            DuplicateCandidates = report.DuplicateCandidates,
            SchemaVersion = schema,
            BackupCount = backups,
            LastBackup = lastBackup,
            GeneratedUtc = DateTime.UtcNow
        });
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // The timestamp in the file name uses UTC to second precision, e.g.
        // brimemex-support-bundle-20250101-093015.txt; two downloads in the same second get the
        // same name.
        return File(bytes, "text/plain; charset=utf-8",
            $"brimemex-support-bundle-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt");
    }
}
