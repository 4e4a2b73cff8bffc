/*
 * Tests the business room's jobs on a household's own data, partly on the page model and partly
 * through the running app. OpenData gives each test an empty data folder of its own, and Page
 * wires a BusinessModel together with its invoice and receipt services over one DataService, so
 * what one model saves the next one reads. Tests that use AppFactory keep one cookie dictionary
 * across the GET that renders a form and the POST that sends it back. They then read the result
 * through the app's own InvoiceService.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZenviVia.Core;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The business room's jobs on the household's own data (the page itself waits behind the
/// business tier, see PlanningPageOpenTests), run on DataService as the start creates it and on
/// the page model, on a data folder of the test's own. Figures are worked by hand.
/// </summary>
public class BusinessPageRulesTests
{
    /// <summary>
    /// Each call creates a new folder under the temp path with a GUID in "N" form (32 hex digits,
    /// no dashes) in its name, so no two tests share CSV files.
    /// </summary>
    private static DataService OpenData() =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-business-" + Guid.NewGuid().ToString("N"))).FullName
        }).Build());

    /// <summary>
    /// A new model is built for each step so that bound properties and SuccessMessage from an
    /// earlier post never carry over. All three services share the one DataService.
    /// </summary>
    private static BusinessModel Page(DataService data) =>
        new(data, new InvoiceService(data, NullLogger<InvoiceService>.Instance), new ReceiptCheckService(data, new ReceiptCheckFileSystem()));

    // One business checking account holding 12,000.
    private static int WithBusinessChecking(DataService data)
    {
        // The arguments are name, type, subtype and institution, with the owner, last 4 and notes
        // left blank. The "Business" type is what the runway and the profit-and-loss export count
        // as business cash.
        int id = data.CreateAccount("Studio Checking", "Business", "Checking", "First Bank", "", "", "");
        // This single balance is the cash the runway divides: 12,000 / 2,000 a month of net burn =
        // 6.
        data.AppendAccountBalances([new AccountBalance { AccountId = id, AsOfDate = new DateTime(2026, 3, 1), Balance = 12_000m }]);
        return id;
    }

    [Fact]
    public void RecurringItemsAreSavedAsMonthlyFiguresAndARunningShortfallGivesAHeadsUp()
    {
        var data = OpenData();
        WithBusinessChecking(data);
        var refused = Page(data);
        // An amount of 0 fails the "amount > 0" rule even though the name is given, so nothing is
        // saved.
        refused.RecurEdit = new BusinessRecurringEdit { Item = "Retainer", Type = "Income", Amount = 0m };
        refused.OnPostSaveRecurring();
        // The message is compared exactly, so any change to its wording breaks this test.
        Assert.Equal("⚠️ Item name and amount > 0 are required.", refused.SuccessMessage);

        var income = Page(data);
        // CustomerVendor becomes the "Customer / Vendor" column. Owner is never set on the edit,
        // yet it reads back as "Business".
        income.RecurEdit = new BusinessRecurringEdit { Item = "Retainer", Type = "Income", Category = "Consulting", Amount = 1_000m, Frequency = "Monthly", CustomerVendor = "Acme Co" };
        income.OnPostSaveRecurring();
        var expense = Page(data);
        expense.RecurEdit = new BusinessRecurringEdit { Item = "Studio lease", Type = "Expense", Category = "Rent", Amount = 9_000m, Frequency = "Quarterly", AccountSource = "Studio Checking" };
        expense.OnPostSaveRecurring();

        // Rows come back in save order: row 0 is the retainer and row 1 is the quarterly lease.
        var rows = data.ReadCsv("recurring.csv");
        Assert.Equal(("Acme Co", "Business"), (rows[0]["Customer / Vendor"], rows[0]["Owner"]));
        // 9,000 a quarter is 3,000 a month.
        Assert.Equal(("3000.00", "Studio Checking"), (rows[1]["Monthly Equivalent"], rows[1]["Account / Source"]));

        var page = Page(data);
        page.OnGet();
        // 1,000 in and 3,000 out a month: a net of -2,000, so 12,000 of cash lasts 6 months.
        Assert.Equal((1_000m, 3_000m, -2_000m, -24_000m), (page.Summary.RecurringRevenue, page.Summary.RecurringExpenses, page.Summary.RecurringNet, page.RecurringNetAnnualized));
        Assert.Equal(6m, page.CashRunwayMonths);
        // A negative net with six months of runway reads as HeadsUp rather than Calm, and the
        // headline names the month count.
        Assert.Equal(BusinessHealthTone.HeadsUp, page.HealthGlance.Tone);
        Assert.Contains("about 6 months of cash", page.HealthGlance.Headline);
    }

    [Fact]
    public async Task AnInvoiceIsCreatedThroughTheRenderedFormAndListedOnTheInvoicesPage()
    {
        // AppFactory hosts the whole app in process. Passing the same cookies to the GET and the
        // POST lets the antiforgery cookie match the form's token.
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var (status, page, _) = await app.RunPage("/Invoices", cookies: cookies);
        Assert.Equal(200, status);
        // Only the form whose action targets SaveInvoice is read. Its hidden fields, the token
        // among them, are posted back untouched, and only the four typed fields change.
        var fields = RenderedForm.Fields(page, "action=\"/Invoices?handler=SaveInvoice\"");
        (fields["ClientName"], fields["LineName"], fields["LineQuantity"], fields["LineRate"]) = ("Acme Co", "Design sprint", "2", "1500");
        Assert.True(fields.ContainsKey("__RequestVerificationToken"));

        var (posted, _, _) = await app.RunPage("/Invoices", "?handler=SaveInvoice", cookies, new FormUrlEncodedContent(fields));

        // A 302 is the redirect after a successful save. A failed save would render the page again
        // instead.
        Assert.Equal(302, posted);
        var invoice = Assert.Single(app.Services.GetRequiredService<InvoiceService>().GetInvoices());
        // 2 x 1,500 = 3,000, billed to the client named on the form.
        Assert.Equal(("Acme Co", "Design sprint", 3_000m), (invoice.ClientName, invoice.Lines.Single().Name, invoice.Total));
        var (_, listed, _) = await app.RunPage("/Invoices");
        Assert.Contains("<td>Acme Co</td>", listed);
        // The listed total is formatted with a thousands separator and two decimals.
        Assert.Contains("<td>3,000.00</td>", listed);
    }

    /// <summary>Behind the gate: the profile form as rendered, with only the business name typed, saves it
    /// and keeps the next invoice number and the defaults.</summary>
    [Fact]
    public async Task TheBusinessProfileIsSavedThroughTheRenderedForm()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Invoices", cookies: cookies);
        var fields = RenderedForm.Fields(page, "action=\"/Invoices?handler=SaveProfile\"");
        // Only the name is typed; every other field posts its rendered default. That is why the
        // symbol, accent colour and page size below come back as the defaults.
        fields["BizName"] = "Juniper Design Studio";
        // The form is multipart (it carries the logo upload).
        var multipart = new MultipartFormDataContent();
        // Each field becomes a plain string part under its own name, and no logo file part is
        // added.
        foreach (var (name, value) in fields) multipart.Add(new StringContent(value), name);

        var (posted, _, _) = await app.RunPage("/Invoices", "?handler=SaveProfile", cookies, multipart);

        Assert.Equal(302, posted);
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        var profile = invoices.GetProfile();
        // No invoice has been saved, so the next number stays at 1001. Saving the profile must not
        // move it.
        Assert.Equal(("Juniper Design Studio", "$", "#b85225", "Letter", 1001), (profile.BusinessName, profile.CurrencySymbol, profile.AccentColor, profile.PageSize, invoices.GetNextInvoiceNumber()));
    }

    /// <summary>Behind the gate: an invoice opened from its row in the rendered list, and its PDF fetched from the link
    /// its rendered detail carries, holds the business name the profile saved.</summary>
    [Fact]
    public async Task AnInvoicesPdfOpensFromItsDetailWithTheBusinessName()
    {
        using var app = new AppFactory();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        // The profile and invoice are saved straight through the service, so only the list, detail
        // and PDF paths are exercised over HTTP.
        invoices.SaveProfile(new InvoiceProfile { BusinessName = "Juniper Design Studio" });
        invoices.SaveInvoice(new Invoice { ClientName = "Acme Co", Lines = [new InvoiceLine { Name = "Design sprint", Quantity = 2, Rate = 1_500m }] });
        var (_, list, _) = await app.RunPage("/Invoices");
        // Group 1 captures the query string of the first "?view=" link in the list. HtmlDecode
        // turns the rendered "&amp;" back into "&" before it is requested.
        var (_, detail, _) = await app.RunPage("/Invoices", WebUtility.HtmlDecode(Regex.Match(list, "href=\"/Invoices(\\?view=[^\"]*)\"").Groups[1].Value));
        string link = WebUtility.HtmlDecode(Regex.Match(detail, "href=\"/Invoices(\\?[^\"]*handler=Pdf)\"").Groups[1].Value);

        // RunPageBytes returns the raw body, which the PDF needs in place of a decoded string.
        var (status, pdf, _) = await app.RunPageBytes("/Invoices", link);

        Assert.Equal(200, status);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        // The text of all pages is concatenated, so the name is found on whichever page it lands.
        Assert.Contains("Juniper Design Studio", string.Concat(document.GetPages().Select(p => p.Text)));
    }

    [Fact]
    public void AnEmptyBusinessReadsCalmWithNoActivity()
    {
        // A brand-new folder has no accounts, balances or recurring rows.
        var page = Page(OpenData());
        page.OnGet();
        Assert.True(page.HasNoBusinessActivity);
        Assert.Equal((BusinessHealthTone.Calm, "No business activity recorded yet."), (page.HealthGlance.Tone, page.HealthGlance.Headline));
        // With no cash or burn, the runway is null rather than 0.
        Assert.Null(page.CashRunwayMonths);
    }

    [Fact]
    public void AnUnsupportedScheduleCYearIsRefused() =>
        Assert.IsType<Microsoft.AspNetCore.Mvc.BadRequestObjectResult>(Page(OpenData()).OnGet(1999));

    [Fact]
    public void TheOperatingBufferComesOffWhatTheOwnerCanDraw()
    {
        var data = OpenData();
        // A negative buffer is stored as 0.
        Page(data).OnPostSaveOwnerDrawBuffer(-50m);
        Assert.Equal(0m, data.ReadOwnerDrawBuffer());
        Page(data).OnPostSaveOwnerDrawBuffer(2_000m);

        var page = Page(data);
        page.OnGet();
        Assert.Equal(2_000m, page.OwnerDraw.OperatingBuffer);
        // No profit this year: nothing is available, and the buffer never makes the room negative.
        Assert.Equal(0m, page.OwnerDraw.RoomToDraw);
    }

    [Fact]
    public void ABusinessProfitAndLossIsExportedFromTheBusinessAccount()
    {
        var data = OpenData();
        int checking = WithBusinessChecking(data);
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 2, 10), AccountId = checking, Amount = 5_000m, Payee = "Acme Co" },
            new LedgerTransaction { Date = new DateTime(2026, 2, 12), AccountId = checking, Amount = -1_200m, Payee = "Design Software" },
            new LedgerTransaction { Date = new DateTime(2025, 12, 30), AccountId = checking, Amount = -300m, Payee = "Last year's bill" },
        ]);
        // The report service is built directly, with no page model.
        var reports = new BusinessReportService(data, new InvoiceService(data, NullLogger<InvoiceService>.Instance));

        // "pnl" is the report key. The period is 1 January to 31 December 2026, so the 30 December
        // 2025 row falls outside it.
        var csv = reports.BuildCsv("pnl", BusinessReportPeriod.ForYear(2026));

        Assert.NotNull(csv);
        // The file name carries the report name and the period's start and end as yyyyMMdd.
        Assert.Equal("BrimeMex-Business-ProfitLoss-20260101-20261231.csv", csv.FileName);
        // 2026 only: 5,000 in, 1,200 out, 3,800 net over two rows.
        Assert.Contains("Summary,Business-account operating rows (includes rows with no Schedule C line yet),,5000.00,-1200.00,3800.00,2", csv.Content);
        // An unknown report key gives null rather than an exception.
        Assert.Null(reports.BuildCsv("no-such-report", BusinessReportPeriod.ForYear(2026)));
    }
}
