/*
 * Turns the data folder's CSV and text files into the figures the app shows: credit card rows,
 * recurring cash flow, account balances, the tax-rules year and the payee mapping. ReadCsv is the
 * shared entry point. It turns a file into rows of case-insensitive column dictionaries.
 * ParseMoney, ParsePercentAsFraction and ParseDate convert those string cells, and each summary
 * builder totals them. Writes such as AddCreditCard and AutoBumpTaxRulesYearIfStale run inside
 * WithDataWriteLock. The constructor must have set the data folder and the read-path flags before
 * any of these methods is called.
 */
using System.Data;
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using ZenviVia.FinanceCore;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Appends one card row to the tracker. Most columns come from the arguments, some are derived
    /// from them, and the rest are filled with fixed placeholder values.
    /// </summary>
    public void AddCreditCard(string cardName, string owner, string issuer, string last4,
        decimal currentBalance, decimal creditLimit, string purchaseApr,
        DateTime? promoEnds, decimal minPayment, DateTime? dueDate,
        string autopay, string notes)
    {
        WithDataWriteLock(() =>
        {
            // AppendCsvRow below matches its dictionary keys to these header names, so a renamed
            // header must be renamed in both places.
            EnsureCsv("credit-card-tracker.csv",
                "Card Name,Owner,Issuer,Last 4,Statement Date,Current Balance,Credit Limit,Available Credit,Purchase APR,BT APR Current,BT Promo Ends,Post-Promo BT APR,Cash Advance APR,Min Payment,Payment Due Date,Autopay,YTD 2026 Interest,Annual Fee,Priority Tier,Notes / Action,Opened");
            // Clamped so that an over-limit card shows no credit left: a limit of 5000 with a
            // balance of 6200 gives 0, not -1200.
            decimal available = Math.Max(0, creditLimit - currentBalance);
            // The one normalized APR string fills Purchase APR, Post-Promo BT APR and, when no
            // promo end date is given, BT APR Current.
            string apr = NormalizeApr(purchaseApr);
            // With a promo end date, BT APR Current becomes "0.00%". A min payment of zero or less
            // is left blank. A blank autopay becomes "Manual". The statement date is always
            // stamped as today.
            AppendCsvRow("credit-card-tracker.csv", new()
            {
                ["Card Name"] = cardName.Trim(),
                ["Owner"] = (owner ?? "").Trim(),
                ["Issuer"] = (issuer ?? "").Trim(),
                ["Last 4"] = (last4 ?? "").Trim(),
                ["Statement Date"] = DateTime.Today.ToString("yyyy-MM-dd"),
                ["Current Balance"] = currentBalance.ToString("0.00", CultureInfo.InvariantCulture),
                ["Credit Limit"] = creditLimit.ToString("0", CultureInfo.InvariantCulture),
                ["Available Credit"] = available.ToString("0", CultureInfo.InvariantCulture),
                ["Purchase APR"] = apr,
                ["BT APR Current"] = promoEnds.HasValue ? "0.00%" : apr,
                ["BT Promo Ends"] = promoEnds?.ToString("yyyy-MM-dd") ?? "",
                ["Post-Promo BT APR"] = apr,
                ["Cash Advance APR"] = "",
                ["Min Payment"] = minPayment > 0 ? minPayment.ToString("0.00", CultureInfo.InvariantCulture) : "",
                ["Payment Due Date"] = dueDate?.ToString("yyyy-MM-dd") ?? "",
                ["Autopay"] = string.IsNullOrWhiteSpace(autopay) ? "Manual" : autopay.Trim(),
                ["YTD 2026 Interest"] = "0.00",
                ["Annual Fee"] = "$0",
                ["Priority Tier"] = "",
                ["Notes / Action"] = (notes ?? "").Trim(),
                ["Opened"] = ""
            });
        });
    }

    // ── Caches ───────────────────────────────────────────────
    private readonly FileBackedCache<List<ActionQueueItem>> _actionItemsCache = new();
    private readonly FileBackedCache<List<Transaction>> _txCache = new();
    /// <summary>
    /// Holds the payee mapping, keyed by the mapping file's last write time; see
    /// LoadSimplifiMapping for how it is filled and reused.
    /// </summary>
    private readonly FileBackedCache<Dictionary<string, SimplifiMapping>> _mappingCache = new();
    private readonly object _encGate = new();
    private readonly FileBackedCache<List<Goal>> _goalsCache = new();
    private readonly FileBackedCache<List<PayeeRename>> _renameCache = new();
    private string _personalSqliteShadowDirtyReason = "";
    private readonly object _personalSqliteReadSnapshotGate = new();
    private readonly object _personalSqliteReadRebuildGate = new();
    private readonly object _signalDismissalGate = new();
    private readonly FileBackedCache<List<TransactionSplit>> _splitsCache = new();
    private readonly object _writeGate = new();
    private readonly object _actionQueueGate = new();
    private readonly object _businessSqliteReadSnapshotGate = new();
    public DataService(Microsoft.Extensions.Configuration.IConfiguration config, IHttpContextAccessor? a = null,
        Microsoft.Extensions.Logging.ILogger<DataService>? log = null)
    {
        // Construction fails with InvalidOperationException when DataFolder is absent, so every
        // file helper can rely on a folder path.
        _dataFolder = config["DataFolder"]
            ?? throw new InvalidOperationException("DataFolder not configured. Program.cs should set this at startup.");
        _demoSourceRootOverride = config["DemoSourceRoot"];
        // Both SQLite read-path flags default to on. Only the literal "false" (any case) turns one
        // off; a missing key or any other text leaves it enabled.
        _businessSqliteReadPathEnabled = !string.Equals(config["Storage:BusinessSqliteReadPath"], "false", StringComparison.OrdinalIgnoreCase);
        _personalSqliteReadPathEnabled = !string.Equals(config["Storage:PersonalSqliteReadPath"], "false", StringComparison.OrdinalIgnoreCase);
        _log = log;
    }
    public string DataFolder => _dataFolder;


/// <summary>
/// Starts from today's year and date, so a missing file, a bad line or an exception still returns
/// usable defaults. Values parsed before an exception are kept, because the catch is silent.
/// </summary>
public TaxRulesVersion LoadTaxRulesVersion()
    {
        var result = new TaxRulesVersion { Year = DateTime.Today.Year, ReviewedDate = DateTime.Today };
        try
        {
            if (!DataFileExists("tax-rules-year.txt"))
                return result;
            foreach (var line in ReadDataLines("tax-rules-year.txt"))
            {
                var t = line.Trim();
                // Blank lines and lines starting with "#" are skipped.
                if (string.IsNullOrEmpty(t) || t.StartsWith("#")) continue;
                // Lines without "=" are ignored. The split is on the first "=", so "Notes=a=b"
                // gives key "Notes" and value "a=b".
                int eq = t.IndexOf('=');
                if (eq < 0) continue;
                string key = t[..eq].Trim();
                string val = t[(eq + 1)..].Trim();
                // Keys match in any case. A Year or Reviewed value that fails to parse leaves the
                // default in place, and unknown keys are dropped.
                if (string.Equals(key, "Year", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(val, out int y))
                    result.Year = y;
                else if (string.Equals(key, "Reviewed", StringComparison.OrdinalIgnoreCase)
                    && DateTime.TryParse(val, out var rv))
                    result.ReviewedDate = rv;
                else if (string.Equals(key, "Notes", StringComparison.OrdinalIgnoreCase))
                    result.Notes = val;
            }
        }
        catch { }
        return result;
    }

    /// <summary>If binary <c>TaxYearTables</c> is newer than the file year, bump the file.</summary>
    public bool AutoBumpTaxRulesYearIfStale()
    {
        // Returns true only when the file exists and its year is older than
        // TaxYearTables.Current().Year. A missing file is never created here.
        return WithDataWriteLock(() =>
        {
            try
            {
                var v = LoadTaxRulesVersion();
                // Checked after loading because LoadTaxRulesVersion falls back to today's year
                // when the file is absent. Without this check a missing file could be treated as
                // stale.
                if (!DataFileExists("tax-rules-year.txt"))
                    return false;
                var current = TaxYearTables.Current();
                if (v.Year >= current.Year)
                    return false;

                // The rewrite keeps only these three keys, so comment lines and any other keys in
                // the old file are lost.
                string body =
                    $"Year={current.Year}\n" +
                    $"Reviewed={DateTime.Today:yyyy-MM-dd}\n" +
                    $"Notes={current.Notes}\n";
                WriteDataText("tax-rules-year.txt", body);
                return true;
            }
            catch
            {
                return false;
            }
        });
    }

    // ── Source Data Refresh ───────────────────────────────────
    public DateTime LastUpdated()
    {
        // Reports the newest write time across these inputs. Adding a new data file to this list
        // makes its edits count as a refresh.
        var files = new[] { "credit-card-tracker.csv", "recurring.csv", "accounts-snapshot.csv",
            "strategy-summary.md", FinancialSitesFile,
            "cash-flow-summary.md", CashFlowSettingsFile, "business-accounts.csv",
            "business-monthly.csv", "retirement-inputs.csv", "snapshots.csv",
            MoneyStateClosesFile, "simplifi-mapping.csv",
            "gap-flags.csv", "transaction-overrides.csv", "category-budgets.csv",
            BudgetMonthsFile };
        // Missing files are skipped. When none exist, DefaultIfEmpty yields DateTime.MinValue
        // instead of Max throwing on an empty sequence.
        return files.Where(DataFileExists).Select(DataFileLastWrite)
                    .DefaultIfEmpty(DateTime.MinValue).Max();
    }

    // ── Setup completion (onboarding checklist) ──────────────────
    public SetupCompletionStatus GetSetupCompletion()
    {
        // There is one required step: any account row whose Type starts with "Liquid". Until one
        // exists, the next step points to /Accounts.
        var result = new SetupCompletionStatus { RequiredTotal = 1 };
        var accounts = GetAccountsSummary();
        bool hasLiquid = accounts.Rows.Any(r =>
            (r.GetValueOrDefault("Type") ?? "").StartsWith("Liquid", StringComparison.OrdinalIgnoreCase));
        if (hasLiquid) result.RequiredDone++;
        else if (result.NextStepLink == null) { result.NextStepLink = "/Accounts"; result.NextStepLabel = "Add a checking or savings account"; }
        return result;
    }

    // ── CSV Helpers ──────────────────────────────────────────
    public List<Dictionary<string, string>> ReadCsv(string fileName)
    {
        // A missing file yields an empty list, not an error.
        if (!DataFileExists(fileName)) return new();
        var rawLines = ReadDataLines(fileName);
        int idx = 0;
        while (idx < rawLines.Length && rawLines[idx].TrimStart().StartsWith("#")) idx++;
        string body = string.Join("\n", rawLines.Skip(idx));
        // MissingFieldFound and BadDataFound are null so that short rows and stray quotes do not
        // throw. Cells are also trimmed.
        var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = CsvHelper.Configuration.TrimOptions.Trim
        };
        using var reader = new StringReader(body);
        using var csv = new CsvHelper.CsvReader(reader, config);
        // The first Read plus ReadHeader consume the header row, so the loop below starts at the
        // first data row.
        csv.Read();
        csv.ReadHeader();
        string[] headers = csv.HeaderRecord ?? Array.Empty<string>();
        var rows = new List<Dictionary<string, string>>();
        while (csv.Read())
        {
            // Keys are case-insensitive so that lookups such as "Owner" still match a header
            // written "owner". Every header gets a key, even in short rows.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in headers) dict[h] = csv.GetField(h) ?? string.Empty;
            rows.Add(dict);
        }
        return rows;
    }

    // ── Money/Percent Parsing ────────────────────────────────
    public decimal ParseMoney(string s)
    {
        // Strips "$", "," and "~", so "~$1,234.50" gives 1234.50. NumberStyles.Any also accepts
        // "(45.00)" as -45. Blank or unparseable text returns 0, which callers cannot tell apart
        // from a real zero.
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var cleaned = s.Replace("$", "").Replace(",", "").Replace("~", "").Trim();
        return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    public decimal ParsePercentAsFraction(string s)
    {
        // Only the text before "→" is read, so "0% → 24.99%" yields 0, while "24.99%" yields
        // 0.2499. "N/A", blank or unparseable text gives 0.
        if (string.IsNullOrWhiteSpace(s) || s.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return 0;
        var cleaned = s.Split('→')[0].Replace("%", "").Trim();
        return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v / 100m : 0;
    }

    /// <summary>
    /// Same parse expressed in percent units: "24.99%" gives 24.99.
    /// </summary>
    public decimal ParsePercentAsNumber(string s) => ParsePercentAsFraction(s) * 100m;

    public DateTime? ParseDate(string s)
    {
        // Parses with the invariant culture. "N/A", blank or unparseable text gives null, not a
        // default date.
        if (string.IsNullOrWhiteSpace(s) || s.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return null;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    // ── High-level summary builders ──────────────────────────
    public CreditCardSummary GetCreditCardSummary()
    {
        return GetCreditCardSummary(null);
    }
    /// <summary>
    /// A blank or null partner keeps every card. Otherwise a card is kept when its Owner matches
    /// the partner or is "Joint", in any case.
    /// </summary>
    public CreditCardSummary GetCreditCardSummary(string? partnerShortName)
    {
        var rows = ReadCsv("credit-card-tracker.csv");
        if (!string.IsNullOrWhiteSpace(partnerShortName))
            rows = rows.Where(c =>
            {
                var owner = c.GetValueOrDefault("Owner", "");
                return string.Equals(owner, partnerShortName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(owner, "Joint", StringComparison.OrdinalIgnoreCase);
            }).ToList();
        var summary = new CreditCardSummary();
        foreach (var c in rows)
        {
            decimal bal = ParseMoney(c.GetValueOrDefault("Current Balance"));
            decimal limit = ParseMoney(c.GetValueOrDefault("Credit Limit"));
            // Negative balances (credits) add nothing to the total, but their limits still count.
            // For example, balances 1500 and -200 with limits 5000 each give 1500 over 10000,
            // which is 15.0%.
            summary.TotalBalance += bal > 0 ? bal : 0;
            summary.TotalCreditLimit += limit;
            var tier = c.GetValueOrDefault("Priority Tier", "");
            // URGENT wins, so a tier that contains both "URGENT" and "deadline" counts once, as
            // urgent.
            if (tier.Contains("URGENT", StringComparison.OrdinalIgnoreCase)) summary.UrgentCount++;
            else if (tier.Contains("deadline", StringComparison.OrdinalIgnoreCase) ||
                     tier.Contains("accruing", StringComparison.OrdinalIgnoreCase)) summary.AttentionCount++;
        }
        // Rounded to one decimal place. With no credit limit the result is 0, which avoids
        // dividing by zero.
        summary.UtilizationPct = summary.TotalCreditLimit > 0
            ? Math.Round(summary.TotalBalance / summary.TotalCreditLimit * 100m, 1) : 0;
        summary.Cards = rows;
        return summary;
    }

    public CashFlowSummary GetCashFlowSummary()
    {
        var rows = ReadCsv("recurring.csv");
        var summary = new CashFlowSummary { Rows = rows };
        foreach (var r in rows)
        {
            var type = r.GetValueOrDefault("Type", "");
            var owner = r.GetValueOrDefault("Owner", "");
            var status = r.GetValueOrDefault("Status", "");
            decimal amt = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));
            // Rows that RecurringCountsTowardTotals rejects, and any owner containing "Business",
            // stay in Rows but add nothing to the totals.
            if (!RecurringCountsTowardTotals(status)) continue;
            if (owner.Contains("Business", StringComparison.OrdinalIgnoreCase)) continue;
            // Type is compared exactly and is case-sensitive here, unlike the case-insensitive
            // Owner, Item and Category checks.
            if (type == "Income") summary.MonthlyIncome += amt;
            else if (type == "Bill" || type == "Subscription")
            {
                summary.MonthlyFixedBills += amt;
                var itemName = r.GetValueOrDefault("Item", "");
                var cat = r.GetValueOrDefault("Category", "");
                // Mortgages, utilities, family support and subscriptions are breakdowns inside
                // MonthlyFixedBills, not extra amounts. A mortgage match on Item takes precedence
                // over Category.
                if (itemName.Contains("mortgage", StringComparison.OrdinalIgnoreCase))
                    summary.MonthlyMortgages += amt;
                else if (cat.Equals("Utility", StringComparison.OrdinalIgnoreCase))
                    summary.MonthlyUtilities += amt;
                else if (cat.Equals("Family Support", StringComparison.OrdinalIgnoreCase))
                    summary.MonthlyFamilySupport += amt;
                if (type == "Subscription") summary.MonthlySubscriptions += amt;
            }
            else if (type == "Periodic Big Hit") summary.MonthlyPeriodic += amt;
            else if (type == "Debt Service") summary.MonthlyDebtService += amt;
            else if (type == "Variable Estimate") summary.MonthlyVariable += amt;
        }
        // Subtracts only the top-level buckets, so the breakdowns are not deducted twice. For
        // example, income 8000, fixed 3000, periodic 500, debt service 400 and variable 1200 give
        // 2900.
        summary.MonthlyNet = summary.MonthlyIncome - summary.MonthlyFixedBills
            - summary.MonthlyPeriodic - summary.MonthlyDebtService - summary.MonthlyVariable;
        return summary;
    }

    public AccountsSummary GetAccountsSummary()
    {
        return GetAccountsSummary(null);
    }

    /// <summary>Accounts table for the Net Worth page, built from the
    /// accounts, their latest balances and their holdings. Callers rely on
    /// the returned rows' legacy "Type"/"Statement Date"/"Last 4 / ID" keys,
    /// which are read straight off the Account model columns they map
    /// to.</summary>
    public AccountsSummary GetAccountsSummary(string? partnerShortName, bool wholeHousehold = false)
    {
        // The whole-household view ignores the partner name.
        partnerShortName = wholeHousehold ? null : partnerShortName;
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        var accounts = LoadAccounts();
        // A null id set means no owner restriction, so every account is kept.
        if (visibleIds != null) accounts = accounts.Where(a => visibleIds.Contains(a.AccountId)).ToList();
        var balances = LoadAccountBalances();
        var holdings = GetHoldingsValueByAccount();
        // Each account keeps only its latest AsOfDate entry. On a date tie, the entry that came
        // first in the loaded list wins.
        var latestByAccount = balances
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).First());

        var rows = new List<Dictionary<string, string>>();
        // Closed accounts are left out of both the rows and the totals.
        foreach (var a in accounts.Where(a => !a.Closed))
        {
            latestByAccount.TryGetValue(a.AccountId, out var bal);
            holdings.TryGetValue(a.AccountId, out var snap);
            string displayBalance, displayDate, source;
            string hint = "";
            // Holdings replace the manual balance only when every position is priced. Without a
            // price date, the current UTC date is shown.
            if (snap != null && snap.AllPriced)
            {
                displayBalance = snap.MarketValue.ToString("0.00", CultureInfo.InvariantCulture);
                var hDate = snap.MostRecentPriceUpdate;
                var priceDate = hDate.HasValue ? hDate.Value : DateTime.UtcNow;
                displayDate = priceDate.ToString("yyyy-MM-dd");
                source = "holdings";
                if (bal != null)
                {
                    var diff = snap.MarketValue - bal.Balance;
                    // Drift is the holdings value minus the latest snapshot. For example, 10250
                    // against 10000 reads "+250.00", and a single holding reads "1 position".
                    hint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} · drift vs last snapshot {diff:+0.00;-0.00;0.00}";
                }
                else hint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} · no manual snapshot";
            }
            else if (snap != null && !snap.AllPriced)
            {
                // Partly priced holdings fall back to the snapshot. With no snapshot the balance
                // is an empty string, which ParseMoney counts as 0 in the totals.
                displayBalance = bal?.Balance.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
                displayDate = bal?.AsOfDate.ToString("yyyy-MM-dd") ?? "";
                source = "snapshot";
                hint = $"{snap.HoldingCount} position{(snap.HoldingCount == 1 ? "" : "s")} tracked but some prices are missing — using last manual snapshot";
            }
            else
            {
                displayBalance = bal?.Balance.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
                displayDate = bal?.AsOfDate.ToString("yyyy-MM-dd") ?? "";
                source = "snapshot";
            }
            // Loan Monthly Payment and Loan Interest Rate are always blank in these rows.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AccountId"] = a.AccountId.ToString(CultureInfo.InvariantCulture),
                ["Account Name"] = a.AccountName,
                ["Type"] = ReconstructLegacyType(a),
                ["Institution"] = a.Institution,
                ["Owner"] = a.Owner,
                ["Last 4 / ID"] = a.Last4,
                ["Balance"] = displayBalance,
                ["Statement Date"] = displayDate,
                ["APY / Return"] = a.Apy,
                ["Notes"] = a.Notes,
                ["Vested Amount"] = bal?.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                ["Loan Outstanding"] = bal?.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                ["Loan Monthly Payment"] = "",
                ["Loan Interest Rate"] = "",
                ["BalanceSource"] = source,
                ["HoldingsHint"] = hint,
                ["BalanceEntrySource"] = bal?.Source ?? "",
            };
            rows.Add(row);
        }

        var summary = new AccountsSummary { Rows = rows };
        // Totals are bucketed by the reconstructed Type prefix, using the same rules as
        // CountsTowardNetWorth. Retirement types containing "loan-out" are excluded, and other
        // types are not totaled.
        foreach (var r in rows)
        {
            var type = r.GetValueOrDefault("Type", "");
            var bal = ParseMoney(r.GetValueOrDefault("Balance"));
            if (type.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)) summary.LiquidTotal += bal;
            else if (type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)
                     && !type.Contains("loan-out", StringComparison.OrdinalIgnoreCase)) summary.RetirementTotal += bal;
            else if (type.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase)) summary.RealEstateTotal += bal;
            else if (type.StartsWith("Loan", StringComparison.OrdinalIgnoreCase)) summary.LoanTotal += bal;
        }
        return summary;
    }

    /// <summary>Whether an account's balance counts toward total net worth.
    /// Retirement loan-outs are excluded.</summary>
    public static bool CountsTowardNetWorth(string? legacyType)
    {
        // A null type is treated as "", which matches no prefix and returns false.
        var t = legacyType ?? "";
        return t.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase)
            || (t.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)
                && !t.Contains("loan-out", StringComparison.OrdinalIgnoreCase))
            || t.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Loan", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Rebuild the legacy "Type" display string ("Liquid -
    /// Checking", "Retirement (401k)") from the normalized primary/
    /// subtype pair.</summary>
    private static string ReconstructLegacyType(Account a)
    {
        // Without a subtype the bare type is returned. For example, Retirement with 401k becomes
        // "Retirement (401k)". The loan-out exclusion elsewhere therefore depends on the subtype
        // text. An unlisted type ignores its subtype.
        if (string.IsNullOrWhiteSpace(a.AccountSubtype)) return a.AccountType;
        return a.AccountType switch
        {
            "Liquid" => "Liquid - " + a.AccountSubtype,
            "Retirement" => "Retirement (" + a.AccountSubtype + ")",
            "Real Estate" => "Real Estate - " + a.AccountSubtype,
            "Loan" => "Loan - " + a.AccountSubtype,
            _ => a.AccountType
        };
    }
    public Dictionary<string, SimplifiMapping> LoadSimplifiMapping()
    {
        var lw = DataFileLastWrite("simplifi-mapping.csv");
        // Reuses the cached dictionary while the file's last write time matches the one it was
        // published with.
        if (_mappingCache.TryGet(lw, out var cached)) return cached;

        // The token from BeginLoad is handed back to Publish along with the write time the
        // dictionary was built from.
        long g = _mappingCache.BeginLoad();
        var rows = ReadCsv("simplifi-mapping.csv");
        var dict = new Dictionary<string, SimplifiMapping>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            // Names are trimmed and blank names skipped. Keys are case-insensitive, and a later
            // duplicate row replaces an earlier one.
            var name = r.GetValueOrDefault("Simplifi Name", "").Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // The name fallback for DisplayName applies only when the column is absent; a present
            // but empty cell gives an empty DisplayName.
            dict[name] = new SimplifiMapping
            {
                SimplifiName = name,
                DisplayName = r.GetValueOrDefault("Display Name", name),
                Owner = r.GetValueOrDefault("Owner", ""),
                Group = r.GetValueOrDefault("Group", ""),
                Notes = r.GetValueOrDefault("Notes", "")
            };
        }
        _mappingCache.Publish(g, dict, lw);
        return dict;
    }

    public SimplifiMapping ResolveMapping(string simplifiName)
    {
        var m = LoadSimplifiMapping();
        // Lookup is case-insensitive but the argument is not trimmed. An unknown name returns a
        // new mapping whose DisplayName is the raw name.
        return m.TryGetValue(simplifiName, out var found) ? found
            : new SimplifiMapping { SimplifiName = simplifiName, DisplayName = simplifiName };
    }
}
