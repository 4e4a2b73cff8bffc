/*
 * Pins the FinanceCore planning math to hand-worked figures. It covers federal tax, the QBI
 * deduction and its state value, conversion headroom, the senior deduction, retirement growth and
 * Social Security claim ages. It also covers avalanche payoff, HSA room, and how Social Security
 * inputs are checked. Most tests start from one shared builder and vary only what they test.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Tests;

// Figures worked by hand from the 2026 tables in TaxYearTables.cs.
public class FinanceCoreTests
{
    /// <summary>
    /// The birth year is 2026 minus age, so the age holds in the 2026 projection year. Retirement
    /// at 65 and planning to 85 are fixed, and pia is set as the monthly benefit.
    /// </summary>
    private static RetirementInputs Single(int age, int claimAge, decimal pia) => new()
    {
        HouseholdType = "single",
        PrimaryCurrentAge = age,
        PrimaryBirthDate = new DateTime(2026 - age, 6, 15),
        PrimaryRetirementAge = 65,
        PrimaryDeathAge = 85,
        PlanningAge = 85,
        PrimarySsClaimAge = claimAge,
        PrimarySsMonthly = pia,
    };

    [Fact]
    public void CurrentYearTaxRunsTheOrdinaryBracketsAfterTheStandardDeduction()
    {
        // 116,100 - 16,100 = 100,000 taxable: 12,400 x 10% + 38,000 x 12% + 49,600 x 22% = 16,712.
        var p = CurrentYearTaxProjectionMath.Project(116_100m, 0m, FilingStatus.Single, 2026);
        Assert.Equal(100_000m, p.OrdinaryTaxable);
        // With the second amount zero, the ordinary income tax is the whole projected tax.
        Assert.Equal(16_712m, p.OrdinaryIncomeTax);
        Assert.Equal(16_712m, p.ProjectedTotalTax);
    }

    [Fact]
    public void QbiDeductionIsWorthTheTaxItTakesOffWithGainsStackedOnTop()
    {
        // 20% of 50,000 QBI, below the threshold.
        var qbi = QbiDeductionMath.Compute(50_000m, false, 0m, 0m, 100_000m, 20_000m, FilingStatus.Single, 2026);
        Assert.Equal(10_000m, qbi.Deduction);
        // Before: 80,000 ordinary (12,312) + 20,000 gains at 15% = 15,312.
        // After: 70,000 ordinary (10,112) + 20,000 gains at 15% = 13,112.
        var value = QbiDeductionMath.TaxValueOf(qbi.Deduction, 100_000m, 20_000m, FilingStatus.Single, 2026);
        Assert.Equal(15_312m, value.FederalTaxBeforeDollars);
        // 15,312 - 13,112 = 2,200. The 20,000 of gains is taxed at 15% both before and after, so
        // only the ordinary part changes.
        Assert.Equal(2_200m, value.FederalSavingDollars);
        // Colorado keeps the deduction under $500,000 AGI: 10,000 x 4.4% = 440; above it, none.
        var below = QbiTaxValueMath.Compute(value, 4.4m, StateQbiConformity.For("CO", FilingStatus.Single, 230_000m, 2026)!.Value);
        Assert.Equal(440m, below.StateValue);
        // The lowercase "co" resolves as well, so the state code matches in either case. Above the
        // AGI limit the share is zero.
        Assert.Equal(0m, StateQbiConformity.For("co", FilingStatus.Single, 600_000m, 2026)!.Value.Share);
    }

    [Fact]
    public void ConversionRoomUnderTheTwelvePercentTopCountsTheSocialSecurityItPullsIn()
    {
        // Single, 30,000 SS, 20,000 other, 16,100 deduction: taxable SS = 5,350 + 0.85C, so
        // taxable = 9,250 + 1.85C reaches 50,400 at C = 22,243.24.
        Assert.Equal(5_350m, FederalTaxMath.TaxableSs(30_000m, 20_000m, single: true));
        // Solving 9,250 + 1.85C = 50,400 gives C = 41,150 / 1.85 = 22,243.24 to the cent.
        Assert.Equal(22_243.24m, FederalTaxMath.ConversionHeadroom(50_400m, 30_000m, 20_000m, 16_100m, true));
        // OBBBA bonus for two seniors at 160,000 MAGI: 2 x (6,000 - 600) + 2 x 1,650 = 14,100; none after 2028.
        Assert.Equal(14_100m, FederalTaxMath.ComputeSeniorDeduction(false, 2, 160_000m, 2026));
        // After 2028 only 2 x 1,650 = 3,300 remains.
        Assert.Equal(3_300m, FederalTaxMath.ComputeSeniorDeduction(false, 2, 160_000m, 2029));
    }

    [Fact]
    public void RetirementProjectionGrowsTheBalanceAndHalfTheYearsSaving()
    {
        var i = Single(60, 67, 2_000m);
        i.OtherRetirement = 100_000m;
        i.PrimaryAnnualContribution = 10_000m;
        i.PreRetReturn = 6m;
        // 100,000 x 1.06 + 10,000 x 1.03 = 116,300.
        var proj = RetirementProjectionEngine.ProjectRetirement(i, new Dictionary<int, decimal>(), 2026);
        // Only the first projection year is checked. The opening balance earns the full 6% and the
        // contribution half of it.
        Assert.Equal(116_300m, proj.Years[0].NominalBalance);
    }

    [Fact]
    public void ClaimComparisonPricesEachAgeAgainstFullRetirementAge()
    {
        var i = Single(55, 67, 2_000m);
        i.OtherRetirement = 500_000m;
        i.AnnualSpendingToday = 40_000m;
        var set = ClaimAndStrategyScenarios.RunClaimScenarios(i, [62, 70], new Dictionary<int, decimal>(), 2026);
        // The inputs' own claim age 67 appears alongside the two ages requested, so it can be
        // looked up here.
        var byAge = set.Scenarios.ToDictionary(s => s.ClaimAge);
        // FRA 67: 62 is 60 months early (x0.70), 70 earns 3 years of 8% credits (x1.24).
        Assert.Equal(1_400m, byAge[62].MonthlyBenefit);
        Assert.Equal(2_000m, byAge[67].MonthlyBenefit);
        Assert.Equal(2_480m, byAge[70].MonthlyBenefit);
        // 1,400 x 12 x 24 years (62..85).
        Assert.Equal(403_200m, byAge[62].LifetimeSsReal);
    }

    [Fact]
    public void AvalanchePaysTheDearerCardFirst()
    {
        var cards = new[]
        {
            new SimCard { Name = "A", Balance = 1_000m, CurrentApr = 0.24m, MinPayment = 50m },
            new SimCard { Name = "B", Balance = 500m, CurrentApr = 0.12m, MinPayment = 25m },
        };
        // Interest 20 + 5, then 8.90 + 4.80, then 3.39; A clears in month 2, B in month 3.
        var plan = DebtPayoffEngine.Simulate(cards, 600m, PayoffStrategy.Avalanche, new DateTime(2026, 1, 1));
        // Month 1 pays B its 25 minimum and puts 575 on A. In month 2, A's 453.90 is paid off and
        // 146.10 goes to B, leaving 338.70. B's 3.39 interest in month 3 brings the total to
        // 42.09.
        Assert.Equal(3, plan.MonthsToDebtFree);
        Assert.Equal(42.09m, plan.TotalInterest);
        Assert.Equal(2, plan.Cards.Single(c => c.Name == "A").PayoffMonth);
    }

    [Fact]
    public void HsaRoomAddsTheOver55CatchUpAndValuesWhatIsLeft()
    {
        // Family 8,750 + 1,000 catch-up = 9,750; 7,750 left x 22% = 1,705; 9,750 x (1.1^2 - 1) / 0.1 = 20,475.
        var r = HsaPlanningMath.Compute(HsaCoverage.Family, 56, 2026, 2_000m, 22m, 2, 10m);
        // The 2,000 already contributed comes off the 9,750 limit. The 22 is the rate behind the
        // 1,705 saving, and 2 years at 10% produce the projected value.
        Assert.Equal(7_750m, r.RemainingRoom);
        Assert.Equal(1_705m, r.UpfrontTaxSaving);
        Assert.Equal(20_475m, r.ProjectedTaxFreeValue);
    }

    [Fact]
    public void AClaimAgeSocialSecurityDoesNotAllowRefusesTheEstimate()
    {
        var i = Single(55, 61, 2_000m);
        var assessment = SocialSecurityInputValidation.Assess(i);
        // Claim age 61 is a gap, not an error, so nothing is estimated. ResolveOwnBenefit refuses
        // with the assessment's summary as its message.
        Assert.False(assessment.CanEstimate);
        Assert.Empty(assessment.Errors);
        Assert.Equal("PrimarySsClaimAge", Assert.Single(assessment.Gaps).Field);
        var refused = Assert.Throws<SocialSecurityEstimateUnavailableException>(() => SocialSecurityMath.ResolveOwnBenefit(i));
        Assert.Equal(assessment.Summary, refused.Message);
    }

    [Fact]
    public void AnUnreadableAmountIsKeptAsAnErrorAndABlankOneIsAGap()
    {
        // "12O0" holds a letter, so it yields no amount but keeps the raw text. Whitespace yields
        // neither.
        var parsed = SocialSecurityInputValidation.ParseAmount("12O0");
        Assert.Equal(new SocialSecurityAmountParseResult(null, "12O0"), parsed);
        Assert.Equal(new SocialSecurityAmountParseResult(null, null), SocialSecurityInputValidation.ParseAmount(" "));

        var i = new RetirementInputs { HouseholdType = "single", PrimaryCurrentAge = 55, PrimarySsMonthlyInvalidRaw = parsed.InvalidRaw };
        // A kept raw value makes PrimarySsMonthly an error. Once it is cleared, the missing amount
        // is only a gap.
        Assert.Equal("PrimarySsMonthly", Assert.Single(SocialSecurityInputValidation.Assess(i).Errors).Field);
        i.PrimarySsMonthlyInvalidRaw = null;
        Assert.Equal("PrimarySsMonthly", Assert.Single(SocialSecurityInputValidation.Assess(i).Gaps).Field);
    }

    [Fact]
    public void AClaimAgeAlreadyPassedIsNoticedButStillEstimated()
    {
        var i = Single(66, 63, 2_000m);
        // At 66 a claim age of 63 has already passed, yet it is still estimated. It is classified
        // as Recorded when the flag is false, with one notice.
        Assert.True(SocialSecurityInputValidation.Assess(i).CanEstimate);
        Assert.Equal(SocialSecurityInputValidation.PastClaimAge.Recorded, SocialSecurityInputValidation.ClassifyPastClaimAge(i, false));
        Assert.Single(SocialSecurityInputValidation.PastClaimNotices(i));
    }
}
