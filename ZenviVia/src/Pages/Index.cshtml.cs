/*
 * Builds the household overview page and handles its few form posts. OnGet stamps the visit, may
 * take a monthly snapshot, loads cards, cash flow, accounts, loans, queue items, signals, budgets,
 * goals and retirement from DataService, then composes the presentation models the page shows.
 * Those models include money-lens provenance badges, a narrative, money-story cards, a room guide,
 * a next step, an opening sheet and a money-state read. The steps run in a fixed order because
 * later builders read properties that earlier steps set, such as HasAnyData, Queue, Signals and
 * OpeningSheet.Receipt. Partner-scoped requests skip the action queue, Household Basics and every
 * POST handler. Each POST sets a TempData flash message and redirects back to the page.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.Services;
using ZenviVia.FinanceCore;
using ZenviVia.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Page model for the overview. Most public properties start as non-null empty instances, so
/// anything reading them before or without OnGet gets an empty model rather than null.
/// </summary>
public class IndexModel : PageModel
{
    /// <summary>
    /// Source of nearly every figure on the page. Its IsRequestScopedToPartner flag switches off
    /// queue, basics and write paths throughout this class.
    /// </summary>
    private readonly DataService _data;
    /// <summary>
    /// Only used by OnPostLoadDemo, to wrap the example-household load in a data-folder transition.
    /// </summary>
    private readonly BackupService _backup;
    /// <summary>
    /// Optional; when null, OnGet falls back to an empty HouseholdBasicsSnapshot.
    /// </summary>
    private readonly HouseholdBasicsService? _basics;
    /// <summary>
    /// Optional; when null, no last-open time is read or stamped, GapSinceLastOpen stays null and
    /// CheckInCountThisYear stays 0.
    /// </summary>
    private readonly PreferencesService? _preferences;
    /// <summary>Today per the configured app clock, falling back to the server's local date.</summary>
    public DateTime Today { get; }

    /// <summary>Status message shown after a POST handler redirects back to the page.</summary>
    [TempData]
    public string? FlashMessage { get; set; }

    /// <summary>Whether the example household's source folder can be found.</summary>
    public bool DemoSourceAvailable { get; private set; }

    /// <summary>
    /// Runs before any handler on this page. When IsRequestScopedToPartner is true and the request
    /// is a POST, it sets context.Result to a redirect. In Razor Pages that short-circuits, so none
    /// of the OnPost handlers execute for scoped requests. GET requests always pass through.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
        {
            // A plain redirect back to this page with no flash message, so a scoped POST leaves
            // data untouched and reports nothing.
            context.Result = RedirectToPage();
        }

        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// Loads an example household, optionally named by household, through
    /// BackupService.RunDataFolderTransition. The call gets a "pre-demo-" prefix, a check for
    /// existing user data, the load itself, and a refusal check run before any snapshot. The
    /// progress object is created here so a failure message can describe how far the transition
    /// got.
    /// </summary>
    public IActionResult OnPostLoadDemo(string? household = null)
    {
        // Shared with the backup service and read back by LoadFailed in the catch below.
        var progress = new DataFolderTransitionProgress();
        DataFolderTransitionResult<DemoLoadResult> transition;
        try
        {
            // The lambdas are not called here; the backup service decides when and whether to
            // invoke each one.
            transition = _backup.RunDataFolderTransition(
                "pre-demo-",
                () => _data.HasUserData(),
                () => _data.LoadDemoIntoDataFolder(household),
                progress,
                refuseBeforeSnapshot: () => _data.RefuseDemoLoadOverLinks(household));
        }
        catch (BackupPathNotRepresentableException exception)
        {
            // This exception gets its own wording. clearing: false tells the copy helper that this
            // was a load rather than a clearing.
            FlashMessage = ExampleHouseholdTransitionCopy.SnapshotPathNotRepresentable(exception, clearing: false);
            return RedirectToPage();
        }
        catch
        {
            // Any other exception ends here. The message combines the progress reached with a
            // fallback sentence about free space and permissions, and the page redirects without a
            // transition result.
            FlashMessage = ExampleHouseholdTransitionCopy.LoadFailed(
                progress,
                "Couldn't load the example household, so your current data was left alone. Check the data folder's free space and permissions, then try again.");
            return RedirectToPage();
        }

        // The safety-backup note is built from the transition's SafetyBackup. It is appended on
        // both the success and failure branches below.
        var safetyNote = ExampleHouseholdTransitionCopy.LoadBackupNote(transition.SafetyBackup);
        var result = transition.Result;
        // On success the message is the loader's text, an "explore freely" hint and the backup
        // note. On failure it is the loader's text and the backup note, plus a permissions hint
        // unless the result says nothing changed.
        FlashMessage = result.Success
            ? result.Message +
              " Explore freely — this isn't your data. (More example households on the Setup page.)" +
              safetyNote
            : result.Message + safetyNote +
              (result.ChangedNothing ? "" : " Check your data folder permissions.");
        // Post-redirect-get: the flash message survives the redirect through TempData.
        return RedirectToPage();
    }

    /// <summary>
    /// Card tracker summary. NetWorthKnown subtracts its TotalBalance, and ComputeActionItems and
    /// ComputeUpcoming walk its Cards rows.
    /// </summary>
    public CreditCardSummary Cards { get; private set; } = new();
    public CashFlowSummary CashFlow { get; private set; } = new();
    /// <summary>
    /// Cash plan from DataService. OnGet feeds its fields into MoneyLens and reads DebtTargets and
    /// DebtMinimumShortfall to decide which source files the provenance badges name.
    /// </summary>
    public CashAfterExpensesPlan CashAfterExpenses { get; private set; } = new();
    public MoneyLensViewModel MoneyLens { get; private set; } = MoneyLensViewModel.Empty;
    public ProvenanceInfo? MoneyLensProvenance { get; private set; }
    /// <summary>
    /// Keyed case-insensitively by "commitments", "protected" and "available"; OnGet replaces this
    /// empty default.
    /// </summary>
    public IReadOnlyDictionary<string, ProvenanceInfo> MoneyLensSegmentProvenance { get; private set; } =
        new Dictionary<string, ProvenanceInfo>();
    /// <summary>
    /// Account totals and raw rows. The row filters further down pick Liquid, Retirement and Loan
    /// rows by their Type column.
    /// </summary>
    public AccountsSummary Accounts { get; private set; } = new();
    /// <summary>
    /// Default label; OnGet replaces it with "&lt;ShortName&gt;'s Household" when a primary or
    /// first partner has a non-blank short name.
    /// </summary>
    public string HouseholdLabel { get; private set; } = "Your Household";

    /// <summary>Liquid, retirement, and real-estate assets less loans and card balances.</summary>
    public decimal NetWorthKnown => Accounts.LiquidTotal + Accounts.RetirementTotal + Accounts.RealEstateTotal - Accounts.LoanTotal - Cards.TotalBalance;

    /// <summary>
    /// Counts come from HouseholdDataPresence over the loaded account and card summaries. Before
    /// OnGet runs, they reflect the empty defaults.
    /// </summary>
    public int RecordedAccountBalanceCount => HouseholdDataPresence.RecordedAccountBalances(Accounts);
    public int RecordedCardBalanceCount => HouseholdDataPresence.RecordedCardBalances(Cards);
    public int RecordedBalanceCount => RecordedAccountBalanceCount + RecordedCardBalanceCount;
    /// <summary>
    /// Set in OnGet only after the transaction review report loads. HasAnyData reads false for
    /// transactions until then, so anything reading HasAnyData must come after that step.
    /// </summary>
    private bool _hasRecordedTransactions;
    /// <summary>
    /// Recomputed on every access from the current Accounts, Cards and transaction flag, not
    /// cached.
    /// </summary>
    public bool HasAnyData => HouseholdDataPresence.HasAnyData(
        Accounts,
        Cards,
        _hasRecordedTransactions);

    public ProvenanceInfo? NetWorthProvenance { get; private set; }
    public ProvenanceInfo? LiquidProvenance { get; private set; }
    public ProvenanceInfo? RetirementProvenance { get; private set; }
    public ProvenanceInfo? LoansProvenance { get; private set; }
    public ProvenanceInfo? CardsProvenance { get; private set; }
    public ProvenanceInfo? CashPlanProvenance { get; private set; }
    /// <summary>
    /// Sum of monthly payment plus escrow across the visible open loans, set in OnGet.
    /// </summary>
    public decimal MonthlyDebtService { get; private set; }
    public DateTime? NextLoanMaturity { get; private set; }
    /// <summary>
    /// Whole calendar months to the earliest loan maturity, clamped at 0. It stays null when no
    /// visible loan has a maturity date.
    /// </summary>
    public int? MonthsToNextMaturity { get; private set; }
    public int? NextLoanAccountId { get; private set; }
    public bool UsesActionQueue { get; private set; }
    /// <summary>
    /// Number of snapshots AutoMonthlySnapshotIfDue reported. It is 0 when the continuity hold
    /// blocks writes.
    /// </summary>
    public int AutoSnapshotCount { get; private set; }

    /// <summary>
    /// Link to the transactions list from the first day of Today's month through Today, passing the
    /// "money-out" and "personal" filter values. On the 17th it covers days 1 through 17.
    /// </summary>
    public string MonthToDateSpendingEvidenceHref => SavedReportLinks.Transactions(
        null, null, null, null,
        new DateTime(Today.Year, Today.Month, 1), Today,
        "money-out", null, false, true, "personal", null);

    /// <summary>
    /// Same month-to-date range as the spending link but without the money-out and personal
    /// filters, so every row in the range is included.
    /// </summary>
    public string MonthToDateRowsHref => SavedReportLinks.Transactions(
        null, null, null, null,
        new DateTime(Today.Year, Today.Month, 1), Today,
        null, null, true, false, null, null);

    /// <summary>
    /// Copied from DataService.IsDemoData in OnGet and also passed to every provenance badge.
    /// </summary>
    public bool IsDemo { get; private set; }

    /// <summary>
    /// Ranked action queue slice; filled only when the page uses the action
    /// queue, which partner-scoped views do not.
    /// </summary>
    public ActionQueueSlice Queue { get; private set; } = new();
    /// <summary>
    /// Transient items computed on the page from cards, balance transfers and loans;
    /// ComputeActionItems builds and orders them.
    /// </summary>
    public List<ActionItem> ActionItems { get; private set; } = new();
    /// <summary>
    /// At most four items, soonest first, from ComputeUpcoming.
    /// </summary>
    public List<UpcomingItem> Upcoming { get; private set; } = new();
    /// <summary>
    /// Calendar events from Today through seven days ahead, sorted by date.
    /// </summary>
    public List<CalendarEvent> CalendarNext7 { get; private set; } = new();
    public SetupCompletionStatus SetupStatus { get; private set; } = new();
    public List<RhythmItem> Rhythm { get; private set; } = new();
    public TransactionPulse Pulse { get; private set; } = new();
    /// <summary>
    /// Data sanity report. The money story, the narrative and the signal context all read its
    /// warning count.
    /// </summary>
    public DataSanityReport Sanity { get; private set; } = new();
    public DailyTrustBrief TrustBrief { get; private set; } = new();

    /// <summary>Continuity note; only filled when the page uses the action queue.</summary>
    public ContinuityNote Continuity { get; private set; } = new();
    public List<AccountDelta> AccountDeltas { get; private set; } = new();
    public List<RecentTransaction> RecentActivity { get; private set; } = new();
    public NarrativeSnapshot Narrative { get; private set; } = new();
    public MoneyStorySnapshot MoneyStory { get; private set; } = MoneyStorySnapshot.Empty;
    public RoomGuideModel RoomGuide { get; private set; } = new();
    public NextStepRecommendation NextStep { get; private set; } = NextStepRecommendation.None();
    /// <summary>
    /// Signals after snoozes and dismissals are applied. The digest, room readiness and next step
    /// are built from this reconciled list.
    /// </summary>
    public IReadOnlyList<AppSignal> Signals { get; private set; } = System.Array.Empty<AppSignal>();
    public SignalDigestModel SignalDigest { get; private set; } = new();
    public OpeningPathViewModel PathMasthead { get; private set; } = OpeningPathViewModel.Empty;
    public OpeningSheetViewModel OpeningSheet { get; private set; } = OpeningSheetViewModel.Empty;
    public MoneyStateViewModel MoneyState { get; private set; } = MoneyStateViewModel.Empty;
    /// <summary>
    /// Overview read used to compose the opening sheet. It is built with an empty next-step
    /// recommendation.
    /// </summary>
    public BadDayOverviewRead BadDayRead { get; private set; } = new();
    public BadDayTrendContext NetWorthTrendContext { get; private set; } = BadDayTrendContext.None;
    public HouseholdBasicsSnapshot HouseholdBasics { get; private set; } = new();

    /// <summary>Up to five categories that are over budget or on pace to overspend.</summary>
    public List<BudgetStatus> BudgetAlerts { get; private set; } = [];

    /// <summary>Up to three uncompleted, measurable goals.</summary>
    public List<GoalProgress> GoalHighlights { get; private set; } = [];

    /// <summary>What moved since last month.</summary>
    public List<MomentumItem> Momentum { get; private set; } = [];

    /// <summary>Overall momentum read.</summary>
    public MomentumRead MomentumRead { get; private set; } = new();

    public RetirementSnapshot Retirement { get; private set; } = new();
    /// <summary>
    /// Capture summary. Its NeedsReview flag decides the first money-story card, and its
    /// LastCaptureUtc is the fallback time in the opening receipt.
    /// </summary>
    public CaptureSummary Capture { get; private set; } = new();

    /// <summary>
    /// AppClock is optional; without one Today comes from DateTime.Today. Today is fixed for the
    /// whole request, so every date in one render agrees.
    /// </summary>
    public IndexModel(
        DataService data,
        BackupService backup,
        HouseholdBasicsService? basics = null,
        PreferencesService? preferences = null,
        AppClock? clock = null)
    {
        _data = data;
        _backup = backup;
        _basics = basics;
        _preferences = preferences;
        // Every date calculation in this class reads this value. The only exception is the
        // greeting in ComposeNarrative, which reads DateTime.Now.
        Today = clock?.Today ?? DateTime.Today;
    }

    /// <summary>Time since the previous visit; null when none is recorded.</summary>
    public TimeSpan? GapSinceLastOpen { get; private set; }

    /// <summary>Check-ins recorded this year.</summary>
    public int CheckInCountThisYear { get; private set; }

    /// <summary>
    /// Builds every part of the overview in order: it records the visit, loads the figures, names
    /// their source files, loads the queue and signals, then composes the narrative, story, guide,
    /// next step, opening sheet and money state. Reordering these steps can make a builder read an
    /// empty default.
    /// </summary>
    public void OnGet()
    {
        // Captured once, so the gap calculation and the stored last-opened time use the same
        // instant.
        var openedAtUtc = DateTime.UtcNow;
        // Read before Update overwrites it. This earlier value also drives the bad-day read and
        // the reentry recap further down.
        var priorOpenedUtc = _preferences?.Get().LastOpenedUtc;
        if (priorOpenedUtc.HasValue)
        {
            // For example, a prior open 26 hours before openedAtUtc gives a gap of 1 day 2 hours.
            GapSinceLastOpen = openedAtUtc - priorOpenedUtc.Value;
        }
        // The callback stamps this visit, records a check-in for Today and copies the resulting
        // count out. Without preferences nothing is stamped and the count stays 0.
        _preferences?.Update(p =>
        {
            p.LastOpenedUtc = openedAtUtc;
            Wave1Presentation.RecordCheckIn(p, Today);
            CheckInCountThisYear = p.CheckInCount;
        });

        // Decides whether this request may run the automatic monthly snapshot.
        bool chromeWritesHeld;
        try
        {
            // Reads the hold for the chrome lease. Only its HoldsWrites flag is used.
            chromeWritesHeld = _data.ReadContinuityHold(null, ContinuityHold.ChromeLeaseWait).HoldsWrites;
        }
        catch (Exception)
        {
            // Any failure to read the hold is treated as writes held, so the snapshot step is
            // skipped rather than run when the hold is unknown.
            chromeWritesHeld = true;
        }

        // Only runs when writes are not held; otherwise the count shown is 0.
        AutoSnapshotCount = chromeWritesHeld ? 0 : _data.AutoMonthlySnapshotIfDue();
        // Whether the example-household source folder was found, read by the page rather than by
        // OnPostLoadDemo.
        DemoSourceAvailable = _data.FindDemoSourceFolder() != null;
        Capture = _data.GetCaptureSummary();
        Cards = _data.GetCreditCardSummary();
        CashFlow = _data.GetCashFlowSummary();
        CashAfterExpenses = _data.GetCashAfterExpensesPlan();
        // The money lens takes income, expenses, reserve, obligation floor, next income date,
        // whether the floor horizon is estimated, and the debt-minimum shortfall straight from the
        // cash plan.
        MoneyLens = MoneyLensPresentation.Build(new MoneyLensInputs(
            CashAfterExpenses.MonthlyIncome,
            CashAfterExpenses.MonthlyExpenses,
            CashAfterExpenses.ReserveAmount,
            CashAfterExpenses.ObligationFloorAmount,
            CashAfterExpenses.NextIncomeDate,
            CashAfterExpenses.FloorHorizonIsEstimated,
            CashAfterExpenses.DebtMinimumShortfall));
        Accounts = _data.GetAccountsSummary();
        // Net-worth history is used only later, by OpeningPath.Build.
        var netWorthHistory = _data.LoadNetWorthTrend();
        var isDemo = _data.IsDemoData();
        IsDemo = isDemo;
        // Use the configured app clock — DateTime.Today would read the server's
        // local clock, which sits on a different day across a UTC boundary.
        var today = Today;
        // The same date serves as the as-of date for the account and card provenance badges.
        var asOf = today;

        // Per-source receipts: the page reads these tracker files but
        // previously named none of them — only the totals carried freshness.
        var hasShortfall = CashAfterExpenses.DebtMinimumShortfall > 0m;
        // True when a reserve amount has been saved, which decides whether cash-flow-settings.csv
        // is named as a source.
        var hasPlanReserve = _data.HasSavedCashFlowReserveAmount();
        // Only debt targets with a positive minimum payment contribute linked source files and
        // names.
        var debtPaymentEntries = CashAfterExpenses.DebtTargets
            .Where(target => target.MinimumPayment > 0m)
            .ToList();
        // Distinct case-insensitively, so "Loans.csv" and "loans.csv" count once.
        var linkedSources = debtPaymentEntries
            .SelectMany(target => target.ProvenanceSourceFiles)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Human-readable source names, blanks dropped and deduplicated case-insensitively. They
        // are joined with "; " in the shortfall detail below.
        var linkedSourceNames = debtPaymentEntries
            .Select(target => target.ProvenanceSourceDescription)
            .Where(description => !string.IsNullOrWhiteSpace(description))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // recurring.csv is always a source for the protected amount. The linked debt files join
        // only when there is a shortfall, because only then do tracked minimums enter the figure.
        var protectionSources = new List<string> { "recurring.csv" };
        if (hasShortfall)
        {
            protectionSources.AddRange(linkedSources);
        }
        // For example, with a saved reserve this list is recurring.csv and cash-flow-settings.csv;
        // without one it is just recurring.csv.
        var planReserveSources = new List<string> { "recurring.csv" };
        if (hasPlanReserve)
        {
            planReserveSources.Add("cash-flow-settings.csv");
        }
        // Union of both lists without duplicates. With no shortfall and no saved reserve it
        // collapses to the single entry recurring.csv.
        var commitmentSources = planReserveSources
            .Concat(protectionSources)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // 300m is formatted with the current culture's currency format and no decimals, for
        // example "$300" under en-US.
        var planReserveLabel = hasPlanReserve
            ? "the reserve saved in cash-flow-settings.csv"
            : $"the built-in {300m:C0} reserve default";
        // Empty when there is no shortfall, so the provenance sentences below read cleanly without
        // the debt clause.
        var linkedDebtPaymentDetail = hasShortfall
            ? $", with tracked minimums not covered by recognized plan entries added from {string.Join("; ", linkedSourceNames)}"
            : string.Empty;

        // Every estimated badge takes its age from the oldest existing source file. One untouched
        // input is enough to mark the figure as stale, and a stale figure's hint names the saved plan.
        ProvenanceInfo NewProvenance(string detail, IReadOnlyCollection<string> sources, params string[] assumptions) =>
            ProvenanceBadge.ForEstimated(detail, OldestSourceWriteDate(sources.ToArray()), today, isDemo, assumptions) is var info && info.IsStale ? info with
            {
                StaleHint = "The saved plan supporting this figure has not changed in more than 45 days. It may still be valid; review it if your household has changed."
            } : info;

        // Assumptions shown on the whole money-lens badge. A fourth assumption is added only when
        // tracked debt minimums create a shortfall.
        var moneyLensAssumptions = new List<string>
        {
            "income and commitments use their saved monthly equivalents",
            "each colored amount below carries its own narrower source receipt",
            "room to direct is income minus commitments and the protected amount; it never drops below $0"
        };
        if (hasShortfall)
        {
            moneyLensAssumptions.Add("tracked debt minimums not covered by recognized plan entries are included before any room is shown");
        }
        // The whole lens badge names the commitment sources. Its age comes from the oldest of
        // those files that exists.
        MoneyLensProvenance = NewProvenance(
            $"The whole is composed from active monthly rows in recurring.csv, then protects the higher of dated obligations and {planReserveLabel}{linkedDebtPaymentDetail}.",
            commitmentSources,
            moneyLensAssumptions.ToArray());
        // Case-insensitive keys, so lookups for "Protected" or "protected" find the same badge.
        var segmentProvenance = new Dictionary<string, ProvenanceInfo>(StringComparer.OrdinalIgnoreCase);
        // The commitments badge uses only the protection sources. Its second assumption flips
        // wording depending on whether a shortfall exists.
        segmentProvenance["commitments"] = NewProvenance(
            $"Active bills, debt payments, periodic set-asides, and flexible spending come from recurring.csv{linkedDebtPaymentDetail}.",
            protectionSources,
            "recurring rows use their saved monthly equivalents",
            hasShortfall
                ? "tracked debt minimums not covered by recognized plan entries are included"
                : "tracked debt minimums are covered by recognized recurring plan entries");
        // The protected badge is dated by the reserve-related files: recurring.csv, plus the
        // settings file when a reserve was saved.
        segmentProvenance["protected"] = NewProvenance(
            $"This is the higher of dated periodic obligations due before the next expected income and {planReserveLabel}.",
            planReserveSources,
            "the next income date comes from the recurring plan; without one, the horizon uses the next 30 days",
            "the reserve setting is optional because BrimeMex has a documented local default");
        // The available badge uses every commitment source, because the remainder depends on all
        // of them.
        segmentProvenance["available"] = NewProvenance(
            "This remainder uses every input behind bills and planned spending plus the protected amount; it is planning room, not an account balance.",
            commitmentSources,
            "income minus commitments and the protected amount, floored at $0",
            "this does not assert that the same amount is available in checking");
        // Published only after all three segments are set.
        MoneyLensSegmentProvenance = segmentProvenance;
        // Only rows whose Type passes DataService.CountsTowardNetWorth feed the badge; card
        // balances are described by its note instead.
        NetWorthProvenance = ProvenanceBadge.ForAccountRows(
            Accounts.Rows.Where(r => DataService.CountsTowardNetWorth(r.GetValueOrDefault("Type"))), asOf, isDemo,
            "net worth", "Card balances come from the tracker you keep on /Cards.");
        // Named by type. Previously this badge read "Savings, not reserves"
        // on a page that sums every Liquid* ⊇ Reserve* account — naming the
        // excluded type on the total's badge turned the disclaimer into a lie.
        LiquidProvenance = ProvenanceBadge.ForAccountRows(
            Accounts.Rows.Where(RowCountsAsLiquidReserve), asOf, isDemo,
            "liquid reserves", "Only accounts marked Liquid are included, apart from 529 or HSA savings.", reserves: true);
        // Retirement rows, leaving out any whose Type mentions "loan-out".
        RetirementProvenance = ProvenanceBadge.ForAccountRows(
            Accounts.Rows.Where(RowCountsAsRetirementAsset), asOf, isDemo,
            "retirement assets", "401(k) loan-out rows are not double-counted.", reserves: true);
        // Rows whose Type starts with "Loan", marked as reserves like the liquid and retirement
        // badges.
        LoansProvenance = ProvenanceBadge.ForAccountRows(
            Accounts.Rows.Where(RowCountsAsLoanLiability), asOf, isDemo,
            "loans and mortgages", "Monthly loan-payment total uses saved payment and escrow fields.", reserves: true);
        // Card badge built from the raw card rows with the same as-of date and demo flag.
        CardsProvenance = ProvenanceBadge.ForCardRows(Cards.Cards, asOf, isDemo);

        // A null set means every account is visible; otherwise loans are limited to listed account
        // ids.
        var visIds = _data.CurrentVisibleAccountIds();
        // Keeps only the Loan part of each open-loan entry, then applies the visibility filter.
        var loans = _data.LoadOpenLoans()
            .Select(o => o.Loan)
            .Where(l => visIds == null || visIds.Contains(l.AccountId))
            .ToList();
        // For example, a loan paying 1,200 with 300 escrow plus a loan paying 400 with no escrow
        // gives 1,900 a month. Missing escrow counts as 0.
        MonthlyDebtService = loans.Sum(l => l.MonthlyPayment + (l.EscrowMonthly ?? 0m));
        // Earliest maturity among loans that have one; loans without a date are ignored.
        var firstMaturity = loans.Where(l => l.MaturityDate != null).OrderBy(l => l.MaturityDate).FirstOrDefault();
        if (firstMaturity != null)
        {
            NextLoanMaturity = firstMaturity.MaturityDate;
            NextLoanAccountId = firstMaturity.AccountId;
            // Counts calendar months and ignores the day. With Today in March and a maturity in
            // January of the next year, it gives 12 + (1 − 3) = 10.
            var monthsToMaturity = (firstMaturity.MaturityDate!.Value.Year - today.Year) * 12 + (firstMaturity.MaturityDate.Value.Month - today.Month);
            // A maturity already past gives a negative count, shown as 0.
            MonthsToNextMaturity = Math.Max(0, monthsToMaturity);
        }
        // Same source files as the whole lens. The assumptions spell out how a plan item links to
        // a tracked debt, which is why a payment might count twice.
        CashPlanProvenance = NewProvenance(
            $"Room to direct starts with recurring income minus active expenses in recurring.csv{linkedDebtPaymentDetail}, then subtracts money kept ready: the higher of upcoming dated obligations and {planReserveLabel}. The remainder never drops below $0.",
            commitmentSources,
            "variable spending is only what the plan estimates, not what was actually spent",
            "paused, cancelled, and excluded recurring rows do not count",
            "A plan item's name must match a recognized payment label for exactly one tracked debt, such as the full debt name followed by 'payment'. Shortened or ambiguous names may not link, leaving the payment in both recurring expenses and the additional minimums. Review existing entries before adding another payment; linked payments count once.");

        // Scoped views never touch the persisted queue; the action items below then include card,
        // transfer and loan items the queue would otherwise cover.
        UsesActionQueue = !_data.IsRequestScopedToPartner;
        // Stays empty for scoped views. MoneyState receives it as QueueItems either way.
        IReadOnlyList<ActionQueueItem> persistedActionItems = Array.Empty<ActionQueueItem>();
        if (UsesActionQueue)
        {
            // Synchronising before slicing means the slice reflects today's state of the stored
            // queue.
            persistedActionItems = _data.SyncActionQueue(today);
            Queue = DataService.SliceActionQueue(persistedActionItems, Today);
        }
        // When the queue is in use, ComputeActionItems skips what the queue covers: transfer
        // destinations, transfer promos and loan maturities.
        ActionItems = ComputeActionItems(loans, UsesActionQueue);
        Upcoming = ComputeUpcoming();
        CalendarNext7 = _data.GetCalendarEvents(Today, Today.AddDays(7)).OrderBy(e => e.Date).ToList();
        SetupStatus = _data.GetSetupCompletion();
        Rhythm = ComputeRhythm();
        Pulse = _data.GetTransactionPulse(today);
        Sanity = _data.GetDataSanityCheck();
        // The review report is used twice: its total sets the transaction flag here, and the whole
        // report goes into the signal context.
        var review = _data.GetTransactionReviewReport(null, today);
        // Must run before HasAnyData is first read, which happens at the narrative step further
        // down.
        _hasRecordedTransactions = review.TotalTransactions > 0;
        // Depends on Queue, Sanity, Capture and SetupStatus, so it has to follow all four.
        TrustBrief = UsesActionQueue ? _data.GetDailyTrustBrief(Queue, Sanity, Capture, SetupStatus) : new DailyTrustBrief();
        Continuity = UsesActionQueue ? _data.GetContinuityNote() : new ContinuityNote();
        AccountDeltas = _data.GetAccountBalanceDeltas();
        RecentActivity = _data.GetRecentTransactions();
        // The newest six ledger rows feed the opening sheet's ledger instead of RecentActivity.
        var latestLedgerRows = _data.GetLatestLedgerRows(6);
        // Keeps the first five flagged categories in the order ComputeBudgetStatuses returns them.
        BudgetAlerts = _data.ComputeBudgetStatuses()
            .Where(b => b.IsOverBudget || b.IsOnPaceToOverspend)
            .Take(5)
            .ToList();
        // First three goals that are neither complete nor unmeasurable, in returned order.
        GoalHighlights = _data.ComputeGoalProgresses()
            .Where(g => !g.IsComplete && g.IsMeasurable)
            .Take(3)
            .ToList();
        Momentum = _data.ComputeMomentumItems();
        MomentumRead = _data.ReadMomentum();

        // The out projection is the same object the retirement snapshot was built from and is
        // reused by the path masthead.
        Retirement = RetirementSnapshot.Build(_data, out var retirementProjection);

        // A planning age of 0 or less is passed as null rather than as an age.
        PathMasthead = OpeningPath.Build(
            netWorthHistory,
            retirementProjection,
            NetWorthKnown,
            asOf: today,
            planningAge: Retirement.PlanningAge > 0 ? Retirement.PlanningAge : null);

        // Prefers the partner whose Role is "primary", compared case-insensitively, else the first
        // partner; null when there are none.
        var partners = _data.LoadPartners();
        var primaryPartner = partners.FirstOrDefault(p => string.Equals(p.Role, "primary", StringComparison.OrdinalIgnoreCase)) ?? partners.FirstOrDefault();
        // A blank short name keeps the "Your Household" default.
        if (primaryPartner != null && !string.IsNullOrWhiteSpace(primaryPartner.ShortName))
            HouseholdLabel = primaryPartner.ShortName + "'s Household";

        // Reads Pulse, Queue, ActionItems, Sanity and HasAnyData, so it comes after all of them
        // are loaded.
        Narrative = ComposeNarrative(primaryPartner?.ShortName);
        // Returns an empty snapshot when HasAnyData is false.
        MoneyStory = BuildMoneyStory(
            HasAnyData,
            UsesActionQueue,
            TrustBrief,
            Capture,
            Sanity,
            Queue,
            ActionItems,
            Pulse,
            CashAfterExpenses,
            BudgetAlerts,
            Retirement,
            Accounts.RetirementTotal);

        // Household Basics is household-wide context. Scoped views never see it
        // or its fact-backed room map.
        HouseholdBasics = !_data.IsRequestScopedToPartner
            ? _basics?.GetSnapshot(today) ?? new HouseholdBasicsSnapshot()
            : new HouseholdBasicsSnapshot();

        // One signal layer feeds Overview, Trust Center, shortest actions, room
        // cues, and the top next step. Scoped views suppress data-folder and
        // partner-drift triggers; last-import evidence and actuals still show.
        Signals = AppSignalService.BuildSignals(new AppSignalContext
        {
            AsOf = today,
            PartnerScoped = _data.IsRequestScopedToPartner,
            UsesActionQueue = UsesActionQueue,
            Queue = Queue,
            TransientActionCount = ActionItems.Count,
            TransientUrgentCount = ActionItems.Count(a => a.Urgency == "urgent"),
            Capture = Capture,
            Sanity = Sanity,
            TransactionReview = review,
            BudgetAlerts = BudgetAlerts,
            RetirementConfigured = Retirement.IsConfigured,
            RetirementUnavailableReason = Retirement.UnavailableReason,
            RetirementAssets = Accounts.RetirementTotal,
            HouseholdBasics = HouseholdBasics
        });

        // Snoozed/dismissed signals leave the buckets before the rendered digest
        // is built, so the digest and the signal list see the same reconciled list.
        var hiddenSignals = _data.BuildSignalDismissalSummary(Signals, today);
        // The dismissal summary is built from the full list first, then the list is filtered;
        // reversing these would leave nothing to summarise.
        Signals = _data.ApplySignalDismissals(Signals, today);
        // The narrated digest and its hidden-signal summary come from the same reconciled list.
        SignalDigest = AppSignalService.BuildNarratedSignalDigest(Signals);
        SignalDigest.HiddenSignals = hiddenSignals;
        // Per-room readiness taken from the visible signals, later passed to the room guide.
        var roomReadiness = AppSignalService.BuildRoomReadiness(Signals);
        // Quiet routes come from Household Basics facts and are empty for scoped views.
        var quietRoutes = !_data.IsRequestScopedToPartner
            ? HouseholdBasicsQuieting.Build(HouseholdBasics)
            : Array.Empty<HouseholdBasicsQuietRoute>();
        // Picks the next step from the visible signals; its Room becomes the suggested room in the
        // guide.
        NextStep = BuildNextStepRecommendation(HasAnyData, SetupStatus, Signals, HouseholdBasics, _data.IsRequestScopedToPartner);
        // The guide marks as suggested the room whose name matches NextStep.Room.
        RoomGuide = BuildRoomGuide(_data.IsRequestScopedToPartner, UsesActionQueue, roomReadiness, NextStep.Room, quietRoutes);
        // Trend context for the known net worth, from balance deltas and recent activity.
        NetWorthTrendContext = BadDayPresentation.BuildTrendBeforeRed(NetWorthKnown, AccountDeltas, RecentActivity);
        // The bad-day read combines today, the previous open time, a steady line from deltas, cash
        // plan and pulse, the trend context, and an empty recommendation.
        BadDayRead = BadDayPresentation.BuildOverviewRead(
            today,
            priorOpenedUtc,
            BadDayPresentation.BuildSteadyLine(AccountDeltas, CashAfterExpenses, Pulse),
            NetWorthTrendContext,
            NextStepRecommendation.None());
        // Null unless the read is a reentry and a previous open time existed.
        var reentryRecap = BuildReentryRecap(BadDayRead, priorOpenedUtc, today, UsesActionQueue, Continuity);
        // Scoped views pass a blank data folder, so their receipt counts 0 files and shows no
        // import time. The quiet count is the signal count only when the digest has no items.
        OpeningSheet = BuildOpeningSheet(
            BadDayRead,
            SignalDigest,
            latestLedgerRows,
            Capture,
            _data.IsRequestScopedToPartner ? "" : _data.DataFolder,
            today,
            HasAnyData,
            CheckInCountThisYear,
            SignalDigest.HasItems ? 0 : Signals.Count,
            reentryRecap);

        // The whole happy path in one read, composed from what this page already loaded.
        var latestClose = _data.GetLatestMoneyStateClose();
        // Reads OpeningSheet.Receipt, so it must run after the opening sheet is built. Import
        // events are read only when the queue is in use.
        MoneyState = MoneyStatePresentation.Build(new MoneyStateInputs
        {
            AsOf = today,
            UsesActionQueue = UsesActionQueue,
            HasAnyData = HasAnyData,
            KnownNetWorth = NetWorthKnown,
            RecordedBalanceCount = RecordedBalanceCount,
            TransactionCount = review.TotalTransactions,
            Receipt = new MoneyStateReceiptInput
            {
                LastImportLocal = OpeningSheet.Receipt.LastImportLocal,
                LocalFileText = OpeningSheet.Receipt.LocalFileText,
                LastImportText = OpeningSheet.Receipt.LastImportText,
                LastImportLabel = OpeningSheet.Receipt.LastImportLabel,
            },
            LatestClose = latestClose,
            Queue = Queue,
            QueueItems = persistedActionItems,
            SignalDigestHasItems = SignalDigest.HasItems,
            RecentImports = UsesActionQueue ? _data.ReadMoneyStateImportEvents() : Array.Empty<MoneyStateImportEvent>(),
            LatestCloseLines = latestClose != null
                ? _data.ReadMoneyStateCloseLines(latestClose)
                : Array.Empty<MoneyStateCloseLine>(),
            Drills = _data.BuildFireDrills(today),
            Continuity = Continuity,
            QuietRoutes = quietRoutes,
            Capture = Capture,
            Sanity = Sanity
        });
    }

    /// <summary>
    /// Hides one signal for 7 or 30 days and redirects back to the anchor it came from. The scoped
    /// check repeats the guard in OnPageHandlerExecuting.
    /// </summary>
    public IActionResult OnPostSnoozeSignal(string dismissalKey, string recurrenceKey, string dismissalScope, string returnAnchor, int days = 7)
    {
        if (_data.IsRequestScopedToPartner)
        {
            return RedirectToPage();
        }

        // Any other value falls back to 7; for example 14 becomes 7 and 30 stays 30.
        days = days is 7 or 30 ? days : 7;
        // When SnoozeSignal fails, the message depends on whether the dismissal store itself is
        // unreadable or just this change failed.
        FlashMessage = _data.SnoozeSignal(dismissalKey, recurrenceKey, dismissalScope, Today, days)
            ? $"Hidden for {days} days. If the data still needs attention, it comes back."
            : _data.IsSignalDismissalsStoreUnreadable()
                ? "Couldn't change hidden signals: the file that keeps them (signal-dismissals.json) can't be read, so it was left as it is. Signals you hid earlier show again until it can be read. To start fresh, move that file out of your data folder."
                : "Couldn't hide that signal. Refresh and try again.";
        // The arguments are page name, handler, route values and fragment; only the fragment is
        // set, passed through SafeAnchor.
        return RedirectToPage(null, null, null, SafeAnchor(returnAnchor, "signal-digest-title"));
    }

    /// <summary>
    /// Clears a stored dismissal so the signal can reappear. It shares the unreadable-store message
    /// with snooze.
    /// </summary>
    public IActionResult OnPostShowSignal(string dismissalKey, string returnAnchor)
    {
        if (_data.IsRequestScopedToPartner)
        {
            return RedirectToPage();
        }

        // A false result with a readable store means no matching dismissal was found.
        FlashMessage = _data.ClearSignalDismissal(dismissalKey)
            ? "Signal shown again. If the data still supports it, it will appear in the read."
            : _data.IsSignalDismissalsStoreUnreadable()
                ? "Couldn't change hidden signals: the file that keeps them (signal-dismissals.json) can't be read, so it was left as it is. Signals you hid earlier show again until it can be read. To start fresh, move that file out of your data folder."
                : "Couldn't find that hidden signal. It may already be back.";
        return RedirectToPage(null, null, null, SafeAnchor(returnAnchor, "signal-digest-title"));
    }

    /// <summary>
    /// Returns the anchor only when every character is a letter, a digit, '-' or '_'. For example
    /// "signal-3" passes while "a b" or "x&lt;y" return the fallback. Null or blank input also
    /// returns the fallback.
    /// </summary>
    private static string SafeAnchor(string? anchor, string fallback)
    {
        if (string.IsNullOrWhiteSpace(anchor))
            return fallback;

        // char.IsLetterOrDigit accepts Unicode letters and digits, not just ASCII.
        return anchor.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_')
            ? anchor
            : fallback;
    }

    /// <summary>
    /// Liquid means Type starts with "Liquid", case-insensitively, and
    /// DataService.IsRestrictedLiquid does not flag that type.
    /// </summary>
    private static bool RowCountsAsLiquidReserve(IReadOnlyDictionary<string, string> row) =>
        RowType(row).StartsWith("Liquid", StringComparison.OrdinalIgnoreCase) &&
        !DataService.IsRestrictedLiquid(RowType(row));

    /// <summary>
    /// For example "Retirement 401k" counts, while "Retirement 401k loan-out" does not.
    /// </summary>
    private static bool RowCountsAsRetirementAsset(IReadOnlyDictionary<string, string> row)
    {
        var type = RowType(row);
        return type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase) &&
               !type.Contains("loan-out", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any Type starting with "Loan", ignoring case.
    /// </summary>
    private static bool RowCountsAsLoanLiability(IReadOnlyDictionary<string, string> row) =>
        RowType(row).StartsWith("Loan", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing Type key or a null value both become "", which fails all three StartsWith checks.
    /// </summary>
    private static string RowType(IReadOnlyDictionary<string, string> row) =>
        row.TryGetValue("Type", out var type) ? type ?? "" : "";

    /// <summary>
    /// Morning carryover: returning after a real absence, the digest asks
    /// "here is what changed while you were away" instead of "nothing new".
    /// <c>priorOpenedUtc</c> is the value before this visit stamped the preference.
    /// </summary>
    private OpeningSheetReentryRecap? BuildReentryRecap(
        BadDayOverviewRead read,
        DateTime? priorOpenedUtc,
        DateTime today,
        bool usesActionQueue,
        ContinuityNote continuity)
    {
        // Both conditions are needed: the read must classify this visit as a reentry, and a
        // previous open time must exist to measure from.
        if (!read.IsReentry || priorOpenedUtc is null)
            return null;

        // Scoped views pass no queue items; otherwise the queue is synced for today and reloaded
        // as cloned items.
        var queueItems = Array.Empty<ActionQueueItem>();
        if (usesActionQueue)
        {
            _data.SyncActionQueue(today);
            queueItems = _data.LoadActionItems().Select(item => item.Clone()).ToArray();
        }

        // The recap is built from the prior open time, those queue items, the household calendar
        // radar for today, the continuity note and the read.
        return Wave1Presentation.BuildReentryRecap(
            priorOpenedUtc.Value,
            queueItems,
            _data.GetHouseholdCalendarRadar(today),
            continuity,
            read);
    }

    /// <summary>
    /// Pure builder with all inputs passed in. It picks the lead sentence and call to action, then
    /// adds lead parts, ledger rows and the receipt.
    /// </summary>
    public static OpeningSheetViewModel BuildOpeningSheet(
        BadDayOverviewRead read,
        SignalDigestModel digest,
        IEnumerable<RecentTransaction> recentActivity,
        CaptureSummary capture,
        string dataFolder,
        DateTime asOf,
        bool hasAnyData,
        int checkInCount = 0,
        int quietItemCount = 0,
        OpeningSheetReentryRecap? reentryRecap = null)
    {
        // The first non-blank line wins, trimmed: steady, anchor, trend or attention line, then
        // the first digest item's body or title, then a fixed sentence.
        var sentence = FirstNonBlank(
            read.SteadyLine,
            read.AnchorLine,
            read.TrendLine,
            read.AttentionLine,
            digest.Items.FirstOrDefault()?.Body,
            digest.Items.FirstOrDefault()?.Title,
            "Start with what is known.");
        var firstSignal = digest.Items.FirstOrDefault();
        // A finish line is built only when the digest has no items and there is data. When present
        // it replaces the chosen sentence.
        var finishLine = firstSignal is null && hasAnyData
            ? Wave1Presentation.BuildFinishLine(quietItemCount, read.SteadyLine)
            : null;
        if (finishLine is not null)
        {
            sentence = finishLine.Title;
        }
        // Falls back from the signal's action to the read's attention link to "/Transactions"; the
        // label follows the same chain.
        var actionHref = FirstNonBlank(firstSignal?.NextActionHref, read.AttentionHref, "/Transactions");
        var actionLabel = FirstNonBlank(
            firstSignal?.NextActionLabel,
            read.AttentionLabel,
            "Keep reading");

        // The recap is dropped unless the read itself marks a reentry, even if one was passed in.
        return new OpeningSheetViewModel
        {
            AsOf = asOf,
            LeadSentence = sentence,
            LeadParts = BuildOpeningLeadParts(sentence),
            ActionHref = actionHref,
            ActionLabel = actionLabel,
            Signal = firstSignal,
            FinishLine = finishLine,
            ReentryRecap = read.IsReentry ? reentryRecap : null,
            House = digest.House,
            LedgerRows = BuildOpeningLedgerRows(recentActivity),
            Receipt = BuildOpeningReceipt(dataFolder, capture, checkInCount)
        };
    }

    /// <summary>
    /// Splits the sentence into plain and amount parts in order, flagging each match of the amount
    /// pattern. For "Keep $1,250.00/mo ready" the parts are "Keep " (plain), "$1,250.00/mo"
    /// (amount) and " ready" (plain). A blank sentence gives no parts.
    /// </summary>
    public static IReadOnlyList<OpeningLeadPart> BuildOpeningLeadParts(string sentence)
    {
        if (string.IsNullOrWhiteSpace(sentence))
            return Array.Empty<OpeningLeadPart>();

        var parts = new List<OpeningLeadPart>();
        var cursor = 0;
        foreach (Match match in OpeningLeadAmountRegex.Matches(sentence))
        {
            // Text between the previous match and this one; skipped when two amounts touch.
            if (match.Index > cursor)
                parts.Add(new OpeningLeadPart(sentence[cursor..match.Index], false));
            parts.Add(new OpeningLeadPart(match.Value, true));
            cursor = match.Index + match.Length;
        }

        // Trailing text after the last amount, or the whole sentence when nothing matched.
        if (cursor < sentence.Length)
            parts.Add(new OpeningLeadPart(sentence[cursor..], false));

        return parts;
    }

    /// <summary>
    /// Keeps rows with a real date and a non-zero amount, newest first, ties broken by larger
    /// absolute amount. Returns at most limit rows. A null list is treated as empty, and a limit of
    /// 0 or less returns nothing.
    /// </summary>
    public static IReadOnlyList<OpeningLedgerRow> BuildOpeningLedgerRows(
        IEnumerable<RecentTransaction>? recentActivity,
        int limit = 6)
    {
        if (limit <= 0)
            return Array.Empty<OpeningLedgerRow>();

        // For example, a −80 and a +20 row on the same day come out as −80 first, because 80 is
        // larger in absolute value.
        return (recentActivity ?? Array.Empty<RecentTransaction>())
            .Where(t => t.Date > DateTime.MinValue && t.Amount != 0m)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => Math.Abs(t.Amount))
            .Take(limit)
            .Select(t => new OpeningLedgerRow(
                t.Date,
                FirstNonBlank(t.Payee, t.AccountName, "Recorded activity"),
                OpeningLedgerWhy(t),
                t.Amount))
            .ToArray();
    }

    /// <summary>
    /// Returns "" for blank or uncategorized categories, else "Categorized as &lt;category&gt;."
    /// after trimming the edges.
    /// </summary>
    private static string OpeningLedgerWhy(RecentTransaction transaction)
    {
        var category = CategoryNameIdentity.TrimEdges(transaction.Category);
        if (string.IsNullOrWhiteSpace(category) || CategoryNameIdentity.IsUncategorized(category))
            return "";
        return "Categorized as " + category + ".";
    }

    /// <summary>
    /// Convenience overload that shows times in the server's local time zone.
    /// </summary>
    public static OpeningSheetReceipt BuildOpeningReceipt(string dataFolder, CaptureSummary capture, int checkInCount = 0) =>
        BuildOpeningReceipt(dataFolder, capture, checkInCount, TimeZoneInfo.Local);

    /// <summary>
    /// Counts user files, finds the latest committed import, and falls back to the last capture
    /// time when no import is recorded. Both the text and the label switch to "capture" only in
    /// that fallback.
    /// </summary>
    public static OpeningSheetReceipt BuildOpeningReceipt(
        string dataFolder,
        CaptureSummary capture,
        int checkInCount,
        TimeZoneInfo timeZone)
    {
        var localFileCount = CountLocalReceiptFiles(dataFolder);
        var lastImportLocal = ReadLastCommittedImportLocal(dataFolder, timeZone);
        // ConvertTimeFromUtc rejects a Kind of Local. A Local value is converted to UTC first, and
        // an Unspecified one is taken as UTC.
        var lastCaptureLocal = capture.LastCaptureUtc is { } utc
            ? TimeZoneInfo.ConvertTimeFromUtc(
                utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc),
                timeZone)
            : (DateTime?)null;
        // Import time wins over capture time when both exist.
        var durableDisplayTime = lastImportLocal ?? lastCaptureLocal;

        // Pluralisation example: 1 gives "1 local file", 1234 gives "1,234 local files" under
        // en-US. Times use the "MMM d, yyyy h:mm tt" pattern.
        return new OpeningSheetReceipt(
            localFileCount,
            lastImportLocal,
            localFileCount == 1 ? "1 local file" : $"{localFileCount:N0} local files",
            durableDisplayTime is { } visibleTime
                ? lastImportLocal is null && lastCaptureLocal is not null
                    ? $"last capture {visibleTime:MMM d, yyyy h:mm tt}"
                    : $"last import {visibleTime:MMM d, yyyy h:mm tt}"
                : "last import not recorded",
            "Your files stay on this computer by default.",
            Wave1Presentation.CheckInText(checkInCount))
        {
            // Kept in step with the text above so the label and sentence name the same event.
            LastImportLabel = lastImportLocal is null && lastCaptureLocal is not null
                ? "Last capture"
                : "Last import",
        };
    }

    /// <summary>
    /// Reads import-log.json from the data folder and returns the newest committed import in the
    /// given zone. It returns null for a blank folder, a missing file, no committed entries, or an
    /// IO, access or JSON error. Other exceptions propagate.
    /// </summary>
    private static DateTime? ReadLastCommittedImportLocal(string dataFolder, TimeZoneInfo timeZone)
    {
        if (string.IsNullOrWhiteSpace(dataFolder))
            return null;

        try
        {
            var path = Path.Combine(dataFolder, "import-log.json");
            if (!System.IO.File.Exists(path))
                return null;

            var entries = JsonSerializer.Deserialize<List<RecentImport>>(System.IO.File.ReadAllText(path));
            // Unspecified times are treated as UTC and Local ones are converted. Max over nullable
            // values returns null when no entry qualifies.
            var newestUtc = entries?
                .Where(receipt => receipt is not null &&
                                  string.Equals(receipt.CommitState, "committed", StringComparison.OrdinalIgnoreCase) &&
                                  receipt.ImportedAt > DateTime.MinValue)
                .Select(receipt => (DateTime?)(receipt.ImportedAt.Kind == DateTimeKind.Local
                    ? receipt.ImportedAt.ToUniversalTime()
                    : DateTime.SpecifyKind(receipt.ImportedAt, DateTimeKind.Utc)))
                .Max();
            return newestUtc is { } value
                ? TimeZoneInfo.ConvertTimeFromUtc(value, timeZone)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns 0 for a blank or missing folder. Otherwise it counts the files
    /// DataFolderWalk.FilesNotFollowingLinks yields under the full path that pass
    /// CountsForOpeningReceipt.
    /// </summary>
    private static int CountLocalReceiptFiles(string dataFolder)
    {
        if (string.IsNullOrWhiteSpace(dataFolder) || !Directory.Exists(dataFolder))
            return 0;

        var root = Path.GetFullPath(dataFolder);
        return DataFolderWalk.FilesNotFollowingLinks(root)
            .Count(path => CountsForOpeningReceipt(root, path));
    }

    /// <summary>
    /// Paths are made relative and use forward slashes, so the "support-bundles/" prefix check
    /// works with either separator. Non-user-data files, support bundles and .tmp files are
    /// excluded.
    /// </summary>
    private static bool CountsForOpeningReceipt(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path)
            .Replace(Path.DirectorySeparatorChar, '/')
            .Replace(Path.AltDirectorySeparatorChar, '/');
        if (!AllDataExportService.IsUserDataFile(relative) ||
            relative.StartsWith("support-bundles/", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" when none qualifies.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>
    /// Matches a dollar sign, a digit, then digits or commas, optionally exactly two decimals and
    /// "/mo". "$45" and "$1,200.50/mo" match; in "$12.5" only "$12" matches; "$.50" does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex OpeningLeadAmountRegex = new(
        @"\$[0-9][0-9,]*(?:\.\d{2})?(?:/mo)?",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns the empty snapshot when there is no data. Otherwise it builds three cards in fixed
    /// order: today, this month, long term.
    /// </summary>
    public static MoneyStorySnapshot BuildMoneyStory(
        bool hasAnyData,
        bool usesActionQueue,
        DailyTrustBrief trustBrief,
        CaptureSummary capture,
        DataSanityReport sanity,
        ActionQueueSlice queue,
        IReadOnlyList<ActionItem> actionItems,
        TransactionPulse pulse,
        CashAfterExpensesPlan cashAfterExpenses,
        IReadOnlyList<BudgetStatus> budgetAlerts,
        RetirementSnapshot retirement,
        decimal retirementAssets)
    {
        if (!hasAnyData)
            return MoneyStorySnapshot.Empty;

        // Each card builder picks the first case that applies, so one card per horizon is shown.
        var cards = new List<MoneyStoryCard>
        {
            BuildTodayStory(usesActionQueue, trustBrief, capture, sanity, queue, actionItems),
            BuildMonthStory(pulse, cashAfterExpenses, budgetAlerts),
            BuildLongTermStory(retirement, retirementAssets)
        };

        return new MoneyStorySnapshot
        {
            Title = "The money story today",
            Detail = "A compact read across freshness, this month, and the long-term picture.",
            Cards = cards
        };
    }

    /// <summary>
    /// Money, Accounts and Plan are always listed; Today, Household, Business and Trust &amp; Data
    /// appear only when NavScoping shows their group for this scope. Readiness is applied per room,
    /// then quieting, then the suggested flag.
    /// </summary>
    public static RoomGuideModel BuildRoomGuide(
        bool partnerScoped,
        bool usesActionQueue,
        IReadOnlyDictionary<string, RoomReadiness>? roomReadiness = null,
        string? suggestedRoom = null,
        IReadOnlyList<HouseholdBasicsQuietRoute>? quietRoutes = null)
    {
        var rooms = new List<RoomGuideItem>();
        if (NavScoping.ShowNavGroup(partnerScoped, "/", "/Index", "/Actions", "/Reports", "/WeeklyDigest", "/MonthlyClose", "/Readiness"))
        {
            // The Today room links to /Actions when that link is shown in this scope, else to
            // /WeeklyDigest.
            rooms.Add(ApplyRoomReadiness(new RoomGuideItem
            {
                Kicker = "Start here",
                Name = "Today",
                Body = usesActionQueue
                    ? "The brief, Action Queue, reports, digest, monthly close, and the few items worth attention now."
                    : "The scoped overview and weekly digest, without holder-only chores mixed in.",
                Href = NavScoping.ShowNavLink("/Actions", partnerScoped) ? "/Actions" : "/WeeklyDigest",
                CtaLabel = usesActionQueue ? "Open today's work" : "Open weekly digest",
                Tone = "accent"
            }, roomReadiness, partnerScoped));
        }

        rooms.Add(ApplyRoomReadiness(new RoomGuideItem
        {
            Kicker = "Daily money",
            Name = "Money",
            Body = "Cash flow, transactions, spending, subscriptions, budgets, and the shape of the current month.",
            Href = "/CashFlow",
            CtaLabel = "Open cash flow",
            Tone = "neutral"
        }, roomReadiness, partnerScoped));

        rooms.Add(ApplyRoomReadiness(new RoomGuideItem
        {
            Kicker = "Big picture",
            Name = "Accounts",
            Body = "Net worth, account balances, cards, loans, holdings, equity, and source receipts for the totals.",
            Href = "/NetWorth",
            CtaLabel = "Open net worth",
            Tone = "neutral"
        }, roomReadiness, partnerScoped));

        rooms.Add(ApplyRoomReadiness(new RoomGuideItem
        {
            Kicker = "Future view",
            Name = "Plan",
            Body = "Retirement, goals, simulator, and the what-if work that belongs before a bigger decision.",
            Href = "/Retirement",
            CtaLabel = "Open retirement",
            Tone = "neutral"
        }, roomReadiness, partnerScoped));

        if (NavScoping.ShowNavGroup(partnerScoped, "/Calendar", "/Vault", "/Insurance", "/TaxDocuments", "/Partners"))
        {
            rooms.Add(ApplyRoomReadiness(new RoomGuideItem
            {
                Kicker = "Prepared life",
                Name = "Household",
                Body = partnerScoped
                    ? "Calendar and household context that are useful in the scoped view."
                    : "Financial calendar, household handoff, insurance, tax documents, and partner setup.",
                Href = "/Calendar",
                CtaLabel = "Open calendar",
                Tone = "quiet"
            }, roomReadiness, partnerScoped));
        }

        if (NavScoping.ShowNavGroup(partnerScoped, "/Business", "/Invoices"))
        {
            rooms.Add(ApplyRoomReadiness(new RoomGuideItem
            {
                Kicker = "Small business",
                Name = "Business",
                Body = "Invoices, Schedule C records, mileage, assets, quarterly reminders, and tax-time cleanup.",
                Href = "/Business",
                CtaLabel = "Open business",
                Tone = "quiet"
            }, roomReadiness, partnerScoped));
        }

        if (NavScoping.ShowNavGroup(partnerScoped,
                "/Setup", "/Settings", "/About", "/FinancialSites", "/Import", "/PayeeRenames",
                "/Backup", "/DataHealth", "/License", "/DataSecurity", "/TrustCenter",
                "/Help", "/Resources", "/FindAdvisor"))
        {
            // Whether the import link is shown decides if this room reads as data-keeping work or
            // as the trust-center view.
            var keepsData = NavScoping.ShowNavLink("/Import", partnerScoped);
            rooms.Add(ApplyRoomReadiness(new RoomGuideItem
            {
                Kicker = "Confidence",
                Name = "Trust & Data",
                Body = keepsData
                    ? "Import files, keep backups, check data health, review privacy, and tune app settings."
                    : "Trust Center, help, resources, and the plain-English map of what the app can see.",
                Href = keepsData ? "/Import" : "/TrustCenter",
                CtaLabel = keepsData ? "Open import" : "Open trust center",
                Tone = "quiet"
            }, roomReadiness, partnerScoped));
        }

        // Runs after readiness because quieting skips rooms whose readiness carries a signal.
        ApplyRoomQuieting(rooms, quietRoutes, partnerScoped);

        // Case-insensitive name match; a null suggestion leaves every room unmarked.
        foreach (var room in rooms)
            room.IsSuggested = string.Equals(room.Name, suggestedRoom, StringComparison.OrdinalIgnoreCase);

        return new RoomGuideModel
        {
            HeadingId = "overview-room-guide-title",
            Eyebrow = "Rooms",
            Title = "Pick the room that matches the work.",
            Lead = "BrimeMex has depth, but you do not have to hold the whole map in your head. Start with the room that fits the job, then go deeper only when it helps.",
            Rooms = rooms
        };
    }

    /// <summary>
    /// Chooses one recommendation in priority order. No data gives none; then the top digest item;
    /// then incomplete setup; then Household Basics suggestions; then a calm default. The setup and
    /// basics steps are skipped for scoped views.
    /// </summary>
    public static NextStepRecommendation BuildNextStepRecommendation(
        bool hasAnyData,
        SetupCompletionStatus setup,
        IEnumerable<AppSignal> signals,
        HouseholdBasicsSnapshot householdBasics,
        bool partnerScoped)
    {
        if (!hasAnyData)
            return NextStepRecommendation.None();

        // The digest is rebuilt from the signals given, and its first item is taken as the
        // highest-ranked visible signal.
        var headline = AppSignalService.BuildSignalDigest(signals).Items.FirstOrDefault();
        if (headline is not null)
        {
            // An "urgent" headline gets the "Needs attention" kicker. Both "urgent" and "warn" map
            // to the warn tone, and anything else maps to accent.
            return new NextStepRecommendation
            {
                HasRecommendation = true,
                Kicker = headline.Tone == "urgent" ? "Needs attention" : "Suggested next",
                Title = headline.Title,
                Body = NextStepBody(headline.Body, headline.AutoResolveRule),
                Href = string.IsNullOrWhiteSpace(headline.NextActionHref) ? "/" : headline.NextActionHref,
                CtaLabel = string.IsNullOrWhiteSpace(headline.NextActionLabel) ? "Open" : headline.NextActionLabel,
                Tone = headline.Tone is "urgent" or "warn" ? "warn" : "accent",
                Lead = "Chosen from the highest-ranked local signal that is still visible on Overview.",
                Room = headline.Room
            };
        }

        // With zero required steps the setup branch never fires, even when IsComplete is false.
        if (!partnerScoped && setup.RequiredTotal > 0 && !setup.IsComplete)
        {
            return new NextStepRecommendation
            {
                HasRecommendation = true,
                Kicker = "Still setting up",
                Title = "Finish the inputs the picture is missing",
                Body = $"{setup.RequiredDone:N0} of {setup.RequiredTotal:N0} required setup steps are done. Finish the next one before trusting the full read.",
                Href = string.IsNullOrWhiteSpace(setup.NextStepLink) ? "/Setup" : setup.NextStepLink!,
                CtaLabel = string.IsNullOrWhiteSpace(setup.NextStepLabel) ? "Finish setup" : setup.NextStepLabel!,
                Tone = "accent",
                Lead = "The app is most useful after the essentials are in place.",
                Room = "Trust & Data"
            };
        }

        // Pluralises on the count: 1 gives "fact", 3 gives "facts".
        if (!partnerScoped && householdBasics.HasSuggestions)
        {
            return new NextStepRecommendation
            {
                HasRecommendation = true,
                Kicker = "Make it smarter",
                Title = "Review what BrimeMex thinks it knows",
                Body = $"{householdBasics.SuggestedCount:N0} Household Basics fact{(householdBasics.SuggestedCount == 1 ? "" : "s")} can be confirmed, hidden, or filled in so signals and import reminders get sharper.",
                Href = "/TrustCenter#household-basics",
                CtaLabel = "Review basics",
                Tone = "accent",
                Lead = "These facts stay local and help the app choose better prompts.",
                Room = "Trust & Data"
            };
        }

        // The default still counts as a recommendation; scoped views are pointed to the weekly
        // digest instead of reports.
        return new NextStepRecommendation
        {
            HasRecommendation = true,
            Kicker = "Good next stop",
            Title = partnerScoped ? "Open the scoped weekly read" : "See what changed this month",
            Body = partnerScoped
                ? "No local signal is asking for attention, so the weekly digest is the cleanest scoped read."
                : "No local signal is asking for attention, so reports are the quietest way to see what moved.",
            Href = partnerScoped ? "/WeeklyDigest" : "/Reports",
            CtaLabel = partnerScoped ? "Open digest" : "Open reports",
            Tone = "neutral",
            Lead = "Nothing is lit up; this is a useful read, not a warning.",
            Room = "Today"
        };
    }

    /// <summary>
    /// Appends the clearing rule after the body with a space: "Balance looks off." plus "Clears
    /// after import." becomes "Balance looks off. Clears after import." A blank body yields just
    /// the rule.
    /// </summary>
    private static string NextStepBody(string body, string? clearsWhen)
    {
        if (string.IsNullOrWhiteSpace(clearsWhen))
            return body;
        return string.IsNullOrWhiteSpace(body) ? clearsWhen! : $"{body} {clearsWhen}";
    }

    /// <summary>
    /// With no readiness map the item is returned untouched. A room missing from the map gets
    /// Ready(). The link and label are replaced only when the readiness has a signal, a next-action
    /// link, and a route visible in this scope.
    /// </summary>
    private static RoomGuideItem ApplyRoomReadiness(
        RoomGuideItem item,
        IReadOnlyDictionary<string, RoomReadiness>? roomReadiness,
        bool partnerScoped)
    {
        if (roomReadiness is null)
            return item;

        item.Readiness = roomReadiness.TryGetValue(item.Name, out var readiness)
            ? readiness
            : RoomReadiness.Ready();

        if (!item.Readiness.HasSignal || string.IsNullOrWhiteSpace(item.Readiness.NextActionHref))
            return item;

        // Strips the query and fragment so the visibility check sees only the page route.
        var signalRoute = BaseRoute(item.Readiness.NextActionHref!);
        if (!NavScoping.ShowNavLink(signalRoute, partnerScoped))
            return item;

        item.Href = item.Readiness.NextActionHref!;
        if (!string.IsNullOrWhiteSpace(item.Readiness.NextActionLabel))
            item.CtaLabel = item.Readiness.NextActionLabel!;
        return item;
    }

    /// <summary>
    /// Attach a read-only, per-room explanation and Trust Center path to
    /// rooms that lost prompt-level guidance because a captured fact retires
    /// that prompt. Rooms with active prompts keep their compact cue.
    /// </summary>
    private static void ApplyRoomQuieting(
        IReadOnlyList<RoomGuideItem> rooms,
        IReadOnlyList<HouseholdBasicsQuietRoute>? quietRoutes,
        bool partnerScoped)
    {
        // Scoped views and an empty or missing route list leave every room unchanged.
        if (partnerScoped || quietRoutes is null || quietRoutes.Count == 0)
            return;

        // Routes with a blank room are dropped; the rest are grouped by room name
        // case-insensitively, matching room names regardless of case.
        var routesByRoom = quietRoutes
            .Where(route => !string.IsNullOrWhiteSpace(route.Room))
            .GroupBy(
                route => route.Room,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.ToList(),
                StringComparer.OrdinalIgnoreCase);

        foreach (var room in rooms)
        {
            // A room already showing a signal cue keeps it and gets no quiet label.
            if (room.Readiness.HasSignal
                || !routesByRoom.TryGetValue(room.Name, out var roomRoutes)
                || roomRoutes.Count == 0)
            {
                continue;
            }

            var first = roomRoutes[0];
            // One route gives "Quiet by fact"; three give "3 quiet facts".
            room.QuietStatusLabel = roomRoutes.Count == 1
                ? "Quiet by fact"
                : $"{roomRoutes.Count:N0} quiet facts";
            // The reason quotes only the first route's evidence and counts the rest.
            room.QuietReason = BuildQuietReason(first, roomRoutes.Count);
            room.QuietInspectHref = "/TrustCenter#household-basics";
            room.QuietInspectLabel = "Inspect or undo";
        }
    }

    /// <summary>
    /// Uses the route's trimmed evidence or a generic sentence. With 3 routes it adds "2 more facts
    /// also keeps prompts quiet"; with 2 routes, "1 more fact".
    /// </summary>
    private static string BuildQuietReason(HouseholdBasicsQuietRoute route, int roomRouteCount)
    {
        var evidence = string.IsNullOrWhiteSpace(route.Evidence)
            ? "Household Basics has an active local fact for this room"
            : route.Evidence!.Trim();
        if (roomRouteCount <= 1)
            return evidence + ". Active prompts stay quiet; inspect or undo this in Trust Center.";

        var moreFacts = roomRouteCount - 1;
        return $"{evidence}. {moreFacts:N0} more fact{(moreFacts == 1 ? "" : "s")} also keeps prompts quiet; inspect or undo this in Trust Center.";
    }

    /// <summary>
    /// "/Cards?view=x#top" becomes "/Cards"; "#sanity" leaves nothing before the '#', so it becomes
    /// "/".
    /// </summary>
    private static string BaseRoute(string href)
    {
        var route = href.Split('#', StringSplitOptions.None)[0].Split('?', StringSplitOptions.None)[0];
        return string.IsNullOrWhiteSpace(route) ? "/" : route;
    }

    /// <summary>
    /// Picks one card in priority order. The order is captured data waiting for review, urgent
    /// items, a finished trust brief when the queue is used, any open items, sanity warnings, then
    /// a ready card.
    /// </summary>
    private static MoneyStoryCard BuildTodayStory(
        bool usesActionQueue,
        DailyTrustBrief trustBrief,
        CaptureSummary capture,
        DataSanityReport sanity,
        ActionQueueSlice queue,
        IReadOnlyList<ActionItem> actionItems)
    {
        if (capture.NeedsReview)
        {
            return new MoneyStoryCard
            {
                Label = "Freshness",
                Title = "Captured data is waiting",
                Metric = capture.ReviewItemCount.ToString("N0"),
                Body = "Review the captured transactions and statements before they become part of the picture.",
                Href = "/Captured",
                ActionLabel = "Review captured",
                Tone = "attention"
            };
        }

        // Counts combine the persisted queue slice with the page's transient items. In queue mode
        // the transient list excludes what the queue covers.
        var urgentCount = queue.Urgent.Count + actionItems.Count(a => a.Urgency == "urgent");
        var openCount = queue.OpenCount + actionItems.Count;
        // The urgent case is checked before the done-for-today brief, so an urgent item always
        // outranks a clear brief.
        if (urgentCount > 0)
        {
            return new MoneyStoryCard
            {
                Label = "Attention",
                Title = "Something time-sensitive is waiting",
                Metric = urgentCount.ToString("N0"),
                Body = "The queue has an urgent item with a close deadline or interest already accruing.",
                Href = usesActionQueue ? "/Actions" : "/WeeklyDigest",
                ActionLabel = usesActionQueue ? "Open queue" : "Open digest",
                Tone = "danger"
            };
        }

        // Scoped views have an empty brief, so this case is only reachable with the queue.
        if (usesActionQueue && trustBrief.IsDoneForToday)
        {
            return new MoneyStoryCard
            {
                Label = trustBrief.Kicker,
                Title = trustBrief.Title,
                Metric = "Clear",
                Body = "No data warning or time-sensitive task is asking for attention in today's read.",
                Href = string.IsNullOrWhiteSpace(trustBrief.PrimaryActionHref) ? "/Reports" : trustBrief.PrimaryActionHref,
                ActionLabel = string.IsNullOrWhiteSpace(trustBrief.PrimaryActionLabel) ? "See what changed" : trustBrief.PrimaryActionLabel,
                Tone = "good"
            };
        }

        if (openCount > 0)
        {
            return new MoneyStoryCard
            {
                Label = "Watch list",
                Title = "A few items are worth a glance",
                Metric = openCount.ToString("N0"),
                Body = "Nothing here changes your numbers by itself; it is a short list of items worth checking.",
                Href = usesActionQueue ? "/Actions" : "/WeeklyDigest",
                ActionLabel = usesActionQueue ? "Open queue" : "Open digest",
                Tone = "watch"
            };
        }

        // Requires both a report with content and at least one warning.
        if (sanity.HasAnything && sanity.WarningCount > 0)
        {
            return new MoneyStoryCard
            {
                Label = "Data check",
                Title = "A data sanity flag needs review",
                Metric = sanity.WarningCount.ToString("N0"),
                Body = "Fixing odd-looking data keeps the charts and summaries from building on a bad row.",
                Href = "#sanity",
                ActionLabel = "Review flag",
                Tone = "attention"
            };
        }

        return new MoneyStoryCard
        {
            Label = "Freshness",
            Title = "Ready for a quick read",
            Metric = "OK",
            Body = "No captured-file review, urgent queue item, or data warning is standing in the way.",
            Href = "/Reports",
            ActionLabel = "See reports",
            Tone = "good"
        };
    }

    /// <summary>
    /// Picks one card in priority order: underbudgeted debt minimums, the first over-budget
    /// category, the first on-pace-to-overspend category, month-to-date spending, then an import
    /// prompt.
    /// </summary>
    private static MoneyStoryCard BuildMonthStory(
        TransactionPulse pulse,
        CashAfterExpensesPlan cashAfterExpenses,
        IReadOnlyList<BudgetStatus> budgetAlerts)
    {
        if (cashAfterExpenses.PlanUnderbudgetsDebt)
        {
            return new MoneyStoryCard
            {
                Label = "This month",
                Title = "Debt minimums need a budget check",
                Metric = cashAfterExpenses.DebtMinimumShortfall.ToString("C0"),
                Body = "Tracked debt minimums exceed the payments BrimeMex recognizes in the recurring plan. Room to direct already includes that difference; review the debt-payment names and amounts before adding another payment.",
                Href = "/CashFlow?view=plan#cash-after-expenses",
                ActionLabel = "Check cash plan",
                Tone = "attention"
            };
        }

        // The metric is spend minus target; for example 650 spent against a 500 target shows $150.
        var urgentBudget = budgetAlerts.FirstOrDefault(b => b.IsOverBudget);
        if (urgentBudget is not null)
        {
            return new MoneyStoryCard
            {
                Label = "This month",
                Title = $"{urgentBudget.Category} is over budget",
                Metric = (urgentBudget.MtdSpend - urgentBudget.MonthlyTarget).ToString("C0"),
                Body = $"{urgentBudget.MtdSpend:C0} spent against a {urgentBudget.MonthlyTarget:C0} target. The budget page shows the rest of the drift.",
                Href = "/Budgets",
                ActionLabel = "Open budgets",
                Tone = "attention"
            };
        }

        var watchBudget = budgetAlerts.FirstOrDefault(b => b.IsOnPaceToOverspend);
        if (watchBudget is not null)
        {
            return new MoneyStoryCard
            {
                Label = "This month",
                Title = $"{watchBudget.Category} is trending high",
                Metric = watchBudget.MtdPace.ToString("C0"),
                Body = $"Current pace projects {watchBudget.MtdPace:C0} by month-end against a {watchBudget.MonthlyTarget:C0} target.",
                Href = "/Budgets",
                ActionLabel = "Open budgets",
                Tone = "watch"
            };
        }

        // With no money out this month the card falls through to the import prompt.
        if (pulse.MtdSpending > 0m)
        {
            var title = "Month-to-date spending is in view";
            var body = $"{pulse.MtdSpending:C0} spent so far this month, before refunds.";
            // Before a month-end pace can be projected, the card shows spending so far and, when
            // known, the typical month.
            if (!pulse.CanProjectMonthEnd)
            {
                if (pulse.AvgMonthlySpending > 0m)
                {
                    body += $" A typical month's money out is {pulse.AvgMonthlySpending:C0} ({pulse.TypicalBasis}); the month-end pace appears from day 4.";
                }

                return new MoneyStoryCard
                {
                    Label = "This month",
                    Title = title,
                    Metric = pulse.MtdSpending.ToString("C0"),
                    Body = body,
                    Href = "/CashFlow",
                    ActionLabel = "Open cash flow",
                    Tone = "neutral"
                };
            }

            if (pulse.AvgMonthlySpending > 0m)
            {
                // Guarded by the positive average above. A pace of 2,100 against a typical 2,000
                // is 1.05, not above 1.05, so it reads "near"; 1,850 gives 0.925, "lighter than".
                var ratio = pulse.MtdPace / pulse.AvgMonthlySpending;
                var comparison = ratio < 0.95m ? "lighter than" : ratio > 1.05m ? "heavier than" : "near";
                title = $"This month is tracking {comparison} normal";
                body = $"{pulse.MtdPace:C0} projected by month-end against a typical {pulse.AvgMonthlySpending:C0}.";
            }

            return new MoneyStoryCard
            {
                Label = "This month",
                Title = title,
                Metric = pulse.MtdPace.ToString("C0"),
                Body = body,
                Href = "/CashFlow",
                ActionLabel = "Open cash flow",
                Tone = "neutral"
            };
        }

        return new MoneyStoryCard
        {
            Label = "This month",
            Title = "This month needs an import",
            Metric = "No data",
            Body = "Import a bank file or review captured data to turn the month into a real read.",
            Href = "/Import",
            ActionLabel = "Open import",
            Tone = "watch"
        };
    }

    /// <summary>
    /// Picks one card in priority order: an unavailable reason, a configured projection, a saved
    /// target without savings, tracked retirement assets, then a setup prompt.
    /// </summary>
    private static MoneyStoryCard BuildLongTermStory(RetirementSnapshot retirement, decimal retirementAssets)
    {
        if (retirement.UnavailableReason is { } unavailableReason)
        {
            return new MoneyStoryCard
            {
                Label = "Long term",
                Title = "Retirement estimates are unavailable",
                Metric = "Review inputs",
                Body = unavailableReason,
                Href = "/Retirement#inputs",
                ActionLabel = "Review retirement inputs",
                Tone = "watch"
            };
        }

        if (retirement.IsConfigured)
        {
            // A missing median counts as 0, which switches the text to the
            // configured-but-no-figure sentence.
            var nestEgg = retirement.MedianNestEggAtRetirement ?? 0m;
            var nestEggText = nestEgg > 0m
                ? $"Median nest egg at retirement is {nestEgg:C0} in the current projection."
                : "The projection is configured and ready for what-if changes.";
            // The tax-valley sentence appears only for windows of three years or more.
            var valleyText = retirement.TaxValleyYears >= 3
                ? $" It also shows a {retirement.TaxValleyYears:N0}-year tax-valley window worth planning around."
                : "";
            // P0 shows the probability as a whole percent, e.g. 0.82 as "82%" under en-US. Tone is
            // good from 0.75 up, watch below.
            return new MoneyStoryCard
            {
                Label = "Long term",
                Title = "Retirement has a live read",
                Metric = retirement.SuccessProbability.ToString("P0"),
                Body = nestEggText + valleyText + " The probability is before the income tax on traditional 401(k)/IRA withdrawals.",
                Href = "/Retirement#summary",
                ActionLabel = "Open retirement",
                Tone = retirement.SuccessProbability >= 0.75m ? "good" : "watch"
            };
        }

        if (retirement.NeedsRetirementData)
        {
            return new MoneyStoryCard
            {
                Label = "Long term",
                Title = "Retirement plan needs savings to project",
                Metric = "Setup",
                Body = "Your spending target is saved. Add retirement savings or an annual contribution on the retirement inputs and the projection runs.",
                Href = "/Retirement#inputs",
                ActionLabel = "Open retirement inputs",
                Tone = "neutral"
            };
        }

        if (retirementAssets > 0m)
        {
            return new MoneyStoryCard
            {
                Label = "Long term",
                Title = "Retirement assets are tracked",
                Metric = retirementAssets.ToString("C0"),
                Body = "Add spending and age assumptions to turn those balances into a retirement projection.",
                Href = "/Retirement",
                ActionLabel = "Set up projection",
                Tone = "watch"
            };
        }

        return new MoneyStoryCard
        {
            Label = "Long term",
            Title = "Long-term planning needs inputs",
            Metric = "Setup",
            Body = "Add retirement accounts or planning assumptions when you are ready to answer the live-off-this question.",
            Href = "/Retirement",
            ActionLabel = "Open retirement",
            Tone = "neutral"
        };
    }

    // One composed narrative for the home view, with a single suggested next move.
    private NarrativeSnapshot ComposeNarrative(string? shortName)
    {
        // Always sets a greeting. The month summary and suggested move are filled only when
        // HasAnyData is true.
        var snap = new NarrativeSnapshot();
        var now = DateTime.Now; // local wall-clock for the time-of-day greeting (render-time, intentional)
        // Hours 22–23 and 0–4 read "Working late", 5–11 morning, 12–16 afternoon, 17–21 evening.
        var greetingPart = now.Hour switch
        {
            >= 22 or < 5 => "Working late",
            < 12 => "Good morning",
            < 17 => "Good afternoon",
            _ => "Good evening"
        };
        snap.Greeting = string.IsNullOrWhiteSpace(shortName)
            ? $"{greetingPart}."
            : $"{greetingPart}, {shortName}.";
        // Without data, only the greeting is shown and HasBody stays false.
        if (!HasAnyData)
        {
            snap.HasBody = false;
            return snap;
        }
        snap.HasBody = true;

        var monthName = Today.ToString("MMMM");
        var dayNum = Today.Day;
        // Three month summaries: spending too early to project, spending with a pace, or no
        // spending yet. Day counts are pluralised, e.g. "1 day" and "12 days".
        if (Pulse.MtdSpending > 0m && !Pulse.CanProjectMonthEnd)
        {
            snap.MonthSummary =
                $"You're {dayNum} day{(dayNum == 1 ? "" : "s")} into {monthName}. " +
                $"You've spent {Pulse.MtdSpending.ToString("C0")} so far, before refunds — too early in the month to project a month-end pace.";
        }
        else if (Pulse.MtdSpending > 0m)
        {
            var pace = Pulse.MtdPace;
            var comparison = "on pace for";
            if (Pulse.AvgMonthlySpending > 0m)
            {
                var ratio = pace / Pulse.AvgMonthlySpending;
                // Bands are half-open: 0.97 reads "a little lighter than", 1.00 "right in line
                // with", 1.05 "a little heavier than", 1.10 "noticeably heavier than".
                var relation = ratio < 0.9m ? "noticeably lighter than"
                    : ratio < 0.98m ? "a little lighter than"
                    : ratio < 1.02m ? "right in line with"
                    : ratio < 1.10m ? "a little heavier than"
                    : "noticeably heavier than";
                snap.MonthSummary =
                    $"You're {dayNum} day{(dayNum == 1 ? "" : "s")} into {monthName}. " +
                    $"You've spent {Pulse.MtdSpending.ToString("C0")} so far, before refunds — {comparison} {pace.ToString("C0")} by month-end, which is {relation} your typical {Pulse.AvgMonthlySpending.ToString("C0")}.";
            }
            else
            {
                snap.MonthSummary =
                    $"You're {dayNum} day{(dayNum == 1 ? "" : "s")} into {monthName}. " +
                    $"You've spent {Pulse.MtdSpending.ToString("C0")} so far, before refunds — {comparison} {pace.ToString("C0")} by month-end. " +
                    $"We'll show how that compares to your normal once a few more months are categorized.";
            }
        }
        else
        {
            snap.MonthSummary =
                $"You're {dayNum} day{(dayNum == 1 ? "" : "s")} into {monthName}. No transactions imported yet this month — drop a CSV in your DataFolder or use the browser extension to start populating Pulse.";
        }

        // One suggested next move.
        if (Queue.Urgent.Count + ActionItems.Count(a => a.Urgency == "urgent") > 0)
        {
            // Suggestions are tried in order: urgent item, sanity flag, active goals, budget
            // targets, then a first-budget prompt. The urgent count uses the same
            // queue-plus-transient sum as the money story.
            snap.Suggested = ("Tackle the urgent item", "#action-queue");
            snap.SuggestedWhy = "It's flagged urgent because a hard deadline is close or interest is already accruing — the queue shows the exact dates and amounts.";
        }
        else if (Sanity.HasAnything && Sanity.WarningCount > 0)
        {
            snap.Suggested = ("Resolve a data sanity flag", "#sanity");
            snap.SuggestedWhy = "Something in your data looks off. Catching it now keeps every chart accurate.";
        }
        else if (HasActiveGoals())
        {
            snap.Suggested = ("Check your goals", "/Goals");
            snap.SuggestedWhy = "Quick way to see if you're on pace for what you're saving toward.";
        }
        else if (HasAnyBudgetTargets())
        {
            snap.Suggested = ("Look at your budgets", "/Budgets");
            snap.SuggestedWhy = "Spot any category drifting toward overspend before month-end.";
        }
        else
        {
            snap.Suggested = ("Set up your first budget", "/Budgets");
            snap.SuggestedWhy = "Pick 3 spending areas you actually care about — we'll show how the rest of the month is tracking.";
        }

        return snap;
    }

    /// <summary>
    /// True when any loaded goal is not archived.
    /// </summary>
    private bool HasActiveGoals()
    {
        var goals = _data.LoadGoals();
        return goals.Any(g => !g.Archived);
    }

    /// <summary>
    /// Any exception counts as no targets, so the narrative falls through to the first-budget
    /// suggestion.
    /// </summary>
    private bool HasAnyBudgetTargets()
    {
        try
        {
            return _data.HasAnyBudgetTargets(null);
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds transient attention items from cards, balance transfers and loan maturities. In queue
    /// mode it skips open-transfer destination cards and omits the transfer and loan sections.
    /// Results are ordered urgent first, then by deadline.
    /// </summary>
    private List<ActionItem> ComputeActionItems(List<Loan> loans, bool skipQueueCovered = false)
    {
        var items = new List<ActionItem>();
        var today = Today;

        // When the queue already covers balance transfers, cards that are the
        // destination of a transfer with an open balance are left to it.
        var paidOffDestinations = skipQueueCovered ? new HashSet<string>(
            _data.LoadBalanceTransfers()
                .Where(b => b.CurrentBalance > 0 && b.Status != "paid-off" && !string.IsNullOrWhiteSpace(b.ToCardLast4))
                .Select(b => b.ToCardLast4.Trim()),
            StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Cards with a weak/expired BT promo but real money still on it.
        foreach (var c in Cards.Cards)
        {
            // Cards whose priority has no urgency produce no item.
            var pri = _data.GetCardPriority(c, today);
            if (pri.Urgency == CardUrgency.None) continue;
            var name = pri.Label;
            var urgency = pri.IsUrgent ? "urgent" : "warn";
            var label = c.GetValueOrDefault("Card Name", "");
            var last4 = c.GetValueOrDefault("Last 4", "");
            var balance = _data.ParseMoney(c.GetValueOrDefault("Current Balance"));
            var btEnds = c.GetValueOrDefault("BT Promo Ends", "");
            var btApr = c.GetValueOrDefault("BT APR Current", "");
            // The skip set holds the last four digits of transfer destinations that still have a
            // balance and are not marked paid-off.
            if (skipQueueCovered && paidOffDestinations.Contains(last4.Trim()))
            {
                continue;
            }

            // The detail picks an accruing message for urgent "accruing" labels, else a promo-end
            // message when an end date is present and not "N/A", else balance and APR.
            var ask = urgency == "urgent" && name.Contains("accruing", StringComparison.OrdinalIgnoreCase)
                ? $"{balance:C0} accruing at {btApr}"
                : !string.IsNullOrWhiteSpace(btEnds) && btEnds != "N/A"
                ? $"{balance:C0} · promo ends {btEnds}"
                : $"{balance:C0} balance · {btApr}";
            // The deadline is set only when the promo-end text parses as a date; otherwise it is
            // null and sorts last.
            items.Add(new ActionItem
            {
                Source = "card",
                Title = $"{label} ··{last4}",
                Detail = ask,
                Urgency = urgency,
                Href = "/Cards",
                Deadline = DateTime.TryParse(btEnds, out var bt) ? bt : null
            });
        }

        // Balance-transfer promos flagged by their urgency level.
        if (!skipQueueCovered) foreach (var b in _data.LoadBalanceTransfers())
        {
            // Expired and danger levels are urgent, warn stays warn; any other level yields no
            // item.
            var urgency = b.UrgencyLevel switch
            {
                "expired" => "urgent",
                "danger" => "urgent",
                "warn" => "warn",
                _ => ""
            };
            if (string.IsNullOrWhiteSpace(urgency)) continue;
            // An expired promo has negative days remaining, so −12 reads "expired 12d ago".
            var ask = b.UrgencyLevel == "expired"
                ? $"{b.CurrentBalance:C0} · promo expired {-b.DaysRemaining}d ago · accruing at {b.PostPromoAPR:0.##}%"
                : $"{b.CurrentBalance:C0} · promo ends {b.PromoEndDate:MMM d, yyyy} ({b.DaysRemaining}d) · {b.MonthlyPaymentNeeded:C0}/mo to clear";
            items.Add(new ActionItem
            {
                Source = "bt",
                Title = $"BT on {b.ToCardName} ··{b.ToCardLast4}",
                Detail = ask,
                Urgency = urgency,
                Href = "/BalanceTransfers",
                Deadline = b.PromoEndDate
            });
        }

        // Loans approaching maturity.
        if (!skipQueueCovered) foreach (var l in loans)
        {
            // Only loans with a maturity within 36 calendar months appear; 18 months or fewer is
            // urgent. A maturity 20 months out gives a warn item.
            if (l.MaturityDate is not { } m) continue;
            var monthsToMaturity = Math.Max(0, (m.Year - today.Year) * 12 + (m.Month - today.Month));
            if (monthsToMaturity > 36) continue;
            var urgency = monthsToMaturity <= 18 ? "urgent" : "warn";
            // Without a matching account, the title uses "Loan <id>".
            var accountName = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == l.AccountId)?.AccountName ?? $"Loan {l.AccountId}";
            items.Add(new ActionItem
            {
                Source = "loan",
                Title = $"{accountName} maturity in {monthsToMaturity} mo",
                Detail = $"{m:MMM yyyy} · loan matures then; {l.MonthlyPayment:C0}/mo P&I",
                Urgency = urgency,
                Href = "/Loans",
                Deadline = m
            });
        }

        // OrderBy is stable, so items with the same urgency and deadline keep their section order:
        // cards, transfers, loans.
        return items.OrderBy(i => i.Urgency == "urgent" ? 0 : 1)
                    .ThenBy(i => i.Deadline ?? DateTime.MaxValue)
                    .ToList();
    }

    /// <summary>
    /// Last-write date of the oldest existing file among <paramref name="fileNames"/>
    /// in the data folder; null when none of them exist.
    /// </summary>
    private DateTime? OldestSourceWriteDate(params string[] fileNames)
    {
        // Per-file errors are swallowed and that file is skipped. GetLastWriteTime returns local
        // time, and only its date part is compared.
        DateTime? oldest = null;
        foreach (var name in fileNames)
        {
            try
            {
                var path = Path.Combine(_data.DataFolder, name);
                if (!System.IO.File.Exists(path)) continue;
                var modified = System.IO.File.GetLastWriteTime(path).Date;
                if (oldest is null || modified < oldest.Value) oldest = modified;
            }
            catch { }
        }

        return oldest;
    }

    /// <summary>Compact list of things worth surfacing soon &mdash; card payment dues, the quarterly tax deadline, and the monthly close.</summary>
    private List<UpcomingItem> ComputeUpcoming()
    {
        // Gathers card payments due within 14 days, the quarterly tax deadline within 30 days, and
        // a month-end close reminder from the 25th. Returns the four soonest.
        var items = new List<UpcomingItem>();
        var today = Today;
        foreach (var c in Cards.Cards)
        {
            if (!DateTime.TryParse(c.GetValueOrDefault("Payment Due Date", ""), out var due)) continue;
            // The parsed due date is moved to its next occurrence relative to today before
            // measuring the gap.
            due = DataService.NextDueOccurrence(due, today);
            // The cast truncates toward zero, so 14.9 days counts as 14. Due dates already past
            // stay negative and are still kept.
            var daysUntil = (int)(due - today).TotalDays;
            if (daysUntil > 14) continue;
            var balance = _data.ParseMoney(c.GetValueOrDefault("Current Balance"));
            // Cards with no positive balance produce no payment reminder.
            if (balance <= 0) continue;
            var minPay = _data.ParseMoney(c.GetValueOrDefault("Min Payment"));
            var autopay = c.GetValueOrDefault("Autopay", "");
            var label = c.GetValueOrDefault("Card Name", "");
            var last4 = c.GetValueOrDefault("Last 4", "");
            // With autopay on, the detail says so instead of naming the minimum payment.
            var detail = $"{balance:C0} balance · {(DataService.ParseAutopay(autopay) is AutopayState.On ? "autopay on file" : $"min {minPay:C0} due")}";
            items.Add(new UpcomingItem
            {
                Title = $"{label} ··{last4} payment due",
                Detail = detail,
                When = due,
                DaysUntil = daysUntil,
                Href = "/Cards",
                Icon = "credit-card"
            });
        }
        // The next deadline is computed every time but used only when the household pays quarterly
        // estimated taxes.
        var quarterly = DataService.ComputeNextQuarterlyDeadline(today).Date;
        if (_data.PaysQuarterlyEstimatedTaxes())
        {
            var daysUntilQ = (int)(quarterly - today).TotalDays;
            if (daysUntilQ <= 30)
            {
                items.Add(new UpcomingItem { Title = "Quarterly estimated tax", Detail = "Federal Q-payment deadline (1040-ES) — also confirm state Q-payment if your state requires it", When = quarterly, DaysUntil = daysUntilQ, Href = "/Business", Icon = "receipt" });
            }
        }
        // Monthly Close reminder — only if the user hasn't snapshotted the current month yet and it is the 25th or later.
        if (today.Day >= 25)
        {
            var snaps = _data.LoadAccountBalances();
            var thisMonth = new DateTime(today.Year, today.Month, 1);
            var alreadySnap = snaps.Any(s => s.AsOfDate >= thisMonth && s.AsOfDate < thisMonth.AddMonths(1));
            if (!alreadySnap)
            {
                // On the 27th of a 30-day month the last day is the 30th, so DaysUntil is 3.
                var lastDayOfMonth = thisMonth.AddMonths(1).AddDays(-1);
                items.Add(new UpcomingItem
                {
                    Title = "Run Monthly Close",
                    Detail = $"You haven't snapshotted {today:MMMM} yet — locks balances into history for trend charts",
                    When = lastDayOfMonth,
                    DaysUntil = Math.Max(0, (int)(lastDayOfMonth - today).TotalDays),
                    Href = "/MonthlyClose",
                    Icon = "calendar"
                });
            }
        }
        // Sorted by date and cut to four, so later card payments can push out the close reminder.
        return items.OrderBy(i => i.When).Take(4).ToList();
    }

    /// <summary>
    /// The Rhythm line: the few things worth doing once this month's rows are
    /// in, each a real link to where the work happens, ranked highest first
    /// and capped at three.
    /// </summary>
    private List<RhythmItem> ComputeRhythm()
    {
        // Builds at most three rhythm items, highest priority first. Any failure while loading
        // transactions leaves the list empty.
        var items = new List<RhythmItem>();

        // Categorize what came in: the bank export brings dates and
        // amounts, not what anything was. Every uncategorized row is kept from
        // budgets, spending shares, the auto-categorize learning loop, and the
        // recurring detector — so the fix is a queue, filed once and learned
        // for next month.
        try
        {
            // Counts every loaded transaction that DataService.IsUncategorized flags, not just
            // this month's.
            int uncategorized = _data.LoadTransactions().Count(DataService.IsUncategorized);
            // Sums uncategorized inflows over the widest date range with the "All" filter.
            decimal uncategorizedIn = _data.SumUncategorizedInflows(
                DateTime.MinValue, DateTime.MaxValue, "All");
            // Shown at ten or more uncategorized rows, or whenever any uncategorized money came
            // in. More than 50 rows raises the priority from 50 to 100.
            if (uncategorized >= 10 || uncategorizedIn > 0)
            {
                items.Add(new RhythmItem
                {
                    Icon = "tag",
                    Title = $"Categorize {uncategorized} waiting transaction{(uncategorized == 1 ? "" : "s")}",
                    Detail = (uncategorizedIn > 0
                        ? $"{uncategorizedIn:C0} came in uncategorized and is not counted as income until it has a category. "
                        : "")
                        + "Categorized transactions feed Spending, Budgets, and the recurring detector. "
                        + "Categorize once and the auto-categorizer learns from it for next month.",
                    Href = "/Uncategorized",
                    CtaLabel = "Open the queue →",
                    Priority = uncategorized > 50 ? 100 : 50
                });
            }
        }
        catch { }

        // Only the queue item exists today, but ordering and the cap of three apply to whatever is
        // added.
        return items.OrderByDescending(i => i.Priority).Take(3).ToList();
    }
}
