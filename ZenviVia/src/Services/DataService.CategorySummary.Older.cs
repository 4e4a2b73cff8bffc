/*
 * Builds monthly per-category summaries from transactions, rolls account and card rows into a net
 * worth tie-out, reads and writes partner rows in a CSV data file, and matches payee text against
 * payee heuristics. BuildSummaryFromTransactions filters the loaded transactions by partner
 * visibility, transfers, date window and income or expense type, sums them per scope, category and
 * month, and then derives per-category statistics from those sums. BuildNetWorthTieOut turns each
 * qualifying account and card into a signed line and totals them beside a headline figure computed
 * separately from the summary totals. SavePartner and DeletePartner each do their
 * read-modify-write inside WithDataWriteLock. MatchHeuristic and ComputeHeuristicCoverage share
 * one statically cached pattern list ordered longest first, and the first pattern that passes the
 * checks wins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Any type other than "Income" (case-insensitive) produces an expense summary. The window
    /// covers monthsLookback calendar months ending with the month of the latest remaining
    /// transaction. For example, with the latest transaction in March and a lookback of 3,
    /// windowStart is January 1 of that year.
    /// </summary>
    public CategorySummary BuildSummaryFromTransactions(string type, int monthsLookback = 24,
        string? partnerShortName = null)
    {
        // A blank resolved partner skips the visibility filter entirely.
        partnerShortName = EffectivePartner(partnerShortName);
        var summary = new CategorySummary();
        bool isIncome = string.Equals(type, "Income", StringComparison.OrdinalIgnoreCase);

        var allTransactions = LoadTransactions();
        if (!string.IsNullOrWhiteSpace(partnerShortName))
        {
            // A null result means no restriction, while a non-null empty set filters out every
            // transaction.
            var visibleIds = VisibleAccountIdsForOwner(partnerShortName);
            if (visibleIds != null)
                allTransactions = allTransactions.Where(t => visibleIds.Contains(t.AccountId)).ToList();
        }

        // Transfers are removed before maxDate is taken, so the window is anchored on the latest
        // non-transfer transaction.
        allTransactions = allTransactions.Where(t => !IsTransferLike(t)).ToList();

        // With nothing left, the result has no rows, months or categories, and a null
        // LatestContributingDate.
        if (allTransactions.Count == 0) return summary;

        var maxDate = allTransactions.Max(t => t.Date);
        var lastMonthStart = new DateTime(maxDate.Year, maxDate.Month, 1);
        // A lookback of 1 keeps only the latest month. A lookback of 0 moves windowStart to the
        // following month, which skips every transaction below and leaves the summary empty.
        var windowStart = lastMonthStart.AddMonths(-(monthsLookback - 1));

        var grouped = new Dictionary<(string scope, string category, DateTime month), decimal>();

        // Load the income category names once rather than per transaction
        var incomeCategoryNames = LoadCategories()
            .Where(c => c.IsIncome)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var tx in allTransactions)
        {
            if (tx.Date < windowStart) continue;

            // A category counts as income if it is a known income category name, or if it starts
            // with either of the two income prefixes.
            bool categoryIsIncome = incomeCategoryNames.Contains(tx.Category)
                                    || tx.Category.StartsWith("Personal Income", StringComparison.OrdinalIgnoreCase)
                                    || tx.Category.StartsWith("Business Income", StringComparison.OrdinalIgnoreCase);

            // An income summary keeps only income categories, and any other type keeps only
            // non-income categories.
            if (isIncome != categoryIsIncome) continue;
            // The Exclusion flag removes expense rows only; income rows ignore it.
            if (!isIncome && string.Equals(tx.Exclusion, "yes", StringComparison.OrdinalIgnoreCase)) continue;

            // Any Usage other than "Personal", blank included, is bucketed as Business.
            var scope = string.Equals(tx.Usage, "Personal", StringComparison.OrdinalIgnoreCase)
                ? "Personal"
                : "Business";

            // The latest dates are updated only by transactions that passed every filter above, so
            // they reflect what actually fed the totals.
            if (!summary.LatestContributingDate.HasValue || tx.Date > summary.LatestContributingDate.Value)
                summary.LatestContributingDate = tx.Date;

            if (!summary.LatestDateByScope.TryGetValue(scope, out var existingLatest) || tx.Date > existingLatest)
                summary.LatestDateByScope[scope] = tx.Date;

            // Normalize colon spacing so "Groceries:Costco" and "Groceries: Costco" aggregate together.
            var normalizedCategory = System.Text.RegularExpressions.Regex.Replace(
                tx.Category, @":(\S)", ": $1");
            // Each transaction is bucketed by the first day of its month.
            var monthDate = new DateTime(tx.Date.Year, tx.Date.Month, 1);
            var key = (scope, normalizedCategory, monthDate);
            // TryGetValue leaves 0 when the key is new, so the first amount starts the sum. Signed
            // amounts let refunds net against charges within the same month.
            grouped.TryGetValue(key, out var existing);
            grouped[key] = existing + tx.Amount;
        }

        foreach (var (key, amount) in grouped)
        {
            summary.Rows.Add(new CategoryRow
            {
                Type = type,
                BusinessPersonal = key.scope,
                Category = key.category,
                Month = key.month,
                Amount = amount
            });
        }

        // Only months with at least one qualifying row appear, so gaps are absent rather than
        // listed as zero.
        summary.Months = summary.Rows
            .Select(r => r.Month)
            .Distinct()
            .OrderBy(m => m)
            .ToList();

        var byKey = summary.Rows.GroupBy(r => (r.BusinessPersonal, r.Category));
        foreach (var g in byKey)
        {
            var stats = new CategoryStats
            {
                BusinessPersonal = g.Key.BusinessPersonal,
                Category = g.Key.Category
            };
            // Each month stores the absolute value of its net sum. For monthly amounts of 100, 0
            // and 300, nonZeros is {100, 300}, giving Mean 200, population variance 10000, StdDev
            // 100, Total 400 and CountMonths 2. A month that nets to zero stays in Amounts but is
            // left out of the statistics.
            foreach (var row in g)
                stats.Amounts[row.Month] = Math.Abs(row.Amount);

            var nonZeros = stats.Amounts.Values.Where(v => v > 0).ToList();
            if (nonZeros.Count > 0)
            {
                stats.Mean = nonZeros.Average();
                var variance = nonZeros.Select(v => (v - stats.Mean) * (v - stats.Mean)).Average();
                // The square root goes through double because decimal has no Sqrt.
                stats.StdDev = (decimal)Math.Sqrt((double)variance);
                stats.Max = nonZeros.Max();
                stats.Min = nonZeros.Min();
                stats.Total = nonZeros.Sum();
                stats.CountMonths = nonZeros.Count;
            }

            // Keys take the form "Scope::Category", for example "Personal::Groceries: Costco".
            summary.Categories[$"{g.Key.BusinessPersonal}::{g.Key.Category}"] = stats;
        }

        return summary;
    }

    /// <summary>
    /// A transaction counts as a transfer if it has any TransferGroupId, or if its category starts
    /// with "Transfer" or contains "Credit Card Payment". A null category is treated as empty.
    /// </summary>
    private static bool IsTransferLike(Transaction tx)
    {
        if (!string.IsNullOrWhiteSpace(tx.TransferGroupId)) return true;
        var cat = tx.Category ?? "";
        return cat.StartsWith("Transfer", StringComparison.OrdinalIgnoreCase)
               || cat.Contains("Credit Card Payment", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explicit roll-up of the net worth the dashboard total is built from — one line per
    /// account/card, grouped the same way so subtotals tie to the headline category cards.
    /// </summary>
    /// <remarks>Source labels: accounts whose balance comes from holdings are labelled "priced";
    /// all others are classified by their balance entry source.</remarks>
    public NetWorthTieOut BuildNetWorthTieOut(AccountsSummary accounts, CreditCardSummary cards)
    {
        var lines = new List<NetWorthTieOutLine>();

        foreach (var r in accounts.Rows)
        {
            var type = r.GetValueOrDefault("Type", "");
            if (!CountsTowardNetWorth(type)) continue;

            var rawBalance = r.GetValueOrDefault("Balance", "");
            // MissingReading marks a blank raw balance separately, because the parsed value still
            // flows into the totals.
            var balance = ParseMoney(rawBalance);
            // Only types starting with "Loan" are liabilities, and their balance is negated into
            // Signed. Group precedence is Loan, then Real Estate, then Retirement, with everything
            // else falling into DepositoryInvestment.
            var isLiability = type.StartsWith("Loan", StringComparison.OrdinalIgnoreCase);
            var group = isLiability ? TieOutGroup.Loan
                : type.StartsWith("Real Estate", StringComparison.OrdinalIgnoreCase) ? TieOutGroup.RealEstate
                : type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase) ? TieOutGroup.Retirement
                : TieOutGroup.DepositoryInvestment;

            // Carry the value's real provenance for the audit view. See the priced-vs-classified note
            // in the method remarks.
            var source = r.GetValueOrDefault("BalanceSource", "") == "holdings"
                ? "priced"
                : ProvenanceBadge.ClassifySource(r.GetValueOrDefault("BalanceEntrySource", ""));

            lines.Add(new NetWorthTieOutLine
            {
                Label = FirstNonEmpty(r.GetValueOrDefault("Account Name"), "(unnamed account)"),
                Group = group,
                Signed = isLiability ? -balance : balance,
                IsLiability = isLiability,
                Detail = BuildAccountDetail(r),
                Source = source,
                AsOf = ParseDate(r.GetValueOrDefault("Statement Date")),
                MissingReading = string.IsNullOrWhiteSpace(rawBalance)
            });
        }

        foreach (var c in cards.Cards)
        {
            // A card's positive balance is owed, so it enters Signed negated.
            var balance = ParseMoney(c.GetValueOrDefault("Current Balance"));
            if (balance <= 0) continue; // Zero and credit balances don't enter the net worth total
            lines.Add(new NetWorthTieOutLine
            {
                Label = FirstNonEmpty(c.GetValueOrDefault("Card Name"), c.GetValueOrDefault("Issuer"), "Credit card"),
                Group = TieOutGroup.CreditCard,
                Signed = -balance,
                IsLiability = true,
                Detail = BuildCardDetail(c),
                Source = "manual",
                AsOf = ParseDate(c.GetValueOrDefault("Statement Date"))
            });
        }

        // Liabilities are negated back to a positive total, so Total equals the sum of every
        // Signed value. For example, an asset of 1000, a loan of 300 and a card balance of 200
        // give assets 1000, liabilities 500 and a total of 500.
        var assets = lines.Where(l => !l.IsLiability).Sum(l => l.Signed);
        var liabilities = -lines.Where(l => l.IsLiability).Sum(l => l.Signed);
        var total = assets - liabilities;
        // The headline is computed independently from the summary totals rather than from the
        // lines, so Total and Headline can be compared to see whether the lines tie out.
        var headline = accounts.LiquidTotal + accounts.RetirementTotal + accounts.RealEstateTotal - accounts.LoanTotal - cards.TotalBalance;

        return new NetWorthTieOut
        {
            Lines = lines,
            AssetsTotal = assets,
            LiabilitiesTotal = liabilities,
            Total = total,
            Headline = headline,
            AssetCount = lines.Count(l => !l.IsLiability),
            LiabilityCount = lines.Count(l => l.IsLiability)
        };
    }

    /// <summary>
    /// The result joins up to three meaningful parts with " · ", with the account ID prefixed by
    /// "…", as in "Inst · …1234". It is empty when no part qualifies.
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
        // Issuer and Institution both pass through FirstNonEmpty before the placeholder check.
        if (Meaningful(FirstNonEmpty(c.GetValueOrDefault("Issuer"), c.GetValueOrDefault("Institution")), out var issuer)) parts.Add(issuer);
        if (Meaningful(c.GetValueOrDefault("Last 4"), out var last4)) parts.Add("…" + last4);
        if (Meaningful(c.GetValueOrDefault("Owner"), out var owner)) parts.Add(owner);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The value is trimmed, and placeholders such as dashes, "N/A" and empty text are rejected.
    /// The trimmed text is written to the out parameter even when the method returns false.
    /// </summary>
    private static bool Meaningful(string? value, out string trimmed)
    {
        trimmed = (value ?? "").Trim();
        return trimmed.Length > 0 && trimmed != "—" && trimmed != "–" && trimmed != "-" && trimmed != "N/A" && trimmed != "n/a";
    }

    /// <summary>
    /// A missing file yields an empty list. Lines starting with '#' are skipped, fields are
    /// trimmed, and missing fields or bad data do not throw.
    /// </summary>
    public List<Partner> LoadPartners(string fileName = "partners.csv")
    {
        var list = new List<Partner>();
        if (!DataFileExists(fileName)) return list;
        var config = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = CsvHelper.Configuration.TrimOptions.Trim,
            Comment = '#',
            AllowComments = true
        };
        using (var reader = new StringReader(ReadDataText(fileName)))
        using (var csv = new CsvHelper.CsvReader(reader, config))
        {
            // The header must be read before the loop so GetField can look fields up by column
            // name.
            csv.Read(); csv.ReadHeader();
            while (csv.Read())
            {
                // A row whose PartnerId is not an integer is dropped entirely.
                if (!int.TryParse(csv.GetField("PartnerId") ?? "", out var pid)) continue;
                // An unparsable birth date stays default, which RewritePartnersCsv writes back as
                // an empty field.
                DateTime.TryParse(csv.GetField("BirthDate"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var birthDate);
                // A zero, negative or unparsable age falls back to 65, 85 or 67 respectively.
                // SsMonthlyAtFra uses the SsMonthlyAtClaim column when GetField returns null for
                // it. Email is trimmed and lowercased here just as it is on save.
                int.TryParse(csv.GetField("RetirementAge"), out var retAge);
                int.TryParse(csv.GetField("DeathAge"), out var deathAge);
                int.TryParse(csv.GetField("SsClaimAge"), out var ssClaimAge);
                list.Add(new Partner
                {
                    PartnerId = pid,
                    Name = csv.GetField("Name") ?? "",
                    ShortName = csv.GetField("ShortName") ?? "",
                    Role = csv.GetField("Role") ?? "",
                    BirthDate = birthDate,
                    RetirementAge = retAge > 0 ? retAge : 65,
                    DeathAge = deathAge > 0 ? deathAge : 85,
                    SsClaimAge = ssClaimAge > 0 ? ssClaimAge : 67,
                    SsMonthlyAtFra = ParseMoney(csv.GetField("SsMonthlyAtFra") ?? csv.GetField("SsMonthlyAtClaim")),
                    AnnualContribution = ParseMoney(csv.GetField("AnnualContribution")),
                    Notes = csv.GetField("Notes") ?? "",
                    Email = (csv.GetField("Email") ?? "").Trim().ToLowerInvariant()
                });
            }
        }
        return list;
    }

    public void SavePartner(Partner partner, string fileName = "partners.csv")
    {
        // Must be one critical section — see SetAccountBalanceAdjustment.
        WithDataWriteLock(() =>
        {
            // The file is reloaded inside the lock, so the new ID is computed against the current
            // contents.
            var partners = LoadPartners(fileName);
            // Both a non-positive ID and an unknown positive ID are treated as new. For example,
            // with existing IDs 1, 2 and 5, a partner carrying ID 9 is assigned 6. The caller's
            // object is mutated, so it sees the assigned ID.
            if (partner.PartnerId <= 0 || !partners.Any(e => e.PartnerId == partner.PartnerId))
            {
                int newId = partners.Count > 0 ? partners.Max(e => e.PartnerId) + 1 : 1;
                partner.PartnerId = newId;
                partners.Add(partner);
            }
            else
            {
                // Replacement swaps in the caller's instance for the matching ID and keeps every
                // other partner.
                partners = partners.Select(e => e.PartnerId == partner.PartnerId ? partner : e).ToList();
            }
            RewritePartnersCsv(partners, fileName);
        });
    }

    /// <summary>
    /// The whole file is rewritten under a fixed header, with rows ordered by PartnerId and
    /// decimals written with invariant "0.00". Because LoadPartners drops comment lines and reads
    /// the fallback SsMonthlyAtClaim column, neither one survives this rewrite.
    /// </summary>
    private void RewritePartnersCsv(IEnumerable<Partner> partners, string fileName = "partners.csv")
    {
        var csv = new StringWriter();
        csv.WriteLine("PartnerId,Name,ShortName,Role,BirthDate,RetirementAge,DeathAge,SsClaimAge,SsMonthlyAtFra,AnnualContribution,Notes,Email");
        foreach (var e in partners.OrderBy(p => p.PartnerId))
        {
            WriteCsvRow(csv,
                e.PartnerId.ToString(),
                e.Name,
                e.ShortName,
                e.Role,
                e.BirthDate == default ? "" : e.BirthDate.ToString("yyyy-MM-dd"),
                e.RetirementAge.ToString(),
                e.DeathAge.ToString(),
                e.SsClaimAge.ToString(),
                e.SsMonthlyAtFra.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                e.AnnualContribution.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                e.Notes,
                (e.Email ?? "").Trim().ToLowerInvariant());
        }
        WriteDataText(fileName, csv.ToString());
    }

    /// <summary>
    /// Unlike SavePartner, this edits the file line by line, so comments and blank lines are
    /// preserved. A PartnerId that is not present leaves every line in place.
    /// </summary>
    public void DeletePartner(int partnerId, string fileName = "partners.csv")
    {
        // Must be one critical section — see SetAccountBalanceAdjustment.
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName)) return;
            var allLines = ReadDataLines(fileName).ToList();
            var keep = new List<string>();
            bool headerKept = false;
            foreach (var line in allLines)
            {
                // Comment and blank lines are checked first so that a comment above the header is
                // not mistaken for the header.
                if (line.StartsWith("#")) { keep.Add(line); continue; }
                if (string.IsNullOrWhiteSpace(line)) { keep.Add(line); continue; }
                if (!headerKept) { keep.Add(line); headerKept = true; continue; }
                // Parse to check PartnerId column
                var parts = line.Split(',', 2);
                // Only the first comma-separated field is compared, after trimming whitespace and
                // quotes, so the rest of the row is never parsed.
                var colValue = parts[0].Trim().Trim('"');
                if (colValue == partnerId.ToString()) continue;
                keep.Add(line);
            }
            WriteDataLines(fileName, keep);
        });
    }

    /// <summary>
    /// Concats the hardcoded list and the JSON overlay into one list, sorted
    /// longest-pattern-first so more specific merchants win over their parent brands.
    /// The overlay file lets you grow the list without rebuilding the binary.
    /// </summary>
    private static List<PayeeHeuristic> HeuristicsSorted =>
        _heuristicsSorted ??= _heuristics
            .Concat(LoadExtraHeuristics())
            .OrderByDescending(h => h.Pattern.Length)
            .ToList();

    /// <summary>
    /// Loads additional PayeeHeuristic definitions from wwwroot/data/payee-heuristics-extra.json
    /// under the application's base directory. The result is cached after the first load.
    /// Entries without a pattern or category hint are skipped; an unknown confidence falls back
    /// to "medium"; an unreadable file yields an empty list.
    /// </summary>
    private static List<PayeeHeuristic> LoadExtraHeuristics()
    {
        // The result is cached in a static field, including an empty result, so edits to the file
        // after the first call are not picked up.
        if (_extraHeuristics != null) return _extraHeuristics;

        var path = Path.Combine(AppContext.BaseDirectory, "wwwroot", "data", "payee-heuristics-extra.json");
        if (!File.Exists(path)) return _extraHeuristics = new List<PayeeHeuristic>();

        try {
            var list = JsonSerializer.Deserialize<List<PayeeHeuristicJson>>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // JSON containing the literal null deserializes to null and is cached as an empty
            // list.
            if (list == null) return _extraHeuristics = new List<PayeeHeuristic>();

            // Confidence is normalized to lowercase, and a missing or unrecognized value becomes
            // "medium".
            var validConf = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "high", "medium", "low" };

            return _extraHeuristics = list
                .Where(e => !string.IsNullOrWhiteSpace(e.Pattern) && !string.IsNullOrWhiteSpace(e.CategoryHint))
                .Select(e => new PayeeHeuristic(
                    e.Pattern.Trim(),
                    e.CategoryHint.Trim(),
                    validConf.Contains(e.Confidence?.ToLowerInvariant() ?? "") ? e.Confidence.ToLowerInvariant() : "medium",
                    e.RequiresPositive,
                    e.RequiresNegative))
                .ToList();
        } catch (Exception) {
            // Any read or parse failure caches an empty list, so the load is never retried.
            return _extraHeuristics = new List<PayeeHeuristic>();
        }
    }

    /// <summary>
    /// Reading this property triggers the overlay load if it has not happened yet.
    /// </summary>
    public static int ExtraHeuristicCount => LoadExtraHeuristics().Count;

    /// <summary>
    /// This counts only the built-in list, not the overlay.
    /// </summary>
    public static int HeuristicCount => _heuristics.Count;

    /// <summary>Summarize per-pattern match counts across the ledger transactions.</summary>
    public HeuristicCoverage ComputeHeuristicCoverage(int topN = 10)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Hints come only from the built-in list, so overlay patterns appear in the top rows with
        // an empty hint.
        var hintByPattern = _heuristics.ToDictionary(h => h.Pattern, h => h.CategoryHint, StringComparer.OrdinalIgnoreCase);

        foreach (var tx in LoadLedgerTransactions())
        {
            // The description is used when the payee is empty, and the transaction is skipped when
            // both are empty.
            var raw = string.IsNullOrEmpty(tx.Payee) ? tx.Description : tx.Payee;
            if (string.IsNullOrEmpty(raw)) continue;
            // Only the first passing heuristic in longest-first order is counted. Unlike
            // MatchHeuristic, this loop does not check that the hint resolves to a category, so
            // coverage can count patterns that MatchHeuristic would pass over.
            foreach (var h in HeuristicsSorted)
            {
                if (!raw.Contains(h.Pattern, StringComparison.OrdinalIgnoreCase)) continue;
                if (h.RequiresPositive && tx.Amount <= 0m) continue;
                if (h.RequiresNegative && tx.Amount >= 0m) continue;
                counts[h.Pattern] = counts.GetValueOrDefault(h.Pattern) + 1;
                break;
            }
        }

        var topRules = counts.OrderByDescending(kv => kv.Value)
            .Take(topN).Select(kv => new HeuristicCoverageRow(kv.Key, hintByPattern.GetValueOrDefault(kv.Key, ""), kv.Value)).ToList();

        // The arguments are the built-in pattern count, the number of distinct patterns matched,
        // and the total number of matched transactions.
        return new HeuristicCoverage(_heuristics.Count, counts.Count, counts.Values.Sum(), topRules);
    }

    /// <summary>
    /// Returns a HeuristicMatch for the first matching pattern whose hint resolves to a known category,
    /// or null when none does.
    /// </summary>
    public HeuristicMatch? MatchHeuristic(string rawPayee, decimal amount)
    {
        if (string.IsNullOrEmpty(rawPayee)) return null;

        var categories = LoadCategories();
        // Without categories no hint can resolve, so the method returns null before scanning.
        if (categories.Count == 0) return null;

        // Longest-first order lets a pattern like "ACME FRESH" win over "ACME" when both appear in
        // the payee.
        foreach (var heuristic in HeuristicsSorted)
        {
            if (!rawPayee.Contains(heuristic.Pattern, StringComparison.OrdinalIgnoreCase)) continue;

            // RequiresPositive needs an amount above zero and RequiresNegative one below zero, so
            // a zero amount fails both constraints.
            if (heuristic.RequiresPositive && amount <= 0m) continue;
            if (heuristic.RequiresNegative && amount >= 0m) continue;

            var resolved = ResolveCategoryName(heuristic.CategoryHint, categories);
            // An unresolvable hint falls through to the next, shorter pattern instead of ending
            // the search.
            if (resolved == null) continue;

            return new HeuristicMatch(resolved.CategoryId, resolved.Name, heuristic.Confidence, heuristic.Pattern);
        }
        return null;
    }

    /// <summary>Exact display-name match first; then trailing :HINT or :HINT: segment; then substring.</summary>
    private static Category? ResolveCategoryName(string hint, IReadOnlyList<Category> categories)
    {
        // At each stage, the first category in list order wins.
        var exact = categories.FirstOrDefault(c => string.Equals(c.Name, hint, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // The hint must be a complete colon-delimited segment. For example, "Fuel" matches
        // "Auto:Fuel" or "Auto:Fuel:Diesel", but not "Auto: Fuel", because of the space after the
        // colon.
        var trailing = categories.FirstOrDefault(c =>
            c.Name.EndsWith(":" + hint, StringComparison.OrdinalIgnoreCase)
            || c.Name.Contains(":" + hint + ":", StringComparison.OrdinalIgnoreCase));
        if (trailing != null) return trailing;

        // As a last resort any substring counts, so "Fuel" would also match a name like "Fuel
        // Surcharges".
        return categories.FirstOrDefault(c =>
            c.Name.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }
}
