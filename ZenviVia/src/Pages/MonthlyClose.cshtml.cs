/*
 * Runs the monthly close page: a GET prefills card, account and business rows from the current
 * ledger files, and a POST validates the edited rows and writes them back. OnPost hands SaveClose
 * to DataService.RunFinancialWrite, which returns a CloseSaveResult whose action, snapshot count
 * and message become the response and TempData. SaveClose runs every check before its first write.
 * It then updates the card tracker, balance transfers and business-monthly file, appends one batch
 * of snapshot rows, and archives a Money State close with lines from BuildCloseLines. MatchesCard
 * is the single identity rule for both validating and updating a card row.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using ZenviVia.Core;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class MonthlyCloseModel : PageModel
{
    /// <summary>
    /// Every ledger read and write goes through this service.
    /// </summary>
    private readonly DataService _data;
    /// <summary>
    /// Optional; when absent, SaveClose falls back to an empty HouseholdBasicsSnapshot for the
    /// quiet-route input.
    /// </summary>
    private readonly HouseholdBasicsService? _basics;

    /// <summary>
    /// BindRequired adds a model error when the form omits the date, so SaveClose stops at its
    /// ModelState check instead of closing on a silent default.
    /// </summary>
    [BindProperty, BindRequired]
    public DateTime CloseDate { get; set; } = DateTime.Today;

    [BindProperty]
    public List<CardUpdate> Cards { get; set; } = new();
    [BindProperty]
    public List<AccountUpdate> PersonalAccounts { get; set; } = new();
    [BindProperty]
    public List<AccountUpdate> RetirementAccounts { get; set; } = new();
    [BindProperty]
    public List<AccountUpdate> BusinessAccountsList { get; set; } = new();
    [BindProperty]
    public BusinessMonthEntry BusinessMonthly { get; set; } = new();

    /// <summary>
    /// Saved as-is as the close's decision mode; "Skipped" is used when the form does not change
    /// it.
    /// </summary>
    [BindProperty]
    public string CloseDecisionMode { get; set; } = "Skipped";

    /// <summary>
    /// ConvertEmptyStringToNull = false keeps a blank field as "" so the archived note is never
    /// null.
    /// </summary>
    [BindProperty, DisplayFormat(ConvertEmptyStringToNull = false)]
    public string CloseDecisionNote { get; set; } = "";

    [BindProperty, DisplayFormat(ConvertEmptyStringToNull = false)]
    public string CloseNote { get; set; } = "";

    [BindProperty, DisplayFormat(ConvertEmptyStringToNull = false)]
    public string CloseMark { get; set; } = "";

    /// <summary>
    /// This and the next two lists are display-only, are filled by OnGet, and are never bound from
    /// the form.
    /// </summary>
    public List<SnapshotRow> RecentSnapshots { get; private set; } = new();
    public IReadOnlyList<MoneyStateCloseLine> LatestMoneyStateCloseLines { get; private set; } = Array.Empty<MoneyStateCloseLine>();
    public IReadOnlyList<MoneyStateCloseHistoryEntry> CloseHistory { get; private set; } = Array.Empty<MoneyStateCloseHistoryEntry>();

    public MonthlyCloseModel(DataService data, HouseholdBasicsService? basics = null)
    {
        _data = data;
        _basics = basics;
    }
    /// <summary>
    /// TempData values survive the redirect that SaveClose returns, so the following GET can show
    /// the outcome.
    /// </summary>
    [TempData]
    public string? SuccessMessage { get; set; }
    [TempData]
    public bool SnapshotSaved { get; set; }
    /// <summary>
    /// Despite its name, this holds the message for every validation or save failure, not only
    /// minimum payments.
    /// </summary>
    public string? MinimumPaymentError { get; private set; }
    public MoneyStateCloseRecord? LatestMoneyStateClose { get; private set; }
    public int EarlierCloseCount { get; private set; }
    /// <summary>
    /// Exposes the service to the Razor view.
    /// </summary>
    public DataService Data => _data;
    /// <summary>
    /// Set only on GET for a partner-scoped request; the page then skips every prefill step.
    /// </summary>
    public bool HiddenForPartner { get; private set; }
    public void OnGet()
    {
        // A partner has no own ledger -- never open the close surface (creates
        // snapshots/cards/business files) with the owner's data prefilled.
        if (_data.IsRequestScopedToPartner)
        {
            HiddenForPartner = true;
            return;
        }

        // Runs before any prefill read, so the rows shown already include any automatic snapshot
        // this triggers.
        _data.AutoMonthlySnapshotIfDue();
        // Prefill cards from latest tracker row matching each.
        var cardsRaw = _data.ReadCsv("credit-card-tracker.csv");
        // Cards are listed by current balance, largest first.
        foreach (var c in cardsRaw.OrderByDescending(c => _data.ParseMoney(c.GetValueOrDefault("Current Balance"))))
        {
            // A missing or unparsable date leaves sd at default, which the initializer below
            // replaces with the close date; a missing due date becomes close date + 20 days, so a
            // close on the 10th suggests the 30th.
            DateTime.TryParse(c.GetValueOrDefault("Statement Date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sd);
            DateTime.TryParse(c.GetValueOrDefault("Payment Due Date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dd);
            Cards.Add(new CardUpdate
            {
                Last4 = c.GetValueOrDefault("Last 4", ""),
                Name = c.GetValueOrDefault("Card Name", ""),
                Owner = c.GetValueOrDefault("Owner", ""),
                CurrentBalance = _data.ParseMoney(c.GetValueOrDefault("Current Balance")),
                StatementDate = sd == default ? CloseDate : sd,
                YtdInterest = _data.ParseMoney(c.GetValueOrDefault("YTD 2026 Interest")),
                MinPayment = _data.ParseMoney(c.GetValueOrDefault("Min Payment")),
                PaymentDueDate = dd == default ? CloseDate.AddDays(20) : dd
            });
        }

        // Personal accounts (Liquid + Retirement + Business).
        foreach (var a in _data.GetAccountsSummary().Rows)
        {
            // A blank or missing type falls through every prefix test below, so that account is
            // not shown.
            var type = a.GetValueOrDefault("Type", "");
            var name = a.GetValueOrDefault("Account Name", "");
            // Nameless rows are dropped here; SaveClose also skips blank names when it builds
            // snapshots.
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Same fallback as for cards: an unparsable statement date shows the close date.
            DateTime.TryParse(a.GetValueOrDefault("Statement Date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stmt);
            // AccountId is parsed with no fallback, unlike the other fields, so every summary row
            // must carry a numeric id.
            var u = new AccountUpdate
            {
                AccountId = int.Parse(a["AccountId"], CultureInfo.InvariantCulture),
                AccountKey = a.GetValueOrDefault("Last 4 / ID", ""),
                Name = name,
                Type = type,
                Balance = _data.ParseMoney(a.GetValueOrDefault("Balance")),
                StatementDate = stmt == default ? CloseDate : stmt
            };
            // Matching is by prefix, ignoring case, so a type such as "Liquid savings" lands in
            // PersonalAccounts.
            if (type.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)) PersonalAccounts.Add(u);
            else if (type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)) RetirementAccounts.Add(u);
            else if (type.StartsWith("Business", StringComparison.OrdinalIgnoreCase)) BusinessAccountsList.Add(u);
        }

        // Suggested business month.
        var lastMonth = CloseDate.AddMonths(-1);
        BusinessMonthly = new BusinessMonthEntry
        {
            Month = lastMonth.ToString("yyyy-MM"),
            Revenue = 0,
            Expenses = 0,
            NetCashMargin = 0,
            Notes = ""
        };

        // Shows only the 50 newest snapshot rows.
        RecentSnapshots = _data.ReadSnapshots()
            .OrderByDescending(s => s.SnapshotDate).Take(50).ToList();
        var moneyStateCloses = _data.ReadMoneyStateCloses();
        // The first record returned is treated as the latest close, and its lines are loaded for
        // the main display.
        LatestMoneyStateClose = moneyStateCloses.FirstOrDefault();
        if (LatestMoneyStateClose is not null) LatestMoneyStateCloseLines = _data.ReadMoneyStateCloseLines(LatestMoneyStateClose);
        // Collects calendar days that have more than one close, so history entries on those days
        // show their archive time to tell them apart.
        var reclosedDates = moneyStateCloses
            .GroupBy(record => record.CloseDate.Date)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet();
        // History holds at most 12 closes, each with its own archived lines.
        CloseHistory = moneyStateCloses
            .Take(12)
            .Select(record => new MoneyStateCloseHistoryEntry(record, _data.ReadMoneyStateCloseLines(record), reclosedDates.Contains(record.CloseDate.Date)))
            .ToList();
        // Counts closes beyond the 12 shown; for example, 15 closes gives 3. Math.Max keeps the
        // count at zero or above.
        EarlierCloseCount = Math.Max(0, moneyStateCloses.Count - CloseHistory.Count);
    }

    /// <summary>
    /// Post/redirect/get: success returns the redirect chosen in SaveClose, and failure re-renders
    /// the page with MinimumPaymentError.
    /// </summary>
    public IActionResult OnPost()
    {
        // Cleared first so a failed post never shows the TempData outcome of an earlier close.
        SnapshotSaved = false;
        SuccessMessage = null;
        try
        {
            // SaveClose runs inside RunFinancialWrite, and its result carries the HTTP action out
            // of the write.
            var result = _data.RunFinancialWrite(SaveClose);
            // Early validation returns use the record's default SnapshotCount of 0, so this stays
            // false when nothing was saved.
            SnapshotSaved = result.SnapshotCount > 0;
            SuccessMessage = result.Message;
            return result.Action;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // When a financial write is still pending after the failure, the user is sent to
            // account recovery rather than back to the form.
            if (_data.HasPendingFinancialWrite) return RedirectToPage("/RecoverAccounts");
            MinimumPaymentError = "The close could not be saved. Nothing from this close was written. Reload and review the data before trying again.";
            return Page();
        }
    }

    /// <remarks>
    /// All validation and normalized input stay inside the outer <see
    /// cref="DataService.RunFinancialWrite"/> lock. The post-save side effects
    /// (capture, sanity reports, Money State presentation) likewise re-read
    /// state inside this method, under the same lock.
    /// </remarks>
    private CloseSaveResult SaveClose()
    {
        // Defense in depth beyond the page/handler gate: a partner principal can
        // never reach the write that persists the close snapshot.
        if (_data.IsRequestScopedToPartner)
            return new CloseSaveResult(RedirectToPage());

        // Reject negative Min Payments before any save runs, so nothing from
        // this close is written when a minimum is invalid.
        if (Cards.Any(c => c.MinPayment < 0))
            ModelState.AddModelError(nameof(Cards), "Minimum payments must be zero or greater.");
        // Covers binding failures on every bound field, the BindRequired date and the
        // negative-minimum error added just above.
        if (!ModelState.IsValid)
        {
            MinimumPaymentError = "Enter valid amounts and dates in every field. Nothing was saved.";
            return new CloseSaveResult(Page());
        }
        // The default check lets a missing date reach the Today fallback further down instead of
        // failing here.
        if (CloseDate != default && CloseDate.Date > DateTime.Today)
        {
            MinimumPaymentError = $"The close date {CloseDate:MMM d, yyyy} is in the future. Use today's date or the statement date. Nothing was saved.";
            return new CloseSaveResult(Page());
        }
        // The close form prefills card/account rows, so date-only and account
        // consistency checks must run before the first write. Otherwise a typed
        // business P&L (which writes business-monthly.csv and the snapshot ledger)
        // could persist before a later check fails, leaving state half-saved.
        if (BusinessMonthly is not null &&
            string.IsNullOrWhiteSpace(BusinessMonthly.Month) &&
            (BusinessMonthly.Revenue != 0 || BusinessMonthly.Expenses != 0 || BusinessMonthly.NetCashMargin != 0))
        {
            MinimumPaymentError = "Enter the business month (YYYY-MM) for the revenue and expenses you typed, or clear those amounts. Nothing was saved.";
            return new CloseSaveResult(Page());
        }

        // Both files are read inside the write lock, so the identity checks see the same rows the
        // updates below will change.
        var tracker = _data.ReadCsv("credit-card-tracker.csv");
        var explicitTransfers = _data.ReadCsv("balance-transfers.csv");
        // Because && binds tighter than ||, a card fails when its (Name, Owner, Last4) triple is
        // submitted twice, or its tracker row is not exactly one MatchesCard hit, or its last four
        // digits appear on several tracker rows while a transfer that is not paid off targets
        // those digits with a blank ToCardName or one that does not pick out exactly one tracker
        // row.
        if (Cards.GroupBy(c => (c.Name, c.Owner, c.Last4)).Any(g => g.Count() > 1) ||
            Cards.Any(c => tracker.Count(r => MatchesCard(r, c)) != 1 ||
                           tracker.Count(r => string.Equals(r.GetValueOrDefault("Last 4", ""), c.Last4, StringComparison.OrdinalIgnoreCase)) > 1 &&
                           explicitTransfers.Any(r =>
                               string.Equals(r.GetValueOrDefault("ToCardLast4", ""), c.Last4, StringComparison.OrdinalIgnoreCase) &&
                               (string.IsNullOrWhiteSpace(r.GetValueOrDefault("ToCardName", "")) ||
                                tracker.Count(t => t.GetValueOrDefault("Card Name", "") == r.GetValueOrDefault("ToCardName", "") &&
                                                   t.GetValueOrDefault("Last 4", "") == c.Last4) != 1) &&
                               !string.Equals(r.GetValueOrDefault("Status", ""), "paid-off", StringComparison.OrdinalIgnoreCase))))
        {
            MinimumPaymentError = "A card or balance-transfer identity is ambiguous or changed. Review its name, owner and last four digits before closing. Nothing was saved.";
            return new CloseSaveResult(Page());
        }

        // Account rows are part of this form; a changed type or duplicate identity
        // must never be coerced into a different role.
        var accountsBefore = _data.LoadAccounts().Where(a => !a.Closed).ToList();
        // The three lists are checked together so one AccountId cannot appear under two roles.
        var allAccounts = PersonalAccounts.Concat(RetirementAccounts).Concat(BusinessAccountsList).ToList();
        foreach (var account in allAccounts)
        {
            // An id of 0 is resolved by exact name and key against open accounts, but only when
            // exactly one account matches; otherwise it stays 0 and fails the type check.
            if (account.AccountId == 0)
            {
                var matches = accountsBefore.Where(a => a.AccountName == account.Name && a.Last4 == account.AccountKey).ToList();
                if (matches.Count == 1) account.AccountId = matches[0].AccountId;
            }
            // The role comes from the list that holds the row, not from its submitted Type field.
            var expectedType = PersonalAccounts.Contains(account) ? "Liquid"
                : RetirementAccounts.Contains(account) ? "Retirement" : "Business";
            // Each row must still be an open account with the same id and role; one retyped or
            // closed since the GET fails the whole close.
            if (!accountsBefore.Any(a => a.AccountId == account.AccountId && a.AccountType == expectedType))
                ModelState.AddModelError("Accounts", "An account changed. Reload the close to review current accounts.");
        }
        // Checked after id resolution, so a resolved row that repeats a submitted id is also
        // caught.
        if (allAccounts.GroupBy(a => a.AccountId).Any(g => g.Count() > 1))
            ModelState.AddModelError("Accounts", "An account was submitted more than once.");
        if (!ModelState.IsValid)
        {
            MinimumPaymentError = "Review the account identities. Nothing was saved.";
            return new CloseSaveResult(Page());
        }

        // Falls back to today when the date is missing, matching the future-date check above.
        var closeDate = CloseDate == default ? DateTime.Today : CloseDate;
        // Snapshot rows are only collected here and written in one append after all file updates.
        var snapshots = new List<SnapshotRow>();

        foreach (var card in Cards)
        {
            // The earlier check proved this predicate matches exactly one tracker row, so each
            // card updates a single row.
            _data.UpdateCsvRows("credit-card-tracker.csv",
                row => MatchesCard(row, card),
                row =>
                {
                    // Money is written with invariant culture and two decimals, and dates as
                    // yyyy-MM-dd, so the CSV parses the same under any locale.
                    row["Current Balance"] = card.CurrentBalance.ToString("0.00", CultureInfo.InvariantCulture);
                    row["Statement Date"] = card.StatementDate.ToString("yyyy-MM-dd");
                    row["YTD 2026 Interest"] = card.YtdInterest.ToString("0.00", CultureInfo.InvariantCulture);
                    row["Min Payment"] = card.MinPayment.ToString("0.00", CultureInfo.InvariantCulture);
                    row["Payment Due Date"] = card.PaymentDueDate.ToString("yyyy-MM-dd");
                    // Available Credit is recomputed only when a positive limit is on file and is
                    // rounded to whole units: limit 5000 and balance 1234.56 give "3765".
                    var limit = _data.ParseMoney(row.GetValueOrDefault("Credit Limit", "0"));
                    if (limit > 0)
                        row["Available Credit"] = (limit - card.CurrentBalance).ToString("0", CultureInfo.InvariantCulture);
                });
            // Runs after the tracker update so transfer rows for this card take the new balance.
            _data.RefreshBalanceTransferBalancesForCard(card.Last4, card.CurrentBalance, "balance-transfers.csv", card.Name);
            // Cards get no AccountId; their snapshot key is the last four digits.
            snapshots.Add(new SnapshotRow
            {
                SnapshotDate = closeDate, Category = "Card", AccountKey = card.Last4,
                AccountName = card.Name, Balance = card.CurrentBalance, Notes = "Monthly close"
            });
        }

        // Rows with blank names are skipped; otherwise each submitted balance, including zero,
        // becomes a "Bank" snapshot row.
        foreach (var acct in PersonalAccounts)
        {
            if (string.IsNullOrWhiteSpace(acct.Name)) continue;
            snapshots.Add(new SnapshotRow
            {
                SnapshotDate = closeDate, Category = "Bank", AccountId = acct.AccountId, AccountKey = acct.AccountKey,
                AccountName = acct.Name, Balance = acct.Balance, Notes = "Monthly close"
            });
        }
        // Same rule as above, written with the "Retirement" category.
        foreach (var acct in RetirementAccounts)
        {
            if (string.IsNullOrWhiteSpace(acct.Name)) continue;
            snapshots.Add(new SnapshotRow
            {
                SnapshotDate = closeDate, Category = "Retirement", AccountId = acct.AccountId, AccountKey = acct.AccountKey,
                AccountName = acct.Name, Balance = acct.Balance, Notes = "Monthly close"
            });
        }
        // Same rule as above, written with the "Business" category.
        foreach (var acct in BusinessAccountsList)
        {
            if (string.IsNullOrWhiteSpace(acct.Name)) continue;
            snapshots.Add(new SnapshotRow
            {
                SnapshotDate = closeDate, Category = "Business", AccountId = acct.AccountId, AccountKey = acct.AccountKey,
                AccountName = acct.Name, Balance = acct.Balance, Notes = "Monthly close"
            });
        }

        // A blank month means no business write; the earlier check already rejected a blank month
        // with typed amounts.
        if (!string.IsNullOrWhiteSpace(BusinessMonthly?.Month))
        {
            // Only positive revenue or expenses trigger a write, so a month with only a net margin
            // typed is not saved.
            if (BusinessMonthly.Revenue > 0 || BusinessMonthly.Expenses > 0)
            {
                var existing = _data.ReadCsv("business-monthly.csv");
                // Month matching ignores case, and the result chooses between updating the
                // existing row and appending a new one.
                var hasRow = existing.Any(r => string.Equals(r.GetValueOrDefault("Month", ""), BusinessMonthly.Month, StringComparison.OrdinalIgnoreCase));
                // A typed net margin wins; otherwise net = revenue - expenses, for example 8000 -
                // 5500 = 2500.
                var net = BusinessMonthly.NetCashMargin != 0
                    ? BusinessMonthly.NetCashMargin
                    : (BusinessMonthly.Revenue - BusinessMonthly.Expenses);
                if (hasRow)
                {
                    _data.UpdateCsvRows("business-monthly.csv",
                        row => string.Equals(row.GetValueOrDefault("Month", ""), BusinessMonthly.Month, StringComparison.OrdinalIgnoreCase),
                        row =>
                        {
                            row["Revenue"] = BusinessMonthly.Revenue.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Expenses"] = BusinessMonthly.Expenses.ToString("0.00", CultureInfo.InvariantCulture);
                            row["Net Cash Margin"] = net.ToString("0.00", CultureInfo.InvariantCulture);
                            // Blank notes keep the note already stored for that month instead of
                            // erasing it.
                            if (!string.IsNullOrWhiteSpace(BusinessMonthly.Notes))
                                row["Notes"] = BusinessMonthly.Notes;
                        });
                }
                else
                {
                    // The third argument passes the column header list along with the new row.
                    _data.AppendCsvRow("business-monthly.csv", new Dictionary<string, string>
                    {
                        ["Month"] = BusinessMonthly.Month,
                        ["Revenue"] = BusinessMonthly.Revenue.ToString("0.00", CultureInfo.InvariantCulture),
                        ["Expenses"] = BusinessMonthly.Expenses.ToString("0.00", CultureInfo.InvariantCulture),
                        ["Net Cash Margin"] = net.ToString("0.00", CultureInfo.InvariantCulture),
                        ["Notes"] = BusinessMonthly.Notes ?? ""
                    }, "Month,Revenue,Expenses,Net Cash Margin,Notes");
                }
                // Called after either the update or the append path, so it follows every
                // business-monthly write.
                _data.ShadowBusinessSqliteAfterBusinessWrite("business-monthly.csv");
                // The month string is the key and the net margin is the balance; the notes show
                // revenue and expenses as whole-unit currency in the current culture.
                snapshots.Add(new SnapshotRow
                {
                    SnapshotDate = closeDate, Category = "Business-Monthly", AccountKey = BusinessMonthly.Month,
                    AccountName = "Business P&L", Balance = net,
                    Notes = $"Rev {BusinessMonthly.Revenue:C0} / Exp {BusinessMonthly.Expenses:C0}"
                });
            }
        }

        // A close with no rows writes nothing to the snapshot ledger.
        if (snapshots.Count > 0)
            _data.AppendSnapshots(snapshots);

        // A snapshot is an optional side effect of closing. If every amount is
        // blank, do not pretend the close happened or feed an all-zero trend.
        MoneyStateCloseRecord? moneyStateClose = null;
        if (snapshots.Count > 0)
        {
            // The Money State inputs are read as of today, after the writes above, while the
            // archive itself is dated with closeDate.
            var today = DateTime.Today;
            var queue = DataService.SliceActionQueue(_data.SyncActionQueue(today), today);
            var capture = _data.GetCaptureSummary();
            var sanity = _data.GetDataSanityCheck();
            // Transactions dated DateTime.MinValue are left out, so undated rows cannot become the
            // latest import; with none left the fact reads "not recorded".
            var lastImport = _data.LoadTransactions().Where(t => t.Date > DateTime.MinValue).Select(t => t.Date.Date).ToList();
            DateTime? latestImport = lastImport.Count > 0 ? lastImport.Max() : null;
            var drills = _data.BuildFireDrills(today);
            var basics = _basics?.GetSnapshot(today) ?? new HouseholdBasicsSnapshot();
            // The presentation is built with HasAnyData true and the previous latest close, and
            // BuildCloseLines keeps only selected sections plus computed facts.
            var closeLines = BuildCloseLines(MoneyStatePresentation.Build(new MoneyStateInputs { AsOf = today, UsesActionQueue = true, HasAnyData = true, Queue = queue, SignalDigestHasItems = false, Receipt = new MoneyStateReceiptInput(), LatestClose = _data.GetLatestMoneyStateClose(), Continuity = _data.GetContinuityNote(today), QuietRoutes = HouseholdBasicsQuieting.Build(basics), Capture = capture, Sanity = sanity }), queue, capture, sanity, snapshots.Count, latestImport, drills);
            // The close record is archived first, because the lines saved next are stored against
            // that returned record.
            moneyStateClose = _data.ArchiveMoneyStateClose(new MoneyStateCloseDraft
            {
                CloseDate = closeDate,
                ArchivedAtLocal = DateTime.Now,
                PeriodLabel = closeDate.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
                SnapshotCount = snapshots.Count,
                DecisionMode = CloseDecisionMode,
                DecisionNote = CloseDecisionNote,
                CloseNote = CloseNote,
                CloseMark = CloseMark,
                LocalFileText = $"{snapshots.Count:N0} snapshot row" + (snapshots.Count == 1 ? "" : "s"),
                LastImportText = $"closed {closeDate:MMM d, yyyy}"
            });
            _data.SaveMoneyStateCloseLines(moneyStateClose, closeLines);
        }
        // Picks one of three messages: no rows, rows saved without an archive record, or rows
        // saved with Money State archived.
        var message = snapshots.Count == 0
            ? "No snapshot was saved. Add an account balance or business activity before closing the month."
            : moneyStateClose is null
                ? $"Monthly close saved — {snapshots.Count} snapshot rows written for {closeDate:MMM d, yyyy}."
                : $"Monthly close saved — {snapshots.Count} snapshot rows written for {closeDate:MMM d, yyyy}. Money State archived.";
        // The redirect makes a browser refresh re-run GET, not this save.
        return new CloseSaveResult(RedirectToPage(), snapshots.Count, message);
    }

    /// <summary>
    /// Turns the presentation and close-time inputs into ordered archive lines: lines from the
    /// three kept sections come first in section order, then a "Close Facts" block.
    /// </summary>
    private static IReadOnlyList<MoneyStateCloseLine> BuildCloseLines(MoneyStateViewModel presentation, ActionQueueSlice queue, CaptureSummary capture, DataSanityReport sanity, int snapshotCount, DateTime? latestImport, FireDrillSet drills)
    {
        // Sections are matched by exact, case-sensitive title; any other section is left out of
        // the archive.
        var archivedSections = new HashSet<string>(StringComparer.Ordinal) { "Changed Since Last Close", "One Decision", "Safe To Ignore" };
        var lines = new List<MoneyStateCloseLine>();
        // One counter runs across all sections and the facts, so SortOrder gives a single order
        // over every line.
        var sortOrder = 0;
        foreach (var section in presentation.Sections.Where(section => archivedSections.Contains(section.Title)))
        {
            foreach (var line in section.Lines)
            {
                lines.Add(new MoneyStateCloseLine
                {
                    Section = section.Title,
                    SortOrder = sortOrder++,
                    Label = line.Label,
                    Text = line.Text,
                    Href = line.Href
                });
            }
        }
        // Counts only urgent items whose status is "open", ignoring case.
        var openUrgentCount = queue.Urgent.Count(item => string.Equals(item.Status, "open", StringComparison.OrdinalIgnoreCase));
        var facts = new List<(string Label, string Text)>
        {
            ("Urgent open count", openUrgentCount.ToString("N0", CultureInfo.CurrentCulture)),
            ("Data warnings", sanity.WarningCount.ToString("N0", CultureInfo.CurrentCulture)),
            ("Capture inbox needs review", capture.NeedsReview ? "Yes" : "No"),
            ("Snapshot rows written", snapshotCount.ToString("N0", CultureInfo.CurrentCulture)),
            ("Latest import", latestImport.HasValue ? latestImport.Value.ToString("MMM d, yyyy", CultureInfo.CurrentCulture) : "not recorded")
        };
        // When the drill set can model runway, the cushion, planned outflow, floor and runway are
        // recorded; otherwise the missing inputs are recorded.
        if (drills.CanModel)
        {
            var runway = drills.RunwayMonths;
            facts.Add(("Liquid cushion at close", drills.LiquidCushionLabel));
            facts.Add(("Bills & planned spending at close", drills.MonthlyPlannedOutLabel));
            facts.Add(("Protected floor at close", drills.ProtectedFloorLabel));
            // Formatted with at most one decimal: 3.46 becomes "3.5 mo" and 4.0 becomes "4 mo".
            facts.Add(("Runway at close", runway.ToString("0.#", CultureInfo.CurrentCulture) + " mo"));
            facts.Add(("Runway basis", "Bills & planned spending (recurring plan + uncovered tracked debt minimums)"));
        }
        else
        {
            facts.Add(("Runway at close", "not modelable"));
            facts.Add(("Missing inputs", drills.MissingInputsLabel));
        }
        foreach (var fact in facts)
            lines.Add(new MoneyStateCloseLine { Section = "Close Facts", SortOrder = sortOrder++, Label = fact.Label, Text = fact.Text });
        return lines;
    }

    /// <summary>
    /// A tracker row matches when its last four digits match ignoring case and its card name and
    /// owner match exactly; SaveClose uses this for both validation and update.
    /// </summary>
    internal static bool MatchesCard(Dictionary<string, string> row, CardUpdate card) =>
        string.Equals(row.GetValueOrDefault("Last 4", ""), card.Last4, StringComparison.OrdinalIgnoreCase) &&
        row.GetValueOrDefault("Card Name", "") == card.Name &&
        row.GetValueOrDefault("Owner", "") == card.Owner;
    /// <summary>
    /// ShowArchivedTime is true when the same calendar day was closed more than once.
    /// </summary>
    public sealed record MoneyStateCloseHistoryEntry(MoneyStateCloseRecord Record, IReadOnlyList<MoneyStateCloseLine> Lines, bool ShowArchivedTime)
    {
        /// <summary>
        /// Adds the archive time only for re-closed days; otherwise the summary ends with a plain
        /// period.
        /// </summary>
        public string Summary => $"{Record.PeriodLabel} — closed {Record.CloseDate:MMM d, yyyy}; decision {Record.DecisionStatus.ToLowerInvariant()}" + (ShowArchivedTime ? $" — archived {Record.ArchivedAtLocal:h:mm tt}." : ".");
    }
    /// <summary>
    /// Early exits use the defaults of zero snapshots and no message, so OnPost reports no saved
    /// snapshot and shows no success text.
    /// </summary>
    private sealed record CloseSaveResult(IActionResult Action, int SnapshotCount = 0, string? Message = null);
}
