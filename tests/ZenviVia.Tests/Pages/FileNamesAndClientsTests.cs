/*
 * Drives the app's pages end to end through `AppFactory.RunPage`, keeping one cookie dictionary
 * per test so the session carries across requests. Forms are scraped from rendered HTML with
 * `RenderedForm`, edited only where a person would choose, and posted back. Results are then
 * checked through `DataService` or `InvoiceService`. Two tests follow a generated PDF statement
 * from /Import to /PdfReview. The first checks a matching statement reconciliation, and the second
 * checks that rows aimed at a closed account are refused. The last test checks that an inline
 * client save on /Invoices keeps the client's details.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Behind the gate, through the pages as rendered: a PDF statement's check is kept with the statement it
/// was made from, and a client's inline save keeps its bill-to details.</summary>
public class FileNamesAndClientsTests
{
    /// <summary>
    /// Builds a one-page PDF whose content stream places text with the standard
    /// `BT`/`Tf`/`Tm`/`Tj`/`ET` operators. It holds a closing-date line, then a header and three
    /// rows laid out in date, description and amount columns at x 72, 180 and 420.
    /// </summary>
    private static byte[] FebruaryStatement()
    {
        var content = new StringBuilder("BT /F1 10 Tf 1 0 0 1 72 740 Tm (Statement Closing Date: 02/28/2026) Tj ET\n");
        // Rows step down 18 units each: the header at 700, then the rows at 682, 664 and 646.
        var y = 700;
        foreach (var (date, description, amount) in new[] { ("Date", "Description", "Amount"), ("02/03/2026", "Coffee Shop", "-4.50"),
                     ("02/09/2026", "Grocery Market", "-82.17"), ("02/15/2026", "Payroll Deposit", "1,250.00") })
        {
            content.Append($"BT /F1 10 Tf 1 0 0 1 72 {y} Tm ({date}) Tj ET\nBT /F1 10 Tf 1 0 0 1 180 {y} Tm ({description}) Tj ET\n");
            content.Append($"BT /F1 10 Tf 1 0 0 1 420 {y} Tm ({amount}) Tj ET\n");
            y -= 18;
        }
        return TestPdf.OnePage(612, 792, 0, content.ToString(), withFont: true);
    }

    /// <summary>A statement uploaded on /Import, its columns applied and its rows imported on /PdfReview with a
    /// statement check whose balances match (1000.00 - 4.50 - 82.17 + 1250.00 = 2163.33): the account is checked
    /// through the period's end, and /Accounts shows the verdict.</summary>
    [Fact]
    public async Task AMatchingStatementCheckLeavesTheAccountCheckedThroughThePeriodEnd()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        var cookies = new Dictionary<string, string>();
        var upload = new MultipartFormDataContent();
        // The closing quote in the marker keeps it from also matching a `handler=UploadBatch"`
        // form.
        foreach (var (name, value) in RenderedForm.Fields((await app.RunPage("/Import", cookies: cookies)).Body, "handler=Upload\"")) upload.Add(new StringContent(value), name);
        upload.Add(new ByteArrayContent(FebruaryStatement()), "file", "february.pdf");
        await app.RunPage("/Import", "?handler=Upload", cookies, upload);
        // Captures the query of the /PdfReview link for the staged file; it is HTML-decoded before
        // use because it comes from an href attribute.
        var review = Regex.Match((await app.RunPage("/Import", cookies: cookies)).Body, "href=\"/PdfReview(\\?file=[^\"]+)\"").Groups[1].Value;
        // Posts a form to the given /PdfReview handler with the test's cookies and returns the
        // body and any redirect location.
        async Task<(string Body, string? Location)> Post(string handler, IEnumerable<KeyValuePair<string, string>> form)
        {
            var (_, body, location) = await app.RunPage("/PdfReview", "?handler=" + handler, cookies, new FormUrlEncodedContent(form));
            return (body, location);
        }
        var mapping = RenderedForm.Fields((await app.RunPage("/PdfReview", System.Net.WebUtility.HtmlDecode(review), cookies)).Body, "handler=ApplyMapping");
        // `SignedAsPrinted` is chosen because the statement's amounts already carry their own
        // signs.
        mapping["moneyContract"] = "SignedAsPrinted";
        // `Pairs` keeps the form as a list so repeated names such as `include` survive, unlike the
        // dictionary from `Fields`.
        var form = RenderedForm.Pairs((await Post("ApplyMapping", mapping)).Body, "handler=ImportTransactions");
        var typed = new Dictionary<string, string>
        {
            ["accountId"] = accountId.ToString(), ["StatementReconciliation.Enabled"] = "true", ["StatementReconciliation.PeriodStart"] = "2026-02-01",
            ["StatementReconciliation.PeriodEnd"] = "2026-02-28", ["StatementReconciliation.OpeningBalance"] = "1000.00",
            ["StatementReconciliation.ClosingBalance"] = "2163.33", ["StatementReconciliation.ConfirmCompletePostedTransactionList"] = "true",
            ["StatementReconciliation.RecordClosingBalance"] = "true",
        };
        // Rendered values for the typed keys are removed first, so each key is posted once with
        // the test's value.
        form.RemoveAll(field => typed.ContainsKey(field.Key));
        // The three `include` values select transaction rows 0 to 2.
        form.AddRange(typed.Concat([new("include", "0"), new("include", "1"), new("include", "2")]));

        // The first import post returns a review page; its form, posted again as rendered,
        // completes the import and redirects.
        var reviewed = await Post("ImportTransactions", form);
        var (_, imported) = await Post("ImportTransactions", RenderedForm.Pairs(reviewed.Body, "handler=ImportTransactions"));

        Assert.Equal("/Accounts", imported);
        var verification = data.LoadAccountVerificationAxis()[accountId];
        // The reconciliation balances (1000.00 opening plus -4.50, -82.17 and 1250.00 gives
        // 2163.33 closing) must leave the account checked through 2026-02-28.
        Assert.Equal(("checked-user-statement", new DateTime(2026, 2, 28)), (verification.Status, verification.PeriodEnd));
        Assert.Contains("Statement verification:", (await app.RunPage("/Accounts", cookies: cookies)).Body);
    }

    /// <summary>Rows posted on /PdfReview for a closed account, which its account list leaves out, are refused and
    /// nothing is filed there.</summary>
    [Fact]
    public async Task AStatementIsNotImportedIntoAClosedAccount()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        // An open account is created so the import form still has an account to offer besides the
        // closed one.
        data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        int closedId = data.CreateAccount("Old Checking", "Checking", "Checking", "Test Bank", "Joint", "5678", "");
        data.SetAccountClosed(closedId, true);
        var cookies = new Dictionary<string, string>();
        var upload = new MultipartFormDataContent();
        foreach (var (name, value) in RenderedForm.Fields((await app.RunPage("/Import", cookies: cookies)).Body, "handler=Upload\"")) upload.Add(new StringContent(value), name);
        upload.Add(new ByteArrayContent(FebruaryStatement()), "file", "february.pdf");
        await app.RunPage("/Import", "?handler=Upload", cookies, upload);
        var review = Regex.Match((await app.RunPage("/Import", cookies: cookies)).Body, "href=\"/PdfReview(\\?file=[^\"]+)\"").Groups[1].Value;
        var mapping = RenderedForm.Fields((await app.RunPage("/PdfReview", System.Net.WebUtility.HtmlDecode(review), cookies)).Body, "handler=ApplyMapping");
        mapping["moneyContract"] = "SignedAsPrinted";
        var form = RenderedForm.Pairs((await app.RunPage("/PdfReview", "?handler=ApplyMapping", cookies, new FormUrlEncodedContent(mapping))).Body, "handler=ImportTransactions");
        // The closed account's id is posted by hand, since the rendered account list leaves it
        // out.
        form.RemoveAll(field => field.Key == "accountId");
        form.AddRange([new("accountId", closedId.ToString()), new("include", "0"), new("include", "1"), new("include", "2")]);

        var (_, body, _) = await app.RunPage("/PdfReview", "?handler=ImportTransactions", cookies, new FormUrlEncodedContent(form));

        Assert.Contains("Choose an account to import these transactions into.", body);
        // No transaction may reach the closed account after the refusal.
        Assert.DoesNotContain(data.LoadTransactions(), t => t.AccountId == closedId);
    }

    /// <summary>A client renamed from its row's Save on /Invoices keeps the bill-to details its statement prints.</summary>
    [Fact]
    public async Task AClientSavedFromItsInlineFormKeepsItsDetails()
    {
        using var app = new AppFactory();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        // A null id makes `SaveClient` create the client; the details text holds a line break that
        // must come back unchanged.
        var client = invoices.SaveClient(null, "Acme Co", "100 Main St\nSpringfield", "ap@acme.example")!;
        var cookies = new Dictionary<string, string>();
        // Only the client's name is changed in the inline form's fields; everything else is posted
        // as rendered.
        var form = RenderedForm.Fields((await app.RunPage("/Invoices", cookies: cookies)).Body, "invoice-client-form--inline");
        form["ClientFormName"] = "Acme Company";

        var (posted, _, _) = await app.RunPage("/Invoices", "?handler=SaveClient", cookies, new FormUrlEncodedContent(form));

        Assert.Equal(302, posted);
        var saved = Assert.Single(invoices.GetClients());
        // The same id shows the save updated the existing client rather than adding one, and the
        // details and email are unchanged.
        Assert.Equal((client.Id, "Acme Company", "100 Main St\nSpringfield", "ap@acme.example"), (saved.Id, saved.Name, saved.Details, saved.Email));
    }
}
