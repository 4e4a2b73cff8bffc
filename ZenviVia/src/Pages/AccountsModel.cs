using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class AccountsModel : PageModel
{
    private readonly DataService _data;
    public DataService Data => _data;
    public AccountsModel(DataService data) => _data = data;

    public const string CardBalanceNotCountedYet =
        "Card balances are counted from the Credit Cards page, so this balance is not in your net worth yet.";

    [TempData] public string? SuccessMessage { get; set; }
    [TempData] public bool SuccessLinksToCards { get; set; }
    /// <summary>True when the last row save stored its balance.</summary>
    [TempData] public bool BalanceSaveCompleted { get; set; }

    /// <summary>Where to send the user back to after a save. See
    /// <see cref="ImportModel.NormalizeQuickStartReturn"/>.</summary>
    public string? ReturnTo { get; private set; }

    /// <summary>
    /// True when the request was forwarded here from the retired Reconcile
    /// page (<c>?migratedFrom=reconcile</c>).
    /// </summary>
    public bool FromRetiredReconcile { get; private set; }

    /// <summary>
    /// The legacy <c>?add=1</c> convenience link asked to expand the creation
    /// form. Modern Accounts shows live state first and opens this panel only
    /// for its own explicit disclosure.
    /// </summary>
    public bool AddPanelRequested => !string.IsNullOrWhiteSpace(HttpContext?.Request.Query["add"].ToString());

    /// <summary>True when the disclosure is currently showing — either the user
    /// opened it, or there is nothing yet to show as live state.</summary>
    public bool AddPanelOpen => Summary.Rows.Count == 0 || AddPanelRequested;

    public AccountsSummary Summary { get; private set; } = new();
    public AccountsBalanceOverview BalanceOverview { get; private set; } = AccountsBalanceOverview.Empty;
    public CreditCardSummary CardsSummary { get; private set; } = new();
    public IReadOnlyDictionary<int, CardManagementGuidance> CardGuidanceByAccountId { get; private set; } =
        new Dictionary<int, CardManagementGuidance>();
    public RsuForecast Rsu { get; private set; } = new();
    public Retirement401kActivity K401 { get; private set; } = new();
    public VestedRsuLedger VestedLedger { get; private set; } = new();
    public List<MerrillAccountPerformance> MerrillPerf { get; private set; } = new();

    [BindProperty]
    public AccountRowEdit RowEdit { get; set; } = new();

    /// <summary>
    /// Placeholder accounts created when a download couldn't be routed —
    /// typically a newly-onboarded card whose institution name didn't match
    /// the downloader's slug. The page surfaces these above the regular account
    /// list with a dropdown + Move button so the user can pick the right
    /// real account and merge the placeholder away.
    /// </summary>
    public List<Account> StubAccounts { get; private set; } = new();

    /// <summary>Every non-stub account, A–Z by name.</summary>
    public List<Account> RealAccounts { get; private set; } = new();

    /// <summary>Loans keyed by account name (lower-cased) so the Accounts
    /// table template can pull up the right extended fields without an O(N²)
    /// scan per row.</summary>
    public Dictionary<string, Loan> LoansByAccountName { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Ledger > Accounts evidence chain (read-only tabs).</summary>
    public LedgerTabsModel LedgerTabs { get; private set; } =
        LedgerRoomPresentation.TabsFor("accounts", "/Accounts", false);

    /// <summary>Server read of this room — search, filters and the category
    /// counts.</summary>
    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;

    /// <summary>The recorded action the user has already taken on this ledger.</summary>
    public OpeningPathViewModel RoomPath { get; private set; } = OpeningPathViewModel.Empty;

    /// <summary>
    /// account_id → a statement verification state. See
    /// <see cref="AccountStatementVerification.DeriveAccountAxis"/>.
    /// </summary>
    public IReadOnlyDictionary<int, AccountStatementVerification> VerificationByAccountId { get; private set; } =
        new Dictionary<int, AccountStatementVerification>();

    /// <summary>
    /// Distinct partner names seen anywhere in data — canonical partners (partners.csv)
    /// + any owner names that have shown up on accounts. Lets the account-edit form's
    /// owner field offer dropdown options plus a "Joint" suggestion when two distinct
    /// people have been seen.
    /// </summary>
    public List<string> OwnerSuggestions { get; private set; } = new();

    /// <summary>
    /// Unrouted downloaded transactions (account_id == 0), grouped by their
    /// source file name. Surfaced as a high-priority "Inbox" panel above
    /// everything else so cleanup is the first thing the user sees after
    /// importing. Each group has a target-account dropdown + Move button.
    /// </summary>
    public List<InboxGroupInfo> InboxGroups { get; private set; } = new();

    [BindProperty]
    public InboxMoveForm InboxMove { get; set; } = new();

    [BindProperty]
    public NewAccountForm NewAccount { get; set; } = new();

    [BindProperty]
    public NewLoanForm NewLoan { get; set; } = new();

    /// <summary>LLC net cash position from the business summary.</summary>
    public decimal LlcEquity { get; private set; }
    public decimal CreditCardDebt { get; private set; }

    // ?returnTo carries Monthly Close's continuation; ?migratedFrom=reconcile
    // marks a request forwarded from the retired Reconcile page.
    public void OnGet(string? returnTo = null, string? migratedFrom = null)
    {
        // Every returnTo passes through the shared normalizer before it is stored or reused.
        ReturnTo = ImportModel.NormalizeQuickStartReturn(returnTo);
        FromRetiredReconcile = string.Equals(migratedFrom, "reconcile",
            StringComparison.OrdinalIgnoreCase);
        LedgerTabs = LedgerRoomPresentation.TabsFor("accounts",
            HttpContext.Request.Path.Value ?? "/Accounts", _data.IsRequestScopedToPartner);
        Summary = _data.GetAccountsSummary();
        RoomRead = LedgerRoomPresentation.BuildAccountsRead(Summary);
        RoomPath = LedgerRoomPresentation.BuildRecentPath(_data, DateTime.Today);
        // RSU, 401k and brokerage data load only for household requests, so partner-scoped views
        // keep the empty defaults.
        if (!_data.IsRequestScopedToPartner)
        {
            Rsu = _data.LoadRsuForecast();
            K401 = _data.Load401kActivity();
            VestedLedger = _data.LoadVestedRsuLedger();
            MerrillPerf = _data.LoadMerrillPerformance();
        }
        var accounts = _data.LoadAccounts();
        // Per-partner scoping: only the visible accounts are shown.
        // Null scope is household (everything).
        var visibleIds = _data.CurrentVisibleAccountIds();
        // A null set means household scope and keeps every account. An empty set hides them all.
        if (visibleIds != null)
            accounts = accounts.Where(a => visibleIds.Contains(a.AccountId)).ToList();
        // Stub detection is a case-insensitive substring test on the subtype. The negated test
        // below uses the same text, so each account lands in exactly one of the two lists.
        StubAccounts = accounts.Where(a => a.AccountSubtype.Contains("stub from Simplifi", StringComparison.OrdinalIgnoreCase)).ToList();
        RealAccounts = accounts
            .Where(a => !a.AccountSubtype.Contains("stub from Simplifi", StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.AccountName)
            .ToList();

        // Build name → Loan index for the table renderer.
        var accountById = accounts.ToDictionary(a => a.AccountId);
        foreach (var loan in _data.LoadLoans())
        {
            // Loans whose account is outside the visible scope are skipped. Two loans on the same
            // account, or on accounts whose names differ only by case, overwrite each other, and
            // the last one loaded wins.
            if (accountById.TryGetValue(loan.AccountId, out var acc))
                LoansByAccountName[acc.AccountName] = loan;
        }

        if (!_data.IsRequestScopedToPartner)
        {
            LlcEquity = _data.GetBusinessSummary().NetCashPosition;
            // Inbox = unrouted ledger rows (account_id == 0). Built fresh on every Accounts
            // page load, so after a Move action the group disappears and the user lands
            // back here with the next manual account to clean up.
            InboxGroups = _data.GetInboxTransactionGroups();
        }
        // Sum live from the cards ledger — single source of truth shared with Net Worth.
        var cardsSummary = _data.GetCreditCardSummary();
        CardsSummary = cardsSummary;
        CreditCardDebt = cardsSummary.TotalBalance;
        BalanceOverview = AccountsBalancePresentation.Build(Summary, cardsSummary, _data.ParseMoney);

        var stubIds = StubAccounts.Select(a => a.AccountId).ToHashSet();
        var realIds = RealAccounts.Select(a => a.AccountId).ToHashSet();
        // Card update is offered only outside partner scope, only when some reconciliation
        // component advises a regular close, and only when the Monthly Close form can represent
        // every card, balance transfer and account identity.
        bool closeFormCanSubmit = MonthlyCloseCardUpdateCapability.CanSubmit(cardsSummary.Cards,
            _data.ReadCsv("balance-transfers.csv"), Summary, accounts);
        bool canSubmitCloseCards =
            !_data.IsRequestScopedToPartner &&
            BalanceOverview.CardReconciliation.Components.Any(c =>
                c.Tokens.Contains(ZenviVia.Services.CardAdviceToken.RegularClose)) &&
            closeFormCanSubmit;
        // The limitation text appears only when the submit check is the reason for refusing. In
        // partner scope it stays null, because nothing can be submitted there anyway.
        string? updateLimitation = !_data.IsRequestScopedToPartner && !closeFormCanSubmit
            ? "Monthly Close saves all card and account rows together. Some recorded identities cannot be submitted by its current form, so a card balance update cannot be offered here."
            : null;
        // Only card rows with tracker rows get guidance. ToDictionary throws if two such rows
        // share an AccountId.
        CardGuidanceByAccountId = BalanceOverview.CardMapRows
            .Where(row => row.CardComponent?.TrackerRows?.Count > 0)
            .ToDictionary(
                row => row.AccountId,
                row =>
                {
                    // Stubs are only considered outside partner scope. The mixed flag is true only
                    // when one card component spans both a stub and a real account.
                    bool stub = !_data.IsRequestScopedToPartner &&
                        row.CardComponentAccountIds.Any(stubIds.Contains);
                    bool real = row.CardComponentAccountIds.Any(realIds.Contains);
                    return new CardManagementGuidance(
                        row,
                        stub && real,
                        canSubmitCloseCards &&
                            row.CardComponent!.Tokens.Contains(CardAdviceToken.RegularClose),
                        updateLimitation);
                });
        VerificationByAccountId = _data.LoadAccountVerificationAxis();

        // Owner suggestions: canonical partners with distinct non-empty names.
        // When two or more partners exist, surface a "Joint" entry too —
        // joint accounts ARE the household story for those two people.
        var ownerOptions = _data.LoadPartners()
            .Select(p => p.ShortName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        OwnerSuggestions = new List<string>(ownerOptions);
        // With two or more partners, the named joint entry uses the first two in load order.
        // Partners "Ann" and "Bo" give "Ann", "Bo", "Joint" and "Joint (Ann + Bo)".
        if (ownerOptions.Count >= 2)
        {
            OwnerSuggestions.Add("Joint");
            OwnerSuggestions.Add($"Joint ({ownerOptions[0]} + {ownerOptions[1]})");
        }
        else if (ownerOptions.Count == 1)
        {
            // A single partner still gets a plain "Joint" option, with no paired name.
            OwnerSuggestions.Add("Joint");
        }
    }

    /// <summary>
    /// Setting context.Result here short-circuits the handler, so every POST handler on this page
    /// is blocked for a partner-scoped request. GET requests still run OnGet.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // A partner-scoped request must not edit or move account rows.
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
            context.Result = RedirectToPage();
        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostMoveInbox()
    {
        if (string.IsNullOrWhiteSpace(InboxMove.InboxName) || InboxMove.TargetAccountId <= 0)
        {
            SuccessMessage = "⚠️ Pick a target account.";
            return RedirectToPage();
        }

        // Sniff the source bank + bank_account_id BEFORE moving the rows so
        // we capture them while they're still 'unknown'. After the repoint
        // the bank tag disappears and we can't tell which bank_account_id
        // this file belongs to anymore.
        var unrouted = _data.LoadLedgerTransactions()
            .Where(t => t.AccountId == 0 && string.Equals(t.AccountName, InboxMove.InboxName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // This has to run before the repoint. Once the rows carry the target account id, they no
        // longer match the account_id == 0 filter above, and the bank keys could not be tied back
        // to this inbox group.
        var (sniffedBank, sniffedBankAccountId) = SniffBankAndId(unrouted);

        int moved = _data.RepointInboxTransactions(InboxMove.InboxName, InboxMove.TargetAccountId);
        // Zero moved rows returns before any mapping is saved. A stale or double-submitted form
        // therefore records nothing.
        if (moved == 0)
        {
            SuccessMessage = "⚠ No matching transactions found — the inbox may have been emptied already.";
            return RedirectToPage();
        }

        // Accounts are read after the move, for the message only. If the target is not found, the
        // text falls back to "account" instead of failing.
        var targetAccount = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == InboxMove.TargetAccountId);

        // Persist the bank_account_id learning so next download from this
        // card auto-routes to the right placeholder. No-op when either key
        // is missing (old imports, generic CSVs).
        bool learned = false;
        // A mapping is saved only when both keys were found. A row set with a bank but no
        // bank_account_id, or the reverse, moves the rows without teaching future routing.
        if (!string.IsNullOrEmpty(sniffedBank) && !string.IsNullOrEmpty(sniffedBankAccountId))
        {
            _data.SaveBankAccountMapping(sniffedBank, sniffedBankAccountId, InboxMove.TargetAccountId,
                $"Set {DateTime.UtcNow:yyyy-MM-dd} via inbox cleanup");
            learned = true;
        }

        SuccessMessage = learned
            ? $"✓ Moved {moved} transaction{(moved == 1 ? "" : "s")} to {targetAccount?.AccountName ?? "account"}. Future downloads from this card will auto-route here."
            : $"✓ Moved {moved} transaction{(moved == 1 ? "" : "s")} to {targetAccount?.AccountName ?? "account"}.";
        return RedirectToPage();
    }

    /// <summary>
    /// Extract (bank, bank_account_id) from the first inbox row that has both
    /// keys in its <c>source</c> string. Returns ("", "") when not found —
    /// callers can skip mapping persistence for old / generic imports.
    /// </summary>
    private static (string Bank, string BankAccountId) SniffBankAndId(List<ZenviVia.Services.LedgerTransaction> rows)
    {
        foreach (var r in rows)
        {
            var src = r.Source ?? "";
            // Format: "<filename> | <bank> | unknown | bank=<bank> | bank_account_id=<id> | row_hash_posted=..."
            var bankMatch = System.Text.RegularExpressions.Regex.Match(src, @"\|\s*bank=([^|]+?)\s*(?:\||$)");
            // This uses the same segment rule as the bank pattern. The two keys may sit in either
            // order within the source string, because each pattern is searched independently.
            var idMatch = System.Text.RegularExpressions.Regex.Match(src, @"\|\s*bank_account_id=([^|]+?)\s*(?:\||$)");
            // Both keys must come from the same row. The first row that has both wins, and rows
            // carrying only one key are skipped, so a bank is never paired with another row's id.
            if (bankMatch.Success && idMatch.Success)
                return (bankMatch.Groups[1].Value.Trim(), idMatch.Groups[1].Value.Trim());
        }
        // The empty pair tells the caller to skip saving a mapping. An empty or fully unkeyed
        // group lands here.
        return ("", "");
    }

    public IActionResult OnPostMerge(int fromId, int toId)
    {
        // The pre-check and the catch below show the same message, so the user sees the same
        // refusal whether it is caught before the merge or raised during it.
        if (_data.AccountMergeRequiresSealedPlan(fromId, toId))
        {
            SuccessMessage = SealedPlanRequiredMessage;
            return RedirectToPage();
        }

        int updated;
        try
        {
            updated = _data.MergeAccounts(fromId, toId);
        }
        catch (AccountMergeRequiresSealedPlanException)
        {
            SuccessMessage = SealedPlanRequiredMessage;
            return RedirectToPage();
        }
        // A zero count is reported as a no-op rather than a success. This covers accounts that
        // were already merged or deleted.
        if (updated > 0)
        {
            var toName = _data.LoadAccounts().FirstOrDefault(a => a.AccountId == toId)?.AccountName ?? $"account {toId}";
            SuccessMessage = $"✓ Merged the placeholder account into {toName} — re-pointed {updated} transactions.";
        }
        else
        {
            SuccessMessage = "⚠️ Merge produced no changes — accounts may have been removed already.";
        }
        return RedirectToPage();
    }

    public IActionResult OnPostRerunAutoResolve()
    {
        var result = _data.RerunAutoResolveStubs();
        if (result.StubsResolved == 0)
        {
            SuccessMessage = "⚠ No placeholder account matched exactly one real account by name. Merge the remaining ones below.";
            return RedirectToPage();
        }
        // Only the first four names are listed. With six resolved names, four are shown followed
        // by " · +2 more".
        var summary = string.Join(" · ", result.ResolvedNames.Take(4));
        if (result.ResolvedNames.Count > 4) summary += $" · +{result.ResolvedNames.Count - 4} more";
        SuccessMessage = $"✓ Merged {result.StubsResolved} placeholder account{(result.StubsResolved == 1 ? "" : "s")} by name — re-pointed {result.TransactionsRePointed} transactions. {summary}";
        return RedirectToPage();
    }

    public IActionResult OnPostCreateLoan()
    {
        // A non-null guard result ends the request before any validation or write.
        var guard = ExploreGuards.ExploreOwnDataBoundary(this, "add-loan");
        if (guard != null) return guard;

        if (string.IsNullOrWhiteSpace(NewLoan.AccountName))
        {
            SuccessMessage = "⚠️ Loan name is required.";
            return RedirectToPage();
        }

        // See OnPostCreateAccount. A loan carries a balance as well, so it gets
        // the same future-date check.
        var loanDateProblem = BalanceAsOfDate.FutureDateProblem(
            NewLoan.AccountName, NewLoan.BalanceAsOf, DateTime.Today);
        if (loanDateProblem != null)
        {
            SuccessMessage = "⚠️ " + loanDateProblem;
            return RedirectToPage();
        }

        var accountId = _data.CreateAccount(
            NewLoan.AccountName,
            accountType: "Loan",
            accountSubtype: string.IsNullOrWhiteSpace(NewLoan.LoanType) ? "personal" : NewLoan.LoanType,
            institution: NewLoan.Lender,
            owner: NewLoan.Owner,
            last4: NewLoan.Last4,
            notes: NewLoan.Notes);

        _data.SaveLoan(new ZenviVia.Services.Loan
        {
            AccountId = accountId,
            LoanType = NewLoan.LoanType,
            OriginalPrincipal = NewLoan.OriginalPrincipal,
            Apr = NewLoan.Apr,
            OriginationDate = NewLoan.OriginationDate,
            MaturityDate = NewLoan.MaturityDate,
            MonthlyPayment = NewLoan.MonthlyPayment,
            EscrowMonthly = NewLoan.EscrowMonthly > 0m ? NewLoan.EscrowMonthly : (decimal?)null,
            NextPaymentDate = NewLoan.NextPaymentDate,
            Collateral = NewLoan.Collateral,
            Notes = NewLoan.Notes,
        });

        // Initial balance lands in account_balance so the caller's Net Worth pie
        // and the Accounts Balance column both light up immediately.
        _data.SaveAccountEdit(accountId,
            balance: NewLoan.CurrentBalance,
            asOfDate: NewLoan.BalanceAsOf == default ? DateTime.Today : NewLoan.BalanceAsOf,
            institution: NewLoan.Lender,
            type: "Loan - " + NewLoan.LoanType,
            owner: NewLoan.Owner,
            notes: NewLoan.Notes,
            vestedAmount: 0m,
            loanOutstanding: 0m);

        SuccessMessage = $"✓ Created loan {NewLoan.AccountName} (id {accountId}) with outstanding balance {NewLoan.CurrentBalance:C2}.";
        return RedirectToPage();
    }

    public IActionResult OnPostCreateAccount(string returnTo = null)
    {
        // See ImportModel.NormalizeQuickStartReturn.
        var continuation = ImportModel.NormalizeQuickStartReturn(returnTo);
        var guard = ExploreGuards.ExploreOwnDataBoundary(this, "add-account");
        if (guard != null) return guard;
        if (string.IsNullOrWhiteSpace(NewAccount.AccountName))
        {
            SuccessMessage = "⚠️ Account name is required.";
            return RedirectToPage(new { returnTo = continuation });
        }

        // A blank balance used to mean zero — a taxable account left blank
        // quietly added a $0 asset to net worth, and a credit card a $0 debt,
        // neither of which anyone chose. Zero is a real answer ("it really is
        // empty"); blank is no answer at all. They are different things.
        if (NewAccount.CurrentBalance is null)
        {
            SuccessMessage = "⚠️ Current balance is required — enter 0.00 if this account is empty.";
            return RedirectToPage(new { returnTo = continuation });
        }

        // A future as-of date poisons net worth permanently: account_balance.as_of_date
        // only moves forward, so the inflated figure outranks every real one after it.
        var dateProblem = BalanceAsOfDate.FutureDateProblem(
            NewAccount.AccountName, NewAccount.BalanceAsOf, DateTime.Today);
        if (dateProblem != null)
        {
            SuccessMessage = "⚠️ " + dateProblem;
            return RedirectToPage(new { returnTo = continuation });
        }
        // The null case has already returned, so .Value cannot throw here.
        var balance = NewAccount.CurrentBalance.Value;

        // The chosen kind is resolved, never invented. A rejection names what
        // was wrong and saves nothing, so the row is still there to fix.
        //
        // The business-role dropdown only applies to a business, and only when
        // it names a structured business role; otherwise the resolved subtype
        // is kept.
        if (!Account.TryResolveAccountKind(NewAccount.AccountType, NewAccount.AccountSubtype,
                Account.AccountKindChoices, out var accountType, out var accountSubtype))
        {
            SuccessMessage = "⚠️ Choose what kind of account " + NewAccount.AccountName.Trim()
                           + " is from the Type list — checking, savings, brokerage, 529, HSA, retirement, credit card, real estate or business. Nothing was saved.";
            return RedirectToPage(new { returnTo = continuation });
        }
        // The business subtype overrides the resolved subtype only for Business accounts and only
        // when it names a structured role. Any other input keeps the resolved value.
        if (accountType.Equals("Business", StringComparison.OrdinalIgnoreCase) && Account.TryGetStructuredBusinessRole(NewAccount.BusinessSubtype, out _))
            accountSubtype = NewAccount.BusinessSubtype.Trim();

        var accountId = _data.CreateAccount(
            NewAccount.AccountName,
            accountType: accountType,
            accountSubtype: accountSubtype,
            institution: NewAccount.Institution,
            owner: NewAccount.Owner,
            last4: NewAccount.Last4,
            notes: NewAccount.Notes,
            closed: NewAccount.Closed);

        // Same default as the loan path: an unset date becomes today.
        var asOf = NewAccount.BalanceAsOf == default ? DateTime.Today : NewAccount.BalanceAsOf;

        // Persist an initial balance so the new account shows up with a number on the Accounts
        // page + Net Worth chart immediately, not as $0. Without this, create-via-form is a
        // silent no-op for balance — the account exists but is invisible to net-worth.
        var balanceSaved = _data.SaveAccountEdit(
            accountId: accountId,
            balance: balance,
            asOfDate: asOf,
            institution: NewAccount.Institution,
            type: null,
            owner: NewAccount.Owner,
            notes: NewAccount.Notes,
            vestedAmount: 0m,
            loanOutstanding: 0m);

        // The card-shape test decides both the extra "not counted yet" sentence and the Cards link
        // below.
        var closedCheck = Account.IsCreditCardShape(accountType);
        // The confirmation is built from what the save returned, not from the
        // value it had just been handed.
        SuccessMessage = !balanceSaved
            ? $"⚠️ Created account {NewAccount.AccountName} (id {accountId}), but its opening balance could not be saved. Open the account row and try the balance again."
            : closedCheck
            ? $"✓ Added {NewAccount.AccountName.Trim()} with a {balance:C2} balance as of {asOf:MMM d, yyyy}. {CardBalanceNotCountedYet}"
            : $"✓ Added {NewAccount.AccountName.Trim()} with a {balance:C2} balance as of {asOf:MMM d, yyyy}. Your account picture is ready to read.";
        // A caught-up card can show a visible balance with no debt counted yet.
        // Put the Cards door back only when that is genuinely the remaining step.
        SuccessLinksToCards = balanceSaved && closedCheck;
        return RedirectToPage(new { returnTo = continuation });
    }

    public IActionResult OnPostSaveRow(string returnTo = null)
    {
        // This is cleared first so that every early return below reports false. Otherwise a true
        // value left in TempData from an earlier save could still be read.
        BalanceSaveCompleted = false;
        // See ImportModel.NormalizeQuickStartReturn.
        var continuation = ImportModel.NormalizeQuickStartReturn(returnTo);
        if (RowEdit.AccountId <= 0)
        {
            SuccessMessage = "⚠️ Missing account id — nothing saved.";
            return RedirectToPage(new { returnTo = continuation });
        }

        // A future statement date would become the balance that totals net worth
        // and outranks every real balance after it, so it is refused here as on
        // the other paths that write balances.
        var dateProblem = BalanceAsOfDate.FutureDateProblem(
            RowEdit.AccountName, RowEdit.StatementDate, DateTime.Today);
        if (dateProblem != null)
        {
            SuccessMessage = "⚠\uFE0F " + dateProblem;
            return RedirectToPage(new { returnTo = continuation });
        }

        var saved = _data.SaveAccountEdit(
            RowEdit.AccountId, RowEdit.Balance, RowEdit.StatementDate,
            RowEdit.Institution, RowEdit.Type, RowEdit.Owner, RowEdit.Notes,
            RowEdit.VestedAmount, RowEdit.LoanOutstanding, RowEdit.BusinessSubtype);
        // Saving a date BEFORE the newest balance keeps the newer one as the
        // current balance, so say so rather than reporting a plain update.
        var keptNewer = saved
            ? DataService.OrderAccountBalancesLatestFirst(
                _data.LoadAccountBalances()
                     .Where(b => b.AccountId == RowEdit.AccountId)
                     .Where(b => !DataService.IsAutoCarryForwardBalance(b))
                     .Where(b => b.AsOfDate.Date > RowEdit.StatementDate.Date))
                .FirstOrDefault()
            : null;
        SuccessMessage = !saved
            ? $"⚠️ Couldn't find account {RowEdit.AccountName} (id {RowEdit.AccountId}) — nothing saved."
            : keptNewer is not null
            ? $"✓ Saved {RowEdit.AccountName} at {RowEdit.Balance:C2} as of {RowEdit.StatementDate:MMM d, yyyy} in its history. A later balance, {keptNewer.Balance:C2} dated {keptNewer.AsOfDate:MMM d, yyyy}, is still the current one."
            : $"✓ Updated {RowEdit.AccountName} to {RowEdit.Balance:C2} as of {RowEdit.StatementDate:MMM d, yyyy}.";
        // This is set only at the end, so it is true only when SaveAccountEdit reported success.
        BalanceSaveCompleted = saved;
        return RedirectToPage(new { returnTo = continuation });
    }

    /// <summary>Shown when a merge would move an account that needs a sealed plan.</summary>
    internal const string SealedPlanRequiredMessage =
        "⚠️ One of these accounts has reviewed import history, so this merge can't move it safely. Merging accounts bound to an import source isn't available yet — leave them as they are for now.";

    /// <summary>
    /// This joins the parts with commas and a final "and". ["transactions"] gives "transactions";
    /// ["a","b","c"] gives "a, b and c"; an empty list gives "nothing attached".
    /// </summary>
    internal static string DescribeAttachments(IReadOnlyList<string> parts) =>
        parts.Count == 0 ? "nothing attached"
        : parts.Count == 1 ? parts[0]
        : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];

    public IActionResult OnPostCloseAccount(int accountId)
    {
        // Existence is checked first so that a missing account gets its own message. A false
        // return from SetAccountClosed is reported separately as a failed change.
        var assessment = _data.AssessAccountRemoval(accountId);
        if (!assessment.Exists)
        {
            SuccessMessage = "⚠️ That account no longer exists — nothing changed.";
            return RedirectToPage();
        }
        SuccessMessage = _data.SetAccountClosed(accountId, true)
            ? "✓ Closed " + assessment.AccountName + ". Every transaction and balance is kept. The account "
              + "is hidden from the open list and import pickers; tracked credit-card debt still counts toward net worth. "
              + "Reopen it anytime from \"Closed accounts\" at the bottom of this page."
            : "⚠️ Couldn't close " + assessment.AccountName + " — nothing changed.";
        return RedirectToPage();
    }

    /// <summary>
    /// Flips an account's <c>closed</c> flag back off — the inverse of
    /// <see cref="OnPostCloseAccount"/>. Reversible by design: a closed
    /// account is hidden from the open list and import pickers, but its
    /// transactions and balances are kept.
    /// </summary>
    public IActionResult OnPostReopenAccount(int accountId)
    {
        // This mirrors the close path: the existence check comes first, and SetAccountClosed's
        // result chooses between the success and failure text.
        var assessment = _data.AssessAccountRemoval(accountId);
        if (!assessment.Exists)
        {
            SuccessMessage = "⚠️ That account no longer exists — nothing changed.";
            return RedirectToPage();
        }
        SuccessMessage = _data.SetAccountClosed(accountId, false)
            ? "✓ Reopened " + assessment.AccountName + " — it's back in the open accounts list and import pickers. "
              + "Tracked credit-card debt remains counted in net worth."
            : "⚠️ Couldn't reopen " + assessment.AccountName + " — nothing changed.";
        return RedirectToPage();
    }

    /// <summary>
    /// Hard-deletes an account — but ONLY when it is genuinely empty: no
    /// transactions, no balance-history rows, no import history. Anything
    /// else is refused with a message; the user's answer to a refused delete
    /// is "close it instead" (a reversible flag — see
    /// <see cref="OnPostCloseAccount"/>). The deletion itself lives in
    /// <see cref="DataService.DeleteEmptyAccount"/>.
    /// </summary>
    public IActionResult OnPostDeleteAccount(int accountId)
    {
        var result = _data.DeleteEmptyAccount(accountId);
        if (result.Deleted)
        {
            SuccessMessage = "✓ Deleted " + result.Assessment.AccountName + ". It had no transactions, "
                + "balances or import history, so nothing else changed.";
            return RedirectToPage();
        }

        // Only "not_found" and "not_empty" get specific text. Any other reason falls through to
        // the generic refusal.
        var message = result.Reason switch
        {
            "not_found" => "⚠️ That account no longer exists — nothing changed.",
            "not_empty" => $"⚠️ {result.Assessment.AccountName} still has {DescribeAttachments(result.Assessment.Attachments)}, "
                + "so deleting it would destroy financial history. Nothing was changed — close it instead: that "
                + "hides it from your accounts table, net worth and import pickers, keeps every record, and you "
                + "can reopen it anytime from \"Closed accounts\" at the bottom of this page.",
            _ => "⚠️ Couldn't delete that account — nothing changed."
        };
        SuccessMessage = message;
        return RedirectToPage();
    }
}
