/*
 * Builds read models from the data files and the ledger, and writes two CSV settings files. It
 * produces a ranked list of debts to pay down from cards, loans and balance transfers, and
 * per-category monthly statistics from a category summary export. It also loads display-ready
 * transactions, which combines ledger rows, splits, payee renames and usage overrides, and finds
 * recurring spending series in them. Loads go through cache objects shared across the partial
 * class. The two writers run inside WithDataWriteLock and rewrite their whole file, and
 * AddTransactionOverride invalidates _txCache so the next LoadTransactions rebuilds with the new
 * rule.
 */
using System.Data;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace ZenviVia.Services;

public partial class DataService
{
    // The single ranked list of things to throw money at.
    // Credit cards and open loans (mortgages, HELOCs, auto loans), each with the
    // numbers a payoff plan needs. Credit lines are deliberately excluded — there
    // is no balance to retire and nothing to target.
    public List<DebtPaydownTarget> GetDebtPaydownTargets()
    {
        var out_ = new List<DebtPaydownTarget>();
        // Card last-4s already represented by a credit-card row, so a tracked
        // balance transfer for the same card isn't counted twice.
        var cardLast4s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var c in GetCreditCardSummary().Cards)
        {
            var balance = ParseMoney(c.GetValueOrDefault("Current Balance"));
            // Cards with a zero or negative balance are skipped before their last-4 is recorded.
            // So a balance transfer onto a card whose row shows no balance is still listed further
            // down.
            if (balance <= 0m) continue;
            var name = c.GetValueOrDefault("Card Name", "Card");
            var last4 = c.GetValueOrDefault("Last 4", "").Trim();
            if (!string.IsNullOrWhiteSpace(last4)) cardLast4s.Add(last4);
            // A promo end date, when present, replaces the purchase APR in Detail; both are shown
            // as raw text from the card row.
            var promoEnd = c.GetValueOrDefault("BT Promo Ends", "").Trim();
            var purchaseApr = c.GetValueOrDefault("Purchase APR", "").Trim();
            out_.Add(new DebtPaydownTarget
            {
                Name = string.IsNullOrWhiteSpace(last4) ? name : $"{name} ··{last4}",
                Kind = "Card",
                Balance = balance,
                MinimumPayment = ParseMoney(c.GetValueOrDefault("Min Payment")),
                Detail = !string.IsNullOrWhiteSpace(promoEnd) ? $"promo ends {promoEnd}" : purchaseApr,
                Href = "/Cards"
            });
        }

        // Only loans the current import window actually covers get a planning
        // target. A loan visible solely through fallback imports (e.g. the Uplift
        // security only shows in securities-latest.csv) is an import window
        // problem, not a real "pay this off next" recommendation.
        var visibleIds = CurrentVisibleAccountIds();
        // A null visibleIds means no window filter applies. ToDictionary throws if two loan
        // accounts share an AccountId.
        var loanAccounts = LoadAccounts()
            .Where(a => a.AccountType.Equals("Loan", StringComparison.OrdinalIgnoreCase)
                        && !a.Closed
                        && (visibleIds == null || visibleIds.Contains(a.AccountId)))
            .ToDictionary(a => a.AccountId);
        // Keeps only the newest snapshot per account by AsOfDate; on equal dates the stable sort
        // keeps whichever came first.
        var latestBalanceByAccount = LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.AsOfDate).First());
        foreach (var loan in LoadLoans())
        {
            // A loan is listed only if its account passed the filter above, has at least one
            // balance snapshot, and its latest balance is positive.
            if (!loanAccounts.TryGetValue(loan.AccountId, out var acct)) continue;
            if (!latestBalanceByAccount.TryGetValue(loan.AccountId, out var bal)) continue;
            if (bal.Balance <= 0m) continue;
            // MinimumPayment folds in escrow, e.g. a 1,200 payment plus 350 escrow gives 1,550.
            // Detail prefers the maturity month; otherwise it shows the APR as "0.##", e.g. 6.5
            // becomes "6.5% APR".
            out_.Add(new DebtPaydownTarget
            {
                Name = acct.AccountName,
                Kind = "Loan",
                Balance = bal.Balance,
                MinimumPayment = loan.MonthlyPayment + (loan.EscrowMonthly ?? 0m),
                Detail = loan.MaturityDate.HasValue
                    ? $"matures {loan.MaturityDate.Value:MMM yyyy}"
                    : $"{loan.Apr:0.##}% APR",
                Href = "/Loans"
            });
        }

        // Tracked balance transfers that aren't already represented by a credit
        // card row above (avoids double-counting when Simplifi also reports
        // the new card's balance).
        foreach (var b in LoadBalanceTransfers())
        {
            // The card match uses the trimmed last-4 against the case-insensitive set filled from
            // the card rows.
            if (b.IsDone || b.CurrentBalance <= 0m) continue;
            if (!string.IsNullOrWhiteSpace(b.ToCardLast4) && cardLast4s.Contains(b.ToCardLast4.Trim())) continue;
            // DateTime.MinValue in PromoEndDate stands for no recorded end date, so the generic
            // promo text is shown instead.
            out_.Add(new DebtPaydownTarget
            {
                Name = string.IsNullOrWhiteSpace(b.ToCardLast4) ? b.ToCardName : $"{b.ToCardName} ··{b.ToCardLast4}",
                Kind = "Balance transfer",
                Balance = b.CurrentBalance,
                MinimumPayment = b.MonthlyPaymentNeeded,
                Detail = b.PromoEndDate == DateTime.MinValue ? "0% promo tracked" : $"promo ends {b.PromoEndDate:MMM d, yyyy}",
                Href = "/BalanceTransfers"
            });
        }

        // Sorted by balance only, largest first, with the name as a case-insensitive tiebreak; APR
        // plays no part in the order.
        return out_.OrderByDescending(t => t.Balance)
                   .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }
    /// <summary>
    /// Reads a monthly category export into raw rows plus per-category statistics. A missing file
    /// yields an empty summary.
    /// </summary>
    public CategorySummary LoadSimplifiSummary(string fileName, string defaultType = "Expense")
    {
        var summary = new CategorySummary();
        if (!DataFileExists(fileName)) return summary;

        // Missing fields and malformed quoting are ignored rather than thrown, and values are
        // trimmed before parsing.
        var cfg = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim
        };

        using var reader = new StringReader(ReadDataText(fileName));
        using var csv = new CsvReader(reader, cfg);
        // CsvHelper needs the header read and registered before fields can be fetched by name.
        csv.Read();
        csv.ReadHeader();
        while (csv.Read())
        {
            // Month must look like "March 2024" in invariant culture; any row that fails to parse
            // is dropped silently.
            if (!DateTime.TryParseExact(csv.GetField("Month") ?? "", "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)) continue;
            summary.Rows.Add(new CategoryRow
            {
                Type = csv.GetField("Income/Expense") ?? defaultType,
                BusinessPersonal = csv.GetField("Business/Personal") ?? "",
                Category = csv.GetField("Category") ?? "",
                Month = month,
                Amount = ParseMoney(csv.GetField("Amount"))
            });
        }

        summary.Months = summary.Rows.Select(r => r.Month).Distinct().OrderBy(m => m).ToList();
        // The key is the Business/Personal value plus the category, so the same category under
        // both is kept separate. Income/Expense is not part of the key.
        foreach (var group in summary.Rows.GroupBy(r => (r.BusinessPersonal, r.Category)))
        {
            var stats = new CategoryStats
            {
                BusinessPersonal = group.Key.BusinessPersonal,
                Category = group.Key.Category
            };
            // Amounts are stored as absolute values per month; a second row for the same month
            // overwrites the first instead of adding to it.
            foreach (var row in group) stats.Amounts[row.Month] = Math.Abs(row.Amount);
            // Zero months are left out of every statistic. The deviation is the population form:
            // 100 and 200 give mean 150, variance 2,500 and StdDev 50.
            var vals = stats.Amounts.Values.Where(v => v > 0).ToList();
            if (vals.Count > 0)
            {
                stats.Mean = vals.Average();
                var variance = vals.Select(v => (v - stats.Mean) * (v - stats.Mean)).Average();
                stats.StdDev = (decimal)Math.Sqrt((double)variance);
                stats.Max = vals.Max();
                stats.Min = vals.Min();
                stats.Total = vals.Sum();
                stats.CountMonths = vals.Count;
            }
            // Categories is keyed "BusinessPersonal::Category", the same pair used for grouping.
            summary.Categories[$"{group.Key.BusinessPersonal}::{group.Key.Category}"] = stats;
        }
        return summary;
    }
    public void InvalidateLedgerCaches()
    {
        // Clears the six ledger-related caches so each next load reads its source again.
        _txCache.Invalidate();
        _actionItemsCache.Invalidate();
        _goalsCache.Invalidate();
        _renameCache.Invalidate();
        _splitsCache.Invalidate();
        _mappingCache.Invalidate();
    }
    public List<TransactionOverride> LoadTransactionOverrides()
    {
        // A SQLite read snapshot, when one is available, wins over the flat file; each override is
        // copied out of the snapshot.
        if (TryLoadPersonalSqliteReadSnapshot(out var s, out _))
            return s.TransactionOverrides.Select(CopyPersonalTransactionOverride).ToList();
        return LoadTransactionOverridesFromFlatFile();
    }

    /// <summary>
    /// Rows with a blank PayeeContains are dropped; match and usage text are trimmed, Notes are
    /// kept as written.
    /// </summary>
    private List<TransactionOverride> LoadTransactionOverridesFromFlatFile() => ReadCsv("transaction-overrides.csv")
        .Where(r => !string.IsNullOrWhiteSpace(r.GetValueOrDefault("PayeeContains")))
        .Select(r => new TransactionOverride
        {
            PayeeContains = r.GetValueOrDefault("PayeeContains", "").Trim(),
            OverrideUsage = r.GetValueOrDefault("OverrideUsage", "").Trim(),
            Notes = r.GetValueOrDefault("Notes", "")
        }).ToList();
    // Upsert by PayeeContains (case-insensitive): if a rule with that match text
    // already exists it is updated to the new usage/notes; otherwise a new rule
    // is appended.
    public void AddTransactionOverride(string payeeContains, string overrideUsage, string notes) => WithDataWriteLock(() =>
    {
        // Drops any rule with the same match text, ignoring case, then appends the new one. The
        // file is rewritten in full, sorted by match text.
        var all = LoadTransactionOverrides()
            .Where(o => !string.Equals(o.PayeeContains, payeeContains, StringComparison.OrdinalIgnoreCase))
            .ToList();
        all.Add(new TransactionOverride { PayeeContains = payeeContains, OverrideUsage = overrideUsage, Notes = notes });
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("PayeeContains,OverrideUsage,Notes");
        foreach (var o in all.OrderBy(o => o.PayeeContains, StringComparer.OrdinalIgnoreCase)) sb.Append(CsvEscape(o.PayeeContains)).Append(',').Append(CsvEscape(o.OverrideUsage)).Append(',').AppendLine(CsvEscape(o.Notes));
        WriteDataText("transaction-overrides.csv", sb.ToString());
        // Only the transaction cache depends on overrides, because they change Usage in
        // LoadTransactions.
        _txCache.Invalidate();
    });
    public List<Transaction> LoadTransactions()
    {
        // The cache is keyed on the last write time of transactions.csv, so a newer file forces a
        // rebuild.
        var sourceWriteUtc = DataFileLastWrite("transactions.csv");
        if (_txCache.TryGet(sourceWriteUtc, out var cached))
            return cached;
        // The epoch taken before loading is handed to Publish together with the result. The early
        // return for a missing file publishes nothing.
        var loadEpoch = _txCache.BeginLoad();
        var loaded = new List<Transaction>();
        if (!DataFileExists("transactions.csv")) return loaded;
        var ledger = LoadLedgerTransactions();
        var overrides = LoadTransactionOverrides();
        var categoriesById = LoadCategories().ToDictionary(c => c.CategoryId, c => c.Name);
        var accountsById = LoadAccounts().ToDictionary(a => a.AccountId);
        var splitsByTx = LoadSplitsByTxId();
        foreach (var t in ledger)
        {
            accountsById.TryGetValue(t.AccountId, out var account);
            var owner = account?.Owner ?? "";
            // Usage comes from the account owner text; a transaction whose account is unknown has
            // an empty owner and becomes Personal.
            var usage = owner.Contains("Business", StringComparison.OrdinalIgnoreCase) || owner.Contains("LLC", StringComparison.OrdinalIgnoreCase) || owner.Contains("MinoVo", StringComparison.OrdinalIgnoreCase) ? "Business" : "Personal";
            // Payee falls back to the description. Renames are applied for display, and override
            // rules later match the renamed payee, not the raw one.
            var rawPayee = !string.IsNullOrWhiteSpace(t.Payee) ? t.Payee : t.Description;
            var displayPayee = ApplyPayeeRenames(rawPayee);
            var accountName = string.IsNullOrWhiteSpace(t.AccountName) ? account?.AccountName ?? "" : t.AccountName;
            // Build one transaction row. For a split transaction, callers pass the
            // split's amount and category instead of the header's.
            Transaction MakeRow(decimal amount, int categoryId, int splitIdx, int splitTotal, string source)
            {
                var row = new Transaction
                {
                    Date = t.Date,
                    Account = accountName,
                    AccountId = t.AccountId,
                    Payee = displayPayee,
                    RawPayee = rawPayee,
                    Usage = usage,
                    Category = categoriesById.GetValueOrDefault(categoryId, ""),
                    Exclusion = t.ExcludedFromBudget ? "yes" : "",
                    TransferGroupId = t.TransferGroupId,
                    Amount = amount,
                    CategorySource = source,
                    LedgerTransactionId = t.TransactionId,
                    SplitIndex = splitIdx,
                    SplitTotal = splitTotal,
                    SplitOfAmount = splitTotal > 0 ? t.Amount : 0m
                };

                // The first matching rule in load order wins. Rules with a blank usage never
                // match.
                foreach (var ov in overrides)
                    if (!string.IsNullOrWhiteSpace(ov.PayeeContains) && !string.IsNullOrWhiteSpace(ov.OverrideUsage) && row.Payee.Contains(ov.PayeeContains, StringComparison.OrdinalIgnoreCase))
                    {
                        row.Usage = ov.OverrideUsage;
                        row.OverrideApplied = true;
                        break;
                    }

                return row;
            }

            // Each split becomes its own row with a 1-based SplitIndex, SplitTotal set to the
            // split count, SplitOfAmount set to the header amount, and source "manual".
            if (splitsByTx.TryGetValue(t.TransactionId, out var splits) && splits.Count > 0)
            {
                for (var i = 0; i < splits.Count; i++)
                {
                    var s = splits[i];
                    loaded.Add(MakeRow(s.Amount, s.CategoryId, i + 1, splits.Count, "manual"));
                }
            }
            else
            {
                // An unsplit row gets index and total 0. A null category id becomes 0, which gives
                // an empty Category unless a category with id 0 exists.
                loaded.Add(MakeRow(t.Amount, t.CategoryId ?? 0, 0, 0, t.CategorySource));
            }
        }
        _txCache.Publish(loadEpoch, loaded, sourceWriteUtc);
        return loaded;
    }
    public List<RecurringSeries> DetectRecurring(List<Transaction> transactions, int minMonths = 3, decimal amountTolerance = 0.15m)
    {
        // Only outflows count: excluded rows, credit card payments and categories starting with
        // "Transfer" are dropped before grouping.
        var spend = transactions
            .Where(t => t.Amount < 0m)
            .Where(t => !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase))
            .Where(t => !t.Category.Contains("Credit Card Payment", StringComparison.OrdinalIgnoreCase))
            .Where(t => !t.Category.StartsWith("Transfer", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var output = new List<RecurringSeries>();
        foreach (var group in spend.GroupBy(t => PayeeNormalizer.Normalize(t.Payee)))
        {
            if (string.IsNullOrWhiteSpace(group.Key)) continue;
            var rows = group.OrderBy(t => t.Date).ToList();
            // The row count is a cheap first check; several charges in one month can pass it, so
            // the distinct-month test below still applies.
            if (rows.Count < minMonths) continue;

            var distinctMonths = rows.Select(t => new DateTime(t.Date.Year, t.Date.Month, 1)).Distinct().ToList();
            if (distinctMonths.Count < minMonths) continue;

            var amounts = rows.Select(t => Math.Abs(t.Amount)).OrderBy(x => x).ToList();
            // For an even count this takes the upper middle value: 10, 12, 14, 50 gives 14.
            var median = amounts[amounts.Count / 2];
            if (median < 1m) continue;
            // With median 20 and tolerance 0.15, charges from 17 to 23 qualify, and at least 60%
            // of rows must.
            var within = rows.Where(t => Math.Abs(Math.Abs(t.Amount) - median) / median <= amountTolerance).ToList();
            if (within.Count * 1.0 / rows.Count < 0.6) continue;

            // Span is the number of days divided by 30; with minMonths 3, first and last charge
            // must be at least 75 days apart.
            var spanMonths = (rows.Last().Date - rows.First().Date).Days / 30.0;
            if (spanMonths < minMonths - 0.5) continue;

            // DisplayPayee is the newest row's payee. Category and account are the most frequent,
            // and on a tie the group seen earliest in date order wins. AnnualizedTotal assumes one
            // charge a month.
            output.Add(new RecurringSeries
            {
                NormalizedKey = group.Key,
                DisplayPayee = rows.OrderByDescending(t => t.Date).First().Payee,
                Category = rows.GroupBy(t => t.Category).OrderByDescending(g => g.Count()).First().Key,
                Account = rows.GroupBy(t => t.Account).OrderByDescending(g => g.Count()).First().Key,
                MonthsSeen = distinctMonths.Count,
                FirstDate = rows.First().Date,
                LastDate = rows.Last().Date,
                MedianMonthly = median,
                AnnualizedTotal = median * 12m,
                Occurrences = rows.Count,
                Transactions = rows
            });
        }
        return output.OrderByDescending(r => r.MedianMonthly).ToList();
    }
    public (int uncategorized, List<RecurringSeries> recurring) SummarizeImportForReceipt(string importSource, string accountName)
    {
        // A null uncatId means no category is named Uncategorized, so only rows without a category
        // are counted.
        var uncatId = LoadCategories()
            .FirstOrDefault(c => string.Equals(c.Name, "Uncategorized", StringComparison.OrdinalIgnoreCase))?.CategoryId;

        // Source is compared case-sensitively, unlike the account name below.
        var uncat = LoadLedgerTransactions()
            .Count(t => string.Equals(t.Source, importSource, StringComparison.Ordinal)
                        && (!t.CategoryId.HasValue || (uncatId.HasValue && t.CategoryId.Value == uncatId.Value)));

        // Recurring detection runs over the account's full transaction history, not just this
        // import; a blank account name skips it.
        var recurring = string.IsNullOrWhiteSpace(accountName)
            ? new List<RecurringSeries>()
            : DetectRecurring(LoadTransactions().Where(t => string.Equals(t.Account, accountName, StringComparison.OrdinalIgnoreCase)).ToList());

        return (uncat, recurring);
    }
    public void SaveCategoryBudgets(IEnumerable<(string Category, string BucketOverride, decimal MonthlyBudget)> updates)
    {
        WithDataWriteLock(() =>
        {
            var rows = ReadCsv("category-budgets.csv");
            // Category lookup ignores case; ToDictionary throws if the file holds the same
            // category twice in any casing.
            var byCategory = rows.ToDictionary(r => r.GetValueOrDefault("Category", ""), r => r, StringComparer.OrdinalIgnoreCase);
            foreach (var update in updates)
            {
                var category = update.Category;
                if (string.IsNullOrWhiteSpace(category)) continue;
                // Unknown categories become new rows appended after the existing ones, which keep
                // their file order.
                if (!byCategory.TryGetValue(category, out var row))
                {
                    row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Category"] = category,
                        ["BucketOverride"] = "",
                        ["MonthlyBudget"] = "",
                        ["Notes"] = ""
                    };
                    byCategory[category] = row;
                    rows.Add(row);
                }
                row["BucketOverride"] = update.BucketOverride ?? "";
                // A budget of zero or less is stored blank; positive values use "0.##", e.g. 250.5
                // is written as "250.5".
                row["MonthlyBudget"] = update.MonthlyBudget > 0m ? update.MonthlyBudget.ToString("0.##", CultureInfo.InvariantCulture) : "";
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Category,BucketOverride,MonthlyBudget,Notes");
            // Notes are carried over unchanged from each existing row, and new rows get an empty
            // Notes.
            foreach (var row in rows)
                sb.Append(CsvEscape(row.GetValueOrDefault("Category", ""))).Append(',')
                  .Append(CsvEscape(row.GetValueOrDefault("BucketOverride", ""))).Append(',')
                  .Append(CsvEscape(row.GetValueOrDefault("MonthlyBudget", ""))).Append(',')
                  .AppendLine(CsvEscape(row.GetValueOrDefault("Notes", "")));
            WriteDataText("category-budgets.csv", sb.ToString());
        });
    }
}
