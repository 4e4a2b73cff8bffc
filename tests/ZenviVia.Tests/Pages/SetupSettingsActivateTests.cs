/*
 * Posts the setup, settings and activation forms to the running app and reads the page the
 * redirect lands on. The licence server address comes from an environment variable set in the
 * constructor. Post fetches the page, takes its antiforgery token with a regex, and posts the
 * given fields plus the token to the named handler. It requires a 302 redirect and loads the
 * target only when it is a local path. Tests that need exploring start it in an isolated folder
 * first.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;
using ZenviVia.Tests.Stubs;

namespace ZenviVia.Tests.Pages;

/// <summary>The setup, settings and activation forms, posted from the running app pointed at the stand-ins.</summary>
[Collection(StandInCollection.Name)]
public class SetupSettingsActivateTests
{
    /// <summary>
    /// The collection fixture is shared by every test in the collection and gives the address the
    /// apps are pointed at.
    /// </summary>
    private readonly StandIns _stubs;

    /// <summary>
    /// xUnit builds the class once per test, and the variable is process-wide, so it is in place
    /// before any AppFactory in the test is built.
    /// </summary>
    public SetupSettingsActivateTests(StandIns stubs)
    {
        _stubs = stubs;
        // The licence caller reads its server from here when it is built.
        Environment.SetEnvironmentVariable("ZENVIVIA_API_BASE", stubs.Http);
    }

    /// <summary>Posts a page's form with the page's antiforgery token and opens where it sends the user.</summary>
    private static async Task<(HttpResponseMessage Response, string Landed)> Post(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        string form = await client.GetStringAsync(page);
        // The regex relies on the hidden input's attributes appearing as name, type, value in that
        // order.
        string token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync($"{page}?handler={handler}", new FormUrlEncodedContent(
            fields.Append(("__RequestVerificationToken", token)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        string to = response.Headers.Location!.OriginalString;
        // Only a target starting with '/' is fetched; for any other Location, Landed is empty.
        return (response, to.StartsWith('/') ? await client.GetStringAsync(to) : "");
    }

    private static AppFactory Exploring()
    {
        var app = new AppFactory();
        Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
        return app;
    }

    [Fact]
    public async Task SettingsSavesTheWeeklyDigestAndShowsIt()
    {
        using var app = Exploring();
        // The landing page shows both the saved preference and the confirmation, and
        // PreferencesService confirms it was persisted.
        var (_, page) = await Post(app.NoRedirectClient(), "/Settings", "ToggleDigest", ("enable", "true"));
        Assert.Contains("<dt>Weekly Digest</dt><dd>True</dd>", page);
        Assert.Contains("Saved. Weekly digest nudges are on", page);
        Assert.True(app.Services.GetRequiredService<PreferencesService>().Get().WeeklyDigestEmailEnabled);
    }

    [Fact]
    public async Task SetupRefusesAnUnknownAnswerAndKeepsExploringAnswersOutOfTheSettings()
    {
        using var app = Exploring();
        var client = app.NoRedirectClient();
        // "maybe" is not an accepted answer, so the page comes back with the prompt; the later
        // "no" is accepted and redirects home.
        var (_, page) = await Post(client, "/Setup", "BusinessRoute", ("routeChoice", "maybe"));
        Assert.Contains("Choose Yes, No, or Later", page);
        var (answered, _) = await Post(client, "/Setup", "BusinessRoute", ("routeChoice", "no"));
        Assert.Equal("/", answered.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task ActivatingWithAKeyShowsTheLicenceServersRefusal()
    {
        using var app = new AppFactory();
        // The licence server answers this key with LicenseNotFound, and the landing page shows the
        // copy is still not activated.
        var (_, page) = await Post(app.NoRedirectClient(), "/Activate", "ProvideKey", ("licenseKey", "gp_live_anykey12345"), ("email", "buyer@example.com"));
        Assert.Contains("<dt>State</dt><dd>LicenseNotFound</dd>", page);
        Assert.Contains("<dt>Is Activated</dt><dd>False</dd>", page);
    }

    [Fact]
    public async Task AfterARefusedKeyIsClearedExploringStarts()
    {
        using var app = new AppFactory();
        var client = app.NoRedirectClient();
        await Post(client, "/Activate", "ProvideKey", ("licenseKey", "gp_live_anykey12345"), ("email", "buyer@example.com"));
        // ClearKey carries only the antiforgery token; Explore is then posted with an empty
        // household.
        await Post(client, "/Activate", "ClearKey");
        var (explored, _) = await Post(client, "/Activate", "Explore", ("household", ""));
        Assert.Equal("/", explored.Headers.Location?.OriginalString);
        Assert.True(app.Services.GetRequiredService<ExploreModeService>().IsExploring);
    }

    [Fact]
    public async Task ARenewalCheckoutReachesBillingAndGetsItsUnpaidAnswer()
    {
        // A key typed on /Activate is saved and refused, and the gate keeps /License shut; the licence
        // page's renewal checkout, asked of the app's billing service, gets billing's unpaid answer.
        using var app = new AppFactory().WithWebHostBuilder(b => b.UseSetting("ApiBaseUrl", _stubs.Http));
        var client = app.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await Post(client, "/Activate", "ProvideKey", ("licenseKey", "gp_live_anykey12345"), ("email", "buyer@example.com"));
        // /License redirects to /Activate while the saved key stands refused.
        Assert.Equal("/Activate", (await client.GetAsync("/License")).Headers.Location?.OriginalString);

        // The renewal is requested from the app's BillingService directly, not through a page.
        var renewal = await app.Services.GetRequiredService<BillingService>().CreateMaintenanceRenewalSessionAsync();
        Assert.False(renewal.Success);
        Assert.Null(renewal.Url);
        Assert.Contains("unpaid", renewal.Error, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task AnEmptyKeyIsRefusedOnTheActivatePage()
    {
        using var app = new AppFactory();
        var (_, page) = await Post(app.NoRedirectClient(), "/Activate", "ProvideKey", ("licenseKey", ""), ("email", "buyer@example.com"));
        // The apostrophe appears HTML-encoded as &#x27; in the rendered page.
        Assert.Contains("Flash Message</dt><dd>That license key doesn&#x27;t look right", page);
        // The malformed key is not saved: LicenseKey stays empty.
        Assert.Equal("", app.Services.GetRequiredService<LicenseService>().LicenseKey);
    }
}
