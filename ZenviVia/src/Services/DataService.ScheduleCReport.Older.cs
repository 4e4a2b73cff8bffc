/*
 * Builds a yearly Schedule C report from the CSV data store and handles the business-side writes
 * that feed it: income-category mapping, invoice deposit matching, mileage import and home-office
 * settings. GetScheduleCReport reads the mapping file into a category-to-line table, then walks
 * transactions.csv once for open business accounts in the requested year. During that walk it sets
 * owner equity flows aside and sums the rest into per-line, per-category and unmapped buckets. It
 * then turns those sums into report fields, adds depreciation and applies the home-office cap. The
 * write methods run inside WithDataWriteLock and call ShadowBusinessSqliteAfterBusinessWrite after
 * changing a business CSV.
 */
using System.Globalization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        // --- Schedule C ---

        public ScheduleCReport GetScheduleCReport(int year)
        {
            TaxYearTables.ForFilingYear(year);
            var report = new ScheduleCReport { Year = year };
            var mappingRows = ReadScheduleCMappingRows();
            if (mappingRows.Count == 0)
                report.MappingFileMissing = true;

            // Keyed by category id, so if several mapping rows name the same category, the last
            // one that resolves wins.
            var mapping = new Dictionary<int, (string Line, string LineLabel, string Section, string Concept, string CategoryName)>();
            var lineLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in mappingRows)
            {
                // Rows whose CategoryId does not parse are dropped, as are rows whose line the
                // catalog cannot resolve for this year.
                if (!int.TryParse(r.GetValueOrDefault("CategoryId"), out int catId)) continue;
                string rawLine = r.GetValueOrDefault("ScheduleCLine", "").Trim();
                string rawLabel = r.GetValueOrDefault("LineLabel", "").Trim();
                if (!ScheduleCLineCatalog.TryResolveMappedLine(
                        year, rawLine, rawLabel, r.GetValueOrDefault("Notes", ""), out var def))
                    continue;

                // Every resolved definition that is not Income is treated as Expense.
                string section = def.Section == ScheduleCLineSection.Income ? "Income" : "Expense";
                string label = ScheduleCLineCatalog.DisplayLabel(def, rawLabel);
                mapping[catId] = (def.Line, label, section, def.Concept, r.GetValueOrDefault("CategoryName", "").Trim());
                // lineLabels is keyed by line with case-insensitive matching, so when several
                // categories share a line, the label from the last such row is the one shown on
                // the expense line.
                lineLabels[def.Line] = label;
            }

            // Only open accounts whose type is exactly "Business" (ignoring case) contribute
            // transactions. SourceAccounts, on the other hand, is chosen by
            // IsReportingBusinessAccount, so the two sets are built separately.
            var businessAccountIds = LoadAccounts()
                .Where(a => string.Equals(a.AccountType, "Business", StringComparison.OrdinalIgnoreCase) && !a.Closed)
                .Select(a => a.AccountId)
                .ToHashSet();
            report.SourceAccounts = LoadAccounts()
                .Where(a => IsReportingBusinessAccount(a.AccountType, a.Closed))
                .Select(a => a.AccountName)
                .ToList();
            // With no open business account, the report keeps only Year, MappingFileMissing and
            // SourceAccounts.
            if (businessAccountIds.Count == 0) return report;

            // Categories with a non-numeric id are left out, and ToDictionary throws if two rows
            // share an id.
            var catNames = ReadCsv("categories.csv")
                .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out _))
                .ToDictionary(r => int.Parse(r["CategoryId"]), r => r.GetValueOrDefault("Name", ""));

            var mappedLineTotals = new Dictionary<string, (decimal Net, int Count)>();
            var unmappedTotals = new Dictionary<int, (string Name, decimal Net, int Count)>();
            var otherTotals = new Dictionary<int, (decimal Net, int Count)>();

            var accounts = LoadAccounts();
            var bizNames = accounts
                .Select(a => NormalizeForMatch(a.AccountName))
                .Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet();
            var bizLast4 = accounts
                .Select(a => (a.Last4 ?? "").Trim())
                .Where(s => s.Length == 4 && s.All(char.IsDigit))
                .ToHashSet();

            // Exclude Draws and other-equity flows from business income.
            var drawCats = catNames
                .Where(kv => ClassifyOwnerEquityCategory(kv.Value) == OwnerEquityFlow.Draw)
                .Select(kv => kv.Key).ToHashSet();
            var contribCats = catNames
                .Where(kv => ClassifyOwnerEquityCategory(kv.Value) == OwnerEquityFlow.Contribution)
                .Select(kv => kv.Key).ToHashSet();

            // Both equity sums keep the transaction sign, so draws normally accumulate as a
            // negative total.
            decimal ownerDraws = 0, ownerContributions = 0;
            var assetCats = GetLeanScheduleCAssetCategoryIds(catNames);
            foreach (var r in ReadCsv("transactions.csv"))
            {
                if (!int.TryParse(r.GetValueOrDefault("AccountId"), out int accId)) continue;
                if (!businessAccountIds.Contains(accId)) continue;
                if (!DateTime.TryParse(r.GetValueOrDefault("Date"), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var txDate)) continue;
                if (txDate.Year != year) continue;
                // The month is marked before the category and amount checks, so a dated business
                // transaction in the year counts as activity even when it has a zero amount, no
                // category or an excluded category.
                report.MonthHasBusinessActivity[txDate.Month - 1] = true;

                if (!int.TryParse(r.GetValueOrDefault("CategoryId"), out int catId)) continue;
                decimal amount = ParseMoney(r.GetValueOrDefault("Amount"));
                // Zero amounts are skipped before any total, so they never add to a count.
                if (amount == 0) continue;

                // Track owner equity flows (excluded from Schedule C P&L).
                if (drawCats.Contains(catId)) { ownerDraws += amount; continue; }
                if (contribCats.Contains(catId)) { ownerContributions += amount; continue; }

                // Transactions in these fixed category ids never reach any total.
                if (catId == 91 || catId == 123) continue;
                if (catId == 83 || catId == 128) continue;
                if (catId == 15 || catId == 43) continue;
                if (assetCats.Contains(catId)) continue; // Asset pool — depreciation lines only
                // Rows that belong to a transfer group, or that are flagged ExcludedFromBudget as
                // "true", are also left out of every total.
                if (!string.IsNullOrWhiteSpace(r.GetValueOrDefault("TransferGroupId", ""))) continue;
                if (string.Equals(r.GetValueOrDefault("ExcludedFromBudget", ""), "true", StringComparison.OrdinalIgnoreCase)) continue;

                // A mapped transaction adds to its line's net and count and to the monthly net.
                // Anything unmapped goes only to the per-category unmapped bucket.
                if (mapping.TryGetValue(catId, out var m))
                {
                    if (!mappedLineTotals.TryGetValue(m.Line, out var existing))
                        existing = (0m, 0);
                    mappedLineTotals[m.Line] = (existing.Net + amount, existing.Count + 1);

                    // Other-expense transactions are counted twice on purpose: once in the line
                    // total and once in a per-category breakdown that later fills OtherExpenses.
                    if (m.Concept == "other-expenses")
                    {
                        if (!otherTotals.TryGetValue(catId, out var oe)) oe = (0m, 0);
                        otherTotals[catId] = (oe.Net + amount, oe.Count + 1);
                    }

                    report.MonthlyMappedNet[txDate.Month - 1] += amount;
                }
                else
                {
                    // When a category id is missing from categories.csv, it is named "#" plus the
                    // id, e.g. "#57".
                    string catName = catNames.GetValueOrDefault(catId, $"#{catId}");
                    if (!unmappedTotals.TryGetValue(catId, out var u)) u = (catName, 0m, 0);
                    unmappedTotals[catId] = (u.Name, u.Net + amount, u.Count + 1);
                }
            }

            report.MappedTxCount = mappedLineTotals.Sum(kv => kv.Value.Count);
            report.MappedLineCount = mappedLineTotals.Count;
            // Draws are reported as a positive size. For example, draws of -500 and -300 sum to
            // -800, which becomes 800. A net positive draw sum floors to 0.
            report.OwnerDrawsTotal = Math.Max(0, -ownerDraws);
            report.OwnerContributionsTotal = Math.Max(0, ownerContributions);

            // Income lines aggregate.
            if (mappedLineTotals.TryGetValue("1", out var line1))
                report.GrossReceipts = Math.Abs(line1.Net);
            if (mappedLineTotals.TryGetValue("2", out var line2))
                report.Returns = Math.Abs(line2.Net);
            if (mappedLineTotals.TryGetValue("4", out var line4))
                report.CostOfGoodsSold = Math.Max(0, -line4.Net);
            if (mappedLineTotals.TryGetValue("6", out var line6))
                report.OtherIncome = Math.Max(0, line6.Net);

            // Single requires the year's catalog to hold exactly one other-expenses definition and
            // throws otherwise.
            var otherDef = ScheduleCLineCatalog.ForYear(year).Single(item => item.Concept == "other-expenses");
            if (otherTotals.Count > 0)
            {
                // Each category's net is turned into a positive expense: a net of -120 gives 120,
                // and a net credit gives 0. The last flag is true when the category name contains
                // "Schedule F".
                report.OtherExpenses = otherTotals
                    .Select(kv => new ScheduleCOtherExpenseItem(
                        kv.Key,
                        catNames.GetValueOrDefault(kv.Key, $"#{kv.Key}"),
                        Math.Max(0, -kv.Value.Net),
                        kv.Value.Count,
                        catNames.GetValueOrDefault(kv.Key, $"#{kv.Key}").Contains("Schedule F", StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.CategoryId)
                    .ToList();
            }

            // Expense lines.
            var expenseLines = ScheduleCLineCatalog.ExpenseLinesForYear(year);
            // Expense lines follow catalog order and appear only if some mapped transaction hit
            // them. A line whose net is positive still appears, with a gross of 0.
            foreach (var def in expenseLines)
            {
                string line = def.Line;
                if (mappedLineTotals.TryGetValue(line, out var totals))
                {
                    decimal gross = Math.Max(0, -totals.Net);
                    // Only line "24b" is halved: a gross of 80 gives a deductible amount of 40.
                    // Every other line deducts its full gross.
                    decimal deductible = line == "24b" ? gross * 0.5m : gross;
                    report.Expenses.Add(new ScheduleCExpenseLine
                    {
                        Line = line,
                        Label = lineLabels.GetValueOrDefault(line, def.Label),
                        GrossAmount = gross,
                        DeductibleAmount = deductible,
                        TxCount = totals.Count
                    });
                }
            }

            // Attach depreciation to report
            var assetDep = GetAssetDepreciation(year);
            // This is computed before the depreciation line is added to Expenses, and it subtracts
            // the MACRS deduction, so it gives the amount that ApplySection179Limit checks
            // against. Moving it after the line-13 add would change that figure.
            decimal businessAmountBeforeSection179 =
                report.GrossIncome - report.TotalExpenses - assetDep.MacrsDeduction;
            ApplySection179Limit(assetDep, year, businessAmountBeforeSection179);
            report.Depreciation = assetDep;

            // The depreciation line is added only when something is deductible this year. Its
            // TxCount is the number of depreciation lines, not the number of transactions.
            if (assetDep.DeductibleThisYear > 0)
            {
                report.Expenses.Add(new ScheduleCExpenseLine
                {
                    Line = "13",
                    Label = "Depreciation and Section 179 expense",
                    GrossAmount = assetDep.DeductibleThisYear,
                    DeductibleAmount = assetDep.DeductibleThisYear,
                    TxCount = assetDep.Lines.Count
                });
                report.Expenses = report.Expenses.OrderBy(e => ParseScheduleCLineOrder(e.Line)).ToList();
            }

            // Unmapped buckets report the absolute net, largest first, whatever their sign.
            report.Unmapped = unmappedTotals
                .Select(kv => new ScheduleCUnmapped
                {
                    CategoryId = kv.Key,
                    CategoryName = kv.Value.Name,
                    Amount = Math.Abs(kv.Value.Net),
                    TxCount = kv.Value.Count
                })
                .OrderByDescending(u => u.Amount)
                .ToList();

            var homeOffice = LoadHomeOffice();
            // The home-office deduction is capped at tentative profit and stays unset when profit
            // is zero or negative. For example, a recommended 3,000 against a profit of 1,800
            // gives 1,800.
            if (homeOffice.IsConfigured && report.TentativeProfit > 0)
            {
                report.HomeOfficeDeduction = Math.Min(
                    homeOffice.RecommendedDeduction,
                    report.TentativeProfit);
            }

            return report;
        }

        // --- Invoicing income ---

        /// <summary>Gross receipts category, or null if not mapped.</summary>
        public int? ResolveGrossReceiptsCategoryId()
        {
            // Returns the first mapping row whose trimmed line is exactly "1" and whose CategoryId
            // parses. A line written as "01" would not match.
            var mappingRows = ReadScheduleCMappingRows();
            foreach (var r in mappingRows)
            {
                string line = r.GetValueOrDefault("ScheduleCLine", "").Trim();
                if (!string.Equals(line, "1", StringComparison.Ordinal)) continue;
                if (int.TryParse(r.GetValueOrDefault("CategoryId"), out int catId))
                    return catId;
            }

            return null;
        }

        public void AppendScheduleCMapping(int categoryId, string scheduleCLine, string lineLabel,
            string section, string categoryName)
        {
            WithDataWriteLock(() =>
            {
                var rows = ReadCsv("schedule-c-mapping.csv");
                // A category that already has a mapping on any line is left alone, so the call
                // does nothing for duplicates.
                if (rows.Any(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out int id) && id == categoryId))
                    return;

                // The header is written only when the file's text is empty, so the first append
                // creates a well-formed CSV.
                bool needsHeader = ReadDataText("schedule-c-mapping.csv").Length == 0;

                var sw = new StringWriter();
                if (needsHeader)
                    sw.WriteLine("ScheduleCLine,LineLabel,Section,CategoryId,CategoryName,Notes");
                // Columns are written in header order, with Notes left empty and the id formatted
                // with the invariant culture.
                WriteCsvRow(sw, new[]
                {
                    scheduleCLine,
                    lineLabel,
                    section,
                    categoryId.ToString(CultureInfo.InvariantCulture),
                    categoryName,
                    ""
                });
                AppendDataText("schedule-c-mapping.csv", sw.ToString());
                ShadowBusinessSqliteAfterBusinessWrite("schedule-c-mapping.csv");
            });
        }

        public int EnableInvoiceIncomeTracking()
        {
            return WithDataWriteLock(() =>
            {
                int? existing = ResolveGrossReceiptsCategoryId();
                if (existing.HasValue) return existing.Value;

                var added = AppendCategory("Business Income", isIncome: true);
                AppendScheduleCMapping(added.CategoryId, "1", "Gross receipts or sales", "Income", "Business Income");
                return added.CategoryId;
            });
        }

        public List<DepositCandidate> FindInvoiceDepositMatches(decimal amount, DateTime issueDate, DateTime? paidDate)
        {
            var rows = new List<DepositCandidate>();
            // Only a positive amount can match, since candidate deposits must also be positive.
            if (amount <= 0) return rows;

            var businessAccountIds = LoadAccounts()
                .Where(a => string.Equals(a.AccountType, "Business", StringComparison.OrdinalIgnoreCase) && !a.Closed)
                .Select(a => a.AccountId)
                .ToHashSet();
            if (businessAccountIds.Count == 0) return rows;

            var catNames = ReadCsv("categories.csv")
                .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out _))
                .ToDictionary(r => int.Parse(r["CategoryId"]), r => r.GetValueOrDefault("Name", ""));

            DateTime windowStart, windowEnd;
            // A paid date gives a window from 21 days before to 21 days after it, e.g. paid March
            // 10 covers February 17 through March 31. Without a paid date, the window runs from 7
            // days before the issue date up to today.
            if (paidDate.HasValue)
            {
                windowStart = paidDate.Value.Date.AddDays(-21);
                windowEnd = paidDate.Value.Date.AddDays(21);
            }
            else
            {
                windowStart = issueDate.Date.AddDays(-7);
                windowEnd = DateTime.Today;
            }

            // Both sides are rounded to two places with Math.Round's default to-even rule before
            // an exact compare, so 100.004 matches an invoice of 100.00.
            decimal target = Math.Round(amount, 2);
            foreach (var r in ReadCsv("transactions.csv"))
            {
                if (!int.TryParse(r.GetValueOrDefault("AccountId"), out int accId)) continue;
                if (!businessAccountIds.Contains(accId)) continue;
                if (!int.TryParse(r.GetValueOrDefault("TransactionId"), out int txId)) continue;

                decimal txAmount = ParseMoney(r.GetValueOrDefault("Amount"));
                if (txAmount <= 0) continue;
                if (Math.Round(txAmount, 2) != target) continue;

                if (!DateTime.TryParse(r.GetValueOrDefault("Date"), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var txDate)) continue;
                // Only the date part is compared, and both window ends are included.
                if (txDate.Date < windowStart || txDate.Date > windowEnd) continue;

                if (!string.IsNullOrWhiteSpace(r.GetValueOrDefault("TransferGroupId", ""))) continue;

                // Already-categorized deposits stay candidates. A non-numeric category leaves
                // catId at 0, and an unknown id gives an empty category name.
                int.TryParse(r.GetValueOrDefault("CategoryId"), out int catId);
                rows.Add(new DepositCandidate
                {
                    TransactionId = txId,
                    Date = txDate,
                    Payee = r.GetValueOrDefault("Payee", ""),
                    Amount = txAmount,
                    CurrentCategoryId = catId,
                    CurrentCategory = catNames.GetValueOrDefault(catId, "")
                });
            }

            // Newest deposits come first.
            return rows.OrderByDescending(r => r.Date).ToList();
        }

        // --- Mileage ---

        public (int Added, int Skipped) ImportMileageTrips(IEnumerable<MileageImportRow> rows)
        {
            return WithDataWriteLock(() =>
            {
                // EnsureCsv is called first so the existing-trip read and the appends below have
                // the expected columns.
                EnsureCsv("business-mileage.csv", "Date,StartLocation,EndLocation,Purpose,Miles,Notes");

                // Trip keys come from date, parsed miles and both locations. Adding each new key
                // to the same set also skips duplicates within a single import.
                var existing = new HashSet<string>(
                    ReadCsv("business-mileage.csv").Select(r =>
                        MileageTripKey(
                            r.GetValueOrDefault("Date", ""),
                            ParseDistance(r.GetValueOrDefault("Miles", "")),
                            r.GetValueOrDefault("StartLocation", ""),
                            r.GetValueOrDefault("EndLocation", ""))));

                int added = 0, skipped = 0;
                foreach (var trip in rows)
                {
                    // Trips with zero or negative miles are dropped without counting as skipped.
                    if (trip.Miles <= 0) continue;
                    string dateKey = trip.Date.ToString("yyyy-MM-dd");
                    string key = MileageTripKey(dateKey, trip.Miles, trip.Start, trip.End);
                    if (!existing.Add(key)) { skipped++; continue; }

                    // Miles are stored with one decimal place, so 12.34 is written as 12.3, and
                    // null text fields are stored as empty strings.
                    AppendCsvRow("business-mileage.csv", new Dictionary<string, string>
                    {
                        ["Date"] = dateKey,
                        ["StartLocation"] = trip.Start ?? "",
                        ["EndLocation"] = trip.End ?? "",
                        ["Purpose"] = trip.Purpose ?? "",
                        ["Miles"] = trip.Miles.ToString("0.0", CultureInfo.InvariantCulture),
                        ["Notes"] = trip.Notes ?? ""
                    });
                    added++;
                }

                // The shadow write runs once after the loop, even when nothing was added.
                ShadowBusinessSqliteAfterBusinessWrite("business-mileage.csv");
                return (added, skipped);
            });
        }

        public static decimal ParseDistance(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // Every character except digits, '.' and '-' is removed before parsing, so "12.5 mi"
            // gives 12.5 and "1,234.5" gives 1234.5. Null, blank or unparseable input gives 0.
            var cleaned = new string(s.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        // --- Business settings / deductions ---

        public HomeOfficeCalculation LoadHomeOffice()
        {
            var rows = ReadBusinessSettingsRows();
            // A missing or unparseable setting reads as 0, so an unconfigured home office shows
            // zero areas and expenses.
            decimal ReadDecimal(string key)
            {
                var value = FindBusinessSettingValue(rows, key);
                if (value is null) return 0m;
                if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    return 0m;
                return parsed;
            }

            string ReadString(string key, string defaultValue)
            {
                // HomeOfficeMethod falls back to "auto" when the setting is absent.
                return FindBusinessSettingValue(rows, key) ?? defaultValue;
            }

            return new HomeOfficeCalculation
            {
                OfficeSqft = ReadDecimal("HomeOfficeSqft"),
                HomeSqft = ReadDecimal("HomeTotalSqft"),
                AnnualHomeExpenses = ReadDecimal("HomeAnnualExpenses"),
                Method = ReadString("HomeOfficeMethod", "auto")
            };
        }
    }
}
