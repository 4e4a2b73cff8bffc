using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// File-based data store (CSV).
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Maps older free-text income labels to the category keys; lookup ignores case, so "social
    /// security" also matches.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyLabelMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Social Security"] = "social-security",
        ["SSA (You)"] = "social-security",
        ["SSA (Spouse)"] = "social-security",
        ["Part-Time 401(k)"] = "employment",
        ["Full-Time Job A"] = "employment",
        ["Full-Time Job B"] = "employment"
    };
    /// <summary>
    /// Vehicle assets are recognized from the free-text Description only.
    /// </summary>
    private static bool IsVehicleByDescriptionOnly(BusinessAsset a)
    {
        var d = a.Description;
        // "car" must stand as a whole word (or "cars"), so words such as "card" or "carpet"
        // do not count as a vehicle.
        return !string.IsNullOrWhiteSpace(d)
               && (d.IndexOf("vehic", StringComparison.OrdinalIgnoreCase) >= 0
                   || Regex.IsMatch(d, @"\bcars?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }
    /// <summary>True when the transaction's top-level category is Bank Fees.</summary>
    public static bool IsBankFeeCategoryTransaction(Transaction t) =>
        string.Equals(t.Category.Split(':', 2)[0].Trim(), "Bank Fees", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exact, case-sensitive match against the three type strings; "rsu" or " RSU" does not count.
    /// </summary>
    private static bool IsRsu(string t) =>
        t == "RSU" || t == "Full RSU" || t == "RefreshGrant";

    /// <summary>
    /// Read on every access, so it always reflects the current CanonicalRules value.
    /// </summary>
    public static decimal MonthlySocietySurcharge => CanonicalRules.SocietySurchargeMonthly;


    public static decimal EnsureNonNegativeMoney(decimal value) => CanonicalRules.NonNegativeMoney(value);

    /// <summary>Monthly expense envelopes only: user-entered targets cannot create refunds or negative spending.
    /// Negative input defaults to 0.00; other values round to cents.</summary>
    public static decimal EnsureNonNegativeMonthlyBudgetAmount(decimal value) =>
        value < 0
            ? 0m
            : Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Matched amounts are subtracted from each tax output, and the RSU amount goes in negated; the
    /// vehicle line is a fixed 525.00 with no income share.
    /// </summary>
    private static SplitLine[] FullyAssignPayAsRsuSplit(decimal abs, decimal fedOut, decimal ssOut, decimal medOut, decimal stateOut, decimal hsaOut,
        decimal ssMatch, decimal medMatch, decimal hsaMatch, decimal rsuOut) => new[]
    {
        new SplitLine { Category = "Vehicle", Amount = 0m, ShareIncome = 0m },
        new() { Category = "HSA:Employer", Amount = 0, ShareIncome = 0 },
        new() { Category = "Payroll Taxes:S Corp Match:FICA", Amount = 0, ShareIncome = 0 },
        new() { Category = "Payroll Taxes:S Corp Match:HSA", Amount = hsaOut - hsaMatch, ShareIncome = 0 },
        new() { Category = "Payroll Taxes:S Corp Match", Amount = 0, ShareIncome = 0 },
        new() { Category = "Payroll Taxes:FICA Fed", Amount = fedOut, ShareIncome = 0.5m },
        new() { Category = "Payroll Taxes:FICA:Social Security", Amount = ssOut - ssMatch, ShareIncome = 0.5m },
        new() { Category = "Payroll Taxes:FICA:Medicare", Amount = medOut - medMatch, ShareIncome = 0.5m },
        new() { Category = "Payroll Taxes:FICA:State", Amount = stateOut, ShareIncome = 0.5m },
        new() { Category = "Family Trust:Rent", Amount = 0, ShareIncome = 0.2m },
        new() { Category = "Family Trust:Groceries", Amount = 0, ShareIncome = 0.15m },
        new() { Category = "Family Trust:Household Net", Amount = 0, ShareIncome = 0.15m },
        new() { Category = "Payroll Taxes:Self-Employment Tax:Vehicle", Amount = 525.00m, ShareIncome = 0, FixedAmount = true },
        new() { Category = "S Corp Match:W Match:RSU:Accural", Amount = -rsuOut, ShareIncome = 0 }};

}

public partial class DataService
{
    /// <summary>
    /// Only "$" is removed; parentheses or a trailing minus make Parse throw FormatException.
    /// "-$1,234.50" gives -1234.50.
    /// </summary>
    private static decimal ParseAmtToken(string s) =>
        decimal.Parse(
            s.Replace("$", "", StringComparison.Ordinal).Trim(),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture);

    public static List<NoteEntry> ParseNotes(string notes) => MerchantNoteSyntax.Parse(notes);

    public sealed class BackupEntryInfo
    {
        public string Name { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public DateTime Modified { get; set; }
        /// <summary>A sealed vault backup inside an archive directory.</summary>
        public bool IsVault { get; set; }
    }

    /// <summary>Detail from sqlite_sealed_read_detailed for DataStatus diagnostics.</summary>
    public sealed record SealedReadResult(int Exit, string Message);

    /// <summary>A supported vault's identity + active account-id range.</summary>
    public sealed record SealedVaultInfo(int Gen, int Minv, int Maxv);

}
