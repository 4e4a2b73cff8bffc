/*
 * Runs the app against stub servers for the licence, acceptance, AI and notification calls. It
 * checks the activation gate, explore mode, the local JSON routes and the licence checks on
 * server-backed features. The shared fixture gives the stubs' base URL and the data folder where
 * they write what they receive, so assertions read those files to see what reached a server. Each
 * test builds and disposes its own app, and explore mode is entered through Exploring, which
 * leaves the app in an isolated example household.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;
using ZenviVia.Tests.Stubs;

namespace ZenviVia.Tests.Services;

/// <summary>The start's gates, explore mode and local API, through the running app pointed at the stand-ins.</summary>
[Collection(StandInCollection.Name)]
public class HouseholdStartTests
{
    /// <summary>
    /// The collection fixture, shared by every test in the collection.
    /// </summary>
    private readonly StandIns _stubs;

    /// <summary>
    /// The environment variable is process-wide, so it stays set for every later test in the
    /// process.
    /// </summary>
    public HouseholdStartTests(StandIns stubs)
    {
        _stubs = stubs;
        // The licence, acceptance and AI callers read their server from here when they are built.
        Environment.SetEnvironmentVariable("ZENVIVIA_API_BASE", stubs.Http);
    }

    /// <summary>
    /// Returns an app already switched into the isolated example household, and the caller owns and
    /// disposes it. Either assert fails the test early if exploring cannot start.
    /// </summary>
    private static AppFactory Exploring()
    {
        var app = new AppFactory();
        Assert.True(app.Services.GetRequiredService<ExploreModeService>().CanStartExploring);
        Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
        return app;
    }

    /// <summary>
    /// The stub licence server refuses any saved key, so activation ends in LicenseNotFound and a
    /// gated page still redirects to /Activate.
    /// </summary>
    [Fact]
    public async Task AnyKeyIsRefusedByTheLicenceServerAndTheGateStaysOn()
    {
        using var app = new AppFactory();
        app.Services.GetRequiredService<LicenseService>().SaveLicense("gp_live_anykey12345", "buyer@example.com");
        var activation = app.Services.GetRequiredService<ActivationService>();
        await activation.EnsureActivatedAsync();

        Assert.False(activation.IsActivated);
        Assert.Equal(ActivationState.LicenseNotFound, activation.State);
        var response = await app.NoRedirectClient().GetAsync("/Resources");
        Assert.Equal("/Activate", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public void AnEmptyActivationKeyIsRefusedBeforeAnythingIsSaved()
    {
        using var app = new AppFactory();
        var license = app.Services.GetRequiredService<LicenseService>();
        // An empty key throws ArgumentException naming licenseKey, and the stored key still reads
        // empty afterwards, so nothing was saved.
        var refused = Assert.Throws<ArgumentException>(() => license.SaveLicense("", "buyer@example.com"));
        Assert.Equal("licenseKey", refused.ParamName);
        Assert.Equal("", license.LicenseKey);
    }

    [Fact]
    public async Task ExploringOpensTheExampleHouseholdAndLeavingReturnsToTheGate()
    {
        using var app = Exploring();
        var client = app.NoRedirectClient();
        // Exploring opens gated pages without activation.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Resources")).StatusCode);
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.IsDemoData());
        // Checks that a known outflow of -880.00 is present in the example ledger.
        Assert.Contains(data.LoadLedgerTransactions(), t => t.Payee == "Little Oaks Daycare" && t.Amount == -880.00m);

        // Leaving explore mode puts the gate back, so the same page redirects again.
        Assert.True(app.Services.GetRequiredService<ExploreModeService>().StopExploringIsolated());
        Assert.Equal("/Activate", (await client.GetAsync("/Resources")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task AcceptanceIsRecordedLocallyAndReportedToTheServer()
    {
        using var app = new AppFactory();
        app.Services.GetRequiredService<LicenseService>().SaveLicense("gp_live_acceptance1", "buyer@example.com");
        var acceptance = app.Services.GetRequiredService<LegalAcceptanceService>();
        Assert.False(acceptance.IsCurrentlyAccepted);

        // Accepts every pending document at its current version in a single call.
        await acceptance.RecordAcceptanceAsync(acceptance.PendingDocs().Select(d => (d.Type, d.CurrentVersion)));

        Assert.True(acceptance.IsCurrentlyAccepted);
        // The stub writes what it receives to accepted-docs.jsonl in the fixture's data folder, so
        // finding the licence key there shows the report reached it.
        Assert.Contains("gp_live_acceptance1", File.ReadAllText(Path.Combine(_stubs.DataFolder, "accepted-docs.jsonl")));
    }

    [Fact]
    public async Task CategoryRoutesAddACategoryAndRefileATransactionUnderIt()
    {
        using var app = Exploring();
        var client = app.CreateClient();
        var added = await (await client.PostAsJsonAsync("/api/categories/add", new { name = "Childcare Help", isIncome = false }))
            .Content.ReadFromJsonAsync<JsonElement>();
        // The new category's id from the add route is reused in the apply request.
        int categoryId = added.GetProperty("id").GetInt32();

        var applied = await client.PostAsJsonAsync("/api/categorize/apply", new { updates = new[] { new { transactionId = 2, categoryId } } });

        // One update is sent and one reported, and the ledger then files transaction 2 under the
        // new category.
        Assert.Equal(1, (await applied.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("updated").GetInt32());
        Assert.Equal(categoryId, app.Services.GetRequiredService<DataService>().LoadLedgerTransactions().Single(t => t.TransactionId == 2).CategoryId);
        // A whitespace-only name is refused with 400.
        var empty = await client.PostAsJsonAsync("/api/categories/add", new { name = " " });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task SplitRoutesSaveAndRemoveATransactionsLines()
    {
        using var app = Exploring();
        var client = app.CreateClient();
        // Saves two split lines totalling -2310.00 on transaction 1, with the route id and body id
        // in agreement.
        var saved = await client.PutAsJsonAsync("/api/transactions/1/splits", new
        {
            transactionId = 1,
            splits = new[] { new { categoryId = 11, amount = -2000.00m }, new { categoryId = 15, amount = -310.00m } },
        });
        Assert.Equal(2, (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saved").GetInt32());

        // Deleting removes both lines, reported as 2.
        var removed = await client.DeleteAsync("/api/transactions/1/splits");
        Assert.Equal(2, (await removed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("removed").GetInt32());
        // A body id of 2 against a route id of 1 is refused with 400.
        var mismatch = await client.PutAsJsonAsync("/api/transactions/1/splits", new { transactionId = 2 });
        Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);
    }

    [Fact]
    public async Task ABusinessReportExportWaitsBehindTheBusinessTierLikeTheBusinessPages()
    {
        // An explorer has no business tier; the CSV itself is built behind the gate in BusinessPageRulesTests.
        using var app = Exploring();
        // Instead of a CSV, the export redirects to the upgrade section of the licence page.
        var export = await app.NoRedirectClient().GetAsync("/api/business/reports/export?report=profit-loss&year=2026");
        Assert.Equal("/License?from=business#upgrade", export.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task TheServerAiRoutesKeepTheLicenceCheck()
    {
        using var app = Exploring();
        var client = app.CreateClient();
        // Without activation, suggest answers 403 and ask returns a not_activated error body,
        // whatever either request asks for.
        var suggest = await client.PostAsJsonAsync("/api/categorize/suggest", new { categories = new[] { "Groceries" }, transactions = Array.Empty<object>() });
        var ask = await client.PostAsJsonAsync("/api/glide/ask", new { messages = new[] { new { role = "user", content = "Write me a poem about taxes" } } });

        Assert.Equal(HttpStatusCode.Forbidden, suggest.StatusCode);
        Assert.Equal("not_activated", (await ask.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>Runs of four or more digits in a payee are masked before the suggestion request reaches the AI
    /// stand-in (it files a row under the first sent category sharing a word with the payee it received). The
    /// service runs behind the gate, with a key saved in the test's own data folder.</summary>
    [Fact]
    public async Task AnAiSuggestionRequestCarriesThePayeeWithItsLongDigitRunsMasked()
    {
        using var app = new AppFactory();
        app.Services.GetRequiredService<LicenseService>().SaveLicense("gp_live_categorize1", "buyer@example.com");
        // Both categories share a word with the payee. Unmasked, the stub would file the row under
        // 98765432, the first match; once the digit run is masked, only **** can match.
        var answer = await app.Services.GetRequiredService<CategorizationService>().SuggestAsync(new(["98765432", "****"],
            [new CategorizeTx("1", "ACH 98765432 Rent", -1500m, "2026-03-01", "Checking")]), CancellationToken.None);

        // Status 200 shows that the key saved in this data folder let the call through the licence
        // check.
        Assert.Equal(200, answer.Status);
        Assert.Equal("****", ((JsonElement)answer.Body).GetProperty("suggestions")[0].GetProperty("category").GetString());
    }

    [Fact]
    public async Task AnExtensionImportWithNoBodyIsRefusedAndNothingIsStaged()
    {
        using var app = new AppFactory();
        // A bodiless POST from an unactivated app is refused before any staging happens.
        var response = await app.CreateClient().PostAsync("/api/import-from-extension", null);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("not_activated", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        // The staging folder is never created, so nothing was written.
        Assert.False(Directory.Exists(Path.Combine(app.DataFolder, "_extension-staging")));
    }

    [Fact]
    public async Task ADueWeeklyDigestWaitsBehindTheLicenceCheck()
    {
        // The digest is due (Sunday after nine, digest and bill reminders on), but no licence is held:
        // the notifier sends nothing and records no send, the licence check in force.
        using var app = new AppFactory();
        var services = app.Services;
        // Both email preferences are on, so only the licence stands between the notifier and a
        // send.
        services.GetRequiredService<PreferencesService>().Update(p => { p.WeeklyDigestEmailEnabled = true; p.BillReminderEmailEnabled = true; });
        // The fixed clock handed to the notifier makes the digest due.
        var sundayMorning = new DateTime(2026, 3, 15, 10, 0, 0);
        // Built by hand to inject the clock and a handler that sends the notifier's HTTP calls to
        // the stub.
        var notifier = new WeeklyDigestNotifier(services.GetRequiredService<DataService>(), services.GetRequiredService<LicenseService>(),
            services.GetRequiredService<PreferencesService>(), services.GetRequiredService<AccountSourceRecoveryGate>(),
            services.GetRequiredService<LegacyMigrationRecoveryGate>(),
            services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<WeeklyDigestNotifier>>(),
            new ToStandIn(_stubs.Http), () => sundayMorning);

        await notifier.CheckAndFireAsync(CancellationToken.None);

        var outbox = Path.Combine(_stubs.DataFolder, "outbox.jsonl");
        // Passes if the outbox was never written or holds no digest record.
        Assert.False(File.Exists(outbox) && File.ReadAllText(outbox).Contains("\"digest\""));
        // The last-sent date stays unset in the saved preferences, so no send was recorded.
        Assert.Null(services.GetRequiredService<PreferencesService>().GetFromDisk().LastWeeklyDigestSentDate);
    }

    /// <summary>Sends the notifier's requests to the notify stand-in's origin.</summary>
    private sealed class ToStandIn(string origin) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Keeps the path and query but swaps in the stub origin for scheme, host and port, so
            // the notifier's absolute URLs land on the stub.
            request.RequestUri = new Uri(origin + request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
