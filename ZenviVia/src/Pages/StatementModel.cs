using ZenviVia.Core;
using ZenviVia.Services;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Statement — the household's balance sheet and long-haul outlook, assembled on page load from the
/// current snapshots: liquid balances, retirement accounts and real estate against loans and credit
/// cards, the plan's read, the Opening Path masthead, and the tracked signals that need attention.
///
/// <para><b>Partner viewing:</b> a partner standing on <c>/Statement</c> is redirected back to
/// <c>/Index</c> by <see cref="OnPageHandlerExecuting"/>, the same mechanism
/// <see cref="TakeYourDataModel.OnPageHandlerExecuting"/> uses. Setting <c>Result</c> there
/// short-circuits before the <c>OnGet</c> handler runs, so the data-gathering below is skipped for
/// that request.</para>
/// </summary>
public class StatementModel : PageModel
{
    private readonly DataService _data;
    private readonly HouseholdBasicsService? _basics;

    public StatementModel(DataService data, HouseholdBasicsService? basics = null)
    {
        _data = data;
        _basics = basics;
    }

    public string HouseholdLabel { get; private set; } = "Your Household";
    public OpeningPathViewModel PathMasthead { get; private set; } = OpeningPathViewModel.Empty;
    public OpeningSheetViewModel OpeningSheet { get; private set; } = OpeningSheetViewModel.Empty;
    public bool HasAnyData { get; private set; }
    /// <summary>See <see cref="RetirementSnapshot.UnavailableReason"/> — reused here so the read-
    /// more line points at the right reason when the plan isn't set up yet.</summary>
    public string? RetirementUnavailableReason { get; private set; }

    /// <summary>See <see cref="RetirementSnapshot.PastClaimCaptions"/>.</summary>
    public IReadOnlyList<string> PastClaimCaptions { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// A partner-scoped request is sent back to <c>/Index</c> before any of this class's data work
    /// runs — no guard clause inside <see cref="OnGet"/> itself, because by then the work has
    /// already happened.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
        {
            context.Result = RedirectToPage("/Index");
        }
        base.OnPageHandlerExecuting(context);
    }

    public void OnGet()
    {
        var today = DateTime.Today;

        var cards = _data.GetCreditCardSummary();
        var plan = _data.GetCashAfterExpensesPlan();
        var accounts = _data.GetAccountsSummary();
        // Net worth is liquid, retirement and real estate totals less loans and card balances; for
        // example 20,000 + 150,000 + 300,000 − 200,000 − 5,000 gives 265,000. It can go negative,
        // and nothing here clamps it.
        var netWorth = accounts.LiquidTotal + accounts.RetirementTotal + accounts.RealEstateTotal -
                       accounts.LoanTotal -
                       cards.TotalBalance;
        var capture = _data.GetCaptureSummary();

        var sanity = _data.GetDataSanityCheck();
        var tx = _data.GetTransactionReviewReport(asOf: today);
        // The queue is synced first and then sliced to today, so the signals below read the same
        // queue state the page shows.
        var queue = DataService.SliceActionQueue(_data.SyncActionQueue(), today);
        // Only over-budget or on-pace-to-overspend budgets count as alerts, capped at the first
        // five in the order the service returns them.
        var budgets = _data.ComputeBudgetStatuses().Where(b => b.IsOverBudget || b.IsOnPaceToOverspend).Take(5).ToList();

        // Plan read — projected retirement age and the market-scenario success rate, reused from
        // the shared snapshot.
        var retirement = RetirementSnapshot.Build(_data, out var monteCarlo);
        RetirementUnavailableReason = retirement.UnavailableReason;
        PastClaimCaptions = retirement.PastClaimCaptions;

        // Without the basics service, an empty snapshot stands in so the signal context still gets
        // a non-null value.
        var basics = _basics?.GetSnapshot(today) ?? new HouseholdBasicsSnapshot();

        // The Opening Path's masthead, placed above the balance-sheet columns.
        PathMasthead = OpeningPath.Build(
            _data.LoadNetWorthTrend(),
            monteCarlo,
            netWorth,
            today,
            planningAge: retirement.PlanningAge > 0 ? retirement.PlanningAge : null);

        // Household identity first, so the page names the household instead of a blank hero.
        HouseholdLabel = BuildHouseholdLabel();

        // Active tracked signals: AppSignalService over the already-gathered queue/review/plan/
        // basics data, then dismissals.
        var signals = AppSignalService.BuildSignals(new AppSignalContext
        {
            AsOf = today,
            PartnerScoped = false,
            UsesActionQueue = true,
            Queue = queue,
            Capture = capture,
            Sanity = sanity,
            TransactionReview = tx,
            BudgetAlerts = budgets,
            RetirementConfigured = retirement.IsConfigured,
            RetirementUnavailableReason = retirement.UnavailableReason,
            RetirementAssets = accounts.RetirementTotal,
            HouseholdBasics = basics
        });
        // Dismissed signals are left out of the digest, as on the Overview.
        var signalDigest = AppSignalService.BuildNarratedSignalDigest(_data.ApplySignalDismissals(signals, today));

        // Next tool: newest ledger facts and net-worth movement.
        var latestTransactions = _data.GetLatestLedgerRows(6);
        var accountMoves = _data.GetAccountBalanceDeltas(7);

        // Spending pulse for the steady line of the overview read.
        var pulse = _data.GetTransactionPulse();

        // A household counts as having data when accounts or cards hold anything, or when at least
        // one transaction has been reviewed.
        HasAnyData = HouseholdDataPresence.HasAnyData(accounts, cards, tx.TotalTransactions > 0);
        var trendRead = BadDayPresentation.BuildTrendBeforeRed(
            netWorth,
            accountMoves,
            _data.GetRecentTransactions(7, 12));
        var overviewRead = BadDayPresentation.BuildOverviewRead(
            today,
            null,
            BadDayPresentation.BuildSteadyLine(accountMoves, plan, pulse),
            trendRead,
            NextStepRecommendation.None());
        // The opening sheet is shared with the Index page builder, so both pages present the same
        // layout from the same inputs.
        OpeningSheet = IndexModel.BuildOpeningSheet(overviewRead, signalDigest, latestTransactions, capture, _data.DataFolder, today, HasAnyData);
    }

    /// <summary>
    /// Primary's short name, or "Your Household" when there's no partners.csv row to read, so a
    /// solo household still gets a label.
    /// </summary>
    private string BuildHouseholdLabel()
    {
        var partners = _data.LoadPartners();
        // The first row whose role is "primary", compared case-insensitively, wins; failing that,
        // any first row is used, so a file without a primary still yields a name.
        var primary = partners.FirstOrDefault(p => string.Equals(p.Role, "primary", StringComparison.OrdinalIgnoreCase))
                      ?? partners.FirstOrDefault();
        return primary is not null && !string.IsNullOrWhiteSpace(primary.ShortName)
            ? primary.ShortName + "'s Household"
            : "Your Household";
    }
}
