using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Forms of the data-safety and phone pages posted as the page renders them: each handler
/// receives the fields it reads.</summary>
public class RenderedFormsTests
{
    /// <summary>The inputs (unticked boxes left out) and text areas of the page's form that posts to <paramref name="action"/>, with their rendered values.</summary>
    private static async Task<Dictionary<string, string>> RenderedForm(HttpClient client, string url, string action)
    {
        string page = await client.GetStringAsync(url);
        string form = Regex.Match(page, $"<form[^>]*action=\"{Regex.Escape(action)}\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        return Regex.Matches(form, "<input(?![^>]*type=\"checkbox\")[^>]*name=\"([^\"]+)\"(?:[^>]*value=\"([^\"]*)\")?")
            .Concat(Regex.Matches(form, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
    }

    private static AppFactory Exploring(out DataService data)
    {
        var app = new AppFactory();
        data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        return app;
    }

    /// <summary>Exploring, the vault's checklist is read-only for an unactivated copy outside
    /// Development (the survivor's view); under Development the holder's edit form shows.</summary>
    [Fact]
    public async Task EditingAVaultChecklistItemSavesOverIt()
    {
        using var app = new AppFactory().WithWebHostBuilder(b => b.UseEnvironment("Development"));
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        int id = data.SaveHouseholdHandoffItem(new HouseholdHandoffItem { Section = "Documents", Title = "Will" }).ItemId;
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var form = await RenderedForm(client, $"/Vault?editId={id}", "/Vault?handler=Save");
        form["title"] = "Will and testament";
        var saved = await client.PostAsync("/Vault?handler=Save", new FormUrlEncodedContent(form));
        Assert.Equal("/Vault", saved.Headers.Location?.OriginalString);
        var item = Assert.Single(data.GetHouseholdHandoff().Items);
        Assert.Equal((id, "Will and testament"), (item.ItemId, item.Title));
    }

    [Fact]
    public async Task AnUnfinishedRestoreIsSetAsideFromRecoverAccountsWithItsTypedConfirmation()
    {
        using var app = Exploring(out var data);
        data.WriteAccountSourceRestoreIncompleteMarker("A restore was started and has not been confirmed complete.");
        var gate = app.Services.GetRequiredService<AccountSourceRecoveryGate>();
        gate.EnsureRecovered(data);
        Assert.Equal(AccountSourceRecoveryState.Failed, gate.State);
        var client = app.NoRedirectClient();

        var form = await RenderedForm(client, "/RecoverAccounts", "/SetAsideUnfinishedChange");
        form["confirmation"] = "SET ASIDE";
        var setAside = await client.PostAsync("/SetAsideUnfinishedChange", new FormUrlEncodedContent(form));
        Assert.Equal("/DataHealth#set-aside", setAside.Headers.Location?.OriginalString);
        Assert.False(data.HasAccountSourceRestoreIncompleteMarker);
        Assert.True(gate.AllowsOrdinaryRequests);
    }
}
