using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The statement import job (bringing one's own data is locked while exploring, so it runs on a
/// DataService and the Import page model over a data folder of the test's own): a CSV or OFX file
/// is uploaded, previewed, mapped and committed into the ledger; a repeat is skipped; files the
/// page cannot read are refused. /Cards opens while exploring; /Import is sent to activation.
/// </summary>
public class ImportPageRulesTests(AppFactory app) : IClassFixture<AppFactory>
{
    private const string Csv = "Date,Description,Amount\n2026-03-05,Corner Grocery,-120.50\n2026-03-07,Payroll,2000.00\n";

    private (ImportModel Page, DataService Data, int AccountId) OpenImport()
    {
        var data = new DataService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-import-" + Guid.NewGuid().ToString("N"))).FullName
        }).Build());
        var accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        return (Page(data), data, accountId);
    }

    private ImportModel Page(DataService data)
    {
        var http = new DefaultHttpContext { RequestServices = app.Services };
        return new ImportModel(data, app.Services.GetRequiredService<PdfStatementReader>(), app.Services.GetRequiredService<DownloadsWatcherService>(),
            app.Services.GetRequiredService<BackupService>(), NullLogger<ImportModel>.Instance)
        {
            PageContext = new PageContext { HttpContext = http },
            TempData = app.Services.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http),
        };
    }

    private static async Task<string?> Upload(ImportModel page, string fileName, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var result = await page.OnPostUploadAsync(new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", fileName));
        return (result as RedirectToPageResult)?.RouteValues?.GetValueOrDefault("staging") as string;
    }

    // A preview seals a review package; its final confirmation commits it.
    private static void Commit(ImportModel page, string stagingId, int accountId, string[] mapping, bool confirmSourceAccount = false)
    {
        page.OnPostPreview(stagingId, mapping, accountId, "yyyy-MM-dd", "transactions", false, "", confirmSourceAccount: confirmSourceAccount);
        Assert.True(page.Preview is not null, page.ErrorMessage);
        page.OnPostCommitReviewPackage(stagingId, page.Preview!.ImportReviewPackageId, page.Preview.ImportReviewPackageHash);
        Assert.True(page.ErrorMessage is null, page.ErrorMessage);
    }

    [Fact]
    public async Task ACsvStatementIsPreviewedMappedAndCommittedAndARepeatIsSkipped()
    {
        var (page, data, accountId) = OpenImport();
        string[] mapping = ["Date", "Description", "Amount (signed)"];
        var stagingId = await Upload(page, "checking.csv", Csv);
        Assert.True(stagingId is not null, page.ErrorMessage);
        Commit(page, stagingId!, accountId, mapping);

        var rows = data.LoadLedgerTransactions().Where(t => t.AccountId == accountId).OrderBy(t => t.Date).ToList();
        Assert.Equal([-120.50m, 2000.00m], rows.Select(t => t.Amount));
        Assert.Equal(new DateTime(2026, 3, 5), rows[0].Date);

        var again = Page(data);
        var repeatId = await Upload(again, "checking-again.csv", Csv);
        Commit(again, repeatId!, accountId, mapping);
        Assert.Equal(2, data.LoadLedgerTransactions().Count(t => t.AccountId == accountId));
    }

    /// <summary>The upload's redirect lands on the staged review (OnGet bound from its route values), and after the
    /// commit the Import Ledger panel counts the import.</summary>
    [Fact]
    public async Task TheUploadRedirectOpensTheStagedReviewAndTheLedgerCountsTheCommit()
    {
        var (page, data, accountId) = OpenImport();
        var bytes = Encoding.UTF8.GetBytes(Csv);
        var redirect = Assert.IsType<RedirectToPageResult>(await page.OnPostUploadAsync(new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "checking.csv")));
        var onGet = typeof(ImportModel).GetMethod(nameof(ImportModel.OnGet))!;
        var landed = Page(data);
        onGet.Invoke(landed, onGet.GetParameters().Select(p => redirect.RouteValues?.GetValueOrDefault(p.Name!) ?? p.DefaultValue).ToArray());
        Assert.Equal("checking.csv", landed.Staged?.FileName);
        Commit(landed, landed.Staged!.StagingId, accountId, ["Date", "Description", "Amount (signed)"]);
        var after = Page(data);
        after.OnGet();
        Assert.Equal(1, after.ImportLedger.TotalImports);
    }

    /// <summary>/Import as the app runs it, behind the gate: the file is posted from the rendered upload form and
    /// the upload's redirect opens its staged review.</summary>
    private static async Task<string> UploadFromTheForm(AppFactory fresh, Dictionary<string, string> cookies, string fileName, string text)
    {
        var (_, page, _) = await fresh.RunPage("/Import", cookies: cookies);
        var upload = new MultipartFormDataContent();
        foreach (var (name, value) in RenderedForm.Fields(page, "handler=Upload\"")) upload.Add(new StringContent(value), name);
        upload.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", fileName);
        var (_, _, location) = await fresh.RunPage("/Import", "?handler=Upload", cookies, upload);
        return (await fresh.RunPage("/Import", location![location!.IndexOf('?')..], cookies)).Body;
    }

    /// <summary>Behind the gate: an account inventory typed into its rendered form and reviewed, then unlocked from the
    /// batch's Adjust form, reopens with its saved rows, and saved again from that form replaces the draft in place.</summary>
    [Fact]
    public async Task AnAdjustedAccountInventoryReopensWithItsRows()
    {
        using var fresh = new AppFactory();
        var cookies = new Dictionary<string, string>();
        async Task<Dictionary<string, string>> Post(string handler, Dictionary<string, string> form, string marker)
        {
            var (_, _, location) = await fresh.RunPage("/Import", $"?handler={handler}", cookies, new FormUrlEncodedContent(form));
            return RenderedForm.Fields((await fresh.RunPage("/Import", location![location.IndexOf('?')..], cookies)).Body, marker);
        }
        var inventory = RenderedForm.Fields((await fresh.RunPage("/Import", cookies: cookies)).Body, "data-manual-inventory-form");
        (inventory["ManualAccountInventoryRows[0].AccountName"], inventory["ManualAccountInventoryRows[0].Institution"], inventory["ManualAccountInventoryRows[0].AccountType"],
            inventory["ManualAccountInventoryRows[0].Balance"], inventory["ManualAccountInventoryRows[0].BalanceAsOf"]) = ("Rainy Day Savings", "Credit Union", "Savings", "1200", "2026-12-01");

        var reopened = await Post("AdjustManualInventory", await Post("PreviewManualInventory", inventory, "handler=AdjustManualInventory"), "data-manual-inventory-form");
        Assert.Equal(("Rainy Day Savings", "1200.00"), (reopened["ManualAccountInventoryRows[0].AccountName"], reopened["ManualAccountInventoryRows[0].Balance"]));
        reopened["ManualAccountInventoryRows[0].Balance"] = "1500";
        var again = await Post("AdjustManualInventory", await Post("PreviewManualInventory", reopened, "handler=AdjustManualInventory"), "data-manual-inventory-form");
        Assert.Equal((reopened["manualInventoryStagingId"], "1500.00"), (again["manualInventoryStagingId"], again["ManualAccountInventoryRows[0].Balance"]));
    }

    /// <summary>A preview refused (no account picked) redirects with the review's stagingId, and the page it lands
    /// on is that staged review again, with the refusal and the roles already chosen.</summary>
    [Fact]
    public async Task ARefusedPreviewComesBackToItsStagedReview()
    {
        using var fresh = new AppFactory();
        fresh.Services.GetRequiredService<DataService>().CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        var cookies = new Dictionary<string, string>();
        var preview = RenderedForm.Fields(await UploadFromTheForm(fresh, cookies, "checking.csv", Csv), "handler=Preview\"");
        (preview["fieldMapping[0]"], preview["fieldMapping[1]"], preview["fieldMapping[2]"]) = ("Date", "Description", "Amount (signed)");

        var (_, _, location) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
        var (_, back, _) = await fresh.RunPage("/Import", location![location!.IndexOf('?')..], cookies);

        Assert.Contains("Pick an account before previewing.", back);
        var again = RenderedForm.Fields(back, "handler=Preview\"");
        Assert.Equal((preview["stagingId"], "Date", "Amount (signed)"), (again["stagingId"], again["fieldMapping[0]"], again["fieldMapping[2]"]));
    }

    /// <summary>Upload, staged review, preview and commit, each form posted as rendered with only the person's choices
    /// (a role per column, the account) filled in.</summary>
    [Fact]
    public async Task ACsvIsImportedThroughTheRenderedForms()
    {
        using var fresh = new AppFactory();
        var data = fresh.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        var cookies = new Dictionary<string, string>();
        var preview = RenderedForm.Fields(await UploadFromTheForm(fresh, cookies, "checking.csv", Csv), "handler=Preview\"");
        (preview["fieldMapping[0]"], preview["fieldMapping[1]"], preview["fieldMapping[2]"], preview["accountId"]) = ("Date", "Description", "Amount (signed)", accountId.ToString());

        var (_, previewed, _) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
        var commit = RenderedForm.Fields(previewed, "handler=CommitReviewPackage\"");
        var (status, _, _) = await fresh.RunPage("/Import", "?handler=CommitReviewPackage", cookies, new FormUrlEncodedContent(commit));

        Assert.Equal(302, status);
        Assert.Equal([-120.50m, 2000.00m], data.LoadLedgerTransactions().Where(t => t.AccountId == accountId).OrderBy(t => t.Date).Select(t => t.Amount));
    }

    /// <summary>A CSV whose Account column names two accounts: once that column is mapped, the staged review asks where
    /// each name's rows go; with an account chosen for each from the rendered review, each row lands in its account.</summary>
    [Fact]
    public async Task ACsvNamingTwoAccountsIsRoutedFromTheStagedReview()
    {
        using var fresh = new AppFactory();
        var data = fresh.Services.GetRequiredService<DataService>();
        var ids = new Dictionary<string, int>
        {
            ["Everyday Checking"] = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", ""),
            ["Joint Savings"] = data.CreateAccount("Joint Savings", "Savings", "Savings", "Test Bank", "Joint", "5678", ""),
        };
        var cookies = new Dictionary<string, string>();
        const string csv = "Date,Account,Description,Amount\n2026-03-05,Everyday Checking,Corner Grocery,-120.50\n2026-03-07,Joint Savings,Interest,2.10\n";
        var preview = RenderedForm.Fields(await UploadFromTheForm(fresh, cookies, "household.csv", csv), "handler=Preview\"");
        (preview["fieldMapping[0]"], preview["fieldMapping[1]"], preview["fieldMapping[2]"], preview["fieldMapping[3]"]) = ("Date", "Account", "Description", "Amount (signed)");
        var (_, _, location) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
        var (_, back, _) = await fresh.RunPage("/Import", location![location!.IndexOf('?')..], cookies);
        Assert.Contains("Choose where &quot;Everyday Checking&quot; should go", back);

        var routed = RenderedForm.Fields(back, "handler=Preview\"");
        foreach (var name in routed.Keys.Where(k => k.StartsWith("routeNames[")).ToList())
            routed[name.Replace("routeNames", "routeTargets")] = ids[routed[name]].ToString();
        var (_, previewed, _) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(routed));
        var (status, _, _) = await fresh.RunPage("/Import", "?handler=Import", cookies, new FormUrlEncodedContent(RenderedForm.Pairs(previewed, "handler=Import\"")));

        Assert.Equal(302, status);
        var landed = data.LoadLedgerTransactions().OrderBy(t => t.Date).Select(t => (t.AccountId, t.Amount));
        Assert.Equal([(ids["Everyday Checking"], -120.50m), (ids["Joint Savings"], 2.10m)], landed);
    }

    [Fact]
    public async Task AnOfxStatementIsCommittedIntoTheLedger()
    {
        var (page, data, accountId) = OpenImport();
        const string ofx = "OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>USD"
            + "<BANKACCTFROM><BANKID>121000248<ACCTID>99887766<ACCTTYPE>CHECKING</BANKACCTFROM><BANKTRANLIST><DTSTART>20260301<DTEND>20260331"
            + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260305<TRNAMT>-42.10<FITID>F1<NAME>Corner Grocery</STMTTRN>"
            + "</BANKTRANLIST><LEDGERBAL><BALAMT>1000.00<DTASOF>20260331</LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>\n";
        var stagingId = await Upload(page, "checking.ofx", ofx);
        Assert.True(stagingId is not null, page.ErrorMessage);
        // The OFX reader locks the file's mapping (date, signed amount, payee, memo, identity) and
        // the source account must be confirmed.
        Commit(page, stagingId!, accountId, ["Date", "Amount (signed)", "Payee", "Notes", "(ignore)"], confirmSourceAccount: true);
        Assert.Equal(-42.10m, Assert.Single(data.LoadLedgerTransactions(), t => t.AccountId == accountId).Amount);
    }

    /// <summary>Behind the gate: an OFX statement committed through the rendered forms (account picked, source account
    /// confirmed), then a later statement from the same account repeating FITID A3 with one new row: only the new
    /// row is added.</summary>
    [Fact]
    public async Task ASecondOfxStatementRepeatingAFitidAddsOnlyTheNewRow()
    {
        using var fresh = new AppFactory();
        var data = fresh.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "4321", "");
        var cookies = new Dictionary<string, string>();
        const string electric = "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260320<TRNAMT>-120.00<FITID>A3<NAME>Electric Co</STMTTRN>";
        async Task Import(string fileName, string text)
        {
            var preview = RenderedForm.Fields(await UploadFromTheForm(fresh, cookies, fileName, text), "handler=Preview\"");
            (preview["accountId"], preview["confirmSourceAccount"]) = (accountId.ToString(), "true");
            var (_, previewed, _) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
            await fresh.RunPage("/Import", "?handler=CommitReviewPackage", cookies, new FormUrlEncodedContent(RenderedForm.Fields(previewed, "handler=CommitReviewPackage\"")));
        }

        await Import("march.ofx", Ofx(Statement("87654321", "CHECKING", "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260305<TRNAMT>-45.67<FITID>A1<NAME>Corner Grocery</STMTTRN>",
            "<STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20260315<TRNAMT>2500.00<FITID>A2<NAME>Payroll</STMTTRN>", electric)));
        Assert.Equal(3, data.LoadLedgerTransactions().Count);
        await Import("march-late.ofx", Ofx(Statement("87654321", "CHECKING", electric, "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260328<TRNAMT>-60.00<FITID>A4<NAME>Water Co</STMTTRN>")));

        Assert.Equal([-45.67m, 2500.00m, -120.00m, -60.00m], data.LoadLedgerTransactions().OrderBy(t => t.Date).Select(t => t.Amount));
    }

    /// <summary>An OFX file of the given statements, as a bank writes it.</summary>
    private static string Ofx(params string[] statements) => "OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><SIGNONMSGSRSV1><SONRS><FI><ORG>Test Bank<FID>1001</FI></SONRS></SIGNONMSGSRSV1><BANKMSGSRSV1>"
        + string.Concat(statements) + "</BANKMSGSRSV1></OFX>\n";

    /// <summary>One account's statement holding the given transactions, with its ledger balance.</summary>
    private static string Statement(string accountId, string type, params string[] rows) => "<STMTTRNRS><STMTRS><CURDEF>USD<BANKACCTFROM><BANKID>121000248"
        + $"<ACCTID>{accountId}<ACCTTYPE>{type}</BANKACCTFROM><BANKTRANLIST><DTSTART>20260301<DTEND>20260331"
        + string.Concat(rows) + "</BANKTRANLIST><LEDGERBAL><BALAMT>1000.00<DTASOF>20260331</LEDGERBAL></STMTRS></STMTTRNRS>";

    /// <summary>One transaction of the given amount on 3/15.</summary>
    private static string Row(string fitId, string amount) => $"<STMTTRN><TRNTYPE>OTHER<DTPOSTED>20260315<TRNAMT>{amount}<FITID>{fitId}<NAME>Statement row</STMTTRN>";

    /// <summary>Behind the gate: checking.ofx (ending 4321) and savings.ofx (ending 5555) posted from the rendered Upload
    /// Batch form, each identity given its account in the rendered Save Batch Destinations form; each file, opened from
    /// the batch, previewed with its source account confirmed and committed, lands in its own account.</summary>
    [Fact]
    public async Task ABatchOfTwoAccountsOfxFilesLandsInTheDestinationsSavedFromTheForm()
    {
        using var fresh = new AppFactory();
        var data = fresh.Services.GetRequiredService<DataService>();
        var ids = new Dictionary<string, int>
        {
            ["checking"] = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "4321", ""),
            ["savings"] = data.CreateAccount("Joint Savings", "Savings", "Savings", "Test Bank", "Joint", "5555", ""),
        };
        var cookies = new Dictionary<string, string>();
        var upload = new MultipartFormDataContent();
        foreach (var (name, value) in RenderedForm.Fields((await fresh.RunPage("/Import", cookies: cookies)).Body, "handler=UploadBatch\"")) upload.Add(new StringContent(value), name);
        upload.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(Ofx(Statement("87654321", "CHECKING", Row("C1", "-45.67"))))), "files", "checking.ofx");
        upload.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(Ofx(Statement("11115555", "SAVINGS", Row("S1", "3.21"))))), "files", "savings.ofx");
        var (_, _, location) = await fresh.RunPage("/Import", "?handler=UploadBatch", cookies, upload);
        var batch = (await fresh.RunPage("/Import", location![location.IndexOf('?')..], cookies)).Body;

        // Each row's account is the one its label ("checking ending 4321") names.
        var destinations = new List<KeyValuePair<string, string>>();
        string kind = "";
        foreach (var (name, value) in RenderedForm.Pairs(batch, "handler=SaveBatchDestinations\""))
        {
            if (name == "sourceAccountRefs") kind = Regex.Match(batch, $"value=\"{value}\" />\\s*<label>(\\w+)").Groups[1].Value;
            destinations.Add(new(name, name == "destinationAccountIds" ? ids[kind].ToString() : value));
        }
        (_, _, location) = await fresh.RunPage("/Import", "?handler=SaveBatchDestinations", cookies, new FormUrlEncodedContent(destinations));
        batch = (await fresh.RunPage("/Import", location![location.IndexOf('?')..], cookies)).Body;
        foreach (Match file in Regex.Matches(batch, "href=\"(\\?staging=[^\"]+)\""))
        {
            var preview = RenderedForm.Fields((await fresh.RunPage("/Import", WebUtility.HtmlDecode(file.Groups[1].Value), cookies)).Body, "handler=Preview\"");
            preview["confirmSourceAccount"] = "true";
            var (_, previewed, _) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
            await fresh.RunPage("/Import", "?handler=CommitReviewPackage", cookies, new FormUrlEncodedContent(RenderedForm.Fields(previewed, "handler=CommitReviewPackage\"")));
        }

        Assert.Equal([(ids["checking"], -45.67m), (ids["savings"], 3.21m)], data.LoadLedgerTransactions().OrderBy(t => t.Amount).Select(t => (t.AccountId, t.Amount)));
    }

    /// <summary>Behind the gate: one OFX file holding a checking statement (ending 4321) and a savings one (ending 5555),
    /// posted from the rendered upload form, is refused: nothing is staged, and no row lands in either account.</summary>
    [Fact]
    public async Task AnOfxFileHoldingTwoAccountsStatementsIsRefused()
    {
        using var fresh = new AppFactory();
        var data = fresh.Services.GetRequiredService<DataService>();
        data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "4321", "");
        var cookies = new Dictionary<string, string>();
        var upload = new MultipartFormDataContent();
        foreach (var (name, value) in RenderedForm.Fields((await fresh.RunPage("/Import", cookies: cookies)).Body, "handler=Upload\"")) upload.Add(new StringContent(value), name);
        upload.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(Ofx(Statement("87654321", "CHECKING", Row("C1", "-45.67")), Statement("11115555", "SAVINGS", Row("S1", "3.21"))))), "file", "household.ofx");
        var (_, _, location) = await fresh.RunPage("/Import", "?handler=Upload", cookies, upload);

        Assert.DoesNotContain("staging=", location);
        Assert.Contains("more than one account", (await fresh.RunPage("/Import", cookies: cookies)).Body);
        Assert.Empty(data.LoadLedgerTransactions());
    }

    /// <summary>Behind the gate: Coffee -4.50 on 4/3 typed into /Transactions' rendered form, then april.csv holding
    /// COFFEE SHOP -4.50 on 4/3 and a +1,500 paycheck: with Skip chosen for the possible overlap on the rendered
    /// review, the file is brought in without the coffee row.</summary>
    [Fact]
    public async Task AFileOverlappingATypedRowIsBroughtInAfterSkip()
    {
        using var fresh = new AppFactory();
        var data = fresh.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        var cookies = new Dictionary<string, string>();
        var typed = RenderedForm.Fields((await fresh.RunPage("/Transactions", cookies: cookies)).Body, "handler=SaveTransaction\"");
        (typed["Edit.AccountId"], typed["Edit.Date"], typed["Edit.Amount"], typed["Edit.Payee"]) = (accountId.ToString(), "2026-04-03", "-4.50", "Coffee");
        await fresh.RunPage("/Transactions", "?handler=SaveTransaction", cookies, new FormUrlEncodedContent(typed));
        Assert.Single(data.LoadLedgerTransactions());

        var preview = RenderedForm.Fields(await UploadFromTheForm(fresh, cookies, "april.csv", "Date,Description,Amount\n2026-04-03,COFFEE SHOP,-4.50\n2026-04-15,Paycheck,1500.00\n"), "handler=Preview\"");
        (preview["fieldMapping[0]"], preview["fieldMapping[1]"], preview["fieldMapping[2]"], preview["accountId"]) = ("Date", "Description", "Amount (signed)", accountId.ToString());
        var (_, overlap, _) = await fresh.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
        // The Keep/Skip form, posted to its own action with Skip chosen for the overlap.
        string form = Regex.Match(overlap, "<form[^>]*>(?:(?!</form>).)*?crossSourceDecisions", RegexOptions.Singleline).Value;
        string action = WebUtility.HtmlDecode(Regex.Match(form, " action=\"([^\"]*)\"").Groups[1].Value);
        var decisions = RenderedForm.Pairs(overlap, "name=\"crossSourceDecisions\"")
            .Select(pair => pair.Key == "crossSourceDecisions" ? new(pair.Key, Regex.Match(overlap, "<option value=\"(skip\\|[^\"]+)\"").Groups[1].Value) : pair);
        var (_, reviewed, _) = await fresh.RunPage("/Import", action[action.IndexOf('?')..], cookies, new FormUrlEncodedContent(decisions));
        await fresh.RunPage("/Import", "?handler=CommitReviewPackage", cookies, new FormUrlEncodedContent(RenderedForm.Fields(reviewed, "handler=CommitReviewPackage\"")));

        Assert.Equal([("Coffee", -4.50m), ("Paycheck", 1500.00m)], data.LoadLedgerTransactions().OrderBy(t => t.Date).Select(t => (t.Payee, t.Amount)));
    }

    [Theory]
    [InlineData("empty.csv", "", "No file received.")]
    [InlineData("notes.txt", "hello", null)]
    public async Task AnUploadThePageCannotReadIsRefused(string fileName, string text, string? message)
    {
        var (page, _, _) = OpenImport();
        Assert.Null(await Upload(page, fileName, text));
        Assert.False(string.IsNullOrEmpty(page.ErrorMessage));
        if (message is not null) Assert.Equal(message, page.ErrorMessage);
    }

    [Fact]
    public async Task ACsvWithNoDateColumnIsRefusedAndNothingIsWritten()
    {
        var (page, data, accountId) = OpenImport();
        var stagingId = await Upload(page, "nodate.csv", "Description,Amount\nCorner Grocery,-120.50\n");
        Assert.NotNull(stagingId);
        page.OnPostPreview(stagingId!, ["Description", "Amount"], accountId, "yyyy-MM-dd", "transactions", false, "");
        Assert.Null(page.Preview);
        Assert.Contains("nothing was imported", page.ErrorMessage);
        Assert.Empty(data.LoadLedgerTransactions());
    }

    /// <summary>Cards opens for the explorer; Import, where one's own files come in, is sent to activation.</summary>
    [Theory]
    [InlineData("/Cards", null)]
    [InlineData("/Import", "/Activate?boundary=bring-your-own-data")]
    public async Task PageOpensOrIsSentToActivationWhileExploring(string path, string? to)
    {
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
        var response = await app.NoRedirectClient().GetAsync(path);
        var body = await response.Content.ReadAsStringAsync();
        if (to is not null)
            Assert.Equal(to, response.Headers.Location?.OriginalString);
        else
            Assert.True(response.StatusCode == HttpStatusCode.OK && body.Contains("<h1>Cards</h1>"), $"{path}: {(int)response.StatusCode} {body[..Math.Min(body.Length, 1500)]}");
    }
}

