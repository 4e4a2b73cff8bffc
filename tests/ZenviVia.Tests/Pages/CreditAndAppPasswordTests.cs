using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Credit utilization from the card tracker.</summary>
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
}
