using System.Net;
using System.Text.RegularExpressions;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The ledger pages (accounts, loans, holdings, transactions and their review) open from the
/// running app, and their forms do their work.
/// </summary>
public class LedgerPagesTests(AppFactory app) : IClassFixture<AppFactory>
{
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
    [InlineData("/NetWorth", "hero__title")]
    [InlineData("/Captured", "<h1>Captured</h1>")]
    [InlineData("/ExpenseReceipts", "<h1>Expense receipts</h1>")]
    [InlineData("/AutoImport", "<h1>Auto Import</h1>")]
    [InlineData("/FinancialSites", "<h1>Financial Sites</h1>")]
    public async Task PageOpens(string path, string expected)
    {
        var response = await app.NoRedirectClient().GetAsync(path);
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {body}");
        Assert.Contains(expected, body);
    }

    [Theory]
    [InlineData("/Reconcile", "/Accounts")]
    public async Task OldOrEmptyRoutesGoWhereTheWorkIs(string path, string target)
    {
        var response = await app.NoRedirectClient().GetAsync(path);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith(target, response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task AnAccountAddedIsListedAndABlankBalanceIsRefused()
    {
        var client = app.CreateClient();
        string refused = await Post(client, "/Accounts", "CreateAccount", new()
        {
            ["NewAccount.AccountName"] = "Rainy Day Savings",
            ["NewAccount.AccountType"] = "Savings",
        });
        Assert.Contains("Current balance is required", refused);
        Assert.DoesNotContain("<td>Rainy Day Savings</td>", refused);

        string added = await Post(client, "/Accounts", "CreateAccount", new()
        {
            ["NewAccount.AccountName"] = "Everyday Checking",
            ["NewAccount.AccountType"] = "Checking",
            ["NewAccount.CurrentBalance"] = "1250.00",
        });
        Assert.Contains("<td>Everyday Checking</td>", added);
    }

    [Fact]
    public async Task ALoanAddedOnAccountsShowsOnLoans()
    {
        var client = app.CreateClient();
        await Post(client, "/Accounts", "CreateLoan", new()
        {
            ["NewLoan.AccountName"] = "Maple St Mortgage",
            ["NewLoan.Lender"] = "First Mutual",
            ["NewLoan.CurrentBalance"] = "210000",
            ["NewLoan.Apr"] = "6.25",
            ["NewLoan.MonthlyPayment"] = "1400",
        });
        Assert.Contains("Maple St Mortgage", await client.GetStringAsync("/Loans"));
    }

    [Fact]
    public async Task AHoldingSavedShowsOnHoldingsAndOneWithoutSymbolIsRefused()
    {
        var client = app.CreateClient();
        int accountId = await NewAccount(client, "Brokerage One", "Brokerage");

        string refused = await Post(client, "/Holdings", "SaveHolding", new()
        {
            ["Edit.AccountId"] = accountId.ToString(),
            ["Edit.Quantity"] = "10",
            ["Edit.CostBasisTotal"] = "900",
        });
        Assert.Contains("Symbol and account are required.", refused);

        string saved = await Post(client, "/Holdings", "SaveHolding", new()
        {
            ["Edit.AccountId"] = accountId.ToString(),
            ["Edit.Symbol"] = "vtsax",
            ["Edit.Quantity"] = "10",
            ["Edit.CostBasisTotal"] = "900",
        });
        Assert.Contains("VTSAX", saved);
    }

    [Fact]
    public async Task AnUncategorizedTransactionIsListedUntilItGetsACategory()
    {
        var client = app.CreateClient();
        int accountId = await NewAccount(client, "Household Checking", "Checking");

        await Post(client, "/Transactions", "SaveTransaction", new()
        {
            ["Edit.AccountId"] = accountId.ToString(),
            ["Edit.Date"] = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"),
            ["Edit.Amount"] = "-64.20",
            ["Edit.Payee"] = "Blue Heron Grocers",
        });
        Assert.Contains("Blue Heron Grocers", await client.GetStringAsync("/Transactions"));
        Assert.Contains("Blue Heron Grocers", await client.GetStringAsync("/Uncategorized"));

        await Post(client, "/PayeeRenames", "SeedCategories", new());
        string transactions = await client.GetStringAsync("/Transactions");
        int transactionId = int.Parse(Regex.Match(transactions,
            @"<td>Blue Heron Grocers</td>(?:(?!</tr>).)*?<td>-64.20</td>(?:<td>[^<]*</td>){3}<td>(\d+)</td>", RegexOptions.Singleline).Groups[1].Value);
        int categoryId = int.Parse(Regex.Match(transactions, @"<tr><td>(\d+)</td><td>Groceries</td>").Groups[1].Value);
        await Post(client, "/Transactions", "BulkEdit", new()
        {
            ["SelectedTransactionIds"] = transactionId.ToString(),
            ["BulkEdit.CategoryChoice"] = "set",
            ["BulkEdit.CategoryId"] = categoryId.ToString(),
        });
        Assert.DoesNotContain("Blue Heron Grocers", await client.GetStringAsync("/Uncategorized"));
    }

    private async Task<int> NewAccount(HttpClient client, string name, string type)
    {
        string page = await Post(client, "/Accounts", "CreateAccount", new()
        {
            ["NewAccount.AccountName"] = name,
            ["NewAccount.AccountType"] = type,
            ["NewAccount.CurrentBalance"] = "100",
        });
        return int.Parse(Regex.Match(page, @"<tr><td>(\d+)</td><td>" + Regex.Escape(name) + "</td>").Groups[1].Value);
    }

    /// <summary>Posts a form to a page handler the way the page's own form does (with its
    /// anti-forgery token) and returns the page the redirect lands on.</summary>
    private static async Task<string> Post(HttpClient client, string path, string handler, Dictionary<string, string> fields)
    {
        string form = await client.GetStringAsync(path);
        fields["__RequestVerificationToken"] = Regex.Match(form,
            "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync(path + "?handler=" + handler, new FormUrlEncodedContent(fields));
        string body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path} {handler}: {(int)response.StatusCode} {body}");
        return body;
    }
}
