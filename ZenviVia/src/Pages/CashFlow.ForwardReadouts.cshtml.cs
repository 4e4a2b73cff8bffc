/*
 * Turns a forward cash plan, the age of the newest imported transaction and averaged actual months
 * into display readouts for the cash-flow page, each carrying a tone, title, detail and action
 * link. CashFlowRunwayReadout and CashFlowFreshnessGate are built first. CashFlowDriftReadout
 * compares a money map with a CashFlowActualRun, but only after the freshness gate passes.
 * CashFlowCommitmentReadout consumes the plan, the gate and the drift readout, and
 * CashFlowAnchorReadout folds all of them into one headline. Every From method checks its
 * conditions in a fixed priority order and returns at the first match, so reordering those checks
 * changes which message wins.
 */
using System.Globalization;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Plain holder of one month's totals; it computes nothing, so Net is whatever the caller stores
/// rather than income less expenses.
/// </summary>
public class MonthCashflow
{
    public DateTime Month { get; set; }
    public decimal Income { get; set; }
    public decimal Expenses { get; set; }
    public decimal UncategorizedIn { get; set; }
    public decimal Net { get; set; }
}

/// <summary>
/// Plain holder for one estimated plan row; the string members default to empty so readers never
/// see null.
/// </summary>
public class EstimateItem
{
    public string Item { get; set; } = "";
    public string Category { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal MonthlyEquivalent { get; set; }
    public string Notes { get; set; } = "";
}

public class CategoryGapRow
{
    public string Category { get; set; } = "";
    public CategoryStats Stats { get; set; } = new();
    public decimal ActualAvgMonthly { get; set; }
    public EstimateItem? Coverage { get; set; }
    public bool IsVariableBucket { get; set; }

    /// <summary>
    /// A negative actual average is checked first, so a refund-heavy category reads "refund" even
    /// when it has coverage; otherwise no Coverage gives "missing", and only a covered row is split
    /// into "variable" or "matched" by IsVariableBucket.
    /// </summary>
    public string CoverageStatus => ActualAvgMonthly < 0
        ? "refund"
        : Coverage == null
            ? "missing"
            : IsVariableBucket
                ? "variable"
                : "matched";
}

public class CashFlowMoneyMap
{
    public List<CashFlowMapSegment> Segments { get; set; } = [];
    public decimal MonthlyIncome { get; set; }
    public decimal SpokenFor { get; set; }
    public decimal CashLeft { get; set; }
    public decimal ReserveAmount { get; set; }
    public decimal AvailableForExtraDebtPaydown { get; set; }
    public bool PlanUnderbudgetsDebt { get; set; }
    public decimal DebtMinimumShortfall { get; set; }

    /// <summary>
    /// An all-zero map counts as no plan; any one nonzero total is enough to make it count.
    /// </summary>
    public bool HasPlan => MonthlyIncome != 0 || SpokenFor != 0 || CashLeft != 0;
    /// <summary>
    /// Percent of income already committed, rounded to one place with the default Math.Round
    /// midpoint rule: 1000 of 3000 gives 33.333, shown as 33.3. Zero or negative income returns 0
    /// instead of dividing.
    /// </summary>
    public decimal SpokenForShare => MonthlyIncome > 0
        ? Math.Round(SpokenFor / MonthlyIncome * 100, 1)
        : 0;
}

/// <summary>
/// Defaults describe the no-plan state; From overwrites the tone and wording only when the
/// allocation reports a plan.
/// </summary>
public class CashFlowRunwayReadout
{
    public string Title { get; set; } = "No forward runway yet";
    public string Detail { get; set; } = "Add planned income and recurring outflows before BrimeMex can read the month ahead.";
    public string Tone { get; set; } = "neutral";
    public string HorizonLabel { get; set; } = "for roughly the next month";
    public decimal MonthlyIncome { get; set; }
    public decimal MonthlyExpenses { get; set; }
    public decimal CashLeftAfterExpenses { get; set; }
    public decimal ProtectedFloor { get; set; }
    public decimal FlexibleAfterFloor { get; set; }
    public decimal DebtMinimumAdjustment { get; set; }
    public bool HasPlan { get; set; }
    public bool IsObligationDriven { get; set; }
    public bool IsStabilizeFirst { get; set; }
    public UpcomingObligation? NextObligation { get; set; }

    // Display-only derived values, computed here so the Razor view stays chrome.
    public string FlexibleLabel => "Room to direct";

    /// <summary>
    /// Unlike FlexibleAfterFloor, which is copied straight from the allocation, this is recomputed
    /// and can go negative; Formula uses its sign to decide how to end the sentence.
    /// </summary>
    private decimal RawAfterFloor => CashLeftAfterExpenses - ProtectedFloor;

    /// <summary>
    /// Every amount the readout can print is listed here, so one decimal count is chosen that shows
    /// all of them exactly.
    /// </summary>
    private decimal[] PrintedAmounts => [FlexibleAfterFloor, MonthlyIncome, MonthlyExpenses, ProtectedFloor, RawAfterFloor, DebtMinimumAdjustment];
    /// <summary>
    /// Candidate decimal places, fewest first; one place is not a candidate, so 45.5 is shown with
    /// two places as 45.50.
    /// </summary>
    private static readonly int[] MoneyWidths = [0, 2, 3, 4];

    /// <summary>
    /// Returns the first width at which rounding leaves every printed amount unchanged. With 1200
    /// and 45.5, zero places fails because 45.5 rounds to 46, and two places succeeds. It returns
    /// null when some amount needs more than four places.
    /// </summary>
    private int? ExactDecimals
    {
        get
        {
            foreach (var places in MoneyWidths)
            {
                if (PrintedAmounts.All(amount => amount == Math.Round(amount, places)))
                {
                    return places;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Builds the currency format string, for example "C2". When no exact width exists it falls
    /// back to two places, so the displayed amounts are rounded.
    /// </summary>
    public string MoneyFormat => "C" + (ExactDecimals ?? 2).ToString(CultureInfo.InvariantCulture);

    public string Formula
    {
        get
        {
            var format = MoneyFormat;
            // The format string is built invariantly, but ToString(format) uses the current
            // culture for the currency symbol and separators.
            var sum = $"{MonthlyIncome.ToString(format)} income - {MonthlyExpenses.ToString(format)} bills & planned spending - {ProtectedFloor.ToString(format)} kept ready";
            // When nothing runs short, the formula is left as a bare subtraction with no result.
            if (RawAfterFloor >= 0) return sum;
            // The explicit negative result is shown only when it prints exactly. With
            // CashLeftAfterExpenses 200 and ProtectedFloor 500, RawAfterFloor is -300 and the text
            // ends "= -$300, held at $0" in a dollar culture; otherwise only "held at" is shown.
            return ExactDecimals is not null
                ? $"{sum} = -{Math.Abs(RawAfterFloor).ToString(format)}, held at {0m.ToString(format)}"
                : $"{sum} — held at {0m.ToString(format)}";
        }
    }

    /// <summary>
    /// Copies the allocation figures and the floor's source onto the readout before any branching,
    /// so the numbers are present even when the wording stays at the no-plan defaults.
    /// </summary>
    public static CashFlowRunwayReadout From(CashAfterExpensesPlan plan)
    {
        var allocation = plan.MonthlyAllocation;
        var hasPlan = allocation.HasPlan;
        // Interpolation formats the next income date with the current culture; without a date the
        // horizon text matches the default.
        var horizonLabel = plan.NextIncomeDate is not null
            ? $"through {plan.NextIncomeDate.Value:MMM d}"
            : "for roughly the next month";
        // Picks the earliest due obligation and, among obligations due the same day, the largest;
        // the result is null when no obligations are listed.
        var nextObligation = plan.UpcomingObligations
            .OrderBy(o => o.DueDate)
            .ThenByDescending(o => o.Amount)
            .FirstOrDefault();
        var readout = new CashFlowRunwayReadout
        {
            HasPlan = hasPlan,
            HorizonLabel = horizonLabel,
            MonthlyIncome = allocation.Income,
            MonthlyExpenses = allocation.Commitments,
            CashLeftAfterExpenses = allocation.BeforeProtection,
            ProtectedFloor = allocation.Protected,
            FlexibleAfterFloor = allocation.RoomToDirect,
            DebtMinimumAdjustment = allocation.UncoveredDebtMinimums,
            IsObligationDriven = plan.FloorIsObligationDriven,
            NextObligation = nextObligation,
        };
        // Without a plan, the title, detail and tone keep their no-plan defaults.
        if (!hasPlan) return readout;

        // The short-month check comes first and is the only branch that sets IsStabilizeFirst,
        // which CashFlowAnchorReadout checks before freshness or drift.
        if (allocation.BeforeProtection <= 0)
        {
            readout.Title = "The planned month is short";
            readout.Detail = "Bills, planned spending, and uncovered tracked debt minimums meet or exceed planned income, so there is no room to direct.";
            readout.Tone = "watch";
            readout.IsStabilizeFirst = true;
        }
        else if (plan.AvailableForExtraDebtPaydown <= 0 && plan.FloorIsObligationDriven)
        {
            // Reached with positive cash before protection but nothing available for extra
            // paydown, where the floor comes from dated obligations.
            readout.Title = "Upcoming obligations use the leftover";
            readout.Detail = "The next dated bills use the planned leftover, so the plan shows no room for extra debt paydown yet.";
            readout.Tone = "watch";
        }
        else if (plan.AvailableForExtraDebtPaydown <= 0)
        {
            // Same shortage, but the floor is a reserve rather than dated obligations, so the tone
            // is "review" instead of "watch".
            readout.Title = "Reserve uses the leftover";
            readout.Detail = "The planned month has positive cash flow, but the reserve still absorbs it.";
            readout.Tone = "review";
        }
        else if (plan.FloorIsObligationDriven)
        {
            // Both "good" branches need positive room for extra paydown; they differ only in what
            // set the floor.
            readout.Title = "Bills covered through next income";
            readout.Detail = "BrimeMex holds back dated obligations first; what is left after them shows below.";
            readout.Tone = "good";
        }
        else
        {
            readout.Title = "Reserve covered through next income";
            readout.Detail = "The recurring plan clears the reserve floor with room left over.";
            readout.Tone = "good";
        }
        return readout;
    }
}

/// <summary>
/// Defaults describe the state with no transaction history; From returns early with new wording as
/// soon as a rule matches.
/// </summary>
public class CashFlowFreshnessGate
{
    public string Tone { get; set; } = "neutral";
    public string Title { get; set; } = "Plan only so far";
    public string Detail { get; set; } = "The forward runway can read recurring.csv, but actual-vs-plan checks need transaction history.";
    public string ActionHref { get; set; } = "/Import#import-coverage";
    public string ActionLabel { get; set; } = "Open import checklist";
    public DateTime? LatestTransactionDate { get; set; }
    public int DaysSinceLatest { get; set; }
    public int TransactionsNeedingReview { get; set; }

    // Display-only derived values, computed here so the Razor view stays chrome.
    public bool NeedsFreshImport => LatestTransactionDate is null || DaysSinceLatest > 45;
    /// <summary>
    /// A negative review count never reaches here, because From clamps it to zero.
    /// </summary>
    public bool HasReviewWork => TransactionsNeedingReview > 0;

    /// <summary>
    /// Rules are applied in priority order: no usable date, more than 90 days old, more than 45
    /// days old, pending review, then fresh.
    /// </summary>
    public static CashFlowFreshnessGate From(
        DateTime? latestTransactionDate,
        int transactionsNeedingReview,
        DateTime today)
    {
        // Dates are cut to the day, and a newest transaction dated after today is treated as no
        // history at all.
        var gate = new CashFlowFreshnessGate
        {
            LatestTransactionDate = latestTransactionDate is null || latestTransactionDate.Value.Date > today.Date
                ? null
                : latestTransactionDate.Value.Date,
            TransactionsNeedingReview = Math.Max(0, transactionsNeedingReview)
        };

        // DaysSinceLatest stays 0 on this path, yet NeedsFreshImport is still true because the
        // date is null.
        if (gate.LatestTransactionDate is null)
        {
            gate.Tone = "review";
            gate.Title = "Plan only until the first import lands";
            gate.Detail = "The runway can read recurring.csv, but actual-vs-plan checks need transaction history.";
            return gate;
        }

        // The earlier filter already prevents a negative day count; the clamp keeps the value at
        // zero or above regardless.
        gate.DaysSinceLatest = Math.Max(0, (int)(today.Date - gate.LatestTransactionDate.Value).TotalDays);
        // Invariant culture fixes the month abbreviation regardless of the user's culture.
        var latest = gate.LatestTransactionDate.Value.ToString("MMM d", CultureInfo.InvariantCulture);
        // Boundaries are strict: 91 days warns, 90 days takes the 45-day review branch, and 45
        // days falls through to the review-work check.
        if (gate.DaysSinceLatest > 90)
        {
            gate.Tone = "warn";
            gate.Title = "Fresh import needed before trusting the runway";
            gate.Detail = $"Newest transaction is {latest}, {gate.DaysSinceLatest:N0} days back. The floor still uses your plan; actual-aware drift checks are stale.";
            return gate;
        }

        if (gate.DaysSinceLatest > 45)
        {
            gate.Tone = "review";
            gate.Title = "Runway needs a fresher import";
            gate.Detail = $"Newest transaction is {latest}, {gate.DaysSinceLatest:N0} days back. Refresh the expected downloads before leaning on actual-vs-plan signals.";
            return gate;
        }

        if (gate.TransactionsNeedingReview > 0)
        {
            gate.Tone = "review";
            gate.Title = "Fresh enough, with review work";
            // One transaction reads "transaction" and any other count reads "transactions", with
            // thousands separators from N0.
            gate.Detail = $"{gate.TransactionsNeedingReview:N0} transaction{(gate.TransactionsNeedingReview == 1 ? "" : "s")} still need review before actual-vs-plan reports are fully dependable.";
            gate.ActionHref = "/TransactionReview";
            gate.ActionLabel = "Review transactions";
            return gate;
        }

        // Reached only with a date at most 45 days old and no review work.
        gate.Tone = "good";
        gate.Title = "Fresh enough for the runway check";
        gate.Detail = "Newest transaction is " + latest + ". Use this with the plan-side floor, not as spending permission.";
        gate.ActionHref = "/CashFlow?view=actual";
        gate.ActionLabel = "Compare actuals";
        return gate;
    }
}
/// <summary>
/// Immutable per-month actual totals set once through the primary constructor.
/// </summary>
public class CashFlowActualMonth(DateTime month, decimal income, decimal spending)
{
    public DateTime Month { get; } = month;
    public decimal Income { get; } = income;
    public decimal Spending { get; } = spending;
}

/// <summary>
/// Averaged actual figures over a window of whole months.
/// </summary>
public class CashFlowActualRun
{
    /// <summary>
    /// Used for Empty: zero months, null window dates, zero amounts.
    /// </summary>
    public CashFlowActualRun()
    {
    }

    /// <summary>
    /// Net defaults to average income less average spending; callers averaging the sides separately
    /// use the six-argument form.
    /// </summary>
    public CashFlowActualRun(
        int monthsObserved,
        DateTime startMonth,
        DateTime endMonth,
        decimal monthlyIncome,
        decimal monthlySpending) : this(monthsObserved, startMonth, endMonth, monthlyIncome, monthlySpending, monthlyIncome - monthlySpending)
    {
    }

    /// <summary>
    /// A negative month count is clamped to zero; the dates are stored as given, so only the
    /// parameterless constructor leaves them null.
    /// </summary>
    public CashFlowActualRun(
        int monthsObserved,
        DateTime startMonth,
        DateTime endMonth,
        decimal monthlyIncome,
        decimal monthlySpending,
        decimal monthlyNet)
    {
        MonthsObserved = Math.Max(0, monthsObserved);
        StartMonth = startMonth;
        EndMonth = endMonth;
        MonthlyIncome = monthlyIncome;
        MonthlySpending = monthlySpending;
        MonthlyNet = monthlyNet;
    }

    public int MonthsObserved { get; private set; }
    public DateTime? StartMonth { get; private set; }
    public DateTime? EndMonth { get; private set; }
    public decimal MonthlyIncome { get; private set; }
    public decimal MonthlySpending { get; private set; }
    public decimal MonthlyNet { get; private set; }

    // True when the net average is not simply average income less average spending;
    // the drift note then says so.
    public bool NetIsNotIncomeLessSpending { get; init; }

    /// <summary>
    /// Shared zero-month instance; its private setters keep it from being changed after
    /// construction.
    /// </summary>
    public static CashFlowActualRun Empty { get; } = new();

    /// <summary>
    /// A window inside one calendar month prints once as "MMM yyyy" with invariant culture; a
    /// longer window prints "start - end", formatted by interpolation with the current culture;
    /// zero months or a missing date gives the generic wording.
    /// </summary>
    public string WindowLabel => MonthsObserved > 0 && StartMonth is not null && EndMonth is not null
        ? StartMonth.Value.Year == EndMonth.Value.Year && StartMonth.Value.Month == EndMonth.Value.Month
            ? StartMonth.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture)
            : $"{StartMonth.Value:MMM yyyy} - {EndMonth.Value:MMM yyyy}"
        : "recent imported months";
}

/// <summary>
/// Defaults describe the waiting state; From fills Rows only after every gate passes, so HasRows
/// also signals that a real comparison was made.
/// </summary>
public class CashFlowDriftReadout
{
    public string Tone { get; set; } = "neutral";
    public string Title { get; set; } = "Plan vs actual waiting";
    public string Detail { get; set; } = "Import and review transactions before BrimeMex compares actuals with the forward plan.";
    public string Footnote { get; set; } = "Uses reviewed, non-transfer transaction history from whole months only; the month in progress, and a first month your records start part-way through, are skipped.";
    public string ActionHref { get; set; } = "/Import#import-coverage";
    public string ActionLabel { get; set; } = "Open import checklist";
    public List<CashFlowDriftRow> Rows { get; set; } = [];
    public int MonthsObserved { get; set; }
    // Names the months the actual-side average covers — phrases "Across {WindowLabel}".
    public string WindowLabel { get; set; } = "recent imported months";
    public decimal PlannedNet { get; set; }
    public decimal ActualNet { get; set; }
    public decimal NetDrift { get; set; }

    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// Gates run in order: plan present, import fresh, review done, and at least two observed
    /// months; only then are the three drifts computed.
    /// </summary>
    public static CashFlowDriftReadout From(
        CashFlowMoneyMap plan,
        CashFlowFreshnessGate freshness,
        CashFlowActualRun actual)
    {
        if (!plan.HasPlan)
        {
            return new CashFlowDriftReadout
            {
                Title = "Plan first, drift later",
                Detail = "Add recurring income and obligations before the app can compare plan to actuals.",
                ActionHref = "/Import",
                ActionLabel = "Open Import"
            };
        }

        // The freshness tone is reused and the action is cleared, because the freshness readout
        // already carries the import link.
        if (freshness.NeedsFreshImport)
        {
            return new CashFlowDriftReadout
            {
                Tone = freshness.Tone,
                Title = "Waiting on fresh actuals",
                Detail = "Waiting on the import above.",
                ActionHref = "",
                ActionLabel = ""
            };
        }

        if (freshness.HasReviewWork)
        {
            return new CashFlowDriftReadout
            {
                Tone = "review",
                Title = "Review categories before reading drift",
                Detail = "Waiting on the review step above.",
                ActionHref = "",
                ActionLabel = ""
            };
        }

        // The month count and window are still passed through so the view can say how much history
        // exists.
        if (actual.MonthsObserved < 2)
        {
            return new CashFlowDriftReadout
            {
                Tone = "review",
                Title = "Still learning the actual rhythm",
                Detail = "BrimeMex needs at least two imported months before it compares the plan to actuals.",
                ActionHref = "/CashFlow?view=actual",
                ActionLabel = "Open actuals",
                MonthsObserved = actual.MonthsObserved,
                WindowLabel = actual.WindowLabel
            };
        }

        // The planned side is read from the money map: CashLeft is the planned net and SpokenFor
        // the planned spending.
        var plannedNet = plan.CashLeft;
        var actualNet = actual.MonthlyNet;
        var incomeDrift = actual.MonthlyIncome - plan.MonthlyIncome;
        var spendingDrift = actual.MonthlySpending - plan.SpokenFor;
        var netDrift = actualNet - plannedNet;
        // Materiality is the larger of 100 and 8% of the baseline: planned income of 5000 gives
        // 400, and 1000 gives the 100 minimum.
        var incomeMateriality = Materiality(plan.MonthlyIncome);
        var spendingMateriality = Materiality(plan.SpokenFor);
        // Net uses a wider band, the larger of 150 and 12%: a planned net of 2000 gives 240.
        var netMateriality = Math.Max(150, Math.Abs(plannedNet) * 0.12m);

        // Each row's tone is one-sided: income is flagged only when below plan, spending only when
        // above, and net only when behind, each past its own materiality.
        var summary = new CashFlowDriftReadout
        {
            Tone = "good",
            Title = "Actuals are close to the plan",
            Detail = $"Across {actual.WindowLabel}, actual net averaged {Money(actualNet)} against {Money(plannedNet)} in the recurring plan.",
            ActionHref = "/CashFlow?view=actual",
            ActionLabel = "Open actuals",
            MonthsObserved = actual.MonthsObserved,
            WindowLabel = actual.WindowLabel,
            PlannedNet = plannedNet,
            ActualNet = actualNet,
            NetDrift = netDrift,
            Rows =
            {
                new CashFlowDriftRow("Income", plan.MonthlyIncome, actual.MonthlyIncome, incomeDrift, incomeDrift < -incomeMateriality ? "review" : "good"),
                new CashFlowDriftRow("Spending", plan.SpokenFor, actual.MonthlySpending, spendingDrift, spendingDrift > spendingMateriality ? "review" : "good"),
                new CashFlowDriftRow("Left after plan", plannedNet, actualNet, netDrift, netDrift < -netMateriality ? "review" : "good")
            }
        };

        // These repeat the row tone tests so the summary branches agree with the rows.
        var spendingOverPlan = spendingDrift > spendingMateriality;
        var incomeUnderPlan = incomeDrift < -incomeMateriality;
        var netBehind = netDrift < -netMateriality;
        var netAhead = netDrift > netMateriality;

        // Spending is blamed only when its overrun is at least as large as the income shortfall.
        // With spending +600, income -300 and net -900, this branch wins; with income -700 it
        // falls to the income branch.
        if (netBehind && spendingOverPlan && spendingDrift >= Math.Abs(incomeDrift))
        {
            // The tone escalates to "warn" past twice the materiality: with a 240 band, an overrun
            // of 600 exceeds 480 and warns.
            summary.Tone = spendingDrift > spendingMateriality * 2 ? "warn" : "review";
            summary.Title = "Actual spending is running above the plan";
            summary.Detail = $"Across {actual.WindowLabel}, spending averaged {Money(actual.MonthlySpending)} against {Money(plan.SpokenFor)} in the plan.";
            summary.ActionHref = "/CashFlow?view=gap";
            summary.ActionLabel = "Open plan vs actual";
        }
        else if (netBehind && incomeUnderPlan)
        {
            // Reached when net is behind and income is short, while spending is either within its
            // band or smaller than the income gap.
            summary.Tone = Math.Abs(incomeDrift) > incomeMateriality * 2 ? "warn" : "review";
            summary.Title = "Actual income is running below the plan";
            summary.Detail = $"Across {actual.WindowLabel}, income averaged {Money(actual.MonthlyIncome)} against {Money(plan.MonthlyIncome)} in the plan.";
            summary.ActionHref = "/CashFlow?view=gap";
            summary.ActionLabel = "Open plan vs actual";
        }
        else if (netBehind)
        {
            // Actual net lags the plan while no single side clears its own materiality line.
            // Income and spending are each their own average over that side's reviewed months, so a
            // month with a lot of one and little of the other pulls the sides apart, and net can
            // fall a few hundred behind while both sides still read close to the plan.
            summary.Tone = Math.Abs(netDrift) > netMateriality * 2 ? "warn" : "review";
            // This title is used only when net is behind and neither side passes its test above.
            summary.Title = "Actual net is running behind the plan";
            // The extra explanation is appended only when the actual run flags that its net is not
            // simply income less spending.
            summary.Detail = $"Across {actual.WindowLabel}, actual net averaged {Money(actualNet)} against {Money(plannedNet)} in the recurring plan, {Money(Math.Abs(netDrift))} a month short on average.{(actual.NetIsNotIncomeLessSpending ? " Income and spending each average only the months that had them, so net can fall behind while both read close to the plan." : "")}";
            summary.ActionHref = "/CashFlow?view=actual";
            summary.ActionLabel = "Open actuals";
        }
        else if (netAhead)
        {
            // Running ahead keeps the default "good" tone and the actuals link; only the wording
            // changes.
            summary.Title = "Actuals are giving the plan more room";
            summary.Detail = $"Across {actual.WindowLabel}, actual net averaged {Money(actualNet)}, which is {Money(Math.Abs(netDrift))} better than the plan month.";
        }

        // With no branch matched, net is within its band and the "close to the plan" defaults
        // stand.
        return summary;
    }

    /// <summary>
    /// The 100 minimum keeps small baselines from flagging trivial differences.
    /// </summary>
    private static decimal Materiality(decimal baseline) => Math.Max(100, Math.Abs(baseline) * 0.08m);
    /// <summary>
    /// Whole currency units in the current culture.
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("C0");
}

public class CashFlowDriftRow
{
    public CashFlowDriftRow(string label, decimal planned, decimal actual, decimal drift, string tone)
    {
        Label = label;
        Planned = planned;
        Actual = actual;
        Drift = drift;
        Tone = tone;
    }

    public string Label { get; }
    public decimal Planned { get; }
    public decimal Actual { get; }
    public decimal Drift { get; }
    public string Tone { get; }
    public string PlannedLabel => Planned.ToString("C0");
    public string ActualLabel => Actual.ToString("C0");
    /// <summary>
    /// Zero prints the literal "$0"; any other drift prints an explicit sign before the C0
    /// magnitude, so -250 reads "-$250" in a dollar culture.
    /// </summary>
    public string DriftLabel => Drift == 0
        ? "$0"
        : $"{(Drift > 0 ? "+" : "-")}{Math.Abs(Drift).ToString("C0")}";
}

/// <summary>
/// Sizes a starter recurring transfer only after plan, debt minimums, freshness, review and drift
/// all pass; every earlier exit leaves CandidateMonthlyAmount at zero, so HasCandidate is false.
/// </summary>
public class CashFlowCommitmentReadout
{
    public string Tone { get; set; } = "neutral";
    public string Title { get; set; } = "Commitment check waiting";
    public string Detail { get; set; } = "Build the recurring plan and import recent activity before BrimeMex estimates a starter commitment.";
    public string ActionHref { get; set; } = "/CashFlow?view=plan#money-map";
    public string ActionLabel { get; set; } = "Review plan rows";
    public decimal CandidateMonthlyAmount { get; set; }
    public decimal SolvencyRoom { get; set; }

    public bool HasCandidate => CandidateMonthlyAmount > 0;
    public string CandidateLabel => HasCandidate
        ? CandidateMonthlyAmount.ToString("C0")
        : "Not yet";
    public string RoomLabel => SolvencyRoom.ToString("C0");

    /// <summary>
    /// The order matters: an empty or short plan and an underbudgeted debt plan are reported before
    /// any import or drift state.
    /// </summary>
    public static CashFlowCommitmentReadout From(
        CashAfterExpensesPlan plan,
        CashFlowFreshnessGate freshness,
        CashFlowDriftReadout drift)
    {
        // All three totals at zero counts as no plan, mirroring CashFlowMoneyMap.HasPlan.
        if (plan.MonthlyIncome == 0 && plan.MonthlyExpenses == 0 && plan.CashLeftAfterExpenses == 0)
        {
            return new CashFlowCommitmentReadout
            {
                Title = "Plan first, commitment later",
                Detail = "Add recurring income, bills, subscriptions, debt minimums, and variable estimates before the app can frame a recurring commitment.",
                ActionHref = "/CashFlow?view=plan#money-map",
                ActionLabel = "Review plan rows"
            };
        }

        // Cash at or below zero before the floor stops here, with no candidate.
        if (plan.CashLeftAfterExpenses <= 0)
        {
            return new CashFlowCommitmentReadout
            {
                Tone = "watch",
                Title = "The planned month is short",
                Detail = "The recurring plan is short before the protected floor, so this stays focused on the gap rather than adding another promise.",
                ActionHref = "/CashFlow?view=gap",
                ActionLabel = "Open plan vs actual"
            };
        }

        // The self-calibrated number already holds tracked minimums the recurring rows underfund
        // against their headroom, so the totals-based floor and the room read can't defend those
        // dollars — and a commitment sized from this room would defend them by paying other
        // debt late. No transfer number until the plan itself covers the minimums the app
        // tracks.
        if (plan.PlanUnderbudgetsDebt)
        {
            return new CashFlowCommitmentReadout
            {
                Tone = "review",
                Title = "Align debt minimums before adding a commitment",
                Detail = $"Room to direct already holds back {plan.DebtMinimumShortfall.ToString(plan.MonthlyAllocation.MoneyFormat)}/mo of tracked minimums missing from the recurring plan. Align the plan before adding a recurring commitment.",
                ActionHref = "/Cards",
                ActionLabel = "Review tracked debt"
            };
        }

        // The freshness tone is reused and the action is cleared, as in the drift readout.
        if (freshness.NeedsFreshImport)
        {
            return new CashFlowCommitmentReadout
            {
                Tone = freshness.Tone,
                Title = "Fresh imports first",
                Detail = "This check sizes a recurring commitment only once the plan has recent actuals behind it.",
                ActionHref = "",
                ActionLabel = ""
            };
        }

        if (freshness.HasReviewWork)
        {
            return new CashFlowCommitmentReadout
            {
                Tone = "review",
                Title = "Review work first",
                Detail = "A commitment read depends on clean actuals, so finish the transaction health queue before treating the room as dependable.",
                ActionHref = "",
                ActionLabel = ""
            };
        }

        // Drift blocks only when a comparison exists, net is behind and drift did not stay "good";
        // a shortfall inside the net band keeps the tone "good" and passes through.
        if (drift.HasRows && drift.NetDrift < 0 && drift.Tone != "good")
        {
            return new CashFlowCommitmentReadout
            {
                Tone = drift.Tone,
                Title = "Actuals need a second look first",
                Detail = "Recent actuals are running behind the recurring plan, so this check shows the drift instead of sizing a recurring commitment.",
                ActionHref = drift.ActionHref,
                ActionLabel = drift.ActionLabel
            };
        }

        // With drift rows, the surplus is actual net above the floor, clamped at zero; without
        // rows it falls back to the plan's own available amount, so the minimum below then equals
        // that amount.
        var actualSurplus = drift.HasRows ? Math.Max(0, drift.ActualNet - plan.FloorAmount) : plan.AvailableForExtraDebtPaydown;
        // The smaller of planned and actual room is used. With 900 available, actual net 1400 and
        // floor 600, the surplus is 800 and the room is 800.
        var room = Math.Min(plan.AvailableForExtraDebtPaydown, actualSurplus);
        // Half the room, rounded down to a multiple of 25: a room of 800 gives 400, and a room of
        // 40 gives 20, which rounds to 0.
        var candidate = RoundDownToNearest25(room * 0.5m);
        // A zero candidate lands here and still reports the room, clamped at zero.
        if (candidate <= 0)
        {
            return new CashFlowCommitmentReadout
            {
                Tone = "review",
                Title = "Room is still too thin for a standing commitment",
                Detail = "The floor is covered, but the recurring room is too small to turn into a useful automatic transfer yet.",
                SolvencyRoom = Math.Max(0, room),
                ActionHref = "/CashFlow?view=actual",
                ActionLabel = "Compare actuals"
            };
        }

        return new CashFlowCommitmentReadout
        {
            Tone = "good",
            Title = "A starter commitment fits the current plan",
            Detail = "This is a conservative candidate for a recurring transfer after the protected floor and recent actuals are accounted for. BrimeMex doesn't move money; a transfer like this is set up wherever you already move it.",
            CandidateMonthlyAmount = candidate,
            SolvencyRoom = room,
            ActionHref = "/Goals",
            ActionLabel = "Review goals"
        };
    }

    /// <summary>
    /// Values at or below zero give 0; 137.5 divides to 5.5, floors to 5 and returns 125.
    /// </summary>
    private static decimal RoundDownToNearest25(decimal value)
    {
        if (value <= 0)
        {
            return 0;
        }

        return Math.Floor(value / 25m) * 25m;
    }
}

public class CashFlowAnchorReadout
{
    public string Tone { get; set; } = "neutral";
    public string Title { get; set; } = "Set the monthly anchor";
    public string Detail { get; set; } = "Build the plan, import recent activity, then use this as the stable read above the moving runway.";
    public string MetricLabel { get; set; } = "Room to direct";
    public string MetricValue { get; set; } = "$0";
    public string SecondaryLabel { get; set; } = "Commitment";
    public string SecondaryValue { get; set; } = "Not yet";
    public string ActionHref { get; set; } = "#forward-runway";
    public string ActionLabel { get; set; } = "Review runway";

    /// <summary>
    /// Combines the other readouts into one headline, checking no plan, a short month, freshness,
    /// drift, then bands, before choosing wording from the commitment state.
    /// </summary>
    public static CashFlowAnchorReadout From(
        CashFlowRunwayReadout runway,
        CashFlowFreshnessGate freshness,
        CashFlowDriftReadout drift,
        CashFlowCommitmentReadout commitment,
        CashFlowCommitmentTracker tracker,
        CashFlowBandReadout bands)
    {
        // The metric always shows the runway's room in the runway's own exact-width format. The
        // secondary value prefers "Landed", then the tracker's plan amount, then the commitment
        // candidate label.
        var readout = new CashFlowAnchorReadout
        {
            Tone = runway.Tone,
            MetricValue = runway.FlexibleAfterFloor.ToString(runway.MoneyFormat),
            SecondaryValue = tracker.IsVerified
                ? "Landed"
                : tracker.HasPlan ? tracker.Plan.AmountLabel : commitment.CandidateLabel
        };

        // These defaults repeat the no-plan wording but send the action to the import page.
        if (!runway.HasPlan)
        {
            readout.Title = "Set the monthly anchor";
            readout.Detail = "Add recurring income, bills, subscriptions, debt minimums, and variable estimates before the forward budget can steady itself.";
            readout.ActionHref = "/Import";
            readout.ActionLabel = "Open Import";
            return readout;
        }

        // IsStabilizeFirst is set only by the runway's short-month branch.
        if (runway.IsStabilizeFirst)
        {
            readout.Tone = "watch";
            readout.Title = "The planned month is short";
            readout.Detail = "The recurring plan is short before any commitment or extra move enters the picture.";
            readout.ActionHref = "/CashFlow?view=gap";
            readout.ActionLabel = "Open plan vs actual";
            return readout;
        }

        // With only review work pending, the freshness tone is "review"; a stale import carries
        // the gate's "review" or "warn" tone.
        if (freshness.NeedsFreshImport || freshness.HasReviewWork)
        {
            readout.Tone = freshness.Tone;
            readout.Title = "Plan-only until the next import";
            readout.Detail = "Import recent transactions to check this plan against what actually happened.";
            readout.ActionHref = "";
            readout.ActionLabel = "";
            return readout;
        }

        // Drift rows exist only after the drift readout passed all of its gates, so this shows a
        // real comparison that is off plan.
        if (drift.HasRows && drift.Tone != "good")
        {
            readout.Tone = drift.Tone;
            readout.Title = "Actuals are tugging the plan";
            readout.Detail = drift.Detail;
            readout.ActionHref = drift.ActionHref;
            readout.ActionLabel = drift.ActionLabel;
            return readout;
        }

        // The band readout's own wording and link are adopted whenever it reports any rows.
        if (bands.HasRows)
        {
            readout.Tone = bands.Tone;
            readout.Title = "Anchor is set, with one rhythm to inspect";
            readout.Detail = bands.Detail;
            readout.ActionHref = bands.ActionHref;
            readout.ActionLabel = bands.ActionLabel;
            return readout;
        }

        // A verified tracker outranks a candidate; with neither, the runway's tone and wording are
        // echoed.
        readout.Tone = tracker.IsVerified || commitment.HasCandidate
            ? "good"
            : runway.Tone;
        readout.Title = tracker.IsVerified
            ? "Monthly anchor is installed"
            : commitment.HasCandidate
                ? "Monthly anchor has room for one commitment"
                : runway.Title;
        readout.Detail = tracker.IsVerified
            ? tracker.Detail
            : commitment.HasCandidate
                ? "The protected floor is covered, actuals are close enough, and a conservative recurring transfer can be installed outside BrimeMex."
                : runway.Detail;
        // The link targets the installer anchor either way; only the label below differs.
        readout.ActionHref = tracker.IsVerified
            ? "#commitment-installer"
            : "#commitment-installer";
        readout.ActionLabel = tracker.IsVerified
            ? "Review commitment"
            : "Install commitment";
        return readout;
    }
}
