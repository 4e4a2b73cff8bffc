/*
 * Turns monthly income, commitments, reserve and obligation-floor inputs into a view model for a
 * proportional bar. Build passes the arithmetic to MonthlyPlanAmounts.From, then adds up to three
 * segments, each sized as a share of one common whole. AllocateDisplayedPercentages then rounds
 * those shares to whole numbers, and Build picks the status and summary text by a fixed
 * precedence. When there is no plan, only the empty-state text and the horizon label are filled
 * in.
 */
using System.Globalization;

namespace ZenviVia.Core;

public static class MoneyLensPresentation
{
    /// <summary>
    /// Segment keys, added in this order; the order also sets each segment's start offset.
    /// </summary>
    public const string CommitmentsKey = "commitments";
    public const string ProtectedKey = "protected";
    public const string AvailableKey = "available";

    public static MoneyLensViewModel Build(MoneyLensInputs inputs)
    {
        var amounts = MonthlyPlanAmounts.From(
            inputs.MonthlyIncome,
            inputs.MonthlyCommitments,
            inputs.DebtMinimumShortfall,
            inputs.ReserveAmount,
            inputs.ObligationFloorAmount);
        decimal income = amounts.Income;
        decimal correction = amounts.UncoveredDebtMinimums;

        // Without a plan, every amount and segment field keeps its default.
        if (!amounts.HasPlan)
        {
            return new MoneyLensViewModel
            {
                EmptyTitle = "Build your monthly picture",
                EmptyBody = "Add recurring income and commitments to see how the month fits together.",
                HorizonLabel = BuildHorizonLabel(inputs.NextIncomeDate, inputs.FloorHorizonIsEstimated),
            };
        }

        decimal commitments = amounts.Commitments;
        decimal protectedAmount = amounts.Protected;
        decimal required = amounts.Required;
        decimal availableAmount = amounts.RoomToDirect;
        decimal shortfall = amounts.Shortfall;
        // The whole is the larger of income and required, so a short plan is drawn against what it
        // needs. Example: income 4000 and required 5000 give a whole of 5000.
        decimal whole = Math.Max(income, required);
        string format = amounts.MoneyFormat;
        var segments = new List<MoneyLensSegment>();

        // AddSegment skips amounts of zero or below, so fewer than three segments may be shown.
        // The detail mentions the correction only when tracked minimums are left uncovered.
        AddSegment(
            segments,
            CommitmentsKey,
            "Bills & planned spending",
            commitments,
            whole,
            "clay",
            "/CashFlow",
            correction > 0m
                ? $"Active bills, periodic costs, the flexible amount in your recurring plan, and tracked debt minimums, including {FormatCurrency(correction, format)} of tracked minimums no row in your recurring plan pays."
                : "Active bills, debt payments, periodic costs, and the flexible amount in your recurring plan.");
        // The detail text depends on whether the obligation floor exceeds the reserve.
        AddSegment(
            segments,
            ProtectedKey,
            "Kept ready",
            protectedAmount,
            whole,
            "olive",
            "/CashFlow#cash-after-expenses",
            inputs.ObligationFloorAmount > inputs.ReserveAmount
                ? "The upcoming-obligation floor is higher than the reserve in your cash-flow plan, so the higher amount stays protected."
                : "The protected amount in the cash-flow plan stays outside the amount available for another choice.");
        // What is left of monthly income after commitments and the protected
        // amount: unallocated income, not a bank balance.
        AddSegment(
            segments,
            AvailableKey,
            "Room to direct",
            availableAmount,
            whole,
            "lime",
            "/CashFlow#cash-after-expenses",
            "What remains in the monthly plan after commitments and the protected amount. It is not permission to spend.");

        IReadOnlyList<MoneyLensSegment> displaySegments = AllocateDisplayedPercentages(segments);

        // With a shortfall this is income's share of the whole: 4000 of 5000 gives 80. Otherwise
        // it is required's share. Both are clamped to 0-100.
        decimal settled = shortfall > 0m
            ? Math.Clamp(income / whole * 100m, 0m, 100m)
            : Math.Clamp(required / whole * 100m, 0m, 100m);
        // A shortfall outranks uncovered minimums, which outrank remaining room.
        string status = shortfall > 0m ? "Plan needs attention" :
            correction > 0m ? "Tracked minimums included" :
            availableAmount > 0m ? "Room remains" : "Plan accounted for";
        string summary = shortfall > 0m
            ? $"{FormatCurrency(shortfall, format)} more would cover the monthly commitments and protected amount."
            : correction > 0m
                ? $"{FormatCurrency(availableAmount, format)} remains after commitments, the protected amount, and {FormatCurrency(correction, format)} of tracked debt minimums missing from the recurring plan."
                : availableAmount > 0m
                    ? $"{FormatCurrency(availableAmount, format)} remains after the monthly commitments and protected amount."
                    : "Monthly income is fully assigned to commitments and the protected amount.";

        return new MoneyLensViewModel
        {
            HasPlan = true,
            WholeAmount = whole,
            WholeLabel = shortfall > 0m ? "Monthly plan" : "Monthly income",
            IncomeAmount = income,
            RequiredAmount = required,
            AvailableAmount = availableAmount,
            ShortfallAmount = shortfall,
            CommitmentCorrectionAmount = correction,
            CurrencyFormat = format,
            SettledPercent = settled,
            StatusLabel = status,
            Summary = summary,
            HorizonLabel = BuildHorizonLabel(inputs.NextIncomeDate, inputs.FloorHorizonIsEstimated),
            Segments = displaySegments,
        };
    }

    private static IReadOnlyList<MoneyLensSegment> AllocateDisplayedPercentages(
        IReadOnlyList<MoneyLensSegment> segments)
    {
        if (segments.Count == 0) return segments;

        // Largest-remainder rounding: each share is floored, and the missing points go to the
        // largest fractional parts, with ties going to the earlier segment. Example: 33.4, 33.3
        // and 33.3 floor to a sum of 99, so the first segment gets the leftover point and shows
        // 34. Each segment gains at most one point, and a negative remainder adds nothing.
        var displayed = segments.Select(segment => (int)decimal.Floor(segment.Percent)).ToArray();
        int remaining = 100 - displayed.Sum();
        foreach (var item in segments
            .Select((segment, index) => new { Index = index, Remainder = segment.Percent - decimal.Floor(segment.Percent) })
            .OrderByDescending(item => item.Remainder)
            .ThenBy(item => item.Index)
            .Take(remaining))
        {
            displayed[item.Index]++;
        }

        // The with-expression copies each record, so Percent keeps the unrounded share.
        return segments
            .Select((segment, index) => segment with { DisplayPercent = displayed[index] })
            .ToArray();
    }

    private static void AddSegment(
        ICollection<MoneyLensSegment> segments,
        string key,
        string label,
        decimal amount,
        decimal whole,
        string tone,
        string href,
        string detail)
    {
        if (amount <= 0m || whole <= 0m) return;
        // The start is the running sum of earlier raw shares, so each segment begins where the
        // previous one ended. Example: commitments at 60 percent put the protected segment's start
        // at 60.
        decimal start = segments.Sum(segment => segment.Percent);
        // Left unrounded here; rounding for display happens only in AllocateDisplayedPercentages.
        decimal raw = amount / whole * 100m;
        segments.Add(new MoneyLensSegment(
            key,
            label,
            amount,
            raw,
            start,
            tone,
            href,
            detail));
    }

    private static string FormatCurrency(decimal amount, string format) =>
        amount.ToString(format, CultureInfo.CurrentCulture);

    /// <summary>
    /// A saved income date takes priority; otherwise the estimated flag chooses between the 30-day
    /// fallback text and a prompt to add the date.
    /// </summary>
    private static string BuildHorizonLabel(DateTime? nextIncomeDate, bool estimated)
    {
        if (nextIncomeDate.HasValue)
            return $"Protected through the next expected income on {nextIncomeDate.Value:MMM d}.";
        return estimated
            ? "No next income date is saved, so the protected horizon uses the next 30 days."
            : "Add the next expected income date to define the protected horizon.";
    }
}
