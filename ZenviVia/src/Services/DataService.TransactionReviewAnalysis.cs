/*
 * Builds the transaction-review analysis and carries out one cleanup action from it.
 * ExcludeTransactionReviewTransferCandidate re-reads the review report, narrows a payee group's
 * rows with ReviewRowsForPayee and LooksLikeTransferNoise, and marks them excluded through
 * BulkUpdateLedgerTransactions. The static builders turn report counts into a 0–100 quality score,
 * a single next-step prompt, four area-confidence cards, a recurring-charge summary and top-eight
 * spending lists. SetNextStep must run before BuildAreaConfidences, because the spending card
 * links to NextStepHref when it is not good. The normalization helpers produce the
 * case-insensitive payee, description, category and account keys that grouping and matching
 * compare.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Fails early when the request is scoped to a partner or the key is blank. The trimmed key
    /// must still match a transfer candidate in a freshly built report, compared
    /// case-insensitively. On success the result takes its payee and category labels from that
    /// group and its counts from the bulk update.
    /// </summary>
    public TransactionReviewResolutionResult ExcludeTransactionReviewTransferCandidate(string payeeKey)
    {
        if (IsRequestScopedToPartner) return TransactionReviewResolutionResult.Failed("Transaction cleanup is holder-only.");
        var key = (payeeKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key)) return TransactionReviewResolutionResult.Failed("Choose a payment or transfer group.");
        // Rebuilds the whole report, so a key from an older page whose group has since cleared
        // fails here instead of changing rows.
        var group = GetTransactionReviewReport().TransferCandidates.FirstOrDefault(p => string.Equals(p.PayeeKey, key, StringComparison.OrdinalIgnoreCase));
        if (group == null) return TransactionReviewResolutionResult.Failed("That group no longer appears as possible transfer noise.");
        // Each row is checked again on its own, so split, uncategorized and already-excluded rows
        // are skipped. Rows whose payee normalizes to the key but no longer look like transfer
        // noise are also left alone.
        var actionableRows = ReviewRowsForPayee(key)
            .Where(t => !t.IsSplit)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount)))
            .ToList();
        // Only positive ledger ids go to the update, and Distinct keeps a row that shows up twice
        // from being sent twice.
        var ids = actionableRows
            .Select(t => t.LedgerTransactionId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // Returns before any database call when nothing is left to change.
        if (ids.Count == 0) return TransactionReviewResolutionResult.Failed("No transfer rows changed.");
        var update = BulkUpdateLedgerTransactions(ids, new TransactionBulkWorkbenchInput
        {
            ExclusionChoice = "exclude"
        });
        // A failed bulk update passes its own message through unchanged.
        if (!update.Success) return TransactionReviewResolutionResult.Failed(update.Message);
        // AbsTotal sums every actionable row even when the update affected fewer. A zero
        // AffectedCount still builds a full result but sets FailureMessage.
        return new TransactionReviewResolutionResult
        {
            DisplayPayee = group.DisplayPayee,
            CategoryName = group.CurrentCategory,
            UpdatedRows = update.AffectedCount,
            AbsTotal = actionableRows.Sum(t => Math.Abs(t.Amount)),
            MutationId = update.MutationId,
            Warning = update.Warning,
            FailureMessage = update.AffectedCount > 0 ? "" : "No transfer rows changed."
        };
    }

    /// <summary>
    /// Starts at 100, subtracts ratio- and count-based penalties, and adds a small rule-backed
    /// bonus. Example: 200 rows, 20 needing review (−4.5), 10 unsourced (−0.7), 100 imported (−3),
    /// 2 variation groups (−6), 3 transfer groups (−6), 50 rule-backed (+2) gives 81.8, which
    /// rounds to 82.
    /// </summary>
    private static int CalculateTransactionQualityScore(TransactionReviewReport report)
    {
        // An empty ledger scores 0, and this guard also keeps the ratios below from dividing by
        // zero.
        if (report.TotalTransactions <= 0) return 0;
        var total = (decimal)report.TotalTransactions;
        var reviewRatio = report.TransactionsNeedingReview / total;
        var unsourcedRatio = report.UnsourcedTransactions / total;
        var importRatio = report.ImportSourcedTransactions / total;
        var score = 100m;
        score -= reviewRatio * 45m;
        score -= unsourcedRatio * 14m;
        score -= importRatio * 6m;
        // Costs 3 points per variation group, so six or more groups all cost the full 18.
        score -= Math.Min(18m, report.CategoryVariations.Count * 3m);
        // This penalty is 2 points per transfer-candidate group, capped at 12.
        score -= Math.Min(12, report.TransferCandidates.Count * 2m);
        // The bonus is the rule-backed share times 8, capped at 6, so it reaches the cap once 75%
        // of rows are rule-backed.
        if (report.RuleBackedTransactions > 0)
            score += Math.Min(6m, report.RuleBackedTransactions / total * 8m);
        // Rounds away from zero (81.5 becomes 82), then clamps, so heavy penalties give 0 rather
        // than a negative score.
        return (int)Math.Clamp(Math.Round(score, MidpointRounding.AwayFromZero), 0m, 100m);
    }

    /// <summary>
    /// Walks the checks in a fixed priority order (uncategorized, category variations, transfer
    /// candidates, import spot checks) and stops at the first that applies. Only the first item of
    /// each list is used, so the order of those lists decides which payee is named. When every
    /// check passes, it points to Spending.
    /// </summary>
    private static void SetNextStep(TransactionReviewReport report)
    {
        if (report.UncategorizedTransactions > 0)
        {
            report.NextStepTitle = "Clear uncategorized first";
            // Picks singular or plural wording. N0 adds thousands separators, so 1234 shows as
            // "1,234 transactions need categories".
            var countLabel = report.UncategorizedTransactions == 1 ? "1 transaction needs a category" : $"{report.UncategorizedTransactions:N0} transactions need categories";
            report.NextStepBody = countLabel + " before Spending and Cash Flow can fully explain where the money goes.";
            report.NextStepHref = "/Uncategorized";
            return;
        }

        if (report.CategoryVariations.Count > 0)
        {
            var variation = report.CategoryVariations[0];
            report.NextStepTitle = "Review category variations";
            report.NextStepBody = $"{variation.DisplayPayee} in {variation.Account} has the same transaction description in {variation.Categories.Count} categories. Change only the rows that are wrong; some merchant variation is legitimate.";
            report.NextStepHref = variation.ActionHref;
            return;
        }

        if (report.TransferCandidates.Count > 0)
        {
            var candidate = report.TransferCandidates[0];
            report.NextStepTitle = "Check possible transfer noise";
            report.NextStepBody = candidate.DisplayPayee + " looks like a payment or transfer. Excluding it keeps spending charts honest.";
            report.NextStepHref = candidate.ActionHref;
            return;
        }

        if (report.ImportSpotChecks.Count > 0)
        {
            var spot = report.ImportSpotChecks[0];
            report.NextStepTitle = "Spot-check top imported categories";
            report.NextStepBody = spot.DisplayPayee + " is one of the largest import-categorized merchants. Confirming the big ones gives the charts real credibility.";
            report.NextStepHref = spot.ActionHref;
            return;
        }

        report.NextStepTitle = "Use the spending picture";
        report.NextStepBody = "The ledger looks clean enough to trust. Review category trends, top merchants, and unusual months next.";
        report.NextStepHref = "/Spending";
    }

    private static List<TransactionAreaConfidence> BuildAreaConfidences(TransactionReviewReport report, DateTime today)
    {
        // Null when there is no newest date. Math.Max turns a future-dated newest transaction into
        // 0 days rather than a negative count.
        var staleDays = report.NewestTransaction == null ? (int?)null : Math.Max(0, (today.Date - report.NewestTransaction.Value.Date).Days);
        // With no rows the tone is "watch". Any uncategorized row, variation group or transfer
        // group makes it "review"; otherwise it is "good".
        var spendingTone = report.TotalTransactions == 0 ? "watch" : report.UncategorizedTransactions > 0 || report.CategoryVariations.Count > 0 || report.TransferCandidates.Count > 0 ? "review" : "good";
        var spendingStatus = report.TotalTransactions == 0 ? "Needs history" : spendingTone == "good" ? "Dependable" : "Review first";
        var spendingDetail = report.TotalTransactions == 0
            ? "Import transactions before Spending can explain where the money goes."
            : spendingTone == "good"
                ? "Categories, transfer noise, and same-description category checks look clean enough for the Spending room."
                : $"{report.UncategorizedTransactions:N0} uncategorized, {report.CategoryVariations.Count:N0} category-variation group{(report.CategoryVariations.Count == 1 ? "" : "s")}, {report.TransferCandidates.Count:N0} transfer-noise group{(report.TransferCandidates.Count == 1 ? "" : "s")} can still distort the picture.";

        // Over 45 days is stale, 15 to 45 is review, and 14 or fewer is good. For example, 20 days
        // gives "Light check". A null staleDays compares false on both tests, so it falls through
        // to good.
        var freshnessTone = report.TotalTransactions == 0 ? "watch" : staleDays > 45 ? "stale" : staleDays > 14 ? "review" : "good";
        var freshnessStatus = report.TotalTransactions == 0 ? "Needs import" : freshnessTone == "stale" ? "Stale" : freshnessTone == "review" ? "Light check" : "Fresh enough";
        var freshnessDetail = report.TotalTransactions == 0
            ? "Cash Flow needs at least one recent transaction import."
            : staleDays > 45
                ? $"Newest transaction is {report.NewestTransaction:MMM d, yyyy}. Import freshness protects Cash Flow and Today."
                : staleDays > 14 ? $"Newest transaction is {report.NewestTransaction:MMM d}. A newer import would sharpen the month." : $"Current through {report.NewestTransaction:MMM d}. Recurring and month-to-date reads have recent evidence.";

        // Business readiness looks only at transfer groups and uncategorized rows; category
        // variations do not lower it.
        var businessTone = report.TotalTransactions == 0 ? "watch" : report.TransferCandidates.Count > 0 || report.UncategorizedTransactions > 0 ? "review" : "good";
        var businessStatus = report.TotalTransactions == 0 ? "No ledger yet" : businessTone == "good" ? "Ready for reports" : "Check usage";
        var businessDetail = report.TotalTransactions == 0
            ? "Business and tax views stay quiet until transactions exist."
            : businessTone == "good"
                ? "Transaction-backed business views can use the reviewed ledger without extra warnings from this page."
                : "Clean categories and payment-like rows before leaning on business, Schedule C, or report exports.";

        // The tone is "review" only when unsourced rows exist. A ledger with import-sourced rows
        // but no unsourced ones is still "good".
        var receiptTone = report.TotalTransactions == 0 ? "watch" : report.UnsourcedTransactions == 0 && report.ImportSourcedTransactions == 0 ? "good" : report.UnsourcedTransactions > 0 ? "review" : "good";
        var receiptStatus = report.TotalTransactions == 0 ? "No receipt yet" : receiptTone == "review" ? "Some legacy rows" : "Receipt visible";
        var receiptDetail = report.TotalTransactions == 0
            ? "Once rows exist, BrimeMex shows how each category was decided."
            : report.UnsourcedTransactions <= 0
                ? "Category decisions carry visible source labels: rule, manual, heuristic, AI accepted, or imported."
                : $"{report.UnsourcedTransactions:N0} legacy row{(report.UnsourcedTransactions == 1 ? "" : "s")} have a category but no source label. The category still shows, but the receipt is lighter.";

        // Always returns the same four cards in this order. Each non-good card links to a fix page
        // instead of the room it describes.
        return new List<TransactionAreaConfidence>
        {
            new TransactionAreaConfidence
            {
                Area = "Spending picture",
                Status = spendingStatus,
                Detail = spendingDetail,
                Tone = spendingTone,
                Href = spendingTone == "good" ? "/Spending" : report.NextStepHref
            },
            new TransactionAreaConfidence
            {
                Area = "Cash Flow",
                Status = freshnessStatus,
                Detail = freshnessDetail,
                Tone = freshnessTone,
                Href = freshnessTone == "good" ? "/CashFlow" : "/Import#import-coverage"
            },
            new TransactionAreaConfidence
            {
                Area = "Business and tax",
                Status = businessStatus,
                Detail = businessDetail,
                Tone = businessTone,
                Href = businessTone == "good" ? "/Business" : "/Transactions"
            },
            new TransactionAreaConfidence
            {
                Area = "Ledger trust",
                Status = receiptStatus,
                Detail = receiptDetail,
                Tone = receiptTone,
                Href = "/TransactionReview#provenance"
            }
        };
    }

    /// <summary>
    /// Totals cover every series. Each series gets a status from days since its last charge and
    /// from any change in amount. Only the first eight in descending MedianMonthly order reach
    /// TopSeries, but all series feed the counts.
    /// </summary>
    private static RecurringReviewSummary BuildRecurringReview(List<RecurringSeries> recurring, DateTime today)
    {
        var result = new RecurringReviewSummary
        {
            TotalCount = recurring.Count,
            MonthlyTotal = recurring.Sum(r => r.MedianMonthly)
        };
        // The annual figure is the monthly sum times twelve months.
        result.AnnualTotal = result.MonthlyTotal * 12;
        foreach (var item in recurring.OrderByDescending(r => r.MedianMonthly))
        {
            // Days since the series' last charge, floored at 0 for future dates.
            var staleDays = Math.Max(0, (today.Date - item.LastDate.Date).Days);
            // The absolute amount of the newest transaction, or 0 when the series has none.
            var latestAmount = item.Transactions.OrderByDescending(t => t.Date).Select(t => Math.Abs(t.Amount)).FirstOrDefault();
            // Both tests must pass: at least 3 in absolute terms and at least 10%. A median of 20
            // and a latest of 23 (3, 15%) counts as changed; a median of 100 and a latest of 105
            // (5%) does not.
            var amountChanged = item.MedianCharge > 0 && Math.Abs(latestAmount - item.MedianCharge) >= 3m && Math.Abs(latestAmount - item.MedianCharge) / item.MedianCharge >= 0.10m;
            // Over 60 days wins over an amount change, and 46 to 60 days gives "Watch next
            // import". The counters below are independent of this label, so a 50-day-old changed
            // series counts as changed but neither active nor stale.
            var status = staleDays > 60 ? "Possibly stopped" : amountChanged ? "Amount changed" : staleDays > 45 ? "Watch next import" : "Active";
            if (staleDays <= 45) result.ActiveCount++;
            if (staleDays > 60) result.StaleCount++;
            if (amountChanged) result.ChangedAmountCount++;
            // Because the loop runs in descending monthly order, these are the eight largest
            // series.
            if (result.TopSeries.Count < 8)
                result.TopSeries.Add(new RecurringReviewItem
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
        return result;
    }

    /// <summary>
    /// Counts only outflows (negative amounts) that are categorized, not excluded and not income.
    /// Groups them by normalized category name regardless of case, drops blank keys, and keeps the
    /// eight with the largest absolute totals.
    /// </summary>
    private static List<ReviewCategorySpend> BuildTopSpendingCategories(List<Transaction> transactions, HashSet<string> incomeNames) =>
        transactions.Where(t => t.Amount < 0)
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
                DistinctMerchants = g.Select(t => NormalizePayeeSmartOrLegacy(t.Payee)).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                LatestDate = g.Max(t => t.Date)
            })
            .OrderByDescending(c => c.AbsTotal)
            .Take(8)
            .ToList();

    /// <summary>
    /// Uses the same filters as the category list but groups by normalized payee. The label and
    /// link use the most recent raw payee text, and the category shown is the most common one in
    /// the group.
    /// </summary>
    private static List<ReviewPayeeRollup> BuildTopSpendingMerchants(List<Transaction> transactions, HashSet<string> incomeNames) =>
        transactions.Where(t => t.Amount < 0)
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

    private static bool NeedsCategoryReview(Transaction t) => IsUncategorized(t);

    /// <summary>
    /// A category that is blank after trimming its edges counts as uncategorized, as does any name
    /// CategoryNameIdentity recognizes as uncategorized.
    /// </summary>
    public static bool IsUncategorized(Transaction t) =>
        string.IsNullOrWhiteSpace(CategoryNameIdentity.TrimEdges(t.Category))
        || CategoryNameIdentity.IsUncategorized(t.Category);

    /// <summary>
    /// Only inflows qualify; an uncategorized outflow returns false.
    /// </summary>
    public static bool IsUncategorizedInflow(Transaction t) =>
        t.Amount > 0 && IsUncategorized(t);

    /// <summary>
    /// Matches CategorySource against any listed source, ignoring case. With no sources given it
    /// returns false.
    /// </summary>
    private static bool IsSource(Transaction t, params string[] sources) => sources.Any(s => string.Equals(t.CategorySource, s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Exact membership uses the set's own comparer, while the two income prefixes match regardless
    /// of case.
    /// </summary>
    private static bool IsIncomeCategory(string category, IReadOnlySet<string> incomeNames) =>
        incomeNames.Contains(category)
        || category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
        || category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rows eligible for same-description category-variation checks: unsplit, categorized, not
    /// excluded and not income.
    /// </summary>
    private static bool IsCategoryVariationCandidate(Transaction transaction, IReadOnlySet<string> incomeNames) =>
        !transaction.IsSplit
        && !IsUncategorized(transaction)
        && !string.Equals(transaction.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)
        && !IsIncomeCategory(transaction.Category, incomeNames);

    /// <summary>
    /// Inserts a space after any colon followed by a non-space, so "Food:Dining" and "Food: Dining"
    /// group together. Null becomes "".
    /// </summary>
    private static string NormalizeCategoryName(string category) =>
        System.Text.RegularExpressions.Regex.Replace((category ?? "").Trim(), @":(\S)", ": $1");

    /// <summary>
    /// Falls back to the legacy normalizer when the smart one yields a blank key.
    /// </summary>
    private static string NormalizePayeeSmartOrLegacy(string payee)
    {
        var smart = NormalizePayeeSmart(payee);
        return string.IsNullOrWhiteSpace(smart) ? NormalizePayee(payee) : smart;
    }

    /// <summary>
    /// Falls back to RawPayee when Payee is blank. On equal dates the stable sort keeps the earlier
    /// input row, and an empty group gives "".
    /// </summary>
    private static string MostRecentPayee(IEnumerable<Transaction> transactions) =>
        transactions.OrderByDescending(t => t.Date).Select(t => string.IsNullOrWhiteSpace(t.Payee) ? t.RawPayee : t.Payee).FirstOrDefault() ?? "";

    private static string MostRecentDescription(IEnumerable<Transaction> transactions) =>
        transactions.OrderByDescending(t => t.Date).Select(t => t.Description?.Trim() ?? "").FirstOrDefault() ?? "";

    private static string MostRecentAccount(IEnumerable<Transaction> transactions) =>
        transactions.OrderByDescending(t => t.Date).Select(t => t.Account?.Trim() ?? "").FirstOrDefault() ?? "";

    public static string NormalizeReviewPayee(string payee) => NormalizePayeeSmartOrLegacy(payee);

    /// <summary>
    /// Trims the text, collapses whitespace runs and lowercases it, so "  Coffee   SHOP " becomes
    /// "coffee shop".
    /// </summary>
    public static string NormalizeReviewDescription(string description) =>
        System.Text.RegularExpressions.Regex.Replace((description ?? "").Trim(), @"\s+", " ").ToLowerInvariant();

    /// <summary>
    /// Prefers the numeric id ("id:12"). Only rows without one fall back to a normalized name
    /// ("name:joint checking"), so the two forms never match each other.
    /// </summary>
    public static string NormalizeReviewAccount(Transaction transaction) =>
        transaction.AccountId > 0
            ? $"id:{transaction.AccountId}"
            : "name:" + System.Text.RegularExpressions.Regex.Replace((transaction.Account ?? "").Trim(), @"\s+", " ").ToLowerInvariant();

    /// <summary>
    /// The description key is normalized here, but the payee and account keys are only trimmed.
    /// Callers must therefore pass keys already in NormalizeReviewPayee and NormalizeReviewAccount
    /// form, and any blank key never matches.
    /// </summary>
    public static bool MatchesCategoryVariation(Transaction transaction, string payeeKey, string descriptionKey, string accountKey, IReadOnlySet<string> incomeNames)
    {
        var normalizedPayeeKey = (payeeKey ?? "").Trim();
        var normalizedDescriptionKey = NormalizeReviewDescription(descriptionKey);
        var normalizedAccountKey = (accountKey ?? "").Trim();
        return IsCategoryVariationCandidate(transaction, incomeNames)
            && !string.IsNullOrWhiteSpace(normalizedPayeeKey)
            && !string.IsNullOrWhiteSpace(normalizedDescriptionKey)
            && !string.IsNullOrWhiteSpace(normalizedAccountKey)
            && string.Equals(NormalizeReviewPayee(transaction.Payee), normalizedPayeeKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeReviewDescription(transaction.Description), normalizedDescriptionKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeReviewAccount(transaction), normalizedAccountKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the most frequent normalized value, with ties broken alphabetically regardless of
    /// case. For {"Gas","Food","gas","Food"} both groups have two entries, so "Food" wins.
    /// Blank-only input gives "".
    /// </summary>
    private static string MostCommon(IEnumerable<string> values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(NormalizeCategoryName)
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key)
            .FirstOrDefault() ?? "";

    /// <summary>
    /// Payee and category are lowercased first, so every test below ignores case.
    /// </summary>
    private static bool LooksLikeTransferNoise(string payee, string category, decimal absAmount)
    {
        var n = (payee ?? "").ToLowerInvariant();
        var cat = (category ?? "").ToLowerInvariant();
        // Rows already in a transfer or card-payment category are never flagged, so the exclude
        // flow and suggestions skip them.
        if (cat.Contains("transfer") || cat.Contains("credit card payment")) return false;
        if (n.Contains("balance transfer")) return true;
        if (n.Contains("payment thank")) return true;
        if (n.Contains("credit card payment")) return true;
        if (n.Contains("online transfer") || n.Contains("transfer from") || n.Contains("transfer to")) return true;
        // Zelle payments count only at or above 250. Smaller ones stay
        // treated as ordinary spending.
        if (n.Contains("zelle payment") && absAmount >= 250) return true;
        // Matches "acct", an optional "#", digits, whitespace and then "on ", as in "payment to
        // acct #1234 on file".
        if (System.Text.RegularExpressions.Regex.IsMatch(n, @"acct\s*#?\s*\d+\s+on\s+")) return true;
        return false;
    }

    /// <summary>
    /// Uses the same noise test as ReasonForUncategorized, so a row's suggested action and its
    /// reason always agree.
    /// </summary>
    private static string SuggestedActionFor(Transaction t) =>
        LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount))
            ? "Exclude as transfer/payment"
            : "Choose category";

    private static string ReasonForUncategorized(Transaction t) =>
        LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount))
            ? "Likely payment or transfer. Excluding it protects the spending picture."
            : "Needs a category before it can explain spending accurately.";

    /// <summary>
    /// A blank key returns an empty list without loading anything. A non-null visible-account set
    /// narrows rows to those accounts first, and the payee then matches on its normalized key,
    /// ignoring case.
    /// </summary>
    private List<Transaction> ReviewRowsForPayee(string payeeKey)
    {
        var key = (payeeKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key)) return new List<Transaction>();
        var txs = LoadTransactions();
        var visibleIds = CurrentVisibleAccountIds();
        if (visibleIds != null) txs = txs.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        return txs.Where(t => string.Equals(NormalizePayeeSmartOrLegacy(t.Payee), key, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
