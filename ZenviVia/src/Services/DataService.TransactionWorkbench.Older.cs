/*
 * Stores per-transaction category splits in transaction-splits.csv and supports creating, editing,
 * deleting and undoing ledger rows with an audit trail. Split reads go through a cache keyed by
 * the file's last-write stamp, and every write method runs inside WithDataWriteLock and rewrites
 * the whole split file or ledger. Each ledger mutation appends audit entries under a new mutation
 * id before writing the ledger. Undo finds those entries, checks that the current rows still match
 * the recorded after-snapshots, and then puts back the before-snapshots. Requests scoped to a
 * partner are refused for all four ledger mutations.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Dapper;
using Microsoft.Data.Sqlite;
using QRCoder;
using ZenviVia.Models;
using ZenviVia.Utilities;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// The cache is keyed by the file's last-write stamp, so a changed file forces a re-read.
    /// BeginLoad is called before reading, and its version goes back to Publish along with the
    /// stamp taken at the start.
    /// </summary>
    private List<TransactionSplit> LoadAllSplitsFromFlatFile()
    {
        var stamp = DataFileLastWrite("transaction-splits.csv");
        if (_splitsCache.TryGet(stamp, out var cached)) return cached!;
        var version = _splitsCache.BeginLoad();
        var raw = ReadCsv("transaction-splits.csv");
        var splits = new List<TransactionSplit>();
        foreach (var row in raw)
        {
            // A row is skipped without error when its TransactionId or CategoryId is missing, not
            // a number, zero or negative. For example, TransactionId "abc" fails TryParse and the
            // row is dropped. Unparsable SplitId becomes 0 and unparsable CreatedAt becomes
            // DateTime.MinValue, which WriteSplits writes back as an empty cell.
            if (!int.TryParse(row.GetValueOrDefault("TransactionId", "0"), out var txId) || txId <= 0) continue;
            if (!int.TryParse(row.GetValueOrDefault("CategoryId", "0"), out var catId) || catId <= 0) continue;
            splits.Add(new TransactionSplit
            {
                SplitId = int.TryParse(row.GetValueOrDefault("SplitId", "0"), out var sid) ? sid : 0,
                TransactionId = txId,
                CategoryId = catId,
                Amount = ParseMoney(row.GetValueOrDefault("Amount", "")),
                Notes = row.GetValueOrDefault("Notes", ""),
                CreatedAt = ParseDate(row.GetValueOrDefault("CreatedAt", "")) ?? DateTime.MinValue,
            });
        }
        _splitsCache.Publish(version, splits, stamp);
        return splits;
    }

    /// <summary>Groups split allocations by parent transaction, ordered by split id.</summary>
    public Dictionary<int, List<TransactionSplit>> LoadSplitsByTxId() =>
        LoadAllSplits()
            .GroupBy(s => s.TransactionId)
            .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SplitId).ToList());

    /// <summary>Replace every split allocation for a transaction atomically. Returns rows written.</summary>
    public int SaveSplitsForTransaction(int transactionId, IEnumerable<(int CategoryId, decimal Amount, string Notes)> splits) =>
        WithDataWriteLock(() =>
        {
            // An invalid id throws here, while DeleteAllSplitsForTransaction returns 0 for the
            // same input.
            if (transactionId <= 0) throw new ArgumentException("Invalid transaction id.", nameof(transactionId));

            // A null account set applies no restriction. Otherwise the parent's account must be in
            // the set, and a parent that is hidden or missing raises the same "not found" message.
            var writableAccounts = CurrentVisibleAccountIds();
            if (writableAccounts != null)
            {
                var ownerAccountId = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId)?.AccountId;
                if (ownerAccountId is null || !writableAccounts.Contains(ownerAccountId.Value))
                    throw new InvalidOperationException($"Parent transaction {transactionId} not found.");
            }

            // Splits with a category id of zero or less are dropped without error. If nothing
            // remains, the sum check is skipped, every existing split of this transaction is
            // removed, and 0 is returned.
            var incoming = splits
                .Where(s => s.CategoryId > 0)
                .ToList();

            // Example with a parent of -100.00: splits -60.00 and -39.995 sum to -99.995, which is
            // off by 0.005 and passes. Splits -60.00 and -39.98 are off by 0.02 and throw.
            const decimal Tolerance = 0.01m;
            if (incoming.Count > 0)
            {
                // The parent is required here even when no account restriction applied above.
                var parent = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId)
                    ?? throw new InvalidOperationException($"Parent transaction {transactionId} not found.");
                var sum = incoming.Sum(s => s.Amount);
                if (Math.Abs(sum - parent.Amount) > Tolerance)
                    throw new InvalidOperationException($"Splits sum to {sum:C2}, but parent transaction is {parent.Amount:C2}.");
            }

            var preserved = LoadAllSplits().Where(s => s.TransactionId != transactionId).ToList();
            // New ids follow the highest id among the other transactions' splits. If those reach
            // 7, the new rows get 8, 9 and so on, and with no other splits numbering starts at 1.
            var nextId = (preserved.Select(s => (int?)s.SplitId).DefaultIfEmpty(0).Max() ?? 0) + 1;
            // Only the UTC date is kept. WriteSplits stores it as yyyy-MM-dd.
            var today = DateTime.UtcNow.Date;

            foreach (var s in incoming)
            {
                preserved.Add(new TransactionSplit
                {
                    SplitId = nextId++,
                    TransactionId = transactionId,
                    CategoryId = s.CategoryId,
                    Amount = s.Amount,
                    Notes = s.Notes ?? "",
                    CreatedAt = today,
                });
            }

            // The whole split file is rewritten. Both caches are then invalidated so later reads
            // reload from disk.
            WriteSplits(preserved);
            _splitsCache.Invalidate();
            _txCache.Invalidate();
            // The count covers only the splits that passed the category filter.
            return incoming.Count;
        });

    /// <summary>Delete every split belonging to a transaction. Used to undo a split.</summary>
    public int DeleteAllSplitsForTransaction(int transactionId) =>
        WithDataWriteLock(() =>
        {
            // Returns 0 without writing when the id is invalid, the parent's account is not
            // visible, or the transaction has no splits.
            if (transactionId <= 0) return 0;

            var writableAccounts = CurrentVisibleAccountIds();
            if (writableAccounts != null)
            {
                var ownerAccountId = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId)?.AccountId;
                if (ownerAccountId is null || !writableAccounts.Contains(ownerAccountId.Value)) return 0;
            }

            var all = LoadAllSplits();
            // Counted before writing, so the file is left untouched when nothing would be removed.
            var removed = all.Count(s => s.TransactionId == transactionId);
            if (removed == 0) return 0;
            WriteSplits(all.Where(s => s.TransactionId != transactionId));
            _splitsCache.Invalidate();
            _txCache.Invalidate();
            return removed;
        });

    /// <summary>
    /// Rows are sorted by transaction id and then split id. Ids and amounts use invariant culture,
    /// and amounts always get exactly two decimals.
    /// </summary>
    private void WriteSplits(IEnumerable<TransactionSplit> splits)
    {
        var sw = new StringWriter();
        sw.WriteLine("SplitId,TransactionId,CategoryId,Amount,Notes,CreatedAt");
        foreach (var s in splits.OrderBy(s => s.TransactionId).ThenBy(s => s.SplitId))
        {
            WriteCsvRow(sw, new[]
            {
                s.SplitId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.TransactionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.CategoryId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                s.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                s.Notes,
                s.CreatedAt == DateTime.MinValue ? "" : s.CreatedAt.ToString("yyyy-MM-dd"),
            });
        }
        WriteDataText("transaction-splits.csv", sw.ToString());
    }

    // ---- Manual ledger register ----
    public TransactionMutationResult CreateManualLedgerTransaction(TransactionWorkbenchInput input) => WithDataWriteLock(() =>
    {
        // Each check returns a Failed result instead of throwing, so callers read errors from the
        // result.
        if (IsRequestScopedToPartner)
            return TransactionMutationResult.Failed("The account holder manages household transactions.");
        var validationError = ValidateTransactionWorkbenchInput(input, creating: true);
        if (validationError != null) return TransactionMutationResult.Failed(validationError);

        // Works on a list built from CopyWorkbenchTransaction results and writes that whole list
        // back.
        var ledger = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
        // Validation has already checked that this account id exists, so First finds it unless the
        // accounts change between the two loads.
        var account = LoadAccounts().First(a => a.AccountId == input.AccountId);
        var mutationId = NewTransactionMutationId();
        // CategorySource is "manual" only when a category was given. Source is always "manual" for
        // rows created here.
        var created = new LedgerTransaction
        {
            TransactionId = NextTransactionId(ledger),
            Date = input.Date.Date,
            AccountId = account.AccountId,
            AccountName = account.AccountName,
            Amount = input.Amount,
            Description = NormalizeWorkbenchText(input.Description),
            Payee = NormalizeWorkbenchText(input.Payee),
            CategoryId = NormalizeCategoryId(input.CategoryId),
            CategorySource = NormalizeCategoryId(input.CategoryId) is null ? "" : "manual",
            Subcategory = NormalizeWorkbenchText(input.Subcategory),
            Tags = NormalizeTags(input.Tags),
            TransferGroupId = "",
            Source = "manual",
            Notes = NormalizeWorkbenchText(input.Notes),
            ExcludedFromBudget = input.ExcludedFromBudget,
        };
        // The audit entry is written before the ledger. A null before-snapshot marks a creation,
        // so undoing it removes the row. The after-snapshot holds an empty split list.
        AppendTransactionAudit(new[] { Audit(mutationId, created.TransactionId, "create", null, Snapshot(created, [])) });
        ledger.Add(created);
        WriteWorkbenchLedger(ledger);
        return TransactionMutationResult.Succeeded(mutationId, 1, $"Added {DisplayTransactionName(created)} for {created.Amount:C2}.");
    });

    public TransactionMutationResult UpdateLedgerTransaction(TransactionWorkbenchInput input) => WithDataWriteLock(() =>
    {
        if (IsRequestScopedToPartner)
            return TransactionMutationResult.Failed("The account holder manages household transactions.");
        // Checked before validation so that an edit with no target gets this message first.
        if (input.TransactionId <= 0)
            return TransactionMutationResult.Failed("Choose a transaction to edit.");
        var validationError = ValidateTransactionWorkbenchInput(input, creating: false);
        if (validationError != null) return TransactionMutationResult.Failed(validationError);

        var ledger = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
        var index = ledger.FindIndex(t => t.TransactionId == input.TransactionId);
        if (index < 0) return TransactionMutationResult.Failed("That transaction is no longer in the ledger.");

        var account = LoadAccounts().First(a => a.AccountId == input.AccountId);
        var splits = LoadAllSplits().Where(s => s.TransactionId == input.TransactionId).ToList();
        var existing = ledger[index];
        // While a transaction has splits, its amount and category are locked, because the split
        // sum check and the category allocations depend on them.
        if (splits.Count > 0 && input.Amount != existing.Amount)
            return TransactionMutationResult.Failed("This transaction is split. Adjust or remove its splits before changing the parent amount.");
        if (splits.Count > 0 && NormalizeCategoryId(input.CategoryId) != existing.CategoryId)
            return TransactionMutationResult.Failed("This transaction is split. Change its category allocations in the split editor instead of relabeling the parent row.");
        var before = Snapshot(existing, splits);
        var edited = CopyWorkbenchTransaction(existing);
        edited.Date = input.Date.Date;
        edited.AccountId = account.AccountId;
        edited.AccountName = account.AccountName;
        edited.Amount = input.Amount;
        edited.Description = NormalizeWorkbenchText(input.Description);
        edited.Payee = NormalizeWorkbenchText(input.Payee);
        var requestedCategoryId = NormalizeCategoryId(input.CategoryId);
        // CategorySource changes to "manual" only when the category actually changes, so an
        // unchanged category keeps its earlier source.
        if (edited.CategoryId != requestedCategoryId)
        {
            edited.CategoryId = requestedCategoryId;
            edited.CategorySource = "manual";
        }
        edited.Subcategory = NormalizeWorkbenchText(input.Subcategory);
        edited.Tags = NormalizeTags(input.Tags);
        edited.Notes = NormalizeWorkbenchText(input.Notes);
        edited.ExcludedFromBudget = input.ExcludedFromBudget;
        // Both snapshots use the same split list, so only the row's own fields can change the
        // fingerprint.
        var after = Snapshot(edited, splits);
        // An edit that changes nothing is rejected, and no audit entry is written.
        if (SnapshotFingerprint(before) == SnapshotFingerprint(after))
            return TransactionMutationResult.Failed("No transaction fields changed.");

        var mutationId = NewTransactionMutationId();
        // The audit entry holds both before and after, which undo needs for its conflict check.
        AppendTransactionAudit(new[] { Audit(mutationId, edited.TransactionId, "edit", before, after) });
        ledger[index] = edited;
        WriteWorkbenchLedger(ledger);
        return TransactionMutationResult.Succeeded(mutationId, 1, $"Saved {DisplayTransactionName(edited)}. The imported source and prior row remain in the audit trail.");
    });

    public TransactionMutationResult DeleteLedgerTransaction(int transactionId) => WithDataWriteLock(() =>
    {
        if (IsRequestScopedToPartner)
            return TransactionMutationResult.Failed("The account holder manages household transactions.");
        if (transactionId <= 0)
            return TransactionMutationResult.Failed("Choose a transaction to delete.");

        var ledger = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
        var transaction = ledger.FirstOrDefault(t => t.TransactionId == transactionId);
        if (transaction is null)
            return TransactionMutationResult.Failed("That transaction is no longer in the ledger.");
        // The before-snapshot includes the row's splits, so undo can restore them together with
        // the row.
        var splits = LoadAllSplits();
        var before = Snapshot(transaction, splits.Where(s => s.TransactionId == transactionId));
        var mutationId = NewTransactionMutationId();
        AppendTransactionAudit(new[] { Audit(mutationId, transactionId, "delete", before, null) });
        WriteWorkbenchLedger(ledger.Where(t => t.TransactionId != transactionId));
        // The split file is rewritten only when the row had splits. Both caches are invalidated in
        // every case.
        if (before.Splits.Count > 0)
            WriteSplits(splits.Where(s => s.TransactionId != transactionId));
        _splitsCache.Invalidate();
        _txCache.Invalidate();
        return TransactionMutationResult.Succeeded(mutationId, 1, $"Deleted {DisplayTransactionName(transaction)}. Undo restores the complete row and its splits.");
    });

    public TransactionMutationResult UndoLedgerTransactionMutation(string mutationId) => WithDataWriteLock(() =>
    {
        if (IsRequestScopedToPartner)
            return TransactionMutationResult.Failed("The account holder manages household transactions.");
        // A null id becomes empty and surrounding whitespace is removed before the ordinal match
        // below.
        mutationId = (mutationId ?? "").Trim();
        if (mutationId.Length == 0)
            return TransactionMutationResult.Failed("Choose a transaction change to undo.");

        // A single mutation id can cover several rows. Ordering them by TransactionId makes the
        // restore order stable.
        var entries = LoadTransactionAudit()
            .Where(e => string.Equals(e.MutationId, mutationId, StringComparison.Ordinal))
            .OrderBy(e => e.TransactionId)
            .ToList();
        if (entries.Count == 0)
            return TransactionMutationResult.Failed("That transaction change is not in the local audit trail.");

        var ledger = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
        var splits = LoadAllSplits();
        // Every entry is checked before anything is written, so a single conflict cancels the
        // whole undo. For a deleted row, After is null and the row is absent, so the two null
        // fingerprints are compared.
        foreach (var entry in entries)
        {
            var current = ledger.FirstOrDefault(t => t.TransactionId == entry.TransactionId);
            var currentFingerprint = SnapshotFingerprint(current is null
                ? null
                : Snapshot(current, splits.Where(s => s.TransactionId == entry.TransactionId)));
            if (currentFingerprint != SnapshotFingerprint(entry.After))
            {
                return TransactionMutationResult.Failed("Undo stopped because one of those rows changed again. Nothing was overwritten; review the current row first.");
            }
        }

        var undoMutationId = NewTransactionMutationId();
        // The undo entries swap Before and After and add "undo:" to the action. This lets the undo
        // be undone through its own mutation id.
        var undoAudit = entries.Select(e => Audit(undoMutationId, e.TransactionId, "undo:" + e.Action, e.After, e.Before)).ToList();
        AppendTransactionAudit(undoAudit);
        foreach (var entry in entries)
        {
            // The current row and splits are removed first. When Before is null (a creation),
            // nothing is put back.
            ledger.RemoveAll(t => t.TransactionId == entry.TransactionId);
            splits.RemoveAll(s => s.TransactionId == entry.TransactionId);
            if (entry.Before is null) continue;
            ledger.Add(CopyWorkbenchTransaction(entry.Before.Transaction)!);
            // Restored splits get new ids after the current maximum instead of their old ids. If
            // the maximum is 12, two restored splits become 13 and 14. CreatedAt is kept from the
            // snapshot.
            var nextSplitId = (splits.Select(s => (int?)s.SplitId).DefaultIfEmpty(0).Max() ?? 0) + 1;
            foreach (var split in entry.Before.Splits.OrderBy(s => s.SplitId))
            {
                splits.Add(new TransactionSplit
                {
                    SplitId = nextSplitId++,
                    TransactionId = entry.TransactionId,
                    CategoryId = split.CategoryId,
                    Amount = split.Amount,
                    Notes = split.Notes,
                    CreatedAt = split.CreatedAt,
                });
            }
        }
        // Rows are written sorted by id, because restored rows were appended at the end of the
        // list.
        WriteWorkbenchLedger(ledger.OrderBy(t => t.TransactionId));
        WriteSplits(splits);
        _splitsCache.Invalidate();
        _txCache.Invalidate();
        return TransactionMutationResult.Succeeded(undoMutationId, entries.Count, $"Undid {entries.Count:N0} transaction change{(entries.Count == 1 ? "" : "s")} without overwriting newer work.");
    });

    /// <summary>
    /// Audit entries are grouped by mutation id, and each group shows the action of its first entry
    /// and its latest time. The limit is clamped to between 1 and 20, so 0 returns one group and 50
    /// returns at most 20.
    /// </summary>
    public IReadOnlyList<TransactionAuditSummary> LoadRecentTransactionAudit(int limit = 6) =>
        LoadTransactionAudit()
            .GroupBy(e => e.MutationId, StringComparer.Ordinal)
            .Select(g => new TransactionAuditSummary
            {
                MutationId = g.Key,
                Action = g.First().Action,
                ChangedAtUtc = g.Max(e => e.ChangedAtUtc),
                AffectedCount = g.Count(),
            })
            .OrderByDescending(s => s.ChangedAtUtc)
            .Take(Math.Clamp(limit, 1, 20))
            .ToList();

    /// <summary>
    /// Checks run in a fixed order, and the first failure is returned as the message. A null result
    /// means the input is valid.
    /// </summary>
    private string? ValidateTransactionWorkbenchInput(TransactionWorkbenchInput input, bool creating)
    {
        if (input.Date == default) return "Enter a transaction date.";
        if (input.AccountId <= 0 || !LoadAccounts().Any(account => account.AccountId == input.AccountId))
            return "Choose an account that exists in this data folder.";
        if (input.Amount == 0)
            return "Enter a non-zero amount. Use a negative number for spending and a positive number for income.";
        if (string.IsNullOrWhiteSpace(input.Payee) && string.IsNullOrWhiteSpace(input.Description))
            return "Enter a payee or description.";
        // A missing category passes. Only a category id that is given and not found is rejected.
        var categoryId = NormalizeCategoryId(input.CategoryId);
        if (categoryId.HasValue && !LoadCategories().Any(category => category.CategoryId == categoryId.Value))
            return "Choose a category that exists in this data folder.";
        foreach (var (label, value, maximum) in new[]
        {
            ("Payee", input.Payee, 240), ("Description", input.Description, 500),
            ("Subcategory", input.Subcategory, 160), ("Tags", input.Tags, 500),
            ("Notes", input.Notes, 2000)
        })
        {
            // Length is measured after trimming, and null counts as empty. A 241-character payee
            // fails the 240 limit.
            if ((value ?? "").Trim().Length > maximum) return $"{label} must be {maximum:N0} characters or fewer.";
        }
        if (!creating && input.TransactionId <= 0) return "Choose a transaction to edit.";
        return null;
    }

    /// <summary>
    /// The next id is one more than the highest id in the ledger or in the audit trail. This means
    /// a deleted row's id is never reissued and cannot clash when that delete is undone. For
    /// example, a ledger maximum of 40 and an audited deleted row with id 45 give 46.
    /// </summary>
    private int NextTransactionId(IReadOnlyCollection<LedgerTransaction> ledger) =>
        Math.Max(
            ledger.Select(t => t.TransactionId).DefaultIfEmpty(0).Max(),
            LoadTransactionAudit().Select(e => e.TransactionId).DefaultIfEmpty(0).Max()) + 1;
}
