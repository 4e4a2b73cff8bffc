using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.FinanceCore;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The planning reads over the example household an unactivated user explores (credit health, fire
/// drills, readiness, insurance), and the jobs that need the household's own data (a tax document,
/// the retirement plan run, saved and compared) on the page models over a data folder of the
/// test's own. Figures are worked by hand.
/// </summary>
public class PlanningReadsTests(AppFactory app) : IClassFixture<AppFactory>
{
    private async Task<string> Explore(string path)
    {
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
        var response = await app.NoRedirectClient().GetAsync(path);
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {body}");
        return body;
    }

    private static DataService OpenData() =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-reads-" + Guid.NewGuid().ToString("N"))).FullName
        }).Build());

    [Fact]
    public async Task CreditHealthShowsTheCardUtilization()
    {
        // The example card: 1,467.05 of a 15,000 limit = 9.78%, shown to one place.
        var body = await Explore("/CreditHealth");
        Assert.Contains("9.8%", body);
    }

    [Fact]
    public async Task FireDrillsModelTheHouseholdsCushionAgainstItsPlan()
    {
        // Checking 14,920.59 + savings 22,899.08 = 37,820; income 2 x 2,480 + 2 x 1,860 = 8,680 a month.
        // Two months of 4,965 planned out plus the 300 floor is 10,230, leaving 27,590 after the pause.
        var body = (await Explore("/FireDrills")).Replace(",", "");
        Assert.Contains("<strong class=\"stat-card__value\">$37820</strong>", body);
        Assert.Contains("<strong class=\"stat-card__value\">$8680</strong>", body);
        Assert.Contains("All planned income pauses for 60 days", body);
        Assert.Contains("$10230", body);
        Assert.Contains("$27590", body);
    }

    [Fact]
    public async Task ReadinessScoresTheAreasThatCount()
    {
        // Six strong areas of the seven that are not optional: 6 / 7 = 86%.
        var body = await Explore("/Readiness");
        Assert.Contains("<dt>Strong Count</dt><dd>6</dd>", body);
        Assert.Contains("<dt>Coverage Percent</dt><dd>86</dd>", body);
    }

    [Fact]
    public async Task InsuranceShowsTheLifeCoverageGapForTheTypedNeeds()
    {
        // Need 80,000 x 10 + 50,000 debts + 20,000 goals = 870,000; resources 30,000 + 500,000 = 530,000.
        var body = await Explore("/Insurance?GapIncome=80000&GapYears=10&GapDebts=50000&GapGoals=20000&GapAssets=30000&GapExistingLife=500000");
        Assert.Contains("870,000", body);
        Assert.Contains("340,000", body);
    }

    [Fact]
    public async Task TheRetirementFormPostedAsRenderedSavesAPlanThatNamesNoState()
    {
        // The example household names no state; its plan form, posted as shown with spending of 60,000, saves.
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        var client = own.NoRedirectClient();
        var fields = RenderedForm.Fields(await client.GetStringAsync("/Retirement"), "name=\"Inputs.AnnualSpendingToday\"");
        fields["Inputs.AnnualSpendingToday"] = "60000";

        var saved = await client.PostAsync("/Retirement", new FormUrlEncodedContent(fields));

        Assert.Equal("/Retirement", saved.Headers.Location?.OriginalString);
        Assert.Equal(60_000m, data.LoadRetirementInputs().AnnualSpendingToday);
    }

    [Fact]
    public async Task RenamingAGoalFromItsEditFormKeepsItsTargetDateAndNotes()
    {
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        var goal = data.LoadGoals().First(g => g.TargetDate is not null && g.Notes.Length > 0);
        var client = own.NoRedirectClient();
        var fields = RenderedForm.Fields(await client.GetStringAsync($"/Goals?edit={goal.GoalId}"), "action=\"/Goals?handler=Edit\"");
        fields["EditName"] = "Rainy-day fund";

        await client.PostAsync("/Goals?handler=Edit", new FormUrlEncodedContent(fields));

        var saved = data.LoadGoals().Single(g => g.GoalId == goal.GoalId);
        Assert.Equal(("Rainy-day fund", goal.TargetDate, goal.TargetAmount, goal.Notes), (saved.Name, saved.TargetDate, saved.TargetAmount, saved.Notes));
    }

    /// <summary>Exploring, a saved report made from /Reports' rendered form for the paycheck category with the
    /// year-to-date window (chosen where the form offers it) matches that year's paycheck rows, not this month's.</summary>
    [Fact]
    public async Task ASavedReportWithAYearWindowMatchesThatYearsRows()
    {
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        var client = own.NoRedirectClient();
        string page = await client.GetStringAsync("/Reports");
        var fields = RenderedForm.Fields(page, "action=\"/Reports?handler=SaveReport\"");
        (fields["SavedReportInput.Name"], fields["SavedReportInput.Category"]) = ("Paychecks", "Personal Income:Paycheck");
        if (page.Contains("<select name=\"SavedReportInput.DateRange\">")) fields["SavedReportInput.DateRange"] = "year-to-date";

        await client.PostAsync("/Reports?handler=SaveReport", new FormUrlEncodedContent(fields));

        var today = DateTime.Today;
        int yearRows = data.LoadTransactions().Count(t => t.Category == "Personal Income:Paycheck" && t.Date.Year == today.Year && t.Date <= today);
        var card = Regex.Match(await client.GetStringAsync("/Reports"), ">Paychecks</a></td>(?:<td>[^<]*</td>)*?<td>(\\d+)</td>");
        Assert.Equal(yearRows.ToString(), card.Groups[1].Value);
    }

    /// <summary>A saved report edited by its id under the name of a newer report is the one updated; the newer report stays.</summary>
    [Fact]
    public void ASavedReportEditedByIdUnderANewerReportsNameUpdatesItself()
    {
        var data = OpenData();
        var first = data.SaveReport(new SavedReportDraft { Name = "Groceries", Q = "market" }, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Report!;
        var second = data.SaveReport(new SavedReportDraft { Name = "Dining", Q = "cafe" }, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc)).Report!;

        Assert.True(data.SaveReport(new SavedReportDraft { Id = first.Id, Name = "Dining", Q = "bistro" }, new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc)).Success);

        var reports = data.LoadSavedReports();
        Assert.Equal("bistro", reports.Single(r => r.Id == first.Id).Q);
        Assert.Equal("cafe", reports.Single(r => r.Id == second.Id).Q);
    }

    /// <summary>Behind the gate: a policy typed with only its provider, optional boxes left blank, is added.</summary>
    [Fact]
    public async Task APolicyWithItsOptionalBoxesBlankIsAdded()
    {
        using var own = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await own.RunPage("/Insurance", "", cookies);
        var fields = RenderedForm.Fields(page, "action=\"/Insurance?handler=Save\"");
        fields["Form.Provider"] = "Harbor Mutual";

        var (status, _, _) = await own.RunPage("/Insurance", "?handler=Save", cookies, new FormUrlEncodedContent(fields));

        Assert.Equal(302, status);
        var policy = Assert.Single(own.Services.GetRequiredService<DataService>().GetInsuranceInventory().Policies);
        Assert.Equal(("Harbor Mutual", ""), (policy.Provider, policy.Notes));
    }

    /// <summary>Behind the gate: a document without a name is refused; named, with its optional boxes blank, it is stored and listed.</summary>
    [Fact]
    public async Task ATaxDocumentIsStoredAndListedAndOneWithoutANameIsRefused()
    {
        using var own = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await own.RunPage("/TaxDocuments", "", cookies);
        var fields = RenderedForm.Fields(page, "action=\"/TaxDocuments?handler=Save\"");
        var (_, refused, _) = await own.RunPage("/TaxDocuments", "?handler=Save", cookies, new FormUrlEncodedContent(fields));
        Assert.Contains("Check the highlighted fields and try again.", refused);

        fields["Form.Name"] = "W-2 Brightline Robotics";
        var (status, _, _) = await own.RunPage("/TaxDocuments", "?handler=Save", cookies, new FormUrlEncodedContent(fields));

        Assert.Equal(302, status);
        var (_, listed, _) = await own.RunPage("/TaxDocuments", $"?year={fields["Form.TaxYear"]}");
        Assert.Contains("W-2 Brightline Robotics", listed);
    }

    [Fact]
    public void WhenACouplesFundsRunOutIsNamedByItsCalendarYear()
    {
        // A couple of 42 and 40 with 100,000, spending 80,000 a year from retirement at 60 and no income.
        var data = OpenData();
        data.SaveRetirementInputs(new RetirementInputs
        {
            PrimaryBirthDate = DateTime.Today.AddYears(-42).AddDays(-30), SpouseBirthDate = DateTime.Today.AddYears(-40).AddDays(-30),
            PrimaryRetirementAge = 60, SpouseRetirementAge = 60, PlanningAge = 95, Primary401kBalance = 100_000m,
            AnnualSpendingToday = 80_000m, PrimarySsMonthly = 0m, SpouseSsMonthly = 0m,
        });
        new ComparePlansModel(data).OnPostSave("As saved");
        var compare = new ComparePlansModel(data) { Selected = [ComparePlansModel.CurrentInputsId, data.LoadRetirementPlans()[0].Id] };
        compare.OnGet();

        var outcome = compare.Comparison!.Value.Outcomes[0];
        int age = outcome.DepletionAge!.Value;
        Assert.Equal($"{age} (Primary) / {age - 2} (Spouse) in {DateTime.Today.Year + age - 42}", ComparePlansModel.DepletionText(outcome));
    }

    [Fact]
    public void TheRetirementPlanRunsSavesAndComparesAndAnAgeOutOfRangeIsHeldToTheAllowedRange()
    {
        // A single 60-year-old already retired with 100,000, no contributions, spending or benefits,
        // planning to 61: two projection years, so every start year from 1928 to 2023 replays.
        var data = OpenData();
        var inputs = new RetirementInputs
        {
            HouseholdType = "single", PrimaryBirthDate = DateTime.Today.AddYears(-60).AddDays(-30), PrimaryRetirementAge = 60,
            PlanningAge = 61, Primary401kBalance = 100_000m, PrimaryAnnualContribution = 0m, AnnualSpendingToday = 0m,
            PrimarySsMonthly = 0m, PrimarySsClaimAge = 67, PrimaryPensionMonthly = 0m, Inflation = 0m,
        };
        data.SaveRetirementInputs(inputs);

        var run = new RetirementModel(data, new BiggestLeverService(data)) { BacktestStocksPct = 100m, BacktestStocksRetPct = 100m };
        run.OnGet();
        // Nothing is spent, so no trial runs out; all stocks from 1928: 100,000 x 1.4381 x 0.9170 = 131,873.77.
        Assert.True(run.MonteCarlo.Trials > 0);
        Assert.Equal(1m, run.MonteCarlo.SuccessProbability);
        Assert.Equal(96, run.Backtest!.Value.CohortCount);
        Assert.Equal(131_873.77m, run.Backtest.Value.Cohorts[0].FinalRealBalance, 2);

        // Plans are compared once the household spends something.
        inputs.AnnualSpendingToday = 40_000m;
        data.SaveRetirementInputs(inputs);
        new ComparePlansModel(data).OnPostSave("Retire at 62");
        var plan = Assert.Single(data.LoadRetirementPlans());
        new ComparePlansModel(data).OnPostUpdate(plan.Id, new Dictionary<string, string> { ["PrimaryRetirementAge"] = "95" });
        // 95 is past the oldest retirement age a plan takes (80), so the plan holds 80.
        Assert.Equal(80m, Assert.Single(data.LoadRetirementPlans()).Overrides["PrimaryRetirementAge"]);

        var compare = new ComparePlansModel(data) { Selected = [ComparePlansModel.CurrentInputsId, plan.Id] };
        compare.OnGet();
        Assert.NotNull(compare.Comparison);
    }

    /// <summary>Behind the gate: a plan saved from the rendered form, then updated from its rendered Update form with
    /// a retirement age already past typed (30 at 42), is refused and keeps its stored values.</summary>
    [Fact]
    public async Task APlanUpdatedWithAPastRetirementAgeIsRefusedAndKeepsItsValues()
    {
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        data.SaveRetirementInputs(new RetirementInputs
        {
            HouseholdType = "single", PrimaryBirthDate = DateTime.Today.AddYears(-42).AddDays(-30), PrimaryRetirementAge = 65,
            PlanningAge = 95, Primary401kBalance = 300_000m, AnnualSpendingToday = 60_000m,
        });
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await own.RunPage("/ComparePlans", "", cookies);
        var save = RenderedForm.Fields(page, "action=\"/ComparePlans?handler=Save\"");
        save["name"] = "Retire early";
        await own.RunPage("/ComparePlans", "?handler=Save", cookies, new FormUrlEncodedContent(save));
        var stored = Assert.Single(data.LoadRetirementPlans()).Overrides.ToDictionary();
        (_, page, _) = await own.RunPage("/ComparePlans", "", cookies);
        var update = RenderedForm.Fields(page, "action=\"/ComparePlans?handler=Update\"");
        update["fields[PrimaryRetirementAge]"] = "30";

        await own.RunPage("/ComparePlans", "?handler=Update", cookies, new FormUrlEncodedContent(update));

        (_, page, _) = await own.RunPage("/ComparePlans", "", cookies);
        Assert.Contains("A saved plan cannot change retirement decisions in the past.", page);
        Assert.Equal(stored, Assert.Single(data.LoadRetirementPlans()).Overrides.ToDictionary());
    }
}
