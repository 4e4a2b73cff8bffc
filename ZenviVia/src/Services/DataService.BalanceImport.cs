namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// What appending these imported balances would do: a row whose account, date and balance
    /// already stand in the balance history, or earlier in the same batch, is a duplicate and is
    /// skipped. IsDuplicate has one flag per incoming row, in order.
    /// </summary>
    public AccountBalanceImportReview PreviewAccountBalancesForImportDetailed(IEnumerable<AccountBalance> balances)
    {
        var seen = LoadAccountBalances()
            .Select(balance => (balance.AccountId, balance.AsOfDate.Date, balance.Balance))
            .ToHashSet();
        var isDuplicate = balances
            .Select(balance => !seen.Add((balance.AccountId, balance.AsOfDate.Date, balance.Balance)))
            .ToList();
        return new AccountBalanceImportReview(isDuplicate.Count(duplicate => !duplicate), isDuplicate.Count(duplicate => duplicate), isDuplicate);
    }

    public (int Written, int Skipped) PreviewAccountBalancesForImport(IEnumerable<AccountBalance> balances)
    {
        var review = PreviewAccountBalancesForImportDetailed(balances);
        return (review.Added, review.Skipped);
    }

    /// <summary>Appends the imported balances that are not duplicates (see the preview) under one write lock.</summary>
    public (int Written, int Skipped) AppendAccountBalancesForImport(IEnumerable<AccountBalance> balances)
    {
        var incoming = balances.ToList();
        return WithDataWriteLock(() =>
        {
            var review = PreviewAccountBalancesForImportDetailed(incoming);
            var fresh = incoming.Where((_, index) => !review.IsDuplicate[index]).ToList();
            if (fresh.Count != 0)
                AppendAccountBalances(fresh);
            return (review.Added, review.Skipped);
        });
    }
}
