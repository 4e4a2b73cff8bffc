namespace ZenviVia.FinanceCore;

/// <summary>
/// Multi-year estimator for realized brokerage gains. Walks the calendar years from the first sale
/// up to the current year, carrying any unused net capital loss forward (short-term losses offset
/// before long-term) and offsetting gains with that carryforward before pricing each year. Years with
/// supported tax tables are priced through the realized-gain estimator using that year's standard
/// deduction.
/// </summary>
public static class EquityGainTaxYears
{
    /// <summary>
    /// Form 1040 line 7 cap on net capital loss allowed against ordinary income per filing year.
    /// </summary>
    public const decimal AnnualOrdinaryLossCap = 3000m;

    public sealed record SaleYear(int Year, decimal ShortTermGain, decimal LongTermGain);

    public sealed class Inputs
    {
        public required IReadOnlyList<SaleYear> Sales { get; init; }
        public decimal HouseholdIncome { get; init; }
        public bool HasIncome { get; init; }
        public bool Single { get; init; }
        public decimal StateRate { get; init; }
        public string? StateCode { get; init; }
        public int CurrentYear { get; init; }
    }

    public sealed class YearResult
    {
        public int Year { get; init; }
        public bool IsCurrentYear { get; init; }
        public bool HasSales { get; init; }
        public decimal ShortTermGain { get; init; }
        public decimal LongTermGain { get; init; }
        /// <summary>Net loss carried in from prior years: short-term bucket, then long-term bucket.</summary>
        public decimal ShortTermLossCarriedIn { get; init; }
        public decimal LongTermLossCarriedIn { get; init; }
        public decimal LossCarriedIn => ShortTermLossCarriedIn + LongTermLossCarriedIn;

        /// <summary>Sale-year gain after applying any prior-year carryforward, before further loss netting.</summary>
        public decimal NetShortTerm => ShortTermGain - ShortTermLossCarriedIn;
        public decimal NetLongTerm => LongTermGain - LongTermLossCarriedIn;
        public decimal NetGain => NetShortTerm + NetLongTerm;
        public bool IsNetCapitalLoss => NetGain < 0;

        public bool TablesAvailable { get; init; }
        public EquityWithholdingMath.RealizedGainTax? Tax { get; init; }
        public StateTaxData.Estimate? StateEstimate { get; init; }
        public bool ShortTermUnpriced { get; init; }

        /// <summary>Net loss allowed against ordinary income this year (capped at the $3k household limit).</summary>
        public decimal LossAllowedAgainstOrdinary { get; init; }
        /// <summary>Portion actually credited against ordinary income this year.</summary>
        public decimal LossUsedAgainstOrdinary { get; init; }
        /// <summary>True when the ordinary-income offset couldn't be computed safely (no income provided or ordinary slack unknown) and we assumed the full allowed amount was used.</summary>
        public bool LossUseAssumed { get; init; }

        /// <summary>Unused net loss that carries into the next year, short-term bucket first.</summary>
        public decimal ShortTermLossCarriedOut { get; init; }
        public decimal LongTermLossCarriedOut { get; init; }
        public decimal LossCarriedOut => ShortTermLossCarriedOut + LongTermLossCarriedOut;
    }

    /// <summary>
    /// Runs the walk across every distinct sale year plus intervening ones (to surface an old
    /// carryforward), expanded up to the current year so the planner can show what happens to
    /// unused loss in a year with no sales. Returns one result per year, current year first, then newest first.
    /// </summary>
    public static IReadOnlyList<YearResult> Estimate(Inputs inp)
    {
        var bySale = inp.Sales
            .GroupBy(s => s.Year)
            .ToDictionary(g => g.Key, g => (st: g.Sum(s => s.ShortTermGain), lt: g.Sum(s => s.LongTermGain)));
        // No sales means no years at all, even if CurrentYear is set.
        if (bySale.Count == 0) return Array.Empty<YearResult>();

        var first = bySale.Keys.Min();
        // The walk extends to CurrentYear so a carryforward is shown reaching the present year
        // even without sales there.
        var last = Math.Max(bySale.Keys.Max(), inp.CurrentYear);

        decimal carryShort = 0m, carryLong = 0m;
        var byYear = new List<YearResult>();

        for (int year = first; year <= last; year++)
        {
            bool hasSales = bySale.TryGetValue(year, out var s);
            // Skip years with no sales and no carryforward; they contribute nothing.
            if (!hasSales && carryShort == 0 && carryLong == 0) continue;

            // When the year has no sales, s is the default tuple, so both gains read as zero and
            // only the carry is netted.
            var netShortPreOffset = s.st - carryShort;
            var netLongPreOffset = s.lt - carryLong;
            var netTotal = netShortPreOffset + netLongPreOffset;

            bool tablesAvailable = TaxYearTables.IsSupportedYear(year);
            var stateEstimate = StateTaxData.ForIncomePlanning(inp.StateCode, year);

            decimal? ordinarySlack = null;
            EquityWithholdingMath.RealizedGainTax? tax = null;
            if (tablesAvailable)
            {
                var td = TaxYearTables.ForFilingYear(year);
                // Ordinary slack is household income minus the standard deduction and can be
                // negative; a negative slack absorbs no loss.
                ordinarySlack = inp.HouseholdIncome - (inp.Single ? td.StdDeductionSingle : td.StdDeductionMfj);
                tax = EquityWithholdingMath.EstimateRealizedGainTax(new EquityWithholdingMath.RealizedGainTaxInputs
                {
                    ShortTermGain = netShortPreOffset,
                    LongTermGain = netLongPreOffset,
                    MarginalRate = 0m,
                    OrdinaryTaxableIncome = ordinarySlack.Value,
                    HasIncome = inp.HasIncome,
                    HouseholdIncomeExGains = inp.HouseholdIncome,
                    Single = inp.Single,
                    TaxYear = year,
                    StateRate = inp.StateCode is null ? inp.StateRate : (stateEstimate?.Rate ?? 0m),
                });
            }

            decimal allowed = 0, used = 0, carryShortOut = 0, carryLongOut = 0;
            bool assumed = false;
            if (netTotal < 0)
            {
                // Only net losses reach this branch; allowed is capped at 3,000, e.g. a 7,500 net
                // loss allows 3,000 and leaves 4,500 to carry.
                allowed = Math.Min(AnnualOrdinaryLossCap, -netTotal);
                // Without income or tax tables the whole allowed amount is treated as used, which
                // shrinks the carryforward.
                assumed = !inp.HasIncome || ordinarySlack is null;
                used = assumed ? allowed : Math.Min(allowed, Math.Max(0m, ordinarySlack!.Value));

                var postOffsetShort = Math.Max(0m, -netShortPreOffset);
                var postOffsetPositiveLong = Math.Max(0m, netLongPreOffset);
                // Short bucket burns first (line 7 offsets short before long).
                carryShortOut = Math.Max(0m, postOffsetShort - (used + postOffsetPositiveLong));
                var longLoss = Math.Max(0m, -netLongPreOffset);
                var positiveShort = Math.Max(0m, netShortPreOffset);
                // Only the part of the ordinary offset that the short loss did not consume reduces
                // the long-term carry.
                var usedAfterShort = Math.Max(0m, used - postOffsetShort);
                // Example: short +500, long -6,000, used 3,000: usedAfterShort = 3,000, so 6,000 -
                // (500 + 3,000) = 2,500 long carries out.
                carryLongOut = Math.Max(0m, longLoss - (positiveShort + usedAfterShort));
            }

            byYear.Add(new YearResult
            {
                Year = year,
                StateEstimate = stateEstimate,
                IsCurrentYear = year == inp.CurrentYear,
                HasSales = hasSales,
                ShortTermGain = s.st,
                LongTermGain = s.lt,
                ShortTermLossCarriedIn = carryShort,
                LongTermLossCarriedIn = carryLong,
                TablesAvailable = tablesAvailable,
                Tax = tax,
                ShortTermUnpriced = !inp.HasIncome && tax is not null && tax.TaxableShortTerm > 0,
                LossAllowedAgainstOrdinary = allowed,
                LossUsedAgainstOrdinary = used,
                LossUseAssumed = assumed,
                ShortTermLossCarriedOut = carryShortOut,
                LongTermLossCarriedOut = carryLongOut,
            });

            // Carry-out becomes next year's carry-in, keeping the short and long buckets separate
            // across years.
            carryShort = carryShortOut;
            carryLong = carryLongOut;
        }

        // Newest-first, with the current year pinned to the top regardless of whether it has sales.
        return byYear.OrderByDescending(r => r.IsCurrentYear).ThenByDescending(r => r.Year).ToList();
    }
}
