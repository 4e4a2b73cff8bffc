/*
 * Builds one year's Schedule C report from the mapping rows, the account list, transaction splits
 * and transactions.csv. Each qualifying transaction is split into per-category contributions. Each
 * contribution lands in exactly one bucket: excluded, owner draw, owner contribution, held out, a
 * mapped line total, or an unmapped category. The signed line totals then become income fields and
 * expense lines. Standard mileage is added next, then depreciation and the Section 179 limit, and
 * the home-office deduction is computed last. That order matters because the Section 179 limit
 * takes the profit figure available at that point, and the home-office amount is capped by
 * TentativeProfit.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Sums business transactions into Schedule C lines by mapped category, plus standard
    /// mileage, depreciation and the home-office deduction. Business accounts and the
    /// transactions in them are found dynamically.
    /// </summary>
    public ScheduleCReport GetScheduleCReport(int year)
    {
        TaxYearTables.ForFilingYear(year);
        var result = new ScheduleCReport { Year = year };
        var taxOrganizer = LoadScheduleCTaxOrganizer(year);

        var mappingRows = ReadScheduleCMappingRows();
        // An empty mapping only sets a flag; the report still runs, and every amount that is not
        // excluded, owner-related or held out then ends up in Unmapped.
        if (mappingRows.Count == 0)
        {
            result.MappingFileMissing = true;
        }
        // Keyed by category id, so a later row that resolves to the same category replaces the
        // earlier one; lineLabels likewise keeps the last label seen for each line number.
        var mapping = new Dictionary<int, (string line, string label, string section, string concept, string categoryName)>();
        var lineLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in mappingRows)
        {
            // Rows that cannot be resolved for this year are skipped without any record.
            if (!TryResolveScheduleCMappingRow(year, m, out var categoryId, out var line))
            {
                continue;
            }
            var lineLabel = (m.GetValueOrDefault("LineLabel") ?? "").Trim();
            var section = line.Section == ScheduleCLineSection.Income ? "Income" : "Expense";
            var label = ScheduleCLineCatalog.DisplayLabel(line, lineLabel);
            mapping[categoryId] = (line.Line, label, section, line.Concept, (m.GetValueOrDefault("CategoryName") ?? "").Trim());
            lineLabels[line.Line] = label;
        }

        // The filter keeps closed accounts too: their ids still qualify transactions, and their
        // names are appended at the end only if they had activity in the year.
        var businessAccounts = LoadAccounts().Where(CountsInBusinessHistory).ToList();
        var businessIds = businessAccounts.Select(a => a.AccountId).ToHashSet();
        var accountsActiveInYear = new HashSet<int>();
        result.SourceAccounts = businessAccounts.Where(a => !a.Closed).Select(a => a.AccountName).ToList();
        result.SourceAccountIds = businessIds.Order().ToList();

        // Splits keyed by transaction id serve twice: to find transactions with a business-side
        // split, and to expand each transaction into category contributions.
        var splitsByTxId = LoadSplitsByTxId();

        // Transactions with any business-side split.
        var businessTxIds = splitsByTxId
            .Where(kv => kv.Value.Any(s => s.IsBusiness))
            .Select(kv => kv.Key)
            .ToHashSet();

        // Personal accounts contribute only transactions that carry a business-side split.
        var businessCashAccounts = LoadAccounts()
            .Where(a => !IsBusinessAccountType(a.AccountType))
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.First());

        // Standard mileage is tracked apart from categories and splits.
        var mileage = GetStandardMileage(year);

        // Nothing can contribute, so the result returns with only the year, the mapping flag and
        // the source account lists filled.
        if (businessIds.Count == 0 && businessTxIds.Count == 0 && mileage.Deduction == 0)
        {
            return result;
        }
        // Rows whose CategoryId is not an integer are dropped; a duplicated id would make
        // ToDictionary throw.
        var categoryNames = ReadCsv("categories.csv")
            .Where(r => int.TryParse(r.GetValueOrDefault("CategoryId"), out var _))
            .ToDictionary(
                r => int.Parse(r["CategoryId"]),
                r => r.GetValueOrDefault("Name", ""));

        // Mapped contributors per Schedule C line.
        var lineTotals = new Dictionary<string, (decimal Amount, int Tx)>();

        // Unmapped business amounts per category.
        var unmapped =
            new Dictionary<int, (string name, decimal Amount, decimal MoneyIn, decimal MoneyOut, int Tx)>();

        // Other Expenses breakdown by CategoryId — each mapped category stays its own line.
        var otherItems =
            new Dictionary<int, (decimal Amount, int Tx)>();

        // Source records of the meals line, fingerprinted for review.
        var mealsSourceRecords = new List<string>();
        // Built with includeDate false, so this fingerprint is taken over the same meals rows
        // without their dates.
        var chronologyNeutralMealsSourceRecords = new List<string>();

        // These rules drive ScheduleCDisposition, which decides each contribution's bucket
        // independently of the category-to-line mapping.
        var lines = BuildScheduleCLineRules(categoryNames, LoadAccounts(), mappingRows);

        // Owner draws and contributions are kept apart from the Schedule C lines.
        decimal ownerDrawNet = 0;
        // Both owner sums stay signed during the pass and are turned into non-negative totals
        // afterwards.
        decimal ownerContributionNet = 0;
        // Amounts held for review, per category and reason.
        var heldOutTotals = new Dictionary<(int Category, ScheduleCHeldOutReason Reason), (decimal Expense, decimal Reimbursement, int Tx)>();

        // Personal accounts and transactions that carry a mapped business share.
        var personalShareAccountIds = new HashSet<int>();
        // Holds transaction ids, so PersonalShareTxCount counts distinct transactions, not splits.
        var personalShareBusinessTxKeys = new HashSet<int>();

        // Each logical transaction counts once per bucket.
        var countedInBucket = new HashSet<(string Bucket, int LogicalIdentity)>();
        // Distinct ids of transactions with at least one mapped contribution; its size becomes
        // MappedTxCount.
        var sourceTransactions = new HashSet<int>();
        // Counts every CSV row, including skipped ones, so each row has a unique position to fall
        // back on.
        int sourceRow = 0;

        foreach (var tx in ReadCsv("transactions.csv"))
        {
            // Incremented before any skip so that fallback ids stay tied to the physical row.
            sourceRow++;
            if (!int.TryParse(tx.GetValueOrDefault("AccountId"), out var accountId))
            {
                continue;
            }

            // A missing, unparsable or non-positive TransactionId becomes the negated row
            // position, e.g. a blank id on the third row gives -3. This keeps it apart from real
            // positive ids and makes it its own logical transaction.
            var txId = int.TryParse(
                tx.GetValueOrDefault("TransactionId"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var rawTxId) && rawTxId > 0 ? rawTxId : -sourceRow;

            bool CountOnce(string bucket) => countedInBucket.Add((bucket, txId));

            var onBusinessAccount = businessIds.Contains(accountId);
            // A row qualifies when it sits on a business account, or on a non-business-type
            // account and its transaction has a business-side split; all other rows are ignored.
            if (!onBusinessAccount && !(businessCashAccounts.ContainsKey(accountId) && businessTxIds.Contains(txId)))
            {
                continue;
            }

            // Unparsable dates and other years are skipped before any activity flag is set.
            if (!DateTime.TryParse(
                    tx.GetValueOrDefault("Date"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var txDate) ||
                txDate.Year != year)
            {
                continue;
            }

            // Used at the end to decide which closed business accounts are listed as sources.
            accountsActiveInYear.Add(accountId);
            // The month is flagged even if every contribution of the transaction is later excluded
            // or zero.
            result.MonthHasBusinessActivity[txDate.Month - 1] = true;

            // A missing, invalid or non-positive category becomes 0, which is reported as
            // "Uncategorized (no category)".
            var categoryId = int.TryParse(
                tx.GetValueOrDefault("CategoryId"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var rawCategoryId) && rawCategoryId > 0
                ? rawCategoryId
                : 0;
            var amount = ParseMoney(tx.GetValueOrDefault("Amount"));

            var isTransfer = !string.IsNullOrWhiteSpace(
                tx.GetValueOrDefault("TransferGroupId"));
            // An explicit true or false in ReportExclusionOverride wins; otherwise
            // ExcludedFromBudget decides, matched against "true" without regard to case.
            var reportExcluded = bool.TryParse(
                    tx.GetValueOrDefault("ReportExclusionOverride"),
                    out var overrideExcluded)
                ? overrideExcluded
                : string.Equals(
                    tx.GetValueOrDefault("ExcludedFromBudget"),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
            // An unsplit transaction yields its own category and amount; a split one can yield
            // several contributions with their own categories.
            var contributions = EffectiveCategoryLines(txId, categoryId, amount, splitsByTxId);
            foreach (var contribution in contributions)
            {
                // Excluded contributions leave no trace at all: no flag, no count and no total.
                var disposition = ScheduleCDisposition(
                    lines, onBusinessAccount, contribution, isTransfer, reportExcluded);
                if (disposition.Outcome == ScheduleCLineOutcome.Excluded)
                {
                    continue; // Excluded from Schedule C.
                }

                var ownerMembershipCategoryId = contribution.CategoryId;
                var seamDollars = contribution.AmountDollars;
                // Zero amounts are skipped before any flag or count, so they never mark
                // personal-share activity or raise a Tx count.
                if (seamDollars == 0) continue;

                if (!onBusinessAccount)
                {
                    // Set for any surviving personal-account contribution, including owner and
                    // held-out ones, whereas the personal-share sets below only take mapped
                    // contributions.
                    result.HasPersonalShareActivity = true;
                }

                if (disposition.Outcome == ScheduleCLineOutcome.OwnerDraw)
                {
                    // Accumulated signed; only a net outflow is reported as draws later.
                    ownerDrawNet += seamDollars;
                }
                else if (disposition.Outcome == ScheduleCLineOutcome.OwnerContribution)
                {
                    ownerContributionNet += seamDollars;
                }
                else if (disposition.Outcome == ScheduleCLineOutcome.HeldOut)
                {
                    // A HeldOut outcome must carry a Reason, since .Value throws on null. Positive
                    // amounts accumulate as Expense and negative ones as Reimbursement magnitude,
                    // e.g. +50 and -20 give 50 and 20.
                    var expenseKey = (ownerMembershipCategoryId, disposition.Reason!.Value);
                    var totals = heldOutTotals.GetValueOrDefault(expenseKey);
                    heldOutTotals[expenseKey] = (
                        totals.Expense + (seamDollars > 0 ? seamDollars : 0m),
                        totals.Reimbursement + (seamDollars < 0 ? -seamDollars : 0m),
                        totals.Tx + (CountOnce($"H:{ownerMembershipCategoryId}:{disposition.Reason}") ? 1 : 0));
                }
                else if (mapping.TryGetValue(ownerMembershipCategoryId, out var line))
                {
                    if (!onBusinessAccount)
                    {
                        personalShareAccountIds.Add(accountId);
                        personalShareBusinessTxKeys.Add(txId);
                    }
                    // Line totals are signed nets, so refunds reduce an expense line and expense
                    // outflows reduce an income line.
                    var agg = lineTotals.GetValueOrDefault(line.line);
                    lineTotals[line.line] = (
                        agg.Amount + seamDollars,
                        agg.Tx + (CountOnce("L:" + line.line) ? 1 : 0));
                    sourceTransactions.Add(txId);
                    result.MappedCategoryIds.Add(ownerMembershipCategoryId);
                    // Meals rows are recorded twice, with and without the date, to feed the two
                    // fingerprints compared during review.
                    if (line.line == "24b")
                    {
                        var mealsCategory = categoryNames.GetValueOrDefault(ownerMembershipCategoryId, "");
                        mealsSourceRecords.Add(BuildMealsSourceRecord(
                            tx, txDate, accountId, seamDollars, ownerMembershipCategoryId, mealsCategory, includeDate: true));
                        chronologyNeutralMealsSourceRecords.Add(BuildMealsSourceRecord(
                            tx, txDate, accountId, seamDollars, ownerMembershipCategoryId, mealsCategory, includeDate: false));
                    }
                    // Other Expenses keep a breakdown per category.
                    if (line.concept == "other-expenses")
                    {
                        // Each category mapped to Other Expenses gets its own running net and its
                        // own per-category Tx count.
                        var current = otherItems.GetValueOrDefault(ownerMembershipCategoryId);
                        otherItems[ownerMembershipCategoryId] = (
                            current.Amount + seamDollars,
                            current.Tx + (CountOnce("O:" + ownerMembershipCategoryId) ? 1 : 0));
                    }
                    // Income and expenses share this signed monthly net.
                    result.MonthlyMappedNet[txDate.Month - 1] += seamDollars;
                }
                else
                {
                    // A category missing from categories.csv is shown as "#" followed by its id.
                    string catName = ownerMembershipCategoryId == 0
                        ? "Uncategorized (no category)"
                        : categoryNames.GetValueOrDefault(ownerMembershipCategoryId, $"#{ownerMembershipCategoryId}");
                    var u = unmapped.GetValueOrDefault(ownerMembershipCategoryId);
                    unmapped[ownerMembershipCategoryId] = (
                        catName, u.Amount + seamDollars,
                        u.MoneyIn + (seamDollars > 0 ? seamDollars : 0m),
                        u.MoneyOut + (seamDollars < 0 ? -seamDollars : 0m),
                        u.Tx + (CountOnce("U:" + ownerMembershipCategoryId) ? 1 : 0));
                }
            }
        }

        result.MappedTxCount = sourceTransactions.Count;
        result.MappedLineCount = lineTotals.Count;
        result.PersonalShareSourceAccounts = businessCashAccounts.Values
            .Where(a => personalShareAccountIds.Contains(a.AccountId))
            .Select(a => a.AccountName)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        result.PersonalShareTxCount = personalShareBusinessTxKeys.Count;
        // Held-out names prefer the mapped line label when the category is mapped, then the
        // category name, then "#id".
        result.HeldOut = heldOutTotals
            .Select(kv =>
            {
                var key = kv.Key;
                var totals = kv.Value;
                return new ScheduleCHeldOut
                {
                    CategoryId = key.Category,
                    CategoryName = key.Category == 0
                        ? "Uncategorized (no category)"
                        : mapping.TryGetValue(key.Category, out var mapped)
                            ? mapped.label
                            : categoryNames.GetValueOrDefault(key.Category, $"#{key.Category}"),
                    Amount = totals.Expense,
                    MoneyIn = totals.Reimbursement,
                    TxCount = totals.Tx,
                    Reason = key.Reason
                };
            })
            .OrderByDescending(item => item.Amount)
            .ThenBy(item => item.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A net outflow of draws is reported as positive, e.g. -1,000 drawn and +200 put back
        // gives 800; a positive net gives 0. Contributions keep only a positive net.
        result.OwnerDrawsTotal = Math.Max(0, -ownerDrawNet);
        result.OwnerContributionsTotal = Math.Max(0, ownerContributionNet);
        // Both fingerprints are computed even when there are no meals rows.
        var sourceFingerprint = ComputeSourceFingerprint(mealsSourceRecords);
        var chronologyNeutralSourceFingerprint = ComputeSourceFingerprint(
            chronologyNeutralMealsSourceRecords);

        // Receipts and returns take the absolute net. Cost of goods sold takes the negated net
        // floored at 0 (net -3,000 gives 3,000; +100 gives 0), and other income takes the positive
        // net only.
        if (lineTotals.TryGetValue("1", out var netGrossReceipts))
        {
            result.GrossReceipts = Math.Abs(netGrossReceipts.Amount);
        }
        if (lineTotals.TryGetValue("2", out var netReturns))
        {
            result.Returns = Math.Abs(netReturns.Amount);
        }
        if (lineTotals.TryGetValue("4", out var netCogs))
        {
            result.CostOfGoodsSold = Math.Max(0, -netCogs.Amount);
        }
        if (lineTotals.TryGetValue("6", out var netOtherIncome))
        {
            result.OtherIncome = Math.Max(0, netOtherIncome.Amount);
        }

        // Other Expenses: each mapped category keeps its own line, floored at zero.
        ScheduleCLineCatalog.ForYear(year).Single(item => item.Concept == "other-expenses");

        // The Single call above throws unless the year's catalog has exactly one other-expenses
        // entry. mapping[kv.Key] always resolves because otherItems is filled only from mapped
        // categories. Amounts are negated nets floored at 0.
        if (otherItems.Count > 0)
        {
            result.OtherExpenses = otherItems
                .Select(kv => new ScheduleCOtherExpenseItem
                {
                    CategoryId = kv.Key,
                    Type = mapping[kv.Key].label,
                    Amount = Math.Max(0, -kv.Value.Amount),
                    TxCount = kv.Value.Tx
                })
                .OrderBy(item => item.Type, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.CategoryId)
                .ToList();
        }

        // Emit only lines the user actually mapped.
        foreach (var expenseLine in ScheduleCLineCatalog.ExpenseLinesForYear(year))
        {
            // Walking the catalog keeps expenses in catalog order and emits only lines that
            // received mapped amounts.
            var lineNumber = expenseLine.Line;
            if (!lineTotals.TryGetValue(lineNumber, out var t))
            {
                continue;
            }
            // Expenses are stored as negative nets, so -1,200 gives 1,200, while refunds exceeding
            // spending (net +50) give 0.
            var gross = Math.Max(0, -t.Amount);
            // Meals is the only line with its own deduction treatment; every other line is
            // deductible in full.
            var deductibleTreatment = lineNumber == "24b"
                ? ScheduleCMealsTreatment.Resolve(
                    gross,
                    taxOrganizer.MealsDeductionMethod,
                    taxOrganizer.MealsPreparerDeductibleAmount,
                    taxOrganizer.MealsReviewedGrossAmount,
                    sourceFingerprint,
                    taxOrganizer.MealsReviewedSourceFingerprint)
                : new ScheduleCMealsTreatmentResult("", gross, 100m, true);
            // The mapped label takes precedence over the catalog label.
            result.Expenses.Add(new ScheduleCExpenseLine
            {
                Line = lineNumber,
                Label = lineLabels.GetValueOrDefault(lineNumber, expenseLine.Label),
                GrossAmount = gross,
                DeductibleAmount = deductibleTreatment.DeductibleAmount,
                TxCount = t.Tx,
                SourceFingerprint = lineNumber == "24b" ? sourceFingerprint : "",
                ChronologyNeutralSourceFingerprint = lineNumber == "24b" ? chronologyNeutralSourceFingerprint : "",
                DeductionTreatment = deductibleTreatment.Method,
                AppliedDeductionRatePct = deductibleTreatment.AppliedRatePct,
                DeductionTreatmentConfirmed = deductibleTreatment.Confirmed
            });
        }

        result.StandardMileageDeduction = mileage.Deduction;
        result.StandardMileageMiles = mileage.Miles;

        var depreciation = GetAssetDepreciation(year);
        // The vehicle check runs only when a positive mileage deduction exists and the standard
        // mileage method is recorded for the year.
        bool separatelyDepreciatedVehicle = mileage.Deduction > 0 && StandardMileageMethodRecorded(year);
        if (separatelyDepreciatedVehicle)
        {
            var vehicleLines = depreciation.Lines.Where(IsVehicleOnDepreciationSchedule).ToList();
            // A blank description falls back to "asset #id"; names differing only in case are
            // merged.
            result.StandardMileageDepreciatedVehicles = vehicleLines
                .Select(line => string.IsNullOrWhiteSpace(line.Asset.Description)
                    ? $"asset #{line.Asset.AssetId}"
                    : line.Asset.Description.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Lists the vehicles that were identified only by their description text.
            result.StandardMileageVehiclesReadFromDescription = vehicleLines
                .Where(line => IsVehicleByDescriptionOnly(line.Asset))
                .Select(line => line.Asset.Description.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Standard mileage is included only when the method is recorded and no vehicle on the
        // depreciation schedule claims the same use.
        result.StandardMileageIncluded = separatelyDepreciatedVehicle &&
                                         result.StandardMileageDepreciatedVehicles.Count == 0;
        if (result.StandardMileageIncluded)
        {
            var existing = result.Expenses.FirstOrDefault(e => e.Line == "9");
            if (existing == null)
            {
                // No mapped car and truck category, but a recorded mileage deduction: add the line.
                var structural = ScheduleCLineCatalog.ExpenseLinesForYear(year).Single(item => item.Line == "9");
                existing = new ScheduleCExpenseLine
                {
                    Line = "9", Label = lineLabels.GetValueOrDefault("9", structural.Label)
                };
                result.Expenses.Add(existing);
                result.Expenses = result.Expenses.OrderBy(e => ParseScheduleCLineOrder(e.Line)).ToList();
            }
            existing.GrossAmount += mileage.Deduction;
            existing.DeductibleAmount += mileage.Deduction;
            existing.StandardMileageAmount = mileage.Deduction;
        }

        var pretaxProfit = result.GrossIncome - result.TotalExpenses - depreciation.MacrsDeduction;
        ApplySection179Limit(depreciation, year, pretaxProfit);
        result.Depreciation = depreciation;
        if (depreciation.DeductibleThisYear > 0)
        {
            result.Expenses.Add(new ScheduleCExpenseLine
            {
                Line = "13",
                Label = "Depreciation and Section 179 expense",
                GrossAmount = depreciation.DeductibleThisYear,
                DeductibleAmount = depreciation.DeductibleThisYear,
                TxCount = depreciation.Lines.Count
            });
            result.Expenses = result.Expenses.OrderBy(e => ParseScheduleCLineOrder(e.Line)).ToList();
        }

        // Uncategorized amounts show gross activity, money in plus money out (300 in and 200 out
        // give 500). Categorized amounts show the absolute net, which would be 100.
        result.Unmapped = unmapped.Select(kv => new ScheduleCUnmapped
            {
                CategoryId = kv.Key, CategoryName = kv.Value.name,
                Amount = kv.Key == 0
                    ? kv.Value.MoneyIn + kv.Value.MoneyOut
                    : Math.Abs(kv.Value.Amount),
                MoneyIn = kv.Value.MoneyIn, MoneyOut = kv.Value.MoneyOut, TxCount = kv.Value.Tx
            })
            .OrderByDescending(u => u.Amount).ToList();
        var homeOffice = LoadHomeOffice(year);
        // The deduction applies only when configured and profit is positive, capped at that
        // profit, e.g. a recommended 2,000 against a profit of 1,500 gives 1,500.
        if (homeOffice.IsConfigured && result.TentativeProfit > 0)
        {
            result.HomeOfficeDeduction = Math.Min(homeOffice.RecommendedDeduction,
                result.TentativeProfit);
        }

        // Closed accounts with activity in the year are listed last.
        result.SourceAccounts.AddRange(businessAccounts
            .Where(a => a.Closed && accountsActiveInYear.Contains(a.AccountId))
            .Select(a => $"{a.AccountName} (closed)"));

        return result;
    }
}
