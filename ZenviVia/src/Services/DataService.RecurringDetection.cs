/*
 * Builds the categorized transaction list from ledger rows and finds recurring outgoing charges in
 * it, alongside small CSV-backed stores for payee usage overrides, category budgets and gap flags.
 * LoadTransactions joins ledger rows with accounts, categories, splits and overrides into one
 * Transaction per category line, and caches the list against the transactions file's write stamp.
 * AddTransactionOverride invalidates that cache because overrides change each row's Usage.
 * DetectRecurring keeps only outflows, merges split children back into one charge per ledger
 * transaction, groups by payee and account, and keeps the groups that pass month-count,
 * amount-consistency, span and cadence checks. Each writer reloads its file and rewrites all of it
 * inside WithDataWriteLock.
 */
using System.Globalization;
using System.Text;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        public void AddTransactionOverride(string payeeContains, string overrideUsage, string notes)
        {
            WithDataWriteLock(() =>
            {
                // An existing override whose PayeeContains matches case-insensitively is dropped
                // first, so each substring keeps at most one entry and a repeat call replaces it.
                var overrides = LoadTransactionOverrides()
                    .Where(o => !string.Equals(o.PayeeContains, payeeContains, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                overrides.Add(new TransactionOverride
                {
                    PayeeContains = payeeContains,
                    OverrideUsage = overrideUsage,
                    Notes = notes
                });

                var sb = new StringBuilder();
                sb.AppendLine("PayeeContains,OverrideUsage,Notes");
                // Rows are written sorted by PayeeContains, and LoadTransactions applies the first
                // matching override in the order LoadTransactionOverrides returns.
                foreach (var o in overrides.OrderBy(o => o.PayeeContains, StringComparer.OrdinalIgnoreCase))
                    sb.Append(CsvEscape(o.PayeeContains)).Append(',').Append(CsvEscape(o.OverrideUsage)).Append(',').AppendLine(CsvEscape(o.Notes));
                WriteDataText("transaction-overrides.csv", sb.ToString());
                // Cached transaction rows already carry Usage values resolved from the old
                // overrides, so they must be rebuilt.
                _txCache.Invalidate();
            });
        }
        public bool HasAnyTransactions()
        {
            // This builds or reuses the full transaction list, so its cost matches a call to
            // LoadTransactions.
            return LoadTransactions().Count > 0;
        }

        public List<Transaction> LoadTransactions()
        {
            // The write stamp is read before any loading and is the value later published with the
            // list, so a write made during the load leaves the cache looking stale.
            var freshness = DataFileLastWrite("transactions.csv");
            if (_txCache.TryGet(freshness, out var cached))
            {
                return cached;
            }

            // The generation is taken before the files are read and handed back to Publish, which
            // lets the cache tie the finished list to this particular load.
            var generation = _txCache.BeginLoad();
            var list = new List<Transaction>();
            // When the file is absent, an empty list is returned and nothing is published to the
            // cache.
            if (!DataFileExists("transactions.csv")) return list;

            var ledgerTx = LoadLedgerTransactions();
            var overrides = LoadTransactionOverrides();
            var categoriesById = LoadCategories().ToDictionary(c => c.CategoryId, c => c.Name);
            var accountsById = LoadAccounts().ToDictionary(a => a.AccountId);
            var splitsByTxId = LoadSplitsByTxId();
            // Optional hook, invoked after every source file has been read and before any rows are
            // built.
            CacheLoadCheckpoint?.Invoke("transactions-after-read");

            foreach (var lt in ledgerTx)
            {
                accountsById.TryGetValue(lt.AccountId, out var account);
                var accountOwner = account?.Owner ?? "";
                var accountType = account?.AccountType ?? "";
                // Usage defaults to Personal unless the account type is Business or the owner text
                // contains one of a fixed set of substrings; a row whose account is not found has
                // an empty type and owner and so ends up Personal.
                var usage = string.Equals(accountType, "Business", StringComparison.OrdinalIgnoreCase) || accountOwner.Contains("Business", StringComparison.OrdinalIgnoreCase) || accountOwner.Contains("LLC", StringComparison.OrdinalIgnoreCase) || accountOwner.Contains("Harborline", StringComparison.OrdinalIgnoreCase)
                    ? "Business"
                    : "Personal";
                // An empty or whitespace Payee falls back to Description, and renames are applied
                // to that raw value.
                var rawPayee = !string.IsNullOrWhiteSpace(lt.Payee) ? lt.Payee : lt.Description;
                var displayPayee = ApplyPayeeRenames(rawPayee);
                var accountName = string.IsNullOrWhiteSpace(lt.AccountName) ? (account?.AccountName ?? "") : lt.AccountName;

                // Local builder shared by split and unsplit lines; SplitOfAmount holds the
                // parent's full amount only when splitTotal is above zero.
                Transaction MakeRow(decimal amount, int categoryId, int splitIdx, int splitTotal, string source)
                {
                    var category = categoriesById.GetValueOrDefault(categoryId, "");
                    var t = new Transaction
                    {
                        Date = lt.Date,
                        Account = accountName,
                        AccountId = lt.AccountId,
                        Payee = displayPayee,
                        RawPayee = rawPayee,
                        Description = lt.Description,
                        Usage = usage,
                        Category = category,
                        Exclusion = lt.ExcludedFromBudget ? "yes" : "",
                        ReportExclusionOverride = lt.ReportExclusionOverride,
                        TransferGroupId = lt.TransferGroupId,
                        Amount = amount,
                        CategorySource = source,
                        // Carry the real transactions.TransactionId for every row; only actual split children carry index/total.
                        LedgerTransactionId = lt.TransactionId,
                        SplitIndex = splitIdx,
                        SplitTotal = splitTotal,
                        SplitOfAmount = splitTotal > 0 ? lt.Amount : 0m
                    };
                    // Overrides are matched against the renamed payee, and only the first override
                    // with both fields non-blank that matches wins.
                    foreach (var o in overrides)
                    {
                        if (!string.IsNullOrWhiteSpace(o.PayeeContains) &&
                            !string.IsNullOrWhiteSpace(o.OverrideUsage) &&
                            t.Payee.Contains(o.PayeeContains, StringComparison.OrdinalIgnoreCase))
                        {
                            t.Usage = o.OverrideUsage;
                            t.OverrideApplied = true;
                            break;
                        }
                    }
                    return t;
                }

                // A missing CategoryId is passed as 0, and any category id that has no name
                // becomes an empty Category.
                foreach (var line in EffectiveCategoryLines(lt.TransactionId, lt.CategoryId ?? 0, lt.Amount, splitsByTxId))
                {
                    // Split lines are marked with source manual and their own index and total,
                    // while unsplit lines keep the ledger's CategorySource with 0 for both.
                    var row = line.IsSplit
                        ? MakeRow(line.AmountDollars, line.CategoryId, line.SplitIndex, line.SplitTotal, "manual")
                        : MakeRow(line.AmountDollars, line.CategoryId, 0, 0, lt.CategorySource);
                    // This runs after MakeRow, so a business-share line is Business even when an
                    // override set a different Usage.
                    if (line.IsBusinessShare) { row.Usage = "Business"; row.IsBusinessShare = true; }
                    list.Add(row);
                }
            }
            _txCache.Publish(generation, list, freshness);
            return list;
        }

        /// <summary>
        /// Recurring charges grouped by normalized payee within the same account context, outflow only.
        /// Transfers and excluded rows do not count as recurring commitments.
        /// Amounts vary; payee identity must be stable.
        /// </summary>
        public List<RecurringSeries> DetectRecurring(List<Transaction> transactions, int minMonths = 3, decimal amountTolerance = 0.15m)
        {
            // Only negative amounts count as charges, and rows marked yes for exclusion or seen as
            // transfers are removed before split children are merged.
            var eligible = transactions
                .Where(t => t.Amount < 0 && !string.Equals(t.Exclusion, "yes", StringComparison.OrdinalIgnoreCase) && !IsTransferLike(t))
                .ToList();
            var series = new List<RecurringSeries>();
            // Merging comes before grouping, so a split purchase counts as one occurrence with its
            // summed amount; the group key pairs the normalized payee with the account identity.
            foreach (var g in EligibleChargeTransactions(eligible).GroupBy(t => (NormalizedPayee: NormalizePayee(t.Payee), Identity: ChargeAccountIdentity(t))))
            {
                if (string.IsNullOrWhiteSpace(g.Key.NormalizedPayee)) continue;
                var rows = g.OrderBy(t => t.Date).ToList();
                // This is a cheap early reject, since fewer rows than minMonths can never cover
                // minMonths distinct months.
                if (rows.Count < minMonths) continue;

                var months = rows.Select(t => new DateTime(t.Date.Year, t.Date.Month, 1)).Distinct().ToList();
                if (months.Count < minMonths) continue;

                // Some recurring payees charge a regular amount plus a rarer larger one. Keep the series when at least 60% of
                // the charges sit within tolerance of the median.
                var amounts = rows.Select(t => Math.Abs(t.Amount)).OrderBy(x => x).ToList();
                // The median is the upper middle element. For example, [10, 10, 10, 10, 25] gives
                // 10 and [9, 10, 11, 30] gives 11.
                var median = amounts[amounts.Count / 2];
                if (median < 1m) continue;
                // With median 10 and tolerance 0.15, the 10s deviate by 0 and the 25 by 1.5, so 4
                // of 5 rows are within; 0.8 is at least 0.6, so the series is kept.
                var within = rows.Where(t => Math.Abs(Math.Abs(t.Amount) - median) / median <= amountTolerance).ToList();
                if (within.Count * 1.0 / rows.Count < 0.6) continue;

                // The span is days divided by 30, and with minMonths 3 it must be at least 2.5.
                // Jan 1 to Apr 1 is 90 days, or 3.0, and passes.
                var spanMonths = (rows.Last().Date - rows.First().Date).Days / 30.0;
                if (spanMonths < minMonths - 0.5) continue;

                var cadenceKey = RecurrenceFrequency.FromChargeDates(rows.Select(t => t.Date));

                // When the full series shows no cadence, retry over the tight core alone and, if it has one, measure the
                // typical spend over that core.
                if (cadenceKey == null && within.Count < rows.Count && within.Count >= minMonths)
                {
                    var coreMonths = within.Select(t => new DateTime(t.Date.Year, t.Date.Month, 1)).Distinct().ToList();
                    // within was filtered from date-sorted rows, so its first and last elements
                    // are its earliest and latest dates.
                    var coreSpan = (within.Last().Date - within.First().Date).Days / 30.0;
                    var coreKey = coreMonths.Count >= minMonths && coreSpan >= minMonths - 0.5
                        ? RecurrenceFrequency.FromChargeDates(within.Select(t => t.Date))
                        : null;
                    if (coreKey != null)
                    {
                        cadenceKey = coreKey;
                        // On success the series shrinks to the core, so Occurrences, MonthsSeen,
                        // the dates and the median all describe the core rather than the outliers.
                        rows = within; months = coreMonths;
                        var coreAmounts = rows.Select(t => Math.Abs(t.Amount)).OrderBy(x => x).ToList();
                        median = coreAmounts[coreAmounts.Count / 2];
                    }
                }

                if (cadenceKey == null) continue;

                series.Add(new RecurringSeries
                {
                    NormalizedKey = "series:v1:" + Uri.EscapeDataString(g.Key.Identity) + ":" + Uri.EscapeDataString(g.Key.NormalizedPayee),
                    DisplayPayee = rows.OrderByDescending(t => t.Date).First().Payee,
                    Category = rows.GroupBy(t => t.Category).OrderByDescending(g => g.Count()).First().Key,
                    Account = rows.GroupBy(t => t.Account).OrderByDescending(g => g.Count()).First().Key,
                    MonthsSeen = months.Count,
                    FirstDate = rows.First().Date,
                    LastDate = rows.Last().Date,
                    Cadence = cadenceKey,
                    MedianCharge = median,
                    MedianMonthly = RecurrenceFrequency.MonthlyEquivalent(median, cadenceKey),
                    AnnualizedTotal = RecurrenceFrequency.AnnualEquivalent(median, cadenceKey),
                    Occurrences = rows.Count,
                    Transactions = rows
                });
            }
            // Series are sorted by monthly-equivalent cost, largest first.
            return series.OrderByDescending(r => r.MedianMonthly).ToList();
        }

        private static string ChargeAccountIdentity(Transaction transaction)
        {
            // A row without a positive AccountId is identified by its trimmed, upper-cased account
            // name, so such rows group by name alone.
            if (transaction.AccountId <= 0)
                return "legacy:" + transaction.Account.Trim().ToUpperInvariant();
            return FingerprintPrefix + transaction.AccountId.ToString(CultureInfo.InvariantCulture);
        }

        // Split children of one ledger transaction form a single charge; rows without a ledger id stay on their own.
        private static IEnumerable<IGrouping<(string, int), Transaction>> EligibleChargeGroups(List<Transaction> eligible)
        {
            // A row without a ledger id gets -1 - index, for example index 0 gives -1 and index 4
            // gives -5. That value is unique per row and never equals a positive ledger id, so
            // these rows are never merged.
            return eligible
                .Select((row, index) => (Row: row, ChargeId: row.LedgerTransactionId > 0 ? row.LedgerTransactionId : -1 - index))
                .GroupBy(item => (ChargeAccountIdentity(item.Row), item.ChargeId), item => item.Row);
        }

        private static List<Transaction> EligibleChargeTransactions(List<Transaction> eligible)
        {
            return EligibleChargeGroups(eligible).Select(charge =>
            {
                // A lone row is returned as is. Merged charges copy their fields from the first
                // child, sum the amounts, and do not set the split fields.
                var first = charge.First();
                if (charge.Count() == 1) return first;
                return new Transaction
                {
                    Date = first.Date,
                    Account = first.Account,
                    AccountId = first.AccountId,
                    Payee = first.Payee,
                    RawPayee = first.RawPayee,
                    Description = first.Description,
                    Usage = first.Usage,
                    Category = charge.GroupBy(row => row.Category)
                        .OrderByDescending(group => group.Sum(row => -row.Amount))
                        .ThenBy(group => group.Key, StringComparer.Ordinal)
                        .First().Key,
                    Exclusion = first.Exclusion,
                    ReportExclusionOverride = first.ReportExclusionOverride,
                    TransferGroupId = first.TransferGroupId,
                    Amount = charge.Sum(row => row.Amount),
                    OverrideApplied = first.OverrideApplied,
                    CategorySource = first.CategorySource,
                    LedgerTransactionId = first.LedgerTransactionId,
                    IsBusinessShare = first.IsBusinessShare
                };
            }).ToList();
        }

        public (int, List<RecurringSeries>) SummarizeImportForReceipt(string importSource, IReadOnlyCollection<int> accountIds)
        {
            var uncatIds = UncategorizedCategoryIds();
            // Ledger rows from this import source count as uncategorized when they have no
            // CategoryId or one listed by UncategorizedCategoryIds; the source comparison is
            // ordinal and case-sensitive.
            var uncategorizedCount = LoadLedgerTransactions().Count(t =>
                string.Equals(t.Source, importSource, StringComparison.Ordinal) &&
                (!t.CategoryId.HasValue || uncatIds.Contains(t.CategoryId.Value)));
            // Non-positive account ids are ignored, and when none remain no recurring detection
            // runs.
            var ids = accountIds.Where(id => id > 0).ToHashSet();
            var recurring = new List<RecurringSeries>();
            if (ids.Count > 0)
            {
                // Detection runs per account with minMonths 3 and tolerance 0.15, and the combined
                // results are sorted again by monthly cost.
                foreach (var accountRows in LoadTransactions().Where(t => ids.Contains(t.AccountId)).GroupBy(t => t.AccountId))
                    recurring.AddRange(DetectRecurring(accountRows.ToList(), 3, 0.15m));
                recurring = recurring.OrderByDescending(r => r.MedianMonthly).ToList();
            }
            return (uncategorizedCount, recurring);
        }

        public void SaveCategoryBudgets(IEnumerable<(string, string, decimal)> updates)
        {
            WithDataWriteLock(() =>
            {
                var rows = ReadCsv("category-budgets.csv");
                // Keys are case-insensitive, and ToDictionary throws if two rows share a Category
                // that differs only in case.
                var byCategory = rows.ToDictionary(r => r.GetValueOrDefault("Category", ""), r => r, StringComparer.OrdinalIgnoreCase);
                foreach (var (category, bucketOverride, monthlyBudget) in updates)
                {
                    // A blank category is skipped, and a new category is appended with empty
                    // fields, so existing rows keep their file order and Notes.
                    if (string.IsNullOrWhiteSpace(category)) continue;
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
                    row["BucketOverride"] = bucketOverride ?? "";
                    // A budget of zero or less clears the cell. Otherwise up to two decimals are
                    // written with invariant culture, so 12.5 becomes "12.5" and 200 becomes
                    // "200".
                    row["MonthlyBudget"] = monthlyBudget > 0m ? monthlyBudget.ToString("0.##", CultureInfo.InvariantCulture) : "";
                }

                var sb = new StringBuilder();
                sb.AppendLine("Category,BucketOverride,MonthlyBudget,Notes");
                foreach (var r in rows)
                    sb.Append(CsvEscape(r.GetValueOrDefault("Category", ""))).Append(',')
                      .Append(CsvEscape(r.GetValueOrDefault("BucketOverride", ""))).Append(',')
                      .Append(CsvEscape(r.GetValueOrDefault("MonthlyBudget", ""))).Append(',')
                      .AppendLine(CsvEscape(r.GetValueOrDefault("Notes", "")));
                WriteDataText("category-budgets.csv", sb.ToString());
            });
        }

        public Dictionary<string, GapFlag> LoadGapFlags()
        {
            var rows = ReadCsv("gap-flags.csv");
            var flags = new Dictionary<string, GapFlag>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                // Keys are trimmed, blank keys are skipped, and a later row with the same key (in
                // any case) replaces an earlier one.
                var key = r.GetValueOrDefault("NormalizedKey", "").Trim();
                if (string.IsNullOrWhiteSpace(key)) continue;
                flags[key] = new GapFlag
                {
                    NormalizedKey = key,
                    DisplayPayee = r.GetValueOrDefault("DisplayPayee", ""),
                    Status = r.GetValueOrDefault("Status", ""),
                    Notes = r.GetValueOrDefault("Notes", ""),
                    FlaggedDate = DateTime.TryParse(r.GetValueOrDefault("FlaggedDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var flagged)
                        ? flagged
                        : DateTime.Today
                };
            }
            return flags;
        }

        public void UpsertGapFlag(GapFlag flag)
        {
            WithDataWriteLock(() =>
            {
                var flags = LoadGapFlags();
                // An entry with the same key, matched case-insensitively, is replaced whole.
                flags[flag.NormalizedKey] = flag;
                var sb = new StringBuilder();
                sb.AppendLine("NormalizedKey,DisplayPayee,Status,Notes,FlaggedDate");
                // The file is rewritten sorted by key, with dates written as yyyy-MM-dd so
                // LoadGapFlags can parse them back.
                foreach (var f in flags.Values.OrderBy(x => x.NormalizedKey, StringComparer.Ordinal))
                    sb.Append(CsvEscape(f.NormalizedKey)).Append(',').Append(CsvEscape(f.DisplayPayee)).Append(',')
                      .Append(CsvEscape(f.Status)).Append(',').Append(CsvEscape(f.Notes)).Append(',')
                      .AppendLine(f.FlaggedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                WriteDataText("gap-flags.csv", sb.ToString());
            });
        }

        public void DeleteGapFlag(string normalizedKey)
        {
            WithDataWriteLock(() =>
            {
                var flags = LoadGapFlags();
                // An unknown key returns early, so the file is not rewritten.
                if (!flags.ContainsKey(normalizedKey)) return;
                flags.Remove(normalizedKey);
                var sb = new StringBuilder();
                sb.AppendLine("NormalizedKey,DisplayPayee,Status,Notes,FlaggedDate");
                foreach (var f in flags.Values.OrderBy(x => x.NormalizedKey, StringComparer.Ordinal))
                    sb.Append(CsvEscape(f.NormalizedKey)).Append(',').Append(CsvEscape(f.DisplayPayee)).Append(',')
                      .Append(CsvEscape(f.Status)).Append(',').Append(CsvEscape(f.Notes)).Append(',')
                      .AppendLine(f.FlaggedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                WriteDataText("gap-flags.csv", sb.ToString());
            });
        }
    }
}
