using System.Net;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>The home, setup, licence and data-safety pages, opened from the running app by an
/// unactivated user exploring the example household.</summary>
public class HomeAndDataSafetyPagesTests(AppFactory app) : IClassFixture<AppFactory>
{
    private void Explore()
    {
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
    }

    [Fact]
    public async Task OverviewShowsTheExampleHouseholdsFigures()
    {
        Explore();
        var response = await app.NoRedirectClient().GetAsync("/");
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, body[..Math.Min(body.Length, 3000)]);
        Assert.Contains("data-money-lens", body);
        Assert.Contains("Acme Joint Checking", body);
    }

    [Theory]
    [InlineData("/DataHealth")]
    [InlineData("/Backup")]
    [InlineData("/DataSecurity")]
    [InlineData("/RecoveryKey")]
    [InlineData("/Setup")]
    [InlineData("/Settings")]
    [InlineData("/Accept")]
    [InlineData("/Activate")]
    [InlineData("/License")]
    [InlineData("/Vault")]
    [InlineData("/TrustCenter")]
    [InlineData("/TakeYourData")]
    public async Task PageOpens(string path)
    {
        Explore();
        var response = await app.NoRedirectClient().GetAsync(path);
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {response.Headers.Location} {body[..Math.Min(body.Length, 1500)]}");
    }

    /// <summary>With no app-lock password set and nothing unfinished, these pages send the user on.</summary>
    [Theory]
    [InlineData("/Unlock", "/")]
    [InlineData("/HouseholdHandoff", "/Vault")]
    [InlineData("/SetAsideUnfinishedChange", "/RecoverAccounts")]
    [InlineData("/RestoreLockedData", "/")]
    [InlineData("/RestoreIncomplete", "/")]
    [InlineData("/RecoverMigration", "/")]
    public async Task PageWithNothingToDoSendsTheUserOn(string path, string to)
    {
        Explore();
        var response = await app.NoRedirectClient().GetAsync(path);
        Assert.Equal(to, response.Headers.Location?.OriginalString);
    }

    /// <summary>Behind the gate, on a new data folder: the home page's "Needs transaction history" signal snoozed from
    /// its rendered form stays hidden on the home page after /Actions is opened.</summary>
    [Fact]
    public async Task ASnoozeMadeOnTheHomePageStaysAfterActionsIsOpened()
    {
        using var own = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var (_, home, _) = await own.RunPage("/Index", "", cookies);
        await own.RunPage("/Index", "?handler=SnoozeSignal", cookies,
            new FormUrlEncodedContent(RenderedForm.Fields(home, "value=\"money:transactions:none\"")));

        await own.RunPage("/Actions", "", cookies);

        (_, home, _) = await own.RunPage("/Index", "", cookies);
        Assert.Equal("money:transactions:none", RenderedForm.Fields(home, "?handler=ShowSignal")["dismissalKey"]);
        Assert.DoesNotContain("?handler=SnoozeSignal", home);
    }
}
