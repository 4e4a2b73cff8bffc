/*
 * Razor page model for a transaction register that reads, filters and pages the ledger on GET and
 * writes changes on POST. OnGet loads transactions, ledger rows, accounts, payee rules and
 * categories. It then normalizes the bound filters, narrows, sorts and slices the rows, and
 * computes recurring series and large recent outflows. Each POST handler sets Toast and
 * LastMutationId in TempData and redirects back through RedirectBackToLedger, so the next GET
 * shows the outcome with the same filters. OnPageHandlerExecuting runs before every handler, and
 * OnGetSplitDetails serves split data as JSON under a write lease.
 */
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Globalization;

namespace ZenviVia.Pages;

public class TransactionsModel : PageModel
{
    private readonly DataService _data;
    private readonly PreferencesService _prefs;
    /// <summary>
    /// OnGet rebuilds this from the request path and the partner scope, so the value assigned here
    /// only stands when OnGet does not run.
    /// </summary>
    public LedgerTabsModel LedgerTabs { get; private set; }
        = LedgerRoomPresentation.TabsFor("money", "/Transactions", false);
    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;
    public ZenviVia.Core.OpeningPathViewModel RoomPath { get; private set; }
        = ZenviVia.Core.OpeningPathViewModel.Empty;

    public TransactionsModel(DataService data, PreferencesService prefs)
    {
        _data = data;
        _prefs = prefs;
    }

    // Filters
    [BindProperty(SupportsGet = true)] public string? Q { get; set; }
    /// <summary>
    /// Rows per page, used both by TotalPages and by the Skip/Take slice in OnGet.
    /// </summary>
    public const int PageSize = 100;
    [BindProperty(SupportsGet = true)] public string? ReviewPayee { get; set; }
    [BindProperty(SupportsGet = true)] public string? ReviewDescription { get; set; }
    [BindProperty(SupportsGet = true)] public string? ReviewAccount { get; set; }
    [BindProperty(SupportsGet = true)] public string? Category { get; set; }
    [BindProperty(SupportsGet = true)] public string? CategoryMatch { get; set; }
    [BindProperty(SupportsGet = true)] public bool ApplyFilters { get; set; }
    /// <summary>
    /// Together with ApplyFilters, this lets OnGet tell whether the category was changed since the
    /// filter form was opened.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? FilterCategoryBeforeEdit { get; set; }
    [BindProperty(SupportsGet = true)] public string? Account { get; set; }
    /// <summary>
    /// Parsed by TransactionRegisterFilter.ParseAccountIds. A non-null result scopes the filter and
    /// fills ScopedAccounts.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string? AccountIds { get; set; }
    public List<Account>? ScopedAccounts { get; private set; }
    [BindProperty(SupportsGet = true)] public decimal? MinAbs { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Since { get; set; }
    [BindProperty(SupportsGet = true)] public DateTime? Until { get; set; }
    [BindProperty(SupportsGet = true)] public string Flow { get; set; } = "all";
    [BindProperty(SupportsGet = true)] public string Sort { get; set; } = "date-desc";
    [BindProperty(SupportsGet = true)] public bool IncludeExcluded { get; set; }
    [BindProperty(SupportsGet = true)] public bool ExcludeTransfers { get; set; }
    [BindProperty(SupportsGet = true)] public string Usage { get; set; } = "all";
    public bool HasCategoryVariationFilter { get; private set; }
    /// <summary>
    /// OnGet clamps this into the range 1 to TotalPages after filtering.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int PageNum { get; set; } = 1;
    public bool DetailExpanded { get; private set; }
    public DataService Data => _data;

    // Recurring detection params
    [BindProperty(SupportsGet = true)] public int MinMonths { get; set; } = 3;
    /// <summary>
    /// A whole percent, clamped to 1 through 50 and divided by 100, so 15 reaches DetectRecurring
    /// as 0.15.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int TolerancePct { get; set; } = 15;

    [BindProperty] public TransactionWorkbenchInput Edit { get; set; } = new();
    [BindProperty] public TransactionBulkWorkbenchInput BulkEdit { get; set; } = new();
    [BindProperty] public List<int>? SelectedTransactionIds { get; set; }
    [BindProperty] public string? BulkUsage { get; set; }
    [BindProperty] public string? BatchNotes { get; set; }
    [BindProperty] public int DeleteTransactionId { get; set; }
    [BindProperty] public bool ConfirmDelete { get; set; }
    [BindProperty] public string? UndoMutationId { get; set; }
    /// <summary>
    /// TempData keeps these through the post-redirect-get round trip.
    /// </summary>
    [TempData] public string? Toast { get; set; }
    [TempData] public string? LastMutationId { get; set; }
    public ReviewExclusionUndo? CarriedReviewExclusion { get; private set; }

    /// <summary>
    /// The undo offer appears only when an exclusion undo was carried in, no ledger mutation id is
    /// pending, and the request is not partner-scoped.
    /// </summary>
    public bool ShowReviewExclusionUndo =>
        CarriedReviewExclusion is not null
        && string.IsNullOrWhiteSpace(LastMutationId)
        && !_data.IsRequestScopedToPartner;

    // Loaded
    public List<Transaction> All { get; private set; } = new();
    public List<Transaction> Filtered { get; private set; } = new();
    public List<Transaction> PageRows { get; private set; } = new();
    /// <summary>
    /// Set when the live invoice deposit claims could not be read.
    /// </summary>
    public bool InvoiceClaimsUnreadable { get; private set; }
    public TransactionReviewReport Review { get; private set; } = new();
    public List<string> Accounts { get; private set; } = new();
    public List<Account> LedgerAccounts { get; private set; } = new();
    /// <summary>Closed accounts keyed by id, for the register Account
    /// cell. Open accounts still render as selects.</summary>
    public Dictionary<int, string> ClosedAccountNamesById { get; private set; } = new();
    /// <summary>
    /// Stays empty when the claims could not be read, and InvoiceClaimsUnreadable is then set.
    /// </summary>
    public Dictionary<int, string> InvoiceClaimsByTransactionId { get; private set; } = new();
    public Dictionary<int, LedgerTransaction> LedgerRowsById { get; private set; } = new();
    public List<RecurringSeries> Recurring { get; private set; } = new();
    public List<Transaction> LargestRecent { get; private set; } = new();
    public Dictionary<string, PayeeRule> RuleByPattern { get; private set; } = new();
    public List<Category> Categories { get; private set; } = new();
    /// <summary>
    /// Display label for the account scope: the account name, followed by
    /// its subtype, a business marker and a closed marker where they apply.
    /// </summary>
    public static string ScopeLabel(Account account)
    {
        // Example: a business-type account named Checking with subtype Savings that is closed
        // yields "Checking (Business - Savings, closed)". A subtype already starting with Business
        // is not prefixed again, and an open non-business account with no subtype yields just its
        // name.
        var subtype = (account.AccountSubtype ?? "").Trim();
        var detail = DataService.IsBusinessAccountType(account.AccountType)
                     && !subtype.StartsWith("Business", StringComparison.OrdinalIgnoreCase)
            ? (subtype.Length == 0 ? "Business" : "Business - " + subtype)
            : subtype;

        if (account.Closed)
            detail = detail.Length == 0 ? "closed" : detail + ", closed";

        return detail.Length == 0
            ? account.AccountName
            : account.AccountName + " (" + detail + ")";
    }

    public int TotalCount => Filtered.Count;
    /// <summary>
    /// Ceiling division with a floor of one page: 0 rows gives 1, 100 rows give 1, 101 rows give
    /// (101 + 99) / 100 = 2.
    /// </summary>
    public int TotalPages => Math.Max(1, (Filtered.Count + PageSize - 1) / PageSize);
    /// <summary>
    /// The usage filter is shown when a non-default usage is selected or when any loaded
    /// transaction is not personal.
    /// </summary>
    public bool ShowUsageFilter =>
        TransactionRegisterFilter.NormalizeUsage(Usage) != "all"
        || All.Any(t => !TransactionRegisterFilter.IsPersonal(t));

    /// <summary>
    /// On a POST, setting context.Result short-circuits the handler, so partner-scoped requests are
    /// redirected without writing anything.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // A carried review-exclusion undo must not survive into a later POST.
        if (HttpMethods.IsPost(context.HttpContext.Request.Method))
        {
            ReviewExclusionUndo.Clear(TempData);
            if (_data.IsRequestScopedToPartner)
                context.Result = RedirectToPage();
        }

        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostSaveTransaction()
    {
        // A new money write needs a confirmed own-data request.
        if (Edit.TransactionId <= 0)
        {
            // A non-null result from the own-data guard replaces the save entirely.
            var own = ExploreGuards.ExploreOwnDataBoundary(this, "add-transaction");
            if (own is not null) return own;
        }

        // A TransactionId of zero or less means a new manual row; any positive id updates the
        // existing row.
        var result = Edit.TransactionId <= 0
            ? _data.CreateManualLedgerTransaction(Edit)
            : _data.UpdateLedgerTransaction(Edit);

        ApplyMutationResult(result);
        return RedirectBackToLedger();
    }

    /// <summary>Loads an existing split group into the inline correction
    /// editor. The write lease covers parent and children.</summary>
    public IActionResult OnGetSplitDetails(int transactionId)
    {
        // The lease is disposed when the method returns, so the revision, parent, account and
        // splits are all read under it. A null revision means the transaction is unknown and
        // yields 404.
        using var lease = _data.AcquireDataWriteLease();
        var revision = _data.GetTransactionEditRevision(transactionId);
        if (revision is null) return NotFound();

        // Single expects exactly one ledger row with this id.
        var parent = _data.LoadLedgerTransactions()
            .Single(t => t.TransactionId == transactionId);
        var account = _data.LoadAccounts()
            .FirstOrDefault(a => a.AccountId == parent.AccountId);
        // Splits are ordered by SplitId. Amounts are formatted with the invariant culture, so
        // -12.5 becomes "-12.50" whatever the server culture.
        var children = _data.LoadAllSplits()
            .Where(s => s.TransactionId == transactionId)
            .OrderBy(s => s.SplitId)
            .Select(s => new
            {
                categoryId = s.CategoryId,
                amount = s.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                notes = s.Notes,
                isBusiness = s.IsBusiness
            })
            .ToArray();

        // A missing category is sent as 0. A missing account sends parentIsBusiness false and
        // parentMissingLegacyUsage true.
        return new JsonResult(new
        {
            revision,
            parentAmount = parent.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            parentCategoryId = parent.CategoryId ?? 0,
            parentIsBusiness = DataService.IsBusinessAccountType(account?.AccountType),
            parentMissingLegacyUsage = account is null,
            splits = children
        });
    }

    public IActionResult OnPostDeleteTransaction()
    {
        // Without the confirmation flag, nothing is deleted and only a warning toast is set.
        if (!ConfirmDelete)
        {
            Toast = "⚠️ Confirm that you want to delete the selected transaction. Nothing changed.";
            return RedirectBackToLedger();
        }

        var result = _data.DeleteLedgerTransaction(DeleteTransactionId);
        ApplyMutationResult(result);
        return RedirectBackToLedger();
    }

    public IActionResult OnPostUndoTransaction()
    {
        // A missing undo id is passed as an empty string, and DataService's result decides the
        // toast.
        var result = _data.UndoLedgerTransactionMutation(UndoMutationId ?? "");
        ApplyMutationResult(result);
        return RedirectBackToLedger();
    }

    public IActionResult OnPostBulkEdit()
    {
        // Non-positive ids and duplicates are dropped before any check, so an all-invalid
        // selection counts as empty.
        var selectedIds = (SelectedTransactionIds ?? [])
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        if (selectedIds.Count == 0)
        {
            Toast = "⚠️ No rows selected. Tick the transaction rows you want to change.";
            return RedirectBackToLedger();
        }

        // A blank usage means a row-label bulk edit. Exactly "Personal" or "Business"
        // (case-sensitive) means payee-wide rules, and any other text is rejected.
        var requestedUsage = (BulkUsage ?? "").Trim();
        var wantsPayeeUsage = requestedUsage is "Personal" or "Business";
        if (!string.IsNullOrWhiteSpace(requestedUsage) && !wantsPayeeUsage)
        {
            Toast = "⚠️ Pick Personal or Business for the usage override.";
            return RedirectBackToLedger();
        }

        // Mixing payee-wide usage with row-label changes is refused, so no write happens.
        if (wantsPayeeUsage && BulkEdit.HasChanges)
        {
            Toast = "⚠️ Apply row labels and the payee-wide Personal/Business rule separately so each change stays explicit.";
            return RedirectBackToLedger();
        }

        if (wantsPayeeUsage)
        {
            var selectedRows = _data.LoadLedgerTransactions()
                .Where(t => selectedIds.Contains(t.TransactionId))
                .ToList();

            // Each row contributes its payee, or its description when the payee is blank. Values
            // are trimmed and de-duplicated ignoring case, so "ACME" and "acme " produce one rule.
            var payees = selectedRows
                .Select(t => string.IsNullOrWhiteSpace(t.Payee) ? t.Description : t.Payee)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (payees.Count == 0)
            {
                Toast = "⚠️ The selected rows do not have a payee or description to use for a usage rule.";
                return RedirectBackToLedger();
            }

            // The default note embeds today's date in ISO form.
            var note = string.IsNullOrWhiteSpace(BatchNotes)
                ? $"Batch override via /Transactions on {DateTime.Today:yyyy-MM-dd}"
                : BatchNotes.Trim();

            // One override is added per distinct payee, not per selected row.
            foreach (var payee in payees)
                _data.AddTransactionOverride(payee, requestedUsage, note);

            Toast = $"✓ Applied {requestedUsage} to {payees.Count:N0} selected payee rule{(payees.Count == 1 ? "" : "s")}. Other rows with those payees follow the same rule.";
            // Payee rules produce no mutation id here, so any earlier undo id is cleared.
            LastMutationId = null;
            return RedirectBackToLedger();
        }

        var result = _data.BulkUpdateLedgerTransactions(selectedIds, BulkEdit);
        ApplyMutationResult(result);
        return RedirectBackToLedger();
    }

    /// <summary>
    /// A failure prefixes a warning and clears the undo id. A success without a warning gets a
    /// check mark, while a success with a warning shows the message unprefixed. Both successes
    /// store the mutation id for undo.
    /// </summary>
    private void ApplyMutationResult(TransactionMutationResult result)
    {
        if (!result.Success)
        {
            Toast = "⚠️ " + result.Message;
            LastMutationId = null;
            return;
        }

        Toast = string.IsNullOrWhiteSpace(result.Warning)
            ? "✓ " + result.Message
            : result.Message;
        LastMutationId = result.MutationId;
    }

    /// <summary>
    /// The redirect carries every register filter and the page number. MinMonths, TolerancePct and
    /// ApplyFilters are not carried, so they fall back to their defaults on the next GET.
    /// </summary>
    private IActionResult RedirectBackToLedger() => RedirectToPage(new
    {
        q = Q,
        category = Category,
        categoryMatch = CategoryMatch,
        account = Account,
        accountIds = AccountIds,
        minAbs = MinAbs,
        since = Since,
        until = Until,
        flow = Flow,
        sort = Sort,
        includeExcluded = IncludeExcluded,
        excludeTransfers = ExcludeTransfers,
        usage = Usage,
        reviewPayee = ReviewPayee,
        reviewDescription = ReviewDescription,
        reviewAccount = ReviewAccount,
        pageNum = PageNum
    });

    public void OnGet()
    {
        // When the filter form is resubmitted and the category was cleared or changed (ordinal, so
        // a case change counts), the previous category match mode is dropped.
        if (ApplyFilters
            && Request.Query.ContainsKey(nameof(FilterCategoryBeforeEdit))
            && (string.IsNullOrWhiteSpace(Category)
                || !string.Equals(Category, FilterCategoryBeforeEdit, StringComparison.Ordinal)))
        {
            CategoryMatch = null;
        }

        CarriedReviewExclusion = ReviewExclusionUndo.Read(TempData);

        DetailExpanded = ChoiceLoadPresentation.IsRoomDetailExpanded(_prefs.Get(), "transactions");

        LedgerTabs = LedgerRoomPresentation.TabsFor(
            "money", HttpContext.Request.Path.Value ?? "/Transactions",
            _data.IsRequestScopedToPartner);

        All = _data.LoadTransactions();
        // If ledger rows repeat a TransactionId, the last one wins.
        LedgerRowsById = _data.LoadLedgerTransactions()
            .GroupBy(t => t.TransactionId)
            .ToDictionary(g => g.Key, g => g.Last());
        Review = _data.GetTransactionReviewReport();
        RoomRead = LedgerRoomPresentation.BuildTransactionsRead(Review);
        RoomPath = LedgerRoomPresentation.BuildRecentPath(_data, DateTime.Today);
        // Account names come from the transactions themselves, so accounts without transactions
        // are absent here.
        Accounts = All.Select(t => t.Account).Distinct().OrderBy(a => a).ToList();
        var allAccounts = _data.LoadAccounts();
        LedgerAccounts = allAccounts
            .Where(a => !a.Closed)
            .OrderBy(a => a.AccountName)
            .ToList();
        // Closed accounts get a static label instead of a select row.
        ClosedAccountNamesById = allAccounts
            .Where(a => a.Closed)
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.First().AccountName);
        // Only failures that DataService classifies as data-read failures are absorbed; any other
        // exception propagates.
        try { InvoiceClaimsByTransactionId = _data.LiveInvoiceDepositClaims(); }
        catch (Exception ex) when (DataService.IsDataReadFailure(ex))
        { InvoiceClaimsUnreadable = true; }
        // Only non-user rules are kept. Patterns are grouped ignoring case, and the rule with the
        // highest UsageCount stands for each pattern.
        RuleByPattern = _data.LoadPayeeRules()
            .Where(r => !r.IsUserRule)
            .GroupBy(r => r.PayeePattern, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.UsageCount).First(), StringComparer.OrdinalIgnoreCase);
        Categories = _data.LoadCategories();
        // Normalizing here means the sort switch and the redirect both see canonical values.
        Flow = TransactionRegisterFilter.NormalizeFlow(Flow);
        Sort = TransactionRegisterFilter.NormalizeSort(Sort);
        Usage = TransactionRegisterFilter.NormalizeUsage(Usage);
        // A null scope means no account-id filter. A non-empty scope is rewritten into its
        // formatted form, and ScopedAccounts is loaded even when the scope is empty.
        var accountIdScope = TransactionRegisterFilter.ParseAccountIds(AccountIds);
        if (accountIdScope is not null)
        {
            if (accountIdScope.Count > 0)
                AccountIds = TransactionRegisterFilter.FormatAccountIds(accountIdScope);

            ScopedAccounts = _data.LoadAccounts()
                .Where(a => accountIdScope.Contains(a.AccountId))
                .OrderBy(a => a.AccountName)
                .ToList();
        }

        var filtered = TransactionRegisterFilter.Apply(
            All,
            LedgerRowsById,
            Q,
            Category,
            Account,
            MinAbs,
            Since,
            Until,
            Flow,
            IncludeExcluded,
            ExcludeTransfers,
            Usage,
            accountIdScope,
            CategoryMatch);

        // Category review deliberately narrows Transactions to one
        // payee/description/account cell without consuming search text or
        // date controls.
        HasCategoryVariationFilter = !string.IsNullOrWhiteSpace(ReviewPayee)
            && !string.IsNullOrWhiteSpace(ReviewDescription)
            && !string.IsNullOrWhiteSpace(ReviewAccount);
        // All three review fields must be present to narrow the rows. Otherwise they are cleared
        // so that partial values are not carried into redirects.
        if (HasCategoryVariationFilter)
        {
            var incomeNames = Categories
                .Where(c => c.IsIncome)
                .Select(c => c.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            filtered = filtered.Where(t => DataService.MatchesCategoryVariation(
                t,
                ReviewPayee,
                ReviewDescription,
                ReviewAccount,
                incomeNames));
        }
        else
        {
            ReviewPayee = null;
            ReviewDescription = null;
            ReviewAccount = null;
        }

        // Any sort value not listed falls through to newest first.
        filtered = Sort switch
        {
            "date-asc" => filtered.OrderBy(t => t.Date),
            "amount-asc" => filtered.OrderBy(t => t.Amount),
            "amount-desc" => filtered.OrderByDescending(t => t.Amount),
            "abs-desc" => filtered.OrderByDescending(t => Math.Abs(t.Amount)),
            _ => filtered.OrderByDescending(t => t.Date)
        };
        Filtered = filtered.ToList();

        // Clamping happens after filtering. For example, PageNum 7 with 250 rows becomes page 3,
        // which shows rows 200 through 249.
        if (PageNum < 1) PageNum = 1;
        if (PageNum > TotalPages) PageNum = TotalPages;
        PageRows = Filtered.Skip((PageNum - 1) * PageSize).Take(PageSize).ToList();

        if (MinMonths < 2) MinMonths = 2;
        if (MinMonths > 12) MinMonths = 12;
        if (TolerancePct < 1) TolerancePct = 1;
        if (TolerancePct > 50) TolerancePct = 50;
        // Recurring detection runs over All rather than Filtered, so the register filters do not
        // change it.
        Recurring = _data.DetectRecurring(All, MinMonths, TolerancePct / 100m);

        // This takes outflows below -200 from the last 90 days that are not marked excluded "yes",
        // ordered most negative first, capped at 20.
        var cutoff = DateTime.Today.AddDays(-90);
        LargestRecent = All.Where(t => t.Date >= cutoff
                                       && !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)
                                       && t.Amount < -200m)
                           .OrderBy(t => t.Amount)
                           .Take(20)
                           .ToList();
    }
}
