/*
 * Each test builds a DataService over a fresh temp folder, or takes the one inside its own
 * AppFactory, and fills the page model's bound form object directly, or posts a page's rendered
 * form over HTTP. It calls the handler, then reads the result back through DataService or a second
 * page model's OnGet. Page models that need a request get a bare HttpContext through On, and
 * services other than DataService come from the shared fixture's container. The AddAccount and
 * ShownBalance helpers give the account tests one way to create an account and one way to read its
 * balance as the Accounts page shows it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The jobs of the ledger pages that need the household's own data (explore mode refuses them and
/// sends the user to activation): payee renames, filing uncategorized rows, adding accounts, loans,
/// holdings and equity grants, net worth over them, balance transfers and reconciling an account to
/// its statement. They run on the page models and the DataService the start creates, over a data
/// folder of the test's own. Figures are worked by hand.
/// </summary>
public class LedgerPageRulesTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// A GUID-named directory under the temp path is created on every call, so no two tests share a
    /// ledger file. DataService finds that folder through the in-memory "DataFolder" setting.
    /// </summary>
    private static DataService OpenData() =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataFolder"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-ledger-" + Guid.NewGuid().ToString("N"))).FullName
        }).Build());

    /// <summary>
    /// The page gets a PageContext with a plain DefaultHttpContext, so handlers that touch the
    /// request or response run outside routing. The same instance is returned, so the call can wrap
    /// a constructor inline.
    /// </summary>
    private static T On<T>(T page) where T : PageModel
    {
        page.PageContext = new PageContext { HttpContext = new DefaultHttpContext() };
        return page;
    }

    private static AccountsModel Accounts(DataService data) => On(new AccountsModel(data));
    /// <summary>
    /// Holdings and Equity are instance methods because they take PriceFetchService and
    /// PreferencesService from the fixture's container. The DataService is still the test's own, so
    /// writes land in the test's folder.
    /// </summary>
    private HoldingsModel Holdings(DataService data) =>
        On(new HoldingsModel(data, app.Services.GetRequiredService<PriceFetchService>(), app.Services.GetRequiredService<PreferencesService>()));
    private EquityModel Equity(DataService data) => On(new EquityModel(data, app.Services.GetRequiredService<PriceFetchService>()));

    /// <summary>
    /// The account is created through the Accounts page's create handler, and the test fails unless
    /// the success message starts with "✓ Added " and the name. The id is found afterwards by name,
    /// so the name must be unique in that folder or Single throws.
    /// </summary>
    private static int AddAccount(DataService data, string name, string type, decimal balance, DateTime asOf)
    {
        var page = Accounts(data);
        page.NewAccount = new NewAccountForm { AccountName = name, AccountType = type, Institution = "Test Bank", CurrentBalance = balance, BalanceAsOf = asOf };
        page.OnPostCreateAccount();
        Assert.StartsWith("✓ Added " + name, page.SuccessMessage);
        return data.LoadAccounts().Single(a => a.AccountName == name).AccountId;
    }

    /// <summary>
    /// The balance is read as the page renders it. OnGet fills Summary rows keyed by column header,
    /// and the "Balance" cell's text goes back through ParseMoney. The check therefore covers the
    /// displayed figure, and it fails if no row, or more than one, has that name.
    /// </summary>
    private static decimal ShownBalance(DataService data, string name)
    {
        var page = Accounts(data);
        page.OnGet();
        return data.ParseMoney(page.Summary.Rows.Single(r => r["Account Name"] == name)["Balance"]);
    }

    /// <summary>
    /// The folder gets a categories.csv with a single expense category, Groceries with id 7. It
    /// also gets one purchase of -120.50 on 5 March 2026 under the given payee, with no CategoryId,
    /// so the row starts uncategorized. The same DataService is returned for chaining.
    /// </summary>
    private static DataService WithGroceryPurchase(DataService data, string payee)
    {
        File.WriteAllText(Path.Combine(data.DataFolder, "categories.csv"),
            "CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes\n7,Groceries,,false,,,\n");
        data.AppendLedgerTransactions([new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = 1, Amount = -120.50m, Payee = payee }]);
        return data;
    }

    [Fact]
    public void APayeeRuleRenamesTheTransactionsItMatches()
    {
        var data = WithGroceryPurchase(OpenData(), "SQ *CORNER GROCERY 0423");
        // The pattern carries spaces and lowercase while the raw payee is uppercase with a prefix
        // and suffix. The toast shows the trimmed pattern, and the rename still hits "SQ *CORNER
        // GROCERY 0423".
        var page = new PayeeRenamesModel(data) { NewPattern = " corner grocery ", NewDisplayName = "Corner Grocery" };
        page.OnPostAdd();

        Assert.StartsWith("✓ Added \"corner grocery\"", page.Toast);
        // The rename reaches a row that was already stored before the rule was added. RawPayee
        // keeps the bank's text and Payee takes the display name.
        var row = Assert.Single(data.LoadTransactions());
        Assert.Equal(("Corner Grocery", "SQ *CORNER GROCERY 0423"), (row.Payee, row.RawPayee));
    }

    /// <summary>A receipt posted with the intent the page rendered is attached to the purchase and stored.</summary>
    [Fact]
    public async Task AReceiptIsAttachedToAPurchase()
    {
        var data = WithGroceryPurchase(OpenData(), "Corner Grocery");
        var id = Assert.Single(data.LoadLedgerTransactions()).TransactionId;
        var protection = app.Services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>();
        // The intent comes from a GET for this transaction id. The posting model below sets no
        // TransactionId, so the attachment reaches the purchase only through that intent.
        var shown = On(new ExpenseReceiptsModel(data, protection) { TransactionId = id });
        shown.OnGet();
        var bytes = "%PDF-1.4 receipt"u8.ToArray();
        // A second model instance stands in for a separate POST request. Only the rendered Intent
        // and the uploaded file go with it.
        var post = On(new ExpenseReceiptsModel(data, protection)
        {
            Intent = shown.Intent,
            Document = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "Document", "receipt.pdf"),
        });
        await post.OnPostAttachAsync();

        Assert.Equal("Receipt attached.", post.Toast);
        var receipt = Assert.Single(data.LoadExpenseReceipts());
        Assert.Equal(("attached", "receipt.pdf", "application/pdf"), (receipt.State, receipt.OriginalFileName, receipt.ContentType));
        Assert.True(data.ExpenseReceiptFileExists(receipt));
    }

    [Fact]
    public void AnUncategorizedRowIsFiledByItsPayeeFromTheUncategorizedPage()
    {
        var data = WithGroceryPurchase(OpenData(), "Corner Grocery");
        var page = new UncategorizedModel(data);
        page.OnGet();
        // TopPayees groups the uncategorized rows by payee. The one purchase gives a single group,
        // whose NormalizedPayee is the pattern used below.
        var payee = Assert.Single(page.TopPayees);

        // The page's "Apply" posts the row's pattern to /api/categorize/by-payee, which files every
        // uncategorized row of that payee.
        Assert.Equal(1, data.CategorizeByPayeePattern(payee.NormalizedPayee, 7));

        // A fresh model is needed because the first one's lists were filled before the row was
        // filed. After filing, LoadTransactions resolves CategoryId 7 to its name through
        // categories.csv.
        page = new UncategorizedModel(data);
        page.OnGet();
        Assert.Empty(page.AllRows);
        Assert.Equal("Groceries", Assert.Single(data.LoadTransactions()).Category);
    }

    [Fact]
    public void AnAccountAndALoanAreAddedAndListed()
    {
        var data = OpenData();
        AddAccount(data, "Everyday Checking", "Checking", 12_000m, new DateTime(2026, 11, 30));
        var accounts = Accounts(data);
        accounts.NewLoan = new NewLoanForm
        {
            AccountName = "Maple St Mortgage", Lender = "Test Bank", CurrentBalance = 200_000m, BalanceAsOf = new DateTime(2026, 11, 30),
            OriginalPrincipal = 250_000m, Apr = 6m, MonthlyPayment = 1_500m, MaturityDate = new DateTime(2050, 1, 1),
        };
        accounts.OnPostCreateLoan();
        Assert.StartsWith("✓ Created loan Maple St Mortgage", accounts.SuccessMessage);

        // The checking balance is still the 12,000 entered after the loan is created, so the loan
        // does not draw on the other account.
        Assert.Equal(12_000m, ShownBalance(data, "Everyday Checking"));
        var loans = On(new LoansModel(data));
        loans.OnGet();
        var loan = Assert.Single(loans.Loans);
        // Paid down 250,000 - 200,000 = 50,000, a fifth of the original principal.
        Assert.Equal(("Maple St Mortgage", 200_000m, 50_000m, 0.2m), (loan.Account.AccountName, loan.CurrentBalance, loan.PrincipalPaidToDate, loan.PercentPaidDown));
    }

    /// <summary>Behind the gate, through the forms as rendered, name and notes left blank: a holding
    /// is added and listed under its account, and a lot is added to it.</summary>
    [Fact]
    public async Task AHoldingIsAddedAndListedUnderItsAccountAndALotAddedToIt()
    {
        // This test uses its own AppFactory, so its DataService and folder are separate from the
        // shared fixture. The same cookies dictionary goes to every RunPage call, so each post
        // goes with the state its render set.
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        int brokerage = data.CreateAccount("Taxable Brokerage", "Brokerage", "", "Test Bank", "", "", "");
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await own.RunPage("/Holdings", "", cookies);
        // Only the account, symbol, quantity and basis are typed. Every other field, name and
        // notes included, is posted as the page rendered it.
        var holding = RenderedForm.Fields(page, "action=\"/Holdings?handler=SaveHolding\"");
        (holding["Edit.AccountId"], holding["Edit.Symbol"], holding["Edit.Quantity"], holding["Edit.CostBasisTotal"]) = (brokerage.ToString(), " vti ", "10", "2000");
        await own.RunPage("/Holdings", "?handler=SaveHolding", cookies, new FormUrlEncodedContent(holding));

        var added = Assert.Single(data.GetHoldingsSummary().Groups.SelectMany(g => g.Holdings));
        // The symbol typed as " vti " is stored trimmed and uppercased.
        Assert.Equal(("VTI", brokerage, 10m, 2_000m), (added.Symbol, added.AccountId, added.Quantity, added.CostBasisTotal));
        (_, page, _) = await own.RunPage("/Holdings", "", cookies);
        // The whole start of the listing row is matched: account name, then the holding id as an
        // ?edit= link, then the symbol.
        Assert.Contains($"<tr><td>Taxable Brokerage</td><td><a href=\"?edit={added.HoldingId}\">{added.HoldingId}</a></td><td>VTI</td>", page);

        var lot = RenderedForm.Fields(page, "action=\"/Holdings?handler=AddLot\"");
        (lot["Lot.HoldingId"], lot["Lot.Quantity"], lot["Lot.CostBasisTotal"]) = (added.HoldingId.ToString(), "5", "1100");
        await own.RunPage("/Holdings", "?handler=AddLot", cookies, new FormUrlEncodedContent(lot));
        Assert.Contains(data.GetHoldingsSummary().Groups.Single().Holdings.Single().Lots, l => l.Quantity == 5m && l.CostBasisTotal == 1_100m);
    }

    /// <summary>Behind the gate, a lot imported without a statement basis is confirmed from its own
    /// row's form as rendered, with only the broker's cost basis typed.</summary>
    [Fact]
    public async Task ALotsBasisIsConfirmedFromItsRowsForm()
    {
        using var own = new AppFactory();
        var data = own.Services.GetRequiredService<DataService>();
        int brokerage = data.CreateAccount("Taxable Brokerage", "Brokerage", "", "Test Bank", "", "", "");
        // The import gives quantity only, so the lot it creates is flagged for basis confirmation.
        // The assertion below fails unless that flag is set.
        data.ImportHoldingsSnapshot(brokerage, [new HoldingImportRow { Symbol = "VTI", Quantity = 10m }]);
        Assert.True(data.GetHoldingsSummary().Groups.Single().Holdings.Single().Lots.Single().NeedsBasisConfirmation);
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await own.RunPage("/Holdings", "", cookies);
        var confirm = RenderedForm.Fields(page, "action=\"/Holdings?handler=ConfirmLotBasis\"");
        // Only the basis field is overwritten; the lot's identity is posted as the row's own form
        // rendered it.
        confirm["costBasisTotal"] = "2100";
        await own.RunPage("/Holdings", "?handler=ConfirmLotBasis", cookies, new FormUrlEncodedContent(confirm));

        var lot = data.GetHoldingsSummary().Groups.Single().Holdings.Single().Lots.Single();
        // The quantity of 10 is untouched, the basis is 2,100, and the flag is cleared.
        Assert.Equal((10m, 2_100m, false), (lot.Quantity, lot.CostBasisTotal, lot.NeedsBasisConfirmation));
    }

    [Fact]
    public void AnEquityGrantIsAddedWithItsVestingSchedule()
    {
        var data = OpenData();
        var page = Equity(data);
        // Four yearly tranches of 1,000 / 4 = 250 shares; granted two years and a month ago, the
        // first two have vested.
        page.Edit = new EquityModel.GrantForm
        {
            Ticker = "acme", GrantType = EquityGrantType.Rsu, GrantDate = DateTime.Today.AddYears(-2).AddMonths(-1), TotalShares = 1_000m,
            GenerateSchedule = true, VestingYears = 4, Frequency = VestFrequency.Annual, CliffMonths = 12,
        };
        page.OnPostSaveGrant();
        // The ticker typed as "acme" is saved and reported uppercased.
        Assert.Equal("Added ACME grant of 1000 shares with a 4-tranche vesting schedule.", page.SuccessMessage);

        page = Equity(data);
        page.OnGet();
        var grant = Assert.Single(page.Summary.Grants);
        // Of 1,000 shares, 500 vested leaves 500 unvested.
        Assert.Equal(("ACME", 500m, 500m), (grant.Grant.Ticker, grant.VestedShares, grant.UnvestedShares));
    }

    [Fact]
    public void NetWorthIsTheAccountsLessTheLoans()
    {
        var data = OpenData();
        AddAccount(data, "Everyday Checking", "Checking", 12_000m, new DateTime(2026, 11, 30));
        AddAccount(data, "Taxable Brokerage", "Brokerage", 30_000m, new DateTime(2026, 11, 30));
        var accounts = Accounts(data);
        // The loan gives only a name, type, balance and date. That is enough for a liability that
        // counts against net worth.
        accounts.NewLoan = new NewLoanForm { AccountName = "Car Loan", LoanType = "auto", CurrentBalance = 8_000m, BalanceAsOf = new DateTime(2026, 11, 30) };
        accounts.OnPostCreateLoan();

        var page = new NetWorthModel(data);
        page.OnGet();

        // 12,000 + 30,000 = 42,000 of assets, less the 8,000 still owed: 34,000.
        var month = page.History.MonthlyTotals.Single(m => m.Month == new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        Assert.Equal((42_000m, -8_000m, 34_000m), (month.Assets, month.Liabilities, month.NetWorth));
    }

    [Fact]
    public void ABalanceTransferIsRecordedWithItsFee()
    {
        var data = OpenData();
        var page = On(new BalanceTransfersModel(data, new BtPayoffSimulator(data)));
        // No Fee is set; it is worked from FeePercent. Status "active" puts the transfer in the
        // page's Active list.
        page.Edit = new BalanceTransfer
        {
            ToCardName = "Blue Card", ToCardLast4 = "4321", Amount = 3_000m, FeePercent = 3m, PostPromoAPR = 29.99m, Status = "active",
            TransferDate = DateTime.Today.AddMonths(-1), PromoEndDate = DateTime.Today.AddMonths(17),
        };
        page.OnPostSave();
        // Id 1 is the first id the empty folder hands out.
        Assert.StartsWith("Balance transfer 1 added.", page.SuccessMessage);

        page = On(new BalanceTransfersModel(data, new BtPayoffSimulator(data)));
        page.OnGet();
        // A 3% fee on 3,000 is 90; the balance starts at 3,090.
        var transfer = Assert.Single(page.Active);
        Assert.Equal(("Blue Card", 90m, 3_090m), (transfer.ToCardName, transfer.Fee, transfer.CurrentBalance));
    }

    [Fact]
    public void AnAccountIsReconciledToItsStatementAndAnOlderStatementKeepsTheNewerBalance()
    {
        var data = OpenData();
        // The opening balance is dated 31 January 2026, so each statement below is compared
        // against it by date.
        int checking = AddAccount(data, "Everyday Checking", "Checking", 12_000m, new DateTime(2026, 1, 31));

        var page = Accounts(data);
        // A statement dated 31 March is newer than the 31 January balance, so it becomes the shown
        // balance of 11,500.
        page.RowEdit = new AccountRowEdit { AccountId = checking, AccountName = "Everyday Checking", Balance = 11_500m, StatementDate = new DateTime(2026, 3, 31) };
        page.OnPostSaveRow();
        Assert.True(page.BalanceSaveCompleted, page.SuccessMessage);
        Assert.Equal(11_500m, ShownBalance(data, "Everyday Checking"));

        page = Accounts(data);
        // A 28 February statement is older than the 31 March one. The message says the March
        // balance is still the current one, and the shown balance stays 11,500.
        page.RowEdit = new AccountRowEdit { AccountId = checking, AccountName = "Everyday Checking", Balance = 11_000m, StatementDate = new DateTime(2026, 2, 28) };
        page.OnPostSaveRow();
        Assert.Contains("is still the current one", page.SuccessMessage);
        Assert.Equal(11_500m, ShownBalance(data, "Everyday Checking"));
    }

    [Fact]
    public void RecordsMissingWhatTheirPagesNeedAreRefusedAndNothingIsSaved()
    {
        var data = OpenData();
        var accounts = Accounts(data);
        // A null balance is refused; the message asks for 0.00 rather than taking a missing
        // balance as zero.
        accounts.NewAccount = new NewAccountForm { AccountName = "Everyday Checking", CurrentBalance = null };
        accounts.OnPostCreateAccount();
        Assert.Equal("⚠️ Current balance is required — enter 0.00 if this account is empty.", accounts.SuccessMessage);
        // A name of only spaces counts as blank.
        accounts.NewLoan = new NewLoanForm { AccountName = " ", CurrentBalance = 8_000m };
        accounts.OnPostCreateLoan();
        Assert.Equal("⚠️ Loan name is required.", accounts.SuccessMessage);
        Assert.Empty(data.LoadAccounts());

        var holdings = Holdings(data);
        // Quantity 0 is refused before the account id is checked against anything.
        holdings.Edit = new HoldingsModel.HoldingForm { AccountId = 1, Symbol = "VTI", Quantity = 0m, CostBasisTotal = 0m };
        holdings.OnPostSaveHolding();
        Assert.Equal("Quantity must be greater than zero.", holdings.ErrorMessage);
        var equity = Equity(data);
        // An NSO grant without a strike price is refused.
        equity.Edit = new EquityModel.GrantForm { Ticker = "ACME", GrantType = EquityGrantType.Nso, TotalShares = 100m };
        equity.OnPostSaveGrant();
        Assert.Equal("Stock options need a strike price (the price you can buy at).", equity.ErrorMessage);
        var renames = new PayeeRenamesModel(data) { NewPattern = "corner grocery", NewDisplayName = " " };
        renames.OnPostAdd();
        Assert.Equal("⚠ Pattern and display name are both required.", renames.Toast);
        // Every handler above wrote nothing: no holding, grant or rename exists, and no account
        // either, as checked earlier.
        Assert.Empty(data.GetHoldingsSummary().Groups.SelectMany(g => g.Holdings));
        Assert.Empty(data.LoadEquityGrants());
        Assert.Empty(data.LoadPayeeRenames());
    }
}
