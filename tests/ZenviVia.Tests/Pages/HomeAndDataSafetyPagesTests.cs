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

    [Theory]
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
    public async Task PageWithNothingToDoSendsTheUserOn(string path, string to)
    {
        Explore();
        var response = await app.NoRedirectClient().GetAsync(path);
        Assert.Equal(to, response.Headers.Location?.OriginalString);
    }
}
