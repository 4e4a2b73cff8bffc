using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>What-if simulator: what changes if a balance-transfer BALANCE is moved into the retirement
/// plan? It compares a success probability, a current-year federal tax-savings range, and a growth-only
/// future value. <see cref="BtPayoffSimulation.TaxSavingIsUpperBound"/> states when the savings figure is
/// an upper bound.</summary>
public class BtPayoffSimulator
{
    private readonly DataService _data;

    public BtPayoffSimulator(DataService data)
    {
        _data = data;
    }

    /// <param name="btCurrentBalance">The balance moved into the plan. A non-positive balance is not
    /// applicable.</param>
    /// <param name="marginalTaxRatePercent">The household's MARGINAL tax rate (percent) when known. Null
    /// means unknown: the rate comes from the household income when there is one, else the 22% default
    /// applies and <see cref="BtPayoffSimulation.MarginalRateIsDefault"/> is set.</param>
    public BtPayoffSimulation Simulate(decimal btCurrentBalance, decimal? marginalTaxRatePercent = null)
    {
        // Zero or negative balances stop before the retirement inputs are loaded.
        if (btCurrentBalance <= 0)
            return new BtPayoffSimulation { IsApplicable = false, Reason = "No active balance to simulate." };
        var inputs = _data.LoadRetirementInputs();
        var socialSecurity = SocialSecurityInputValidation.Assess(inputs);
        if (!socialSecurity.CanEstimate) return new BtPayoffSimulation
        {
            IsApplicable = false,
            Reason = socialSecurity.Summary
        };
        if (inputs.AnnualSpendingToday <= 0 || inputs.PrimaryRetirementAge <= inputs.PrimaryCurrentAge)
            return new BtPayoffSimulation { IsApplicable = false, Reason = "Set up your retirement plan first — this comparison needs return assumptions and a retirement age." };
        if (!inputs.HasRetirementData)
            return new BtPayoffSimulation
            {
                IsApplicable = false,
                Reason = "Add retirement savings or an annual contribution to your retirement plan first — " +
                         "with no retirement money in the plan, a success probability would be a made-up number."
            };
        // Taxable income before the modeled contribution, after the recorded elective deferral.
        var taxableIncomeBeforeModeledContribution = Math.Max(
            0m,
            inputs.AnnualHouseholdIncome
            - FederalTaxMath.StdDeduction(inputs.IsSingle)
            - Math.Max(0m, inputs.PrimaryAnnualDeferral));
        // Effective marginal rate: the caller's rate wins; otherwise the rate at the taxable base
        // when there is income; otherwise the 22% assumption.
        var marginalRatePercent = marginalTaxRatePercent
            ?? (inputs.AnnualHouseholdIncome > 0
                ? FederalTaxMath.MarginalRateAt(taxableIncomeBeforeModeledContribution, inputs.IsSingle) * 100m
                : (decimal?)null);
        // Set ONLY when the guessed 22% feeds the figures.
        var marginalRateIsDefault = marginalTaxRatePercent == null && marginalRatePercent == null;
        // When the caller passes a rate, it is used even if household income exists, and the
        // savings use the flat rate instead of brackets.
        var effectiveMarginalRatePercent = marginalRatePercent ?? 22m;
        // The reported base probability comes from a 1,000-run pass; the delta comes from a matched
        // 500-run pair with the same seed, so both sides share one run count.
        var baseSuccessProbability = _data
            .RunMonteCarlo(inputs, 1000, seed: 42).SuccessProbability;
        // Base and bumped runs share seed 42 and 500 runs, so the delta reflects the added balance
        // rather than sampling noise.
        var baselineSuccessProbability = _data
            .RunMonteCarlo(inputs, 500, seed: 42).SuccessProbability;
        var bumpedInputs = inputs.Clone();
        bumpedInputs.Primary401kBalance += btCurrentBalance;
        var bumpedResult = _data.RunMonteCarlo(bumpedInputs, 500, seed: 42);
        var bumped = bumpedResult.SuccessProbability;
        var delta = bumped - baselineSuccessProbability;
        // At least one year of growth is modeled; with 5% return over 20 years, 10,000 grows to
        // about 26,533.
        var years = Math.Max(1, inputs.PrimaryRetirementAge - inputs.PrimaryCurrentAge);
        var growth = 1m + inputs.PreRetReturn / 100m;
        var fv = btCurrentBalance * (decimal)Math.Pow((double)growth, years);
        // Limits come from the shared per-year table: the employee-deferral ceiling is the base plus
        // the catch-up for the user's age at year end.
        var taxYear = TaxYearTables.Current();
        // The age uses 2026 even though the limits come from TaxYearTables.Current().
        var ageAtYearEnd = inputs.PrimaryAgeAtYearEnd(2026);
        var catchUp = taxYear.CatchUpForAgeAtYearEnd(ageAtYearEnd);
        var electiveCeiling = taxYear.ElectiveDeferralLimit + catchUp;
        // Room under the annual-additions limit subtracts the whole recorded contribution; an
        // overrun floors at zero.
        var additionsRoom = Math.Max(0m, taxYear.DefinedContributionLimit - inputs.PrimaryAnnualContribution);
        var hasRecordedDeferral = inputs.PrimaryAnnualDeferral > 0m;
        var usedOrdinaryDeferral = hasRecordedDeferral
            ? inputs.PrimaryAnnualDeferral
            : 0m;
        // Without a recorded deferral, the lower bound assumes the recorded contribution, capped
        // at the elective ceiling, already used the deferral room.
        var assumedRecordedContribution = hasRecordedDeferral
            ? inputs.PrimaryAnnualDeferral
            : Math.Min(Math.Max(0m, inputs.PrimaryAnnualContribution), electiveCeiling);

        // The upper bound assumes only the recorded deferral uses the room; the lower bound assumes the
        // recorded contribution does.
        var (deductibleMax, bindingLimit) = Capacity(usedOrdinaryDeferral);
        // Only the upper-bound pass supplies BindingLimit; the lower-bound source is discarded.
        var (deductibleMin, _) = Capacity(assumedRecordedContribution);
        var taxSavingsUseProgressiveBrackets = marginalTaxRatePercent == null && inputs.AnnualHouseholdIncome > 0m;
        var taxSavingsMax = EstimateTaxSavings(deductibleMax);
        var taxSavingsMin = EstimateTaxSavings(deductibleMin);
        var catchUpPortionIncludedInSavings = CatchUpPortion(deductibleMax, usedOrdinaryDeferral);
        var taxSavingsIfCatchUpNotDeductible = EstimateTaxSavings(
            Math.Max(0m, deductibleMin - CatchUpPortion(deductibleMin, assumedRecordedContribution)));

        return new BtPayoffSimulation
        {
            IsApplicable = true,
            BtBalance = btCurrentBalance,
            MarginalTaxRatePercent = effectiveMarginalRatePercent,
            MarginalRateIsDefault = marginalRateIsDefault,
            TaxSavingsUseProgressiveBrackets = taxSavingsUseProgressiveBrackets,
            CompensationRoomIsUnknown = true,
            DeductibleContributionMax = Math.Round(deductibleMax, 2),
            DeductibleContributionMin = Math.Round(deductibleMin, 2),
            ElectiveDeferralCeiling = Math.Round(electiveCeiling, 2),
            AnnualAdditionsLimit = Math.Round(taxYear.DefinedContributionLimit, 2),
            RecordedAnnualContribution = Math.Round(Math.Max(0m, inputs.PrimaryAnnualContribution), 2),
            StatedAnnualDeferral = Math.Round(Math.Max(0m, inputs.PrimaryAnnualDeferral), 2),
            CatchUpPortionIncluded = Math.Round(catchUpPortionIncludedInSavings, 2),
            AgeAtYearEnd = ageAtYearEnd,
            EstimatedTaxSavingsBeforeCompensationIfCatchUpNotDeductible = Math.Round(taxSavingsIfCatchUpNotDeductible, 2),
            YearsToRetirement = years,
            PreRetReturnPercent = inputs.PreRetReturn,
            EstimatedTaxSavingsMax = Math.Round(taxSavingsMax, 2),
            EstimatedTaxSavingsBeforeCompensationMin = Math.Round(taxSavingsMin, 2),
            BindingLimit = bindingLimit,
            FutureValueAtRetirement = Math.Round(fv, 2),
            BaseSuccessProbability = baseSuccessProbability,
            BumpedSuccessProbability = Math.Clamp(
                baseSuccessProbability + delta,
                0m,
                1m),
            PastClaimCaptions = SocialSecurityInputValidation.PastClaimCaptions(inputs),
            SuccessDelta = delta
        };

        // Room for the moved balance: the balance itself, the remaining elective-deferral room plus
        // the remaining catch-up, or the remaining annual-additions room plus the remaining catch-up,
        // whichever is smallest.
        (decimal amount, string source) Capacity(decimal used)
        {
            var deferralRoom = Math.Max(0m, taxYear.ElectiveDeferralLimit - used);
            // Catch-up room shrinks only by usage above the base deferral limit; e.g. limit
            // 24,500, catch-up 8,000, used 28,000 leaves 4,500.
            var catchUpRoom = Math.Max(0m, catchUp - Math.Max(0m, used - taxYear.ElectiveDeferralLimit));
            var scenarios = new[]
            {
                (amount: btCurrentBalance, source: "balance"),
                (amount: deferralRoom + catchUpRoom, source: "deferral-limit"),
                (amount: additionsRoom + catchUpRoom, source: "annual-additions")
            };

            // The smallest candidate wins; on ties the earlier entry keeps its place, so "balance"
            // wins a tie.
            var binding = scenarios.OrderBy(candidate => candidate.amount).First();
            return (Math.Max(0m, binding.amount), binding.source);
        }

        // The part of a deductible amount above the remaining ordinary deferral room.
        decimal CatchUpPortion(decimal deductible, decimal used)
        {
            // Ordinary room is also capped by the annual-additions room, so anything above that
            // cap counts as catch-up.
            var ordinaryRoom = Math.Min(Math.Max(0m, taxYear.ElectiveDeferralLimit - used), additionsRoom);
            return Math.Max(0m, deductible - Math.Max(0m, ordinaryRoom));
        }

        decimal EstimateTaxSavings(decimal deductible)
        {
            var amount = Math.Max(0m, deductible);
            // The flat rate applies whenever the caller gave a rate or there is no income.
            if (!taxSavingsUseProgressiveBrackets)
                return amount * (effectiveMarginalRatePercent / 100m);
            // Bracket savings are the tax difference at 2026 rules, floored at zero, so a taxable
            // base of zero saves nothing.
            var taxBefore = FederalTaxMath.IncomeTaxOn(taxableIncomeBeforeModeledContribution, inputs.IsSingle, 2026);
            var taxAfter = FederalTaxMath.IncomeTaxOn(
                Math.Max(0m, taxableIncomeBeforeModeledContribution - amount), inputs.IsSingle, 2026);
            return Math.Max(0m, taxBefore - taxAfter);
        }
    }

    /// <summary>Applicable simulations carry the shared readiness assessment; unusable inputs travel as
    /// diagnostics.</summary>
    public CalcResult<BtPayoffSimulation> SimulateResult(
        decimal btCurrentBalance,
        decimal? marginalTaxRatePercent = null)
    {
        // The inputs are loaded again for the assessment, separately from the load inside
        // Simulate.
        var simulation = Simulate(btCurrentBalance, marginalTaxRatePercent);
        var confidence = BtSimConfidenceAssessor.Assess(
            _data.LoadRetirementInputs(),
            simulation.IsApplicable);
        return CalcResult.Of(
            simulation,
            simulation.IsApplicable ? [] : [simulation.Reason],
            confidence.Level,
            confidence.Assumptions);
    }
}

/// <summary>Outcome of the what-if simulation — what moving the balance changes.</summary>
public class BtPayoffSimulation
{
    public bool IsApplicable { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>The balance simulated as moved into the plan.</summary>
    public decimal BtBalance { get; set; }

    /// <summary>The MARGINAL federal rate used for the flat-rate figures (the caller's rate, the rate at the
    /// taxable base, or the 22% assumption).</summary>
    public decimal MarginalTaxRatePercent { get; set; }
    /// <summary>True when neither a rate nor household income was available and the 22% default fed the
    /// figures.</summary>
    public bool MarginalRateIsDefault { get; set; }
    public int YearsToRetirement { get; set; }
    public decimal PreRetReturnPercent { get; set; }

    /// <summary>Upper bound of the one-year federal-tax savings from the deductible part of the moved
    /// balance.</summary>
    public decimal EstimatedTaxSavingsMax { get; set; }

    /// <summary>Lower bound of the one-year federal-tax savings, assuming the recorded contribution already
    /// uses the room.</summary>
    public decimal EstimatedTaxSavingsBeforeCompensationMin { get; set; }

    /// <summary>The largest part of the moved balance that fits the remaining room.</summary>
    public decimal DeductibleContributionMax { get; set; }

    /// <summary>The smallest part of the moved balance that fits the remaining room.</summary>
    public decimal DeductibleContributionMin { get; set; }

    /// <summary>The elective-deferral limit plus the catch-up for the user's age at year end.</summary>
    public decimal ElectiveDeferralCeiling { get; set; }

    /// <summary>The current-year annual additions limit.</summary>
    public decimal AnnualAdditionsLimit { get; set; }

    /// <summary>The household's recorded annual retirement-contribution input.</summary>
    public decimal RecordedAnnualContribution { get; set; }

    /// <summary>The household's recorded annual elective deferral.</summary>
    public decimal StatedAnnualDeferral { get; set; }

    /// <summary>True when the savings come from the progressive brackets rather than a flat marginal rate.</summary>
    public bool TaxSavingsUseProgressiveBrackets { get; set; }

    /// <summary>True when the household's compensation room is not known.</summary>
    public bool CompensationRoomIsUnknown { get; set; }

    /// <summary>True when the deductible range is not a single amount.</summary>
    public bool DeferralRoomIsUnknown => DeductibleContributionMin < DeductibleContributionMax;

    /// <summary>True when the room cannot hold the whole moved balance.</summary>
    public bool ContributionRoomLimited => DeductibleContributionMax < BtBalance;

    /// <summary>The part of the maximum deductible amount that lies above the remaining ordinary deferral
    /// room and so depends on the catch-up.</summary>
    public decimal CatchUpPortionIncluded { get; set; }

    /// <summary>The user's age at the end of the filing year, used for the catch-up.</summary>
    public int AgeAtYearEnd { get; set; }

    /// <summary>The lower-bound savings when the catch-up portion is not deductible.</summary>
    public decimal EstimatedTaxSavingsBeforeCompensationIfCatchUpNotDeductible { get; set; }

    /// <summary>True when part of the estimate depends on the catch-up.</summary>
    public bool CatchUpDeductibilityUncertain => CatchUpPortionIncluded > 0m;

    /// <summary>True when the savings figure must be presented as an upper bound.</summary>
    public bool TaxSavingIsUpperBound => DeferralRoomIsUnknown || CatchUpDeductibilityUncertain || CompensationRoomIsUnknown;

    public string BindingLimit { get; set; } = "balance";

    /// <summary>The success probability of the unchanged plan.</summary>
    public decimal BaseSuccessProbability { get; set; }
    /// <summary>The success probability with the moved balance added to the retirement balance.</summary>
    public decimal BumpedSuccessProbability { get; set; }
    /// <summary>The growth-only value of the moved balance at retirement.</summary>
    public decimal FutureValueAtRetirement { get; set; }

    public decimal SuccessDelta { get; set; }
    /// <summary>
    /// A delta of 0.034 shows as 3 points; Math.Round uses banker's rounding, so 0.025 shows as 2.
    /// </summary>
    public int SuccessDeltaPoints => (int)Math.Round(SuccessDelta * 100);

    /// <summary>The plan's past years without a claim status; non-empty means the benefit model excludes
    /// their benefits.</summary>
    public IReadOnlyList<string> PastClaimCaptions { get; set; } = Array.Empty<string>();
}
