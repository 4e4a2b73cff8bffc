/*
 * Records transaction edits in an append-only CSV audit trail, reads that trail back, undoes edits
 * from it, and builds revision tokens that let callers notice when data files changed under them.
 * Each edit is stored as a Before/After snapshot pair under a shared mutation id.
 * LoadTransactionAudit drops any row it cannot trust. UndoLedgerTransactionMutation checks every
 * live row against its recorded After fingerprint, then puts back the Before state and writes
 * transactions.csv and the splits. Results are cached in _txCache and _splitsCache, so every write
 * here invalidates those caches. The tokens are SHA-256 hashes over the raw text of the files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Every entry is checked before anything is written. One stale row or one missing account
    /// therefore fails the whole undo and leaves the ledger and splits untouched.
    /// </summary>
    public TransactionMutationResult UndoLedgerTransactionMutation(string mutationId) => RunFinancialWrite(() =>
    {
        if (IsRequestScopedToPartner)
        {
            return TransactionMutationResult.Failed("The account holder manages household transactions.");
        }

        // A null id becomes empty and surrounding spaces are removed. Matching below is ordinal,
        // so the id must match case exactly.
        mutationId = (mutationId ?? "").Trim();
        if (mutationId.Length == 0)
        {
            return TransactionMutationResult.Failed("Choose a transaction change to undo.");
        }

        // Sorting by TransactionId fixes the order in which rows are checked, audited and restored
        // for a multi-row mutation.
        var entries = LoadTransactionAudit().Where(e => string.Equals(e.MutationId, mutationId, StringComparison.Ordinal))
            .OrderBy(e => e.TransactionId).ToList();
        if (entries.Count == 0)
        {
            return TransactionMutationResult.Failed("That transaction change is not in the local audit trail.");
        }

        // The rows are copied so the edits below work on new objects rather than on the ones
        // LoadLedgerTransactions returned.
        var ledger = LoadLedgerTransactions().Select(CopyWorkbenchTransaction).ToList();
        var splits = LoadAllSplits();
        var liveAccountIds = LoadAccounts().Select(a => a.AccountId).ToHashSet();
        foreach (var entry in entries)
        {
            var current = ledger.FirstOrDefault(t => t.TransactionId == entry.TransactionId);
            // The row's current state must still equal what the mutation left. A missing row and a
            // null After both fingerprint as "<missing>", so undoing a delete only goes ahead
            // while that row is still absent.
            if (SnapshotFingerprint(current == null ? null : Snapshot(current, splits.Where(s => s.TransactionId == entry.TransactionId))) != SnapshotFingerprint(entry.After))
            {
                return TransactionMutationResult.Failed("Undo stopped because one of those rows changed again. Nothing was overwritten; review the current row first.");
            }

            // This only checks the account the restored row would point back to. Undoing a create
            // has no Before and always passes.
            if (!UndoTargetAccountStillExists(entry.Before, liveAccountIds))
            {
                return TransactionMutationResult.Failed("Undo stopped because the account that transaction belonged to is gone. Nothing was overwritten.");
            }
        }

        // The invoice-link check is taken before any row changes. Its result feeds
        // InvoiceDepositLinkWarning in the success result.
        var originalInvoiceLinkCheck = CheckInvoiceDepositLinksBefore(entries.Select(entry => entry.TransactionId));

        var undoMutationId = NewTransactionMutationId();
        // The undo is recorded as its own mutation, with Before and After swapped and "undo:"
        // prefixed to the action. It then appears in the trail and can itself be undone. These
        // audit rows are appended before the ledger and split files are written.
        var audit = entries.Select(e => Audit(undoMutationId, e.TransactionId, "undo:" + e.Action, e.After, e.Before)).ToList();
        AppendTransactionAudit(audit);

        foreach (var entry in entries)
        {
            // The current row and its splits are always removed first. When Before is null
            // (undoing a create), nothing is added back, so the row stays deleted.
            ledger.RemoveAll(t => t.TransactionId == entry.TransactionId);
            splits.RemoveAll(s => s.TransactionId == entry.TransactionId);
            if (entry.Before != null)
            {
                ledger.Add(CopyWorkbenchTransaction(entry.Before.Transaction));
                // Restored splits get fresh ids above the current maximum instead of their old
                // ones. For example, with a highest SplitId of 41, two restored splits become 42
                // and 43 in their old SplitId order. SnapshotFingerprint ignores SplitId, so this
                // renumbering does not block a later undo.
                var nextSplitId = splits.Select(s => s.SplitId).DefaultIfEmpty(0).Max() + 1;
                foreach (var before in entry.Before.Splits.OrderBy(s => s.SplitId))
                {
                    splits.Add(new TransactionSplit
                    {
                        SplitId = nextSplitId++,
                        TransactionId = entry.TransactionId,
                        CategoryId = before.CategoryId,
                        Amount = before.Amount,
                        Notes = before.Notes,
                        CreatedAt = before.CreatedAt,
                        IsBusiness = before.IsBusiness
                    });
                }
            }
        }

        // The ledger is written back sorted by TransactionId, whatever order the rows were removed
        // and added in.
        WriteWorkbenchLedger(ledger.OrderBy(t => t.TransactionId));
        WriteSplits(splits);
        _splitsCache.Invalidate();
        _txCache.Invalidate();
        // The count picks the plural: 1 gives "change" and 3 gives "changes".
        return TransactionMutationResult.Succeeded(undoMutationId, entries.Count, $"Undid {entries.Count:N0} transaction change{(entries.Count == 1 ? "" : "s")} without overwriting newer work.", InvoiceDepositLinkWarning(originalInvoiceLinkCheck));
    });


    /// <summary>
    /// Returns true when Before is null (a create), when the restored row has no positive account
    /// id, or when that account id is among the live accounts.
    /// </summary>
    private static bool UndoTargetAccountStillExists(TransactionAuditSnapshot? before, IReadOnlySet<int> liveAccountIds)
    {
        if (before == null)
        {
            // A create audit has no pre-state account. Undoing it deletes the newly created row.
            return true;
        }

        var accountId = before.Transaction.AccountId;
        return accountId <= 0 || liveAccountIds.Contains(accountId);
    }

    /// <summary>
    /// Rows are grouped by mutation id, so a multi-row change is listed once, with its latest
    /// timestamp and a count of rows. The limit is clamped to between 1 and 20.
    /// </summary>
    public IReadOnlyList<TransactionAuditSummary> LoadRecentTransactionAudit(int limit = 6) =>
        LoadTransactionAudit().GroupBy(e => e.MutationId, StringComparer.Ordinal)
            .Select(g => new TransactionAuditSummary
            {
                MutationId = g.Key,
                Action = g.First().Action,
                ChangedAtUtc = g.Max(e => e.ChangedAtUtc),
                AffectedCount = g.Count()
            })
            .OrderByDescending(s => s.ChangedAtUtc)
            .Take(Math.Clamp(limit, 1, 20)).ToList();
    /// <summary>
    /// Returns the first failing rule's message, or null when the input passes, so the order of the
    /// checks decides which message the user sees.
    /// </summary>
    private string? ValidateTransactionWorkbenchInput(TransactionWorkbenchInput input, bool creating)
    {
        if (input.Date == default) return "Enter a transaction date.";
        if (input.AccountId <= 0 || !LoadAccounts().Any(a => a.AccountId == input.AccountId))
        {
            return "Choose an account that exists in this data folder.";
        }

        if (input.Amount == 0)
        {
            return "Enter a non-zero amount. Use a negative number for spending and a positive number for income.";
        }

        if (string.IsNullOrWhiteSpace(input.Payee) && string.IsNullOrWhiteSpace(input.Description))
        {
            return "Enter a payee or description.";
        }

        // A null or non-positive category counts as uncategorised and is allowed; only a positive
        // id missing from the categories fails.
        if (NormalizeCategoryId(input.CategoryId) is { } categoryId && LoadCategories().All(c => c.CategoryId != categoryId))
        {
            return "Choose a category that exists in this data folder.";
        }

        foreach (var (label, value, maximum) in new[]
                 {
                     ("Payee", input.Payee, 240),
                     ("Description", input.Description, 500),
                     ("Subcategory", input.Subcategory, 160),
                     ("Tags", input.Tags, 500),
                     ("Notes", input.Notes, 2000)
                 })
        {
            // Lengths are measured after trimming, so surrounding spaces do not count toward the
            // limit.
            if ((value ?? "").Trim().Length > maximum) return $"{label} must be {maximum:N0} characters or fewer.";
        }

        // Only "", "keep", "include" and "exclude" are accepted, and the comparison is
        // case-sensitive.
        if (input.ExclusionChoice != "" && input.ExclusionChoice != "keep" && input.ExclusionChoice != "include" && input.ExclusionChoice != "exclude")
        {
            return "Choose whether to keep, include, or exclude this transaction from reports.";
        }

        // Edits need a positive TransactionId. Creates skip this check.
        if (!creating && input.TransactionId <= 0) return "Choose a transaction to edit.";
        return null;
    }

    /// <summary>
    /// The next id is one above the largest of the ledger ids, the audit ids and the stored
    /// high-water mark, so ids of deleted rows still named in the audit are not reused. For
    /// example, a ledger max of 120, an audit max of 130 and a high-water mark of 125 give 131. The
    /// checked block throws instead of wrapping at int.MaxValue.
    /// </summary>
    private int NextTransactionId(IReadOnlyCollection<LedgerTransaction> ledger)
    {
        var visibleMax = ledger.Select(t => t.TransactionId).DefaultIfEmpty().Max();
        var auditMax = LoadTransactionAudit().Select(e => e.TransactionId).DefaultIfEmpty().Max();
        return checked(Math.Max(Math.Max(visibleMax, auditMax), ReadTransactionIdHighWater()) + 1);
    }

    private void WriteWorkbenchLedger(IEnumerable<LedgerTransaction> transactions)
    {
        // The ledger is rewritten in full and the transaction cache is dropped so later reads see
        // the new file.
        WriteKnownLedgerMutation("transactions.csv", WorkbenchLedgerCsvText(transactions));
        _txCache.Invalidate();
    }

    /// <summary>
    /// The values must follow the column order of TransactionsCsvHeader. Output uses invariant
    /// culture, dates as yyyy-MM-dd, amounts with two decimals, lowercase booleans, and empty text
    /// for a null category, source identity or override.
    /// </summary>
    private static string WorkbenchLedgerCsvText(IEnumerable<LedgerTransaction> transactions)
    {
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        writer.WriteLine(TransactionsCsvHeader);
        foreach (var t in transactions)
        {
            WriteCsvRow(writer,
                t.TransactionId.ToString(CultureInfo.InvariantCulture),
                t.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                t.AccountId.ToString(CultureInfo.InvariantCulture),
                t.AccountName,
                t.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                t.Description,
                t.Payee,
                t.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "",
                t.Subcategory,
                t.Tags,
                t.TransferGroupId,
                t.Source,
                t.Notes,
                t.ExcludedFromBudget ? "true" : "false",
                t.CategorySource,
                t.SourceRowIdentity ?? "",
                t.ReportExclusionOverride?.ToString().ToLowerInvariant() ?? "");
        }

        return writer.ToString();
    }

    /// <summary>
    /// An empty batch writes nothing. The header is written only when the audit file does not exist
    /// yet, so appends never repeat it.
    /// </summary>
    private void AppendTransactionAudit(IEnumerable<TransactionAuditEntry> entries)
    {
        var audits = entries.ToList();
        if (audits.Count == 0) return;
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        if (!DataFileExists(TransactionAuditFile))
        {
            writer.WriteLine(TransactionAuditHeader);
        }

        foreach (var entry in audits)
        {
            // Snapshots are stored as camelCase JSON, and the time uses the round-trip "O" format
            // that LoadTransactionAudit parses with RoundtripKind.
            WriteCsvRow(writer,
                entry.MutationId,
                entry.TransactionId.ToString(CultureInfo.InvariantCulture),
                entry.Action,
                entry.ChangedAtUtc.ToString("O", CultureInfo.InvariantCulture),
                entry.Before == null ? "" : JsonSerializer.Serialize(entry.Before, DataServiceCamelCaseJsonContext.Default.TransactionAuditSnapshot),
                entry.After == null ? "" : JsonSerializer.Serialize(entry.After, DataServiceCamelCaseJsonContext.Default.TransactionAuditSnapshot));
        }

        AppendDataText(TransactionAuditFile, writer.ToString());
    }

    /// <summary>
    /// Rows are skipped silently when their id does not parse, their mutation id is blank, or their
    /// snapshots fail to parse or validate, so undo and history only see rows they can use.
    /// </summary>
    private List<TransactionAuditEntry> LoadTransactionAudit()
    {
        if (!DataFileExists(TransactionAuditFile))
        {
            return new List<TransactionAuditEntry>();
        }

        var entries = new List<TransactionAuditEntry>();
        foreach (var row in ReadCsv(TransactionAuditFile))
        {
            if (!int.TryParse(row.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var transactionId))
            {
                continue;
            }

            var mutationId = row.GetValueOrDefault("MutationId", "").Trim();
            if (mutationId.Length == 0)
            {
                continue;
            }

            var beforeJson = row.GetValueOrDefault("BeforeJson", "");
            var afterJson = row.GetValueOrDefault("AfterJson", "");
            var before = DeserializeAuditSnapshot(beforeJson);
            var after = DeserializeAuditSnapshot(afterJson);
            // Non-blank JSON that yields no snapshot counts as corrupt and drops the row. Blank
            // JSON only means that side is absent.
            if ((!string.IsNullOrWhiteSpace(beforeJson) && before == null)
                || (!string.IsNullOrWhiteSpace(afterJson) && after == null)
                || (before != null && !IsValidAuditSnapshot(before, transactionId))
                || (after != null && !IsValidAuditSnapshot(after, transactionId)))
            {
                continue;
            }

            // Either side may legitimately be absent for create/delete, but a
            // row missing both sides cannot be shown or undone safely.
            if (before == null && after == null)
            {
                continue;
            }

            // If the time does not parse, ChangedAtUtc stays at the default DateTime and the row
            // is still kept.
            DateTime.TryParse(row.GetValueOrDefault("ChangedAtUtc", ""), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var changedAtUtc);
            entries.Add(new TransactionAuditEntry
            {
                MutationId = mutationId,
                TransactionId = transactionId,
                Action = row.GetValueOrDefault("Action", ""),
                ChangedAtUtc = changedAtUtc,
                Before = before,
                After = after
            });
        }

        return entries;
    }

    /// <summary>
    /// Blank text and JsonException both give null, and the caller treats a null from non-blank
    /// text as a bad row.
    /// </summary>
    private static TransactionAuditSnapshot? DeserializeAuditSnapshot(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize(json, DataServiceCamelCaseJsonContext.Default.TransactionAuditSnapshot);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A snapshot must belong to the audit row's transaction id, including each of its splits.
    /// Every split also needs a positive category and non-null notes.
    /// </summary>
    private static bool IsValidAuditSnapshot(TransactionAuditSnapshot snapshot, int transactionId)
    {
        var transaction = snapshot.Transaction;
        if (transaction == null || snapshot.Splits == null || transaction.TransactionId != transactionId)
        {
            return false;
        }

        // Reject snapshots whose text columns deserialized as null despite
        // the non-nullable model types.
        if (transaction.Date == default || transaction.AccountName == null || transaction.Description == null
            || transaction.Payee == null || transaction.Subcategory == null || transaction.Tags == null
            || transaction.TransferGroupId == null || transaction.Source == null || transaction.Notes == null
            || transaction.CategorySource == null)
        {
            return false;
        }

        return snapshot.Splits.All(split => split.TransactionId == transactionId && split.CategoryId > 0 && split.Notes != null);
    }

    private static TransactionAuditEntry Audit(string mutationId, int transactionId, string action, TransactionAuditSnapshot? before, TransactionAuditSnapshot? after)
        => new()
        {
            MutationId = mutationId,
            TransactionId = transactionId,
            Action = action,
            ChangedAtUtc = DateTime.UtcNow,
            Before = before,
            After = after
        };

    /// <summary>
    /// Takes a copy of the row and of each split, sorted by SplitId, so later changes to the live
    /// objects do not alter the snapshot.
    /// </summary>
    private static TransactionAuditSnapshot Snapshot(LedgerTransaction transaction, IEnumerable<TransactionSplit> splits)
        => new()
        {
            Transaction = CopyWorkbenchTransaction(transaction),
            Splits = splits.OrderBy(s => s.SplitId).Select(s => new TransactionSplit
            {
                SplitId = s.SplitId,
                TransactionId = s.TransactionId,
                CategoryId = s.CategoryId,
                Amount = s.Amount,
                Notes = s.Notes,
                CreatedAt = s.CreatedAt,
                IsBusiness = s.IsBusiness
            }).ToList()
        };

    /// <summary>
    /// Builds a canonical JSON string for comparing states. Dates are cut to the day and amounts
    /// use two decimals, so 12.5 and 12.50 match. Splits are sorted by category, amount and notes
    /// rather than SplitId, so renumbered splits compare equal.
    /// </summary>
    private static string SnapshotFingerprint(TransactionAuditSnapshot? snapshot)
    {
        if (snapshot == null)
        {
            return "<missing>";
        }

        var material = new TransactionAuditFingerprint(
            snapshot.Transaction.TransactionId,
            snapshot.Transaction.Date.Date,
            snapshot.Transaction.AccountId,
            snapshot.Transaction.AccountName,
            snapshot.Transaction.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            snapshot.Transaction.Description,
            snapshot.Transaction.Payee,
            snapshot.Transaction.CategoryId,
            snapshot.Transaction.Subcategory,
            snapshot.Transaction.Tags,
            snapshot.Transaction.TransferGroupId,
            snapshot.Transaction.Source,
            snapshot.Transaction.Notes,
            snapshot.Transaction.ExcludedFromBudget,
            snapshot.Transaction.CategorySource,
            snapshot.Transaction.SourceRowIdentity,
            snapshot.Splits.OrderBy(s => s.CategoryId).ThenBy(s => s.Amount).ThenBy(s => s.Notes, StringComparer.Ordinal)
                .Select(s => new TransactionAuditSplitFingerprint(s.CategoryId, s.Amount.ToString("0.00", CultureInfo.InvariantCulture), s.Notes, s.IsBusiness)).ToArray(),
            snapshot.Transaction.ReportExclusionOverride);
        // Any field left out of the material, such as SplitId or split CreatedAt, never affects
        // undo checks or edit revisions.
        return JsonSerializer.Serialize(material, DataServiceCamelCaseJsonContext.Default.TransactionAuditFingerprint);
    }

    /// <summary>
    /// Stales only this transaction (plus its split rows), never the whole ledger,
    /// and never this directory's shared transaction high-water mark — two partner
    /// workspaces in one data directory must not invalidate each other's otherwise
    /// unchanged editors over an unrelated edit.
    /// </summary>
    public string? GetTransactionEditRevision(int transactionId)
    {
        // The write lease is held while the ledger and splits are read, so the token comes from
        // one consistent state.
        using var _ = AcquireDataWriteLease();
        var ledger = LoadLedgerTransactions().FirstOrDefault(t => t.TransactionId == transactionId);
        var visibleAccounts = CurrentVisibleAccountIds();
        // Returns null both for a missing transaction and for one whose account is outside the
        // current visible set. A null visible set means no filter applies.
        if (ledger == null || (visibleAccounts != null && !visibleAccounts.Contains(ledger.AccountId)))
        {
            return null;
        }

        var splits = LoadAllSplits().Where(s => s.TransactionId == transactionId);
        // The revision is a hash of the same fingerprint undo uses, so it changes exactly when the
        // fingerprint's material changes.
        return FinancialTextHash(SnapshotFingerprint(Snapshot(ledger, splits)));
    }

    private static LedgerTransaction CopyWorkbenchTransaction(LedgerTransaction t) => new()
    {
        TransactionId = t.TransactionId,
        Date = t.Date,
        AccountId = t.AccountId,
        AccountName = t.AccountName,
        Amount = t.Amount,
        Description = t.Description,
        Payee = t.Payee,
        CategoryId = t.CategoryId,
        Subcategory = t.Subcategory,
        Tags = t.Tags,
        TransferGroupId = t.TransferGroupId,
        Source = t.Source,
        Notes = t.Notes,
        ExcludedFromBudget = t.ExcludedFromBudget,
        ReportExclusionOverride = t.ReportExclusionOverride,
        CategorySource = t.CategorySource,
        SourceRowIdentity = t.SourceRowIdentity
    };

    /// <summary>
    /// Both flags are set together, so the stored override records an explicit choice matching the
    /// budget exclusion.
    /// </summary>
    private static void ApplyExplicitReportExclusion(LedgerTransaction row, bool exclude)
    {
        row.ExcludedFromBudget = exclude;
        row.ReportExclusionOverride = exclude;
    }

    /// <summary>
    /// Zero and negative ids become null, which means uncategorised.
    /// </summary>
    private static int? NormalizeCategoryId(int? categoryId) => categoryId is > 0 ? categoryId : null;
    private static string NormalizeWorkbenchText(string? value) => (value ?? "").Trim();
    /// <summary>
    /// Tags are trimmed, emptied entries dropped, and case-insensitive duplicates removed with the
    /// first spelling kept. For example, " food,Food, ,travel" becomes "food, travel".
    /// </summary>
    private static string NormalizeTags(string? value) => string.Join(", ",
        (value ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Falls back to Description when Payee is blank or whitespace.
    /// </summary>
    private static string DisplayTransactionName(LedgerTransaction row) => string.IsNullOrWhiteSpace(row.Payee) ? row.Description : row.Payee;
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewTransactionMutationId() => Guid.NewGuid().ToString("N");

    public string LedgerRevisionToken()
    {
        // A missing ledger file is hashed as empty text. Any byte change to the file, including
        // formatting, changes the token.
        var text = DataFileExists("transactions.csv") ? ReadDataText("transactions.csv") : "";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Revision token for an open import review. Review preparation can derive
    /// OFX account links from non-ledger files. Their bytes must participate in
    /// the same commit guard as the ledger, account map, destination, categories,
    /// and payee rules.
    /// </summary>
    public string TransactionImportRevisionToken(int destinationAccountId)
    {
        // The NUL separator keeps file boundaries apart in the hashed text, so "ab" followed by
        // "c" does not hash the same as "a" followed by "bc". The leading label ties the token to
        // this particular guard.
        const char separator = '\0';
        var material = string.Join(separator,
            "transaction-import-review-v2",
            destinationAccountId.ToString(CultureInfo.InvariantCulture),
            Read("transactions.csv"),
            Read("accounts.csv"),
            Read(OfxSourceBindingsFile),
            Read("categories.csv"),
            Read("payee-rules.csv"));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));

        // A missing file contributes empty text instead of throwing.
        string Read(string fileName)
        {
            return DataFileExists(fileName) ? ReadDataText(fileName) : "";
        }
    }

    /// <summary>
    /// Unlike TransactionImportRevisionToken, this hash leaves out categories.csv, so category
    /// edits alone do not change this guard.
    /// </summary>
    public string TransactionImportAppendGuardToken(int destinationAccountId)
    {
        const char separator = '\0';
        var material = string.Join(separator,
            // Name this guard explicitly. Its inputs intentionally exclude the
            // view model's reconciliation diagnostic text; that text is
            // presentation state, not an authoritative bank/ledger fact.
            "transaction-import-append-guard-v1",
            destinationAccountId.ToString(CultureInfo.InvariantCulture),
            Read("transactions.csv"),
            Read("accounts.csv"),
            Read(OfxSourceBindingsFile),
            Read("payee-rules.csv"));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));

        string Read(string fileName)
        {
            return DataFileExists(fileName) ? ReadDataText(fileName) : "";
        }
    }
}
