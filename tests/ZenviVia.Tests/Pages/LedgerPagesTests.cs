using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The ledger pages (accounts, loans, holdings, transactions and their review) as an unactivated
/// user finds them: exploring the example household, where adding their own records is sent to
/// activation and the example rows can be worked.
/// </summary>
public class LedgerPagesTests(AppFactory app) : IClassFixture<AppFactory>
{
    private void Explore()
    {
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
    }

    [Theory]
    [InlineData("/Transactions", "<h1>Transactions</h1>")]
    [InlineData("/TransactionReview", "<h1>Transaction Review</h1>")]
    [InlineData("/Uncategorized", "Uncategorized review")]
    [InlineData("/CategoryRules", "<h1>Category Rules</h1>")]
    [InlineData("/CategorizeAi", "hero__title")]
    [InlineData("/PayeeRenames", "<h1>Payee Renames</h1>")]
    [InlineData("/Accounts", "<h1>Accounts</h1>")]
    [InlineData("/BalanceTransfers", "0% APR promo tracking")]
    [InlineData("/Loans", "<h1>Loans</h1>")]
    [InlineData("/Holdings", "<h1>Holdings</h1>")]
    [InlineData("/Equity", "<h1>Equity</h1>")]
    [InlineData("/NetWorth", "networth-statement-title")]
    [InlineData("/ExpenseReceipts", "<h1>Expense receipts</h1>")]
    [InlineData("/FinancialSites", "<h1>Financial Sites</h1>")]
    [InlineData("/Statement", "statement-shell")]
    public async Task PageOpens(string path, string expected)
    {
        Explore();
        var response = await app.NoRedirectClient().GetAsync(path);
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {response.Headers.Location} {body[..Math.Min(body.Length, 1500)]}");
        Assert.Contains(expected, body);
    }

    /// <summary>Old or idle routes send the user on: Reconcile to the Accounts hub, RecoverAccounts
    /// home when nothing is waiting, and the file-import rooms (bringing one's own data, a locked
    /// job) to activation.</summary>
    [Theory]
    [InlineData("/Reconcile", "/Accounts")]
    [InlineData("/RecoverAccounts", "/")]
    [InlineData("/Captured", "/Activate?boundary=bring-your-own-data")]
    [InlineData("/AutoImport", "/Activate?boundary=bring-your-own-data")]
    public async Task PageSendsTheUserOn(string path, string to)
    {
        Explore();
        var response = await app.NoRedirectClient().GetAsync(path);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith(to, response.Headers.Location!.OriginalString);
    }

    /// <summary>Adding one's own account, loan, holding or transaction is a locked job: while
    /// exploring it is sent to activation and nothing is added.</summary>
    [Theory]
    [InlineData("/Accounts", "CreateAccount", "add-account", "NewAccount.AccountName", "Everyday Checking")]
    [InlineData("/Accounts", "CreateLoan", "add-loan", "NewLoan.AccountName", "Maple St Mortgage")]
    [InlineData("/Holdings", "SaveHolding", "add-holding", "Edit.Symbol", "ZZTOP")]
    [InlineData("/Transactions", "SaveTransaction", "add-transaction", "Edit.Payee", "Blue Heron Grocers")]
    public async Task AddingOwnRecordsWhileExploringGoesToActivation(string page, string handler, string surface, string field, string value)
    {
        Explore();
        var client = app.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await Post(client, page, handler, new() { [field] = value });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Activate?boundary=" + surface, response.Headers.Location!.OriginalString);
        Assert.DoesNotContain(value, await client.GetStringAsync(page));
    }

    [Fact]
    public async Task AnUncategorizedRowIsListedUntilItGetsACategory()
    {
        Explore();
        var client = app.CreateClient();
        string transactions = await client.GetStringAsync("/Transactions");
        // The first ledger row of the example household: its payee and its ledger transaction id.
        var row = Regex.Match(transactions,
            @"<tr><td>[^<]*</td><td>[^<]*</td><td>\d+</td><td>([^<]+)</td>(?:<td>[^<]*</td>){10}<td>(\d+)</td>");
        string payee = row.Groups[1].Value, transactionId = row.Groups[2].Value;
        int categoryId = int.Parse(Regex.Match(transactions, @"<tr><td>(\d+)</td><td>Groceries</td>").Groups[1].Value);
        Assert.DoesNotContain(payee, await client.GetStringAsync("/Uncategorized"));

        await Post(client, "/Transactions", "BulkEdit", new()
        {
            ["SelectedTransactionIds"] = transactionId,
            ["BulkEdit.CategoryChoice"] = "clear",
        });
        Assert.Contains(payee, await client.GetStringAsync("/Uncategorized"));

        await Post(client, "/Transactions", "BulkEdit", new()
        {
            ["SelectedTransactionIds"] = transactionId,
            ["BulkEdit.CategoryChoice"] = "set",
            ["BulkEdit.CategoryId"] = categoryId.ToString(),
        });
        Assert.DoesNotContain(payee, await client.GetStringAsync("/Uncategorized"));
    }

    /// <summary>Closing the month posts the rows its form renders (the example household's card,
    /// bank and retirement balances): the close is saved with a snapshot row each.</summary>
    [Fact]
    public async Task TheMonthlyCloseFormAsRenderedClosesTheMonth()
    {
        Explore();
        var client = app.CreateClient();
        string page = await client.GetStringAsync("/MonthlyClose");
        var response = await client.PostAsync("/MonthlyClose", new FormUrlEncodedContent(RenderedForm.Fields(page, "name=\"CloseDate\"")));
        Assert.Contains("Monthly close saved &#x2014; 5 snapshot rows written", await response.Content.ReadAsStringAsync());
    }

    /// <summary>Closing the month from the rendered form with the suggested business month cleared (and no
    /// business amounts typed) saves the close and its snapshot rows.</summary>
    [Fact]
    public async Task AMonthlyCloseWithABlankBusinessMonthSavesTheRest()
    {
        Explore();
        var client = app.CreateClient();
        var form = RenderedForm.Fields(await client.GetStringAsync("/MonthlyClose"), "name=\"CloseDate\"");
        form["BusinessMonthly.Month"] = "";
        var response = await client.PostAsync("/MonthlyClose", new FormUrlEncodedContent(form));
        Assert.Contains("Monthly close saved &#x2014; 5 snapshot rows written", await response.Content.ReadAsStringAsync());
    }

    /// <summary>A card account on Accounts opens /Cards with the new-card form filled from it.</summary>
    [Fact]
    public async Task ACardAccountFillsTheNewCardForm()
    {
        Explore();
        int id = app.Services.GetRequiredService<DataService>().CreateAccount("Acme Travel Card", "Credit Card", "", "Northstar Card Services", "Alex", "5521", "");
        string page = await app.CreateClient().GetStringAsync("/Cards?fromAccount=" + id);
        Assert.Contains("Filled in from the Acme Travel Card account on Accounts.", page);
        Assert.Contains("name=\"NewCard.CardName\" value=\"Acme Travel Card\"", page);
        Assert.Contains("<dt>Owner Suggestions</dt><dd>Alex, Jordan</dd>", page);
    }

    /// <summary>Deleting a balance transfer from its row's form removes it.</summary>
    [Fact]
    public async Task DeletingABalanceTransferFromItsFormRemovesIt()
    {
        Explore();
        var data = app.Services.GetRequiredService<DataService>();
        data.SaveBalanceTransfer(new BalanceTransfer { ToCardName = "Acme Rewards Visa", ToCardLast4 = "1198", Amount = 3000m, Fee = 90m, TransferDate = DateTime.Today.AddMonths(-2), PromoEndDate = DateTime.Today.AddMonths(10) });
        var client = app.CreateClient();
        string page = await client.GetStringAsync("/BalanceTransfers");
        var response = await client.PostAsync("/BalanceTransfers?handler=Delete", new FormUrlEncodedContent(RenderedForm.Fields(page, "Delete BT #")));
        Assert.Contains("Balance transfer 1 deleted.", await response.Content.ReadAsStringAsync());
        Assert.Empty(data.LoadBalanceTransfers(wholeHousehold: true));
    }

    /// <summary>Editing a transfer's notes from its edit form as rendered keeps its balance and status.</summary>
    [Fact]
    public async Task EditingABalanceTransfersNotesKeepsItsBalance()
    {
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        var transfer = new BalanceTransfer { ToCardName = "Acme Rewards Visa", ToCardLast4 = "1198", Amount = 3000m, Fee = 90m, FeePercent = 3m, CurrentBalance = 2_500m, TransferDate = DateTime.Today.AddMonths(-2), PromoEndDate = DateTime.Today.AddMonths(10) };
        data.SaveBalanceTransfer(transfer);
        var client = own.CreateClient();
        var form = RenderedForm.Fields(await client.GetStringAsync($"/BalanceTransfers?edit={transfer.BTId}"), "id=\"bt-edit\"");
        form["Edit.Notes"] = "Autopay set";
        var response = await client.PostAsync("/BalanceTransfers?handler=Save", new FormUrlEncodedContent(form));
        Assert.Contains($"Balance transfer {transfer.BTId} saved.", await response.Content.ReadAsStringAsync());
        var saved = data.LoadBalanceTransfers(wholeHousehold: true).Single(b => b.BTId == transfer.BTId);
        Assert.Equal((2_500m, "active", 3m, "Autopay set"), (saved.CurrentBalance, saved.Status, saved.FeePercent, saved.Notes));
    }

    /// <summary>Posts a form to a page handler the way the page's own form does, with its
    /// anti-forgery token.</summary>
    private static async Task<HttpResponseMessage> Post(HttpClient client, string path, string handler, Dictionary<string, string> fields)
    {
        string form = await client.GetStringAsync(path);
        fields["__RequestVerificationToken"] = Regex.Match(form,
            "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync(path + "?handler=" + handler, new FormUrlEncodedContent(fields));
    }

    /// <summary>Behind the gate: a new financial site posted without a name comes back with the typed login URL kept.</summary>
    [Fact]
    public async Task ANewFinancialSiteRefusedForItsNameKeepsTheTypedUrl()
    {
        using var own = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var fields = RenderedForm.Fields((await own.RunPage("/FinancialSites", "", cookies)).Body, "action=\"/FinancialSites?handler=Save\"");
        fields["Form.LoginUrl"] = "https://bank.example/login";

        var (status, page, _) = await own.RunPage("/FinancialSites", "?handler=Save", cookies, new FormUrlEncodedContent(fields));

        Assert.Equal(200, status);
        Assert.Contains("name=\"Form.LoginUrl\" value=\"https://bank.example/login\"", page);
    }
}
