using ZenviVia.FinanceCore;

namespace ZenviVia.Tests;

// Figures worked by hand from the 2026 tables in TaxYearTables.cs.
public class BusinessTaxTests
{
    [Fact]
    public void SCorpElectionComparesSeTaxWithFicaOnTheWageAndEachSidesQbi()
    {
        // Sole prop: SE tax 14,129.55, half 7,064.78; QBI capped at 20% of 76,835.22 = 15,367;
        // tax on 61,468.22 = 8,235.01 -> 22,364.56.
        // S-corp: FICA 2 x 3,825 = 7,650; pass-through 46,175, QBI 9,235; tax on 70,840 = 10,296.80 -> 17,946.80.
        var r = SCorpElectionMath.Compare(100_000m, 50_000m, false, FilingStatus.Single, 2026, 0m, 1_000m);
        Assert.Equal(22_364.56m, r.SoleProp.TotalTax);
        Assert.Equal(17_946.80m, r.SCorp.TotalTax);
        Assert.Equal(4_417.76m, r.GrossAnnualBenefit);
        Assert.Equal(3_417.76m, r.NetAnnualBenefit);
        Assert.Equal(-6_132m, r.QbiSwing);
    }

    [Fact]
    public void SoloKStacksDeferralEmployerShareAndTheSixtyToSixtyThreeCatchUp()
    {
        // Plan comp 100,000 - 7,064.78 = 92,935.22; employer 20% = 18,587.04; deferral 24,500; catch-up 11,250.
        var r = SelfEmployedRetirementMath.Compute(SelfEmployedEntity.SoleProprietor, 100_000m, 61, FilingStatus.Single, 2026, 0m, 0m);
        Assert.Equal(54_337.04m, r.SoloK.Total);
        Assert.Equal(18_587.04m, r.Sep.Total);
        var ex = Assert.Throws<ArgumentOutOfRangeException>(() =>
            SelfEmployedRetirementMath.Compute(SelfEmployedEntity.SCorporation, 100_000m, 45, FilingStatus.Single, 2026, 25_000m, 1_000m));
        Assert.Equal("existing403bServiceCatchUp", ex.ParamName);
    }

    [Fact]
    public void InstallmentsTakePaymentsEarliestFirstAndLeaveQ4TheCents()
    {
        DateTime[] due = [new(2026, 4, 15), new(2026, 6, 15), new(2026, 9, 15), new(2027, 1, 15)];
        EstimatedTaxPayment[] paid = [new(new(2026, 4, 10), 3_000m), new(new(2026, 6, 1), -200m), new(new(2026, 7, 1), 1_000m), new(new(2026, 12, 1), 500m)];
        // 10,000.02 / 4 = 2,500.01 (Q4 2,499.99); 4,000 paid by October covers Q1 and 1,499.99 of Q2.
        // The June reversal has nothing to offset in its quarter; the December payment is after asOf.
        var result = EstimatedTaxInstallmentMath.Build(2026, 10_000.02m, true, due, paid, new DateTime(2026, 10, 1));
        var rows = result.Value.Installments;
        Assert.Equal(2_499.99m, rows[3].RequiredDollars);
        Assert.Equal(0m, rows[0].RemainingDollars);
        Assert.Equal(1_000.02m, rows[1].RemainingDollars);
        Assert.Equal(1_000m, rows[2].PaidInPeriodDollars);
        Assert.Equal(2_500.01m, rows[2].RemainingDollars);
        Assert.Single(result.Warnings);
    }

    [Fact]
    public void APlanCannotMoveARetirementAgeAlreadyPassed()
    {
        var current = new RetirementInputs
        {
            HouseholdType = "single", PrimaryCurrentAge = 66, PrimaryRetirementAge = 65, PrimaryDeathAge = 85, PlanningAge = 85,
            PrimarySsClaimAge = 67, PrimarySsMonthly = 2_000m, OtherRetirement = 1_000_000m, AnnualSpendingToday = 40_000m,
        };
        var plan = new RetirementPlan { Id = "p", Name = "Later", Overrides = new(StringComparer.OrdinalIgnoreCase) { ["PrimaryRetirementAge"] = 70, ["AnnualSpendingTodayDollars"] = 50_000m } };
        var outcome = Assert.Single(RetirementPlanComparison.Compare(current, [plan], new Dictionary<int, decimal>(), 2026).Value.Outcomes);
        Assert.Equal(65, outcome.Effective.PrimaryRetirementAge);
        Assert.Equal(50_000m, outcome.Effective.AnnualSpendingToday);
        var held = Assert.Single(outcome.HeldOverrides);
        Assert.Equal((70m, 65m), (held.Requested, held.Used));
        // No volatility: every future earns 0%, and 1,000,000 plus Social Security covers 50,000 a year to 85.
        Assert.Equal(1m, outcome.SuccessProbability);
    }
}
