using System.Globalization;
using System.IO;

namespace ZenviVia.Services;

// Members the numbered pieces call that no piece defines, written from their callers.
public partial class DataService
{
    /// <summary>
    /// account_balances.csv text for the given snapshots, in the column order AppendAccountBalances writes,
    /// with the header row first when the text starts a file.
    /// </summary>
    private static string AccountBalanceAppendText(IEnumerable<AccountBalance> balances, bool header = true)
    {
        var sw = new StringWriter(CultureInfo.InvariantCulture);
        if (header)
            sw.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
        foreach (var b in balances)
        {
            WriteCsvRow(sw,
                b.BalanceId.ToString(CultureInfo.InvariantCulture),
                b.AccountId.ToString(CultureInfo.InvariantCulture),
                b.AsOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                b.Balance.ToString("0.00", CultureInfo.InvariantCulture),
                b.VestedBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                b.LoanOutstanding?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                b.Source,
                b.Notes);
        }
        return sw.ToString();
    }

    /// <summary>Appends balance snapshots that already carry their ids, under a write lock the caller holds; the text is
    /// exactly what ProjectedImportReviewBalanceRevisionToken projects (a header only when the file is new).</summary>
    private void AppendAccountBalancesCore(IReadOnlyList<AccountBalance> balances) =>
        AppendDataText("account_balances.csv", AccountBalanceAppendText(balances, !DataFileExists("account_balances.csv")));

    /// <summary>The operation id a reviewed import's commit gives one binding write: stable for the package, the kind of
    /// binding write and the binding, in the lowercase-hex form of the other reviewed-import operation ids.</summary>
    private static string ImportReviewOperationId(ImportReviewPackage package, string kind, string bindingId) =>
        StableLowerHex($"import-review-{kind}-v1", package.PackageId, bindingId)[..CalendarUidSecretBytes];

    /// <summary>A null visible set means every account is visible.</summary>
    private static bool IsAccountVisible(int accountId, HashSet<int>? visibleAccountIds) =>
        visibleAccountIds is null || visibleAccountIds.Contains(accountId);

    /// <summary>A budget month as stored ("yyyy-MM"), as the first day of that month.</summary>
    private static DateTime ParseBudgetMonth(string value)
    {
        if (!DateTime.TryParseExact(value, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
            throw new InvalidDataException("A budget month must be written as yyyy-MM.");
        return month;
    }

    /// <summary>The Simplifi history backfill's account lookup: exact name, then last four digits, then a unique
    /// fuzzy match, else a new account; the lookups learn each account it creates.</summary>
    private int ResolveAccountForSimplifiHistory(string simplifiName, string simplifiType, List<Account> accounts,
        Dictionary<string, int> byNameExact, Dictionary<string, int> byLast4, List<(int Id, string RealName)> nameCandidates)
    {
        var index = new SimplifiAccountIndex { accounts = accounts, byNameExact = byNameExact, byLast4 = byLast4, nameCandidates = nameCandidates };
        return ResolveSimplifiAccount(simplifiName, simplifiType, ref index);
    }
}
