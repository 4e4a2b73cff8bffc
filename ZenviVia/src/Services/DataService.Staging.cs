using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    const string BalanceContentFingerprintDomain = "import-review-rollback-balance-identity-v1";
    const string AccountFieldsFingerprintDomain = "import-review-rollback-account-identity-v1";

    static string BalanceContentFingerprint(AccountBalance row) => HashCanonical([
        BalanceContentFingerprintDomain,
        row.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
        row.AsOfDate.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        row.Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        row.VestedBalance?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        row.LoanOutstanding?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        row.Source,
        row.Notes
    ]);

    static string AccountFieldsFingerprint(Account account) => HashCanonical([
        AccountFieldsFingerprintDomain,
        account.AccountName,
        account.AccountSubtype,
        account.AccountType,
        account.Closed ? "true" : "false",
        account.Institution,
        account.Notes,
        account.Owner,
        account.Last4,
        account.Apy,
        account.OpenedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        account.LinkedPartnerId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""
    ]);

    // Exact committed ledger rows can be chosen by an exact committed transfer
    // attestation without a fresh review. Others may lack a counterpart or
    // belong to an unrelated pair and must remain unpaired.
    // Materialized fields are compared, not revision hashes, because those
    // hashes also cover transfer metadata this backfill is about to add.
    // Finish legacy committed imports. All pairing evidence comes from immutable
    // receipts and live ledger rows; this method never consults the mutable
    // review-session manifest.
    public int ReconcileImportReviewTransferAttention() =>
        WithDataWriteLock(ReconcileImportReviewTransferAttentionCore);

    int ReconcileImportReviewTransferAttentionCore()
    {
        var ledger = LoadLedgerTransactionsFromFlatFile();
        if (ledger.Select(row => row.TransactionId).Distinct().Count() != ledger.Count)
            throw new InvalidDataException("The ledger contains repeated transaction ids, so transfer attention cannot be reconciled safely.");
        var rowsById = ledger.ToDictionary(row => row.TransactionId);
        var candidates = new List<CommittedTransferCandidate>();

        foreach (var path in EnumerateStoredImportReviewCommitReceiptFiles())
        {
            ImportReviewCommitReceiptSnapshot snapshot;
            try { snapshot = LoadImportReviewCommitReceiptCore(
                Path.GetFileNameWithoutExtension(path), null); }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                                        or UnauthorizedAccessException or CryptographicException)
            {
                // A malformed enumerated receipt cannot authorize any repair.
                continue;
            }
            if (snapshot.Receipt.SchemaVersion < 2
                || snapshot.Receipt.CommitState != "committed")
                continue;

            foreach (var item in snapshot.Receipt.Transactions.Where(item => item.TransferAttentionCode != null))
            {
                if (!rowsById.TryGetValue(item.TransactionId, out var liveRow)
                    || liveRow.TransferGroupId.Length > 0)
                    continue;
                var committed = MaterializeReceiptTransaction(
                    snapshot.Receipt, item);
                if (committed is null || !ReviewedLedgerRowsEqual(committed, liveRow))
                    continue;
                candidates.Add(new CommittedTransferCandidate(snapshot.Receipt.PackageId,
                    item.OperationId, liveRow, item.TransferAttentionCode, item.TransferEvidence));
            }
        }

        var neighbors = new Dictionary<int, List<int>>();
        for (var first = 0; first < candidates.Count; first++)
        for (var second = first + 1; second < candidates.Count; second++)
        {
            if (!CanPairCommittedTransferCandidates(candidates[first], candidates[second])) continue;
            if (!neighbors.TryGetValue(first, out var firstNeighbors))
                neighbors[first] = firstNeighbors = [];
            if (!neighbors.TryGetValue(second, out var secondNeighbors))
                neighbors[second] = secondNeighbors = [];
            firstNeighbors.Add(second);
            secondNeighbors.Add(first);
        }

        var paired = new HashSet<int>();
        var repaired = 0;
        foreach (var firstIndex in neighbors.Keys
                     .OrderBy(index => candidates[index].OperationId, StringComparer.Ordinal))
        {
            if (paired.Contains(firstIndex) || neighbors[firstIndex].Count != 1) continue;
            var secondIndex = neighbors[firstIndex][0];
            if (paired.Contains(secondIndex) || neighbors[secondIndex].Count != 1
                || neighbors[secondIndex][0] != firstIndex) continue;
            var endpoints = new[]
            {
                candidates[firstIndex].PackageId + ":" + candidates[firstIndex].OperationId,
                candidates[secondIndex].PackageId + ":" + candidates[secondIndex].OperationId
            }.OrderBy(value => value, StringComparer.Ordinal).ToArray();
            var groupId = "import-transfer-" + StableLowerHex([
                "import-review-cross-transfer-pair-v1",
                endpoints[0],
                endpoints[1]
            ]).Substring(0, CalendarUidSecretBytes);
            candidates[firstIndex].Row.TransferGroupId = groupId;
            candidates[secondIndex].Row.TransferGroupId = groupId;
            paired.Add(firstIndex);
            paired.Add(secondIndex);
            repaired++;
        }
        if (repaired > 0)
            // One rename makes every paired side visible together.
            // A per-side write could expose one leg and destroy the next one.
            WriteWorkbenchLedger(ledger.OrderBy(row => row.TransactionId));
        return repaired;
    }

    static bool CanPairCommittedTransferCandidates(CommittedTransferCandidate left, CommittedTransferCandidate right)
    {
        if (string.Equals(left.PackageId, right.PackageId, StringComparison.Ordinal)
            || left.Row.Amount == 0m
            || left.Row.Amount + right.Row.Amount != 0m
            || left.Row.AccountId == right.Row.AccountId
            || Math.Abs((left.Row.Date - right.Row.Date).Days) > 3)
            return false;
        return CommittedTransferEvidenceNamesCounterpart(left, right)
            && CommittedTransferEvidenceNamesCounterpart(right, left);
    }

    static bool CommittedTransferEvidenceNamesCounterpart(
        CommittedTransferCandidate source, CommittedTransferCandidate counterpart) =>
        source.AttentionCode == "transfer-category"
        || source.AttentionCode == "staged-account-name"
            && string.Equals(source.TransferEvidence, counterpart.Row.AccountName,
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The transaction ids that at least one invoice claims as the deposit
    /// its business income was matched to. No check is made that each
    /// claimed id still holds business income.
    /// </summary>
    public HashSet<int> InvoiceLinkedTransactionIds() => ReadInvoiceDepositClaims().Keys.ToHashSet();

    /// <summary>
    /// Every transaction an invoice names — as the whole deposit or as
    /// part of one — paired with the label the ledger should show for it.
    /// </summary>
    public Dictionary<int, string> InvoiceDepositClaims()
    {
        // A missing deposit row is not proof of business income: callers
        // needing liveness use the cross-read and its fail-closed semantics.
        var claims = ReadInvoiceDepositClaims();
        return claims.ToDictionary(kv => kv.Key, kv => kv.Value.Label);
    }
    /// <summary>
    /// <see cref="InvoiceDepositClaims"/> filtered by
    /// <see cref="InvoiceDepositLinkLossReason"/> for the label view.
    /// </summary>
    public Dictionary<int, string> LiveInvoiceDepositClaims()
    {
        var claims = ReadInvoiceDepositClaims();
        if (claims.Count == 0)
            return new();

        InvoiceDepositLinkContext context;
        try
        {
            context = InvoiceDepositLinkContext.Build(this);
        }
        catch (Exception ex) when (IsDataReadFailure(ex))
        {
            // The invoices were already read. A ledger that cannot be read is
            // not proof a deposit row is missing, so retain only the saved label.
            return claims.ToDictionary(kv => kv.Key, kv => kv.Value.Label);
        }

        return claims
            .Where(kv => context.LossReason(kv.Key, kv.Value.PaymentAmount) is null)
            .ToDictionary(kv => kv.Key, kv => kv.Value.Label);
    }

    public static bool IsDataReadFailure(Exception ex) => ex is
        System.Text.Json.JsonException or IOException or InvalidDataException
            or UnauthorizedAccessException or CryptographicException;
    /// <summary>
    /// Tells each invoice which of its business-income deposits it can no
    /// longer account for, so the page beside the ledger can name the
    /// invoice and point it back.
    /// </summary>
    public IReadOnlyDictionary<int, string> ProjectInvoiceDepositLinks(
        IEnumerable<Invoice> invoices)
    {
        var all = invoices.Where(i => i is not null).ToList();
        var deposits = new Dictionary<int, decimal?>();
        foreach (var invoice in all)
        {
            if (invoice.LinkedTransactionId is { } whole)
                deposits.TryAdd(whole, null);
            foreach (var payment in invoice.Payments ?? [])
                if (payment?.LinkedTransactionId is { } one)
                    deposits.TryAdd(one, payment.Amount);
        }
        if (deposits.Count == 0)
        {
            // Reusing one empty dictionary avoids allocating a fresh one each time.
            foreach (var invoice in all)
                invoice.DeadDepositLinks = NoDeadDepositLinks;
            return NoDeadDepositLinks;
        }

        var context = InvoiceDepositLinkContext.Build(this);
        var dead = new Dictionary<int, string>();
        foreach (var (id, amount) in deposits)
        {
            if (context.LossReason(id, amount) is { } reason)
                dead[id] = reason;
        }
        IReadOnlyDictionary<int, string> projected = dead.Count > 0 ? dead : NoDeadDepositLinks;
        foreach (var invoice in all)
            invoice.DeadDepositLinks = projected;
        return projected;
    }

    /// <summary>
    /// Why a transaction that an invoice says the business was paid on is no
    /// longer one; null while it still is.
    /// </summary>
    public string InvoiceDepositLinkLossReason(
        int transactionId, decimal? paymentAmount = null) =>
        InvoiceDepositLinkContext.Build(this).LossReason(transactionId, paymentAmount);

    public static bool ReasonKeepsLineOneActivity(string reason) =>
        reason.StartsWith(DepositAmountChangedReasonPrefix, StringComparison.Ordinal)
        || reason.StartsWith(DepositSplitGoesOutReasonPrefix, StringComparison.Ordinal);

    InvoiceDepositLinkCheck CheckInvoiceDepositLinksBefore(
        IEnumerable<int> transactionIds)
    {
        var ids = transactionIds.Where(id => id > 0).ToHashSet();
        if (ids.Count == 0)
            return InvoiceDepositLinkCheck.None;
        Dictionary<int, InvoiceDepositClaim> claims;
        var storeUnreadable = false;
        try
        {
            claims = ReadInvoiceDepositClaims()
                .Where(kv => ids.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
        catch (InvalidDataException)
        {
            // The store can be unreadable while the line-one store holds all
            // active activity. Retain that activity as a conservative signal
            // for business-income edits.
            storeUnreadable = true;
            claims = new();
        }
        if (claims.Count == 0 && !storeUnreadable)
            return InvoiceDepositLinkCheck.None;

        InvoiceDepositLinkContext context;
        try
        {
            context = InvoiceDepositLinkContext.Build(this);
        }
        catch (Exception ex) when (IsDataReadFailure(ex))
        {
            // A ledger that cannot be checked against is recorded so the
            // warning after the save can say so.
            return new(claims, storeUnreadable, new Dictionary<int, decimal>(), true);
        }

        if (storeUnreadable)
        {
            var affected = ids.Where(id => context.LineOneAmount(id) > 0m)
                .ToDictionary(id => id, context.RowAmount);
            return affected.Count == 0
                ? InvoiceDepositLinkCheck.None
                : new(new(), true, affected, false);
        }

        var before = claims
            .Where(kv => context.LossReason(kv.Key, kv.Value.PaymentAmount) is null)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        return before.Count == 0
            ? InvoiceDepositLinkCheck.None
            : new(before, false, new(), false);
    }

    /// <summary>
    /// What a save did with invoice–deposit links, read against the ledger
    /// as it stood just before it.
    /// </summary>
    string InvoiceDepositLinkWarning(InvoiceDepositLinkCheck before)
    {
        if (before.LiveClaims.Count == 0 && before.LineOneBefore.Count == 0 && !before.LedgerUnreadable)
            return "";
        if (before.LedgerUnreadable)
            return "⚠ BrimeMex could not read your ledger files to check whether "
                + "a deposit matched to an invoice still counts as business income. "
                + "Check that invoice on the Invoices page.";

        // The deposit rows are what was just changed, so the post-save ledger
        // is the one the loss is judged against.
        InvoiceDepositLinkContext after;
        try
        {
            after = InvoiceDepositLinkContext.Build(this);
        }
        catch (Exception ex) when (IsDataReadFailure(ex))
        {
            return "⚠ BrimeMex could not read your ledger files to check whether "
                + "a deposit matched to an invoice still counts as business income. "
                + "Check that invoice on the Invoices page.";
        }
        if (before.StoreUnreadable)
        {
            var affected = before.LineOneBefore.Where(kv => after.LineOneAmount(kv.Key) <= 0m
                || after.RowAmount(kv.Key) < kv.Value).Select(kv => kv.Key).ToList();
            if (affected.Count == 0) return "";
            return affected.Any(id => !after.HasRow(id) || after.LineOneAmount(id) == 0m)
                ? "⚠ BrimeMex could not read your invoices to check which deposits are matched to them. "
                  + "This change took business income off your Schedule C gross receipts; "
                  + "if an invoice was matched to that deposit, it no longer counts as recorded."
                : "⚠ BrimeMex could not read your invoices to check which deposits are matched to them. "
                  + "This change lowered a business-income deposit's amount or turned it into money going out; "
                  + "if an invoice was matched to that deposit, it may no longer match its payment.";
        }
        var dead = before.LiveClaims
            .Select(kv => (kv.Value.Label, After: after.LossReason(kv.Key, kv.Value.PaymentAmount)))
            .Where(x => x.After is not null)
            .GroupBy(x => x.Label, StringComparer.Ordinal)
            .Select(g => g.First().After!.StartsWith(DepositAmountChangedReasonPrefix, StringComparison.Ordinal)
                ? $"⚠ {g.Key} was matched to this deposit as business income; "
                  + $"{g.First().After}, so it no longer matches that payment and the invoice is back "
                  + "in Needs match on the Invoices page."
                : g.First().After!.StartsWith(DepositSplitGoesOutReasonPrefix, StringComparison.Ordinal)
                ? $"⚠ {g.Key} was matched to this deposit as business income; "
                  + $"{g.First().After}, so the invoice is back "
                  + "in Needs match on the Invoices page."
                : $"⚠ {g.Key} was matched to this deposit as business income; "
                  + $"{g.First().After}, so it no longer counts in your Schedule C gross receipts "
                  + "and the invoice is back in Needs match on the Invoices page.")
            .ToList();
        return string.Join(" ", dead);
    }
    public KeyedRestoreKeyRefusal UnwrapBackupRecoveryKey(byte[] archiveMarkerBytes, string typedKey,
        out KeyedRestoreKey? key, out DataRecoveryKey.ParseStatus keyText)
    {
        key = null;
        keyText = DataRecoveryKey.ParseStatus.Ok;
        EncMarker? marker;
        try { marker = ParseEncMarkerStrict(archiveMarkerBytes); }
        catch (Exception ex) when (ex is JsonException or FormatException) { marker = null; }
        if (marker is null || !marker.Enabled || !string.Equals(marker.Mode, "os", StringComparison.OrdinalIgnoreCase))
            return KeyedRestoreKeyRefusal.NotAnAutomaticBackup;

        keyText = DataRecoveryKey.TryParse(typedKey, out var keyBytes);
        if (keyText != DataRecoveryKey.ParseStatus.Ok)
            return KeyedRestoreKeyRefusal.KeyNotRecognized;
        try
        {
            switch (EncryptionMarkerRecovery.Read(marker.Extra, out var wrap))
            {
                case EncryptionMarkerRecovery.State.None: return KeyedRestoreKeyRefusal.NoRecoveryKey;
                case EncryptionMarkerRecovery.State.Unsupported: return KeyedRestoreKeyRefusal.SetUpByANewerBrimeMex;
                case EncryptionMarkerRecovery.State.Malformed: return KeyedRestoreKeyRefusal.RecoveryInformationDamaged;
            }
            var result = wrap!.Unwrap(keyBytes);
            if (result.Status != DataRecoveryWrap.UnwrapStatus.Unwrapped)
                return KeyedRestoreKeyRefusal.NotThisBackupsKey;
            key = new KeyedRestoreKey(result.Dek, wrap.KeyId, EncMarker.IsMigrating(marker.MigrationState));
            return KeyedRestoreKeyRefusal.None;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    /// <summary>
    /// Proves a keyed restore candidate against disposable bytes: a copy of
    /// the candidate's key is used to check the staged restore.
    /// </summary>
    public static DataKeyProof ProveKeyedRestore(KeyedRestoreKey key, string stagingRoot)
    {
        ArgumentNullException.ThrowIfNull(key);
        using var dataKey = new BackupDataKey((byte[])key.Dek.Clone(), key.PlaintextAllowed);
        return ProveStagedCleanRestore(dataKey, stagingRoot);
    }

}
