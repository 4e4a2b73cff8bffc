using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Undoing an import from its Recent Imports row or a rule's apply from its Undo form, and editing a ledger
/// or account row from its filled form, behind the gate, each form posted as the page renders it.</summary>
public class ImportUndoAndLedgerEditTests
{
    /// <summary>A CSV committed through /Import's rendered forms is undone from its Recent Imports row: the ledger is
    /// as it was before the import and the row no longer offers an undo.</summary>
    [Fact]
    public async Task ACommittedCsvImportIsUndoneFromItsRow()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        data.AppendLedgerTransactions([new LedgerTransaction { Date = new DateTime(2026, 2, 20), AccountId = accountId, Amount = -15.00m, Payee = "Bakery" }]);
        var before = data.LoadLedgerTransactions().Select(t => (t.TransactionId, t.Amount)).ToList();
        var cookies = new Dictionary<string, string>();

        var (_, page, _) = await app.RunPage("/Import", cookies: cookies);
        var upload = new MultipartFormDataContent();
        foreach (var (name, value) in RenderedForm.Fields(page, "handler=Upload\"")) upload.Add(new StringContent(value), name);
        upload.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("Date,Description,Amount\n2026-03-05,Corner Grocery,-120.50\n2026-03-07,Payroll,2000.00\n")), "file", "checking.csv");
        var (_, _, location) = await app.RunPage("/Import", "?handler=Upload", cookies, upload);
        var preview = RenderedForm.Fields((await app.RunPage("/Import", location![location.IndexOf('?')..], cookies)).Body, "handler=Preview\"");
        (preview["fieldMapping[0]"], preview["fieldMapping[1]"], preview["fieldMapping[2]"], preview["accountId"]) = ("Date", "Description", "Amount (signed)", accountId.ToString());
        var (_, previewed, _) = await app.RunPage("/Import", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
        await app.RunPage("/Import", "?handler=CommitReviewPackage", cookies, new FormUrlEncodedContent(RenderedForm.Fields(previewed, "handler=CommitReviewPackage\"")));
        Assert.Equal(3, data.LoadLedgerTransactions().Count);

        (_, page, _) = await app.RunPage("/Import", cookies: cookies);
        var (status, _, _) = await app.RunPage("/Import", "?handler=UndoImport", cookies, new FormUrlEncodedContent(RenderedForm.Fields(page, "handler=UndoImport\"")));
        Assert.Equal(302, status);
        Assert.Equal(before, data.LoadLedgerTransactions().Select(t => (t.TransactionId, t.Amount)));
        Assert.DoesNotContain("handler=UndoImport\"", (await app.RunPage("/Import", cookies: cookies)).Body);
    }

    /// <summary>A tagged row excluded from spending, opened from /Transactions in the Edit form and saved with only
    /// its amount changed, keeps its tags and its exclusion.</summary>
    [Fact]
    public async Task ARowsAmountEditedFromTheFilledFormKeepsItsTagsAndExclusion()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        data.AppendLedgerTransactions([new LedgerTransaction
        {
            Date = new DateTime(2026, 3, 5), AccountId = accountId, Amount = -350.00m, Payee = "Airline",
            Tags = "vacation", ExcludedFromBudget = true,
        }]);
        int id = Assert.Single(data.LoadLedgerTransactions()).TransactionId;
        var cookies = new Dictionary<string, string>();

        var (_, page, _) = await app.RunPage("/Transactions", $"?edit={id}", cookies);
        var edit = RenderedForm.Fields(page, "handler=SaveTransaction\"");
        edit["Edit.Amount"] = "-360.00";
        var (status, _, _) = await app.RunPage("/Transactions", "?handler=SaveTransaction", cookies, new FormUrlEncodedContent(edit));

        Assert.Equal(302, status);
        var row = Assert.Single(data.LoadLedgerTransactions());
        Assert.Equal((-360.00m, "vacation", true), (row.Amount, row.Tags, row.ExcludedFromBudget));
    }

    /// <summary>A row's amount changed from /Transactions' filled Edit form is put back from the Undo form the page then
    /// renders.</summary>
    [Fact]
    public async Task AnEditOnTransactionsIsUndoneFromTheUndoForm()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        data.AppendLedgerTransactions([new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = accountId, Amount = -42.10m, Payee = "Corner Grocery" }]);
        int id = Assert.Single(data.LoadLedgerTransactions()).TransactionId;
        var cookies = new Dictionary<string, string>();
        var edit = RenderedForm.Fields((await app.RunPage("/Transactions", $"?edit={id}", cookies)).Body, "handler=SaveTransaction\"");
        edit["Edit.Amount"] = "-24.10";
        await app.RunPage("/Transactions", "?handler=SaveTransaction", cookies, new FormUrlEncodedContent(edit));
        Assert.Equal(-24.10m, Assert.Single(data.LoadLedgerTransactions()).Amount);

        var undo = RenderedForm.Fields((await app.RunPage("/Transactions", cookies: cookies)).Body, "handler=UndoTransaction\"");
        await app.RunPage("/Transactions", "?handler=UndoTransaction", cookies, new FormUrlEncodedContent(undo));

        Assert.Equal(-42.10m, Assert.Single(data.LoadLedgerTransactions()).Amount);
    }

    /// <summary>A savings account added from /Accounts' form, opened from its row and saved with a new balance and
    /// date typed, keeps the savings type its form selects, so it stays in Liquid Total.</summary>
    [Fact]
    public async Task ASavingsRowSavedFromItsFilledFormStaysInLiquidTotal()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        var create = RenderedForm.Fields((await app.RunPage("/Accounts", cookies: cookies)).Body, "handler=CreateAccount\"");
        (create["NewAccount.AccountName"], create["NewAccount.AccountType"], create["NewAccount.CurrentBalance"], create["NewAccount.BalanceAsOf"])
            = ("Rainy Day Savings", "Savings", "10000.00", DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd"));
        await app.RunPage("/Accounts", "?handler=CreateAccount", cookies, new FormUrlEncodedContent(create));
        int id = Assert.Single(data.LoadAccounts()).AccountId;

        var row = RenderedForm.Fields((await app.RunPage("/Accounts", $"?edit={id}", cookies)).Body, "handler=SaveRow\"");
        (row["RowEdit.Balance"], row["RowEdit.StatementDate"]) = ("10500.00", DateTime.Today.ToString("yyyy-MM-dd"));
        var (status, _, _) = await app.RunPage("/Accounts", "?handler=SaveRow", cookies, new FormUrlEncodedContent(row));

        Assert.Equal(302, status);
        Assert.Equal(10_500.00m, data.GetAccountsSummary().LiquidTotal);
    }

    /// <summary>A rule saved from /CategoryRules' previewed form and applied to an existing row, then undone from its
    /// Recent Applies row's Undo form, is listed under Recent Applies as undone.</summary>
    [Fact]
    public async Task ARuleApplyUndoneFromItsFormIsListedAsUndone()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        int accountId = data.CreateAccount("Everyday Checking", "Checking", "Checking", "Test Bank", "Joint", "1234", "");
        data.AppendLedgerTransactions([new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = accountId, Amount = -42.10m, Payee = "Corner Grocery" }]);
        int groceries = data.AppendCategory("Groceries", false).CategoryId;
        var cookies = new Dictionary<string, string>();

        var preview = RenderedForm.Fields((await app.RunPage("/CategoryRules", cookies: cookies)).Body, "handler=Preview\"");
        (preview["Input.Text"], preview["Input.CategoryId"]) = ("Corner Grocery", groceries.ToString());
        var (_, previewed, _) = await app.RunPage("/CategoryRules", "?handler=Preview", cookies, new FormUrlEncodedContent(preview));
        var save = RenderedForm.Fields(previewed, "handler=Save\"");
        save["ApplyToExisting"] = "true";
        await app.RunPage("/CategoryRules", "?handler=Save", cookies, new FormUrlEncodedContent(save));
        Assert.Equal(groceries, Assert.Single(data.LoadLedgerTransactions()).CategoryId);

        var (_, page, _) = await app.RunPage("/CategoryRules", cookies: cookies);
        var undo = RenderedForm.Fields(page, "handler=Undo\"");
        await app.RunPage("/CategoryRules", "?handler=Undo", cookies, new FormUrlEncodedContent(undo));

        Assert.Null(Assert.Single(data.LoadLedgerTransactions()).CategoryId);
        Assert.True(Assert.Single(data.LoadRecentCategoryRuleApplies()).Undone);
    }
}
