namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// The outflows inside <paramref name="period"/> (inclusive) on a business or personal
    /// account that a receipt check looks at, oldest first, plus the category names by id.
    /// Split transactions are judged per effective category line; on an account outside the
    /// business set only the lines that belong to business records count.
    /// </summary>
    public (IReadOnlyList<ReceiptCheckExpense> Transactions, IReadOnlyDictionary<int, string> CategoryNames) LoadReceiptCheckExpenses(BusinessReportPeriod period)
    {
        var accounts = LoadAccounts();
        var businessAccountIds = accounts.Where(CountsInBusinessHistory).Select(account => account.AccountId).ToHashSet();
        var personalAccountIds = accounts.Where(account => !IsBusinessAccountType(account.AccountType))
            .Select(account => account.AccountId).ToHashSet();
        // A repeated category id keeps the first name.
        var categories = LoadCategories().GroupBy(category => category.CategoryId)
            .ToDictionary(group => group.Key, group => group.First().Name);
        var splitsByTxId = LoadSplitsByTxId();
        var lineRules = LoadScheduleCLineRules();

        string CategoryLabel(int? categoryId) =>
            categoryId.HasValue && categories.TryGetValue(categoryId.Value, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : UncategorizedLabel;

        // Only outflows inside the inclusive period, not excluded by override, on a business
        // or personal account qualify.
        bool InWindow(LedgerTransaction transaction) =>
            transaction.Date.Date >= period.Start.Date && transaction.Date.Date <= period.End.Date
            && !transaction.ReportExclusionOverride.GetValueOrDefault()
            && transaction.Amount < 0m
            && (businessAccountIds.Contains(transaction.AccountId) || personalAccountIds.Contains(transaction.AccountId));

        ReceiptCheckExpense? ToExpense(LedgerTransaction transaction)
        {
            var lines = EffectiveCategoryLines(
                transaction.TransactionId, transaction.CategoryId.GetValueOrDefault(), transaction.Amount, splitsByTxId);
            if (!businessAccountIds.Contains(transaction.AccountId))
            {
                // Outside the business set only the business-record lines count, reported as
                // their combined share; none, or a non-negative net share, is nothing to check.
                var businessLines = lines.Where(line => LineBelongsToBusinessRecords(lineRules, false, transaction, line)).ToList();
                var businessAmount = businessLines.Sum(line => line.AmountDollars);
                if (businessLines.Count == 0 || businessAmount >= 0m)
                    return null;
                var businessCategoryIds = businessLines.Select(line => line.CategoryId).Distinct().ToList();
                int? businessCategoryId = businessCategoryIds.Count == 1 ? businessCategoryIds[0] : null;
                return new ReceiptCheckExpense(
                    transaction.TransactionId, transaction.Date.Date, transaction.Payee, Math.Abs(businessAmount),
                    businessCategoryId,
                    "Business share: " + string.Join(" + ", businessCategoryIds.Select(id => CategoryLabel(id))),
                    businessCategoryIds);
            }

            // An unsplit transaction reports its whole amount and own category, with no id list.
            if (!lines[0].IsSplit)
            {
                return new ReceiptCheckExpense(
                    transaction.TransactionId, transaction.Date.Date, transaction.Payee, Math.Abs(transaction.Amount),
                    transaction.CategoryId, CategoryLabel(transaction.CategoryId), null);
            }

            // A split whose lines share one category is labelled like a plain transaction; the
            // id list is passed either way.
            var splitCategoryIds = lines.Select(line => line.CategoryId).Distinct().ToList();
            int? uniqueCategoryId = splitCategoryIds.Count == 1 ? splitCategoryIds[0] : null;
            var label = uniqueCategoryId.HasValue
                ? CategoryLabel(uniqueCategoryId)
                : "Split: " + string.Join(" + ", splitCategoryIds.Select(id => CategoryLabel(id)));
            return new ReceiptCheckExpense(
                transaction.TransactionId, transaction.Date.Date, transaction.Payee, Math.Abs(transaction.Amount),
                uniqueCategoryId, label, splitCategoryIds);
        }

        var transactions = LoadLedgerTransactions().Where(InWindow)
            .OrderBy(transaction => transaction.Date)
            .ThenBy(transaction => transaction.TransactionId)
            .Select(ToExpense)
            .OfType<ReceiptCheckExpense>()
            .ToList();
        return (transactions, categories);
    }
}
