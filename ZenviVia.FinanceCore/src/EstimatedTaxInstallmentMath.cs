namespace ZenviVia.FinanceCore;

/// <summary>
/// One required estimated-tax installment and how much of it recorded payments cover.
/// <paramref name="PaidInPeriodDollars"/> is what was paid in the installment's own column (after
/// the previous due date, up to this one); <paramref name="CoveredDollars"/> is what the payments
/// credited to it add up to, earliest installment first.
/// </summary>
public sealed record EstimatedTaxInstallmentRow(
    string Label,
    DateTime DueDate,
    decimal RequiredDollars,
    decimal PaidInPeriodDollars,
    decimal CoveredDollars,
    decimal RemainingDollars);

/// <summary>The year's required installments in due-date order.</summary>
public sealed record EstimatedTaxInstallmentSchedule(
    int TaxYear,
    IReadOnlyList<EstimatedTaxInstallmentRow> Installments);

/// <summary>
/// Splits the required annual payment into installments and credits recorded payments against
/// them. Payments are credited to the earliest installment still unpaid (§6654(b)(3)), so a late
/// payment first settles the installment it missed.
/// </summary>
public static class EstimatedTaxInstallmentMath
{
    /// <summary>
    /// Equal installments rounded to the cent, the last one absorbing the rounding. Payments dated
    /// after <paramref name="asOf"/> are not counted; payments after the last due date fall in the
    /// last column.
    /// </summary>
    public static CalcResult<EstimatedTaxInstallmentSchedule> Build(
        int taxYear,
        decimal requiredAnnualPayment,
        bool estimatesRequired,
        IReadOnlyList<DateTime> dueDates,
        IReadOnlyList<EstimatedTaxPayment> payments,
        DateTime asOf)
    {
        int count = dueDates.Count;
        decimal annual = estimatesRequired ? Math.Max(0m, requiredAnnualPayment) : 0m;
        decimal each = count == 0 ? 0m : Math.Round(annual / count, 2, MidpointRounding.AwayFromZero);

        int ColumnOf(DateTime when)
        {
            for (int c = 0; c < count; c++)
                if (dueDates[c].Date >= when.Date) return c;
            return count - 1;
        }

        var paidByColumn = NetIntoColumns(
            payments.Where(p => p.Date.Date <= asOf.Date).Select(p => (p.Date, ColumnOf(p.Date), p.AmountDollars)),
            count, out var unmatchedReversal);

        decimal creditLeft = paidByColumn.Sum();
        var rows = new List<EstimatedTaxInstallmentRow>(count);
        for (int c = 0; c < count; c++)
        {
            decimal required = c == count - 1 ? annual - each * (count - 1) : each;
            decimal covered = Math.Min(required, creditLeft);
            creditLeft -= covered;
            rows.Add(new EstimatedTaxInstallmentRow(
                $"Q{c + 1}", dueDates[c], required, paidByColumn[c], covered, required - covered));
        }

        var warnings = unmatchedReversal > 0m
            ? new[] { $"{unmatchedReversal:C2} of reversals has no payment in its own quarter to offset and is left out of the installments." }
            : null;
        return CalcResult.Of(
            new EstimatedTaxInstallmentSchedule(taxYear, rows),
            warnings,
            assumptions: new[]
            {
                "Each installment is an equal share of the required annual payment; the last one absorbs the cents.",
                "Recorded federal estimated payments are credited to the earliest installment still unpaid, as §6654(b)(3) applies them.",
            });
    }

    /// <summary>
    /// Sums payments into fixed columns and nets each column on its own, so a reversal offsets only
    /// payments in its own column. A column that nets below zero counts as zero and its shortfall
    /// is reported as <paramref name="unmatchedReversal"/>.
    /// </summary>
    public static decimal[] NetIntoColumns(
        IEnumerable<(DateTime When, int Column, decimal Amount)> payments,
        int columns,
        out decimal unmatchedReversal)
    {
        var net = new decimal[columns];
        foreach (var (_, column, amount) in payments)
            net[column] += amount;

        unmatchedReversal = 0m;
        for (int c = 0; c < columns; c++)
        {
            if (net[c] >= 0m) continue;
            unmatchedReversal -= net[c];
            net[c] = 0m;
        }
        return net;
    }
}
