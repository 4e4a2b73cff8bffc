/*
 * Keeps several small CSV stores in the data folder: gap flags keyed by a normalized payee,
 * cash-flow commitment plans, payee-to-category rules, categories, and bulk category edits to the
 * transaction ledger. Every writer runs inside WithDataWriteLock and follows one read-modify-write
 * path: reload the whole file through ReadCsv, change the rows in memory, then replace the file
 * with WriteDataText. AppendCategory is the exception and appends a single row. Reloading inside
 * the lock, rather than taking rows from the caller, bases each rewrite on the file's current
 * contents. The commitment tracker ties a plan to the ledger by scanning LoadTransactions for a
 * close amount and matching text. The two payee normalizers produce the keys that LookupPayeeRule
 * tries, in order, against the rule map.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using ZenviVia.FinanceCore.Budgets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;

namespace ZenviVia.Services;

public partial class DataService
{
    // ===== Gap flags =====
    // data/gap-flags.csv
    public Dictionary<string, GapFlag> LoadGapFlags()
    {
        var rows = ReadCsv("gap-flags.csv");
        // Keys compare case-insensitively, so "ABC" and "abc" rows collapse into one entry. When a
        // key repeats, the later row in the file overwrites the earlier one.
        var result = new Dictionary<string, GapFlag>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            var key = r.GetValueOrDefault("NormalizedKey", "").Trim();
            // Rows whose key is blank after trimming are dropped, so a flag can never be stored
            // under an empty key.
            if (string.IsNullOrWhiteSpace(key)) continue;
            // A missing or unparseable FlaggedDate falls back to today. Any later upsert or delete
            // then writes that fallback date back to the file, which makes it permanent.
            result[key] = new GapFlag
            {
                NormalizedKey = key,
                DisplayPayee = r.GetValueOrDefault("DisplayPayee", ""),
                Status = r.GetValueOrDefault("Status", ""),
                Notes = r.GetValueOrDefault("Notes", ""),
                FlaggedDate = DateTime.TryParse(r.GetValueOrDefault("FlaggedDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today,
            };
        }
        return result;
    }
    public void UpsertGapFlag(GapFlag flag)
    {
        WithDataWriteLock(() =>
        {
            // The file is reloaded here, under the lock, so that flags added by another writer
            // since the caller last read are kept.
            var all = LoadGapFlags();
            // Because the dictionary ignores case, a flag whose key differs only in casing
            // replaces the old entry. The file is written using the new flag's own NormalizedKey.
            all[flag.NormalizedKey] = flag;
            var sb = new StringBuilder();
            // The header and the column order must match what LoadGapFlags reads back.
            // DeleteGapFlag repeats this serialization, so both copies must change together.
            sb.AppendLine("NormalizedKey,DisplayPayee,Status,Notes,FlaggedDate");
            foreach (var f in all.Values.OrderBy(x => x.NormalizedKey))
            {
                sb.Append(CsvEscape(f.NormalizedKey)).Append(',')
                  .Append(CsvEscape(f.DisplayPayee)).Append(',')
                  .Append(CsvEscape(f.Status)).Append(',')
                  .Append(CsvEscape(f.Notes)).Append(',')
                  .AppendLine(f.FlaggedDate.ToString("yyyy-MM-dd"));
            }
            WriteDataText("gap-flags.csv", sb.ToString());
        });
    }

    public void DeleteGapFlag(string normalizedKey)
    {
        WithDataWriteLock(() =>
        {
            var all = LoadGapFlags();
            // When the key is absent, the method returns early and leaves the file untouched, so
            // deleting an unknown key is a no-op.
            if (!all.ContainsKey(normalizedKey)) return;
            all.Remove(normalizedKey);
            var sb = new StringBuilder();
            sb.AppendLine("NormalizedKey,DisplayPayee,Status,Notes,FlaggedDate");
            foreach (var f in all.Values.OrderBy(x => x.NormalizedKey))
            {
                sb.Append(CsvEscape(f.NormalizedKey)).Append(',')
                  .Append(CsvEscape(f.DisplayPayee)).Append(',')
                  .Append(CsvEscape(f.Status)).Append(',')
                  .Append(CsvEscape(f.Notes)).Append(',')
                  .AppendLine(f.FlaggedDate.ToString("yyyy-MM-dd"));
            }
            WriteDataText("gap-flags.csv", sb.ToString());
        });
    }

    // ─── Cash flow commitment plans ─────────────────────────────────────
    // A breathing-room plan records a household commitment to automate a
    // long-term transfer. The app cannot move money; it only remembers the
    // intention and looks for local evidence that the transfer happened.

    public List<CashFlowCommitmentPlan> LoadCashFlowCommitments()
    {
        // Rows that fail to parse get Id 0 or Amount 0 and are filtered out below. Blank Cadence
        // and blank Status default to Monthly and Active. The newest plan comes first, with ties
        // broken by the higher Id, so callers taking the first item get the latest plan.
        return ReadCsv(CashFlowCommitmentsFile)
            .Select(r => new CashFlowCommitmentPlan
            {
                Id = int.TryParse(r.GetValueOrDefault("Id", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0,
                Amount = Math.Max(0, ParseMoney(r.GetValueOrDefault("Amount", ""))),
                Destination = r.GetValueOrDefault("Destination", "").Trim(),
                Cadence = string.IsNullOrWhiteSpace(r.GetValueOrDefault("Cadence", "")) ? "Monthly" : r.GetValueOrDefault("Cadence", "").Trim(),
                StartBy = ParseDate(r.GetValueOrDefault("StartBy", "")),
                IfThenPlan = r.GetValueOrDefault("IfThenPlan", "").Trim(),
                Status = string.IsNullOrWhiteSpace(r.GetValueOrDefault("Status", "")) ? "Active" : r.GetValueOrDefault("Status", "").Trim(),
                CreatedUtc = ParseDate(r.GetValueOrDefault("CreatedUtc", "")) ?? DateTime.MinValue,
                Notes = r.GetValueOrDefault("Notes", "").Trim(),
            })
            .Where(p => p.Id > 0 && p.Amount > 0)
            .OrderByDescending(p => p.CreatedUtc)
            .ThenByDescending(p => p.Id)
            .ToList();
    }

    public CashFlowCommitmentPlan InstallCashFlowCommitment(decimal amount, string destination, string? ifThenPlan, DateTime? startBy)
    {
        return WithDataWriteLock(() =>
        {
            var plans = LoadCashFlowCommitments();
            // The new id is one past the highest loaded id, so an empty store starts at 1. Only
            // rows that survived the load filter count toward that maximum.
            var id = plans.Count == 0 ? 1 : plans.Max(r => r.Id) + 1;
            var plan = new CashFlowCommitmentPlan
            {
                Id = id,
                Amount = Math.Max(0, amount),
                Destination = string.IsNullOrWhiteSpace(destination) ? "Long-term transfer" : destination.Trim(),
                Cadence = "Monthly",
                StartBy = startBy?.Date,
                IfThenPlan = string.IsNullOrWhiteSpace(ifThenPlan)
                    ? "When my income lands, I will set up this automatic transfer at the bank or provider that already moves the money."
                    : ifThenPlan.Trim(),
                Status = "Active",
                CreatedUtc = DateTime.UtcNow,
            };
            plans.Add(plan);
            // The whole list is rewritten, so only rows returned by LoadCashFlowCommitments are
            // kept in the file.
            WriteCashFlowCommitments(plans);
            return plan;
        });
    }

    public CashFlowCommitmentTracker GetCashFlowCommitmentTracker(DateTime? asOf = null)
    {
        // Because the loader sorts newest first, this picks the most recently created plan that is
        // active.
        var plan = LoadCashFlowCommitments().FirstOrDefault(p => p.IsActive);
        if (plan == null)
        {
            return new CashFlowCommitmentTracker
            {
                Title = "No installed commitment yet",
                Detail = "When the plan has room, record the transfer you intend to set up at your bank, payroll, brokerage, or card servicer. The next import can look for evidence that it landed.",
            };
        }

        // asOf caps the search window. It defaults to today, so transactions dated after today are
        // ignored.
        var match = FindCommitmentMatch(plan, asOf ?? DateTime.Today);
        if (match != null)
        {
            return new CashFlowCommitmentTracker
            {
                Plan = plan,
                Match = match,
                Tone = "good",
                Title = "Installed commitment appears in the ledger",
                Detail = $"A {match.Amount:C0} transaction on {match.Date:MMM d} lines up with the {plan.Amount:C0}/mo commitment. Treat this as local evidence, not a bank connection.",
            };
        }

        return new CashFlowCommitmentTracker
        {
            Plan = plan,
            Tone = "review",
            Title = "Commitment recorded; waiting for import evidence",
            Detail = $"Look for a {plan.Amount:C0}/mo transfer to {plan.Destination}. Once the downloaded transactions show it, BrimeMex can mark this loop as landed.",
        };
    }

    private CashFlowCommitmentMatch? FindCommitmentMatch(CashFlowCommitmentPlan plan, DateTime asOf)
    {
        // The window opens a week before StartBy, or before the creation date when no StartBy is
        // set, to catch a transfer that lands slightly early.
        var start = (plan.StartBy ?? plan.CreatedUtc.Date).AddDays(-7);
        // Tolerance is 5% of the planned amount but never less than 2. For example, a 200 plan
        // accepts 190 to 210, and a 30 plan accepts 28 to 32 because 1.5 is raised to 2.
        var tolerance = Math.Max(2m, plan.Amount * 0.05m);
        var tokens = CommitmentTokens(plan.Destination)
            .Concat(CommitmentTokens(plan.IfThenPlan))
            .Where(t => t.Length >= 4)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return LoadTransactions()
            .Where(t => t.Date.Date >= start.Date && t.Date.Date <= asOf.Date)
            .Where(tx =>
            {
                // Only the magnitude is compared, so an outflow of -200 and an inflow of 200 both
                // fit a 200 plan.
                if (Math.Abs(Math.Abs(tx.Amount) - plan.Amount) > tolerance) return false;
                var haystack = $"{tx.Payee} {tx.RawPayee} {tx.Category} {tx.Account}";
                // A hit on any distinctive word from the destination or the if-then text is
                // enough. When none hits, the generic money-movement words below still decide,
                // even if the plan has tokens.
                if (tokens.Count > 0 && tokens.Any(t => haystack.Contains(t, StringComparison.OrdinalIgnoreCase))) return true;
                // "transfer" is excluded from the plan tokens but appears here, so it only counts
                // through this fallback check.
                return haystack.Contains("transfer", StringComparison.OrdinalIgnoreCase) ||
                       haystack.Contains("savings", StringComparison.OrdinalIgnoreCase) ||
                       haystack.Contains("investment", StringComparison.OrdinalIgnoreCase) ||
                       haystack.Contains("brokerage", StringComparison.OrdinalIgnoreCase) ||
                       haystack.Contains("retirement", StringComparison.OrdinalIgnoreCase) ||
                       haystack.Contains("contribution", StringComparison.OrdinalIgnoreCase);
            })
            .OrderByDescending(t => t.Date)
            .Select(t => new CashFlowCommitmentMatch
            {
                Date = t.Date.Date,
                Amount = Math.Abs(t.Amount),
                Payee = string.IsNullOrWhiteSpace(t.Payee) ? t.RawPayee : t.Payee,
                Account = t.Account,
                Category = t.Category,
            })
            .FirstOrDefault();
    }

    private static IEnumerable<string> CommitmentTokens(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        // The text is lowercased and split on every run of non-alphanumerics, and only words of
        // four or more characters that are not common filler survive. For example, "Roth
        // retirement account" yields roth, retirement and account.
        return System.Text.RegularExpressions.Regex.Split(text.ToLowerInvariant(), "[^a-z0-9]+")
            .Where(t => t.Length >= 4 && t is not ("when" or "will" or "then" or "bank" or "money" or "transfer" or "monthly"));
    }

    private void WriteCashFlowCommitments(IEnumerable<CashFlowCommitmentPlan> plans)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Id,Amount,Destination,Cadence,StartBy,IfThenPlan,Status,CreatedUtc,Notes");
        // Rows are sorted by Id and use invariant formats, which keeps the file stable across
        // cultures.
        foreach (var p in plans.OrderBy(p => p.Id))
        {
            sb.Append(p.Id.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(p.Amount.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
              .Append(CsvEscape(p.Destination)).Append(',')
              .Append(CsvEscape(p.Cadence)).Append(',')
              .Append(p.StartBy?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "").Append(',')
              .Append(CsvEscape(p.IfThenPlan)).Append(',')
              .Append(CsvEscape(p.Status)).Append(',')
              .Append(p.CreatedUtc == DateTime.MinValue ? "" : p.CreatedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
              .AppendLine(CsvEscape(p.Notes));
        }
        WriteDataText(CashFlowCommitmentsFile, sb.ToString());
    }

    /// <summary>Bulk category update: set CategoryId on a list of transaction ids. Single-pass rewrite.</summary>
    public int UpdateLedgerTransactionCategories(IReadOnlyDictionary<int, int> txIdToCategoryId, string? categorySource = "")
    {
        // Every id gets the same source. The default empty source means CategorySource is left as
        // it is, because the detailed method only stamps sources that are not empty.
        var updates = new Dictionary<int, (int CategoryId, string? Source)>();
        foreach (var kv in txIdToCategoryId)
            updates[kv.Key] = (kv.Value, categorySource);
        return UpdateLedgerTransactionCategoriesDetailed(updates);
    }

    /// <summary>Bulk category update with per-transaction source stamping. Skips missing ids.</summary>
    public int UpdateLedgerTransactionCategoriesDetailed(IReadOnlyDictionary<int, (int CategoryId, string? Source)> updates)
    {
        return WithDataWriteLock(() =>
        {
            // Both guards return 0 without touching the file. An empty request or a missing ledger
            // therefore writes nothing.
            if (updates.Count == 0) return 0;
            if (!DataFileExists("transactions.csv")) return 0;
            var rows = ReadCsv("transactions.csv");
            var updated = 0;
            using var writer = new StringWriter();
            // Every row is rewritten in the fixed column order below. That order must stay aligned
            // with TransactionsCsvHeader, or values shift under the wrong headings.
            writer.WriteLine(TransactionsCsvHeader);
            foreach (var r in rows)
            {
                // Rows whose TransactionId does not parse, and ids that were not requested, are
                // copied through unchanged. Requested ids that are absent from the ledger are
                // simply never counted.
                if (int.TryParse(r.GetValueOrDefault("TransactionId", "0"), out var id) && updates.TryGetValue(id, out var upd))
                {
                    r["CategoryId"] = upd.CategoryId.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(upd.Source)) r["CategorySource"] = upd.Source;
                    // The count is of rows changed, so an id that appears twice in the file counts
                    // twice.
                    updated++;
                }
                WriteCsvRow(writer,
                    r.GetValueOrDefault("TransactionId", ""),
                    r.GetValueOrDefault("Date", ""),
                    r.GetValueOrDefault("AccountId", ""),
                    r.GetValueOrDefault("AccountName", ""),
                    r.GetValueOrDefault("Amount", ""),
                    r.GetValueOrDefault("Description", ""),
                    r.GetValueOrDefault("Payee", ""),
                    r.GetValueOrDefault("CategoryId", ""),
                    r.GetValueOrDefault("Subcategory", ""),
                    r.GetValueOrDefault("Tags", ""),
                    r.GetValueOrDefault("TransferGroupId", ""),
                    r.GetValueOrDefault("Source", ""),
                    r.GetValueOrDefault("Notes", ""),
                    r.GetValueOrDefault("ExcludedFromBudget", ""),
                    r.GetValueOrDefault("CategorySource", ""));
            }
            WriteDataText("transactions.csv", writer.ToString());
            // The cache is invalidated only after the new file is written and while the lock is
            // still held.
            _txCache.Invalidate();
            return updated;
        });
    }

    /// <summary>Append a new category to categories.csv. Throws if name is empty or too long; returns the existing category if the name already exists (case-insensitive).</summary>
    public CategoryAddResult AppendCategory(string name, bool isIncome = false)
    {
        return WithDataWriteLock(() =>
        {
            // A null name is treated as empty, so it fails the required-name check instead of
            // throwing a null reference.
            var trimmed = (name ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed)) throw new ArgumentException("Category name is required.", nameof(name));
            if (trimmed.Length > 100) throw new ArgumentException("Category name too long (max 100 characters).", nameof(name));

            var existing = LoadCategories();
            var dup = existing.FirstOrDefault(c => string.Equals(c.Name, trimmed, StringComparison.OrdinalIgnoreCase));
            // Checking for a duplicate before appending makes repeated calls with the same name,
            // in any casing, return the original id without growing the file.
            if (dup != null) return new CategoryAddResult { CategoryId = dup.CategoryId, Name = dup.Name, AlreadyExisted = true };

            using var writer = new StringWriter();
            // The header is written only when the file does not exist yet. Otherwise the new row
            // is appended below the existing one.
            if (!DataFileExists("categories.csv"))
                writer.Write("CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes" + Environment.NewLine);
            // Ids continue one past the current maximum, and an empty category list yields 1.
            var nextId = existing.Select(c => c.CategoryId).DefaultIfEmpty(0).Max() + 1;
            WriteCsvRow(writer,
                nextId.ToString(CultureInfo.InvariantCulture),
                trimmed,
                "",
                isIncome ? "true" : "false",
                "",
                "",
                "");
            AppendDataText("categories.csv", writer.ToString());
            return new CategoryAddResult { CategoryId = nextId, Name = trimmed, AlreadyExisted = false };
        });
    }

    // ─── Payee normalization + rules ────────────────────────────────────

    /// Reduces a payee to a stable key for rule lookup. Strips dates, store numbers, &
    /// punctuation. Keeps the first three meaningful words. E.g.
    ///   "STARBUCKS #1234 12/15" → "starbucks" (#1234 stripped, 12/15 stripped)
    ///   "WALMART SUPERCENTER #5421 NEW YORK NY" → "walmart supercenter new"
    public static string NormalizePayee(string payee)
    {
        // Null and empty input both return an empty key, which callers treat as no key at all.
        if (string.IsNullOrEmpty(payee)) return "";
        var s = payee.ToLowerInvariant();
        // Strip date-like tokens (MM/DD, YYYY-MM-DD).
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " ");
        // Strip transaction/store identifiers.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"#\d+", " ");
        // Standalone numbers of four or more digits are removed, while shorter ones are left for
        // the punctuation pass to strip. For example, "CORNER DELI 0042 3/14/24" loses the date
        // and the 0042 and becomes "corner deli".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\b\d{4,}\b", " ");
        // Strip punctuation.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[^a-z\s]", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        // Words shorter than three letters, such as state codes, are dropped before the first
        // three are kept. Input made only of numbers and symbols can therefore normalize to an
        // empty string.
        return string.Join(" ", s.Split(' ').Where(w => w.Length >= 3).Take(3));
    }

    // Smart normalizer — same id/punct stripping as NormalizePayee but additionally
    // drops noise tokens that vary per transaction (POS, DEBIT, CARDNO, autopay variants,
    // city/state). Returns up to 3 meaningful tokens. Used by the rule-aware classifier
    // so "DEAL ACTION COMPANY POS DEBIT" and "DEAL ACTION COMPANY AUTOPAY" both collapse
    // to "deal action company".
    public static string NormalizePayeeSmart(string payee)
    {
        if (string.IsNullOrEmpty(payee)) return "";
        var s = payee.ToLowerInvariant();
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"#\d+", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\b\d{4,}\b", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[^a-z\s]", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        // Unlike NormalizePayee, stop words and repeats are removed before the three-word cap.
        // This lets the key reach meaningful words that appear later in a noisy payee.
        var words = s.Split(' ')
            .Where(w => w.Length >= 3 && !StopWords.Contains(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3);
        return string.Join(" ", words);
    }

    /// Look up a remembered payee → category mapping. Tries the "smart" normalizer first
    /// (most semantic match across noise tokens), then falls back to the legacy normalizer
    /// for rules already learned before this change. Returns null if no rule applies.
    public int? LookupPayeeRule(string rawPayee)
    {
        if (string.IsNullOrEmpty(rawPayee)) return null;
        // The rule map is rebuilt from the CSV on every call. Callers classifying many payees can
        // load it once and pass it around instead.
        var rules = LoadPayeeRuleMap();
        if (rules.Count == 0) return null;
        var smart = NormalizePayeeSmart(rawPayee);
        // The smart key is tried first. The legacy key is consulted only if the smart key is empty
        // or has no rule, so rules saved under either form still match.
        if (!string.IsNullOrEmpty(smart) && rules.TryGetValue(smart, out var byts)) return byts;
        var legacy = NormalizePayee(rawPayee);
        if (!string.IsNullOrEmpty(legacy) && rules.TryGetValue(legacy, out var byLegacy)) return byLegacy;
        return null;
    }

    /// All saved payee rules. Source: data/payee-rules.csv (PayeePattern, CategoryId, UsageCount, LastSeen, CreatedAt).
    public List<PayeeRule> LoadPayeeRules()
    {
        var rows = ReadCsv("payee-rules.csv");
        var result = new List<PayeeRule>();
        foreach (var r in rows)
        {
            var pattern = r.GetValueOrDefault("PayeePattern", "");
            if (string.IsNullOrEmpty(pattern)) continue;
            // Rows with a missing pattern, or with a CategoryId that is unparseable, zero or
            // negative, are skipped. Patterns are not trimmed here.
            if (!int.TryParse(r.GetValueOrDefault("CategoryId", "0"), out var catId) || catId <= 0) continue;
            result.Add(new PayeeRule
            {
                PayeePattern = pattern,
                CategoryId = catId,
                UsageCount = int.TryParse(r.GetValueOrDefault("UsageCount", "0"), out var uc) ? uc : 0,
                LastSeen = ParseDate(r.GetValueOrDefault("LastSeen", "")) ?? DateTime.MinValue,
                CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
            });
        }
        return result;
    }

    /// Quick pattern→categoryId map for the classifier loop. Stays small even with many rules.
    public Dictionary<string, int> LoadPayeeRuleMap()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var topCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in LoadPayeeRules())
        {
            // When patterns repeat, ignoring case, the rule with the higher UsageCount wins, and
            // on a tie the first one read is kept. For example, coffee→3 with usage 5 followed by
            // Coffee→7 with usage 5 keeps 3.
            if (!topCount.TryGetValue(rule.PayeePattern, out var existing) || rule.UsageCount > existing)
            {
                map[rule.PayeePattern] = rule.CategoryId;
                topCount[rule.PayeePattern] = rule.UsageCount;
            }
        }
        return map;
    }

    /// Save or update a rule. Returns true if newly created, false if updated.
    public bool UpsertPayeeRule(string payeePattern, int categoryId)
    {
        return WithDataWriteLock(() =>
        {
            var pattern = (payeePattern ?? "").Trim();
            // Invalid input returns false, the same value as an update, so callers cannot tell a
            // rejected call from an updated rule by the result alone.
            if (string.IsNullOrEmpty(pattern) || categoryId <= 0) return false;

            var rules = LoadPayeeRules();
            var nowCentral = DateTime.UtcNow.Date;
            // Matching ignores case, and only the first matching rule is updated, even if the file
            // holds duplicates of the pattern.
            var existing = rules.FirstOrDefault(r => string.Equals(r.PayeePattern, pattern, StringComparison.OrdinalIgnoreCase));
            bool isNew;
            if (existing != null)
            {
                // An update moves the rule to the new category and bumps its usage. CreatedAt is
                // left unchanged.
                existing.CategoryId = categoryId;
                existing.UsageCount += 1;
                existing.LastSeen = nowCentral;
                isNew = false;
            }
            else
            {
                rules.Add(new PayeeRule
                {
                    PayeePattern = pattern,
                    CategoryId = categoryId,
                    UsageCount = 1,
                    LastSeen = nowCentral,
                    CreatedAt = nowCentral,
                });
                isNew = true;
            }
            // The full rule list is written back, including rows this call did not touch.
            WritePayeeRules("payee-rules.csv", rules);
            return isNew;
        });
    }
}
