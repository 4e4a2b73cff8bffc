/*
 * Rewrites transaction categories in the transactions CSV, appends new categories, and builds the
 * payee keys and payee-rule map used to pick a category from a payee. Both writers run inside
 * WithDataWriteLock. The category update rewrites every ledger row in a fixed column list and then
 * invalidates the transaction cache. AppendCategory reuses a category whose name matches without
 * regard to case, or appends a row with the next id. LookupPayeeRule normalizes the raw payee two
 * ways and tries the sorted key before the plain one. Its map comes from enabled non-user rules,
 * keeping the highest usage count per pattern and leaving out reserved uncategorized ids.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

/// <summary>
/// Core file read/write for the CSV data files.
/// </summary>
public partial class DataService
{
    public int UpdateLedgerTransactionCategories(
        IReadOnlyDictionary<int, int> txIdToCategoryId,
        string categorySource = "")
    {
        // Compatibility adapter for older callers; an empty source leaves
        // each row's existing category source unchanged.
        var updates = new Dictionary<int, (int CategoryId, string CategorySource)>();
        // Every entry gets the same source string, so one call cannot mix sources across rows.
        foreach (KeyValuePair<int, int> update in txIdToCategoryId)
        {
            updates[update.Key] = (update.Value, categorySource);
        }
        return UpdateLedgerTransactionCategoriesDetailed(updates);
    }

    public int UpdateLedgerTransactionCategoriesDetailed(
        IReadOnlyDictionary<int, (int CategoryId, string CategorySource)> updates)
    {
        return WithDataWriteLock(() =>
        {
        // These checks run inside the lock. An empty update set or a missing file returns 0
        // without writing anything.
        if (updates.Count == 0) return 0;
        if (!DataFileExists("transactions.csv")) return 0;

        var rows = ReadCsv("transactions.csv");
        int updated = 0;
        var sb = new StringWriter();
        sb.WriteLine(TransactionsCsvHeader);
        foreach (var row in rows)
        {
            // An unparsable TransactionId leaves the row unmatched, but the row is still written
            // back unchanged below.
            if (int.TryParse(row.GetValueOrDefault("TransactionId", "0"), out int txId)
                && updates.TryGetValue(txId, out var update))
            {
                row["CategoryId"] = update.CategoryId.ToString(CultureInfo.InvariantCulture);
                // An empty source leaves the existing CategorySource cell as it was.
                if (!string.IsNullOrEmpty(update.CategorySource))
                {
                    row["CategorySource"] = update.CategorySource;
                }
                // Only rows actually found in the file are counted. An id missing from the file
                // adds nothing, and two rows sharing one id count twice.
                updated++;
            }

            // Every row is written in this fixed column order. Cells for names missing from the
            // row are written blank, and columns outside this list are not carried into the
            // rewritten file.
            WriteCsvRow(sb, new[]
            {
                row.GetValueOrDefault("TransactionId", ""),
                row.GetValueOrDefault("Date", ""),
                row.GetValueOrDefault("AccountId", ""),
                row.GetValueOrDefault("AccountName", ""),
                row.GetValueOrDefault("Amount", ""),
                row.GetValueOrDefault("Description", ""),
                row.GetValueOrDefault("Payee", ""),
                row.GetValueOrDefault("CategoryId", ""),
                row.GetValueOrDefault("Subcategory", ""),
                row.GetValueOrDefault("Tags", ""),
                row.GetValueOrDefault("TransferGroupId", ""),
                row.GetValueOrDefault("Source", ""),
                row.GetValueOrDefault("Notes", ""),
                row.GetValueOrDefault("ExcludedFromBudget", ""),
                row.GetValueOrDefault("CategorySource", ""),
                row.GetValueOrDefault("SourceRowIdentity", ""),
                row.GetValueOrDefault("ReportExclusionOverride", "")
            });
        }

        WriteKnownLedgerMutation("transactions.csv", sb.ToString());
        // The cache is invalidated after the write, so later transaction reads pick up the new
        // categories.
        _txCache.Invalidate();
        return updated;
        });
    }

    public CategoryAddResult AppendCategory(string name, bool isIncome = false)
    {
        return WithDataWriteLock(() =>
        {
        // Trim whitespace edges to validate the input; a new name is stored
        // as typed, without rewriting its case.
        string trimmed = NormalizeNewCategoryName(CategoryNameIdentity.TrimEdges(name));
        var existing = LoadCategories();
        // Names are compared after trimming their edges and without regard to case, so "Food" and
        // " food" are the same name.
        Category[] sameRowLocalName = existing.Where(c =>
            string.Equals(CategoryNameIdentity.TrimEdges(c.Name), trimmed, StringComparison.OrdinalIgnoreCase)).ToArray();
        // When two or more rows already share the name, the method throws rather than pick one of
        // them.
        if (sameRowLocalName.Length > 1)
        {
            throw new CategoryNameCollisionException();
        }
        Category? existingCategory = sameRowLocalName.SingleOrDefault();
        if (existingCategory is not null)
        {
            return new CategoryAddResult
            {
                CategoryId = existingCategory.CategoryId,
                Name = existingCategory.Name,
                AlreadyExisted = true
            };
        }

        var sb = new StringWriter();

        if (!DataFileExists("categories.csv"))
        {
            // The header is written only when the file does not exist yet, because the text is
            // appended rather than rewritten.
            sb.Write("CategoryId,Name,ParentCategoryId,IsIncome,Color,Icon,Notes" + Environment.NewLine);
        }

        // The new id is one more than the largest existing id, or 1 when there are no categories,
        // so ids 1, 2 and 9 give 10.
        int nextId = existing.Select(c => c.CategoryId).DefaultIfEmpty(0).Max() + 1;
        WriteCsvRow(sb, new[]
        {
            nextId.ToString(CultureInfo.InvariantCulture),
            trimmed, "", isIncome ? "true" : "false", "", "", ""
        });

        AppendDataText("categories.csv", sb.ToString());
        return new CategoryAddResult
        {
            CategoryId = nextId,
            Name = trimmed,
            AlreadyExisted = false
        };
        });
    }

    /// <summary>
    /// Validates a new category name: it is required and bounded at 100 characters.
    /// </summary>
    private static string NormalizeNewCategoryName(string name)
    {
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Category name is required.", nameof(name));
        }
        if (trimmed.Length > 100)
        {
            // The limit is counted in UTF-16 chars after trimming, so a 101-character name throws.
            throw new ArgumentException("Category name too long (max 100 characters).", nameof(name));
        }
        return trimmed;
    }

    public static string NormalizePayee(string payee)
    {
        if (string.IsNullOrEmpty(payee)) return "";
        var n = payee.ToLowerInvariant();
        // For "AMAZON MKTPLACE #1234 03/15", the date and "#1234" are removed, the remaining
        // non-letters become spaces and the spacing is collapsed, which leaves "amazon mktplace".
        n = Regex.Replace(n, @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " ");
        n = Regex.Replace(n, @"#\d+", " ");
        n = Regex.Replace(n, @"\b\d{4,}\b", " ");
        n = Regex.Replace(n, @"[^a-z\s]", " ");
        n = Regex.Replace(n, @"\s+", " ").Trim();
        // Words shorter than three letters are dropped, and at most the first three remaining
        // words form the key.
        return string.Join(" ", n.Split(' ').Where(w => w.Length >= 3).Take(3));
    }

    public static string NormalizePayeeSmart(string payee)
    {
        if (string.IsNullOrEmpty(payee)) return "";

        var n = payee.ToLowerInvariant();
        n = Regex.Replace(n, @"\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b", " ");
        n = Regex.Replace(n, @"#\d+", " ");
        n = Regex.Replace(n, @"\b\d{4,}\b", " ");
        n = Regex.Replace(n, @"[^a-z\s]", " ");
        n = Regex.Replace(n, @"\s+", " ").Trim();

        // Unlike NormalizePayee, stop words and duplicates are removed and the first three words
        // are sorted, so reordered descriptors of one merchant share a key.
        var words = n.Split(' ')
            .Where(w => w.Length >= 3 && !StopWords.Contains(w))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .OrderBy(w => w, StringComparer.Ordinal)
            .ToList();

        return string.Join(" ", words);
    }

    public int? LookupPayeeRule(string rawPayee)
    {
        if (string.IsNullOrEmpty(rawPayee)) return null;
        var rules = LoadPayeeRuleMap();
        if (rules.Count == 0) return null;

        // Rule keys must be stored in one of the two normalized forms. The smart key is tried
        // first, and the plain key is the fallback.
        string smart = NormalizePayeeSmart(rawPayee);
        if (!string.IsNullOrEmpty(smart) && rules.TryGetValue(smart, out int smartCat))
            return smartCat;

        string normalized = NormalizePayee(rawPayee);
        if (!string.IsNullOrEmpty(normalized) && rules.TryGetValue(normalized, out int cat))
            return cat;

        return null;
    }

    public List<PayeeRule> LoadPayeeRules()
    {
        var rows = ReadCsv("payee-rules.csv");
        var rules = new List<PayeeRule>();
        foreach (var r in rows)
        {
            string payee = r.GetValueOrDefault("PayeePattern", "");
            if (string.IsNullOrEmpty(payee))
            {
                continue;
            }

            // Rows with a blank pattern, or a category id that is unparsable or not positive, are
            // skipped before the extra rule columns are read.
            if (int.TryParse(r.GetValueOrDefault("CategoryId", "0"), out int catId) && catId > 0)
            {
                var rule = new PayeeRule
                {
                    PayeePattern = payee,
                    CategoryId = catId,
                    UsageCount = int.TryParse(r.GetValueOrDefault("UsageCount", "0"), out int uc) ? uc : 0,
                    LastSeen = ParseDate(r.GetValueOrDefault("LastSeen", "")) ?? DateTime.MinValue,
                    CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue
                };

                if (TryReadCategoryRuleColumns(r, rule))
                {
                    rules.Add(rule);
                }
            }
        }
        return rules;
    }

    public Dictionary<string, int> LoadPayeeRuleMap()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rankingByPattern = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var reservedIds = UncategorizedCategoryIds();
        // Learned/seeded merchant evidence is speculative, so quarantined
        // rules remain visible for audit but must not categorize new imports.
        // User rules drive assignment through the category-rules path instead.
        foreach (var rule in LoadPayeeRules().Where(r => !r.IsUserRule && r.Enabled))
        {
            // The comparison is strict, so on equal usage counts the rule read first keeps the
            // pattern. Usage 3 followed by 5 switches to the second rule, while 3 followed by 3
            // does not.
            if (!rankingByPattern.TryGetValue(rule.PayeePattern, out int usage) || rule.UsageCount > usage)
            {
                map[rule.PayeePattern] = rule.CategoryId;
                rankingByPattern[rule.PayeePattern] = rule.UsageCount;
            }
        }
        // Stale legacy "Uncategorized" payee rules must not keep
        // auto-assigning; drop reserved ids from the auto map so
        // UncategorizedMonthApplier can resolve the current Uncategorized.
        foreach (string key in map.Where(pair => reservedIds.Contains(pair.Value)).Select(pair => pair.Key).ToArray())
        {
            map.Remove(key);
        }
        return map;
    }
}
