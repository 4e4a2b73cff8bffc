using System.Globalization;
using System.Linq;
using System.Text.Json;
using ZenviVia.Services;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Pages;

public partial class ImportModel : PageModel
{
    /// <summary>
    /// Negative on purpose. Destination lookups here only accept ids above zero, so this form value
    /// can never be mistaken for a real account.
    /// </summary>
    public const int CreateBusinessAccountId = -1;

    internal const long MaxUploadBytes = 25L * 1024 * 1024;
    internal const int MaxBatchFiles = 20;
    internal const long MaxBatchUploadBytes = 100L * 1024 * 1024;
    /// <summary>
    /// Equals the RequestSizeLimit on the class: 110 × 1,048,576 = 115,343,360 bytes. That is 10
    /// MiB above the 100 MiB batch total, so the whole request is capped just past the largest
    /// batch the limits allow.
    /// </summary>
    internal const long MaxRequestBodyBytes = 110L * 1024 * 1024;
    private const int MaxUploadedDisplayPathLength = 512;
    private const int MaxUploadedDisplayPathComponents = 16;
    internal const int MaxParsedRows = 200_000;
    internal const int MaxParsedColumns = 512;
    private const int MaxCrossSourceOverlapReviews = 200;

    internal const string CsvRecoveryUnavailableMessage =
        "Nothing was imported. BrimeMex can't confirm whether an earlier import of this file finished. The panel below shows how to settle it.";
    internal const string ReceiptStorageFullMessage =
        "Nothing was imported. BrimeMex's import receipt storage is full. Make room under Import receipts on the Import page, then try this review again.";

    public const string ImportTransferGroupPrefix = "import-transfer-";
    public const string ImportOneSidedTransferPrefix = "import-one-side-transfer-";
    public const string RouteCreateToken = "create";
    internal const string ClosedDestinationCorrection =
        "go back and send those rows somewhere else if that is not what you want";

    public const int MaxManualAccountInventoryRows = 50;
    public const string ManualAccountInventoryTargetType = "account-inventory";
    public const string ManualAccountInventoryWorkflowKind = "manual-account-inventory-v1";
    private const string ManualInventoryAlreadyCommittedMessage =
        "This review was already committed, so its accounts were already added to Accounts and BrimeMex didn't unlock it for editing. To change them, use Accounts.";

    private readonly DataService _data;
    private readonly PdfStatementReader _pdfReader;
    private readonly CapturedPdfQueueService? _pdfQueue;
    private readonly DownloadsWatcherService _watcher;
    private readonly BackupService _backup;
    private readonly ILogger<ImportModel> _log;
    private readonly HouseholdBasicsService? _basics;
    private readonly ExtensionImportStaging? _extensionStaging;

    // An import this big gets backed up first: it's one-way (no per-transaction undo), and a stock
    // two-year export lands ~2,000 rows, so this catches every real migration.
    private const int BackupBeforeImportThreshold = 25;

    public string WatchFolder { get; private set; } = "";
    public string AdditionalWatchFolder { get; private set; } = "";
    public IReadOnlyList<string> WatchFolders { get; private set; } = Array.Empty<string>();
    public string DefaultWatchFolder { get; private set; } = "";
    public List<DetectedDownload> Detected { get; private set; } = new();
    public List<ExtensionPendingReview> ExtensionReviews { get; private set; } = new();
    public List<Account> Accounts { get; private set; } = new();
    public List<Category> Categories { get; private set; } = new();
    public List<ImportProfile> Profiles { get; private set; } = new();
    public List<FinancialSite> FinancialSites { get; private set; } = new();
    public List<AccountBalance> AccountBalances { get; private set; } = new();
    public List<RecentImport> RecentImports { get; private set; } = new();
    public ImportLedgerSummary ImportLedger { get; private set; } = ImportLedgerSummary.Empty;
    public ImportCoveragePlan ImportCoverage { get; private set; } = ImportCoveragePlan.Empty;
    public ManualBalanceCoverage ManualBalances { get; private set; } = ManualBalanceCoverage.Empty;
    public IReadOnlyList<ImportCenterCard> ImportCenterCards { get; private set; } = Array.Empty<ImportCenterCard>();
    public HouseholdBasicsSnapshot HouseholdBasics { get; private set; } = new();
    public List<CapturedPdfQueueItem> Pdfs { get; private set; } = new();

    // Files left in the watch folder that could not be cleared.
    public List<BlockedCleanup> BlockedCleanups { get; private set; } = new();

    /// <summary>Saved review ids that will not exist after this cancellation.</summary>
    public IReadOnlyList<string> CancellationReviewIds { get; private set; } = Array.Empty<string>();

    /// <summary>Editable rows for an account-only inventory review inside an import batch.</summary>
    [BindProperty]
    public List<ManualAccountInventoryRowInput> ManualAccountInventoryRows { get; set; } =
        BlankManualAccountInventoryRows();

    /// <summary>Saved batches that can be resumed.</summary>
    public IReadOnlyList<ResumableImportBatch> ResumableImportBatches { get; private set; } =
        Array.Empty<ResumableImportBatch>();

    public ImportModel(DataService data, PdfStatementReader pdfReader, DownloadsWatcherService watcher,
                       BackupService backup, ILogger<ImportModel> log,
                       CapturedPdfQueueService? pdfQueue = null, HouseholdBasicsService? basics = null,
                       ExtensionImportStaging? extensionStaging = null)
    {
        _data = data; _pdfReader = pdfReader; _pdfQueue = pdfQueue; _watcher = watcher; _backup = backup;
        _log = log; _basics = basics; _extensionStaging = extensionStaging;
    }

    public bool WatcherEnabled { get; private set; }
    public bool WatcherArmed { get; private set; }
    /// <summary>
    /// The order matters: a disabled watcher reads "Off" whether or not it is armed.
    /// </summary>
    public string WatcherStatus => !WatcherEnabled ? "Off" : !WatcherArmed ? "On (paused)" : "On";

    public StagedFile? Staged { get; private set; }

    /// <summary>The staged multi-file batch, if any.</summary>
    public StagedImportBatch? StagedBatch { get; private set; }
    public ImportReviewCommitReceiptSnapshot? CsvRecovery { get; private set; }
    public bool CsvRecoveryUnavailable { get; private set; }
    public ImportReviewCommitReceiptSummary? CsvRecoveryUnreadableReceipt { get; private set; }
    public ImportReviewCommitReceiptStorageStatus? ReceiptStorage { get; private set; }
    public bool ShowReceiptStorage => ReceiptStorage is { NeedsRoom: true }
        or { UnownedUnreadable.Count: > 0 };
    public ImportPreviewVm? Preview { get; private set; }
    public ImportSummary? LastImport { get; private set; }

    [TempData]
    public string? LastImportJson { get; set; }
    public bool LayoutShareOffered { get; private set; }

    public const string MileageHistoryUnreadableMessage =
        "No trips were imported. BrimeMex checks your Business change history so a trip you corrected or deleted does not come back, and one of its records could not be verified. Business › Review and correct trips reports the same problem; importing again stops here until that record can be read.";

    public const string AccountField = "Account";

    [TempData]
    public string? PendingMappingJson { get; set; }
    public PendingMappingState? PendingMapping { get; private set; }

    /// <summary>The destination account a specific routed source account was sent to on the mapping step,
    /// so the operator's destination choice is still there when the step is shown again.
    /// "" when there is no mapping to carry or this source account wasn't routed.</summary>
    public string PendingRouteTarget(string? fileAccount)
    {
        if (PendingMapping is null) return "";
        // RouteNames and RouteTargets are read as parallel arrays. If their lengths differ, names
        // past the shorter array have no target and return "".
        var pairs = Math.Min(PendingMapping.RouteNames.Length, PendingMapping.RouteTargets.Length);
        for (int i = 0; i < pairs; i++)
            if (string.Equals(PendingMapping.RouteNames[i], fileAccount, StringComparison.OrdinalIgnoreCase))
                return PendingMapping.RouteTargets[i] ?? "";
        return "";
    }

    // The answers on the step the person is on — account, profile name, new-business details. Held only
    // while it describes the same staged file as the one on screen.
    [TempData]
    public string? ReviewDraftJson { get; set; }
    public ReviewDraftState? ReviewDraft { get; private set; }

    private void RememberReviewDraft(string stagingId, int accountId, bool saveProfile, string profileName,
        string newBusinessAccountName, string newBusinessInstitution) =>
        ReviewDraftJson = JsonSerializer.Serialize(new ReviewDraftState(
            stagingId, accountId, saveProfile, profileName ?? "", newBusinessAccountName ?? "",
            newBusinessInstitution ?? ""));

    private ReviewDraftState? ReadReviewDraft(string staging)
    {
        // Without a staged file on screen, no draft can describe it, so nothing is restored.
        if (Staged is null || string.IsNullOrWhiteSpace(staging) || string.IsNullOrWhiteSpace(ReviewDraftJson))
            return null;
        try
        {
            var draft = JsonSerializer.Deserialize<ReviewDraftState>(ReviewDraftJson);
            // A draft saved for another staged file is ignored. The comparison is ordinal because
            // staging ids are exact identifiers.
            return draft is not null && string.Equals(draft.StagingId, staging, StringComparison.Ordinal)
                ? draft
                : null;
        }
        catch (JsonException) { return null; }
    }

    // A mapping error's TempData belongs to one attempt at one staged file at one mapping; the next /mapping
    // load must not find it and treat a different file or a corrected choice as the one that failed.
    private void ForgetMappingStep()
    {
        // Both values are cleared together. A review draft left behind would otherwise re-fill
        // answers for a mapping attempt it no longer describes.
        PendingMappingJson = null;
        ReviewDraftJson = null;
    }

    /// <summary>Unique exposed sources, matched by exact source identity — never by account-name text.</summary>
    private IReadOnlyList<PrivateRefreshSourceAccountEvidence> UnboundedBatchDestinationSources =>
        StagedBatch?.PrivateRefreshPlan is not { } plan
            ? []
            : plan.Groups.SelectMany(static group => group.Artifacts)
                  .SelectMany(static artifact => artifact.SourceAccounts)
                  .GroupBy(static source => source.SourceAccountRef, StringComparer.OrdinalIgnoreCase)
                  .Select(static group => group.First())
                  .OrderBy(static source => source.DisplayLabel, StringComparer.OrdinalIgnoreCase)
                  .ToList();

    /// <summary>
    /// Above 256 sources the list is returned empty and BatchDestinationsTooLarge turns true, so
    /// the page never renders an oversized destination form. Each read recomputes the grouping.
    /// </summary>
    public IReadOnlyList<PrivateRefreshSourceAccountEvidence> BatchDestinationSources =>
        UnboundedBatchDestinationSources.Count > 256
            ? Array.Empty<PrivateRefreshSourceAccountEvidence>()
            : UnboundedBatchDestinationSources;

    public bool BatchDestinationsTooLarge =>
        UnboundedBatchDestinationSources.Count > 256;

    /// <summary>The destination chosen for a batch source account, or 0 when there is none or it no longer exists.</summary>
    public int BatchDestinationAccountId(string sourceAccountRef)
    {
        int destinationId = StagedBatch?.DestinationChoices
            .FirstOrDefault(choice => string.Equals(
                choice.SourceAccountRef, sourceAccountRef, StringComparison.OrdinalIgnoreCase))
            ?.DestinationAccountId ?? 0;
        // A destination chosen earlier but since deleted reads as 0, so the page asks again
        // instead of showing a missing account.
        return destinationId > 0 && Accounts.Any(account => account.AccountId == destinationId)
            ? destinationId
            : 0;
    }

    /// <summary>
    /// Batch destination choices share one key space. The "ofx:" prefix here and "file-account:" in
    /// BatchRouteTarget keep a binding key from matching a file account name with the same text.
    /// </summary>
    public int BatchDestinationAccountIdForStaged() =>
        Staged is null || string.IsNullOrWhiteSpace(Staged.SourceAccountBindingKey)
            ? 0
            : BatchDestinationAccountId("ofx:" + Staged.SourceAccountBindingKey);

    /// <summary>True when any destination the staged file is known to go to is a card account.</summary>
    public bool StagedDestinationIsCard(string[]? mapping = null) =>
        KnownStagedDestinations(mapping).Any(id =>
            ImportSignConvention.IsCardDestination(Accounts.FirstOrDefault(a => a.AccountId == id)));

    private HashSet<int> KnownStagedDestinations(string[]? mapping)
    {
        var destinations = new HashSet<int>();
        if (Staged is null)
            return destinations;
        mapping ??= Array.Empty<string>();
        var sourceAccounts = DistinctAccountNames(Staged, mapping);
        foreach (var name in sourceAccounts)
        {
            var target = PendingRouteTarget(name);
            // A route chosen on the mapping step outranks the batch destination for the same
            // source account. The person's latest choice is the one that counts.
            if (target.Length == 0) target = BatchRouteTarget(name);
            // NumberStyles.None rejects signs and whitespace. The "create" token, an empty string,
            // or a negative id never adds a destination, so only routes to existing ids count.
            if (int.TryParse(target, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0)
                destinations.Add(id);
        }
        // Rows with no source account, or a file with no account column at all, can only go to the
        // single-account destination. So that destination is looked up whenever such rows exist,
        // even if other rows are routed.
        if (sourceAccounts.Count == 0 || HasUnroutableRows(Staged, mapping))
        {
            // A saved binding outranks the old single-account prompt, which can be out of date.
            var id = BatchDestinationAccountIdForStaged();
            if (id <= 0)
                id = ReviewDraft?.AccountId ?? 0;
            if (id > 0)
                destinations.Add(id);
        }
        return destinations;
    }

    /// <summary>The sign answer that <strong>will</strong> be applied if this file is imported unchanged:
    /// the explicit one stored on the staged file, else the one a saved profile for the same headers and
    /// destination stored. <c>null</c> unless the answer settles the mapping the person is about to use.</summary>
    public ImportSignAnswer? StagedSignAnswer(string[]? mapping)
    {
        if (Staged is null)
            return null;
        var destinations = KnownStagedDestinations(mapping);
        // An empty destination set is passed as null. ReusableProfileAnswer then reuses no saved
        // profile answer, because the importer would not yet know which account's profile applies.
        return EffectiveSignAnswer(Staged, mapping!, Profiles, destinations.Count == 0 ? null : destinations);
    }

    private static ImportSignAnswer? EffectiveSignAnswer(StagedFile staged, string[] mapping,
        IEnumerable<ImportProfile> profiles, IReadOnlyCollection<int>? destinations)
    {
        var answer = ImportSignAnswer.Parse(staged.SignConventionAnswer);
        if (answer is not null && answer.Settles(mapping))
            return answer;
        return ReusableProfileAnswer(staged, mapping, profiles, destinations)?.Answer;
    }

    // Profiles are account-specific (ImportProfile.AccountId), so an answer that no longer fits the
    // account about to be imported into is ignored rather than carried over.
    private static (ImportSignAnswer Answer, int[] Destinations)? ReusableProfileAnswer(StagedFile staged,
        string[] mapping, IEnumerable<ImportProfile> profiles, IReadOnlyCollection<int>? destinations)
    {
        // A file whose headers were invented (headerless, or every header generated) is the same `c1, c2…`
        // shape as every other such export, so its fingerprint says nothing about which file this is.
        if (staged.HeaderRowSynthesized)
            return null;
        // The fingerprint is the header list in order, joined with "|". Reordered or renamed
        // columns give a different fingerprint and no reused answer.
        var fingerprint = string.Join("|", staged.Headers);
        var known = profiles
            .Where(p => string.Equals(p.HeaderFingerprint, fingerprint, StringComparison.Ordinal))
            .Select(static p => (Answer: ImportSignAnswer.Parse(p.SignConventionAnswer),
                                 Destinations: p.SignConventionAnswerAccountIds ?? Array.Empty<int>()))
            .Where(static k => k.Answer is not null)
            .Where(k => destinations is not null && k.Destinations.Any(id => destinations.Contains(id)))
            .ToList();
        if (known.Count == 0)
            return null;
        // The disagreement check runs over every profile matching the fingerprint and destination,
        // before the narrowing below. One profile answering differently is enough to force the
        // question again, even if the dissenting profile would later be filtered out.
        if (known.Select(static k => k.Answer!.Format()).Distinct(StringComparer.Ordinal).Count() > 1)
            return null;                                 // saved profiles already disagree — ask again
        // Answers saved with no account fit any destination. Answers tied to accounts fit only when
        // one of those accounts is one of the known destinations.
        var matching = known
            .Where(k => k.Destinations.Length == 0 || k.Destinations.Any(destinations!.Contains))
            .ToList();
        if (matching.Count == 0)
            return null;
        // Taking the first entry is enough because the check above guarantees every known answer
        // formats identically. The answer is taken from known rather than matching, and both give
        // the same value.
        var answer = known[0].Answer!;
        if (!answer.Settles(mapping))
            return null;
        // The reported destinations come only from profiles that passed the destination filter.
        // They are de-duplicated and sorted, so the same set always serialises the same way.
        return (answer, matching.SelectMany(static k => k.Destinations).Distinct().Order().ToArray());
    }

    // The account-narrowed sign answer, decided with the same precedence the importer applies.
    private static (string? Answer, int[]? Destinations) SignAnswerForProfile(StagedFile staged, string[] mapping,
        IEnumerable<ImportProfile> profiles, IReadOnlyCollection<int> destinations)
    {
        // With no known destination nothing is recorded. This keeps a sign answer from being
        // stored unattached to an account.
        if (destinations.Count == 0)
            return (null, null);
        // The explicit answer on the staged file wins over any saved profile, the same order
        // EffectiveSignAnswer uses. When it wins it is attached to every known destination, not
        // only to profiles that agreed.
        var answer = ImportSignAnswer.Parse(staged.SignConventionAnswer);
        if (answer is not null && answer.Settles(mapping))
            return (answer.Format(),
                    destinations.Distinct().Order().ToArray());
        if (ReusableProfileAnswer(staged, mapping, profiles, destinations) is { } matching)
            return (matching.Answer.Format(), matching.Destinations);
        return (null, null);
    }

    /// <summary>The batch destination id for a file account, or "" when there is none.</summary>
    public string BatchRouteTarget(string? fileAccount)
    {
        // A null fileAccount yields the key "file-account:", which only matches a choice stored
        // under that exact key.
        var destinationId = BatchDestinationAccountId("file-account:" + fileAccount);
        return destinationId <= 0 ? "" : destinationId.ToString(CultureInfo.InvariantCulture);
    }
}
