/*
 * Stores monthly budget targets as CSV rows keyed by month and category, and computes how unspent
 * or overspent amounts roll from one month into the next. It also derives the quarterly
 * estimated-tax deadlines, moving each past weekends and two holidays, and reads business settings
 * stored as Key/Value rows. Loading validates and deduplicates rows. Saving writes them back in a
 * fixed order. Actual spending and carry-over are looked up with the same
 * month-plus-normalized-category key that BudgetMonthKey builds. The business bridge and
 * marginal-profit methods combine a Schedule C report with the saved tax rate, the deadlines and
 * tax context read from settings.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    public const string BudgetMonthsFile = "budget-months.csv";
    /// <summary>
    /// The column order here must match the field order written by WriteCsvRow in
    /// WriteStoredBudgetMonthRows; loading reads the columns by these names.
    /// </summary>
    private const string BudgetMonthsHeader = "Month,Category,Group,Target,Rollover,Notes";
    /// <summary>
    /// The position of each entry sets the sort order used by BudgetGroupOrder, and
    /// NormalizeBudgetGroup returns these exact spellings.
    /// </summary>
    private static readonly string[] BudgetGroups = ["Fixed", "Variable", "Flexible", "Other"];

    /// <summary>
    /// Returns an empty list when the file is absent. Rows are keyed case-insensitively by month
    /// and normalized category, so when two lines share a key, the later line replaces the earlier
    /// one.
    /// </summary>
    private List<StoredBudgetMonthRow> LoadStoredBudgetMonthRows()
    {
        if (!DataFileExists(BudgetMonthsFile))
        {
            return [];
        }

        var rows = new Dictionary<string, StoredBudgetMonthRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var csv in ReadCsv(BudgetMonthsFile))
        {
            // The month must match yyyy-MM exactly; a value such as "2024-3" fails to parse and
            // that row is dropped without error.
            if (!DateTime.TryParseExact(
                    csv.GetValueOrDefault("Month", "").Trim(),
                    "yyyy-MM",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedMonth))
            {
                continue;
            }

            // Normalizing here makes "Food:Dining" and "Food : Dining" collapse into the same key
            // and the same stored spelling.
            var category = NormalizeBudgetCategory(csv.GetValueOrDefault("Category", ""));
            if (category.Length == 0)
            {
                continue;
            }

            var target = ParseMoney(csv.GetValueOrDefault("Target"));
            // Targets below zero or above one billion are dropped rather than clamped.
            if (target < 0m || target > 1_000_000_000m)
            {
                continue;
            }

            // Keeping Month at day 1 with no time is what lets ComputeCarryInto compare months
            // with == and AddMonths(1).
            var month = MonthStart(parsedMonth);
            var key = BudgetMonthKey(month, category);
            rows[key] = new StoredBudgetMonthRow
            {
                Month = month,
                Category = category,
                Group = NormalizeBudgetGroup(csv.GetValueOrDefault("Group", ""), category),
                Target = target,
                Rollover = bool.TryParse(csv.GetValueOrDefault("Rollover", ""), out var rollover) && rollover,
                Notes = csv.GetValueOrDefault("Notes", "").Trim()
            };
        }

        return [.. rows.Values];
    }

    /// <summary>
    /// Replaces the whole file with a header and all given rows. Target is always written with two
    /// decimals and Rollover as lowercase true/false, which LoadStoredBudgetMonthRows reads back
    /// unchanged.
    /// </summary>
    private void WriteStoredBudgetMonthRows(IEnumerable<StoredBudgetMonthRow> rows)
    {
        var sb = new StringWriter(CultureInfo.InvariantCulture);
        sb.WriteLine(BudgetMonthsHeader);

        foreach (var row in rows
                     .OrderBy(row => row.Month)
                     .ThenBy(row => BudgetGroupOrder(row.Group))
                     .ThenBy(row => row.Category, StringComparer.OrdinalIgnoreCase))
        {
            WriteCsvRow(sb,
            [
                row.Month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                row.Category,
                row.Group,
                row.Target.ToString("0.00", CultureInfo.InvariantCulture),
                row.Rollover ? "true" : "false",
                row.Notes
            ]);
        }

        WriteDataText(BudgetMonthsFile, sb.ToString());
    }

    /// <summary>
    /// Sums each transaction's Amount into a month-and-category bucket with its sign flipped, so
    /// outflows become positive actuals. For example, -40 and -10 in May Groceries give 50, and a
    /// +5 refund lowers that to 45. Only the date part of through is compared, so every transaction
    /// on that day is included.
    /// </summary>
    private static Dictionary<string, decimal> BuildBudgetActuals(
        IEnumerable<BudgetSpendRow> transactions,
        DateTime through)
    {
        var actuals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in transactions.Where(row => row.Date.Date <= through.Date))
        {
            // BudgetMonthKey keeps only year and month, so every day of a month lands in the same
            // bucket.
            var key = BudgetMonthKey(row.Date, row.Category);
            actuals[key] = actuals.GetValueOrDefault(key) - row.Amount;
        }

        return actuals;
    }

    /// <summary>
    /// For each category, walks the stored months up to selectedMonth in order, carrying forward
    /// the target plus the prior carry minus the actual. For example, Jan target 100 with rollover
    /// and actual 80 gives Feb a carry of 20. If Feb's target is 100 with rollover and its actual
    /// is 130, March gets 100 + 20 - 130 = -10, so negative carries pass forward too. The result
    /// holds only categories that have a stored row in selectedMonth.
    /// </summary>
    private static Dictionary<string, decimal> ComputeCarryInto(
        DateTime selectedMonth,
        IEnumerable<StoredBudgetMonthRow> storedRows,
        IReadOnlyDictionary<string, decimal> actuals)
    {
        var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in storedRows
                     .Where(row => row.Month <= selectedMonth)
                     .GroupBy(row => row.Category, StringComparer.OrdinalIgnoreCase))
        {
            StoredBudgetMonthRow? previous = null;
            decimal previousCarry = 0m;
            foreach (var row in group.OrderBy(row => row.Month))
            {
                // Carry is non-zero only when the previous stored row is exactly one month earlier
                // and has Rollover set. A skipped month, or a month without rollover, resets the
                // chain to zero.
                var carry = previous is not null &&
                            (row.Month == previous.Month.AddMonths(1)) &&
                            previous.Rollover
                    ? previous.Target + previousCarry - ActualFor(actuals, previous.Month, previous.Category)
                    : 0m;

                // selectedMonth must be a first-of-month value with no time part, because stored
                // months are; otherwise no row matches and the result stays empty.
                if (row.Month == selectedMonth)
                {
                    // The key is the category as stored, while lookups against actuals go through
                    // BudgetMonthKey and its normalization.
                    result[row.Category] = carry;
                }

                previous = row;
                previousCarry = carry;
            }
        }

        return result;
    }

    private static decimal ActualFor(
        IReadOnlyDictionary<string, decimal> actuals,
        DateTime month,
        string category)
    {
        // A month or category with no transactions reads as zero actual spending.
        return actuals.GetValueOrDefault(BudgetMonthKey(month, category));
    }

    private static string BudgetMonthKey(DateTime month, string category)
    {
        // Joins the month and the normalized category with the U+001F control character. For
        // example, May 2024 and "Food:Dining" become "2024-05", U+001F, then "Food: Dining".
        return $"{month:yyyy-MM}\u001F{NormalizeBudgetCategory(category)}";
    }

    public static string NormalizeBudgetCategory(string? category)
    {
        // Trims the value, then replaces any whitespace around each colon with exactly ": ". For
        // example, " Food :Dining " becomes "Food: Dining", and null becomes an empty string.
        return Regex.Replace((category ?? "").Trim(), @"\s*:\s*", ": ");
    }

    private static bool IsBudgetIncomeCategory(string category, IReadOnlySet<string> incomeCategories)
    {
        var normalized = NormalizeBudgetCategory(category);
        // Membership in incomeCategories uses that set's own comparer. The two prefix checks
        // ignore case.
        return incomeCategories.Contains(normalized) ||
               normalized.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);
    }

    private static DateTime MonthStart(DateTime value)
    {
        return new DateTime(value.Year, value.Month, 1);
    }

    private static string NormalizeLegacyBudgetGroup(string? group, string category)
    {
        // The older "Discretionary" value maps to "Flexible". Every other value goes through
        // NormalizeBudgetGroup.
        return string.Equals(group, "Discretionary", StringComparison.OrdinalIgnoreCase)
            ? "Flexible"
            : NormalizeBudgetGroup(group, category);
    }

    private static string NormalizeBudgetGroup(string? group, string category)
    {
        // A case-insensitive match returns the canonical spelling, so " fixed " becomes "Fixed".
        // Null or unknown values fall back to a group guessed from the category.
        return BudgetGroups.FirstOrDefault(candidate =>
            string.Equals(candidate, group?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? DefaultBudgetGroup(category);
    }

    private static int BudgetGroupOrder(string group)
    {
        var index = Array.FindIndex(BudgetGroups, candidate =>
            string.Equals(candidate, group, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? BudgetGroups.Length : index;
    }

    /// <summary>
    /// Rules are tried in order (Fixed, then Flexible, then Variable), and the first match wins.
    /// For example, "Home: Insurance" is Fixed because "insurance" is checked before the "home:"
    /// rule. Apart from the rent/hoa regex, the tests are plain substring checks.
    /// </summary>
    private static string DefaultBudgetGroup(string category)
    {
        var normalized = category.ToLowerInvariant();
        // Word boundaries make "rent" match "Housing: Rent" but not "Current" or "Parent".
        if (Regex.IsMatch(normalized, @"\b(rent|hoa)\b"))
        {
            return "Fixed";
        }

        if (normalized.Contains("mortgage") ||
            normalized.Contains("property tax") ||
            normalized.Contains("insurance") ||
            normalized.StartsWith("utilities", StringComparison.Ordinal) ||
            normalized.Contains("taxes") ||
            normalized.Contains("debt") ||
            normalized.Contains("finance charge") ||
            normalized.Contains("balance transfer") ||
            normalized.Contains("fees & charges") ||
            normalized.Contains("charity & donations:family"))
        {
            return "Fixed";
        }

        if (normalized.Contains("dining") ||
            normalized.Contains("restaurant") ||
            normalized.Contains("bar") ||
            normalized.Contains("coffee") ||
            normalized.Contains("entertainment") ||
            normalized.Contains("hobbies") ||
            normalized.Contains("shopping") ||
            normalized.Contains("gift") ||
            normalized.Contains("travel") ||
            normalized.Contains("cash & atm") ||
            normalized.Contains("personal care") ||
            normalized.Contains("pets") ||
            normalized.Contains("alcohol") ||
            normalized.Contains("subscription") ||
            normalized.Contains("digital services") ||
            normalized.Contains("charity"))
        {
            return "Flexible";
        }

        if (normalized.Contains("groceries") ||
            normalized.Contains("gas & fuel") ||
            normalized.Contains("health") ||
            normalized.StartsWith("home:", StringComparison.Ordinal) ||
            normalized == "home" ||
            normalized.Contains("auto & transport") ||
            normalized.Contains("education") ||
            normalized.Contains("pharmacy"))
        {
            return "Variable";
        }

        return "Other";
    }

    /// <summary>
    /// Each tax year has four due dates: Apr 15, Jun 15 and Sep 15 of that year, and Jan 15 of the
    /// next. Each date is rolled forward by NextBusinessDay. For example, for 2022 the holiday is
    /// observed on Friday Apr 15, so Q1 moves past the weekend to Monday Apr 18.
    /// </summary>
    public static (string Quarter, DateTime Due)[] GetQuarterlyEstimatedTaxDeadlines(int year) =>
    [
        ("Q1", NextBusinessDay(new DateTime(year, 4, 15))),
        ("Q2", NextBusinessDay(new DateTime(year, 6, 15))),
        ("Q3", NextBusinessDay(new DateTime(year, 9, 15))),
        ("Q4", NextBusinessDay(new DateTime(year + 1, 1, 15)))
    ];

    public static (DateTime Date, string Label) ComputeNextQuarterlyDeadline(DateTime today)
    {
        // Adds the previous tax year's Q4, which falls in January of today's year, so
        // early-January dates find that deadline.
        var priorQ4 = GetQuarterlyEstimatedTaxDeadlines(today.Year - 1)[3];
        var pool = GetQuarterlyEstimatedTaxDeadlines(today.Year).Prepend(priorQ4);
        // Compares full DateTime values, and due dates are midnight. GetBusinessBridge passes
        // DateTime.Today, so a deadline on today's date still counts as upcoming. For example, on
        // 2024-01-10 the prior Q4 of Jan 15 lands on MLK Day and becomes "Q4 Jan 16".
        foreach (var d in pool.OrderBy(d => d.Due))
        {
            if (d.Due >= today)
            {
                return (d.Due, $"{d.Quarter} {d.Due:MMM d}");
            }
        }

        // Reached only when no date in the pool is on or after today; the label then includes the
        // year.
        var fallback = NextBusinessDay(new DateTime(today.Year + 1, 4, 15));
        return (fallback, $"Q1 {fallback:MMM d, yyyy}");
    }

    /// <summary>Next quarterly estimated-tax deadline for a given tax year; Q4 once all have passed.</summary>
    public static (DateTime Date, string Label) NextDeadlineForTaxYear(int taxYear, DateTime today)
    {
        // Deadlines come back in Q1 to Q4 order, which is also date order, so the first date on or
        // after today is the next one.
        foreach (var d in GetQuarterlyEstimatedTaxDeadlines(taxYear))
        {
            if (d.Due.Date >= today.Date)
            {
                return (d.Due, $"{d.Quarter} {d.Due:MMM d}");
            }
        }

        var q4 = GetQuarterlyEstimatedTaxDeadlines(taxYear)[3];
        return (q4.Due, $"{q4.Quarter} {q4.Due:MMM d}");
    }

    private static string? FindBusinessSettingValue(
        List<Dictionary<string, string>> rows,
        string key)
    {
        // Keys match case-insensitively, and the first matching row wins when a key is duplicated.
        // The result is null when there is no match or the row has no Value.
        var row = rows.FirstOrDefault(r => string.Equals(
            r.GetValueOrDefault("Key"),
            key,
            StringComparison.OrdinalIgnoreCase));
        return row?.GetValueOrDefault("Value");
    }

    public bool PaysQuarterlyEstimatedTaxes()
    {
        var cadence = (FindBusinessSettingValue(ReadBusinessSettingsRows(), "TaxCadence") ?? "").Trim();
        // Only "quarterly", trimmed and in any case, turns quarterly payments on.
        return string.Equals(cadence, "quarterly", StringComparison.OrdinalIgnoreCase);
    }

    public decimal ReadBusinessSetting(string key, decimal defaultValue)
    {
        var raw = FindBusinessSettingValue(ReadBusinessSettingsRows(), key);
        if (raw is null)
        {
            return defaultValue;
        }

        // Parses with the invariant culture and NumberStyles.Any, so "1,234.50" reads as 1234.50.
        // Text that does not parse falls back to defaultValue, just as a missing key does.
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
            ? n
            : defaultValue;
    }

    public string ReadBusinessSettingString(string key, string defaultValue)
    {
        return FindBusinessSettingValue(ReadBusinessSettingsRows(), key) ?? defaultValue;
    }

    /// <summary>
    /// Uses 27 when the setting is missing or unreadable, then clamps to 0–60, so a stored 75 reads
    /// as 60.
    /// </summary>
    public decimal ReadTaxRatePct()
        => Math.Clamp(ReadBusinessSetting("TaxRatePct", 27m), 0m, 60m);

    /// <summary>
    /// Business-setting key for the optional owner-draw buffer amount. Null when unset or
    /// unparseable; negative values read as zero.
    /// </summary>
    public const string OwnerDrawBufferKey = "OwnerDrawBufferAmount";

    public decimal? ReadOwnerDrawBuffer()
    {
        var raw = FindBusinessSettingValue(ReadBusinessSettingsRows(), OwnerDrawBufferKey);
        if (raw is null)
        {
            return null;
        }

        // A stored "-50" reads as 0, while unparseable text reads as null, the same as an absent
        // key.
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
            ? Math.Max(0m, n)
            : null;
    }

    /// <summary>
    /// UpsertBusinessSetting writes new and changed settings to this file.
    /// </summary>
    private const string PhoneBusinessSettingsFile = "business-settings.csv";

    public ReceiptCheckSettings LoadReceiptCheckSettings()
    {
        var rows = ReadBusinessSettingsRows();
        // Missing keys read as an empty string, so the parsing below never sees null.
        string Get(string key) => FindBusinessSettingValue(rows, key)?.Trim() ?? "";

        var exempt = new HashSet<int>();
        // Reads a pipe-separated list of integer codes. For example, "5000| 6100 |x" gives {5000,
        // 6100}; entries that are not integers are skipped.
        foreach (var raw in Get("ReceiptExemptCategories").Split(
                     '|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                exempt.Add(code);
            }
        }

        return new ReceiptCheckSettings(Get("ReceiptsFolder"), exempt);
    }

    public ScheduleCIdentity LoadScheduleCIdentity()
    {
        var rows = ReadBusinessSettingsRows();
        string Get(string key) => FindBusinessSettingValue(rows, key)?.Trim() ?? "";

        var method = Get("AccountingMethod").ToLowerInvariant();
        // Any value other than cash or accrual (after lowercasing) becomes empty.
        if (method != "cash" && method != "accrual")
        {
            method = ""; // unset
        }

        // Keeps only the digits, so "541-511" becomes "541511". Anything without exactly six
        // digits is cleared.
        var code = new string(Get("PrincipalBusinessCode").Where(char.IsDigit).ToArray());
        if (code.Length != 6)
        {
            code = "";
        }

        // The start year must parse as a positive integer; otherwise it stays null.
        int? startYear = int.TryParse(Get("BusinessStartYear"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var sy) && sy > 0
            ? sy
            : null;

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
        // The existence check, read, and update or append all run inside one write lock. If the
        // file is absent, it is created with a Key,Value,Notes header first so the CSV helpers
        // have columns to work with.
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(PhoneBusinessSettingsFile))
            {
                WriteDataText(PhoneBusinessSettingsFile, "Key,Value,Notes" + Environment.NewLine);
            }

            var existing = ReadCsv(PhoneBusinessSettingsFile);
            var hasRow = existing.Any(r => string.Equals(
                r.GetValueOrDefault("Key"),
                key,
                StringComparison.OrdinalIgnoreCase));

            // Keys match case-insensitively, so "taxcadence" updates an existing "TaxCadence" row
            // instead of adding a second one. A new row gets only Key and Value.
            if (hasRow)
            {
                UpdateCsvRows(PhoneBusinessSettingsFile, row =>
                    string.Equals(row.GetValueOrDefault("Key"), key,
                        StringComparison.OrdinalIgnoreCase),
                    row => row["Value"] = value);
            }
            else
            {
                AppendCsvRow(PhoneBusinessSettingsFile, new Dictionary<string, string>
                {
                    ["Key"] = key,
                    ["Value"] = value
                });
            }

            // Runs after both the update path and the append path, while the lock is still held.
            ShadowBusinessSqliteAfterBusinessWrite(PhoneBusinessSettingsFile);
        });
    }

    /// <summary>
    /// A Schedule C report has actual books to draw from: the mapping file is present and
    /// there is at least one source account or personal-share source account.
    /// </summary>
    public static bool IsScheduleCUsable(ScheduleCReport sc) =>
        !sc.MappingFileMissing &&
        (sc.SourceAccounts.Count > 0 || sc.PersonalShareSourceAccounts.Count > 0);

    /// <summary>
    /// The tax-set-aside base: net profit when Schedule C has books, otherwise the YTD
    /// business net. Clamped at zero and rounded so the tile and the set-aside math agree.
    /// </summary>
    public static decimal ResolveTaxSetAsideBase(ScheduleCReport sc, BusinessSummary summary) =>
        Math.Round(Math.Max(0m, IsScheduleCUsable(sc) ? sc.NetProfit : summary.YtdNet), 2,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// Profit is floored at zero and rounded half away from zero. The set-aside is profit times the
    /// rate percent, rounded the same way, and the household gets the rest. For example, a profit
    /// of 10,000.005 rounds to 10,000.01. At 27%, the set-aside is 2,700.0027, which rounds to
    /// 2,700.00, leaving 7,300.01 available.
    /// </summary>
    public BusinessBridge GetBusinessBridge(int year)
    {
        var sc = GetScheduleCReport(year);
        decimal profit = Math.Round(Math.Max(0m, sc.NetProfit), 2, MidpointRounding.AwayFromZero);

        var rate = ReadTaxRatePct();
        var setAside = Math.Round(profit * (rate / 100m), 2, MidpointRounding.AwayFromZero);
        var available = profit - setAside;

        var (deadline, label) = ComputeNextQuarterlyDeadline(DateTime.Today);

        // Current retirement contribution level (annual total: primary + spouse).
        var inputs = LoadRetirementInputs();
        // A negative contribution from either person counts as zero, so one bad entry cannot
        // reduce the other's amount.
        decimal currentContributionPerYear =
            Math.Max(0m, inputs.PrimaryAnnualContribution) +
            Math.Max(0m, inputs.SpouseAnnualContribution);

        return new BusinessBridge
        {
            Year = year,
            MappingMissing = sc.MappingFileMissing,
            NetProfit = profit,
            TaxRatePct = rate,
            SetAside = setAside,
            AvailableToHousehold = available,
            PaysQuarterly = PaysQuarterlyEstimatedTaxes(),
            NextDeadline = deadline,
            NextDeadlineLabel = label,
            CurrentRetirementContribution = currentContributionPerYear,
            OwnerDrawsYtd = sc.OwnerDrawsTotal,
            OwnerContributionsYtd = sc.OwnerContributionsTotal
        };
    }

    /// <summary>
    /// Builds the marginal cost of the next profit dollar. Profit is floored at zero but not
    /// rounded here. ResolveNextDollarPosition supplies the household income, MAGI, Medicare basis,
    /// wage and SSTB inputs that MarginalStackMath.AllSegments uses.
    /// </summary>
    public MarginalProfitCost GetMarginalProfitCost(int year, decimal? w2OasdiWagesYtd = null)
    {
        var sc = GetScheduleCReport(year);
        decimal profit = Math.Max(0m, sc.NetProfit);
        var context = LoadAccountantTaxContext();
        var filing = context.Filing;

        var backfill = ResolveNextDollarPosition(profit, context, LoadScheduleCReturnHandoff(year),
            year, w2OasdiWagesYtd);
        decimal householdIncome = backfill.HouseholdIncome;
        decimal magi = backfill.Magi;

        // Schedule D income always enters the stack as zero.
        const decimal scheduleDIncome = 0m;
        decimal medicareBasis = backfill.MedicareBasis;

        var breakdown = MarginalStackMath.AllSegments(
            householdIncome, magi, scheduleDIncome, medicareBasis,
            scheduleCNetProfit: profit, filing, context.StateCode, year,
            w2OasdiWagesYtd: backfill.W2OasdiWages,
            isSstb: backfill.IsSstb);

        return new MarginalProfitCost
        {
            Year = year,
            NetProfit = profit,
            MappingMissing = sc.MappingFileMissing,
            IncomeKnown = context.AnnualHouseholdIncome > 0m,
            SavedHouseholdIncome = context.AnnualHouseholdIncome,
            IncomeBelowProfit = backfill.IncomeBelowProfit,
            StateSet = breakdown.StateSet,
            W2OasdiWages = backfill.W2OasdiWages,
            W2WagesProvided = backfill.W2OasdiWages > 0m,
            Filing = filing,
            FilingStatusChosen = context.FilingStatusChosen,
            Breakdown = breakdown
        };
    }

    /// <summary>
    /// The starting position for the marginal-profit stack: household income is the larger
    /// of saved household income and Schedule C net profit, and MAGI is that less half the
    /// self-employment tax. Social Security wages come from the typed amount when given,
    /// otherwise from the return handoff when W-2 wages exist and the Schedule C owner is
    /// one named spouse. The Medicare basis adds net self-employment earnings.
    /// </summary>
    private NextDollarPosition ResolveNextDollarPosition(
        decimal netProfit,
        AccountantTaxContext ri,
        ScheduleCReturnHandoff handoff,
        int year,
        decimal? typedW2OasdiWages)
    {
        decimal profit = Math.Max(0m, netProfit);
        // The handoff's W-2 wages count only when the Schedule C owner is one named person.
        bool wageEarnerKnown = handoff.HasW2Wages == "yes" &&
            handoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse";

        // A negative typed amount is treated as zero. Once a value is typed, even zero, it
        // replaces the handoff's Social Security wages.
        var typedSs = Math.Max(0m, typedW2OasdiWages ?? 0m);
        decimal w2OasdiWages = typedW2OasdiWages.HasValue
            ? typedSs
            : wageEarnerKnown ? handoff.OwnerW2SocialSecurityWages : 0m;
        // When the wage earner is known, the Medicare wage base comes from the handoff's return
        // Medicare wages, even if Social Security wages were typed. Otherwise it uses the typed
        // amount, or zero.
        decimal medicareBasis = wageEarnerKnown ? handoff.ReturnW2MedicareWages : typedSs;

        // The self-employment figures are computed from the wage-only Medicare basis, before net
        // self-employment earnings are added.
        var se = SelfEmploymentTaxMath.Compute(profit, ri.Filing, year, w2OasdiWages, medicareBasis);
        // For example, with saved income 60,000 and profit 80,000, household income becomes 80,000
        // and incomeBelowProfit is true. With no saved income (0), household income equals the
        // profit but the flag stays false.
        decimal householdIncome = Math.Max(ri.AnnualHouseholdIncome, profit);
        bool incomeBelowProfit = ri.AnnualHouseholdIncome > 0m && ri.AnnualHouseholdIncome < profit;
        // MAGI subtracts the half-SE-tax deduction from household income and is floored at zero.
        decimal magi = Math.Max(0m, householdIncome - se.OneHalfDeduction);
        medicareBasis += se.NetEarningsFromSe;

        return new NextDollarPosition(
            householdIncome,
            incomeBelowProfit,
            magi,
            medicareBasis,
            w2OasdiWages,
            handoff.SstbStatus switch
            {
                "yes" => true,
                "no" => false,
                _ => null
            });
    }

    /// <summary>
    /// Whether a recurring item counts toward totals: statuses containing "Excluded", plus
    /// the legacy "Paused" and "Cancelled" values, do not.
    /// </summary>
    public static bool RecurringCountsTowardTotals(string status)
    {
        // A null status is treated as empty, so it counts. "Excluded" matches anywhere in the
        // text, while "Paused" and "Cancelled" must match the whole status; "Paused until June"
        // still counts.
        var s = status ?? "";
        return !s.Contains("Excluded", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(s, "Paused", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(s, "Cancelled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Year history uses the same Business domain as current tracking.</summary>
    public static bool CountsInBusinessHistory(Account account) =>
        string.Equals(account.AccountType, "Business", StringComparison.OrdinalIgnoreCase);

    /// <summary>Rolls a date forward past weekends and estimated-tax deadline holidays.</summary>
    public static DateTime NextBusinessDay(DateTime d)
    {
        // Steps one day at a time until the date is neither a weekend nor a listed holiday, so a
        // holiday followed by a weekend moves past both.
        while (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || IsEstimatedTaxDeadlineHoliday(d))
        {
            d = d.AddDays(1);
        }

        return d;
    }

    /// <summary>
    /// Holidays that push a quarterly estimated-tax deadline forward: MLK Day (third Monday
    /// of January) and the observed DC Emancipation Day (April 16, moved to the nearest weekday).
    /// </summary>
    private static bool IsEstimatedTaxDeadlineHoliday(DateTime d)
    {
        // Only January and April dates can be holidays here; other months pass straight through.
        if (d.Month == 1 && d.Date == ThirdMondayOf(d.Year, 1).Date)
        {
            return true; // MLK Day
        }

        if (d.Month == 4 && d.Date == ObservedEmancipationDay(d.Year).Date)
        {
            return true; // DC Emancipation Day (April 16, possibly shifted to weekday)
        }

        return false;
    }

    private static DateTime ThirdMondayOf(int year, int month)
    {
        var first = new DateTime(year, month, 1);
        // The offset is the number of days from the 1st to the first Monday. In 2025 January 1 is
        // a Wednesday, so (1 - 3 + 7) % 7 = 5, which gives Jan 6, and adding 14 days gives Jan 20.
        var offset = ((int)DayOfWeek.Monday - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(offset + 14);
    }

    private static DateTime ObservedEmancipationDay(int year)
    {
        var fourteenth = new DateTime(year, 4, 16);
        // If April 16 falls on a Saturday, the holiday is observed Friday the 15th; if on a
        // Sunday, it is observed Monday the 17th. This is how a Friday April 15 deadline can
        // itself become a holiday.
        return fourteenth.DayOfWeek switch
        {
            DayOfWeek.Sunday => fourteenth.AddDays(1),
            DayOfWeek.Saturday => fourteenth.AddDays(-1),
            _ => fourteenth
        };
    }
}
