/*
 * Drives the /Retirement plan form the way a browser would. Each test starts an isolated explore
 * session on the example household, reads the rendered page, changes only the fields a user would
 * touch, posts the form back, and checks what DataService then loads. SaveAsRendered is the shared
 * round trip. Because it asserts a redirect to /Retirement, any post that does not redirect back
 * fails the test.
 */
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.FinanceCore;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Exploring the example household (Alex: estimate 3,150; Jordan, born 1986-09-03: retires at 63, lives to
/// 92, estimate 2,680), the /Retirement plan form posted as rendered, with only what a user changes.</summary>
public class RetirementSocialSecurityFormTests
{
    /// <summary>
    /// Picks the plan form out of the page's forms, since RenderedForm takes the first form whose
    /// markup contains this field name.
    /// </summary>
    private const string PlanForm = "name=\"Inputs.AnnualSpendingToday\"";

    private static async Task SaveAsRendered(HttpClient client, Action<string, Dictionary<string, string>> change)
    {
        string page = await client.GetStringAsync("/Retirement");
        var fields = RenderedForm.Fields(page, PlanForm);
        // The page is passed along so a change can depend on which controls were rendered, as the
        // untick step does.
        change(page, fields);
        var saved = await client.PostAsync("/Retirement", new FormUrlEncodedContent(fields));
        Assert.Equal("/Retirement", saved.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task AHouseholdThatUnticksAlreadyReceivingGetsItsEstimateBack()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        var client = app.NoRedirectClient();
        const string receiving = "Inputs.PrimarySsAlreadyReceiving";
        await SaveAsRendered(client, (_, f) => f[receiving] = "true");
        // Once "already receiving" is saved, the assessment reports that no estimate can be made,
        // which is the state the untick must undo.
        Assert.False(SocialSecurityInputValidation.Assess(data.LoadRetirementInputs()).CanEstimate);

        // Unticked: the rendered control's "No" where it offers one; an unticked box posts nothing.
        await SaveAsRendered(client, (page, f) =>
        {
            f.Remove(receiving);
            if (page.Contains("<option value=\"false\">No</option>")) f[receiving] = "false";
        });

        var inputs = data.LoadRetirementInputs();
        Assert.False(inputs.PrimarySsAlreadyReceiving);
        Assert.True(SocialSecurityInputValidation.Assess(inputs).CanEstimate);
        Assert.Equal(3_150m, inputs.PrimarySsMonthly);
    }

    [Fact]
    public async Task ASpouseIsKeptThroughASwitchToSingleAndBack()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        var client = app.NoRedirectClient();

        // These are two separate round trips, so the second post starts from the form as rendered
        // for a single household. The spouse values must come through a save in which the
        // household is single.
        await SaveAsRendered(client, (_, f) => f["Inputs.HouseholdType"] = "single");
        await SaveAsRendered(client, (_, f) => f["Inputs.HouseholdType"] = "joint");

        var inputs = data.LoadRetirementInputs();
        Assert.Equal((63, 92, 2_680m, new DateTime(1986, 9, 3)),
            (inputs.SpouseRetirementAge, inputs.SpouseDeathAge, inputs.SpouseSsMonthly, inputs.SpouseBirthDate));
    }

    /// <summary>The example household has no filing status saved; its plan saved from the rendered form with only
    /// spending typed leaves the filing status unchosen.</summary>
    [Fact]
    public async Task APlanSavedWithOnlySpendingTypedLeavesTheFilingStatusUnchosen()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        // This is checked before the save so the final assert shows the save chose nothing, not
        // that the value was unset from the start.
        Assert.False(data.LoadAccountantTaxContext().FilingStatusChosen);

        await SaveAsRendered(app.NoRedirectClient(), (_, f) => f["Inputs.AnnualSpendingToday"] = "60000");

        Assert.Equal(60_000m, data.LoadRetirementInputs().AnnualSpendingToday);
        Assert.False(data.LoadAccountantTaxContext().FilingStatusChosen);
    }
}
