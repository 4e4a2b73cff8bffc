using System.Globalization;
using System.Text;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Why one historical row will or will not change, in the order the decision is made.
    /// </summary>
    private static CategoryRuleRowOutcome ClassifyExistingRow(
        LedgerTransaction t, PayeeRule candidate, CategoryRuleEngine proposedEngine,
        IReadOnlySet<int> splitParents, IReadOnlySet<int> uncategorizedIds)
    {
        // Rows with splits are checked first because their category lives in the split lines, so
        // no rule may overwrite the parent.
        if (splitParents.Contains(t.TransactionId)) return CategoryRuleRowOutcome.KeptSplit;
        if (IsUserChosenCategorySource(t.CategorySource)) return CategoryRuleRowOutcome.KeptManual;
        if (t.CategoryId is not null && !uncategorizedIds.Contains(t.CategoryId.Value)
            && string.IsNullOrWhiteSpace(t.CategorySource))
        {
            // A real category with no recorded source may have been chosen by hand, so leave it.
            return CategoryRuleRowOutcome.KeptUnknownOrigin;
        }
        // Ask the engine with the candidate already in place which user rule fires first for this
        // row; only the candidate itself may change it.
        var decisive = proposedEngine.FirstUserRule(t.Payee, t.Description, t.AccountId, t.Amount);
        if (decisive is not null && !ReferenceEquals(decisive, candidate))
            return CategoryRuleRowOutcome.KeptEarlierRule;
        // Another user rule decides this row first; the candidate is not the reason it would change.
        if (t.CategoryId == candidate.CategoryId) return CategoryRuleRowOutcome.AlreadyInCategory;
        return CategoryRuleRowOutcome.WillChange;
    }

    /// <summary>
    /// The categories that mean "not decided". A rule that pointed at one would sort the row as
    /// decided without deciding it, so they can never be the destination of a rule.
    /// </summary>
    private HashSet<int> UncategorizedCategoryIds() =>
        LoadCategories().Where(c => CategoryNameIdentity.IsUncategorized(c.Name))
            .Select(c => c.CategoryId).ToHashSet();

    /// <summary>
    /// A priority above every rule that already exists. Rules parked at <see cref="int.MaxValue"/>
    /// are excluded so they do not push new user rules past the end of the range.
    /// </summary>
    private static int NextCategoryRulePriority(IEnumerable<PayeeRule> userRules) =>
        userRules.Select(r => r.Priority).Where(p => p < int.MaxValue).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Fingerprints the rule and the exact rows the user was shown, so a save can detect that
    /// anything changed since the preview.
    /// </summary>
    private static string CategoryRuleChangeSetToken(PayeeRule rule, IEnumerable<LedgerTransaction> rows)
    {
        // The version tag leads the text so a change to this layout gives different tokens and
        // stale previews are rejected.
        var sb = new StringBuilder()
            .Append("category-rule-apply-v1\n")
            .Append(rule.RuleId).Append('\n')
            .Append(rule.Operator).Append('\n')
            .Append(rule.PayeePattern).Append('\n')
            .Append(rule.AccountId?.ToString(CultureInfo.InvariantCulture) ?? "").Append('\n')
            .Append(rule.MinAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "").Append('\n')
            .Append(rule.MaxAmountDollars?.ToString("0.00", CultureInfo.InvariantCulture) ?? "").Append('\n')
            .Append(rule.Direction).Append('\n')
            .Append(rule.CategoryId.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append(rule.Enabled ? "1" : "0").Append('\n');
        // Rows are sorted by id so the same set always hashes the same, whatever order it was
        // loaded in.
        foreach (var t in rows.OrderBy(t => t.TransactionId))
        {
            sb.Append(t.TransactionId.ToString(CultureInfo.InvariantCulture)).Append(':')
              .Append(t.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "").Append(':')
              .Append(t.CategorySource).Append('\n');
        }
        // SHA-256 over UTF-8 text, as 64 lowercase hex characters; compared ordinally against the
        // caller's token.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Save a payee/category rule, and optionally re-categorize existing transactions. Applying the
    /// rule to history needs the preview's token and, for a large number of changes, explicit
    /// confirmation.
    /// </summary>
    public CategoryRuleSaveResult SaveCategoryRule(
        CategoryRuleInput input, bool applyToExisting, string previewToken, bool confirmedLargeApply) =>
        WithDataWriteLock(() =>
        {
            // A partner-scoped request may read rules but never save them.
            if (IsRequestScopedToPartner)
                return new CategoryRuleSaveResult { Message = "The account holder manages category rules." };
            // The preview is rebuilt inside the write lock, so the checks below see the same data
            // the write will use.
            var preview = PreviewCategoryRule(input);
            if (!preview.IsValid || preview.Candidate is null)
            {
                return new CategoryRuleSaveResult
                    { Message = string.Join(" ", preview.Errors), Preview = preview };
            }
            // With no token the user has not seen a preview, so nothing is written and the fresh
            // preview is returned.
            if (string.IsNullOrWhiteSpace(previewToken))
            {
                return new CategoryRuleSaveResult
                    { Message = "Review the matching transactions below, then save.", Preview = preview };
            }
            if (applyToExisting && !preview.Candidate.Enabled)
            {
                // Never let preview and write disagree about a disabled rule.
                return new CategoryRuleSaveResult
                {
                    Message = "A turned-off rule cannot be applied to existing transactions. Turn it on, " +
                              "or save without applying.",
                    Preview = preview
                };
            }
            // The token is only required when history is touched; a plain save does not depend on
            // what the rows looked like.
            if (applyToExisting && !string.Equals(previewToken, preview.ChangeSetToken, StringComparison.Ordinal))
            {
                return new CategoryRuleSaveResult
                {
                    Message = "Your transactions or rules changed since that preview. Nothing was saved; " +
                              "review the updated matches and save again.",
                    Preview = preview
                };
            }
            // Large applies stop here until confirmation is ticked, and the rule itself is not
            // saved either.
            if (applyToExisting && preview.NeedsLargeConfirmation && !confirmedLargeApply)
            {
                return new CategoryRuleSaveResult
                {
                    Message = $"This would re-categorize {preview.WillChangeIds.Count:N0} transactions. Tick the " +
                              "confirmation box to go ahead. Nothing was saved.",
                    Preview = preview
                };
            }

            var candidate = preview.Candidate!;
            var rules = LoadPayeeRules();
            var today = DateTime.UtcNow.Date;
            // An empty rule id marks a rule that has not been stored yet.
            bool isNew = candidate.RuleId.Length == 0;

            // Whitespace-only means no display name override.
            string proposedName = (input.RenameTo ?? "").Trim();
            candidate.DisplayName = proposedName;
            PayeeRule? prior = null;
            if (isNew)
            {
                // Twelve hex characters taken from a new GUID become the stored rule id.
                candidate.RuleId = Guid.NewGuid().ToString("N")[..12];
                candidate.CreatedAt = today;
                candidate.LastSeen = today;
                rules.Add(candidate);
            }
            else
            {
                // Keep the stored row's created date and usage counter.
                prior = rules.First(r => r.IsUserRule
                                         && string.Equals(r.RuleId, candidate.RuleId, StringComparison.Ordinal));
                candidate.CreatedAt = prior.CreatedAt;
                candidate.UsageCount = prior.UsageCount;
                candidate.LastSeen = today;
                rules[rules.IndexOf(prior)] = candidate;
            }
            // The rule list is written before any rename or row change, so an applied change
            // always points at a stored rule.
            WritePayeeRules("payee-rules.csv", rules);
            // Removing the name, or moving the rule's pattern away from the one it labelled, retires
            // the old label for that pattern.
            if (prior is not null && prior.DisplayName.Length > 0
                && (proposedName.Length == 0
                    || !string.Equals(prior.PayeePattern, candidate.PayeePattern, StringComparison.OrdinalIgnoreCase)))
                RetireRuleDisplayName(prior, rules);
            if (proposedName.Length > 0) UpsertPayeeRename(candidate.PayeePattern, proposedName);

            string mutationId = "";
            int changed = 0;
            // Only the ids shown in the preview are candidates; rows that newly match after the
            // preview are left alone.
            if (applyToExisting && preview.WillChangeIds.Count > 0)
                (mutationId, changed) = ApplyCategoryRuleToRows(candidate, preview.WillChangeIds);

            string verb = isNew ? "Saved" : "Updated";
            return new CategoryRuleSaveResult
            {
                Success = true,
                Message = !applyToExisting
                    ? $"{verb} the rule. It runs on your next import; existing transactions were not changed."
                    : $"{verb} the rule and re-categorized {changed:N0} existing transaction" +
                      $"{(changed == 1 ? "" : "s")}.",
                RuleId = candidate.RuleId,
                MutationId = mutationId,
                ChangedCount = changed
            };
        });

    private (string MutationId, int ChangedCount) ApplyCategoryRuleToRows(
        PayeeRule rule, IReadOnlyCollection<int> ids)
    {
        // A set makes each membership test constant time across the whole ledger scan.
        var scope = ids.ToHashSet();
        // Reload the rows under the write lock and re-check split and manual rows before writing.
        var rows = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
        var splits = LoadAllSplits();
        var mutationId = NewTransactionMutationId();
        var audit = new List<TransactionAuditEntry>();

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!scope.Contains(row.TransactionId)) continue;
            var rowSplits = splits.Where(s => s.TransactionId == row.TransactionId).ToList();
            // Split and manual rows are skipped again here because they may have changed since the
            // preview.
            if (rowSplits.Count > 0) continue;
            if (IsUserChosenCategorySource(row.CategorySource)) continue;

            var before = Snapshot(row, rowSplits);
            var updated = CopyWorkbenchTransaction(row);
            updated.CategoryId = rule.CategoryId;
            updated.CategorySource = "rule";
            var after = Snapshot(updated, rowSplits);
            // Rows whose snapshot would be identical are skipped, so the count and audit hold only
            // real changes.
            if (SnapshotFingerprint(before) == SnapshotFingerprint(after)) continue;

            audit.Add(Audit(mutationId, row.TransactionId, CategoryRuleApplyAction + ":" + rule.RuleId,
                before, after));
            rows[i] = updated;
        }
        // With nothing changed, no audit is written and the empty mutation id tells the caller
        // there is nothing to undo.
        if (audit.Count == 0) return ("", 0);
        AppendTransactionAudit(audit);
        // The audit is written before the ledger so the change stays explained.
        WriteWorkbenchLedger(rows);
        return (mutationId, audit.Count);
    }
}
