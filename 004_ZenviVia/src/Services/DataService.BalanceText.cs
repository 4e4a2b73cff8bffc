using System.Globalization;

namespace ZenviVia.Services;

public partial class DataService
{
    private const string AccountBalancesHeader = "BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes";

    /// <summary>
    /// account_balances.csv text for these rows, in the column order AppendAccountBalances writes;
    /// the header line comes first only when asked for (a whole file, or the first append).
    /// </summary>
    private static string AccountBalanceAppendText(IEnumerable<AccountBalance> balances, bool header = true)
    {
        var sw = new StringWriter(CultureInfo.InvariantCulture);
        if (header) sw.WriteLine(AccountBalancesHeader);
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

    /// <summary>
    /// Appends rows whose ids are already settled, for callers that hold the data write lock; the
    /// text is exactly what ProjectedImportReviewBalanceRevisionToken projects.
    /// </summary>
    private void AppendAccountBalancesCore(IReadOnlyList<AccountBalance> balances) =>
        AppendDataText("account_balances.csv",
            AccountBalanceAppendText(balances, !DataFileExists("account_balances.csv")));
}
