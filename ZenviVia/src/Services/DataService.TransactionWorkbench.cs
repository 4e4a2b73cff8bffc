/*
 * Handles writes to the transaction ledger and its split rows, which live in transactions.csv and
 * transaction-splits.csv. Single-row create, edit and delete, bulk edits, and review-metadata
 * updates each load the current rows, copy and change them, then rewrite the whole file. Workbench
 * mutations append an audit entry holding before and after snapshots before the ledger is written.
 * Split reads come from a personal SQLite read snapshot when one is available, or otherwise from
 * the CSV through a cache keyed on the file's last write time. Each writer invalidates the split
 * and/or transaction caches after writing so later reads see the new data.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using SQLitePCL;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Sets the budget-exclusion flags and/or the category source on the given transactions, and
    /// returns how many rows matched. A null excludedFromBudget leaves both exclusion columns
    /// alone, and a blank categorySource leaves that column alone. A matched row is counted even
    /// when its values were already the same.
    /// </summary>
    private int UpdateLedgerTransactionReviewMetadata(IEnumerable<int> transactionIds, bool? excludedFromBudget = null, string categorySource = "")
    {
        return WithDataWriteLock(() =>
        {
            // Non-positive ids are dropped, so rows whose TransactionId fails to parse (read as 0)
            // can never match.
            var ids = transactionIds.Where(id => id > 0).Distinct().ToHashSet();
            if (ids.Count == 0 || !DataFileExists("transactions.csv")) return 0;
            // A null visible set means no account restriction. Otherwise only rows on visible
            // accounts are touched, though every row is still written back.
            var visible = CurrentVisibleAccountIds();
            var rows = ReadCsv("transactions.csv");
            var sb = new StringWriter();
            sb.WriteLine(TransactionsCsvHeader);
            var changed = 0;
            foreach (var r in rows)
            {
                var transactionId = int.TryParse(r.GetValueOrDefault("TransactionId", "0"), out var parsedTransactionId) ? parsedTransactionId : 0;
                var accountId = int.TryParse(r.GetValueOrDefault("AccountId", "0"), out var parsedAccountId) ? parsedAccountId : 0;
                if (ids.Contains(transactionId) && (visible == null || visible.Contains(accountId)))
                {
                    if (excludedFromBudget.HasValue)
                    {
                        // One explicit choice sets both the budget flag and the report override,
                        // so "exclude" yields true/true and "include" yields false/false.
                        r["ExcludedFromBudget"] = excludedFromBudget.Value ? "true" : "false";
                        r["ReportExclusionOverride"] = excludedFromBudget.Value ? "true" : "false";
                    }
                    if (!string.IsNullOrWhiteSpace(categorySource))
                        r["CategorySource"] = categorySource.Trim();
                    changed++;
                }
                // Each row is re-emitted in the fixed column order, so this argument list has to
                // stay in step with TransactionsCsvHeader.
                WriteCsvRow(sb,
                    r.GetValueOrDefault("TransactionId", ""), r.GetValueOrDefault("Date", ""), r.GetValueOrDefault("AccountId", ""),
                    r.GetValueOrDefault("AccountName", ""), r.GetValueOrDefault("Amount", ""), r.GetValueOrDefault("Description", ""),
                    r.GetValueOrDefault("Payee", ""), r.GetValueOrDefault("CategoryId", ""), r.GetValueOrDefault("Subcategory", ""),
                    r.GetValueOrDefault("Tags", ""), r.GetValueOrDefault("TransferGroupId", ""), r.GetValueOrDefault("Source", ""),
                    r.GetValueOrDefault("Notes", ""), r.GetValueOrDefault("ExcludedFromBudget", ""), r.GetValueOrDefault("CategorySource", ""),
                    r.GetValueOrDefault("SourceRowIdentity", ""), r.GetValueOrDefault("ReportExclusionOverride", ""));
            }
            // The file is rewritten and the cache cleared only when at least one row matched. A
            // call where nothing matched leaves the file untouched.
            if (changed > 0)
            {
                WriteKnownLedgerMutation("transactions.csv", sb.ToString());
                _txCache.Invalidate();
            }
            return changed;
        });
    }

    // ── Split-Transaction Core ─────────────
    // Pure logic lives in ZenviVia.FinanceCore.SplitAllocationMath.
    // These thin wrappers adapt the Services types.

    /// <summary>
    /// The lines a parent actually reaches: its materialized split rows, or a single line
    /// carrying the whole parent amount under the parent category. Equal totals either way.
    /// </summary>
    public static IReadOnlyList<EffectiveCategoryLine> EffectiveCategoryLines(
        int transactionId, int parentCategoryId, decimal parentAmount,
        IReadOnlyDictionary<int, List<TransactionSplit>> splitsByTxId)
    {
        // When the transaction has no split entry, `splits` stays null and EffectiveLines receives
        // null, not an empty list.
        splitsByTxId.TryGetValue(transactionId, out var splits);
        return SplitAllocationMath.EffectiveLines(
            parentCategoryId, parentAmount,
            splits?.Select(s => (s.CategoryId, s.Amount, s.Notes, s.IsBusiness)).ToList());
    }

    /// <summary>
    /// Schedule C business test: a LINE (split) marked business counts wherever its
    /// parent sits; a WHOLE transaction counts only when its account is a business account.
    /// </summary>
    public static bool LineReachesScheduleC(bool onOpenBusinessAccount, EffectiveCategoryLine line)
        => onOpenBusinessAccount || (line.IsSplit && line.IsBusinessShare);

    /// <summary>
    /// The comparison ignores case, so "business" and "BUSINESS" both count, while a null type is
    /// never a business account.
    /// </summary>
    public static bool IsBusinessAccountType(string? accountType)
        => string.Equals(accountType, "Business", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The SQLite snapshot is preferred, and its splits are copied one by one so callers cannot
    /// change the snapshot's objects.
    /// </summary>
    public List<TransactionSplit> LoadAllSplits()
    {
        if (TryLoadPersonalSqliteReadSnapshot(out var snapshot, out var _))
            return snapshot.TransactionSplits.Select(CopyPersonalTransactionSplit).ToList();
        return LoadAllSplitsFromFlatFile();
    }

    private List<TransactionSplit> LoadAllSplitsFromFlatFile()
    {
        // The file's last write time is the cache key: a cached list is returned only while the
        // file is unchanged since that list was built.
        var lastWrite = DataFileLastWrite("transaction-splits.csv");
        if (_splitsCache.TryGet(lastWrite, out var cached)) return cached;
        // The token from BeginLoad is handed to Publish together with the write time read before
        // parsing, so the cached list is tied to the file state it was built from.
        var beforeLoad = _splitsCache.BeginLoad();
        var rows = ReadCsv("transaction-splits.csv");
        var list = new List<TransactionSplit>();
        foreach (var r in rows)
        {
            // Rows with a missing, unparseable or non-positive TransactionId or CategoryId are
            // skipped. An unparseable SplitId, by contrast, becomes 0 and the row is kept.
            if (!int.TryParse(r.GetValueOrDefault("TransactionId", "0"), out var txId) || txId <= 0) continue;
            if (!int.TryParse(r.GetValueOrDefault("CategoryId", "0"), out var catId) || catId <= 0) continue;
            // An empty or unparseable CreatedAt becomes DateTime.MinValue, which WriteSplits
            // writes back as an empty cell. Business is true only for the text "true" (any case,
            // surrounding spaces ignored).
            list.Add(new TransactionSplit
            {
                SplitId = int.TryParse(r.GetValueOrDefault("SplitId", "0"), out var sid) ? sid : 0,
                TransactionId = txId,
                CategoryId = catId,
                Amount = ParseMoney(r.GetValueOrDefault("Amount", "")),
                Notes = r.GetValueOrDefault("Notes", ""),
                CreatedAt = ParseDate(r.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
                IsBusiness = string.Equals(r.GetValueOrDefault("Business", "").Trim(), "true", StringComparison.OrdinalIgnoreCase),
            });
        }
        _splitsCache.Publish(beforeLoad, list, lastWrite);
        return list;
    }

    /// <summary>Groups split rows by parent transaction id, preserving SplitId order.</summary>
    public Dictionary<int, List<TransactionSplit>> LoadSplitsByTxId()
        => LoadAllSplits()
            .GroupBy(s => s.TransactionId)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SplitId).ToList());

    /// <summary>
    /// Materializes the effective split plan for one parent transaction: deletes its existing
    /// split rows, then inserts the supplied lines. Pass an empty/non-positive plan to clear
    /// back to single-category. Returns the number of split rows written.
    /// Guards that the parent exists and that the lines' amounts are a valid allocation of
    /// the parent amount.
    /// </summary>
    public int SaveSplitsForTransaction(int transactionId, IEnumerable<(int CategoryId, decimal Amount, string Notes)> splits)
        => SaveSplitsForTransaction(transactionId, splits.Select(s => (s.CategoryId, s.Amount, s.Notes, false)));

    /// <summary>
    /// Replaces all of one parent's splits with the given lines inside the write lock. Lines with a
    /// non-positive CategoryId are dropped first, so a plan where every line has category 0 clears
    /// the parent back to a single category.
    /// </summary>
    public int SaveSplitsForTransaction(int transactionId, IEnumerable<(int CategoryId, decimal Amount, string Notes, bool IsBusiness)> splits)
        => WithDataWriteLock(() =>
        {
            if (transactionId <= 0) throw new ArgumentException("Invalid transaction id.", nameof(transactionId));
            var visible = CurrentVisibleAccountIds();
            // When account visibility is restricted, a parent on a hidden account is reported as
            // not found, exactly like a missing one.
            if (visible != null)
            {
                var visibleAccountId = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId)?.AccountId;
                if (!visibleAccountId.HasValue || !visible.Contains(visibleAccountId.Value))
                    throw new InvalidOperationException($"Parent transaction {transactionId} not found.");
            }
            var lines = splits.Where(s => s.CategoryId > 0).ToList();
            // The parent-exists, allocation and business-share checks run only when at least one
            // line survives the filter. Clearing needs only a valid id and, under restriction, a
            // visible parent.
            if (lines.Count > 0)
            {
                var parent = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId)
                    ?? throw new InvalidOperationException($"Parent transaction {transactionId} not found.");
                // SplitAllocationMath decides whether the line amounts form a valid allocation of
                // the parent amount. Its error text is thrown unchanged.
                var error = SplitAllocationMath.ValidateAllocation(parent.Amount, lines.Select(s => s.Amount).ToList());
                if (error != null)
                    throw new InvalidOperationException(error);
                // A business share is refused on a business account, because LineReachesScheduleC
                // already counts every line there.
                if (lines.Any(s => s.IsBusiness))
                {
                    var account = LoadAccounts().FirstOrDefault(a => a.AccountId == parent.AccountId)
                        ?? throw new InvalidOperationException("This transaction's account was not found, so a business share cannot be recorded.");
                    if (IsBusinessAccountType(account.AccountType))
                        throw new InvalidOperationException("This charge is on a business account, so all of it already counts as business. Business shares are for charges on personal accounts.");
                }
            }

            // The parent's old rows are removed before the next id is chosen. For example, with
            // other transactions holding ids 3 and 7, new lines get 8, 9 and so on. Ids that
            // belonged only to this parent can therefore be reused.
            var all = LoadAllSplits().Where(s => s.TransactionId != transactionId).ToList();
            var nextId = (all.Select(s => s.SplitId).DefaultIfEmpty(0).Max()) + 1;
            // CreatedAt keeps only the UTC calendar date, matching the yyyy-MM-dd form that
            // WriteSplits stores.
            var now = DateTime.UtcNow.Date;
            foreach (var s in lines)
                all.Add(new TransactionSplit
                {
                    SplitId = nextId++,
                    TransactionId = transactionId,
                    CategoryId = s.CategoryId,
                    Amount = s.Amount,
                    Notes = s.Notes ?? "",
                    CreatedAt = now,
                    IsBusiness = s.IsBusiness,
                });
            // The whole split file is rewritten. The transaction cache is cleared as well, since
            // transaction reads may depend on split state.
            WriteSplits(all);
            _splitsCache.Invalidate();
            _txCache.Invalidate();
            return lines.Count;
        });

    /// <summary>
    /// Removes every split row for one parent, returning the parent to its single category_id.
    /// Returns the number of rows removed.
    /// </summary>
    public int DeleteAllSplitsForTransaction(int transactionId)
        => WithDataWriteLock(() =>
        {
            // Invalid ids and, under restriction, parents on hidden accounts both return 0 rather
            // than throwing, unlike SaveSplitsForTransaction.
            if (transactionId <= 0) return 0;
            var visible = CurrentVisibleAccountIds();
            if (visible != null)
            {
                var visibleAccountId = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId)?.AccountId;
                if (!visibleAccountId.HasValue || !visible.Contains(visibleAccountId.Value))
                    return 0;
            }
            var all = LoadAllSplits();
            var removed = all.Count(s => s.TransactionId == transactionId);
            // When there is nothing to remove, the file is not rewritten and the caches are kept.
            if (removed == 0) return 0;
            WriteSplits(all.Where(s => s.TransactionId != transactionId).ToList());
            _splitsCache.Invalidate();
            _txCache.Invalidate();
            return removed;
        });

    /// <summary>
    /// Rewrites transaction-splits.csv from the given rows, sorted by TransactionId and then
    /// SplitId, whatever order they arrive in.
    /// </summary>
    private void WriteSplits(IEnumerable<TransactionSplit> splits)
    {
        var sb = new StringWriter();
        // These column names are the keys LoadAllSplitsFromFlatFile reads, so the two must change
        // together.
        sb.WriteLine("SplitId,TransactionId,CategoryId,Amount,Notes,CreatedAt,Business");
        foreach (var s in splits.OrderBy(s => s.TransactionId).ThenBy(s => s.SplitId))
            WriteCsvRow(sb,
                s.SplitId.ToString(CultureInfo.InvariantCulture),
                s.TransactionId.ToString(CultureInfo.InvariantCulture),
                s.CategoryId.ToString(CultureInfo.InvariantCulture),
                s.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                s.Notes,
                s.CreatedAt == DateTime.MinValue ? "" : s.CreatedAt.ToString("yyyy-MM-dd"),
                s.IsBusiness ? "true" : "false");
        WriteKnownLedgerMutation("transaction-splits.csv", sb.ToString());
    }

    /// <summary>
    /// Adds one manual row and returns a result object instead of throwing for expected failures.
    /// Validation runs before anything is loaded or written.
    /// </summary>
    public TransactionMutationResult CreateManualLedgerTransaction(TransactionWorkbenchInput input)
        => RunFinancialWrite(() =>
        {
            if (IsRequestScopedToPartner)
                return TransactionMutationResult.Failed("The account holder manages household transactions.");
            var validationError = ValidateTransactionWorkbenchInput(input, creating: true);
            if (validationError != null)
                return TransactionMutationResult.Failed(validationError);

            var rows = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
            // First() assumes validation has already confirmed that the account exists.
            var account = LoadAccounts().First(a => a.AccountId == input.AccountId);
            var mutationId = NewTransactionMutationId();
            var row = new LedgerTransaction
            {
                TransactionId = NextTransactionId(rows),
                Date = input.Date.Date,
                AccountId = account.AccountId,
                AccountName = account.AccountName,
                Amount = input.Amount,
                Description = NormalizeWorkbenchText(input.Description),
                Payee = NormalizeWorkbenchText(input.Payee),
                CategoryId = NormalizeCategoryId(input.CategoryId),
                Subcategory = NormalizeWorkbenchText(input.Subcategory),
                Tags = NormalizeTags(input.Tags),
                TransferGroupId = "",
                Source = "manual",
                Notes = NormalizeWorkbenchText(input.Notes),
                ExcludedFromBudget = input.ExclusionChoice == "exclude" || (input.ExclusionChoice != "include" && input.ExcludedFromBudget),
                ReportExclusionOverride = input.ExclusionChoice switch
                {
                    "include" => false,
                    "exclude" => true,
                    _ when input.ExcludedFromBudget => true,
                    _ => null,
                },
                CategorySource = NormalizeCategoryId(input.CategoryId).HasValue ? "manual" : "",
            };
            // A new row starts with no splits, and the audit entry has no before snapshot.
            var after = Snapshot(row, Array.Empty<TransactionSplit>());
            // The audit entry is appended before the ledger is written, so a logged mutation id
            // exists for the row that is about to be saved.
            AppendTransactionAudit(new[] { Audit(mutationId, row.TransactionId, "create", null, after) });
            rows.Add(row);
            WriteWorkbenchLedger(rows);
            return TransactionMutationResult.Succeeded(mutationId, 1, $"Added {DisplayTransactionName(row)} for {row.Amount:C2}.");
        });

    /// <summary>
    /// Edits one existing row. A split parent may not change amount or category here, because its
    /// splits must keep summing to the parent and they carry their own categories.
    /// </summary>
    public TransactionMutationResult UpdateLedgerTransaction(TransactionWorkbenchInput input)
        => RunFinancialWrite(() =>
        {
            if (IsRequestScopedToPartner)
                return TransactionMutationResult.Failed("The account holder manages household transactions.");
            if (input.TransactionId <= 0)
                return TransactionMutationResult.Failed("Choose a transaction to edit.");
            var validationError = ValidateTransactionWorkbenchInput(input, creating: false);
            if (validationError != null)
                return TransactionMutationResult.Failed(validationError);

            var rows = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
            var index = rows.FindIndex(t => t.TransactionId == input.TransactionId);
            if (index < 0)
                return TransactionMutationResult.Failed("That transaction is no longer in the ledger.");
            var account = LoadAccounts().First(a => a.AccountId == input.AccountId);
            var existingSplits = LoadAllSplits().Where(s => s.TransactionId == input.TransactionId).ToList();
            var original = rows[index];
            if (existingSplits.Count > 0 && input.Amount != original.Amount)
                return TransactionMutationResult.Failed("This transaction is split. Adjust or remove its splits before changing the parent amount.");
            if (existingSplits.Count > 0 && NormalizeCategoryId(input.CategoryId) != original.CategoryId)
                return TransactionMutationResult.Failed("This transaction is split. Change its category allocations in the split editor instead of relabeling the parent row.");
            var before = Snapshot(original, existingSplits);
            var edited = CopyWorkbenchTransaction(original);
            edited.Date = input.Date.Date;
            edited.AccountId = account.AccountId;
            edited.AccountName = account.AccountName;
            edited.Amount = input.Amount;
            edited.Description = NormalizeWorkbenchText(input.Description);
            edited.Payee = NormalizeWorkbenchText(input.Payee);
            var normalizedCategory = NormalizeCategoryId(input.CategoryId);
            // CategorySource becomes "manual" only when the normalized category actually differs,
            // so re-saving the same category keeps the existing source.
            if (edited.CategoryId != normalizedCategory)
            {
                edited.CategoryId = normalizedCategory;
                edited.CategorySource = "manual";
            }
            edited.Subcategory = NormalizeWorkbenchText(input.Subcategory);
            edited.Tags = NormalizeTags(input.Tags);
            edited.Notes = NormalizeWorkbenchText(input.Notes);
            // The explicit choices "include" and "exclude" always apply. "keep" leaves exclusion
            // alone. Any other value applies the bool only when it differs from the stored flag.
            if (input.ExclusionChoice is "include" or "exclude")
                ApplyExplicitReportExclusion(edited, input.ExclusionChoice == "exclude");
            else if (input.ExclusionChoice != "keep" && input.ExcludedFromBudget != original.ExcludedFromBudget)
                ApplyExplicitReportExclusion(edited, input.ExcludedFromBudget);
            var edit = Snapshot(edited, existingSplits);
            // Comparing snapshot fingerprints rejects a save that changes nothing, so no empty
            // audit entry is written. For example, resubmitting an unchanged form fails here.
            if (SnapshotFingerprint(before) == SnapshotFingerprint(edit))
                return TransactionMutationResult.Failed("No transaction fields changed.");

            // Invoice-deposit links are checked before the write, and any warning is returned with
            // the success result rather than blocking the edit.
            var linkCheck = CheckInvoiceDepositLinksBefore(new[] { input.TransactionId });
            var mutationId = NewTransactionMutationId();
            AppendTransactionAudit(new[] { Audit(mutationId, edited.TransactionId, "edit", before, edit) });
            rows[index] = edited;
            WriteWorkbenchLedger(rows);
            return TransactionMutationResult.Succeeded(mutationId, 1, $"Saved {DisplayTransactionName(edited)}. The imported source and prior row remain in the audit trail.", InvoiceDepositLinkWarning(linkCheck));
        });

    /// <summary>
    /// Deletes one row and, when it had splits, those split rows too. The before snapshot includes
    /// the splits so the audit entry can restore the complete state.
    /// </summary>
    public TransactionMutationResult DeleteLedgerTransaction(int transactionId)
        => RunFinancialWrite(() =>
        {
            if (IsRequestScopedToPartner)
                return TransactionMutationResult.Failed("The account holder manages household transactions.");
            if (transactionId <= 0)
                return TransactionMutationResult.Failed("Choose a transaction to delete.");
            var rows = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
            var row = rows.FirstOrDefault(t => t.TransactionId == transactionId);
            if (row == null)
                return TransactionMutationResult.Failed("That transaction is no longer in the ledger.");
            var allSplits = LoadAllSplits();
            var before = Snapshot(row, allSplits.Where(s => s.TransactionId == transactionId));
            var linkCheck = CheckInvoiceDepositLinksBefore(new[] { transactionId });
            var mutationId = NewTransactionMutationId();
            AppendTransactionAudit(new[] { Audit(mutationId, transactionId, "delete", before, null) });
            WriteWorkbenchLedger(rows.Where(t => t.TransactionId != transactionId));
            // The split file is rewritten only when this parent had splits, but both caches are
            // cleared after every delete.
            if (before.Splits.Count > 0)
                WriteSplits(allSplits.Where(s => s.TransactionId != transactionId));
            _splitsCache.Invalidate();
            _txCache.Invalidate();
            return TransactionMutationResult.Succeeded(mutationId, 1, $"Deleted {DisplayTransactionName(row)}. Undo restores the complete row and its splits.", InvoiceDepositLinkWarning(linkCheck));
        });

    /// <summary>
    /// Returns the first problem found as user-facing text, or null when the bulk request is
    /// usable. A category is checked only when the choice is "set" and a category id normalizes to
    /// a value.
    /// </summary>
    private string? ValidateTransactionBulkWorkbenchInput(IReadOnlyCollection<int> transactionIds, TransactionBulkWorkbenchInput input)
    {
        if (!transactionIds.Any(id => id > 0)) return "Select at least one transaction row.";
        if (!input.HasChanges) return "Choose at least one field to apply to the selected rows.";
        if (input.AccountId.HasValue && !LoadAccounts().Any(a => a.AccountId == input.AccountId.Value))
            return "Choose an account that exists in this data folder.";
        if (input.CategoryChoice == "set" && NormalizeCategoryId(input.CategoryId) is { } categoryId && LoadCategories().All(c => c.CategoryId != categoryId))
            return "Choose a category that exists in this data folder.";
        return null;
    }

    public TransactionMutationResult BulkUpdateLedgerTransactions(IReadOnlyCollection<int> transactionIds, TransactionBulkWorkbenchInput input)
        => RunFinancialWrite(() =>
        {
            if (IsRequestScopedToPartner)
                return TransactionMutationResult.Failed("The account holder manages household transactions.");
            var validationError = ValidateTransactionBulkWorkbenchInput(transactionIds, input);
            if (validationError != null)
                return TransactionMutationResult.Failed(validationError);

            // Duplicate and non-positive ids are removed. Rows are visited in ledger order, not
            // selection order.
            var ids = transactionIds.Where(id => id > 0).Distinct().ToHashSet();
            var rows = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
            var account = input.AccountId.HasValue ? LoadAccounts().First(a => a.AccountId == input.AccountId.Value) : null;
            var existingSplits = LoadAllSplits();
            // Splits are grouped once so each selected row can find its own splits without
            // rescanning the full list.
            var splitsByTransaction = existingSplits.GroupBy(s => s.TransactionId).ToDictionary(g => g.Key, g => g.ToList());
            var edits = new List<TransactionAuditEntry>();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (!ids.Contains(row.TransactionId))
                    continue;
                var before = Snapshot(row, splitsByTransaction.TryGetValue(row.TransactionId, out var rowSplits) ? rowSplits : Array.Empty<TransactionSplit>());
                var edited = CopyWorkbenchTransaction(row);
                if (account != null)
                {
                    edited.AccountId = account.AccountId;
                    edited.AccountName = account.AccountName;
                }
                // "set" and "clear" both mark the category as manual. Any other choice leaves the
                // category and its source unchanged.
                if (input.CategoryChoice == "set")
                {
                    edited.CategoryId = input.CategoryId;
                    edited.CategorySource = "manual";
                }
                else if (input.CategoryChoice == "clear")
                {
                    edited.CategoryId = null;
                    edited.CategorySource = "manual";
                }
                if (input.ExclusionChoice is "include" or "exclude")
                    ApplyExplicitReportExclusion(edited, input.ExclusionChoice == "exclude");
                if (input.TagsChoice == "set")
                    edited.Tags = NormalizeTags(input.Tags);
                else if (input.TagsChoice == "clear")
                    edited.Tags = "";
                // The edit reuses the row's existing splits, so only ledger fields can make the
                // fingerprints differ. Rows where nothing changed are skipped without being
                // counted or audited.
                var edit = Snapshot(edited, before.Splits);
                if (SnapshotFingerprint(before) == SnapshotFingerprint(edit))
                    continue;
                rows[i] = edited;
                edits.Add(Audit(NewTransactionMutationId(), edited.TransactionId, "edit", before, edit));
            }
            if (edits.Count == 0)
                return TransactionMutationResult.Failed("No selected transactions changed.");
            // Every audit edit has a before snapshot, so Before! is non-null here. Only rows that
            // actually changed are checked for invoice-deposit links.
            var linkCheck = CheckInvoiceDepositLinksBefore(edits.Select(edit => edit.Before!.Transaction.TransactionId).ToArray());
            var mutationId = NewTransactionMutationId();
            // The per-row mutation ids are overwritten with one shared id, so the whole batch is
            // logged and reported as a single mutation.
            foreach (var edit in edits) edit.MutationId = mutationId;
            AppendTransactionAudit(edits);
            WriteWorkbenchLedger(rows);
            return TransactionMutationResult.Succeeded(mutationId, edits.Count, $"Updated {edits.Count} transaction(s). The prior rows remain in the audit trail.", InvoiceDepositLinkWarning(linkCheck));
        });

}
