/*
 * The tests call DataService's budget, goal, cash-flow, commitment and balance-transfer methods
 * directly. A few page models (GoalsModel, CashFlowModel, PersonalRecurringModel) are used without
 * a PageContext, and the budget form tests post through an AppFactory of their own. Each test
 * seeds its folder by writing CSV text, such as categories.csv or accounts.csv, and by appending
 * ledger rows, balances or transfers. It then reads back computed figures. Where a result depends
 * on the date, most calls pass today or asOf explicitly, so the figures do not move with the run
 * date.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The jobs of the planning pages that need the household's own data (explore mode shows only the
/// example household and refuses its writes): budget, goal, cash flow and the monthly close's
/// balance-transfer refresh, run on DataService as the start creates it and on the page models, on
/// a data folder of the test's own. Figures are worked by hand.
/// </summary>
public class PlanningPageRulesTests
{
    /// <summary>
    /// Each call creates a GUID-named folder under the temp path, so tests never share data files.
    /// DataService is pointed at it through the in-memory "DataFolder" setting.
    /// </summary>
    private static DataService OpenData() =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-pages-" + Guid.NewGuid().ToString("N"))).FullName
        }).Build());

    // A household with one grocery purchase of 120.50 in March 2026; the budget plan lists the
    // categories the household spends in.
    private static DataService WithGroceries(DataService data)
    {
        // Only one category is defined, Groceries with id 7 and IsIncome false, so spending under
        // id 7 counts as an expense.
        File.WriteAllText(Path.Combine(data.DataFolder, "categories.csv"),
            "CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes\n7,Groceries,,false,,,\n");
        // CategoryId 7 files the 120.50 under Groceries, so the budget plan has a Groceries line
        // to show.
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = 1, Amount = -120.50m, Payee = "Corner Grocery", CategoryId = 7 },
        ]);
        return data;
    }

    [Fact]
    public void ABudgetMonthIsSetAndItsProgressShown()
    {
        var data = WithGroceries(OpenData());
        var month = new DateTime(2026, 3, 1);
        // The line is built first to learn its Group, because the save input needs Group as well
        // as Category.
        var line = data.BuildMonthlyBudgetPlan(month, today: new DateTime(2026, 3, 20)).Lines.Single(l => l.Category == "Groceries");
        var saved = data.SaveMonthlyBudgetPlan(month, [new MonthlyBudgetInput { Category = line.Category, Group = line.Group, Target = 400m }]);
        Assert.True(saved.Success, saved.Message);

        var planned = data.BuildMonthlyBudgetPlan(month, today: new DateTime(2026, 3, 20)).Lines.Single(l => l.Category == line.Category);
        Assert.Equal(400m, planned.Target);
        Assert.Equal(120.50m, planned.Actual);
        // Remaining is Target less Actual: 400 - 120.50 = 279.50.
        Assert.Equal(279.50m, planned.Remaining);
    }

    /// <summary>Behind the gate: the month's plan form, posted as rendered with one target typed, saves the month.</summary>
    [Fact]
    public async Task TheBudgetFormAsRenderedSavesTheMonth()
    {
        using var app = new AppFactory();
        // The seed goes into the app's own DataService, so the page and the assertion read the
        // same folder.
        var data = WithGroceries(app.Services.GetRequiredService<DataService>());
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Budgets", "?month=2026-03", cookies);
        var fields = RenderedForm.Fields(page, "action=\"/Budgets?handler=Save\"");
        // The field whose value is "Groceries" names the row, and dropping ".Category" from its
        // key gives the prefix shared by that row's other fields.
        string row = fields.Single(f => f.Value == "Groceries").Key.Replace(".Category", "");
        fields[row + ".Target"] = "400";

        var (status, _, _) = await app.RunPage("/Budgets", "?handler=Save", cookies, new FormUrlEncodedContent(fields));

        // A successful save answers with a 302 redirect rather than rendering the page.
        Assert.Equal(302, status);
        Assert.Equal(400m, data.BuildMonthlyBudgetPlan(new DateTime(2026, 3, 1)).Lines.Single(l => l.Category == "Groceries").Target);
    }

    /// <summary>Behind the gate: a row set to roll over stays so when the month is saved again from the form as rendered.</summary>
    [Fact]
    public async Task ABudgetRowsRolloverIsKeptWhenTheMonthIsSavedAgain()
    {
        using var app = new AppFactory();
        var data = WithGroceries(app.Services.GetRequiredService<DataService>());
        var month = new DateTime(2026, 3, 1);
        // Rollover is set before the page renders. The form is then posted back untouched, so the
        // flag survives only if the rendered form carries it.
        data.SaveMonthlyBudgetPlan(month, [new MonthlyBudgetInput { Category = "Groceries", Group = data.BuildMonthlyBudgetPlan(month).Lines.Single(l => l.Category == "Groceries").Group, Target = 400m, Rollover = true }]);
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Budgets", "?month=2026-03", cookies);

        await app.RunPage("/Budgets", "?handler=Save", cookies, new FormUrlEncodedContent(RenderedForm.Fields(page, "action=\"/Budgets?handler=Save\"")));

        Assert.True(data.BuildMonthlyBudgetPlan(month).Lines.Single(l => l.Category == "Groceries").Rollover);
    }

    [Fact]
    public void ANegativeBudgetIsRefusedAndNothingIsSaved()
    {
        var data = WithGroceries(OpenData());
        var month = new DateTime(2026, 3, 1);
        var line = data.BuildMonthlyBudgetPlan(month).Lines.Single(l => l.Category == "Groceries");

        // A target of -5 falls below the allowed range, so the whole save is refused.
        var saved = data.SaveMonthlyBudgetPlan(month, [new MonthlyBudgetInput { Category = line.Category, Group = line.Group, Target = -5m }]);

        Assert.False(saved.Success);
        Assert.Contains("needs a target between $0", saved.Message);
        // HasExplicitPlan is false, so nothing was stored for March.
        Assert.False(data.BuildMonthlyBudgetPlan(month).HasExplicitPlan);
    }

    [Fact]
    public void AGoalIsAddedAndATargetOfZeroIsRefused()
    {
        var data = OpenData();
        // A zero target is refused before anything is written; the goal list stays empty.
        var refused = new GoalsModel(data) { NewName = "Emergency fund", NewTargetAmount = 0m, NewAccountIds = [3] };
        refused.OnPostAdd();
        Assert.Equal("⚠ Target amount must be greater than zero.", refused.Toast);
        Assert.Empty(data.LoadGoals());

        // The name arrives with spaces around it. The account ids hold a duplicate 3 and a 0, and
        // the starting offset is 500.
        var page = new GoalsModel(data) { NewName = " Emergency fund ", NewTargetAmount = 15_000m, NewAccountIds = [3, 3, 0], NewStartingOffset = 500m };
        page.OnPostAdd();

        var goal = Assert.Single(data.LoadGoals());
        // The name is trimmed, and with no type given the goal is stored as "Savings".
        Assert.Equal(("Emergency fund", "Savings", 15_000m, 500m), (goal.Name, goal.Type, goal.TargetAmount, goal.StartingOffset));
        // The duplicate 3 and the 0 are dropped, leaving the single linked account 3.
        Assert.Equal([3], goal.LinkedAccountIds);
    }

    [Fact]
    public void AGoalsMonthlyPaceIsItsTrailingThreeMonthsOfDepositsPerMonth()
    {
        var data = OpenData();
        File.WriteAllText(Path.Combine(data.DataFolder, "accounts.csv"),
            "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,High-Yield Savings,Bank,Liquid,Savings,Joint,1234,4.00%,2020-01-01,,false,\n");
        // The four readings fall on the first of September to December 2026, rising 300 each
        // month; the last, 1,900, is where the goal stands.
        data.AppendAccountBalances(new[] { 1000m, 1300m, 1600m, 1900m }.Select((b, i) => new AccountBalance { AccountId = 1, AsOfDate = new DateTime(2026, 9 + i, 1), Balance = b }));
        // The three 300 deposits fall on 1 October, 1 November and 1 December, all inside the
        // three months before the 13 December asOf.
        data.AppendLedgerTransactions(new[] { 10, 11, 12 }.Select(m => new LedgerTransaction { Date = new DateTime(2026, m, 1), AccountId = 1, Amount = 300m, Payee = "Transfer in" }));
        // The goal needs 5,000 by 30 June 2027. It was created before any of the data, so none of
        // it is cut off by the goal's start.
        data.SaveGoal(new Goal { Name = "House fund", LinkedAccountIds = [1], TargetAmount = 5_000m, TargetDate = new DateTime(2027, 6, 30), CreatedAt = new DateTime(2026, 1, 1) });

        var goal = Assert.Single(data.ComputeGoalProgresses(asOf: new DateTime(2026, 12, 13)));
        // 900 deposited over the trailing three months is 300 a month, the account counted once;
        // 3,100 to go over six months needs 516.67, so the goal is behind.
        Assert.Equal(300m, goal.MonthlyPace);
        // The 6 months from 13 December to 30 June cover 5,000 - 1,900 = 3,100, which is 3,100 / 6
        // = 516.67 a month. The pace of 300 is below that.
        Assert.Equal(516.67m, Math.Round(goal.MonthlyRequired, 2));
        Assert.False(goal.IsOnTrack);
    }

    /// <summary>A goal on one savings account whose pace is three +300 transfers in reads 300 a month,
    /// and its note does not say pace leaves out some of its transactions: a one-account goal counts
    /// its transfers, so the balance cap is not engaged.</summary>
    [Fact]
    public void AOneAccountGoalPacedByTransfersInReadsThemWithNoCap()
    {
        var data = OpenData();
        File.WriteAllText(Path.Combine(data.DataFolder, "accounts.csv"),
            "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,High-Yield Savings,Bank,Liquid,Savings,Joint,1234,4.00%,2020-01-01,,false,\n");
        // The transfers below are filed under category 9, Transfer, which the pace still counts
        // for a one-account goal.
        File.WriteAllText(Path.Combine(data.DataFolder, "categories.csv"),
            "CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes\n9,Transfer,,false,,,\n");
        // There are only two readings, 15 September and 1 December, and the 900 rise between them
        // matches the three transfers.
        data.AppendAccountBalances([
            new AccountBalance { AccountId = 1, AsOfDate = new DateTime(2026, 9, 15), Balance = 1000m },
            new AccountBalance { AccountId = 1, AsOfDate = new DateTime(2026, 12, 1), Balance = 1900m },
        ]);
        // The three transfers fall between the two balance readings, which rose by their 900.
        data.AppendLedgerTransactions(new[] { new DateTime(2026, 10, 1), new DateTime(2026, 11, 1), new DateTime(2026, 11, 20) }
            .Select(d => new LedgerTransaction { Date = d, AccountId = 1, Amount = 300m, Payee = "Transfer from checking", CategoryId = 9 }));
        data.SaveGoal(new Goal { Name = "House fund", LinkedAccountIds = [1], TargetAmount = 5_000m, TargetDate = new DateTime(2027, 6, 30), CreatedAt = new DateTime(2026, 1, 1) });

        var goal = Assert.Single(data.ComputeGoalProgresses(asOf: new DateTime(2026, 12, 13)));
        Assert.Equal(300m, goal.MonthlyPace);
        Assert.DoesNotContain("leaves out", goal.BalancePaceNote);
    }

    [Fact]
    public void AMonthlyCloseSharesTheCardBalanceAcrossItsTransfersByAmount()
    {
        var data = OpenData();
        data.SaveBalanceTransfer(new BalanceTransfer { ToCardLast4 = "4321", ToCardName = "Blue Card", Amount = 3_000m, TransferDate = new DateTime(2026, 1, 5), PromoEndDate = new DateTime(2027, 1, 5) });
        data.SaveBalanceTransfer(new BalanceTransfer { ToCardLast4 = "4321", ToCardName = "Blue Card", Amount = 1_000m, TransferDate = new DateTime(2026, 2, 5), PromoEndDate = new DateTime(2027, 2, 5) });
        data.SaveBalanceTransfer(new BalanceTransfer { ToCardLast4 = "9999", ToCardName = "Green Card", Amount = 500m, TransferDate = new DateTime(2026, 2, 5), PromoEndDate = new DateTime(2027, 2, 5) });

        // Only the transfers on last four 4321 share the new 2,000 balance; the Green Card
        // transfer on 9999 is left as saved.
        data.RefreshBalanceTransferBalancesForCard("4321", 2_000m, "balance-transfers.csv", "Blue Card");

        // 2,000 shared 3:1 by amount: 1,500 and 500; the other card's transfer keeps its 500.
        var balances = data.LoadBalanceTransfers(wholeHousehold: true).Where(b => b.BTId > 0).OrderBy(b => b.BTId).Select(b => b.CurrentBalance);
        Assert.Equal([1_500m, 500m, 500m], balances);
    }

    [Fact]
    public void CashFlowAveragesTheHouseholdsWholeMonths()
    {
        var data = OpenData();
        // Salary, id 1, is marked IsIncome true, so payroll counts as income and Groceries, id 7,
        // as spending.
        File.WriteAllText(Path.Combine(data.DataFolder, "categories.csv"),
            "CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes\n1,Salary,,true,,,\n7,Groceries,,false,,,\n");
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 3, 1), AccountId = 1, Amount = 3_000m, Payee = "Payroll", CategoryId = 1 },
            new LedgerTransaction { Date = new DateTime(2026, 3, 9), AccountId = 1, Amount = -1_000m, Payee = "Corner Grocery", CategoryId = 7 },
            new LedgerTransaction { Date = new DateTime(2026, 4, 1), AccountId = 1, Amount = 3_000m, Payee = "Payroll", CategoryId = 1 },
            new LedgerTransaction { Date = new DateTime(2026, 4, 9), AccountId = 1, Amount = -1_400m, Payee = "Corner Grocery", CategoryId = 7 },
            new LedgerTransaction { Date = new DateTime(2026, 5, 1), AccountId = 1, Amount = 3_000m, Payee = "Payroll", CategoryId = 1 },
            new LedgerTransaction { Date = new DateTime(2026, 5, 9), AccountId = 1, Amount = -1_300m, Payee = "Corner Grocery", CategoryId = 7 },
        ]);

        // The 24-month window takes in all three seeded months, March to May 2026.
        var page = new CashFlowModel(data) { View = "actual", Scope = "Personal", Months = 24 };
        page.OnGet();

        // Each month's income less spending, and the three whole months averaged:
        // spending (1,000 + 1,400 + 1,300) / 3 = 1,233.33, net 3,000 - 1,233.33 = 1,766.67.
        Assert.Equal([2_000m, 1_600m, 1_700m], page.MonthlyRows.Select(r => r.Net));
        Assert.Equal(3, page.AverageMonthsCount);
        Assert.Equal(3_000m, page.AvgIncome);
        Assert.Equal(1_233.33m, page.AvgSpending, 2);
        Assert.Equal(1_766.67m, page.AvgNet, 2);
    }

    [Fact]
    public void AnInstalledCommitmentLandsOnlyOnAChargeToItsProvider()
    {
        var data = OpenData();
        // A 500 commitment to "Vanguard" is installed from 1 March 2026. The tracker below looks
        // for a charge that proves it landed.
        data.InstallCashFlowCommitment(500m, "Vanguard", "", new DateTime(2026, 3, 1));
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 3, 3), AccountId = 1, Amount = -500m, Payee = "Oak Street Rentals" },
        ]);

        // Rent of the same amount is no evidence that the transfer to Vanguard landed.
        Assert.Null(data.GetCashFlowCommitmentTracker(new DateTime(2026, 3, 31)).Match);

        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 3, 10), AccountId = 1, Amount = -500m, Payee = "VANGUARD ACH" },
        ]);
        // The charge's payee "VANGUARD ACH" holds the provider name in other letter case, and this
        // 10 March charge is the one matched.
        var match = data.GetCashFlowCommitmentTracker(new DateTime(2026, 3, 31)).Match;
        Assert.NotNull(match);
        Assert.Equal(new DateTime(2026, 3, 10), match.Date);
    }

    [Fact]
    public void ARecurringPlanItemIsSavedAtItsMonthlyEquivalent()
    {
        var data = OpenData();
        var form = new PersonalRecurringModel(data);
        // The first read supplies the plan's Version. The save below passes it back, so the save
        // is checked against the plan as it was read.
        form.OnGet();

        var page = new PersonalRecurringModel(data)
        {
            Version = form.Version,
            Input = new PersonalRecurringInput { Item = "Gym", Amount = 120m, Frequency = "Quarterly", Category = "Health" },
        };
        page.OnPostSave();

        // 120 a quarter is 40 a month.
        Assert.Contains("Gym: ", page.Toast);
        Assert.Contains("40.00 per month in your recurring plan.", page.Toast);
        // A new model rereads the stored plan: one row whose monthly amount is 120 / 3 = 40.
        var reread = new PersonalRecurringModel(data);
        reread.OnGet();
        Assert.Equal(40m, Assert.Single(reread.Plan.Rows).Monthly);
    }
}
