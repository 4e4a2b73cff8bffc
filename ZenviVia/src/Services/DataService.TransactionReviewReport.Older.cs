/*
 * Builds a transaction review report for one partner scope, and applies two cleanup actions that
 * check against that report before writing. GetTransactionReviewReport loads transactions and
 * keeps only the accounts the effective partner can see. It then fills counts, a category-source
 * mix and several capped payee rollups, scores the result and picks a next step. Each cleanup
 * method first rebuilds the report with default arguments and requires the requested payee to
 * still appear in the matching rollup. It then re-filters that payee's rows with the same
 * predicates the rollup used and writes category or source changes. Both cleanup methods refuse
 * partner-scoped requests.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.App.Models;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;

namespace ZenviVia.Services;

public partial class DataService
{
    public TransactionReviewReport GetTransactionReviewReport(string? partnerShortName = null, DateTime? asOf = null)
    {
        // The partner is resolved first so the pulse, the account filter and the report all use
        // the same scope; asOf is cut to its date and defaults to today.
        partnerShortName = EffectivePartner(partnerShortName);
        var today = (asOf ?? DateTime.Today).Date;
        var report = new TransactionReviewReport
        {
            AsOf = today,
            Pulse = GetTransactionPulse(today, partnerShortName)
        };

        // A null visibleIds set means no account filter applies, so every loaded transaction stays
        // in the report.
        var txs = LoadTransactions();
        var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
        if (visibleIds != null)
        {
            txs = txs.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        }
        report.TotalTransactions = txs.Count;
        // With no transactions the method returns early with a score of 0 and an import prompt.
        // Dates and rollups keep their defaults, but area confidences are still built so callers
        // always receive them.
        if (txs.Count == 0)
        {
            report.QualityScore = 0;
            report.QualityLabel = "Needs transaction history";
            report.NextStepTitle = "Import transactions";
            report.NextStepBody = "Bring in one recent export so BrimeMex can start showing where the money goes.";
            report.NextStepHref = "/Import";
            report.AreaConfidences = BuildAreaConfidences(report, today);
            return report;
        }

        // Income category names compare case-insensitively and are used to keep income rows out of
        // drift and spending rollups.
        var incomeNames = LoadCategories()
            .Where(c => c.IsIncome)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        report.OldestTransaction = txs.Min(t => t.Date);
        report.NewestTransaction = txs.Max(t => t.Date);
        report.TransactionsNeedingReview = txs.Count(NeedsCategoryReview);
        report.UncategorizedTransactions = txs.Count(IsUncategorized);
		// Absolute amounts are summed, so a -40 charge and a +15 refund that are both
		// uncategorized count as 55.
		report.UncategorizedDollars = txs.Where(IsUncategorized).Sum(t => Math.Abs(t.Amount));
        // Only an Exclusion of "yes", in any letter case, counts as excluded; any other value,
        // including blank, counts as included.
        report.ExcludedTransactions = txs.Count(t => string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase));
        report.RuleBackedTransactions = txs.Count(t => IsSource(t, "rule", "manual", "ai", "heuristic"));
        report.ImportSourcedTransactions = txs.Count(t => IsSource(t, "import"));
        report.UnsourcedTransactions = txs.Count(t => string.IsNullOrWhiteSpace(t.CategorySource));
        // The source key is trimmed and lowercased and a blank one becomes "unsourced", so "
        // Import" and "import" share one slice. Slices are ordered by row count, largest first.
        report.SourceMix = txs
            .GroupBy(t => string.IsNullOrWhiteSpace(t.CategorySource) ? "unsourced" : t.CategorySource.Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new CategorySourceSlice
            {
                Source = g.Key,
                Count = g.Count(),
                Dollars = g.Sum(t => Math.Abs(t.Amount))
            })
            .OrderByDescending(s => s.Count)
            .ToList();

        // Uncategorized rows are grouped by normalized payee, and groups with a blank key are
        // dropped. The top 12 by absolute dollars are kept. The suggested action and reason come
        // from each group's first row only.
        report.UncategorizedPayees = txs
            .Where(IsUncategorized)
            .GroupBy(t => NormalizePayeeSmartOrLegacy(t.Payee), StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key))
            .Select(g => new ReviewPayeeRollup
            {
                PayeeKey = g.Key,
                DisplayPayee = MostRecentPayee(g),
                Count = g.Count(),
                AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                LatestDate = g.Max(t => t.Date),
                CurrentCategory = "Uncategorized",
                SuggestedAction = SuggestedActionFor(g.First()),
                ActionHref = "/Uncategorized",
                Reason = ReasonForUncategorized(g.First())
            })
            .OrderByDescending(p => p.AbsTotal)
            .Take(12)
            .ToList();

        // Transfer candidates are non-split, categorized, non-excluded rows that
        // LooksLikeTransferNoise flags from their payee, category and absolute amount. At most 10
        // payees are kept, and each link searches for the most recent payee text, escaped for a
        // query string.
        report.TransferCandidates = txs
            .Where(t => !t.IsSplit)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => LooksLikeTransferNoise(t.Payee, t.Category, Math.Abs(t.Amount)))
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
                SuggestedAction = "Check exclude/transfer",
                ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(MostRecentPayee(g)),
                Reason = "Looks like a payment or transfer that may be inflating spending."
            })
            .OrderByDescending(p => p.AbsTotal)
            .Take(10)
            .ToList();

        // A payee drifts when its non-income, categorized, non-split, non-excluded rows carry more
        // than one distinct normalized category. Rows in "Groceries" and "Dining" qualify; rows
        // only in "Groceries" do not.
        report.CategoryDriftPayees = txs
            .Where(t => !t.IsSplit)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => !IsIncomeCategory(t.Category, incomeNames))
            .GroupBy(t => NormalizePayeeSmartOrLegacy(t.Payee), StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key))
            .Select(g => new
            {
                Group = g,
                Categories = g.Select(t => NormalizeCategoryName(t.Category)).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            })
            .Where(x => x.Categories.Count > 1)
            .Select(x => new CategoryDriftRollup
            {
                PayeeKey = x.Group.Key,
                DisplayPayee = MostRecentPayee(x.Group),
                Count = x.Group.Count(),
                AbsTotal = x.Group.Sum(t => Math.Abs(t.Amount)),
                LatestDate = x.Group.Max(t => t.Date),
                CurrentCategory = MostCommon(x.Group.Select(t => t.Category)),
                Categories = x.Categories.OrderByDescending(c => x.Group.Where(t => NormalizeCategoryName(t.Category).Equals(c, StringComparison.OrdinalIgnoreCase)).Sum(t => Math.Abs(t.Amount))).Take(5).ToList(),
                ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(MostRecentPayee(x.Group))
            })
            .OrderByDescending(p => p.AbsTotal)
            .Take(10)
            .ToList();

        // Spot checks group imported outflows (negative amounts) by payee and category together. A
        // payee imported under two categories can therefore produce two entries. The top 8 by
        // absolute dollars are kept.
        report.ImportSpotChecks = txs
            .Where(t => !t.IsSplit)
            .Where(t => IsSource(t, "import"))
            .Where(t => !IsUncategorized(t))
            .Where(t => t.Amount < 0m)
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .GroupBy(t => new
            {
                PayeeKey = NormalizePayeeSmartOrLegacy(t.Payee),
                CategoryKey = NormalizeCategoryName(t.Category)
            })
            .Where(g => !string.IsNullOrWhiteSpace(g.Key.PayeeKey) && !string.IsNullOrWhiteSpace(g.Key.CategoryKey))
            .Select(g => new ReviewPayeeRollup
            {
                PayeeKey = g.Key.PayeeKey,
                CategoryKey = g.Key.CategoryKey,
                DisplayPayee = MostRecentPayee(g),
                Count = g.Count(),
                AbsTotal = g.Sum(t => Math.Abs(t.Amount)),
                LatestDate = g.Max(t => t.Date),
                CurrentCategory = g.Key.CategoryKey,
                SuggestedAction = "Spot-check imported category",
                ActionHref = "/Transactions?Q=" + Uri.EscapeDataString(MostRecentPayee(g)),
                Reason = "Imported categories are useful starters, but these high-dollar rows deserve a quick look."
            })
            .OrderByDescending(p => p.AbsTotal)
            .Take(8)
            .ToList();

        report.TopSpendingCategories = BuildTopSpendingCategories(txs, incomeNames);
        report.TopMerchants = BuildTopSpendingMerchants(txs, incomeNames);
        // The recurring review uses the DetectRecurring result over the same partner-filtered
        // rows, dated against the report day.
        report.Recurring = BuildRecurringReview(DetectRecurring(txs, 3, 0.15m), today);
        // The score is computed after every rollup because it reads the finished report. The
        // thresholds map 92 to "Planning-grade", 80 to "Trustworthy with light review" and 54 to
        // "Needs review before charts can be trusted".
        report.QualityScore = CalculateTransactionQualityScore(report);
        report.QualityLabel = report.QualityScore >= 90 ? "Planning-grade"
            : report.QualityScore >= 75 ? "Trustworthy with light review"
            : report.QualityScore >= 55 ? "Useful, but needs cleanup"
            : "Needs review before charts can be trusted";
        // The next step is chosen after the score and label are set, and before area confidences,
        // which receive the completed report.
        SetNextStep(report);
        report.AreaConfidences = BuildAreaConfidences(report, today);
        return report;
    }

    public TransactionReviewResolutionResult ResolveTransactionReviewCategoryDrift(string payeeKey, int categoryId)
    {
        // Cleanup writes are refused when the request is scoped to a partner.
        if (IsRequestScopedToPartner)
            return TransactionReviewResolutionResult.Failed("Transaction cleanup is holder-only.");

        var key = (payeeKey ?? "").Trim();
        // A blank payee key or a categoryId of zero or less fails before any data is loaded.
        if (string.IsNullOrWhiteSpace(key) || categoryId <= 0)
            return TransactionReviewResolutionResult.Failed("Choose a merchant and category.");

        var categories = LoadCategories();
        var target = categories.FirstOrDefault(c => c.CategoryId == categoryId);
        // The target must exist, must not be an income category, and must not be named
        // "Uncategorized" in any letter case.
        if (target == null || target.IsIncome || string.Equals(target.Name, "Uncategorized", StringComparison.OrdinalIgnoreCase))
            return TransactionReviewResolutionResult.Failed("Choose a spending category.");

        // The report is rebuilt with default arguments, so the payee must still be among the top
        // 10 drift payees under the default scope and today's date.
        var report = GetTransactionReviewReport();
        var payee = report.CategoryDriftPayees.FirstOrDefault(p => string.Equals(p.PayeeKey, key, StringComparison.OrdinalIgnoreCase));
        if (payee == null)
            return TransactionReviewResolutionResult.Failed("That merchant no longer appears in category drift.");

        var incomeNames = categories
            .Where(c => c.IsIncome)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // These are the same filters the drift rollup applies, so only rows that made the payee
        // drift are recategorized.
        var rows = ReviewRowsForPayee(key)
            .Where(t => !t.IsSplit)
            .Where(t => !IsUncategorized(t))
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => !IsIncomeCategory(t.Category, incomeNames))
            .ToList();
        // Only positive ledger ids are kept, and duplicates are removed. Each id maps once to the
        // target category, which keeps the dictionary keys unique.
        var rowCategoryUpdates = rows
            .Where(t => t.LedgerTransactionId > 0)
            .Select(t => t.LedgerTransactionId)
            .Distinct()
            .ToDictionary(id => id, _ => target.CategoryId);

        // Updates are tagged "manual", and the payee rule is written only when at least one row
        // actually changed.
        var updated = UpdateLedgerTransactionCategories(rowCategoryUpdates, "manual");
        if (updated > 0)
            UpsertPayeeRule(key, target.CategoryId);

        // AbsTotal sums every filtered row, including rows without a positive ledger id that were
        // not sent for update. An empty FailureMessage signals success.
        return new TransactionReviewResolutionResult
        {
            DisplayPayee = payee.DisplayPayee,
            CategoryName = target.Name,
            UpdatedRows = updated,
            AbsTotal = rows.Sum(t => Math.Abs(t.Amount)),
            FailureMessage = updated > 0 ? "" : "No matching rows changed."
        };
    }

    public TransactionReviewResolutionResult ConfirmTransactionReviewImportLabel(string payeeKey, string categoryKey)
    {
        if (IsRequestScopedToPartner)
            return TransactionReviewResolutionResult.Failed("Transaction cleanup is holder-only.");

        var key = (payeeKey ?? "").Trim();
        // The category key is normalized the same way as the spot-check grouping key, so the two
        // can be compared directly.
        var category = NormalizeCategoryName(categoryKey);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(category))
            return TransactionReviewResolutionResult.Failed("Choose a merchant and category to confirm.");

        // The payee key and the category key must both match an entry in the current spot-check
        // list.
        var report = GetTransactionReviewReport();
        var spotCheck = report.ImportSpotChecks.FirstOrDefault(p =>
            string.Equals(p.PayeeKey, key, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(p.CategoryKey, category, StringComparison.OrdinalIgnoreCase));
        if (spotCheck == null)
            return TransactionReviewResolutionResult.Failed("That merchant no longer needs an imported-label spot check.");

        // These filters mirror the spot-check rollup and also restrict rows to the confirmed
        // category.
        var rows = ReviewRowsForPayee(key)
            .Where(t => !t.IsSplit)
            .Where(t => IsSource(t, "import"))
            .Where(t => !IsUncategorized(t))
            .Where(t => string.Equals(NormalizeCategoryName(t.Category), category, StringComparison.OrdinalIgnoreCase))
            .Where(t => t.Amount < 0m)
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only the category source is changed to "manual"; the category itself stays as it was.
        // All of the rows' ledger ids are passed as they are.
        var updated = UpdateLedgerTransactionReviewMetadata(rows.Select(t => t.LedgerTransactionId), categorySource: "manual");
        // CategoryName reports the spot check's normalized category key, not a looked-up category
        // name.
        return new TransactionReviewResolutionResult
        {
            DisplayPayee = spotCheck.DisplayPayee,
            CategoryName = spotCheck.CurrentCategory,
            UpdatedRows = updated,
            AbsTotal = rows.Sum(t => Math.Abs(t.Amount)),
            FailureMessage = updated > 0 ? "" : "No imported rows changed."
        };
    }
}
