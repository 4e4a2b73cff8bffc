/*
 * Builds three things from stored data: a monthly income or expense summary per category, a
 * net-worth receipt, and a CSV registry of OFX source bindings. Each binding ties a binding id to
 * an account id, a source account key and an optional institution key. The summary filters
 * transactions, adds them up by scope, category and month, then works out statistics for each
 * category. The receipt turns account and card rows into signed lines and totals them beside the
 * headline figure. Each registry read checks the header and every row and throws if either is
 * malformed; each write removes duplicates and sorts before replacing the whole file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZenviVia.Core;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// The lookback window is anchored on the month of the latest remaining transaction, not on
    /// today. If that transaction falls mid-March and monthsLookback is 24, asOfMonth is 1 March
    /// and startMonth is 1 April two years earlier. A monthsLookback of 1 keeps only the latest
    /// month; 0 puts startMonth a month after the data, so every row is skipped.
    /// </summary>
    public CategorySummary BuildSummaryFromTransactions(string type, int monthsLookback = 24,
        string? partnerShortName = null, bool netAmounts = false, DateTime? asOf = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var summary = new CategorySummary();
        bool wantIncome = string.Equals(type, "Income", StringComparison.OrdinalIgnoreCase);
        var allTx = LoadTransactions();
        // Only calendar days are compared, so a transaction at any time on the asOf day is kept.
        if (asOf.HasValue)
        {
            allTx = allTx.Where(t => t.Date.Date <= asOf.Value.Date).ToList();
        }

        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            // A null set means no visibility restriction applies, so every account stays in.
            if (visibleIds is not null)
            {
                allTx = allTx.Where(t => visibleIds.Contains(t.AccountId)).ToList();
            }
        }

        // Transfers never count toward either summary.
        allTx = allTx.Where(t => !IsTransferLike(t)).ToList();

        // With nothing left, the caller gets an empty summary with no months, rows or categories.
        if (allTx.Count == 0)
        {
            return summary;
        }

        DateTime maxDate = allTx.Max(t => t.Date);
        var asOfMonth = new DateTime(maxDate.Year, maxDate.Month, 1);
        DateTime startMonth = asOfMonth.AddMonths(-(monthsLookback - 1));

        // Totals keyed by (scope, category, month), accumulated during the scan
        // instead of keeping one row per transaction.
        var monthlyCategoryTotals =
            new Dictionary<(string Bp, string Category, DateTime Month), decimal>();
        // Names are matched without regard to case, the same way the prefix checks below match.
        var incomeCategoryNames = new HashSet<string>(
            LoadCategories().Where(c => c.IsIncome).Select(c => c.Name),
            StringComparer.OrdinalIgnoreCase);

        // Uncategorized inflows are totalled separately from the category rows.
        var uncategorizedMonthlyTotals = new Dictionary<(string Bp, DateTime Month), decimal>();

        foreach (var tx in allTx)
        {
            // startMonth is the first day of a month, so the whole starting month is included.
            if (tx.Date < startMonth)
            {
                continue;
            }

            // Any usage other than "Personal", including a blank one, is counted as Business.
            string bp = string.Equals(tx.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
                ? "Personal"
                : "Business";

            // This check comes before the income/expense split, so uncategorized inflows never
            // reach Rows for either type. They also never move LatestContributingDate or
            // LatestDateByScope.
            if (IsUncategorizedInflow(tx))
            {
                // Gate before accumulating so covered transactions are
                // skipped entirely.
                if (IsExcludedFromSummary(tx, false))
                {
                    continue;
                }

                var udKey = (bp, new DateTime(tx.Date.Year, tx.Date.Month, 1));
                uncategorizedMonthlyTotals[udKey] =
                    uncategorizedMonthlyTotals.GetValueOrDefault(udKey) + tx.Amount;
                continue;
            }

            // A category counts as income if it is a known income category or if its name starts
            // with one of the two income prefixes. Everything else is an expense.
            bool isIncome = incomeCategoryNames.Contains(tx.Category)
                            || tx.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
                            || tx.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);

            if (wantIncome != isIncome)
            {
                continue;
            }

            // Gate before accumulating so covered transactions are skipped
            // entirely (no row, no date, no month).
            if (IsExcludedFromSummary(tx, wantIncome))
            {
                continue;
            }

            // These dates come only from transactions that passed every gate, so excluded or
            // out-of-window items never advance them.
            if (summary.LatestContributingDate is null || tx.Date > summary.LatestContributingDate)
            {
                summary.LatestContributingDate = tx.Date;
            }

            if (!summary.LatestDateByScope.TryGetValue(bp, out var scopeDate) || tx.Date > scopeDate)
            {
                summary.LatestDateByScope[bp] = tx.Date;
            }

            // Normalize "Parent:Sub" to "Parent: Sub" so both spellings group together.
            string cat = IsUncategorized(tx)
                ? UncategorizedLabel
                : Regex.Replace(tx.Category, @":(\S)", ": $1");

            // If the key is new, TryGetValue leaves accumulated at zero, so the first amount
            // simply starts the total.
            var accumKey = (bp, cat, new DateTime(tx.Date.Year, tx.Date.Month, 1));
            monthlyCategoryTotals.TryGetValue(accumKey, out var accumulated);
            monthlyCategoryTotals[accumKey] = accumulated + tx.Amount;
        }

        // One CategoryRow per (scope, category, month) total.
        foreach (var (key, amount) in monthlyCategoryTotals)
        {
            var (bp, cat, month) = key;
            summary.Rows.Add(new CategoryRow
            {
                Type = type,
                BusinessPersonal = bp,
                Category = cat,
                Month = month,
                Amount = amount
            });
        }

        // Uncategorized rows are ordered by month. The category rows above follow dictionary
        // enumeration order, which is not guaranteed to be sorted.
        foreach (var ((bp, month), amount) in uncategorizedMonthlyTotals.OrderBy(kv => kv.Key.Month))
        {
            summary.UncategorizedInflows.Add(new CategoryRow
            {
                Type = "UncategorizedInflow",
                BusinessPersonal = bp,
                Category = UncategorizedLabel,
                Month = month,
                Amount = amount
            });
        }

        // Months come only from category rows. A month that holds only uncategorized inflows does
        // not appear here.
        summary.Months = summary.Rows.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();

        foreach (var grp in summary.Rows.GroupBy(r => (r.BusinessPersonal, r.Category)))
        {
            var stats = new CategoryStats { BusinessPersonal = grp.Key.BusinessPersonal, Category = grp.Key.Category };
            foreach (var row in grp)
            {
                // With netAmounts, income keeps its sign and expense totals are negated; otherwise
                // the absolute value is used. Example: an expense month totalling -120 gives 120
                // either way, while one totalling +30 gives -30 net but 30 absolute.
                stats.Amounts[row.Month] = netAmounts
                    ? (wantIncome ? row.Amount : -row.Amount)
                    : Math.Abs(row.Amount);
            }

            // In absolute mode, months that total exactly zero are left out of the statistics.
            // Months 100, 0 and 200 give a mean of 150 over 2 months.
            var values = stats.Amounts.Values.Where(v => netAmounts || v > 0m).ToList();
            if (values.Count > 0)
            {
                stats.Mean = values.Average();
                // This is the population variance, divided by the count and not by count minus
                // one. For 100 and 200 the mean is 150, the variance 2500 and StdDev 50.
                decimal variance = values.Average(v => (v - stats.Mean) * (v - stats.Mean));
                stats.StdDev = (decimal)Math.Sqrt((double)variance);
                stats.Max = values.Max();
                stats.Min = values.Min();
                stats.Total = values.Sum();
                stats.CountMonths = values.Count;
            }

            // Keys look like "Business::Groceries", so the same category name under both scopes
            // stays separate.
            summary.Categories[$"{grp.Key.BusinessPersonal}::{grp.Key.Category}"] = stats;
        }

        return summary;
    }

    private static bool IsTransferLike(Transaction tx) => TransactionRegisterFilter.IsTransferLike(tx);

    /// <summary>
    /// Each counted account and each positive card balance becomes one signed line. The totals are
    /// rebuilt from those lines, and the headline is computed separately from the summary totals.
    /// Whether the two match is left to the caller.
    /// </summary>
    public NetWorthTieOut BuildNetWorthTieOut(AccountsSummary accounts, CreditCardSummary cards)
    {
        var lines = new List<NetWorthTieOutLine>();

        // Accounts: carried with their type and balance so the receipt groups
        // them the way the headline does.
        foreach (var acct in accounts.Rows)
        {
            string type = acct.GetValueOrDefault("Type", "");
            // Rows whose type fails CountsTowardNetWorth add no line and no count.
            if (!CountsTowardNetWorth(type))
            {
                continue;
            }

            string balanceText = acct.GetValueOrDefault("Balance", "");
            decimal balance = ParseMoney(balanceText);
            bool isLoan = type.StartsWith("Loan", StringComparison.OrdinalIgnoreCase);
            // Loan is tested first, so a type starting with "Loan" is never filed under another
            // group. Any type without a known prefix falls to Liquid.
            var group = isLoan ? TieOutGroup.Loan
                      : type.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase) ? TieOutGroup.RealEstate
                      : type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase) ? TieOutGroup.Retirement
                      : TieOutGroup.Liquid;

            // A balance priced from holdings is a computed value, not an
            // entered reading, so it is marked "priced".
            string balanceSource = acct.GetValueOrDefault("BalanceSource", "");
            // Only the exact value "holdings" is marked priced. Every other row is classified from
            // its entry source.
            string source = balanceSource == "holdings"
                ? "priced"
                : ProvenanceBadge.ClassifySource(
                    acct.GetValueOrDefault("BalanceEntrySource", ""));

            lines.Add(new NetWorthTieOutLine
            {
                Label = FirstNonEmpty(acct.GetValueOrDefault("Account Name"), "(unnamed account)"),
                Group = group,
                // A loan's stored balance is the amount owed, signed positive by
                // convention; the net-worth formula subtracts it, so it carries the
                // minus here and in LiabilitiesTotal.
                Signed = isLoan ? -Math.Abs(balance) : balance,
                IsLiability = isLoan,
                Detail = BuildAccountDetail(acct),
                Source = source,
                AsOf = ParseDate(acct.GetValueOrDefault("Statement Date")),
                MissingReading = string.IsNullOrWhiteSpace(balanceText)
            });
        }

        // Cards: only positive balances count.
        foreach (var card in cards.Cards)
        {
            // Only positive balances make a line. A zero or credit balance (negative) is skipped,
            // so it neither adds nor subtracts.
            decimal amount = ParseMoney(card.GetValueOrDefault("Current Balance"));
            if (amount <= 0m)
            {
                continue;
            }

            lines.Add(new NetWorthTieOutLine
            {
                Label = FirstNonEmpty(
                    card.GetValueOrDefault("Card Name"),
                    card.GetValueOrDefault("Issuer"),
                    "Credit card"),
                Group = TieOutGroup.CreditCard,
                Signed = -amount,
                IsLiability = true,
                Detail = BuildCardDetail(card),
                Source = "manual",
                AsOf = ParseDate(card.GetValueOrDefault("Statement Date"))
            });
        }

        // Liabilities are stored as negative Signed values, so negating their sum gives a positive
        // total. Example: assets 10,000, a loan at -3,000 and a card at -500 give liabilities of
        // 3,500 and a total of 6,500.
        decimal assetsTotal = lines.Where(l => !l.IsLiability).Sum(l => l.Signed);
        decimal liabilitiesTotal = -lines.Where(l => l.IsLiability).Sum(l => l.Signed);
        decimal total = assetsTotal - liabilitiesTotal;

        // The same number the accounts page headline prints, so the receipt
        // can be checked against it.
        decimal headline = accounts.LiquidTotal + accounts.RetirementTotal
                         + accounts.RealEstateTotal - accounts.LoanTotal
                         - cards.TotalBalance;

        return new NetWorthTieOut
        {
            Lines = lines,
            AssetsTotal = assetsTotal,
            LiabilitiesTotal = liabilitiesTotal,
            Total = total,
            Headline = headline,
            AssetCount = lines.Count(l => !l.IsLiability),
            LiabilityCount = lines.Count(l => l.IsLiability)
        };
    }

    /// <summary>
    /// Joins the parts that pass Meaningful with " · ". An institution plus last digits 1234 gives
    /// "Institution · …1234"; if no part qualifies, the result is an empty string.
    /// </summary>
    private static string BuildAccountDetail(IReadOnlyDictionary<string, string> r)
    {
        var parts = new List<string>(3);
        if (Meaningful(r.GetValueOrDefault("Institution"), out var inst)) parts.Add(inst);
        if (Meaningful(r.GetValueOrDefault("Last 4 / ID"), out var last4)) parts.Add("…" + last4);
        if (Meaningful(r.GetValueOrDefault("HoldingsHint"), out var hint)) parts.Add(hint);
        return string.Join(" · ", parts);
    }

    private static string BuildCardDetail(IReadOnlyDictionary<string, string> c)
    {
        var parts = new List<string>(2);
        // The issuer is used when present; otherwise the institution is tried.
        if (Meaningful(FirstNonEmpty(c.GetValueOrDefault("Issuer"), c.GetValueOrDefault("Institution")), out var issuer)) parts.Add(issuer);
        if (Meaningful(c.GetValueOrDefault("Last 4"), out var last4)) parts.Add("…" + last4);
        if (Meaningful(c.GetValueOrDefault("Owner"), out var owner)) parts.Add(owner);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Treats null, blank and the common placeholder spellings (N/A, n/a and the three dash forms)
    /// as absent. The trimmed text comes back through the out parameter for the caller to use.
    /// </summary>
    private static bool Meaningful(string? value, out string trimmed)
    {
        trimmed = (value ?? "").Trim();
        return trimmed.Length > 0 && trimmed != "N/A" && trimmed != "n/a" && trimmed != "—" && trimmed != "–" && trimmed != "-";
    }

    /// <summary>
    /// Returns each distinct binding id recorded for this account and source key, sorted ordinally.
    /// It can still throw if the registry file is malformed, because it reads through
    /// ReadOfxSourceBindings.
    /// </summary>
    public IReadOnlyList<string> LoadOfxSourceBindingIds(int accountId, string sourceAccountKey)
    {
        if (accountId <= 0 || !IsLowerHex(sourceAccountKey, Sha256HexLength))
        {
            // Preview callers may probe before the key exists; without it
            // nothing is returned.
            return Array.Empty<string>();
        }

        return ReadOfxSourceBindings()
            .Where(binding => binding.AccountId == accountId
                && string.Equals(binding.SourceAccountKey, sourceAccountKey, StringComparison.Ordinal))
            .Select(binding => binding.BindingId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
    }

    // Every distinct (binding id, account, institution) recorded for a
    // source account key.
    public IReadOnlyList<OfxSourceBindingInfo> LoadOfxSourceBindings(string sourceAccountKey)
    {
        // A key that is not lowercase hex of the expected length returns empty rather than
        // throwing.
        if (!IsLowerHex(sourceAccountKey, Sha256HexLength))
        {
            return Array.Empty<OfxSourceBindingInfo>();
        }

        return ReadOfxSourceBindings()
            .Where(binding => string.Equals(binding.SourceAccountKey, sourceAccountKey, StringComparison.Ordinal))
            .Select(binding => new OfxSourceBindingInfo(binding.BindingId, binding.AccountId, binding.InstitutionKey))
            .Distinct()
            .OrderBy(binding => binding.AccountId)
            .ThenBy(binding => binding.BindingId, StringComparer.Ordinal)
            .ThenBy(binding => binding.InstitutionKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Checks every argument before taking the data write lock. An empty institution key is
    /// allowed; a non-empty one must be lowercase hex of the expected length.
    /// </summary>
    public void SaveOfxSourceBinding(int accountId, string sourceAccountKey, string bindingId,
        string institutionKey = "")
    {
        if (accountId <= 0
            || !IsLowerHex(sourceAccountKey, Sha256HexLength)
            || !IsLowerHex(bindingId, CalendarUidSecretBytes)
            || (institutionKey.Length > 0 && !IsLowerHex(institutionKey, Sha256HexLength)))
        {
            throw new InvalidDataException("The staged OFX source binding is invalid.");
        }

        WithDataWriteLock(() => SaveOfxSourceBindingCore(
            new OfxSourceBinding(bindingId, accountId, sourceAccountKey, institutionKey)));
    }

    /// <summary>
    /// Saving the exact same binding again does nothing. Reusing its id for any other account,
    /// source key or institution throws, so one id can never name two different sources through
    /// this path.
    /// </summary>
    private void SaveOfxSourceBindingCore(OfxSourceBinding planned)
    {
        var bindings = ReadOfxSourceBindings();
        var existing = bindings
            .Where(binding => string.Equals(
                binding.BindingId,
                planned.BindingId,
                StringComparison.Ordinal))
            .ToArray();
        if (existing.Length != 0)
        {
            // Equality here compares all four fields. More than one existing row with this id
            // always throws, even if one of them matches.
            if (existing.Length == 1 && existing[0] == planned)
            {
                return;
            }
            throw new InvalidOperationException(
                "The reviewed OFX source binding id already names different source evidence.");
        }
        bindings.Add(planned);
        RewriteOfxSourceBindings(bindings);
    }

    /// <summary>
    /// Removes only a row equal in all four fields and reports whether one was found. The file is
    /// rewritten only when something was actually removed.
    /// </summary>
    private bool RemoveExactOfxSourceBindingCore(OfxSourceBinding expected)
    {
        if (!DataFileExists(OfxSourceBindingsFile))
        {
            return false;
        }
        var bindings = ReadOfxSourceBindings();
        if (!bindings.Remove(expected))
        {
            return false;
        }
        RewriteOfxSourceBindings(bindings);
        return true;
    }

    /// <summary>
    /// Moves every binding from one account to another and rewrites only if at least one row
    /// changed. Any row that now equals an existing one is written once, because the rewrite
    /// removes duplicates.
    /// </summary>
    private void RepointOfxSourceBindings(int fromAccountId, int toAccountId)
    {
        if (!DataFileExists(OfxSourceBindingsFile))
        {
            return;
        }
        var bindings = ReadOfxSourceBindings();
        var changed = false;
        for (int i = 0; i < bindings.Count; i++)
        {
            if (bindings[i].AccountId == fromAccountId)
            {
                bindings[i] = bindings[i] with { AccountId = toAccountId };
                changed = true;
            }
        }
        if (changed)
        {
            RewriteOfxSourceBindings(bindings);
        }
    }

    /// <summary>
    /// Adds a copy of each binding for the target account, skipping copies already present. The
    /// copies keep their binding ids, so afterwards one id names rows for both accounts.
    /// </summary>
    private void CopyOfxSourceBindings(int fromAccountId, int toAccountId)
    {
        if (!DataFileExists(OfxSourceBindingsFile))
        {
            return;
        }
        var bindings = ReadOfxSourceBindings();
        var copies = bindings
            .Where(binding => binding.AccountId == fromAccountId)
            .Select(binding => binding with { AccountId = toAccountId })
            .Where(copy => !bindings.Contains(copy))
            .ToArray();
        if (copies.Length == 0)
        {
            return;
        }
        bindings.AddRange(copies);
        RewriteOfxSourceBindings(bindings);
    }

    /// <summary>
    /// A missing file means an empty registry. Any other problem, whether a wrong first line, one
    /// invalid row or an exact duplicate row, throws instead of skipping rows, so callers never act
    /// on a partly valid registry.
    /// </summary>
    private List<OfxSourceBinding> ReadOfxSourceBindings()
    {
        if (!DataFileExists(OfxSourceBindingsFile))
        {
            return new List<OfxSourceBinding>();
        }

        string text = ReadDataText(OfxSourceBindingsFile);
        int breakIndex = text.IndexOfAny(new[] { '\r', '\n' });
        // Checks only the text up to the first line break, and strips a leading byte order mark
        // before comparing it to the header.
        string firstLine = (breakIndex < 0 ? text : text[..breakIndex]).TrimStart('\uFEFF');
        if (!string.Equals(firstLine, OfxSourceBindingsHeader, StringComparison.Ordinal))
        {
            throw new OfxSourceBindingRegistryException(
                "The OFX source binding registry is malformed. Restore it from backup before importing another OFX/QFX file.");
        }

        var bindings = new List<OfxSourceBinding>();
        foreach (var row in ReadCsv(OfxSourceBindingsFile))
        {
            string bindingId = row.GetValueOrDefault("BindingId", "");
            string sourceAccountKey = row.GetValueOrDefault("SourceAccountKey", "");
            string institutionKey = row.GetValueOrDefault("InstitutionKey", "");
            // The account id must parse as an invariant-culture integer above zero. The other
            // three fields must pass the same hex checks that SaveOfxSourceBinding applies.
            if (!int.TryParse(
                    row.GetValueOrDefault("AccountId", ""),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int accountId)
                || accountId <= 0
                || !IsLowerHex(bindingId, CalendarUidSecretBytes)
                || !IsLowerHex(sourceAccountKey, Sha256HexLength)
                || (institutionKey.Length > 0 && !IsLowerHex(institutionKey, Sha256HexLength)))
            {
                throw new OfxSourceBindingRegistryException(
                    "The OFX source binding registry is malformed. Restore it from backup before importing another OFX/QFX file.");
            }
            bindings.Add(new OfxSourceBinding(bindingId, accountId, sourceAccountKey, institutionKey));
        }

        // Distinct compares whole bindings by value, so only fully identical rows count as
        // duplicates here.
        if (bindings.Distinct().Count() != bindings.Count)
        {
            throw new OfxSourceBindingRegistryException(
                "The OFX source binding registry is malformed. Restore it from backup before importing another OFX/QFX file.");
        }
        return bindings;
    }

    private void RewriteOfxSourceBindings(IEnumerable<OfxSourceBinding> bindings)
    {
        WriteDataText(OfxSourceBindingsFile, OfxSourceBindingsText(bindings));
    }

    /// <summary>
    /// Rows are written sorted by account id, then source key, then binding id, with ordinal
    /// comparison. The same set of bindings therefore always produces the same text, whatever order
    /// it arrives in.
    /// </summary>
    private static string OfxSourceBindingsText(IEnumerable<OfxSourceBinding> bindings)
    {
        var writer = new StringWriter(CultureInfo.InvariantCulture);
        writer.WriteLine(OfxSourceBindingsHeader);
        // Duplicates are written once, in a stable order.
        foreach (var binding in bindings.Distinct()
                     .OrderBy(value => value.AccountId)
                     .ThenBy(value => value.SourceAccountKey, StringComparer.Ordinal)
                     .ThenBy(value => value.BindingId, StringComparer.Ordinal))
        {
            WriteCsvRow(writer, new[]
            {
                binding.BindingId,
                binding.AccountId.ToString(CultureInfo.InvariantCulture),
                binding.SourceAccountKey,
                binding.InstitutionKey
            });
        }
        return writer.ToString();
    }

    /// <summary>
    /// Requires the exact length and only the characters 0-9 and a-f. Uppercase hex digits are
    /// rejected.
    /// </summary>
    private static bool IsLowerHex(string value, int length)
    {
        return value.Length == length && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Balance owed on a loan, whatever sign the stored balance carries.
    /// </summary>
    public static decimal LoanBalanceOwed(decimal storedBalance)
    {
        // A stored balance of -2500 and one of 2500 both give 2500.
        return Math.Abs(storedBalance);
    }
}
