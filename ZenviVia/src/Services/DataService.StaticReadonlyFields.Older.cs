/*
 * Holds DataService's shared constants, lookup tables and instance state, and implements the
 * action queue, a CSV-backed list of to-do items. SyncActionQueue gathers candidate items from
 * eleven generators and merges them into the stored list by SourceType and SourceId. As their
 * sources appear and vanish it reopens or auto-resolves items, and it writes the file only when
 * something changed. SetActionItemStatus records the user's own status changes; both methods take
 * the same lock so their load-modify-write cycles cannot interleave. LoadActionItems caches the
 * parsed file against its last-write time, WriteActionItems invalidates that cache after each
 * write, and SliceActionQueue groups a list into display buckets without touching any state.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService {

    /// <summary>
    /// Milestone bands in days, widest first. BtMilestoneBand depends on this descending order: it
    /// returns the last band that is at least the day count, so reordering the array changes every
    /// band it returns.
    /// </summary>
    private static readonly int[] BtMilestoneBands = { 270, 180, 90, 45, 30, 14 };

    public const string BudgetMonthsFile = "budget-months.csv";
    private const string BudgetMonthsHeader = "Month,Category,Group,Target,Rollover,Notes";
    private static readonly string[] BudgetGroups =
        ["Income", "Debt Payments", "Home", "Family", "Savings", "Business", "Personal", "Uncategorized"];

    public const string OwnerDrawBufferKey = "OwnerDrawBufferAmount";
    private const int MatchWindowIssueGraceDays = 7;
    /// <summary>
    /// MACRS half-year-convention rates, one per tax year. Each table sums to exactly 1.0000 and
    /// has one entry more than its recovery period, because the half-year convention pushes half a
    /// year of deduction past the last full year.
    /// </summary>
    private static readonly decimal[] Macrs5HalfYear = [0.2000m, 0.3200m, 0.1920m, 0.1152m, 0.1152m, 0.0576m];
    private static readonly decimal[] Macrs7HalfYear = [0.1429m, 0.2449m, 0.1749m, 0.1249m, 0.0893m, 0.0893m, 0.0892m, 0.0446m];
    private static readonly string[] VehicleWords = ["truck", "suv", "van", "pickup", "f150", "f250", "f350", "f450", "ram 1500", "ram 2500", "ram 3500"];
    private const string ExportDisclaimer = "BrimeMex Money prepared these figures automatically from the data you entered. It is software, not tax advice, and not a guarantee of accuracy or completeness — review with a qualified tax professional before you file.";

    /// <summary>
    /// The first entry comes from AppServices.BusinessExpenseFile rather than a literal, so it
    /// follows that constant if it changes.
    /// </summary>
    private static readonly string[] BusinessSqliteFlatSourceFiles =
    [
        AppServices.BusinessExpenseFile,
        "business-categories.csv",
        "business-tax-settings.csv",
        "business-contractors.csv",
        "business-documents.csv",
        "business-fixed-assets.csv",
        "estimated-tax-payments.csv",
        "business-stripe.csv"
    ];
    private BusinessSqliteReadSnapshotCache _businessSqliteReadSnapshotCache;

    private static readonly string[] CardPerkTypes = ["signup_bonus", "travel_credit", "dining_credit", "fee_waiver", "annual_credit", "other"];

    private static readonly string[] CardPerkFrequencies = ["one_time", "monthly", "quarterly", "semi_annual", "annual"];

    private static readonly string[] CardPerkStatuses = ["open", "spend_progress", "awaiting_post", "posted", "forfeited", "ineligible", "dismissed"];

    private const string Last4Separator = "··";

    public static readonly decimal DefaultCashFlowReserveAmount = 300m;

    /// <summary>
    /// Case-insensitive, so "VISA", "Visa" and "visa" all count as the same stop word.
    /// </summary>
    private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "card", "credit", "the", "and", "of", "visa", "mastercard", "amex", "american", "express", "platinum", "gold", "bank", "na" };

    /// <summary>
    /// Built once at type initialization; ToList makes a separate list, so later changes to the
    /// source sequence are not seen here.
    /// </summary>
    private static readonly List<SeedCategory> _seedCategories = CategorizationService.SeedCategories.ToList();

    private static readonly decimal ContinuityFlatFloor = 100m;

    private static readonly decimal ContinuityFlowFloor = 50m;

    /// <summary>
    /// Ascending thresholds, from 100,000 up to 1,000,000.
    /// </summary>
    private static readonly decimal[] NetWorthMilestones = [100_000m, 250_000m, 500_000m, 1_000_000m];

    private readonly string _dataFolder;
    private readonly ILogger<DataService> _log;
    private readonly string? _demoSourceRootOverride;
    private readonly bool _businessSqliteReadPathEnabled;
    private readonly bool _personalSqliteReadPathEnabled;

    /// <summary>
    /// Maps each file name to the columns holding its dates. A file mapped to an empty array is
    /// listed but names no such column. Lookups ignore case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> DemoChronologyCsvColumns =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["transactions.csv"] = ["Date"],
            ["net-worth-history.csv"] = ["Date"],
            ["budget.csv"] = [],
            ["accounts.csv"] = [],
            ["business-expenses.csv"] = ["Date"],
            ["business-documents.csv"] = ["Date"],
            ["estimated-tax-payments.csv"] = ["PaymentDate", "DueDate"],
            ["contributions.csv"] = ["Date"],
            ["tax-records.csv"] = ["Date"],
            ["tax-organizer.csv"] = [],
            ["tax-org-facts.csv"] = ["StatedAt"],
            ["income-streams.csv"] = [],
            ["portfolio-holdings.csv"] = ["AsOfDate"],
            ["goals.csv"] = [],
            ["loans.csv"] = [],
            ["debts.csv"] = [],
            ["401k-history.csv"] = ["QuarterEnd"],
            ["ritirement.csv"] = ["AtDate"]
        };

    /// <summary>
    /// A four-file subset of DemoChronologyCsvColumns, with the same column names for each of those
    /// files.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> DemoChronologyAnchorColumns =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["transactions.csv"] = ["Date"],
            ["net-worth-history.csv"] = ["Date"],
            ["contributions.csv"] = ["Date"],
            ["401k-history.csv"] = ["QuarterEnd"]
        };

    private static readonly HashSet<string> DemoInvoiceDateProperties =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "InvoiceDate" };

    /// <summary>
    /// Compared ignoring case, so a differently cased file name still matches.
    /// </summary>
    private static readonly HashSet<string> NeverDemoFileNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "data-encryption.json", "business.key" };

    private static readonly HashSet<string> ExploreFurnitureFileNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tailored-prompt-recommendation.json",
            "fit-check-questionnaire.json",
            "business-fit.json",
            "zero-based-budget-check.json",
            "business-budget-alignment.json",
            "tax-planning-levers.json",
            "roth-conversion.json",
            "self-employment-cap.json",
            "qbi.json",
            "tax-plan-ledger.json",
            "retirement-tax-plan.json",
            "capital-gains-harvest.json",
            "tax-payment-plan.json",
            "year-over-year-comparison.json",
            "dashboard-password-setup.json",
            "in-app-backup-plan.json",
            "chat-scope.json",
            "secrets-overview.json"
        };

    private static readonly string[] ExplorePlayResidueFileNames =
        [
            "account-actions.csv",
            "account-checkpoints.csv",
            "action-items.csv",
            "action-item-snoozes.csv",
            "budget-months.csv",
            "card-perks.csv",
            "import-log.json",
            "obligations.json"
        ];

    /// <summary>
    /// Wildcard patterns that select every .csv and .json file.
    /// </summary>
    private static readonly string[] EncryptableGlobs = ["*.csv", "*.json"];

    /// <summary>
    /// volatile makes each read see the latest write from any thread without a lock. It does not
    /// make a check-then-set sequence atomic.
    /// </summary>
    private volatile bool _encInitialized;
    private byte[] _dek;
    private EncMode _encMode = EncMode.BackwardCompat;

    /// <summary>
    /// Plain file names only; whole directories are listed separately in GatewayOwnedSubtrees.
    /// </summary>
    private static readonly string[] GatewayOwnedNamedFiles =
    [
        "aliases.csv",
        "account-actions.csv",
        "account-checkpoints.csv",
        "account-registry.csv",
        "action-item-snoozes.csv",
        "action-items.csv",
        "audit-archives.json",
        "audit-archives.json.prev",
        "backup-exclusions.json",
        "backup-prepared.env",
        "bank-snapshot.json",
        "business-budget-alignment.json",
        "business-contractors.csv",
        "business-credit-card.json",
        "business-expenses.csv",
        "business-fit.json",
        "business-fixed-assets.csv",
        "business-stripe.csv",
        "capital-gains-harvest.json",
        "cash-flow-commitments.csv",
        "cash-flow-settings.csv",
        "categories.csv",
        "category-locks.csv",
        "chat-scope.json",
        "contributions.csv",
        "dashboard-password-setup.json",
        "document-links.csv",
        "documentation-actions.csv",
        "estimated-tax-payments.csv",
        "529-accounts.csv",
        "investment-settings.csv",
        "k401-history.csv",
        "life-events.csv",
        "national-average-lifecycle.csv",
        "needs-review.csv",
        "obligations.json",
        "print-center-statements.csv",
        "print-packet-log.csv",
        "qbi.json",
        "recurring-bills.csv",
        "restore-scratch.placeholder",
        "rules.csv",
        "saved-reports.json",
        "secrets-overview.json",
        "signal-dismissals.json",
        "tax-org-facts.csv",
        "tax-organizer.csv",
        "tax-plan-ledger.json",
        "tax-records.csv",
        "transaction-audit.csv",
        "vehicles.csv",
        "17-cancellations.csv",
    ];

    private static readonly string[] GatewayOwnedSubtrees = ["E-Sign-Evidence", "credit-card-imports", "statement-imports"];

    private const string EquityGrantsHeader = "GrantId,AccountId,Ticker,GrantType,GrantDate,TotalShares,StrikePrice,FmvAtGrant,Employer,AwardCode,Notes";

    public const int FireDrillStaleBalanceDays = 60;
    private static readonly decimal FireDrillReviewGapMonths = 1m;

    /// <summary>
    /// Follow-through statuses. Action items use a separate, larger set that is checked inline in
    /// LoadActionItems and SetActionItemStatus.
    /// </summary>
    private static readonly string[] FollowThroughStatuses = ["open", "done", "dismissed"];

    private const string HoldingsHeader = "HoldingId,AccountId,Symbol,Name,Quantity,CostBasisTotal,AsOfDate,Notes,AssetClass";
    public static readonly string[] AssetClasses = ["cash", "bond", "stock", "fund", "crypto", "other"];
    public const string ImportedSnapshotLotMarker = "imported-position-snapshot";

    private const string InsurancePoliciesFile = "insurance-policies.csv";
    private const string TaxDocumentsFile = "tax-documents.csv";
    private const string HouseholdHandoffFile = "household-handoff.csv";
    private const int MobileSnapshotSchemaVersion = 1;

    private static readonly decimal MobileIncomeDropFloor = 50m;

    private static readonly decimal MoverNoiseFloor = 25m;
    private static readonly List<PayeeHeuristic> _heuristics;
    private static readonly string[] PersonalSqliteFlatSourceFiles;
    private static readonly HashSet<string> PersonalSqliteFlatSourceFileSet;
    private int _personalSqliteShadowDeferDepth;
    private int _personalSqliteShadowSyncDepth;
    private bool _personalSqliteShadowDirty;
    private long _personalSqliteReadSnapshotCacheGeneration;
    private static readonly IReadOnlyDictionary<int, decimal> EmptyRsuMap;
    /// <summary>
    /// Net investment income tax thresholds: 250,000 for married filing jointly and 200,000 for
    /// single filers.
    /// </summary>
    private static readonly decimal NiitThresholdMfj = 250000m;
    private static readonly decimal NiitThresholdSingle = 200000m;
    public const int RmdAge = 75;

    private static readonly JsonSerializerOptions SavedReportJson;
    private static readonly JsonSerializerOptions TaxOrganizerJsonOptions;

    private static readonly JsonSerializerOptions SignalDismissalJsonOptions;

    private static readonly JsonSerializerOptions TransactionAuditJson;

    /// <summary>
    /// Fifteen columns, in the order rows are expected to follow.
    /// </summary>
    private const string TransactionsCsvHeader = "TransactionId,Date,AccountId,AccountName,Amount,Description,Payee,CategoryId,Subcategory,Tags,TransferGroupId,Source,Notes,ExcludedFromBudget,CategorySource";
    private readonly FileBackedCache<List<ActionQueueItem>> _actionItemsCache;
    /// <summary>
    /// Serializes the load-modify-write cycles on action-items.csv in SetActionItemStatus and
    /// SyncActionQueue.
    /// </summary>
    private readonly object _actionQueueGate;

    /// <summary>
    /// Parses action-items.csv into items, serving the cached list whenever the file's last-write
    /// stamp matches the one stored with it. On a hit the same list instance is returned, so
    /// changes a caller makes to it are made to the cached copy.
    /// </summary>
    public List<ActionQueueItem> LoadActionItems() {
        System.DateTime currentWriteStamp = this.DataFileLastWrite("action-items.csv");
        System.Collections.Generic.List<ActionQueueItem> cached;
        if (this._actionItemsCache.TryGet(currentWriteStamp, out cached)) {
            return cached;
        }
        // The generation is taken before the file is read, and it is handed back to Publish
        // together with the write stamp captured at the start.
        long generation = this._actionItemsCache.BeginLoad();

        var rows = this.ReadCsv("action-items.csv");
        var result = new System.Collections.Generic.List<ActionQueueItem>();
        foreach (var row in rows) {
            // Rows with a missing, non-numeric, zero or negative Id are dropped. The "0" default
            // makes a missing Id fail the id <= 0 test.
            if (!int.TryParse(row.GetValueOrDefault("Id","0"), out var id) || id <= 0) continue;
            var status = row.GetValueOrDefault("Status","open").Trim();
            // Any unknown status becomes "open", so a corrupted row surfaces in the queue instead
            // of vanishing. "auto-resolved" is accepted here even though SetActionItemStatus never
            // sets it.
            if (status != "open" && status != "snoozed" && status != "done" && status != "dismissed" && status != "auto-resolved") status = "open";
            var severity = row.GetValueOrDefault("Severity","review").Trim();
            // Unknown severities fall back to "review", the middle level.
            if (severity != "info" && severity != "review" && severity != "warn" && severity != "urgent") severity = "review";
            decimal? amount = null;
            var amtStr = row.GetValueOrDefault("Amount","");
            // A blank Amount stays null rather than becoming zero.
            if (!string.IsNullOrWhiteSpace(amtStr)) amount = this.ParseMoney(amtStr);
            // A missing CreatedAt or UpdatedAt becomes DateTime.MinValue, which WriteActionItems
            // writes back as an empty cell, so a blank survives a load and save.
            result.Add(new ActionQueueItem {
                Id = id,
                SourceType = row.GetValueOrDefault("SourceType",""),
                SourceId = row.GetValueOrDefault("SourceId",""),
                Reason = row.GetValueOrDefault("Reason",""),
                Severity = severity,
                Status = status,
                DueDate = ParseDate(row.GetValueOrDefault("DueDate","")),
                Amount = amount,
                PrimaryActionHref = row.GetValueOrDefault("PrimaryActionHref",""),
                CreatedAt = ParseDate(row.GetValueOrDefault("CreatedAt","")) ?? DateTime.MinValue,
                UpdatedAt = ParseDate(row.GetValueOrDefault("UpdatedAt","")) ?? DateTime.MinValue,
                SnoozeUntil = ParseDate(row.GetValueOrDefault("SnoozeUntil","")),
                ResolvedAt = ParseDate(row.GetValueOrDefault("ResolvedAt","")),
                ResolutionReason = row.GetValueOrDefault("ResolutionReason",""),
            });
        }
        this._actionItemsCache.Publish(generation, result, currentWriteStamp);
        return result;
    }

    /// <summary>
    /// Rewrites the whole file from the given items and keeps only the rows worth keeping. It
    /// invalidates the cache afterwards so the next LoadActionItems rereads the new file.
    /// </summary>
    private void WriteActionItems(IEnumerable<ActionQueueItem> items, DateTime today) {
        var o = new System.IO.StringWriter();
        o.WriteLine("Id,SourceType,SourceId,Reason,Severity,Status,DueDate,Amount,PrimaryActionHref,CreatedAt,UpdatedAt,SnoozeUntil,ResolvedAt,ResolutionReason");
        // Open and snoozed items are always kept. Any other item is kept only if its ResolvedAt,
        // or UpdatedAt when ResolvedAt is null, is within 90 days of today. For example, an item
        // marked done 100 days ago is dropped from the file.
        foreach (var i in items.Where((Func<ActionQueueItem, bool>)(i =>
                i.Status == "open" || i.Status == "snoozed" ||
                (i.ResolvedAt ?? i.UpdatedAt) >= today.AddDays(-90))).OrderBy(i => i.Id)) {
            // Amounts are written with two decimals in the invariant culture, so 12.5 becomes
            // "12.50". Dates use yyyy-MM-dd.
            this.WriteCsvRow(o, new[] {
                i.Id.ToString(CultureInfo.InvariantCulture), i.SourceType, i.SourceId, i.Reason, i.Severity, i.Status,
                i.DueDate?.ToString("yyyy-MM-dd") ?? "", i.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "", i.PrimaryActionHref,
                i.CreatedAt == DateTime.MinValue ? "" : i.CreatedAt.ToString("yyyy-MM-dd"),
                i.UpdatedAt == DateTime.MinValue ? "" : i.UpdatedAt.ToString("yyyy-MM-dd"),
                i.SnoozeUntil?.ToString("yyyy-MM-dd") ?? "", i.ResolvedAt?.ToString("yyyy-MM-dd") ?? "", i.ResolutionReason
            });
        }
        this.WriteDataText("action-items.csv", o.ToString());
        this._actionItemsCache.Invalidate();
    }

    /// <summary>
    /// Applies a user-chosen status to one item and saves it. Returns false for an unknown id or
    /// for any status other than these four; "auto-resolved" is reserved for SyncActionQueue.
    /// </summary>
    public bool SetActionItemStatus(int id, string status, DateTime? asOf = null, int snoozeDays = 7) {
        if (status != "open" && status != "snoozed" && status != "done" && status != "dismissed") return false;
        // The same gate as SyncActionQueue, so a sync cannot load the list between this method's
        // load and its write and then overwrite the change.
        var _qLock = _actionQueueGate; lock (_qLock) {
        var today = (asOf ?? DateTime.Today).Date;
        var items = this.LoadActionItems();
        var item = items.FirstOrDefault(i => i.Id == id);
        if (item is null) return false;
        item.Status = status;
        item.UpdatedAt = today;
        // Snoozing sets the wake-up date to today plus snoozeDays, which is 7 by default. Every
        // other status clears it.
        item.SnoozeUntil = status == "snoozed" ? today.AddDays(snoozeDays) : (DateTime?)null;
        // Done and dismissed record a resolution date and reason; reopening or snoozing clears
        // both, so a reopened item does not keep an old resolution.
        if (status == "done") { item.ResolvedAt = today; item.ResolutionReason = "Marked done"; }
        else if (status == "dismissed") { item.ResolvedAt = today; item.ResolutionReason = "Dismissed"; }
        else { item.ResolvedAt = null; item.ResolutionReason = ""; }
        // Closing a FollowThrough item also closes the rule it came from, using the item's
        // SourceId. Reopening does not touch the rule.
        if (item.SourceType == "FollowThrough"
            && (status == "done" || status == "dismissed"))
            CloseFollowThroughRuleFromSourceId(item.SourceId, status, today);
        this.WriteActionItems(items, today);
        return true;
        }
    }

    /// <summary>
    /// Groups items for display without changing them. Only open items go into Urgent, ThisWeek and
    /// Later, each in severity-rank order and then by due date, with undated items last.
    /// </summary>
    public static ActionQueueSlice SliceActionQueue(IEnumerable<ActionQueueItem> items, DateTime today) {
        today = today.Date;
        var open = items.Where(i => i.Status == "open").OrderBy(i => i.SeverityRank).ThenBy(i => i.DueDate ?? DateTime.MaxValue).ToList();
        var slice = new ActionQueueSlice();
        foreach (var i in open) {
            // Urgent wins regardless of due date. Otherwise an item due within seven days,
            // including an overdue one, goes to ThisWeek. For example, a "warn" item due in 5 days
            // lands in ThisWeek, and the same item due in 10 days, or with no due date, lands in
            // Later.
            if (i.Severity == "urgent") slice.Urgent.Add(i);
            else if (i.DueDate is not null && i.DueDate.Value.Date <= today.AddDays(7)) slice.ThisWeek.Add(i);
            else slice.Later.Add(i);
        }
        // Dismissed items are left out. Done and auto-resolved items count when resolved within
        // the last 7 days, listed newest first, with the higher Id first on equal dates.
        slice.DoneRecently.AddRange(items.Where(i => i.Status is "done" or "auto-resolved").Where(i => (i.ResolvedAt ?? i.UpdatedAt) >= today.AddDays(-7)).OrderByDescending(i => i.ResolvedAt ?? i.UpdatedAt).ThenByDescending(i => i.Id));
        // Soonest wake-up first; a snoozed item with no SnoozeUntil sorts last.
        slice.Snoozed.AddRange(items.Where(i => i.Status == "snoozed").OrderBy(i => i.SnoozeUntil ?? DateTime.MaxValue));
        return slice;
    }

    /// <summary>
    /// Runs the merge under the queue lock and hands back the result of Clone on each item rather
    /// than the items the sync worked on.
    /// </summary>
    public List<ActionQueueItem> SyncActionQueue(DateTime? asOf = null) {
        lock (_actionQueueGate) {
            var today = (asOf ?? DateTime.Today).Date;
            return SyncActionQueueCore(today).Select((Func<ActionQueueItem, ActionQueueItem>)(i => i.Clone())).ToList();
        }
    }

    /// <summary>
    /// Reconciles the stored items with what the generators emit today, matched on the SourceType
    /// and SourceId pair. Decisions the user has made stick: done and dismissed items are never
    /// reopened or edited.
    /// </summary>
    private List<ActionQueueItem> SyncActionQueueCore(DateTime today) {
        var items = this.LoadActionItems();
        var changed = false;

        // Candidates from all eleven generators are pooled before any matching, so the emitted-key
        // set reflects every source at once.
        var candidates = new List<ActionQueueItem>();
        candidates.AddRange(this.GenerateBalanceTransferCandidates(today));
        candidates.AddRange(this.GenerateMonthlyCloseCandidates(today));
        candidates.AddRange(this.GenerateSubscriptionCandidates(today));
        candidates.AddRange(this.GenerateInvoiceCandidates(today));
        candidates.AddRange(this.GenerateEstimatedTaxCandidates(today));
        candidates.AddRange(this.GenerateImportFreshnessCandidates(today));
        candidates.AddRange(this.GenerateBackupCandidates(today));
        candidates.AddRange(this.GenerateGoalPaceCandidates(today));
        candidates.AddRange(this.GenerateLoanMaturityCandidates(today));
        candidates.AddRange(this.GenerateCardPerkCandidates(today));
        candidates.AddRange(this.GenerateFollowThroughCandidates(today));

        // Open items no longer emitted → auto-resolved
        var emittedKeys = new HashSet<string>(candidates.Select(c => c.SourceType + "|" + c.SourceId));

        // BT candidate ids change shape across cliff arcs, so an item keyed
        // without an episode suffix must FOLLOW the new episode's key
        // instead of being seen as gone (old auto-resolve + new duplicate
        // row). One successor per old key.
        foreach (var item in items) {
            // Only BalanceTransfer items whose key lacks an episode suffix are migrated; keys
            // already ending in an episode tail are left alone.
            if (item.SourceType != "BalanceTransfer" || BtKeyHasEpisodeSuffix(item.SourceId)) continue;
            var successor = candidates.FirstOrDefault(c =>
                c.SourceType == "BalanceTransfer"
                && BtKeyIsCliffEpisode(c.SourceId)
                && c.SourceId.StartsWith(item.SourceId + ":", StringComparison.Ordinal));
            // The rename is skipped when an item already carries the successor key, so two rows
            // never end up sharing one key. Because emittedKeys was built from the candidates, the
            // renamed item then matches and is not auto-resolved.
            if (successor is not null
                && !items.Any(i => i.SourceType == "BalanceTransfer" && i.SourceId == successor.SourceId)) {
                item.SourceId = successor.SourceId;
                changed = true;
            }
        }

        // A candidate with no matching item is itself added to the list, so the candidate object
        // becomes the stored item.
        foreach (var c in candidates) {
            var existing = items.FirstOrDefault(i => i.SourceType == c.SourceType && i.SourceId == c.SourceId);
            if (existing is null) {
                // New ids are one more than the highest id currently loaded; for example, with ids
                // 1, 2 and 5 present the new item gets 6. An empty list starts at 1.
                c.Id = items.Count == 0 ? 1 : items.Max(i => i.Id) + 1;
                c.Status = "open"; c.CreatedAt = today; c.UpdatedAt = today;
                items.Add(c);
                changed = true;
                continue;
            }
            // Done and dismissed items are skipped before their content is refreshed, so their
            // stored reason, amount and dates stay as they were when closed.
            if (existing.Status is "done" or "dismissed") continue;
            // A source that reappears reopens its auto-resolved item instead of adding a new row.
            if (existing.Status == "auto-resolved") { existing.Status = "open"; existing.ResolvedAt = null; existing.ResolutionReason = ""; existing.UpdatedAt = today; changed = true; }
            // A snooze ends on its wake-up date: an item whose SnoozeUntil equals today is already
            // reopened.
            if (existing.Status == "snoozed" && existing.SnoozeUntil is not null && existing.SnoozeUntil <= today) { existing.Status = "open"; existing.SnoozeUntil = null; existing.UpdatedAt = today; changed = true; }
            // Displayed fields follow the latest candidate, and UpdatedAt moves only when one of
            // them actually differs.
            if (existing.Reason != c.Reason || existing.Severity != c.Severity || existing.DueDate != c.DueDate || existing.Amount != c.Amount || existing.PrimaryActionHref != c.PrimaryActionHref) {
                existing.Reason = c.Reason; existing.Severity = c.Severity; existing.DueDate = c.DueDate; existing.Amount = c.Amount; existing.PrimaryActionHref = c.PrimaryActionHref; existing.UpdatedAt = today; changed = true;
            }
        }
        // Snoozed items also auto-resolve when their source stops emitting, not just open ones.
        foreach (var i in items.Where(i => i.Status is "open" or "snoozed")) {
            if (!emittedKeys.Contains(i.SourceType + "|" + i.SourceId)) { i.Status = "auto-resolved"; i.ResolvedAt = today; i.ResolutionReason = this.ComputeAutoResolveReason(i, today); i.UpdatedAt = today; changed = true; }
        }
        // Skipping the write when nothing changed leaves the file's write stamp alone, so the
        // cache in LoadActionItems stays valid.
        if (changed) this.WriteActionItems(items, today);
        return items;
    }

    /// <summary>
    /// Whole dollars with invariant grouping: 1234.4 gives "$1,234" and -1234 gives "$-1,234", with
    /// the sign after the dollar sign.
    /// </summary>
    private static string Money0(decimal v) => "$" + v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// With the descending bands this yields the smallest band that still covers the day count. For
    /// 40 days, 270, 180, 90 and 45 all qualify and 45 is the last one set; 10 days gives 14; 300
    /// days gives null.
    /// </summary>
    private static int? BtMilestoneBand(int days) {
        int? best = null;
        foreach (var band in BtMilestoneBands)
            if (days <= band) best = band;
        return best;
    }

    private static bool BtKeyHasEpisodeSuffix(string sourceId) {
        // With no colon in the key, LastIndexOf returns -1, so the tail is the whole key.
        var tail = sourceId[(sourceId.LastIndexOf(':') + 1)..];
        // Named tails qualify, as does "d" followed by ASCII digits, such as "d30". A bare "d"
        // does not qualify because the tail must be longer than one character.
        return tail is "pace" or "ended" or "end" or "closed"
               || (tail.Length > 1 && tail[0] == 'd' && tail[1..].All(char.IsAsciiDigit));
    }
}
