/*
 * Builds a business financial summary from stored accounts, balances, recurring rows and monthly
 * rows, and provides static helpers that classify category names and build SHA-256 fingerprints of
 * source records. GetBusinessSummary first turns each account into a string dictionary, then
 * parses those strings back to total assets, liabilities, recurring flows and current-year
 * figures. The fingerprint helpers work together: BuildMealsSourceRecord length-prefixes and joins
 * one record's fields, and ComputeSourceFingerprint sorts a set of such records before hashing, so
 * input order does not change the digest.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    public BusinessSummary GetBusinessSummary()
    {
        // Only open accounts whose type equals "Business", in any letter case, are kept.
        var businessAccounts = LoadAccounts().Where(a => string.Equals(a.AccountType, "Business", StringComparison.OrdinalIgnoreCase) && !a.Closed).ToList();
        // A null result means no visibility filter applies; otherwise accounts outside the
        // returned set are dropped.
        var bizVisible = CurrentVisibleAccountIds();
        if (bizVisible != null)
            businessAccounts = businessAccounts.Where(a => bizVisible.Contains(a.AccountId)).ToList();
        // Each account keeps one balance, the first of its group after ordering latest first.
        var balances = LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => OrderAccountBalancesLatestFirst(g).First());
        var accounts = new List<Dictionary<string, string>>();
        foreach (var account in businessAccounts)
        {
            // An account with no balance rows leaves balance null, which yields a Balance of "0"
            // and an empty Statement Date.
            balances.TryGetValue(account.AccountId, out var balance);
            accounts.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AccountId"] = account.AccountId.ToString(CultureInfo.InvariantCulture),
                ["Account Name"] = account.AccountName,
                ["Type"] = account.AccountSubtype,
                ["Institution"] = account.Institution,
                ["Last 4 / ID"] = account.Last4,
                ["Balance"] = balance?.Balance.ToString("0.00", CultureInfo.InvariantCulture) ?? "0",
                ["Statement Date"] = balance?.AsOfDate.ToString("yyyy-MM-dd") ?? "",
                ["Notes"] = account.Notes
            });
        }
        // Business recurring rows live in recurring.csv, distinguished by
        // their Owner column.
        var recurring = ReadCsv(PersonalRecurringFile).Where(r => RecurringRowIsBusinessOwned(r.GetValueOrDefault("Owner", ""))).ToList();
        var summary = new BusinessSummary { Accounts = accounts, Recurring = recurring, Monthly = ReadBusinessMonthlyRows() };
        foreach (var account in summary.Accounts)
        {
            // Totals are parsed back from the "0.00" strings built above, such as "1250.50".
            var balance = ParseMoney(account.GetValueOrDefault("Balance"));
            // The subtype chooses the bucket. For example, a liability account at 300 and a cash
            // account at 1000 give a NetCashPosition of 700.
            if (Account.IsBusinessLiabilitySubtype(account.GetValueOrDefault("Type", "")))
                summary.Liabilities += balance;
            else
                summary.CashAssets += balance;
        }
        summary.NetCashPosition = summary.CashAssets - summary.Liabilities;
        foreach (var row in summary.Recurring)
        {
            // Rows whose status does not count toward totals are skipped, and any type other than
            // the three named below adds nothing.
            if (!RecurringCountsTowardTotals(row.GetValueOrDefault("Status", ""))) continue;
            var monthly = ParseMoney(row.GetValueOrDefault("Monthly Equivalent"));
            var type = row.GetValueOrDefault("Type", "");
            if (type.Equals("Income", StringComparison.OrdinalIgnoreCase)) summary.RecurringRevenue += monthly;
            else if (type.Equals("Expense", StringComparison.OrdinalIgnoreCase)) summary.RecurringExpenses += monthly;
            else if (type.Equals("Variable Estimate", StringComparison.OrdinalIgnoreCase)) summary.RecurringExpenses += monthly;
        }
        summary.RecurringNet = summary.RecurringRevenue - summary.RecurringExpenses;
        // Only rows whose Month parses to the current calendar year are included, and unparseable
        // months are skipped, so YtdMonths counts included rows rather than calendar months.
        var year = DateTime.Today.Year;
        foreach (var row in summary.Monthly)
        {
            if (!DateTime.TryParse(row.GetValueOrDefault("Month", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)) continue;
            if (month.Year != year) continue;
            summary.YtdRevenue += ParseMoney(row.GetValueOrDefault("Revenue"));
            summary.YtdExpenses += ParseMoney(row.GetValueOrDefault("Expenses"));
            // YtdNet sums the stored margin column rather than computing revenue minus expenses.
            summary.YtdNet += ParseMoney(row.GetValueOrDefault("Net Cash Margin"));
            summary.YtdMonths++;
        }
        return summary;
    }

    /// <summary>
    /// Matching uses the NormalizeForMatch form of the name, with null treated as empty, and any
    /// unlisted form returns None.
    /// </summary>
    public static OwnerEquityFlow ClassifyOwnerEquityCategory(string? categoryName) => NormalizeForMatch(categoryName ?? "") switch
    {
        "ownerdraw" or "ownerdraws" or "ownersdraw" or "ownersdraws" or "ownerwithdrawal" or "ownerwithdrawals" or "ownerswithdrawal" or "ownerswithdrawals" => OwnerEquityFlow.Draw,
        "ownercontribution" or "ownercontributions" or "ownerscontribution" or "ownerscontributions" => OwnerEquityFlow.Contribution,
        _ => OwnerEquityFlow.None
    };

    /// <summary>
    /// Null is treated as empty, and only the listed normalized forms count as transfers.
    /// </summary>
    public static bool IsTransferCategory(string? categoryName) => NormalizeForMatch(categoryName ?? "") switch
    {
        "openingbalance" or "openingbalances" or "transfer" or "transfers" or "balanceadjustment" or "balanceadjustments" or "creditcardpayment" or "creditcardpayments" or "transfercreditcardpayment" => true,
        _ => false
    };

    private static string FingerprintField(string? value)
    {
        value ??= "";
        // The UTF-8 byte count prefixes the value, so "ab" becomes "2:ab" and a "|" inside a value
        // still has a known extent after joining.
        return $"{Encoding.UTF8.GetByteCount(value)}:{value}";
    }

    private static string ComputeSourceFingerprint(IEnumerable<string> records)
    {
        // The ordinal sort makes the digest independent of the order of the input records.
        var payload = string.Join("\n", records.Order(StringComparer.Ordinal));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    private static string BuildMealsSourceRecord(
        IReadOnlyDictionary<string, string> transaction,
        DateTime date,
        int accountId,
        decimal amount,
        int categoryId,
        string categoryName,
        bool includeDate)
    {
        var fields = new List<string>
        {
            transaction.GetValueOrDefault("TransactionId") ?? ""
        };
        if (includeDate)
            fields.Add(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The "G29" format drops trailing zeros, so 12.50 and 12.5 produce the same field "12.5".
        fields.AddRange(
        [
            accountId.ToString(CultureInfo.InvariantCulture),
            amount.ToString("G29", CultureInfo.InvariantCulture),
            categoryId.ToString(CultureInfo.InvariantCulture),
            categoryName,
            transaction.GetValueOrDefault("Description") ?? "",
            transaction.GetValueOrDefault("Payee") ?? "",
            transaction.GetValueOrDefault("Subcategory") ?? "",
            transaction.GetValueOrDefault("Tags") ?? "",
            transaction.GetValueOrDefault("Source") ?? "",
            transaction.GetValueOrDefault("Notes") ?? "",
            transaction.GetValueOrDefault("CategorySource") ?? ""
        ]);
        // Every field, including the optional date, is length-prefixed before being joined with
        // "|".
        return string.Join("|", fields.Select(FingerprintField));
    }

}
