/*
 * Builds the pieces of the transaction review page and carries out one cleanup action on the
 * ledger. The page pieces are a 0–100 quality score, a single suggested next step, four area
 * confidence cards, a recurring-charges summary, and the top spending categories and merchants.
 * The cleanup action, ExcludeTransactionReviewTransferCandidate, rebuilds the review report and
 * checks that the chosen payee group is still listed. It then gathers that payee's rows with
 * ReviewRowsForPayee, keeps the transfer-like ones, and hands their ids to
 * UpdateLedgerTransactionReviewMetadata. That method rewrites transactions.csv under the data
 * write lock and invalidates _txCache. BuildAreaConfidences reads report.NextStepHref, so
 * SetNextStep has to fill it first.
 */
using Dapper;
using ZenviVia.FinanceCore.Channel;
using ZenviVia.FinanceCore.Csv;
using ZenviVia.FinanceCore.Models;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Marks the transfer-like rows of one payee group as excluded from budget. The result carries
    /// the number of rows written, their absolute total, and an empty FailureMessage only when at
    /// least one row changed.
    /// </summary>
    public TransactionReviewResolutionResult ExcludeTransactionReviewTransferCandidate(string payeeKey)
    {
        // Requests scoped to a partner are refused before any report or ledger work is done.
        if (IsRequestScopedToPartner)
        {
            return TransactionReviewResolutionResult.Failed("Transaction cleanup is holder-only.");
        }

        // A null key becomes an empty string, so null and blank input both end at the "Choose a
        // payment or transfer group" failure.
        var key = (payeeKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return TransactionReviewResolutionResult.Failed("Choose a payment or transfer group.");
        }

        // The report is rebuilt here, so a group that has been cleaned up since the page loaded is
        // reported as gone instead of being updated again.
        var candidate = GetTransactionReviewReport()
            .TransferCandidates
            .FirstOrDefault(p => string.Equals(p.PayeeKey, key, StringComparison.OrdinalIgnoreCase));
        if (candidate == null)
        {
            return TransactionReviewResolutionResult.Failed("That group no longer appears as possible transfer noise.");
        }

        // Each row is checked again, not just the group. Split rows, uncategorized rows and rows
        // whose Exclusion is already "yes" are skipped, and only rows that LooksLikeTransferNoise
        // still flags are kept.
        var affected = ReviewRowsForPayee(key)
            .Where(t => !t.IsSplit)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount)))
            .ToList();

        // Returns how many CSV rows actually matched. This count can be lower than affected.Count
        // when an id is not found in the file.
        var updated = UpdateLedgerTransactionReviewMetadata(
            affected.Select(t => t.LedgerTransactionId),
            excludedFromBudget: true);

        return new TransactionReviewResolutionResult
        {
            DisplayPayee = candidate.DisplayPayee,
            CategoryName = candidate.CurrentCategory,
            UpdatedRows = updated,
            AbsTotal = affected.Sum(t => Math.Abs(t.Amount)),
            FailureMessage = updated > 0 ? "" : "No transfer rows changed."
        };
    }

    /// <summary>
    /// Starts at 100 and subtracts penalties weighted by share of the ledger. Example: 100 rows
    /// with 10 needing review (−4.5), 5 unsourced (−0.7), 50 import-sourced (−3), 2 drift payees
    /// (−6), 1 transfer group (−2) and 40 rule-backed (+3.2) gives 87.
    /// </summary>
    private static int CalculateTransactionQualityScore(TransactionReviewReport report)
    {
        // An empty ledger scores 0 and never reaches the divisions below, which would otherwise
        // divide by zero.
        if (report.TotalTransactions <= 0)
        {
            return 0;
        }

        var total = (decimal)report.TotalTransactions;
        var reviewRatio = report.TransactionsNeedingReview / total;
        var unsourcedRatio = report.UnsourcedTransactions / total;
        var importSourcedRatio = report.ImportSourcedTransactions / total;
        var score = 100m;
        score -= reviewRatio * 45m;
        score -= unsourcedRatio * 14m;
        score -= importSourcedRatio * 6m;
        // Each drift payee costs 3 points, capped at 18, so six or more groups all cost the same.
        score -= Math.Min(18, report.CategoryDriftPayees.Count * 3);
        // Each transfer candidate group costs 2 points, capped at 12.
        score -= Math.Min(12, report.TransferCandidates.Count * 2);
        if (report.RuleBackedTransactions > 0)
        {
            // The rule-backed bonus is 8 times the rule-backed share, capped at 6, so it stops
            // growing once 75% of rows are rule-backed.
            score += Math.Min(6, (report.RuleBackedTransactions / total) * 8m);
        }

        // Rounds half away from zero, so 86.5 becomes 87, then clamps to 0–100 because large
        // penalties can push the score below zero.
        return (int)Math.Clamp(Math.Round(score, MidpointRounding.AwayFromZero), 0m, 100m);
    }

    /// <summary>
    /// Picks exactly one next step by fixed priority: uncategorized rows, then category drift, then
    /// transfer noise, then import spot-checks, then the all-clear. The first branch that applies
    /// returns at once. Each list branch uses the list's first entry.
    /// </summary>
    private static void SetNextStep(TransactionReviewReport report)
    {
        if (report.UncategorizedTransactions > 0)
        {
            report.NextStepTitle = "Clear uncategorized first";
            report.NextStepBody = $"{report.UncategorizedTransactions:N0} transactions need categories before Spending and Cash Flow can fully explain where the money goes.";
            report.NextStepHref = "/Uncategorized";
            return;
        }

        if (report.CategoryDriftPayees.Count > 0)
        {
            var drift = report.CategoryDriftPayees[0];
            report.NextStepTitle = "Resolve category drift";
            report.NextStepBody = $"{drift.DisplayPayee} appears across {drift.Categories.Count} categories. Pick the right pattern so future imports stay consistent.";
            report.NextStepHref = drift.ActionHref;
            return;
        }

        if (report.TransferCandidates.Count > 0)
        {
            var transfer = report.TransferCandidates[0];
            report.NextStepTitle = "Check possible transfer noise";
            report.NextStepBody = $"{transfer.DisplayPayee} looks like a payment or transfer. Excluding it keeps spending charts honest.";
            report.NextStepHref = transfer.ActionHref;
            return;
        }

        if (report.ImportSpotChecks.Count > 0)
        {
            var category = report.ImportSpotChecks[0];
            report.NextStepTitle = "Spot-check top imported categories";
            report.NextStepBody = $"{category.DisplayPayee} is one of the largest import-categorized merchants. Confirming the big ones gives the charts real credibility.";
            report.NextStepHref = category.ActionHref;
            return;
        }

        report.NextStepTitle = "Use the spending picture";
        report.NextStepBody = "The ledger looks clean enough to trust. Review category trends, top merchants, and unusual months next.";
        report.NextStepHref = "/Spending";
    }

    /// <summary>
    /// Builds four cards that rate Spending, Cash Flow, Business and tax, and Ledger trust. Each
    /// card's tone is "watch" when the ledger is empty and "good" or "review" otherwise; freshness
    /// can also be "stale".
    /// </summary>
    private static List<TransactionAreaConfidence> BuildAreaConfidences(TransactionReviewReport report, DateTime today)
    {
        // A newest transaction dated after today clamps to 0 days. When there is no newest date,
        // daysStale is null, and every comparison below on a null value is false.
        var daysStale = report.NewestTransaction.HasValue
            ? Math.Max(0, (today.Date - report.NewestTransaction.Value.Date).Days)
            : (int?)null;
        var spendingTone = report.TotalTransactions == 0
            ? "watch"
            : report.UncategorizedTransactions > 0 || report.CategoryDriftPayees.Count > 0 || report.TransferCandidates.Count > 0
                ? "review"
                : "good";
        var spendingStatus = report.TotalTransactions == 0
            ? "Needs history"
            : spendingTone == "good" ? "Dependable" : "Review first";
        var spendingBody = report.TotalTransactions == 0
            ? "Import transactions before Spending can explain where the money goes."
            : spendingTone == "good"
                ? "Categories, transfer noise, and merchant drift look clean enough for the Spending room."
                : $"{report.UncategorizedTransactions:N0} uncategorized, {report.CategoryDriftPayees.Count:N0} drift group{(report.CategoryDriftPayees.Count == 1 ? "" : "s")}, {report.TransferCandidates.Count:N0} transfer-noise group{(report.TransferCandidates.Count == 1 ? "" : "s")} can still distort the picture.";
        // Staleness bands: more than 45 days is "stale", 15–45 is "review", and 14 or fewer is
        // "good". For example, 20 days gives "review". A ledger with rows but no newest date also
        // falls through to "good".
        var freshnessTone = report.TotalTransactions == 0
            ? "watch"
            : daysStale > 45
                ? "stale"
                : daysStale > 14
                    ? "review"
                    : "good";
        var freshnessStatus = report.TotalTransactions == 0
            ? "Needs import"
            : freshnessTone == "stale"
                ? "Stale"
                : freshnessTone == "review" ? "Light check" : "Fresh enough";
        var freshnessBody = report.TotalTransactions == 0
            ? "Cash Flow needs at least one recent transaction import."
            : daysStale > 45
                ? $"Newest transaction is {report.NewestTransaction:MMM d, yyyy}. Import freshness protects Cash Flow and Today."
                : daysStale > 14
                    ? $"Newest transaction is {report.NewestTransaction:MMM d}. A newer import would sharpen the month."
                    : $"Current through {report.NewestTransaction:MMM d}. Recurring and month-to-date reads have recent evidence.";
        var businessTone = report.TotalTransactions == 0
            ? "watch"
            : report.TransferCandidates.Count > 0 || report.UncategorizedTransactions > 0
                ? "review"
                : "good";
        var businessStatus = report.TotalTransactions == 0
            ? "No ledger yet"
            : businessTone == "good" ? "Ready for reports" : "Check usage";
        var businessBody = report.TotalTransactions == 0
            ? "Business and tax views stay quiet until transactions exist."
            : businessTone == "good"
                ? "Transaction-backed business views can use the reviewed ledger without extra warnings from this page."
                : "Clean categories and payment-like rows before leaning on business, Schedule C, or report exports.";
        // Only unsourced rows lower this card. Rows whose source is import-only still count as
        // "good".
        var provenanceTone = report.TotalTransactions == 0
            ? "watch"
            : report.UnsourcedTransactions == 0 && report.ImportSourcedTransactions == 0
                ? "good"
                : report.UnsourcedTransactions > 0 ? "review" : "good";
        var provenanceStatus = report.TotalTransactions == 0
            ? "No receipt yet"
            : provenanceTone == "review" ? "Some legacy rows" : "Receipt visible";
        var provenanceBody = report.TotalTransactions == 0
            ? "Once rows exist, BrimeMex shows how each category was decided."
            : report.UnsourcedTransactions <= 0
                ? "Category decisions carry visible source labels: rule, manual, heuristic, AI accepted, or imported."
                : $"{report.UnsourcedTransactions:N0} legacy row{(report.UnsourcedTransactions == 1 ? "" : "s")} have a category but no source label. The category still shows, but the receipt is lighter.";

        return
        [
            new TransactionAreaConfidence
            {
                // When the spending card is not good, its link reuses the next-step target chosen
                // by SetNextStep.
                Area = "Spending picture",
                Status = spendingStatus,
                Detail = spendingBody,
                Tone = spendingTone,
                Href = spendingTone == "good" ? "/Spending" : report.NextStepHref
            },
            new TransactionAreaConfidence
            {
                Area = "Cash Flow",
                Status = freshnessStatus,
                Detail = freshnessBody,
                Tone = freshnessTone,
                Href = freshnessTone == "good" ? "/CashFlow" : "/Import#import-coverage"
            },
            new TransactionAreaConfidence
            {
                Area = "Business and tax",
                Status = businessStatus,
                Detail = businessBody,
                Tone = businessTone,
                Href = businessTone == "good" ? "/Business" : "/Transactions"
            },
            new TransactionAreaConfidence
            {
                Area = "Ledger trust",
                Status = provenanceStatus,
                Detail = provenanceBody,
                Tone = provenanceTone,
                Href = "/TransactionReview#provenance"
            }
        ];
    }

    /// <summary>
    /// Sums every series' median monthly amount for the monthly and annual totals. It then walks
    /// the series from the largest median down, counting active, stale and changed ones.
    /// </summary>
    private static RecurringReviewSummary BuildRecurringReview(List<RecurringSeries> recurring, DateTime today)
    {
        var summary = new RecurringReviewSummary
        {
            TotalCount = recurring.Count,
            MonthlyTotal = recurring.Sum(r => r.MedianMonthly)
        };
        summary.AnnualTotal = summary.MonthlyTotal * 12m;

        foreach (var item in recurring.OrderByDescending(r => r.MedianMonthly))
        {
            var daysSinceLast = Math.Max(0, (today.Date - item.LastDate.Date).Days);
            var latestAmount = item.Transactions.OrderByDescending(t => t.Date)
                .Select(t => Math.Abs(t.Amount))
                .FirstOrDefault();
            // A change needs both a difference of at least 3 and a difference of at least 10% of
            // the median. Median 50 and latest 56 is a change (6 and 12%). Median 20 and latest 22
            // is not, because 2 is below 3. A zero median never counts as a change.
            var amountChanged = item.MedianMonthly > 0m
                && Math.Abs(latestAmount - item.MedianMonthly) >= 3m
                && Math.Abs(latestAmount - item.MedianMonthly) / item.MedianMonthly >= 0.10m;
            // Status priority is stopped, then changed amount, then quiet for more than 45 days,
            // then active. The counters below are kept separately from status, so one item can add
            // to both ActiveCount and ChangedAmountCount.
            var status = daysSinceLast > FireDrillStaleBalanceDays
                ? "Possibly stopped"
                : amountChanged
                    ? "Amount changed"
                    : daysSinceLast > 45 ? "Watch next import" : "Active";
            if (daysSinceLast <= 45)
            {
                summary.ActiveCount++;
            }

            if (daysSinceLast > FireDrillStaleBalanceDays)
            {
                summary.StaleCount++;
            }

            if (amountChanged)
            {
                summary.ChangedAmountCount++;
            }

            // Only the first eight series, by largest median, are listed, but the counts and
            // totals cover every series.
            if (summary.TopSeries.Count < 8)
            {
                summary.TopSeries.Add(new RecurringReviewItem
                {
                    DisplayPayee = item.DisplayPayee,
                    Category = item.Category,
                    Account = item.Account,
                    MedianMonthly = item.MedianMonthly,
                    LatestAmount = latestAmount,
                    LastDate = item.LastDate,
                    MonthsSeen = item.MonthsSeen,
                    Status = status,
                    AmountChanged = amountChanged,
                    ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(item.DisplayPayee)
                });
            }
        }

        return summary;
    }

    /// <summary>
    /// Ranks outflow categories by absolute spend and keeps the top eight. Inflows, uncategorized
    /// rows, rows excluded with "yes", and income categories are left out.
    /// </summary>
    private static List<ReviewCategorySpend> BuildTopSpendingCategories(List<Transaction> transactions, HashSet<string> incomeNames)
    {
        return transactions
            .Where(t => t.Amount < 0)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => !IsIncomeCategory(t.Category, incomeNames))
            .GroupBy(t => NormalizeCategoryName(t.Category), StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key))
            .Select(g => new ReviewCategorySpend
            {
                Category = g.Key,
                AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                Count = g.Count(),
                DistinctMerchants = g.Select(t => NormalizePayeeSmartOrLegacy(t.Payee))
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                LatestDate = g.Max(t => t.Date)
            })
            .OrderByDescending(c => c.AbsTotal)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Same filters as the category ranking, but groups by normalized payee and keeps the eight
    /// merchants with the largest absolute spend.
    /// </summary>
    private static List<ReviewPayeeRollup> BuildTopSpendingMerchants(List<Transaction> transactions, HashSet<string> incomeNames)
    {
        return transactions
            .Where(t => t.Amount < 0)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => !IsIncomeCategory(t.Category, incomeNames))
            .GroupBy(t => NormalizePayeeSmartOrLegacy(t.Payee), StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key))
            .Select(g => new ReviewPayeeRollup
            {
                PayeeKey = g.Key,
                DisplayPayee = MostRecentPayee(g),
                Count = g.Count(),
                AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                LatestDate = g.Max(t => t.Date),
                CurrentCategory = MostCommon(g.Select(t => t.Category)),
                ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(MostRecentPayee(g))
            })
            .OrderByDescending(m => m.AbsTotal)
            .Take(8)
            .ToList();
    }

    private static bool NeedsCategoryReview(Transaction t)
    {
        return IsUncategorized(t);
    }

    public static bool IsUncategorized(Transaction t)
    {
        return string.IsNullOrWhiteSpace(t.Category)
            || string.Equals(t.Category, "Uncategorized", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches when CategorySource equals any of the given sources, ignoring case. An empty sources
    /// list never matches.
    /// </summary>
    private static bool IsSource(Transaction t, params string[] sources)
    {
        return sources.Any(s => string.Equals(t.CategorySource, s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Treats a category as income when it is in the configured income names or starts with either
    /// built-in income prefix.
    /// </summary>
    private static bool IsIncomeCategory(string category, HashSet<string> incomeNames)
    {
        return incomeNames.Contains(category)
            || category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
            || category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeCategoryName(string category)
    {
        // Inserts a space after a colon that is directly followed by a non-space, so "Food:Dining"
        // becomes "Food: Dining". A null category becomes "".
        return Regex.Replace((category ?? "").Trim(), @":(\S)", ": $1");
    }

    /// <summary>
    /// Uses the smart payee key when it yields text, and otherwise falls back to the legacy
    /// normalizer.
    /// </summary>
    private static string NormalizePayeeSmartOrLegacy(string payee)
    {
        var smart = NormalizePayeeSmart(payee);
        return string.IsNullOrWhiteSpace(smart) ? NormalizePayee(payee) : smart;
    }

    /// <summary>
    /// Takes the payee from the newest row, or its raw payee when Payee is blank. An empty sequence
    /// gives "".
    /// </summary>
    private static string MostRecentPayee(IEnumerable<Transaction> transactions)
    {
        return transactions.OrderByDescending(t => t.Date)
            .Select(t => string.IsNullOrWhiteSpace(t.Payee) ? t.RawPayee : t.Payee)
            .FirstOrDefault()
            ?? "";
    }

    /// <summary>
    /// Returns the most frequent normalized value. Ties are broken by ordering the keys, and blank
    /// values are ignored.
    /// </summary>
    private static string MostCommon(IEnumerable<string> values)
    {
        return values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .GroupBy(v => NormalizeCategoryName(v), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => g.Key)
            .FirstOrDefault()
            ?? "";
    }

    /// <summary>
    /// Rows whose category already names a transfer or card payment are not treated as noise,
    /// because they are already accounted for.
    /// </summary>
    private static bool LooksLikeTransferNoise(string payee, string category, decimal absAmount)
    {
        var text = (payee ?? "").ToLowerInvariant();
        var cat = (category ?? "").ToLowerInvariant();
        if (cat.Contains("transfer") || cat.Contains("credit card payment"))
        {
            return false;
        }

        if (text.Contains("balance transfer")) return true;
        if (text.Contains("payment thank")) return true;
        if (text.Contains("credit card payment")) return true;
        if (text.Contains("online transfer") || text.Contains("transfer from") || text.Contains("transfer to")) return true;
        // Zelle payments are treated as transfers only at 250 or more, so small Zelle payments
        // stay as spending.
        if (text.Contains("zelle payment") && absAmount >= 250m) return true;
        // Matches account-reference text such as "acct #1234 on ", with the "#" and spacing
        // optional.
        if (Regex.IsMatch(text, @"acct\s*#?\s*\d+\s+on\s+")) return true;
        return false;
    }

    private static string SuggestedActionFor(Transaction t)
    {
        return LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount))
            ? "Exclude as transfer/payment"
            : "Choose category";
    }

    private static string ReasonForUncategorized(Transaction t)
    {
        return LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount))
            ? "Likely payment or transfer. Excluding it protects the spending picture."
            : "Needs a category before it can explain spending accurately.";
    }

    /// <summary>
    /// Returns every ledger row whose normalized payee equals the key, limited to visible accounts.
    /// A null visible-id set means no account restriction.
    /// </summary>
    private List<Transaction> ReviewRowsForPayee(string payeeKey)
    {
        var key = (payeeKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return [];
        }

        var allTransactions = LoadTransactions();
        var visibleIds = CurrentVisibleAccountIds();
        if (visibleIds != null)
        {
            allTransactions = allTransactions.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        }

        return allTransactions
            .Where(t => string.Equals(NormalizePayeeSmartOrLegacy(t.Payee), key, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Rewrites transactions.csv in full and changes only the flag and source columns of the chosen
    /// ids. Returns the number of rows changed.
    /// </summary>
    private int UpdateLedgerTransactionReviewMetadata(
        IEnumerable<int> transactionIds,
        bool? excludedFromBudget = null,
        string categorySource = "")
    {
        return WithDataWriteLock(() =>
        {
            // Ids of zero or less are dropped and duplicates collapse, so each row is counted at
            // most once.
            var ids = transactionIds.Where(id => id > 0).Distinct().ToHashSet();
            if (ids.Count == 0 || !DataFileExists("transactions.csv"))
            {
                return 0;
            }

            var visibleIds = CurrentVisibleAccountIds();
            var rows = ReadCsv("transactions.csv");
            var rewritten = new StringWriter();
            rewritten.WriteLine(TransactionsCsvHeader);

            var updated = 0;
            foreach (var row in rows)
            {
                // A row changes only when its id parses and is requested, and its account is
                // visible. A row with an unparsable AccountId is skipped whenever visibility is
                // restricted.
                if (int.TryParse(row.GetValueOrDefault("TransactionId", "0"), out var id)
                    && ids.Contains(id)
                    && (visibleIds == null
                        || (int.TryParse(row.GetValueOrDefault("AccountId", "0"), out var accountId) && visibleIds.Contains(accountId))))
                {
                    if (excludedFromBudget.HasValue)
                    {
                        row["ExcludedFromBudget"] = excludedFromBudget.Value ? "true" : "false";
                    }

                    if (!string.IsNullOrWhiteSpace(categorySource))
                    {
                        row["CategorySource"] = categorySource.Trim();
                    }

                    updated++;
                }

                // Every row is written back, changed or not, in this fixed column order. That
                // order has to match the header line written above.
                WriteCsvRow(rewritten,
                    row.GetValueOrDefault("TransactionId", ""),
                    row.GetValueOrDefault("Date", ""),
                    row.GetValueOrDefault("AccountId", ""),
                    row.GetValueOrDefault("AccountName", ""),
                    row.GetValueOrDefault("Amount", ""),
                    row.GetValueOrDefault("Description", ""),
                    row.GetValueOrDefault("Payee", ""),
                    row.GetValueOrDefault("CategoryId", ""),
                    row.GetValueOrDefault("Subcategory", ""),
                    row.GetValueOrDefault("Tags", ""),
                    row.GetValueOrDefault("TransferGroupId", ""),
                    row.GetValueOrDefault("Source", ""),
                    row.GetValueOrDefault("Notes", ""),
                    row.GetValueOrDefault("ExcludedFromBudget", ""),
                    row.GetValueOrDefault("CategorySource", ""));
            }

            // The file is left untouched when nothing matched. After a write, the transaction
            // cache is invalidated so later loads read the new flags.
            if (updated > 0)
            {
                WriteDataText("transactions.csv", rewritten.ToString());
                _txCache.Invalidate();
            }

            return updated;
        });
    }

    // ── Snapshot-aware public getters ──────────────────

    public List<TransactionSplit> LoadAllSplits()
    {
        // Prefers the SQLite read snapshot and copies each split out of it. It falls back to the
        // flat file only when no snapshot can be loaded.
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out _))
        {
            return snapshot.TransactionSplits.Select(CopyPersonalTransactionSplit).ToList();
        }

        return LoadAllSplitsFromFlatFile();
    }
}
