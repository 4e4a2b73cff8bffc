using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Credit utilization and /Accounts' card guidance from the card tracker, and the app password set from /License.</summary>
public class CreditAndAppPasswordTests
{
    /// <summary>Behind the gate: a tracked card's utilization is its balance over its limit, and closing an
    /// unrelated card account from /Accounts' rendered form leaves it and the overall figure as they were.</summary>
    [Fact]
    public async Task ClosingAnUnrelatedCardAccountLeavesTrackedUtilization()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        File.WriteAllText(Path.Combine(data.DataFolder, "credit-card-tracker.csv"),
            "Card Name,Owner,Last 4,Current Balance,Credit Limit\nTravel Rewards,Joint,1111,2500,10000\n");
        data.CreateAccount("Travel Rewards", "Credit Card", "", "Test Bank", "Joint", "1111", "");
        int store = data.CreateAccount("Store Card", "Credit Card", "", "Other Bank", "Joint", "2222", "");
        var cookies = new Dictionary<string, string>();
        var close = RenderedForm.Fields((await app.RunPage("/Accounts", cookies: cookies)).Body, "handler=CloseAccount\"");
        close["accountId"] = store.ToString();
        await app.RunPage("/Accounts", "?handler=CloseAccount", cookies, new FormUrlEncodedContent(close));
        Assert.True(data.LoadAccounts().Single(a => a.AccountId == store).Closed);

        var health = data.GetCreditHealth();
        var card = Assert.Single(health.CardUtils);
        Assert.Equal((true, 25.0m, true, 25.0m), (card.UtilizationAvailable, card.Pct, health.UtilizationAvailable, health.OverallUtilizationPct));
        Assert.Contains("25.0%", (await app.RunPage("/CreditHealth", cookies: cookies)).Body);
    }

    /// <summary>Behind the gate: a tracked card not due a regular close, whose rows Monthly Close can submit, has its
    /// /Accounts guidance row with no update limitation.</summary>
    [Fact]
    public async Task ACardNotDueARegularCloseWithSubmittableRowsShowsNoLimitation()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        File.WriteAllText(Path.Combine(data.DataFolder, "credit-card-tracker.csv"),
            "Card Name,Owner,Last 4,Current Balance,Credit Limit\nTravel Rewards,Joint,1111,2500,10000\n");
        int card = data.CreateAccount("Travel Rewards", "Credit Card", "", "Test Bank", "Joint", "1111", "");

        var body = (await app.RunPage("/Accounts")).Body;

        Assert.Contains($"<tr><td>{card}</td><td>Travel Rewards</td><td>False</td><td>False</td><td></td></tr>", body);
    }

    /// <summary>Behind the gate: the app password typed into /License's rendered form is set, and after a restart
    /// the lock screen asks for it: a wrong one is refused, the right one opens the app.</summary>
    [Fact]
    public async Task AnAppPasswordSetFromTheLicensePageIsAskedForAfterARestart()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var setup = RenderedForm.Fields((await app.RunPage("/License", cookies: cookies)).Body, "action=\"/Unlock?handler=Setup\"");
        (setup["password"], setup["confirm"]) = ("correct horse", "correct horse");
        var (_, _, home) = await app.RunPage("/Unlock", "?handler=Setup", cookies, new FormUrlEncodedContent(setup));
        Assert.Equal("/", home);

        // Started again over the same data folder: /Unlock stands open in front of every gate.
        using var restarted = app.WithWebHostBuilder(_ => { });
        var lockService = restarted.Services.GetRequiredService<LockService>();
        Assert.True(lockService is { IsConfigured: true, IsLocked: true });
        var client = restarted.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var unlock = RenderedForm.Fields(await client.GetStringAsync("/Unlock"), "action=\"/Unlock?handler=Unlock\"");
        unlock["password"] = "wrong password";
        Assert.Contains("Wrong password.", await (await client.PostAsync("/Unlock?handler=Unlock", new FormUrlEncodedContent(unlock))).Content.ReadAsStringAsync());
        unlock["password"] = "correct horse";
        Assert.Equal("/", (await client.PostAsync("/Unlock?handler=Unlock", new FormUrlEncodedContent(unlock))).Headers.Location?.OriginalString);
        Assert.False(lockService.IsLocked);
    }
}
