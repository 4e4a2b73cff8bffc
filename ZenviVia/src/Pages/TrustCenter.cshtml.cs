/*
 * Each GET collects backup listings, encryption and license state, preferences, demo and explore
 * flags, household basics and tax-rule data from the injected services. It then feeds them to two
 * builders, OperationalTrust.Build through BuildOperationalTrust and TrustPosture.Build, and
 * derives RoomRead from the first. The snapshots read backup and scoping properties that OnGet
 * sets earlier, so that order must hold. Partner-scoped requests get empty household basics and an
 * empty invoice proof. Any POST from them is redirected before its handler runs, and each handler
 * checks again. The four POST handlers save or clear one household-basics fact, set a flash
 * message and redirect back to the household-basics section.
 */
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Trust Center and data health. Gathers backup, encryption, license and household-basics state
/// from existing services and builds the trust posture and operational trust snapshots from it.
/// </summary>
public class TrustCenterModel(
  DataService data,
  ActivationService activation,
  LicenseService license,
  BackupService backup,
  PreferencesService prefs,
  LockService lockSvc,
  ExploreModeService explore,
  HouseholdBasicsService basics,
  InvoiceService invoices) : PageModel
{
  private readonly DataService _data = data;
  private readonly ActivationService _activation = activation;
  private readonly LicenseService _license = license;
  private readonly BackupService _backup = backup;
  private readonly PreferencesService _prefs = prefs;
  private readonly LockService _lock = lockSvc;
  private readonly ExploreModeService _explore = explore;
  private readonly HouseholdBasicsService _basics = basics;
  private readonly InvoiceService _invoices = invoices;

  /// <summary>
  /// Kept in TempData so the message survives the redirect that every POST handler returns and is
  /// shown on the following GET.
  /// </summary>
  [TempData] public string? FlashMessage { get; set; }

  public TaxRulesVersion TaxRules { get; private set; } = new();
  public DataHealthReport DataHealth { get; private set; } = new();
  public TrustPostureSnapshot Posture { get; private set; } = TrustPostureSnapshot.Empty;
  public OperationalTrustSnapshot OperationalTrust { get; private set; } = OperationalTrustSnapshot.Empty;
  /// <summary>
  /// This default uses a fixed path and no partner scoping; OnGet replaces it with the real request
  /// path and scope.
  /// </summary>
  public LedgerTabsModel LedgerTabs { get; private set; } = LedgerRoomPresentation.TabsFor("foundation", "/TrustCenter", false);
  public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;
  /// <summary>
  /// Reads the running assembly's version once per model; "dev" is used when the assembly carries
  /// no version.
  /// </summary>
  public string AppVersion { get; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";

  public string DataFolder => _data.DataFolder;
  public bool EncryptionEnabled => _data.EncryptionEnabled;
  public DataService.EncMode EncryptionMode => _data.EncryptionModeValue;
  public bool EncryptionLocked => _data.EncryptionLocked;
  public bool EncryptionError => _data.EncryptionError;
  public string BackupDirectory => _backup.BackupDirectory;
  /// <summary>
  /// Stays null when there are no backups.
  /// </summary>
  public DateTime? LastBackupAt { get; private set; }
  /// <summary>How many unmatched links the newest backup left out; 0 when none were or no backup exists.</summary>
  public int NewestBackupLinksLeftOut { get; private set; }
  /// <summary>True when the newest backup's record of left-out links could not be read.</summary>
  public bool NewestBackupLinksLeftOutUnreadable { get; private set; }
  /// <summary>The files the newest backup left out, if any.</summary>
  public IReadOnlyList<string>? NewestBackupSkippedFiles { get; private set; }
  /// <summary>False when the newest backup could not name every file it left out.</summary>
  public bool NewestBackupSkippedFilesFullyNamed { get; private set; } = true;
  public int BackupCount { get; private set; }
  public bool AutoBackupOnStartup { get; private set; }
  public ActivationState ActivationState => _activation.State;
  public DateTime? LicenseLastVerifiedAt => _activation.LastVerifiedAt;
  /// <summary>
  /// Never exposes the full key; see Mask for the shape of the result.
  /// </summary>
  public string LicenseKeyMasked => Mask(_license.LicenseKey);
  public bool IsDemo { get; private set; }
  public string? DemoHouseholdId { get; private set; }
  public bool IsExploring => _explore.IsExploring;
  public bool IsPartnerScoped => _data.IsRequestScopedToPartner;
  /// <summary>The app's cloud touchpoints.</summary>
  public IReadOnlyList<CloudTouchpoints.Touchpoint> Touchpoints => CloudTouchpoints.All;

  /// <summary>
  /// Partner-scoped POST requests are redirected back to the page instead of running their handler.
  /// </summary>
  public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
  {
    // Only POST is blocked, so a partner-scoped user can still view the page. Setting
    // context.Result here stops the handler from running, and the redirect becomes the response.
    if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
      context.Result = RedirectToPage();
    base.OnPageHandlerExecuting(context);
  }

  public void OnGet()
  {
    // Uses the actual request path so tab links match how the page was reached; CurrentPathOr
    // falls back to "/TrustCenter".
    LedgerTabs = LedgerRoomPresentation.TabsFor("foundation", CurrentPathOr("/TrustCenter"), _data.IsRequestScopedToPartner);
    DataHealth = _data.GetDataHealth();
    var backups = _backup.ListBackups();
    BackupCount = backups.Count;
    // LastBackupAt and newestBackup both come from the same list, so the newest backup's gap
    // fields always describe the backup whose time is shown.
    LastBackupAt = backups.Count > 0 ? backups.Max(b => b.CreatedAt) : null;
    // The newest backup's gaps feed both trust snapshots.
    var newestBackup = backups.Count > 0 ? backups.MaxBy(b => b.CreatedAt) : null;
    // With no backup, the gap fields read as no gaps: count 0, not unreadable (null compared to
    // the enum is false), no skipped files, and fully named.
    NewestBackupLinksLeftOut = newestBackup?.LinksLeftOutRecord.Count ?? 0;
    NewestBackupLinksLeftOutUnreadable = newestBackup?.LinksLeftOutRecord.State == LinksLeftOutState.Unreadable;
    NewestBackupSkippedFiles = newestBackup?.SkippedFiles;
    NewestBackupSkippedFilesFullyNamed = newestBackup?.SkippedFilesFullyNamed ?? true;
    AutoBackupOnStartup = _prefs.Get().AutoBackupOnStartup;
    IsDemo = _data.IsDemoData();
    DemoHouseholdId = IsDemo ? _data.CurrentDemoHouseholdId() : null;
    // Household basics are the owner's own, so a partner-scoped request never sees them.
    HouseholdBasics = IsPartnerScoped ? new HouseholdBasicsSnapshot() : _basics.GetSnapshot();
    HouseholdBasicsRoutes = IsPartnerScoped ? Array.Empty<HouseholdBasicsRoute>() : BuildHouseholdBasicsRoutes(HouseholdBasics);
    HouseholdBasicsQuietRoutes = IsPartnerScoped ? Array.Empty<HouseholdBasicsQuietRoute>() : HouseholdBasicsQuieting.Build(HouseholdBasics);
    HiddenHouseholdBasics = IsPartnerScoped ? Array.Empty<HouseholdBasicFact>() : HouseholdBasics.HiddenFacts;
    TaxRules = _data.LoadTaxRulesVersion();
    // Must come after the backup fields and scoping are set, because BuildOperationalTrust reads
    // those properties rather than taking them as arguments.
    OperationalTrust = BuildOperationalTrust(DateTime.Today);
    RoomRead = LedgerRoomPresentation.BuildFoundationRead(OperationalTrust);
    // Posture gets the same newest-backup gap fields as OperationalTrust, so both snapshots agree
    // about the latest backup.
    Posture = TrustPosture.Build(new TrustPostureInput(
      DataFolder: DataFolder,
      FolderError: DataHealth.FolderError,
      EncryptionMode: EncryptionMode,
      EncryptionLocked: EncryptionLocked,
      EncryptionError: EncryptionError,
      LastBackupAt: LastBackupAt,
      BackupCount: BackupCount,
      AutoBackupOnStartup: AutoBackupOnStartup,
      AppLockConfigured: _lock.IsConfigured,
      LockIdleMinutes: _lock.IdleMinutes,
      ActivationState: ActivationState,
      LicenseLastVerifiedAt: LicenseLastVerifiedAt,
      LicenseKeyMasked: LicenseKeyMasked,
      TaxRules: TaxRules,
      CloudTouchpointCount: Touchpoints.Count,
      AppVersion: AppVersion,
      IsDemo: IsDemo,
      IsExploring: IsExploring,
      IsPartnerScoped: IsPartnerScoped,
      AsOf: DateTime.Today,
      NewestBackupLinksLeftOut: NewestBackupLinksLeftOut,
      NewestBackupLinksLeftOutUnreadable: NewestBackupLinksLeftOutUnreadable,
      NewestBackupSkippedFiles: NewestBackupSkippedFiles,
      NewestBackupSkippedFilesFullyNamed: NewestBackupSkippedFilesFullyNamed));
  }

  /// <summary>
  /// Static and free of page state, so it can be called outside a request. Each relevance signal
  /// becomes one route. Evidence takes the first evidence item's summary text when there is one,
  /// otherwise the signal's plain Evidence string.
  /// </summary>
  public static IReadOnlyList<HouseholdBasicsRoute> BuildHouseholdBasicsRoutes(HouseholdBasicsSnapshot householdBasics) =>
    [.. AppSignalService.BuildHouseholdRelevanceSignals(householdBasics).Select(signal => new HouseholdBasicsRoute
    {
      Room = signal.Room,
      Title = signal.Title,
      Summary = signal.Summary,
      Href = signal.NextActionHref,
      ActionLabel = signal.NextActionLabel,
      Evidence = signal.EvidenceItems.Count > 0 ? signal.EvidenceItems[0].SummaryText : signal.Evidence
    })];

  /// <summary>
  /// These four stay at their empty defaults on POST requests, because only OnGet fills them.
  /// </summary>
  public IReadOnlyList<HouseholdBasicsRoute> HouseholdBasicsRoutes { get; private set; } = [];
  public IReadOnlyList<HouseholdBasicsQuietRoute> HouseholdBasicsQuietRoutes { get; private set; } = [];
  public IReadOnlyList<HouseholdBasicFact> HiddenHouseholdBasics { get; private set; } = [];
  public HouseholdBasicsSnapshot HouseholdBasics { get; private set; } = new();

  /// <summary>
  /// Falls back when there is no PageContext or HttpContext, or when the request path has no value.
  /// </summary>
  private string CurrentPathOr(string fallback) =>
    PageContext?.HttpContext?.Request.Path.Value ?? fallback;

  private OperationalTrustSnapshot BuildOperationalTrust(DateTime asOf)
  {
    // Uses the same asOf date as the snapshot, so the review report and the snapshot refer to the
    // same day.
    var review = _data.GetTransactionReviewReport(asOf: asOf);
    var sanity = _data.GetDataSanityCheck();
    // Invoice proof belongs to the owner's data, so partner scope gets the empty summary, as
    // household basics do.
    var invoiceProof = IsPartnerScoped ? InvoiceProofSummary.Empty : _invoices.GetProofSummary();
    // Counts the touchpoints whose Key is "glide" or "categorize" and passes that count as
    // AiTouchpointCount.
    var localTouchpoints = Touchpoints.Count(t => t.Key is "glide" or "categorize");
    // Qualified with Services because, inside this class, the bare name OperationalTrust resolves
    // to the property of that name rather than the type.
    return Services.OperationalTrust.Build(new OperationalTrustInput(
      TransactionReview: review,
      Sanity: sanity,
      LastBackupAt: LastBackupAt,
      BackupCount: BackupCount,
      AutoBackupOnStartup: AutoBackupOnStartup,
      InvoiceProof: invoiceProof,
      CloudTouchpointCount: Touchpoints.Count,
      AiTouchpointCount: localTouchpoints,
      PdfMaxPages: 500,
      PdfTimeoutSeconds: 20,
      InvoiceAttachmentMaxBytes: 15728640L,
      IsPartnerScoped: IsPartnerScoped,
      AsOf: asOf,
      NewestBackupLinksLeftOut: NewestBackupLinksLeftOut,
      NewestBackupLinksLeftOutUnreadable: NewestBackupLinksLeftOutUnreadable,
      NewestBackupSkippedFiles: NewestBackupSkippedFiles,
      NewestBackupSkippedFilesFullyNamed: NewestBackupSkippedFilesFullyNamed));
  }

  /// <summary>
  /// Blank optional fields get fixed defaults. A confirmed fact is always stored with Confidence
  /// "confirmed", Status "active" and the current UTC time.
  /// </summary>
  public IActionResult OnPostConfirmBasic(
    string key,
    string label,
    string value,
    string? detail,
    string? source,
    string? room,
    string? href)
  {
    // Repeats the guard in OnPageHandlerExecuting, so the handler refuses partner scope even if it
    // is reached some other way.
    if (IsPartnerScoped) return RedirectToPage();
    var saved = _basics.SaveFact(new HouseholdBasicFact
    {
      Key = key,
      Label = label,
      Value = value,
      Detail = string.IsNullOrWhiteSpace(detail) ? "Confirmed from the Household Basics review." : detail!,
      Source = string.IsNullOrWhiteSpace(source) ? "Household Basics" : source!,
      Room = string.IsNullOrWhiteSpace(room) ? "Trust & Data" : room!,
      Href = string.IsNullOrWhiteSpace(href) ? "/TrustCenter#household-basics" : href!,
      Confidence = "confirmed",
      Status = "active",
      UpdatedAtUtc = DateTime.UtcNow
    });
    // SaveFact's boolean result chooses between the success text and the warning about
    // household-basics.json.
    FlashMessage = saved
      ? "Household basic confirmed."
      : "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
    // A null page name redirects to this same page, and the last argument adds "#household-basics"
    // so the browser returns to that section.
    return RedirectToPage(null, null, null, "household-basics");
  }

  public IActionResult OnPostIgnoreBasic(string key)
  {
    if (IsPartnerScoped) return RedirectToPage();
    // Only Key, Status and Confidence are set; every other field keeps its default.
    var saved = _basics.SaveFact(new HouseholdBasicFact { Key = key, Status = "ignored", Confidence = "missing" });
    FlashMessage = saved
      ? "Household basic hidden. If the underlying data changes, you can show it again later by editing Household Basics."
      : "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
    return RedirectToPage(null, null, null, "household-basics");
  }

  public IActionResult OnPostAskBasicLater(string key, int days = 30)
  {
    if (IsPartnerScoped) return RedirectToPage();
    // Only 7, 30 and 90 are accepted; any other value, such as 45 or a negative number, becomes
    // 30. The snooze then ends that many days after today's date.
    days = days is 7 or 30 or 90 ? days : 30;
    var saved = _basics.SaveFact(new HouseholdBasicFact
    {
      Key = key,
      Status = "ask_later",
      Confidence = "missing",
      SnoozeUntil = DateTime.Today.AddDays(days)
    });
    FlashMessage = saved
      ? $"Hidden for {days} days. If it still matters, it comes back."
      : "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
    return RedirectToPage(null, null, null, "household-basics");
  }

  public IActionResult OnPostShowBasic(string key)
  {
    if (IsPartnerScoped) return RedirectToPage();
    // Uses ClearFact instead of SaveFact and shows the same warning when it returns false.
    FlashMessage = _basics.ClearFact(key)
      ? "Household basic is visible again."
      : "⚠ Household Basics couldn't be saved: the file that keeps your answers (household-basics.json) can't be read, so nothing was changed and the file was left as it is. To start fresh, move that file out of your data folder; to get your answers back, copy the file out of a backup.";
    return RedirectToPage(null, null, null, "household-basics");
  }

  /// <summary>
  /// A null or empty key shows "(none)". A key of up to 12 characters is shown whole. A longer key
  /// shows its first 12 characters, an ellipsis, then its last 4, so a 20-character key hides
  /// characters 13 to 16.
  /// </summary>
  private static string Mask(string key) =>
    string.IsNullOrEmpty(key) ? "(none)" : key.Length <= 12 ? key : key[..12] + "…" + key[^4..];
}

/// <summary>
/// Holds one household-basics route for display. BuildHouseholdBasicsRoutes sets all six
/// properties, so the defaults apply only to routes created elsewhere without them.
/// </summary>
public class HouseholdBasicsRoute
{
  public string Room { get; set; } = "";
  public string Title { get; set; } = "";
  public string Summary { get; set; } = "";
  public string Href { get; set; } = "/";
  public string ActionLabel { get; set; } = "Open";
  public string Evidence { get; set; } = "";
}
