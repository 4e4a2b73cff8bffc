/*
 * Keeps the payee category rules: learned rules, which record how often a normalized payee was put
 * in a category, and user rules, which the Settings page builds with a match operator, optional
 * account, amount bounds, direction and priority. Writers load the rules through LoadPayeeRules,
 * change the list in memory and rewrite the whole file through WritePayeeRules inside
 * WithDataWriteLock. TryReadCategoryRuleColumns validates one stored row when rules are read back.
 * BuildCategoryRuleCandidate and ParseRuleAmount turn form input into a candidate, which
 * PreviewCategoryRule tries against the visible ledger without writing. The bulk methods touch
 * only transactions with no category or an Uncategorized one and apply changes through
 * UpdateLedgerTransactionCategories with source "rule".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZenviVia.Services;

public partial class DataService {
    /// <summary>
    /// Returns true only when a new learned rule was added. An existing learned rule with the same
    /// pattern, ignoring case, is pointed at categoryId with its count bumped, and the method
    /// returns false. User rules are never matched here, so a user rule with the same text stays
    /// untouched and a separate learned rule is created beside it. A blank pattern or a categoryId
    /// of zero or less returns false without loading or writing.
    /// </summary>
    public bool UpsertPayeeRule(string payeePattern, int categoryId) {
        return WithDataWriteLock(() => {
            var normalized = (payeePattern ?? "").Trim();
            if (string.IsNullOrEmpty(normalized) || categoryId <= 0) { return false; }
            var rules = LoadPayeeRules();
            // Dates are kept at day precision in UTC, which matches the yyyy-MM-dd text
            // WritePayeeRules writes.
            var now = DateTime.UtcNow.Date;
            var existing = rules.FirstOrDefault(r => !r.IsUserRule
                && string.Equals(r.PayeePattern, normalized, StringComparison.OrdinalIgnoreCase));
            if (existing != null) {
                existing.CategoryId = categoryId;
                existing.UsageCount += 1;
                existing.LastSeen = now;
            } else {
                rules.Add(new PayeeRule {
                    PayeePattern = normalized, CategoryId = categoryId, UsageCount = 1, LastSeen = now,
                    CreatedAt = now
                });
            }
            // The whole list, user rules included, is rewritten, so the rules loaded above must be
            // the complete set.
            WritePayeeRules("payee-rules.csv", rules);
            return existing == null;
        });
    }

    /// <summary>
    /// Applies many learned-rule hits with one load and one write. Entries with an empty payee or a
    /// category id of zero or less are dropped, and payees are matched as given, with no trimming.
    /// Returns the number of entries applied, so duplicates count each time: updates for "Cafe"
    /// then "CAFE" create one rule with UsageCount 2, return 2, and the later category wins.
    /// </summary>
    public int UpsertPayeeRulesBatch(IEnumerable<(string Payee, int CategoryId)> updates) => WithDataWriteLock(() => {
        var pending = updates.Where(u => !string.IsNullOrEmpty(u.Payee) && u.CategoryId > 0).ToList();
        // With nothing valid to apply, the rules file is neither loaded nor written.
        if (pending.Count == 0) { return 0; }
        var rules = LoadPayeeRules();
        var byPattern = new Dictionary<string, PayeeRule>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first learned rule when two stored patterns differ only in case, so the
        // later duplicate is never updated.
        foreach (var rule in rules.Where(r => !r.IsUserRule)) { byPattern.TryAdd(rule.PayeePattern, rule); }
        var now = DateTime.UtcNow.Date;
        var touched = 0;
        foreach (var (payee, category) in pending) {
            if (byPattern.TryGetValue(payee, out var existing)) {
                existing.CategoryId = category;
                existing.UsageCount += 1;
                existing.LastSeen = now;
            } else {
                var created = new PayeeRule {
                    PayeePattern = payee, CategoryId = category, UsageCount = 1, LastSeen = now, CreatedAt = now
                };
                rules.Add(created);
                // Registering the new rule lets a later entry for the same payee in this batch
                // update it instead of adding a second row.
                byPattern[payee] = created;
            }
            touched++;
        }
        WritePayeeRules("payee-rules.csv", rules);
        return touched;
    });

	    /// <summary>
	    /// Assigns categoryId to every visible transaction that has no category or an Uncategorized
	    /// one and whose payee normalizes to the pattern, then records that pattern as a learned
	    /// rule. Returns the count UpdateLedgerTransactionCategories reports. Returns zero for a
	    /// blank pattern, a non-positive id, or a target that is itself an Uncategorized category.
	    /// </summary>
	    public int CategorizeByPayeePattern(string normalizedPattern, int categoryId) {
	        return WithDataWriteLock(() => {
	            var pattern = (normalizedPattern ?? "").Trim();
	            if (string.IsNullOrEmpty(pattern) || categoryId <= 0) { return 0; }
	            var uncategorized = new HashSet<int>(LoadCategories()
	                .Where(c => CategoryNameIdentity.IsUncategorized(c.Name)).Select(c => c.CategoryId));
	            if (uncategorized.Contains(categoryId)) { return 0; }
	            var txns = LoadLedgerTransactions();
	            var vis = CurrentVisibleAccountIds();
	            // A null visible set means every account is in view; otherwise rows from hidden
	            // accounts are left out.
	            if (vis != null) { txns = txns.Where(t => vis.Contains(t.AccountId)).ToList(); }
	            var updates = new Dictionary<int, int>();
	            foreach (var txn in txns) {
	                if (txn.CategoryId.HasValue && !uncategorized.Contains(txn.CategoryId.Value)) { continue; }
	                // Rows with no payee fall back to their description.
	                var payee = string.IsNullOrEmpty(txn.Payee) ? txn.Description : txn.Payee;
	                // A row matches if either NormalizePayeeSmart or NormalizePayee produces the
	                // pattern, ignoring case.
	                if (string.Equals(NormalizePayeeSmart(payee), pattern, StringComparison.OrdinalIgnoreCase)
	                    || string.Equals(NormalizePayee(payee), pattern, StringComparison.OrdinalIgnoreCase)) {
	                    updates[txn.TransactionId] = categoryId;
	                }
	            }
	            var touched = updates.Count > 0 ? UpdateLedgerTransactionCategories(updates, "rule") : 0;
	            // The learned rule is recorded only when at least one row actually changed.
	            if (touched > 0) { UpsertPayeeRule(pattern, categoryId); }
	            return touched;
	        });
	    }

    /// <summary>
    /// Runs the full rule engine over visible rows that are uncategorized and whose category source
    /// is not user-chosen. Scanned counts those rows, Previewed counts the distinct transactions
    /// the engine resolved, and Categorized is what UpdateLedgerTransactionCategories reports
    /// applying. An empty engine returns all zeros without reading the ledger.
    /// </summary>
    public (int Scanned, int Previewed, int Categorized) SweepRulesOverUncategorized() {
        return WithDataWriteLock(() => {
            var engine = BuildCategoryRuleEngine();
            if (engine.IsEmpty) { return (0, 0, 0); }
            var txns = LoadLedgerTransactions();
            var vis = CurrentVisibleAccountIds();
            if (vis != null) { txns = txns.Where(t => vis.Contains(t.AccountId)).ToList(); }
            var uncategorized = UncategorizedCategoryIds();
            var updates = new Dictionary<int, int>();
            var scanned = 0;
            foreach (var txn in txns) {
                if (txn.CategoryId.HasValue && !uncategorized.Contains(txn.CategoryId.Value)) { continue; }
                // An Uncategorized row whose source is manual, ai or heuristic is still skipped,
                // so the sweep does not override those choices.
                if (IsUserChosenCategorySource(txn.CategorySource)) { continue; }
                scanned++;
                var hit = engine.Resolve(txn);
                if (hit != null) { updates[txn.TransactionId] = hit.CategoryId; }
            }
            var applied = updates.Count > 0 ? UpdateLedgerTransactionCategories(updates, "rule") : 0;
            return (scanned, updates.Count, applied);
        });
    }

    /// <summary>
    /// Serializes the rules to CSV text and hands it to WriteDataText in one call. The first column
    /// holds the learned pattern, or for a user rule the prefix plus RuleId; a user rule carries
    /// its match text in a later column instead. A MinValue date is written blank, amounts use two
    /// decimals in invariant culture, and user-only fields are blank on learned rows.
    /// </summary>
    private void WritePayeeRules(string fileName, IEnumerable<PayeeRule> rules) {
        var writer = new StringWriter();
        writer.WriteLine(PayeeRulesCsvHeader);
        // User rules sort first, in priority order; learned rules follow, busiest first.
        foreach (var rule in rules.Where(x => x.IsUserRule).OrderBy(x => x.Priority)
                     .ThenBy(x => x.RuleId, StringComparer.Ordinal)
                     .Concat(rules.Where(x => !x.IsUserRule).OrderByDescending(x => x.UsageCount)
                         .ThenBy(x => x.PayeePattern, StringComparer.Ordinal))) {
            WriteCsvRow(writer,
                rule.IsUserRule ? UserRuleLegacyKeyPrefix + rule.RuleId : rule.PayeePattern,
                rule.CategoryId.ToString(CultureInfo.InvariantCulture),
                rule.UsageCount.ToString(CultureInfo.InvariantCulture),
                rule.LastSeen == DateTime.MinValue ? "" : rule.LastSeen.ToString("yyyy-MM-dd"),
                rule.CreatedAt == DateTime.MinValue ? "" : rule.CreatedAt.ToString("yyyy-MM-dd"),
                rule.RuleId,
                rule.IsUserRule ? "user" : "learned",
                rule.IsUserRule ? rule.Operator : "",
                rule.AccountId?.ToString(CultureInfo.InvariantCulture) ?? "",
                rule.MinAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                rule.MaxAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                rule.Direction,
                rule.IsUserRule ? rule.Priority.ToString(CultureInfo.InvariantCulture) : "",
                rule.Enabled ? "true" : "false",
                rule.IsUserRule ? rule.PayeePattern : "",
                rule.IsUserRule ? rule.DisplayName : "");
        }
        WriteDataText(fileName, writer.ToString());
    }

    /// <summary>
    /// The one predicate for "the user says this transaction belongs in that category", used by the rule
    /// sweep to leave such transactions alone.
    /// </summary>
    public static bool IsUserChosenCategorySource(string source) =>
        string.Equals(source, "manual", StringComparison.OrdinalIgnoreCase)
        || string.Equals(source, "ai", StringComparison.OrdinalIgnoreCase)
        || string.Equals(source, "heuristic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads one user-rule data row (keyed by header name), validating the shape in full.
    /// Returns false for any malformed row rather than guessing: a half-specified rule must never be able
    /// to classify somebody's money.
    /// </summary>
    private static bool TryReadCategoryRuleColumns(Dictionary<string, string> r, PayeeRule rule) {
        // Any Kind other than "user", after trimming and lower-casing, reads as learned.
        var kind = r.GetValueOrDefault("Kind", "").Trim().ToLowerInvariant();
        rule.Kind = kind == "user" ? "user" : "learned";
        rule.RuleId = r.GetValueOrDefault("RuleId", "").Trim();
        var enabledText = r.GetValueOrDefault("Enabled", "").Trim();
        if (enabledText.Length == 0) {
            // A user rule with no Enabled value fails closed: enabling a rule the user never saw as on
            // would be an unauthorized act.
            if (rule.IsUserRule) { return false; }
            rule.Enabled = true;
        } else if (bool.TryParse(enabledText, out var enabled)) {
            rule.Enabled = enabled;
        } else {
            if (rule.IsUserRule) { return false; }
            rule.Enabled = false;
        }
        // Learned rows need no further columns. rule.PayeePattern must already hold the row's key
        // before this call, since it is read here.
        if (!rule.IsUserRule) {
            // A learned row whose PayeePattern carries the user-rule prefix is ambiguous, so it fails closed.
            return !rule.PayeePattern.StartsWith(UserRuleLegacyKeyPrefix, StringComparison.Ordinal);
        }
        if (rule.RuleId.Length == 0) { return false; }
        rule.PayeePattern = r.GetValueOrDefault("MatchText", "").Trim();
        // The 200-character cap matches the one BuildCategoryRuleCandidate enforces on input.
        if (rule.PayeePattern.Length == 0 || rule.PayeePattern.Length > 200) { return false; }
        rule.DisplayName = r.GetValueOrDefault("DisplayName", "").Trim();
        rule.Operator = r.GetValueOrDefault("Operator", "").Trim().ToLowerInvariant();
        if (!CategoryRuleOperators.All.Contains(rule.Operator)) { return false; }
        rule.Direction = r.GetValueOrDefault("Direction", "").Trim().ToLowerInvariant();
        if (rule.Direction != "" && rule.Direction != "in" && rule.Direction != "out") { return false; }
        var accountText = r.GetValueOrDefault("AccountId", "").Trim();
        if (accountText.Length == 0) {
            rule.AccountId = null;
        } else if (int.TryParse(accountText, NumberStyles.None, CultureInfo.InvariantCulture, out var accountId)
                   && accountId > 0) {
            rule.AccountId = accountId;
        } else {
            return false;
        }
        if (!TryReadStoredBound(r.GetValueOrDefault("MinAmountDollars", ""), out var floor)) { return false; }
        if (!TryReadStoredBound(r.GetValueOrDefault("MaxAmountDollars", ""), out var ceiling)) { return false; }
        // A floor above the ceiling could never match, which mirrors the form check.
        if (floor.HasValue && ceiling.HasValue && floor.Value > ceiling.Value) { return false; }
        rule.MinAmountDollars = floor;
        rule.MaxAmountDollars = ceiling;
        // Priority must be a plain positive integer; a missing one fails the row because
        // first-match order depends on it.
        if (!int.TryParse(r.GetValueOrDefault("Priority", "").Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var priority) || priority <= 0) { return false; }
        rule.Priority = priority;
        return true;
    }

    /// <summary>
    /// Reads one stored amount bound back: blank means no bound, anything else must be a non-negative
    /// dollar count of at most one billion with at most two decimal places. A bound outside that range
    /// cannot have come from a row <c>BuildCategoryRuleCandidate</c> accepted, so it fails the row closed.
    /// </summary>
    private static bool TryReadStoredBound(string raw, out decimal? value) {
        value = null;
        var text = (raw ?? "").Trim();
        if (text.Length == 0) { return true; }
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var parsed)) { return false; }
        // Example: "12.50" passes; "12.505" fails because rounding to two places changes it; "-1"
        // never parses because no sign is allowed.
        if (parsed < 0m || parsed > 1_000_000_000m || decimal.Round(parsed, 2) != parsed) { return false; }
        value = parsed;
        return true;
    }

    /// <summary>
    /// Builds the rule engine from the stored payee rules and the learned payee rule map. Categories are
    /// limited to non-Uncategorized ids this data folder actually holds, so a rule pointing at a deleted id
    /// never matches. <paramref name="validCategoryIds"/> narrows that set further.
    /// </summary>
    public CategoryRuleEngine BuildCategoryRuleEngine(ISet<int> validCategoryIds = null) {
        var rules = LoadPayeeRules();
        var allowed = LoadCategories()
            .Where(c => c.CategoryId > 0 && !CategoryNameIdentity.IsUncategorized(c.Name))
            .Select(c => c.CategoryId).ToHashSet();
        // An empty validCategoryIds leaves no allowed categories at all.
        if (validCategoryIds != null) { allowed.IntersectWith(validCategoryIds); }
        return new CategoryRuleEngine(rules, LoadPayeeRuleMap(), allowed);
    }

    /// <summary>
    /// The user rules in first-match order (priority, then RuleId), ignoring Enabled: the Settings page
    /// shows disabled rules too, because the user needs to re-enable one, not only delete it.
    /// </summary>
    public List<PayeeRule> LoadUserCategoryRules() =>
        LoadPayeeRules().Where(r => r.IsUserRule).OrderBy(r => r.Priority)
            .ThenBy(r => r.RuleId, StringComparer.Ordinal).ToList();

    /// <summary>The learned payee rules, busiest first.</summary>
    public List<PayeeRule> LoadLearnedCategoryRules() =>
        LoadPayeeRules().Where(r => !r.IsUserRule).OrderByDescending(r => r.UsageCount)
            .ThenBy(r => r.PayeePattern, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Validates the Settings form into a candidate rule. Every failure is one sentence for the user; a
    /// nonexistent category or account is a validation problem, never an exception.
    /// </summary>
    public PayeeRule BuildCategoryRuleCandidate(CategoryRuleInput input, List<string> errors) {
        // Every check runs and appends its own message, so the user sees all problems at once. A
        // candidate is returned only when errors is empty, and that includes any entries the
        // caller added before the call.
        var text = (input.Text ?? "").Trim();
        if (text.Length == 0) { errors.Add("Enter the payee or description text the rule should look for."); }
        else if (text.Length > 200) { errors.Add("Keep the match text to 200 characters or fewer."); }
        // A null operator defaults to contains.
        var op = (input.Operator ?? "contains").Trim().ToLowerInvariant();
        if (!CategoryRuleOperators.All.Contains(op)) { errors.Add("Choose contains, is exactly, or starts with."); }
        var direction = (input.Direction ?? "").Trim().ToLowerInvariant();
        if (direction != "" && direction != "in" && direction != "out") {
            errors.Add("Choose money in, money out, or either.");
        }
        var category = LoadCategories().FirstOrDefault(c => c.CategoryId == input.CategoryId && c.CategoryId > 0);
        if (category == null) { errors.Add("Choose a category that exists in this data folder."); }
        else if (CategoryNameIdentity.IsUncategorized(category.Name)) {
            errors.Add("A rule has to set a real category. \"Uncategorized\" is where rows wait for one.");
        }
        // Zero or a negative account id means any account and is stored as null.
        var accountId = input.AccountId is > 0 ? input.AccountId : null;
        if (accountId != null && !LoadAccounts().Any(a => a.AccountId == accountId.Value)) {
            errors.Add("Choose an account that exists in this data folder, or any account.");
        }
        var floor = ParseRuleAmount(input.MinAmount, "smallest amount", errors);
        var ceiling = ParseRuleAmount(input.MaxAmount, "largest amount", errors);
        if (floor.HasValue && ceiling.HasValue && floor.Value > ceiling.Value) {
            errors.Add("The smallest amount is larger than the largest amount, so nothing could match.");
        }
        if ((input.RenameTo ?? "").Trim().Length > 100) {
            errors.Add("Keep the display name to 100 characters or fewer.");
        }
        // Past this point category is non-null, because a missing category always added an error.
        if (errors.Count > 0) { return null; }
        // The candidate carries no priority; PreviewCategoryRule assigns one.
        return new PayeeRule {
            RuleId = (input.RuleId ?? "").Trim(), Kind = "user", PayeePattern = text, Operator = op,
            AccountId = accountId, MinAmountDollars = floor, MaxAmountDollars = ceiling,
            Direction = direction, CategoryId = category.CategoryId, Enabled = input.Enabled
        };
    }

    /// <summary>
    /// Accepts form text such as "$1,234.50", which becomes 1234.50 once dollar signs and commas
    /// are removed. Blank gives null with no error. The checks run in order and stop at the first
    /// failure, each adding one message. Because a leading sign parses, "-5" reaches the negative
    /// check and gets the Direction hint instead of a not-a-number message.
    /// </summary>
    private static decimal? ParseRuleAmount(string raw, string label, List<string> errors) {
        var text = (raw ?? "").Trim().Replace("$", "", StringComparison.Ordinal)
            .Replace(",", "", StringComparison.Ordinal);
        if (text.Length == 0) { return null; }
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var value)) {
            errors.Add($"The {label} is not a number.");
            return null;
        }
        if (value < 0m) {
            errors.Add($"Enter the {label} as a positive number. Money in or money out is set by Direction.");
            return null;
        }
        if (decimal.Round(value, 2) != value) {
            errors.Add($"The {label} can have at most two decimal places.");
            return null;
        }
        if (value > 1_000_000_000m) {
            errors.Add($"The {label} is larger than any transaction this app records.");
            return null;
        }
        return value;
    }

    /// <summary>
    /// What saving this rule would do, plus a bounded sample for the Settings page to show before anything
    /// is written. A read only: it does not take the data write lock and never writes a file.
    /// </summary>
    public CategoryRulePreview PreviewCategoryRule(CategoryRuleInput input) {
        var preview = new CategoryRulePreview();
        var candidate = BuildCategoryRuleCandidate(input, preview.Errors);
        if (candidate == null) { return preview; }
        var current = LoadUserCategoryRules();
        // A non-blank RuleId means a saved rule is being edited; if that rule is gone, the preview
        // stops with an error and no candidate.
        var existing = candidate.RuleId.Length == 0 ? null
            : current.FirstOrDefault(r => string.Equals(r.RuleId, candidate.RuleId, StringComparison.Ordinal));
        if (candidate.RuleId.Length != 0 && existing == null) {
            preview.Errors.Add("That rule is no longer saved. It may have been deleted in another window.");
            return preview;
        }
        // An edited rule keeps its priority; a new rule takes NextCategoryRulePriority of the
        // current list.
        candidate.Priority = existing?.Priority ?? NextCategoryRulePriority(current);
        preview.Candidate = candidate;
        // The saved version of an edited rule is swapped for the candidate, so the engine sees the
        // rule set as it would be after saving.
        var rules = current.Where(r => existing == null
            || !string.Equals(r.RuleId, existing.RuleId, StringComparison.Ordinal)).Append(candidate).ToList();
        // Only category ids this data folder holds: a rule whose category was deleted never matches.
        var validIds = LoadCategories().Select(c => c.CategoryId).Where(id => id > 0).ToHashSet();
        // With an empty learned map, only user rules compete with the candidate.
        var engine = new CategoryRuleEngine(rules, new Dictionary<string, int>(), validIds);
        var uncategorized = UncategorizedCategoryIds();
        var splitIds = LoadSplitsByTxId().Keys.ToHashSet();
        var ledger = LoadLedgerTransactions();
        var visible = CurrentVisibleAccountIds();
        if (visible != null) { ledger = ledger.Where(t => visible.Contains(t.AccountId)).ToList(); }
        var matched = new List<CategoryRulePreviewRow>();
        foreach (var txn in ledger) {
            // Matching is tested against the candidate alone; ClassifyExistingRow then decides
            // whether the row would change or why it is kept.
            if (!CategoryRuleEngine.Matches(candidate, txn.Payee, txn.Description, txn.AccountId, txn.Amount)) {
                continue;
            }
            var outcome = ClassifyExistingRow(txn, candidate, engine, splitIds, uncategorized);
            matched.Add(new CategoryRulePreviewRow(txn, outcome));
            // Any outcome not listed here still counts toward MatchCount.
            switch (outcome) {
                case CategoryRuleRowOutcome.WillChange: preview.WillChangeIds.Add(txn.TransactionId); break;
                case CategoryRuleRowOutcome.AlreadyInCategory: preview.AlreadyInCategory += 1; break;
                case CategoryRuleRowOutcome.KeptManual: preview.KeptManual += 1; break;
                case CategoryRuleRowOutcome.KeptUnknownOrigin: preview.KeptUnknownOrigin += 1; break;
                case CategoryRuleRowOutcome.KeptSplit: preview.KeptSplit += 1; break;
                case CategoryRuleRowOutcome.KeptEarlierRule: preview.KeptEarlierRule += 1; break;
            }
        }
        preview.MatchCount = matched.Count;
        // Sorting puts the change-set ids in ascending order before they feed the token.
        preview.WillChangeIds.Sort();
        // Rows that will change first, then the newest matches; MatchCount above is always the whole
        // match, never this bounded sample.
        preview.Sample.AddRange(matched
            .OrderBy(m => m.Outcome == CategoryRuleRowOutcome.WillChange ? 0 : 1)
            .ThenByDescending(m => m.Transaction.Date).ThenByDescending(m => m.Transaction.TransactionId)
            .Take(10));
        // Grouping with Last keeps one row per id, so ToDictionary cannot throw on a repeated
        // TransactionId. Every WillChange id came from this ledger, so the lookup below always
        // finds it.
        var byId = ledger.GroupBy(t => t.TransactionId)
            .ToDictionary(g => g.Key, g => g.Last());
        // The token is built from the candidate and the rows that would change.
        preview.ChangeSetToken = CategoryRuleChangeSetToken(candidate,
            preview.WillChangeIds.Select(id => byId[id]));
        return preview;
    }
}
