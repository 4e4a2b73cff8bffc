using Microsoft.Extensions.Configuration;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The budget, goal and tax-calculator jobs of the planning pages, run on the page models over a
/// DataService as the start creates it, on a data folder of the test's own. Figures are worked by hand.
/// </summary>
public class PlanningPageRulesTests
{
    private static DataService OpenData() =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-pages-" + Guid.NewGuid().ToString("N"))).FullName
        }).Build());

    // A household with one grocery purchase of 120.50 in March 2026; the budget plan lists the
    // categories the household spends in.
    private static DataService WithGroceries(DataService data)
    {
        File.WriteAllText(Path.Combine(data.DataFolder, "categories.csv"),
            "CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes\n7,Groceries,,false,,,\n");
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = 1, Amount = -120.50m, Payee = "Corner Grocery", CategoryId = 7 },
        ]);
        return data;
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    private static readonly TimeProvider In2026 = new FixedClock(new DateTimeOffset(2026, 6, 15, 12, 0, 0, TimeSpan.Zero));

    [Fact]
    public void ABudgetMonthIsSetAndItsProgressShown()
    {
        var data = WithGroceries(OpenData());
        var month = new DateTime(2026, 3, 1);
        var line = data.BuildMonthlyBudgetPlan(month, today: new DateTime(2026, 3, 20)).Lines.Single(l => l.Category == "Groceries");
        var saved = data.SaveMonthlyBudgetPlan(month, [new MonthlyBudgetInput { Category = line.Category, Group = line.Group, Target = 400m }]);
        Assert.True(saved.Success, saved.Message);

        var planned = data.BuildMonthlyBudgetPlan(month, today: new DateTime(2026, 3, 20)).Lines.Single(l => l.Category == line.Category);
        Assert.Equal(400m, planned.Target);
        Assert.Equal(120.50m, planned.Actual);
        Assert.Equal(279.50m, planned.Remaining);
    }

    [Fact]
    public void ANegativeBudgetIsRefusedAndNothingIsSaved()
    {
        var data = WithGroceries(OpenData());
        var month = new DateTime(2026, 3, 1);
        var line = data.BuildMonthlyBudgetPlan(month).Lines.Single(l => l.Category == "Groceries");

        var saved = data.SaveMonthlyBudgetPlan(month, [new MonthlyBudgetInput { Category = line.Category, Group = line.Group, Target = -5m }]);

        Assert.False(saved.Success);
        Assert.Contains("needs a target between $0", saved.Message);
        Assert.False(data.BuildMonthlyBudgetPlan(month).HasExplicitPlan);
    }

    [Fact]
    public void SCorpComparesSelfEmploymentTaxWithPayrollTaxOnTheWage()
    {
        var page = new SCorpModel(OpenData(), In2026) { Profit = 100_000m, Wage = 40_000m, IsSstbAnswered = true };
        page.OnGet();

        // Schedule SE: 100,000 x 92.35% = 92,350 x 15.3% = 14,129.55. Payroll: 40,000 x 15.3% = 6,120;
        // the distribution is what is left after the wage and the employer's 7.65% (3,060): 56,940.
        Assert.Equal(14_129.55m, page.Result.SoleProp.PayrollTax, 0);
        Assert.Equal(6_120m, page.Result.SCorp.PayrollTax, 0);
        Assert.Equal(56_940m, page.Result.Distribution);
    }

    [Fact]
    public void BackdoorRothTaxesTheConversionProRata()
    {
        var page = new BackdoorRothModel(OpenData())
        {
            Contribution = 7_000m, YearEndValue = 93_000m, ConversionAmount = 7_000m,
        };
        page.OnGet();

        // Basis 7,000 over 93,000 + 7,000 = 7%, so 490 of the 7,000 conversion is tax-free and 6,510 taxable.
        Assert.NotNull(page.Result);
        Assert.Equal(0.07m, page.Result.Value.NontaxableFraction, 3);
        Assert.Equal(6_510m, page.Result.Value.TaxableConversion, 0);
    }

    [Fact]
    public void AGoalIsAddedAndATargetOfZeroIsRefused()
    {
        var data = OpenData();
        var refused = new GoalsModel(data) { NewName = "Emergency fund", NewTargetAmount = 0m, NewAccountIds = [3] };
        refused.OnPostAdd();
        Assert.Equal("⚠ Target amount must be greater than zero.", refused.Toast);
        Assert.Empty(data.LoadGoals());

        var page = new GoalsModel(data) { NewName = " Emergency fund ", NewTargetAmount = 15_000m, NewAccountIds = [3, 3, 0], NewStartingOffset = 500m };
        page.OnPostAdd();

        var goal = Assert.Single(data.LoadGoals());
        Assert.Equal(("Emergency fund", "Savings", 15_000m, 500m), (goal.Name, goal.Type, goal.TargetAmount, goal.StartingOffset));
        Assert.Equal([3], goal.LinkedAccountIds);
    }

    [Fact]
    public void HsaRoomIsTheYearsFamilyLimitPlusCatchUpLessWhatWentIn()
    {
        var page = new HsaModel(OpenData()) { Coverage = "family", Age = 56, AlreadyContributed = 2_000m };
        page.OnGet();

        // 2026 family limit 8,750 plus the 55+ catch-up of 1,000 is 9,750; 2,000 already in leaves 7,750.
        Assert.Equal(9_750m, page.Result.MaxContribution);
        Assert.Equal(7_750m, page.Result.RemainingRoom);
    }

    [Fact]
    public void Solo401kStacksTheDeferralOnTheEmployerShareOfTheWage()
    {
        var page = new Solo401kModel(OpenData(), In2026) { Entity = "scorp", Age = 40, CompInput = 100_000m };
        page.OnGet();

        // S-corp: 2026 deferral limit 24,500 plus 25% of a 100,000 wage (25,000) = 49,500.
        Assert.NotNull(page.Result);
        Assert.Equal(24_500m, page.Result.SoloK.EmployeeDeferral);
        Assert.Equal(25_000m, page.Result.SoloK.EmployerContribution);
        Assert.Equal(49_500m, page.Result.SoloK.Total);
    }
}
