namespace ZenviVia.FinanceCore;

/// <summary>
/// Affordable Care Act marketplace math, modeled year by year across the pre‑Medicare
/// bridge: premium‑tax‑credit eligibility on Modified AGI, the subsidy floor (100% FPL)
/// and the cliff rule.
/// </summary>
public static class AcaMath
{
    /// <summary>ACA tax family size follows who is still on the policy: two while both
    /// household members are alive, one for a survivor — regardless of filing status.</summary>
    public static int TaxFamilySize(HouseholdYearStatus status) => status.TaxFamilySize;

    /// <summary>Correct HHS FPL line for the year's tax family size, never extrapolated from
    /// the one- or two-person guideline the household entered. Null when a survivor year's
    /// family line isn't in PovertyGuidelines: the engine then surfaces the gap and refuses to
    /// answer with a number derived from the wrong line.</summary>
    public static decimal? FplBaseForYear(RetirementInputs i, HouseholdYearStatus status)
    {
        int entered = i.IsSingle ? 1 : 2;            // the entered AcaFplBase is a 1‑ or 2‑person line
        int family = status.TaxFamilySize;
        if (family == entered) return i.AcaFplBase;  // family size matches the entered line
        if (family < 1) return null;                 // no one in the tax family this year
        var line = PovertyGuidelines.MatchLine(i.AcaFplBase, entered);
        return line?.ForFamilySize(family);          // null → line not in the published table
    }

    /// <summary>
    /// Applicable-percentage anchors for the cliff model, expressed in percent of FPL and
    /// percent of MAGI: 133→3.14%, 150→4.19%.
    /// </summary>
    private static readonly (decimal PointPct, decimal AppliedPct)[] AcaCliffAnchors =
    {
        (133m, 3.14m), (150m, 4.19m), (200m, 6.60m), (250m, 8.44m), (300m, 9.96m),
    };

    /// <summary>
    /// Cap-rule anchors start at 0% at 150% FPL, so the cap model charges nothing below 150% while
    /// the cliff model still charges its sub-floor rate.
    /// </summary>
    private static readonly (decimal PointPct, decimal AppliedPct)[] AcaCapAnchors =
    {
        (150m, 0m), (200m, 2.00m), (250m, 4.00m), (300m, 6.00m), (400m, 8.50m),
    };

    /// <summary>
    /// Planning model's applicable percentage below the first cliff anchor, so the
    /// household contribution doesn't collapse straight to $0.
    /// </summary>
    private const decimal AcaCliffSubFloorPct = 2.10m;

    /// <summary>One year's ACA subsidy result returned from <see cref="SubsidyForYear"/>.</summary>
    public readonly record struct AcaSubsidyResult(
        decimal AppliedPercent, decimal HouseholdContribution, decimal Subsidy,
        bool OverCliff, bool BelowFloor);

    /// <summary>Interpolate the applicable percentage from the FPL ratio using the model's anchor points.</summary>
    public static decimal AcaApplicablePercent(decimal fplPct, string rule, decimal topRate)
    {
        // Any rule text other than "cliff", including null or empty, selects the cap anchors.
        bool cliff = string.Equals(rule, "cliff", StringComparison.OrdinalIgnoreCase);
        var anchors = cliff ? AcaCliffAnchors : AcaCapAnchors;

        if (fplPct < anchors[0].PointPct)
            return cliff ? AcaCliffSubFloorPct : 0m;

        // At or above the last anchor (300% cliff, 400% cap) the caller's top rate applies, not
        // the table's last percentage.
        if (fplPct >= anchors[^1].PointPct)
            return topRate;

        for (int i = 1; i < anchors.Length; i++)
        {
            // Segments are closed on the right, so a ratio exactly on an anchor returns that
            // anchor's percentage.
            if (fplPct <= anchors[i].PointPct)
            {
                decimal fplLo = anchors[i - 1].PointPct, fplHi = anchors[i].PointPct;
                // The last segment interpolates toward topRate instead of the table value, so the
                // curve meets the flat top rate without a jump. Example, cap rule with topRate
                // 8.5: 350% FPL gives 6.00 + 2.50 × 50/100 = 7.25%.
                decimal pctLo = anchors[i - 1].AppliedPct, pctHi = i == anchors.Length - 1 ? topRate : anchors[i].AppliedPct;
                // Anchors are strictly increasing, so fplHi − fplLo is never zero.
                return pctLo + (pctHi - pctLo) * (fplPct - fplLo) / (fplHi - fplLo);
            }
        }

        // Reached only if the loop finds no segment, which the range checks above rule out.
        return topRate;
    }

    /// <summary>Compute one year's subsidy: cap‑style or cliff‑style on Modified AGI vs. FPL.</summary>
    public static AcaSubsidyResult SubsidyForYear(decimal magi, decimal benchmark, decimal fplBase,
        decimal cliffMagi, decimal fplPct, string rule, decimal capRate)
    {
        decimal applied = 0m;
        decimal contribution, subsidy;
        bool overCliff = false, belowFloor = false;

        // The floor test compares dollars with the FPL base, not the percentage, so it holds even
        // when fplPct is zero.
        if (magi < fplBase)
        {
            // Below the floor no premium tax credit is applied.
            belowFloor = true;
            contribution = 0m;
            subsidy = 0m;
        }
        else if (string.Equals(rule, "cliff", StringComparison.OrdinalIgnoreCase) && magi > cliffMagi)
        {
            overCliff = true;
            contribution = benchmark;
            subsidy = 0m;
        }
        else
        {
            applied = AcaApplicablePercent(fplPct, rule, capRate);
            // Min keeps the contribution at or below the benchmark, so the subsidy here is never
            // negative. Example: MAGI 40,000 at 4% gives 1,600 against a 12,000 benchmark, a
            // 10,400 subsidy.
            decimal eligible = Math.Min(benchmark, magi * applied / 100m);
            contribution = eligible;
            subsidy = benchmark - eligible;
        }

        return new AcaSubsidyResult(applied, contribution, subsidy, overCliff, belowFloor);
    }

    public static AcaAnalysis ComputeAca(RetirementInputs i)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        var a = new AcaAnalysis { RuleUsed = i.AcaRule };
        decimal primaryPia = i.PrimarySsMonthly, spousePia = i.SpouseSsMonthly;
        // Results are discarded; these calls only take effect through any validation or exceptions
        // they raise.
        SocialSecurityMath.FraFor(i.PrimaryBirthDate);
        SocialSecurityMath.FraFor(i.SpouseBirthDate);

        // Own benefits are resolved once per run, after validation.
        decimal ssOwnPrimaryPia = SocialSecurityMath.ResolveOwnBenefitValidated(i, false), ssOwnSpousePia = SocialSecurityMath.ResolveOwnBenefitValidated(i, true);

        decimal infl = i.Inflation / 100m;
        int horizon = HouseholdYearStatus.HorizonYears(i);

        for (int year = 0; year <= horizon; year++)
        {
            var status = HouseholdYearStatus.For(i, year);
            int pAge = status.PrimaryAge, sAge = status.SpouseAge;
            if (!status.HouseholdRetired) continue;
            // Only years where someone living is under 65 count as bridge years; a single
            // household's spouse age is ignored.
            if (!((pAge < 65 && status.PrimaryAlive) || (!i.IsSingle && sAge < 65 && status.SpouseAlive))) continue;

            // Deflates future nominal pension dollars to today's dollars, to match spending and
            // the benchmark. Example: 3% inflation in year 10 gives a factor of about 1.344.
            decimal infFactor = (decimal)Math.Pow(1 + (double)infl, year);
            decimal pensionAnnual = (pAge >= i.PrimaryPensionStartAge && pAge <= i.PrimaryDeathAge) ? i.PrimaryPensionMonthly * 12m / infFactor : 0m;
            var hh = RetirementProjectionEngine.HouseholdSsMonthlyValidated(i, status, primaryPia, spousePia, ssOwnPrimaryPia, ssOwnSpousePia);
            decimal pSsMo = hh.Primary, sSsMo = hh.Spouse;
            decimal ssAnnual = (pSsMo + sSsMo) * 12m;

            decimal spending = status.PrimaryAlive && status.SpouseAlive ? i.AnnualSpendingToday : i.AnnualSpendingToday * (i.SoloSpendingRatio / 100m);
            decimal ssTotal = pensionAnnual + ssAnnual;
            // MAGI is the larger of spending and guaranteed income: any shortfall is counted as
            // taxable withdrawals, so MAGI never drops below pension plus Social Security.
            decimal magi = Math.Max(0m, spending - ssTotal) + pensionAnnual + ssAnnual;

            // Enrollees under 65 in the policy.
            int enrollees = 0;
            // Enrollees are counted against death age, not the Alive flags, so the two tests can
            // differ.
            if (pAge < 65 && pAge <= i.PrimaryDeathAge) enrollees++;
            if (!i.IsSingle && sAge < 65 && sAge <= i.SpouseDeathAge) enrollees++;

            // Benchmark scales by enrollee count: a couple, one dead and one still 64,
            // carries exactly half a couple's benchmark premium.
            decimal benchmark = i.AcaBenchmarkAnnual * enrollees / (i.IsSingle ? 1m : 2m);

            // The FPL base must match the year's actual tax‑family line, not the line the
            // household typed in; a mismatched line misstates the FPL% and the subsidy.
            // When the needed line isn't in PovertyGuidelines (a figure that matches
            // no published line — see PovertyGuidelines.MatchLine), the year is surfaced as
            // unestimated — never computed against a wrong or reconstructed line.
            decimal? fplBaseOpt = FplBaseForYear(i, status);
            // Years with no FPL line or no positive benchmark are recorded but add nothing to the
            // totals or BelowFloorYears.
            if (fplBaseOpt is not decimal fplBase || benchmark <= 0m)
            {
                a.Years.Add(new AcaYear
                {
                    Year = year, PrimaryAge = pAge, SpouseAge = sAge, Magi = magi,
                    TaxFamilySize = status.TaxFamilySize,
                    Benchmark = benchmark, FplUnavailable = fplBaseOpt is null, PremiumUnavailable = benchmark <= 0m,
                });
                // Only missing FPL is counted here; missing premium years are counted later from
                // the per-year flags.
                if (fplBaseOpt is null) a.FplUnavailableYears++;
                continue;
            }

            // Example: a 20,000 base with a multiple of 4 puts the cliff at MAGI 80,000.
            decimal cliffMagi = fplBase * i.AcaCliffMultiple;
            // A zero base gives a 0% ratio rather than a division by zero.
            decimal fplPct = fplBase > 0m ? magi / fplBase * 100m : 0m;

            var s = SubsidyForYear(magi, benchmark, fplBase, cliffMagi, fplPct, i.AcaRule, i.AcaCapRate);
            // Under the cliff rule the subsidy collapses to $0 once MAGI passes the cliff.
            a.Years.Add(new AcaYear
            {
                Year = year, PrimaryAge = pAge, SpouseAge = sAge, Magi = magi, FplBase = fplBase,
                TaxFamilySize = status.TaxFamilySize,
                FplPercent = fplPct, AppliedPercent = s.AppliedPercent, Benchmark = benchmark,
                HouseholdContribution = s.HouseholdContribution,
                Subsidy = Math.Max(0m, s.Subsidy), OutOfPocket = s.HouseholdContribution,
                OverCliff = s.OverCliff, BelowPtcFloor = s.BelowFloor, CliffMagi = cliffMagi,
            });
            // Totals take the raw contribution but a clamped subsidy, matching the stored year
            // fields.
            a.TotalOutOfPocket += s.HouseholdContribution;
            a.TotalSubsidy += Math.Max(0m, s.Subsidy);
            if (s.BelowFloor) a.BelowFloorYears++;
        }

        return a;
    }

    /// <summary>ACA bridge math with a confidence verdict: a year lacking an exact HHS poverty
    /// guideline or a benchmark premium contributes no bridge cost, rather than being
    /// computed against a wrong or estimated premium. <c>RuleUsed</c> stays the ruleset
    /// (“cap or cliff”).</summary>
    public static CalcResult<AcaAnalysis> ComputeAcaResult(RetirementInputs i)
    {
        // The analysis is built first because the confidence assessor reads its per-year results.
        var analysis = ComputeAca(i);
        var confidence = AcaConfidenceAssessor.Assess(i, analysis);
        return CalcResult.Of(analysis, analysis.PlausibilityWarnings, confidence.Level,
            confidence.Assumptions, null);
    }
}
