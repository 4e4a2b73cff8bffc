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

    /// <summary>An unactivated user's first request, its redirects followed, ends on the hold's own page, opened: a
    /// held migration (its record unreadable) from the home page, again with an app password set, and an interrupted
    /// account merge from Take Your Data, which the activation gate lets through; that page's Set Aside, posted as
    /// rendered, is served and lifts the hold, while a money page still asks for activation.</summary>
    [Fact]
    public async Task AHoldsOwnPageOpensForAnUnactivatedUser()
    {
        using var held = new AppFactory();
        Directory.CreateDirectory(held.DataFolder);
        File.WriteAllText(Path.Combine(held.DataFolder, "schema-v1-migration.json"), "not a record");
        Assert.Equal("/RecoverMigration", await Landing(held.NoRedirectClient(), "/"));
        var cookies = new Dictionary<string, string>();
        var setup = RenderedForm.Fields((await held.RunPage("/License", cookies: cookies)).Body, "action=\"/Unlock?handler=Setup\"");
        (setup["password"], setup["confirm"]) = ("correct horse", "correct horse");
        await held.RunPage("/Unlock", "?handler=Setup", cookies, new FormUrlEncodedContent(setup));
        using var locked = held.WithWebHostBuilder(_ => { });
        Assert.True(locked.Services.GetRequiredService<LockService>() is { IsConfigured: true, IsLocked: true });
        Assert.Equal("/RecoverMigration", await Landing(locked.CreateClient(new() { AllowAutoRedirect = false }), "/"));

        using var merge = new AppFactory();
        Directory.CreateDirectory(merge.DataFolder);
        File.WriteAllText(Path.Combine(merge.DataFolder, "account-source-restore-incomplete.json"), "{\"reason\":\"A merge was interrupted.\"}");
        var client = merge.NoRedirectClient();
        var accept = RenderedForm.Fields(await client.GetStringAsync("/Accept"), "AgreedToAll");
        accept["AgreedToAll"] = "true";
        await client.PostAsync("/Accept", new FormUrlEncodedContent(accept));
        Assert.Equal("/RecoverAccounts", await Landing(client, "/TakeYourData"));
        Assert.Equal("/Activate", (await client.GetAsync("/Transactions")).Headers.Location?.OriginalString);
        var setAside = RenderedForm.Fields(await client.GetStringAsync("/RecoverAccounts"), "action=\"/SetAsideUnfinishedChange\"");
        setAside["confirmation"] = "SET ASIDE";
        var aside = await client.PostAsync("/SetAsideUnfinishedChange", new FormUrlEncodedContent(setAside));
        Assert.Equal("/DataHealth#set-aside", aside.Headers.Location?.OriginalString);
        Assert.True(merge.Services.GetRequiredService<AccountSourceRecoveryGate>().AllowsOrdinaryRequests);
    }

    /// <summary>Follows the redirects from <paramref name="path"/> as a browser does, failing on a loop; returns the
    /// page they end on, which must open.</summary>
    private static async Task<string> Landing(HttpClient client, string path)
    {
        var seen = new List<string>();
        var response = await client.GetAsync(path);
        while (response.Headers.Location is { } next)
        {
            seen.Add(path);
            path = next.OriginalString;
            Assert.DoesNotContain(path, seen);
            response = await client.GetAsync(path);
        }
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return path;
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
