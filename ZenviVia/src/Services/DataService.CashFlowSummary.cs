/*
 * Builds read-side summaries from the files in the data folder: the tax-rules version, the newest
 * file change time, setup progress, credit card totals and monthly cash flow. The constructor
 * reads configuration once to fix the home and explore folders and three storage switches. The
 * other methods read through shared helpers such as DataFileExists, ReadDataLines and ReadCsv.
 * ReadCsv yields one case-insensitive dictionary per row, and ParseMoney and the percent and date
 * parsers turn cell text into values, falling back to 0 or null on bad input. The only write here,
 * the tax-year bump, runs inside WithDataWriteLock.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    private readonly FileBackedCache<List<ActionQueueItem>> _actionItemsCache = new();
    private readonly object _actionQueueGate = new();
    private readonly object _businessSqliteReadSnapshotGate = new();
    private readonly object _calendarUidSecretGate = new();
    private readonly FileBackedCache<List<Transaction>> _txCache = new();
    private int _continuityInboxCapacity = 500;
    private readonly object _encGate = new();
    private string _encMarkerFingerprint = "";
    private readonly object _exploreTransitionGate = new();
    /// <summary>
    /// A public, settable delegate for reading a file's last write time; it defaults to
    /// File.GetLastWriteTime, so callers can substitute their own source.
    /// </summary>
    public Func<string, DateTime> FileLastWriteTime = File.GetLastWriteTime;
    private readonly object _pinGate = new();
    private readonly object _folderSwitchGate = new();
    private readonly FileBackedCache<List<Goal>> _goalsCache = new();
    private readonly FileBackedCache<List<PayeeRename>> _renameCache = new();
    private string _personalSqliteShadowDirtyReason = "";
    private readonly object _personalSqliteReadSnapshotGate = new();
    private readonly object _personalSqliteReadRebuildGate = new();
    private readonly object _signalDismissalGate = new();
    private readonly FileBackedCache<List<TransactionSplit>> _splitsCache = new();
    private readonly object _writeGate = new();
    /// <summary>
    /// Each thread gets its own counter, starting at zero, so a depth recorded on one thread is
    /// never seen by another.
    /// </summary>
    private readonly ThreadLocal<int> _dataLeaseDepth = new(() => 0);

    public DataService(IConfiguration config, ILogger<DataService> log, IDataKeyProtector dataKeyProtector)
    {
        // The protector is checked before any other setup, so a null argument throws before
        // configuration is read.
        ArgumentNullException.ThrowIfNull(dataKeyProtector);
        _homeDataFolder = config["DataFolder"] ?? throw new InvalidOperationException(
            "DataFolder not configured. Program.cs should set this at startup.");
        _exploreDataFolder = ResolveExploreDataFolder(_homeDataFolder, config["ExploreDataFolder"]);

        // ExploreActiveAtStartup=true at launch re-enters the Explore context,
        // but only while the explore folder still holds a marked demo.
        if (string.Equals(config[ExploreActiveAtStartupKey], "true", StringComparison.OrdinalIgnoreCase)
            && ExploreFolderHoldsMarkedDemo())
        {
            _exploreFolderActive = true;
        }

        _demoSourceRootOverride = config["DemoSourceRoot"];
        // Each storage switch is on unless its key says "false" in any case: a missing key or "no"
        // leaves it enabled, while "False" turns it off.
        _businessSqliteReadPathEnabled = !string.Equals(
            config["Storage:BusinessSqliteReadPath"],
            "false",
            StringComparison.OrdinalIgnoreCase);
        _personalSqliteReadPathEnabled = !string.Equals(
            config["Storage:PersonalSqliteReadPath"],
            "false",
            StringComparison.OrdinalIgnoreCase);
        _personalSqliteShadowWriteEnabled = !string.Equals(
            config["Storage:PersonalSqliteShadowWrite"],
            "false",
            StringComparison.OrdinalIgnoreCase);
        _log = log;
        _dataKeyProtector = dataKeyProtector;
    }

    public string DataFolder => _dataFolder;

    // Plan → Tax-rules file. Year, review date and notes live as Key=Value
    // lines in tax-rules-year.txt in the data folder.
    public TaxRulesVersion LoadTaxRulesVersion()
    {
        // All three start null so that keys absent from the file fall through to the table or
        // default values below.
        int? year = null;
        DateTime? reviewed = null;
        string? notes = null;
        try
        {
            if (DataFileExists("tax-rules-year.txt"))
            {
                foreach (var raw in ReadDataLines("tax-rules-year.txt"))
                {
                    var line = raw.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    // Splits at the first '=', so "Notes=a=b" gives key Notes and value "a=b";
                    // lines without '=' are skipped.
                    var idx = line.IndexOf('=');
                    if (idx < 0) continue;
                    var key = line[..idx].Trim();
                    var val = line[(idx + 1)..].Trim();
                    // When a key repeats, the last parsable value wins; a Year that fails int
                    // parsing leaves any earlier value in place. Reviewed is parsed with the
                    // current culture.
                    if (string.Equals(key, "Year", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out var y)) year = y;
                    else if (string.Equals(key, "Reviewed", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(val, out var r)) reviewed = r;
                    else if (string.Equals(key, "Notes", StringComparison.OrdinalIgnoreCase)) notes = val;
                }
            }
        }
        catch { /* treat any read/parse failure as unconfigured */ }
        // No file yet: default to 2026. A year outside the reviewed set has no
        // authority data, so its notes explain that instead.
        var reviewedYear = year ?? 2026;
        // Only supported years have table data; for any other year, data stays null and every
        // fallback below goes past it.
        var data = ZenviVia.FinanceCore.TaxYearTables.IsSupportedYear(reviewedYear)
            ? ZenviVia.FinanceCore.TaxYearTables.For(reviewedYear)
            : null;
        // Each field falls back file value, then table value, then a fixed default. A file holding
        // only an unsupported Year gives ReviewedDate DateTime.MinValue and notes from
        // UnreviewedYearScope.
        return new TaxRulesVersion
        {
            Year = reviewedYear,
            ReviewedDate = reviewed ?? data?.Authority.VerifiedOn?.ToDateTime(TimeOnly.MinValue) ?? DateTime.MinValue,
            Notes = notes ?? data?.Authority.Revision ?? UnreviewedYearScope(reviewedYear)
        };
    }

    /// <summary>The review-footer copy for a tax year this version ships no
    /// reviewed constants for: names the reason, the reviewed years and the
    /// tables planning math uses.</summary>
    private static string UnreviewedYearScope(int year)
    {
        // Lists every shipped table year, joined with ", ", so the footer text tracks the tables
        // without edits.
        var shipped = string.Join(", ", ZenviVia.FinanceCore.TaxYearTables.AllYears().Select(t => t.Year));
        return $"Tax year {year} was set by hand in tax-rules-year.txt, and this version ships no " +
            $"reviewed constants for it — so there is no review date or authority list to show. " +
            $"Reviewed years in this version: {shipped}. " +
            $"Planning math continues to use the 2026 tables.";
    }

    // One-click version bump. When tax-rules-year.txt names a year older than
    // the latest table, rewrites it with the latest year, its review date and
    // its notes. Does NOT touch the constants.
    public bool AutoBumpTaxRulesYearIfStale()
    {
        // The read, compare and rewrite run under the data write lock, so other writes through
        // that lock cannot interleave between the check and the write.
        return WithDataWriteLock(() =>
        {
            try
            {
                // With no file this still returns the default year, which is why the existence
                // check on the next line is needed to keep from creating a file.
                var current = LoadTaxRulesVersion();
                if (!DataFileExists("tax-rules-year.txt")) return false; // no file = no opinion

                var latest = ZenviVia.FinanceCore.TaxYearTables.Current();
                // An equal or later year is left alone, so a hand-set future year is never pulled
                // back.
                if (current.Year >= latest.Year) return false;

                // The whole file is replaced: any hand-written notes are lost, and the Reviewed
                // line appears only when the latest table has a verification date.
                var sb = new System.Text.StringBuilder();
                sb.Append($"Year={latest.Year}\n");
                if (latest.Authority.VerifiedOn is { } verified)
                    sb.Append($"Reviewed={verified:yyyy-MM-dd}\n");
                sb.Append($"Notes={latest.Notes}\n");
                WriteDataText("tax-rules-year.txt", sb.ToString());
                return true;
            }
            catch
            {
                // Any exception, including one from LoadTaxRulesVersion, reports no bump rather
                // than propagating.
                return false; // file I/O failure — skip
            }
        });
    }

    public DateTime LastUpdated()
    {
        var files = new[] { "credit-card-tracker.csv", PersonalRecurringFile, "accounts-snapshot.csv", "strategy-summary.md", FinancialSitesFile, "cash-flow-summary.md", CashFlowSettingsFile, "business-accounts.csv", "business-monthly.csv", PhoneTaxContextFile, "snapshots.csv", MoneyStateClosesFile,
            // These can change the displayed net-worth context without a monthly snapshot write.
            "simplifi-mapping.csv", "gap-flags.csv", "transaction-overrides.csv", "category-budgets.csv", BudgetMonthsFile };
        // Takes the newest write time among the listed files that exist. DefaultIfEmpty makes the
        // result DateTime.MinValue when none exist, where Max on an empty sequence would throw.
        return files.Where(DataFileExists).Select(DataFileLastWrite).DefaultIfEmpty(DateTime.MinValue).Max();
    }

    public SetupCompletionStatus GetSetupCompletion()
    {
        var status = new SetupCompletionStatus();

        // Setup has one required step: at least one account whose Type starts with "Liquid".
        status.RequiredTotal = 1;

        if (GetAccountsSummary().Rows.Any(r => (r.GetValueOrDefault("Type") ?? "").StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)))
            status.RequiredDone++;
        else if (status.NextStepLink is null)
        {
            // When the step is not done, the link points the user at the add-account form.
            status.NextStepLink = "/Accounts?add=account#add-account";
            status.NextStepLabel = "Add a checking or savings account";
        }

        return status;
    }

    public List<Dictionary<string, string>> ReadCsv(string fileName)
    {
        // A missing file goes through RefuseLockedEmptyRead first; if that returns, the read is empty.
        if (!DataFileExists(fileName))
        {
            RefuseLockedEmptyRead(fileName, false, null, true);
            return new List<Dictionary<string, string>>();
        }
        var lines = ReadDataLines(fileName);
        // Skip leading "#" comment lines that some older files carry before the real header.
        int headerStart = 0;
        // Only comment lines before the header are skipped; a "#" line after the header is passed
        // to the parser as data.
        while (headerStart < lines.Length && lines[headerStart].TrimStart().StartsWith("#", StringComparison.Ordinal))
            headerStart++;
        var table = OwnedCsvReader.Parse(string.Join("\n", lines.Skip(headerStart)), false);
        var rows = new List<Dictionary<string, string>>();
        foreach (var ownedRow in table.Rows)
        {
            // Keys ignore case, so a lookup of "card name" finds the "Card Name" column.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in table.Headers)
                row[header] = ownedRow.GetField(header) ?? string.Empty;
            rows.Add(row);
        }
        return rows;
    }

    public decimal ParseMoney(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // "$1,234.50" becomes 1234.50 and "~$200" becomes 200. NumberStyles.Any also accepts a
        // sign or parentheses, so "(50)" reads as -50.
        s = s.Replace("$", "").Replace(",", "").Replace("~", "").Trim();
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0;
        return v;
    }

    public decimal ParsePercentAsFraction(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return 0;
        // Only the text before an arrow is used, so "12.5% → 18%" gives 12.5, returned as 0.125.
        s = s.Split('→')[0].Replace("%", "").Trim();
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0;
        return v / 100;
    }

    /// <summary>
    /// Goes through the fraction and scales back, so "12.5%" gives 12.5 and anything unparsable
    /// gives 0.
    /// </summary>
    public decimal ParsePercentAsNumber(string s) => ParsePercentAsFraction(s) * 100;

    public DateTime? ParseDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return null;
        // Invariant culture reads slash dates month first, whatever the machine's locale.
        if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return null;
        return d;
    }

    public CreditCardSummary GetCreditCardSummary() => GetCreditCardSummary(null);

    // partnerShortName keeps only cards owned by that short name plus Joint cards.
    // When null/blank, all cards are kept.
    public CreditCardSummary GetCreditCardSummary(string? partnerShortName)
    {
        var allCards = ReadCsv("credit-card-tracker.csv");
        var accounts = LoadAccounts().Where(a => Account.IsCreditCardShape(a.AccountType)).ToList();
        // Closure state per tracker row, reconciled against the card accounts.
        var closureMap = new Dictionary<Dictionary<string, string>, CardClosureState>();
        // Reconciliation runs only when some card account is closed; otherwise every card is
        // treated as Open.
        if (accounts.Any(a => a.Closed))
            foreach (var row in CardReconciliation.Build(accounts.Select(a => new CardMapRowInput(a.AccountName, a.Last4, 0m, false, a.Closed)).ToList(), allCards.Select(c => new CardTrackerRowInput(c.GetValueOrDefault("Card Name"), c.GetValueOrDefault("Last 4"), 0m, false)).ToList()).Components.SelectMany(c => c.TrackerRows))
                closureMap[allCards[row.Row.SourceIndex]] = row.Closure;
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            allCards = allCards.Where(c =>
            {
                var owner = c.GetValueOrDefault("Owner", "");
                return string.Equals(owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        var summary = new CreditCardSummary();
        foreach (var card in allCards)
        {
            var balance = ParseMoney(card.GetValueOrDefault("Current Balance"));
            var limit = ParseMoney(card.GetValueOrDefault("Credit Limit"));
            // A negative balance, such as a card in credit, counts as zero rather than reducing
            // the total.
            summary.TotalBalance += balance > 0 ? balance : 0;
            // Only open cards add their limit to the utilization denominator.
            var closure = closureMap.TryGetValue(card, out var c) ? c : CardClosureState.Open;
            summary.ClosureByCard[card] = closure;
            // A closed card's balance still counts while its limit does not. Example: an open card
            // with balance 1000 and limit 5000 plus a closed card with balance 500 and limit 2000
            // give 1500 over 5000, which is 30.0%.
            if (closure == CardClosureState.Open) summary.TotalCreditLimit += limit;
            var priority = GetCardPriority(card);
            // Urgent takes precedence, so each card adds to at most one of the two counts.
            if (priority.IsUrgent) summary.UrgentCount++;
            else if (priority.NeedsAttention) summary.AttentionCount++;
        }
        // Utilization on a 0–100 scale, only when the summary says it is available.
        summary.UtilizationPct = summary.UtilizationAvailable
            ? Math.Round(summary.TotalBalance / summary.TotalCreditLimit * 100m, 1)
            : 0m;
        // Cards holds the owner-filtered list, matching the totals above.
        summary.Cards = allCards;
        return summary;
    }

    public static bool RecurringRowIsBusinessOwned(string? owner)
        => (owner ?? "").Contains("Business", StringComparison.OrdinalIgnoreCase);

    // Types treated as expected outflows.
    public static bool RecurringRowIsPlannedOutflow(string? type)
        => type is not null && PlannedOutflowTypes.Contains(type, StringComparer.Ordinal);

    public CashFlowSummary GetCashFlowSummary()
    {
        var rows = ReadCsv(PersonalRecurringFile);
        var summary = new CashFlowSummary { Rows = rows };

        foreach (var r in rows)
        {
            var type = r.GetValueOrDefault("Type", "");
            var owner = r.GetValueOrDefault("Owner", "");
            var status = r.GetValueOrDefault("Status", "");
            // An unparsable or missing amount adds 0 but still reaches the row counts below.
            var monthlyEquivalent = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));

            // Rows whose Status does not count toward totals stay out of the monthly figures.
            if (!RecurringCountsTowardTotals(status)) continue;

            // Business-owned rows feed only their own totals and counts, so they never reach
            // MonthlyNet.
            if (RecurringRowIsBusinessOwned(owner))
            {
                // Type names are compared exactly and with case, so "income" matches nothing.
                if (type == "Income")
                {
                    summary.MonthlyBusinessOwnedIncome += monthlyEquivalent;
                    summary.BusinessOwnedIncomeRows += 1;
                }
                else if (type == "Expense" || type == "Bill" || type == "Subscription"
                    || type == "Periodic Big Hit" || type == "Debt Service" || type == "Variable Estimate")
                {
                    summary.MonthlyBusinessOwnedOutflows += monthlyEquivalent;
                    summary.BusinessOwnedOutflowRows += 1;
                }
            }
            else
            {
                if (type == "Income") summary.MonthlyIncome += monthlyEquivalent;
                // Bills and subscriptions both add to MonthlyFixedBills; each then adds to at most
                // one of mortgage, utility or family support, checked in that order, and
                // subscriptions also add to MonthlySubscriptions. These sub-totals overlap fixed
                // bills. A personal row typed Expense adds to no bucket here.
                if (type == "Bill" || type == "Subscription")
                {
                    summary.MonthlyFixedBills += monthlyEquivalent;
                    var item = r.GetValueOrDefault("Item", "");
                    var category = r.GetValueOrDefault("Category", "");
                    if (item.Contains("mortgage", StringComparison.OrdinalIgnoreCase)) summary.MonthlyMortgages += monthlyEquivalent;
                    else if (category.Equals("Utility", StringComparison.OrdinalIgnoreCase)) summary.MonthlyUtilities += monthlyEquivalent;
                    else if (category.Equals("Family Support", StringComparison.OrdinalIgnoreCase)) summary.MonthlyFamilySupport += monthlyEquivalent;
                    if (type == "Subscription") summary.MonthlySubscriptions += monthlyEquivalent;
                }
                else if (type == "Periodic Big Hit") summary.MonthlyPeriodic += monthlyEquivalent;
                else if (type == "Debt Service") summary.MonthlyDebtService += monthlyEquivalent;
                else if (type == "Variable Estimate") summary.MonthlyVariable += monthlyEquivalent;
            }
        }

        // Sub-totals are not subtracted again. Example: income 6000, fixed bills 2500, periodic
        // 300, debt service 400 and variable 800 give a net of 2000.
        summary.MonthlyNet = summary.MonthlyIncome - summary.MonthlyFixedBills - summary.MonthlyPeriodic
            - summary.MonthlyDebtService - summary.MonthlyVariable;
        return summary;
    }

    /// <summary>
    /// The no-argument form passes null and false to the full overload.
    /// </summary>
    public AccountsSummary GetAccountsSummary() => GetAccountsSummary(null, false);
}
