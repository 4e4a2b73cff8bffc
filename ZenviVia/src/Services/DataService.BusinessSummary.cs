/*
 * Derives business-side figures from settings rows, CSV data and the Schedule C report: budget
 * groups for categories, quarterly estimated-tax deadlines, typed business settings, a tax
 * set-aside bridge, a marginal profit cost and a business summary of balances, recurring items and
 * year-to-date months. Every settings reader re-reads the rows through ReadBusinessSettingsRows
 * and looks keys up with FindBusinessSettingValue, while UpsertBusinessSetting is the one writer
 * here. Deadline methods build dates with GetQuarterlyEstimatedTaxDeadlines, which rolls each date
 * forward through NextBusinessDay and the holiday helpers.
 */
using System.Globalization;
using ZenviVia.FinanceCore;
using static ZenviVia.Services.ScheduleCReportBuilder;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Tests the lowercased name for substrings in a fixed order (Fixed, then Flexible, then
    /// Variable), so the first group that matches wins. For example "Home: Mortgage" contains
    /// "mortgage" and becomes Fixed before the "home:" prefix check is reached, and "charity &amp;
    /// donations:family" is Fixed even though plain "charity" is Flexible.
    /// </summary>
    private static string DefaultBudgetGroup(string category)
    {
        var c = category.ToLowerInvariant();
        if (c.Contains("mortgage") || c.Contains("property tax") || c.Contains("insurance") || c.StartsWith("utilities") ||
            c.Contains("taxes") || c.Contains("debt") || c.Contains("finance charge") || c.Contains("balance transfer") ||
            c.Contains("fees & charges") || c.Contains("charity & donations:family")) return "Fixed";
        if (c.Contains("dining") || c.Contains("restaurant") || c.Contains("bar") || c.Contains("coffee") ||
            c.Contains("entertainment") || c.Contains("hobbies") || c.Contains("shopping") || c.Contains("gift") ||
            c.Contains("travel") || c.Contains("cash & atm") || c.Contains("personal care") || c.Contains("pets") ||
            c.Contains("alcohol") || c.Contains("subscription") || c.Contains("digital services")
            || c.Contains("charity")) return "Flexible";
        if (c.Contains("groceries") || c.Contains("gas & fuel") || c.Contains("health") || c.StartsWith("home:") ||
            c == "home" || c.Contains("auto & transport") || c.Contains("education") || c.Contains("pharmacy")) return "Variable";
        return "Other";
    }

    /// <summary>
    /// Q4 falls on January 15 of the following year, so the four entries span two calendar years.
    /// Each date is moved forward past weekends and the listed holidays.
    /// </summary>
    public static (string Label, DateTime Deadline)[] GetQuarterlyEstimatedTaxDeadlines(int year)
    {
        return new[]
        {
            ("Q1", NextBusinessDay(new DateTime(year, 4, 15))),
            ("Q2", NextBusinessDay(new DateTime(year, 6, 15))),
            ("Q3", NextBusinessDay(new DateTime(year, 9, 15))),
            ("Q4", NextBusinessDay(new DateTime(year + 1, 1, 15))),
        };
    }

    /// <summary>
    /// Puts the previous year's Q4 (which falls in January of today's year) ahead of this year's
    /// four deadlines, so early-January dates still find it. For example, today = Jan 5 yields the
    /// prior year's Q4 on or after Jan 15, labelled "Q4 Jan 15".
    /// </summary>
    public static (DateTime Deadline, string Label) ComputeNextQuarterlyDeadline(DateTime today)
    {
        var prevQ4 = GetQuarterlyEstimatedTaxDeadlines(today.Year - 1)[3];
        foreach (var d in new[] { prevQ4 }.Concat(GetQuarterlyEstimatedTaxDeadlines(today.Year)).OrderBy(d => d.Deadline))
        {
            if (d.Deadline >= today) return (d.Deadline, $"{d.Label} {d.Deadline:MMM d}");
        }
        var next = NextBusinessDay(new DateTime(today.Year + 1, 4, 15));
        return (next, $"Q1 {next:MMM d, yyyy}");
    }

    /// <summary>
    /// Compares dates only, so a deadline falling today still counts as upcoming. Once all four
    /// have passed, it returns that tax year's Q4 even though it lies in the past.
    /// </summary>
    public static (DateTime Deadline, string Label) NextDeadlineForTaxYear(int taxYear, DateTime today)
    {
        foreach (var d in GetQuarterlyEstimatedTaxDeadlines(taxYear))
            if (d.Deadline.Date >= today.Date) return (d.Deadline, $"{d.Label} {d.Deadline:MMM d}");
        var q4 = GetQuarterlyEstimatedTaxDeadlines(taxYear)[3];
        return (q4.Deadline, $"{q4.Label} {q4.Deadline:MMM d}");
    }

    /// <summary>
    /// Matches the Key column case-insensitively, and the first matching row wins when keys are
    /// duplicated. Returns null when no row matches or when the row has no Value column.
    /// </summary>
    private static string? FindBusinessSettingValue(List<Dictionary<string, string>> rows, string key)
    {
        var row = rows.FirstOrDefault(r => string.Equals(r.GetValueOrDefault("Key"), key, StringComparison.OrdinalIgnoreCase));
        return row?.GetValueOrDefault("Value");
    }

    /// <summary>
    /// A missing or differently spelled TaxCadence counts as not quarterly, and surrounding
    /// whitespace is ignored.
    /// </summary>
    public bool PaysQuarterlyEstimatedTaxes()
    {
        var rows = ReadBusinessSettingsRows();
        return string.Equals((FindBusinessSettingValue(rows, "TaxCadence") ?? "").Trim(), "quarterly", StringComparison.OrdinalIgnoreCase);
    }

    public decimal ReadBusinessSetting(string key, decimal defaultValue)
    {
        var rows = ReadBusinessSettingsRows();
        var raw = FindBusinessSettingValue(rows, key);
        if (raw is null) return defaultValue;
        // NumberStyles.Any with the invariant culture accepts forms such as "1,200" or "(50)". A
        // missing or unparsable value falls back to the default.
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    }

    public string ReadBusinessSettingString(string key, string defaultValue)
    {
        var rows = ReadBusinessSettingsRows();
        return FindBusinessSettingValue(rows, key) ?? defaultValue;
    }

    /// <summary>
    /// Defaults to 27 when unset and is clamped to 0–60, so a stored "75" reads as 60.
    /// </summary>
    public decimal ReadTaxRatePct() => Math.Clamp(ReadBusinessSetting("TaxRatePct", 27m), 0m, 60m);
    /// <summary>
    /// Returns null both when the key is absent and when it is unparsable, which keeps "not set"
    /// apart from zero. Negative values are raised to 0.
    /// </summary>
    public decimal? ReadOwnerDrawBuffer()
    {
        var rows = ReadBusinessSettingsRows();
        var raw = FindBusinessSettingValue(rows, OwnerDrawBufferKey);
        if (raw is null) return null;
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? Math.Max(0m, value) : null;
    }

    public ReceiptCheckSettings LoadReceiptCheckSettings()
    {
        var rows = ReadBusinessSettingsRows();
        string Get(string key) => FindBusinessSettingValue(rows, key)?.Trim() ?? "";

        var exempt = new HashSet<int>();
        // The exempt list is pipe-separated category ids, and tokens that are not integers are
        // dropped. For example "12|7|x" gives {12, 7}.
        foreach (var token in Get("ReceiptExemptCategories").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) exempt.Add(id);

        return new ReceiptCheckSettings(Get("ReceiptsFolder"), exempt);
    }

    public ScheduleCIdentity LoadScheduleCIdentity()
    {
        var rows = ReadBusinessSettingsRows();
        string Get(string key) => FindBusinessSettingValue(rows, key)?.Trim() ?? "";

        // Any value other than cash or accrual, compared case-insensitively, is stored as empty.
        var method = Get("AccountingMethod").ToLowerInvariant();
        if (method != "cash" && method != "accrual") method = "";
        // Keeps only digits and requires exactly six of them, so "54-1511" becomes "541511" while
        // a five-digit code becomes empty.
        var code = new string(Get("PrincipalBusinessCode").Where(char.IsDigit).ToArray());
        if (code.Length != 6) code = "";
        // A start year that is zero, negative or unparsable becomes null.
        int? startYear = int.TryParse(Get("BusinessStartYear"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sy) && sy > 0 ? sy : null;

        return new ScheduleCIdentity
        {
            BusinessName = Get("BusinessName"),
            BusinessDescription = Get("BusinessDescription"),
            PrincipalBusinessCode = code,
            AccountingMethod = method,
            StartYear = startYear
        };
    }

    public void UpsertBusinessSetting(string key, string value)
    {
        // The existence check and the write run inside the same locked callback, so the decision
        // to update or append uses the file as it is at that moment.
        WithDataWriteLock(() =>
        {
            // Creates the file with its header first so that ReadCsv and AppendCsvRow have columns
            // to work with.
            if (!DataFileExists("business-settings.csv")) WriteDataText("business-settings.csv", "Key,Value,Notes" + Environment.NewLine);
            var existing = ReadCsv("business-settings.csv").Any(r => string.Equals(r.GetValueOrDefault("Key"), key, StringComparison.OrdinalIgnoreCase));
            // Updates every row whose key matches case-insensitively. An appended row gets only
            // Key and Value, and its Notes stays unset.
            if (existing) UpdateCsvRows("business-settings.csv", row => string.Equals(row.GetValueOrDefault("Key"), key, StringComparison.OrdinalIgnoreCase), row => row["Value"] = value);
            else AppendCsvRow("business-settings.csv", new Dictionary<string, string> { ["Key"] = key, ["Value"] = value });
            ShadowBusinessSqliteAfterBusinessWrite("business-settings.csv");
        });
    }

    /// <summary>
    /// Counts the report as usable only when the mapping file exists and at least one source
    /// account feeds it.
    /// </summary>
    public static bool IsScheduleCUsable(ScheduleCReport sc)
        => !sc.MappingFileMissing && sc.SourceAccounts.Count > 0;

    /// <summary>
    /// Uses Schedule C net profit when the report is usable and year-to-date net cash otherwise. A
    /// loss is floored at 0, and the result is rounded to cents away from zero.
    /// </summary>
    public static decimal ResolveTaxSetAsideBase(ScheduleCReport sc, BusinessSummary summary)
        => Math.Round(Math.Max(0m, IsScheduleCUsable(sc) ? sc.NetProfit : summary.YtdNet), 2, MidpointRounding.AwayFromZero);

    public BusinessBridge GetBusinessBridge(int year)
    {
        var sc = GetScheduleCReport(year);
        // For example, a net profit of 10,000 at 27% gives a set-aside of 2,700 and 7,300
        // available to the household. A loss becomes 0 for both.
        var netProfit = Math.Round(Math.Max(0m, sc.NetProfit), 2, MidpointRounding.AwayFromZero);
        var rate = ReadTaxRatePct();
        var setAside = Math.Round(netProfit * (rate / 100m), 2, MidpointRounding.AwayFromZero);
        var available = netProfit - setAside;
        var (next, nextLabel) = ComputeNextQuarterlyDeadline(DateTime.Today);
        var retire = LoadRetirementInputs();
        // Negative contributions are ignored rather than subtracted from the total.
        var currentContrib = Math.Max(0m, retire.PrimaryAnnualContribution) + Math.Max(0m, retire.SpouseAnnualContribution);

        return new BusinessBridge
        {
            Year = year,
            MappingMissing = sc.MappingFileMissing,
            NetProfit = netProfit,
            TaxRatePct = rate,
            SetAside = setAside,
            AvailableToHousehold = available,
            PaysQuarterly = PaysQuarterlyEstimatedTaxes(),
            NextDeadline = next,
            NextDeadlineLabel = nextLabel,
            CurrentRetirementContribution = currentContrib,
            OwnerDrawsYtd = sc.OwnerDrawsTotal,
            OwnerContributionsYtd = sc.OwnerContributionsTotal
        };
    }

    /// <summary>Schedule C net profit marginal stack. Uses retirement inputs + W-2 OASDI wages (0 = unknown).</summary>
    public MarginalProfitCost GetMarginalProfitCost(int year, decimal w2OasdiWagesYtd = 0m)
    {
        var sc = GetScheduleCReport(year);
        var netProfit = Math.Max(0m, sc.NetProfit);
        var retire = LoadRetirementInputs();
        // Household income fills three argument slots and zero a fourth. Profit and W-2 wages are
        // floored at zero before use.
        var filing = retire.IsSingle ? FilingStatus.Single : FilingStatus.Mfj;
        var w2 = Math.Max(0m, w2OasdiWagesYtd);
        var breakdown = MarginalStackMath.AllSegments(
            retire.AnnualHouseholdIncome,
            retire.AnnualHouseholdIncome,
            0m,
            retire.AnnualHouseholdIncome,
            netProfit,
            filing,
            retire.StateCode,
            year,
            w2);
        return new MarginalProfitCost
        {
            Year = year,
            NetProfit = netProfit,
            MappingMissing = sc.MappingFileMissing,
            IncomeKnown = retire.AnnualHouseholdIncome > 0m,
            StateSet = breakdown.StateSet,
            W2OasdiWages = w2,
            W2WagesProvided = w2 > 0m,
            Breakdown = breakdown
        };
    }

    /// <summary>
    /// Advances one day at a time and keeps the time of day. For example, Apr 15 2023 is a
    /// Saturday: Sunday is skipped, then Monday Apr 17 is the observed April holiday, so the result
    /// is Tuesday Apr 18.
    /// </summary>
    public static DateTime NextBusinessDay(DateTime d)
    {
        while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday || IsEstimatedTaxDeadlineHoliday(d)) d = d.AddDays(1);
        return d;
    }

    /// <summary>
    /// Recognises only two holidays, the third Monday of January and the observed April 16 holiday.
    /// All other holidays fall through as business days.
    /// </summary>
    private static bool IsEstimatedTaxDeadlineHoliday(DateTime d)
    {
        if (d.Month == 1 && d.Date == ThirdMondayOf(d.Year, 1).Date) return true;
        if (d.Month == 4 && d.Date == ObservedEmancipationDay(d.Year).Date) return true;
        return false;
    }

    private static DateTime ThirdMondayOf(int year, int month)
    {
        var first = new DateTime(year, month, 1);
        // Gives the days to the first Monday. For Jan 2023, which starts on a Sunday, (1 - 0 + 7)
        // % 7 = 1 puts the first Monday on Jan 2, and adding 14 gives Jan 16.
        var firstMondayOffset = (DayOfWeek.Monday - first.DayOfWeek + 7) % 7;
        return first.AddDays(firstMondayOffset + 14);
    }

    private static DateTime ObservedEmancipationDay(int year)
    {
        var d = new DateTime(year, 4, 16);
        // April 16 on a Sunday is observed on Monday the 17th, and on a Saturday it is observed on
        // Friday the 15th.
        return d.DayOfWeek switch
        {
            DayOfWeek.Sunday => d.AddDays(1),
            DayOfWeek.Saturday => d.AddDays(-1),
            _ => d
        };
    }

    public static bool RecurringCountsTowardTotals(string status)
    {
        // A null status counts toward totals. A status is left out if it contains "Excluded"
        // anywhere or equals Paused or Cancelled, ignoring case.
        var value = status ?? "";
        return value.IndexOf("Excluded", StringComparison.OrdinalIgnoreCase) < 0
            && !string.Equals(value, "Paused", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, "Cancelled", StringComparison.OrdinalIgnoreCase);
    }

    public BusinessSummary GetBusinessSummary()
    {
        // Keeps open business accounts only. A non-null visible set narrows them further, while
        // null means no narrowing.
        var accounts = LoadAccounts().Where(a => string.Equals(a.AccountType, Ids.AccountType.Business, StringComparison.OrdinalIgnoreCase) && !a.Closed).ToList();
        var visibleBiz = CurrentVisibleAccountIds();
        if (visibleBiz is not null)
            accounts = accounts.Where(a => visibleBiz.Contains(a.AccountId)).ToList();
        // Keeps the latest balance per account by AsOfDate. An account with no balance shows "0"
        // and an empty statement date.
        var balances = LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).First());
        var accountRows = new List<Dictionary<string, string>>();
        foreach (var a in accounts)
        {
            balances.TryGetValue(a.AccountId, out var b);
            accountRows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AccountId"] = a.AccountId.ToString(CultureInfo.InvariantCulture),
                ["Account Name"] = a.AccountName,
                ["Type"] = a.AccountSubtype,
                ["Institution"] = a.Institution,
                ["Last 4 / ID"] = a.Last4,
                ["Balance"] = b?.Balance.ToString("0.00", CultureInfo.InvariantCulture) ?? "0",
                ["Statement Date"] = b?.AsOfDate.ToString("yyyy-MM-dd") ?? "",
                ["Notes"] = a.Notes
            });
        }
        var summary = new BusinessSummary
        {
            Accounts = accountRows,
            Recurring = ReadCsv("recurring.csv")
                .Where(r => string.Equals(r.GetValueOrDefault("Owner", ""), Ids.AccountType.Business, StringComparison.OrdinalIgnoreCase))
                .ToList(),
            Monthly = ReadBusinessMonthlyRows()
        };
        foreach (var a in summary.Accounts)
        {
            var balance = ParseMoney(a.GetValueOrDefault("Balance"));
            var type = a.GetValueOrDefault("Type", "");
            // A subtype containing Credit or Loan adds the stored balance to liabilities, and
            // every other subtype adds to cash assets.
            if (type.Contains("Credit", StringComparison.OrdinalIgnoreCase) || type.Contains("Loan", StringComparison.OrdinalIgnoreCase))
                summary.Liabilities += balance;
            else
                summary.CashAssets += balance;
        }
        summary.NetCashPosition = summary.CashAssets - summary.Liabilities;
        foreach (var r in summary.Recurring)
        {
            if (!RecurringCountsTowardTotals(r.GetValueOrDefault("Status", ""))) continue;
            var monthly = ParseMoney(r.GetValueOrDefault("Monthly Equivalent"));
            var type = r.GetValueOrDefault("Type", "");
            // Income adds to revenue, while Expense and variable-estimate rows both add to
            // expenses. Any other type is ignored.
            if (type.Equals(Ids.TransactionType.Income, StringComparison.OrdinalIgnoreCase))
                summary.RecurringRevenue += monthly;
            else if (type.Equals("Expense", StringComparison.OrdinalIgnoreCase))
                summary.RecurringExpenses += monthly;
            else if (type.Equals(Ids.RecurringType.VariableEstimate, StringComparison.OrdinalIgnoreCase))
                summary.RecurringExpenses += monthly;
        }
        summary.RecurringNet = summary.RecurringRevenue - summary.RecurringExpenses;
        var currentYear = DateTime.Today.Year;
        foreach (var m in summary.Monthly)
        {
            // Only months that parse and fall in the current calendar year are summed. YtdMonths
            // counts those rows, so duplicate month rows are each counted.
            if (DateTime.TryParse(m.GetValueOrDefault("Month", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Year == currentYear)
            {
                summary.YtdRevenue += ParseMoney(m.GetValueOrDefault("Revenue"));
                summary.YtdExpenses += ParseMoney(m.GetValueOrDefault("Expenses"));
                summary.YtdNet += ParseMoney(m.GetValueOrDefault("Net Cash Margin"));
                summary.YtdMonths++;
            }
        }
        return summary;
    }

    public static OwnerEquityFlow ClassifyOwnerEquityCategory(string categoryName)
    {
        // A null name is normalised as empty and ends as None. The cases list singular, plural and
        // possessive spellings of draw, withdrawal and contribution after normalisation.
        var normalized = NormalizeForMatch(categoryName ?? "");
        return normalized switch
        {
            "ownersdraw" or "ownerdraws" or "ownerdraw" or "ownersdraws"
                or "ownerswithdrawal" or "ownerwithdrawals" or "ownerwithdrawal" or "ownerswithdrawals" => OwnerEquityFlow.Draw,
            "ownercontribution" or "ownerscontribution" or "ownercontributions" or "ownerscontributions" => OwnerEquityFlow.Contribution,
            _ => OwnerEquityFlow.None
        };
    }
}
