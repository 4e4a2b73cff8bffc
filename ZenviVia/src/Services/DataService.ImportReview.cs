/*
 * Checks, lists and settles import-review commit receipts and the staged packages they belong to.
 * The static validator accepts a receipt only if its schema version, hashes and timestamps are
 * well formed, its row counts reconcile, and every account, source binding, balance and
 * transaction entry has a unique operation id and fits the receipt's pending or committed state. A
 * second validator checks per-source-account summaries against those totals. The instance methods
 * list stored receipt files, summarize each one without throwing on expected read or format
 * failures, retire a package once its receipt is committed, and cancel a pending package.
 * Cancellation compares the package with what already reached the ledger, then deletes both files,
 * recovers the receipt as committed, or refuses and keeps the evidence.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Each failed check throws InvalidDataException, so a receipt that returns normally has passed
    /// every rule below. The checks run in order, and later ones build on sets and maps filled by
    /// earlier ones.
    /// </summary>
    private static void ValidateImportReviewCommitReceipt(ImportReviewCommitReceipt receipt)
    {
        // Schema versions 1 to 4 are accepted. The version later decides how binding evidence is
        // checked: versions below 3 may carry none, and version 4 requires the source-neutral
        // fields on each binding.
        if (receipt.SchemaVersion is < 1 or > 4)
        {
            throw new InvalidDataException("The import commit receipt schema is unsupported.");
        }

        ValidatePackageId(receipt.PackageId);
        RequireHex(
            receipt.PackageHash,
            Sha256HexLength,
            "commit receipt package hash");
        RequireHex(
            receipt.StagedSourceFingerprint,
            Sha256HexLength,
            "commit receipt staged-source fingerprint");
        // Operation ids use the stricter lower-case hex check, with CalendarUidSecretBytes as the
        // length argument. The same check is applied to every per-entry operation id below.
        RequireLowerHex(
            receipt.ReceiptOperationId,
            CalendarUidSecretBytes,
            "commit receipt operation id");
        RequireHex(
            receipt.TransactionPlanHash,
            Sha256HexLength,
            "commit receipt transaction plan hash");
        // The ledger source must equal the value derived from this receipt's own package id, which
        // ties the receipt to one package.
        if (!string.Equals(
                receipt.LedgerSource,
                ImportReviewLedgerSource(receipt.PackageId),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("The import commit receipt ledger source is invalid.");
        }
        // Both the default DateTime and any Kind other than Utc are rejected, so Local and
        // Unspecified times fail here.
        if (receipt.PreparedAtUtc == default || receipt.PreparedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new InvalidDataException(
                "The import commit receipt must carry its UTC preparation time.");
        }
        RequireHex(
            receipt.ReviewedLedgerRevisionToken,
            Sha256HexLength,
            "commit receipt reviewed ledger revision");
        RequireHex(
            receipt.PlannedLedgerRevisionToken,
            Sha256HexLength,
            "commit receipt planned ledger revision");
        // The storage reservation must be positive and no larger than the fixed upper bound.
        if (receipt.ReservedStoredBytes is <= 0 or > 8389661)
        {
            throw new InvalidDataException("The import commit receipt storage reservation is invalid.");
        }
        // Only these two states exist. The committed flag below decides which evidence must be
        // present and which must be absent for every later entry.
        if (receipt.CommitState is not ("pending" or "committed"))
        {
            throw new InvalidDataException("The import commit receipt state is invalid.");
        }
        var committed = receipt.CommitState == "committed";
        if (committed)
        {
            // The property pattern also rejects a null CommittedAtUtc, because null never matches
            // a Kind pattern.
            if (receipt.CommittedAtUtc is not { Kind: DateTimeKind.Utc } || receipt.CommittedAtUtc.Value == default)
            {
                throw new InvalidDataException("A committed import receipt must carry its UTC commit time.");
            }
            RequireHex(
                receipt.CommittedLedgerRevisionToken,
                Sha256HexLength,
                "committed ledger revision");
        }
        else if (receipt.CommittedAtUtc is not null || receipt.CommittedLedgerRevisionToken.Length != 0)
        {
            throw new InvalidDataException("A pending import receipt cannot claim committed evidence.");
        }
        // Negative counts are rejected before the reconciliation below, so they cannot offset each
        // other in the sums.
        if (receipt.ReviewedRowCount < 0
            || receipt.PlannedTransactionCount < 0
            || receipt.CommittedTransactionCount < 0
            || receipt.ExactDuplicateCount < 0
            || receipt.PossibleOverlapKeptCount < 0
            || receipt.PossibleOverlapSkippedCount < 0
            || receipt.IgnoredRowCount < 0
            || receipt.UnreadableRowCount < 0)
        {
            throw new InvalidDataException("The import commit receipt contains a negative row count.");
        }
        // Every reviewed row must land in exactly one bucket, e.g. reviewed 10 = planned 6 +
        // duplicates 2 + overlap-skipped 1 + ignored 1 + unreadable 0. Kept overlaps are counted
        // inside planned, so they cannot exceed it. The committed count equals planned when the
        // state is committed and 0 when it is pending.
        if (receipt.ReviewedRowCount != receipt.PlannedTransactionCount
                + receipt.ExactDuplicateCount
                + receipt.PossibleOverlapSkippedCount
                + receipt.IgnoredRowCount
                + receipt.UnreadableRowCount
            || receipt.PossibleOverlapKeptCount > receipt.PlannedTransactionCount
            || receipt.CommittedTransactionCount != (committed ? receipt.PlannedTransactionCount : 0))
        {
            throw new InvalidDataException("The import commit receipt row counts do not reconcile.");
        }
        ValidateDestinations(receipt.Destinations);
        if (receipt.Accounts is null
            || receipt.Accounts.Any(account => account is null))
        {
            throw new InvalidDataException("The import commit receipt account evidence is incomplete.");
        }
        // Create-account destinations are keyed ordinally so that each receipt account can be
        // matched to the destination it created.
        var createDestinations = receipt.Destinations
            .Where(destination => destination.Kind == "create-account")
            .ToDictionary(destination => destination.Key, StringComparer.Ordinal);
        // Equal counts, together with the per-account checks below, give exactly one account per
        // created destination. Each account's operation id must equal its destination's
        // CreationOperationId, and operation ids must be unique, so two accounts cannot claim the
        // same destination.
        if (receipt.Accounts.Count != createDestinations.Count)
        {
            throw new InvalidDataException("The import commit receipt does not cover every created destination.");
        }
        var accountIds = new HashSet<int>();
        var accountOperationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var account in receipt.Accounts)
        {
            RequireLowerHex(
                account.OperationId,
                CalendarUidSecretBytes,
                "commit account operation id");
            // Field names must appear in exactly this order with no extras. Because the names were
            // already matched, Single finds exactly one Closed field, and its value must parse as
            // a boolean. An account records one write when committed and none when pending.
            if (!accountOperationIds.Add(account.OperationId)
                || !createDestinations.TryGetValue(account.DestinationKey, out var destination)
                || !string.Equals(
                    account.OperationId,
                    destination.CreationOperationId,
                    StringComparison.Ordinal)
                || account.AccountId <= 0
                || !accountIds.Add(account.AccountId)
                || account.ActualWriteCount != (committed ? 1 : 0)
                || account.Fields is null
                || account.Fields.Any(field => field is null)
                || !account.Fields.Select(field => field.Name)
                    .SequenceEqual(
                        [
                            "AccountName",
                            "AccountSubtype",
                            "AccountType",
                            "Closed",
                            "Institution",
                            "Notes",
                            "Owner",
                        ],
                        StringComparer.Ordinal)
                || !bool.TryParse(
                    account.Fields.Single(field => field.Name == "Closed").Value,
                    out _))
            {
                throw new InvalidDataException("The import commit receipt account identity is invalid.");
            }
        }

        // Maps every destination key to a ledger account id. Existing-account destinations use
        // their stored id, and any other destination uses the receipt account created for it.
        var destinationAccountIds = receipt.Destinations.ToDictionary(
            destination => destination.Key,
            destination => destination.Kind == "existing-account"
                ? destination.ExistingAccountId!.Value
                : receipt.Accounts.Single(account => string.Equals(
                    account.DestinationKey,
                    destination.Key,
                    StringComparison.Ordinal)).AccountId,
            StringComparer.Ordinal);
        // Two destinations resolving to the same account id would merge their rows, so the
        // distinct count must equal the map size.
        if (destinationAccountIds.Values.Distinct().Count() != destinationAccountIds.Count)
        {
            throw new InvalidDataException("The import commit receipt resolves more than one destination to the same account.");
        }
        // Summaries are checked against this map, so a summary can only name a destination that
        // resolves to an account.
        ValidateImportReviewCommitAccountSummaries(receipt, destinationAccountIds);

        // A null binding list is treated as empty.
        var bindings = receipt.Bindings ?? [];
        // Legacy schemas (1 and 2) must carry no bindings and no registry flag. From schema 3 on,
        // bindings and the registry flag are either both present or both absent.
        if (receipt.SchemaVersion < 3)
        {
            if (bindings.Count != 0 || receipt.OfxBindingRegistryExistedAtPreparation is not null)
            {
                throw new InvalidDataException(
                    "A legacy import receipt carries unsupported source-binding evidence.");
            }
        }
        else if ((bindings.Count == 0) != (receipt.OfxBindingRegistryExistedAtPreparation is null))
        {
            throw new InvalidDataException(
                "The import receipt source-binding registry evidence is incomplete.");
        }
        // Binding operation ids must be unique and must differ from account operation ids.
        // Balances and transactions are later checked against every earlier set, so no operation
        // id is repeated across entry kinds.
        var bindingOperationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in bindings)
        {
            RequireLowerHex(
                binding.OperationId,
                CalendarUidSecretBytes,
                "commit source binding operation id");
            if (accountOperationIds.Contains(binding.OperationId)
                || !bindingOperationIds.Add(binding.OperationId)
                || !destinationAccountIds.TryGetValue(binding.DestinationKey, out var accountId)
                || accountId != binding.AccountId
                || binding.ActualWriteCount != (committed ? 1 : 0)
                || binding.Fields is null
                || binding.Fields.Any(field => field is null)
                || !binding.Fields.Select(field => field.Name)
                    .SequenceEqual(
                        [
                            "InstitutionKey",
                            "SourceAccountKey",
                        ],
                        StringComparer.Ordinal))
            {
                throw new InvalidDataException("The import commit receipt source-binding identity is invalid.");
            }
            // Indexing by name is safe here because the exact field-name sequence was already
            // enforced.
            var bindingFields = binding.Fields.ToDictionary(
                field => field.Name,
                field => field.Value,
                StringComparer.Ordinal);
            // SourceAccountKey must be lower-case SHA-256 hex. InstitutionKey may be empty, but if
            // it is set it must have the same form.
            if (!IsLowerHex(bindingFields["SourceAccountKey"], Sha256HexLength)
                || (bindingFields["InstitutionKey"].Length > 0
                    && !IsLowerHex(bindingFields["InstitutionKey"], Sha256HexLength)))
            {
                throw new InvalidDataException(
                    "The import commit receipt source-binding fields are invalid.");
            }
            // Schema 4 bindings must carry all source-neutral evidence. OfficialName may be empty
            // but not null, and FirstSeenUtc must be a UTC value.
            if (receipt.SchemaVersion >= 4)
            {
                if (string.IsNullOrEmpty(binding.SourceKind)
                    || string.IsNullOrEmpty(binding.SourceIdentityVersion)
                    || string.IsNullOrEmpty(binding.NormalizationVersion)
                    || binding.OfficialName is null
                    || binding.FirstSeenUtc is not { Kind: DateTimeKind.Utc })
                {
                    throw new InvalidDataException(
                        "The import commit receipt omits its source-neutral binding evidence.");
                }
            }
            // For earlier schemas, this evidence is validated only when a SourceKind is present. A
            // null result from AccountSourceBindingFor counts as incomplete evidence.
            if (!string.IsNullOrEmpty(binding.SourceKind))
            {
                ValidateAccountSourceBinding(AccountSourceBindingFor(binding)
                    ?? throw new InvalidDataException(
                        "The import commit receipt source-neutral binding evidence is incomplete."));
            }
        }
        // Null balances are treated as empty. The sets declared here collect balance operation ids
        // and ledger balance ids for uniqueness checks.
        var balances = receipt.Balances ?? [];
        var balanceOperationIds = new HashSet<string>(StringComparer.Ordinal);
        var balanceIds = new HashSet<int>();
        // With no balances, none of the four balance revision tokens may be present.
        if (balances.Count == 0)
        {
            if (receipt.ReviewedBalanceRevisionToken is not null
                || receipt.PlannedBalanceRevisionToken is not null
                || receipt.CommittedBalanceRevisionToken is not null
                || receipt.ReviewedNonBalanceDependenciesRevisionToken is not null)
            {
                throw new InvalidDataException("A receipt without balances cannot claim balance revisions.");
            }
        }
        else
        {
            RequireHex(receipt.ReviewedBalanceRevisionToken, Sha256HexLength, "reviewed balance revision");
            RequireHex(receipt.PlannedBalanceRevisionToken, Sha256HexLength, "planned balance revision");
            RequireHex(
                receipt.ReviewedNonBalanceDependenciesRevisionToken,
                Sha256HexLength,
                "reviewed non-balance dependencies revision");
            // A committed receipt must carry a committed balance revision equal to the planned
            // one. A pending receipt must carry none.
            if (committed)
            {
                RequireHex(receipt.CommittedBalanceRevisionToken, Sha256HexLength, "committed balance revision");
                if (!HashesEqual(receipt.PlannedBalanceRevisionToken, receipt.CommittedBalanceRevisionToken))
                {
                    throw new InvalidDataException("The committed balance revision does not match its planned revision.");
                }
            }
            else if (receipt.CommittedBalanceRevisionToken is not null)
            {
                throw new InvalidDataException("A pending receipt cannot claim a committed balance revision.");
            }
        }
        // Each balance needs a unique operation id and a positive, unique balance id, and it must
        // point at its destination's resolved account. Its Source field must equal the source
        // derived from this package, and it records one write when committed and none when
        // pending.
        foreach (var balance in balances)
        {
            RequireLowerHex(balance.OperationId, CalendarUidSecretBytes, "commit balance operation id");
            if (accountOperationIds.Contains(balance.OperationId)
                || bindingOperationIds.Contains(balance.OperationId)
                || !balanceOperationIds.Add(balance.OperationId)
                || !destinationAccountIds.TryGetValue(balance.DestinationKey, out var accountId)
                || accountId != balance.AccountId
                || balance.BalanceId <= 0
                || !balanceIds.Add(balance.BalanceId)
                || balance.ActualWriteCount != (committed ? 1 : 0)
                || balance.Fields is null
                || balance.Fields.Any(field => field is null)
                || !balance.Fields.Select(field => field.Name)
                    .SequenceEqual(
                        [
                            "AsOfDate",
                            "Balance",
                            "LoanOutstanding",
                            "Notes",
                            "Source",
                            "VestedBalance",
                        ],
                        StringComparer.Ordinal)
                || !string.Equals(
                    balance.Fields.Single(field => field.Name == "Source").Value,
                    ImportReviewBalanceSource(receipt.PackageId),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("The import commit receipt balance identity is invalid.");
            }
        }
        // There must be exactly one transaction entry per planned transaction, with no null
        // entries.
        if (receipt.Transactions is null
            || receipt.Transactions.Any(transaction => transaction is null)
            || receipt.Transactions.Count != receipt.PlannedTransactionCount)
        {
            throw new InvalidDataException("The import commit receipt transaction evidence is incomplete.");
        }
        var transactionIds = new HashSet<string>(StringComparer.Ordinal);
        var rowIdentities = new HashSet<string>(StringComparer.Ordinal);
        var ledgerTransactionIds = new HashSet<int>();
        foreach (var transaction in receipt.Transactions)
        {
            RequireLowerHex(
                transaction.OperationId,
                CalendarUidSecretBytes,
                "commit transaction operation id");
            // Each source row identity must be canonical and used once, so a single source row
            // cannot yield two transactions. The transaction's account must match its
            // destination's resolved account.
            if (accountOperationIds.Contains(transaction.OperationId)
                || bindingOperationIds.Contains(transaction.OperationId)
                || balanceOperationIds.Contains(transaction.OperationId)
                || !transactionIds.Add(transaction.OperationId)
                || !IsCanonicalSourceRowIdentity(transaction.SourceRowIdentity)
                || !rowIdentities.Add(transaction.SourceRowIdentity)
                || !destinationAccountIds.TryGetValue(transaction.DestinationKey, out var accountId)
                || accountId != transaction.AccountId)
            {
                throw new InvalidDataException("The import commit receipt transaction identity is invalid.");
            }
            // A committed transaction must record one write with a positive ledger id not used by
            // another entry. A pending one must record zero writes and a transaction id of 0.
            if (committed)
            {
                if (transaction.ActualWriteCount != 1
                    || transaction.TransactionId <= 0
                    || !ledgerTransactionIds.Add(transaction.TransactionId))
                {
                    throw new InvalidDataException(
                        "A committed import transaction does not identify one unique ledger write.");
                }
            }
            else if (transaction.ActualWriteCount != 0 || transaction.TransactionId != 0)
            {
                throw new InvalidDataException("A pending import transaction cannot claim a ledger write.");
            }
            // Further per-transaction evidence is checked according to the receipt's schema
            // version.
            ValidateImportReviewCommittedTransactionEvidence(
                receipt.SchemaVersion,
                transaction);
        }
    }

    /// <summary>
    /// Validates each source-account summary on its own, then checks that their sums match the
    /// receipt totals. Throws InvalidDataException on the first failure.
    /// </summary>
    private static void ValidateImportReviewCommitAccountSummaries(
        ImportReviewCommitReceipt receipt,
        IReadOnlyDictionary<string, int> destinationIds)
    {
        if (receipt.AccountSummaries is null
            || receipt.AccountSummaries.Any(summary => summary is null)
            || receipt.AccountSummaries.Count > MaxStagedImportSourceAccounts)
        {
            throw new InvalidDataException("The import commit receipt account summaries are missing or malformed.");
        }
        var refs = new HashSet<string>(StringComparer.Ordinal);
        // Counts are summed in long accumulators across all summaries before being compared with
        // the receipt totals.
        long reviewed = 0, accepted = 0, ignored = 0, unreadable = 0, duplicates = 0, overlaps = 0;
        foreach (var summary in receipt.AccountSummaries)
        {
            // The source account ref must be non-blank, at most 100 characters, free of control
            // characters and unique. A non-empty destination key must resolve to an account. Row
            // sub-counts cannot exceed the reviewed count, and category and transfer counts cannot
            // exceed the accepted count.
            if (string.IsNullOrWhiteSpace(summary.SourceAccountRef)
                || summary.SourceAccountRef.Length > 100
                || summary.SourceAccountRef.Any(char.IsControl)
                || !refs.Add(summary.SourceAccountRef)
                || (summary.DestinationKey.Length > 0 && !destinationIds.ContainsKey(summary.DestinationKey))
                || summary.ReviewedRowCount < 0 || summary.AcceptedRowCount < 0
                || summary.IgnoredRowCount < 0 || summary.UnreadableRowCount < 0
                || summary.ExactDuplicateCount < 0 || summary.PossibleOverlapCount < 0
                || summary.UnresolvedCategoryCount < 0 || summary.TransferAttentionCount < 0
                || summary.PairedTransferCount < 0
                || summary.AcceptedRowCount > summary.ReviewedRowCount
                || summary.IgnoredRowCount > summary.ReviewedRowCount
                || summary.UnreadableRowCount > summary.ReviewedRowCount
                || summary.ExactDuplicateCount > summary.ReviewedRowCount
                || summary.PossibleOverlapCount > summary.ReviewedRowCount
                || summary.UnresolvedCategoryCount > summary.AcceptedRowCount
                || summary.TransferAttentionCount > summary.AcceptedRowCount
                || summary.PairedTransferCount > summary.AcceptedRowCount)
            {
                throw new InvalidDataException("An import commit account summary has invalid identity or row counts.");
            }
            // An empty destination key is allowed only for a summary with no accepted rows.
            if (summary.AcceptedRowCount > 0 && summary.DestinationKey.Length == 0)
            {
                throw new InvalidDataException("An accepted import account summary has no durable destination.");
            }
            // Dates must be present exactly when rows were accepted, and the earliest date may not
            // come after the latest.
            if (!IsNormalizedDate(summary.EarliestDate) || !IsNormalizedDate(summary.LatestDate)
                || (summary.AcceptedRowCount == 0 && (summary.EarliestDate is not null || summary.LatestDate is not null))
                || (summary.AcceptedRowCount > 0 && (summary.EarliestDate is null || summary.LatestDate is null
                    || summary.EarliestDate > summary.LatestDate)))
            {
                throw new InvalidDataException("An import commit account summary has invalid reviewed dates.");
            }
            // Money totals may have at most two decimal places. For example, an inflow of 12.345
            // rounds to 12.34, differs from the original, and is rejected. Inflow and outflow must
            // not be negative, while the signed net may be.
            if (summary.Inflow < 0m || summary.Outflow < 0m
                || decimal.Round(summary.Inflow, 2) != summary.Inflow
                || decimal.Round(summary.Outflow, 2) != summary.Outflow
                || decimal.Round(summary.SignedNet, 2) != summary.SignedNet)
            {
                throw new InvalidDataException("An import commit account summary has invalid money totals.");
            }
            // Decimal subtraction can throw OverflowException at the extremes of the type. That
            // case is rethrown as InvalidDataException with the original error as its inner
            // exception.
            try
            {
                if (summary.SignedNet != summary.Inflow - summary.Outflow)
                {
                    throw new InvalidDataException("An import commit account summary money total does not reconcile.");
                }
            }
            catch (OverflowException error)
            {
                throw new InvalidDataException(
                    "An import commit account summary money total overflowed.",
                    error);
            }
            reviewed += summary.ReviewedRowCount;
            accepted += summary.AcceptedRowCount;
            ignored += summary.IgnoredRowCount;
            unreadable += summary.UnreadableRowCount;
            duplicates += summary.ExactDuplicateCount;
            overlaps += summary.PossibleOverlapCount;
        }
        // A summary's possible overlaps include both kept and skipped rows, so they are compared
        // with the sum of the receipt's two overlap counts. For example, 3 summary overlaps match
        // 2 kept plus 1 skipped.
        if (reviewed != receipt.ReviewedRowCount || accepted != receipt.PlannedTransactionCount
            || ignored != receipt.IgnoredRowCount || unreadable != receipt.UnreadableRowCount
            || duplicates != receipt.ExactDuplicateCount
            || overlaps != receipt.PossibleOverlapKeptCount + receipt.PossibleOverlapSkippedCount)
        {
            throw new InvalidDataException(
                "The import commit account summaries do not reconcile to the receipt totals.");
        }
    }

    /// <summary>
    /// Keeps only files that sit directly in the receipts directory and not in a subdirectory;
    /// backslashes are turned into forward slashes before that comparison. The extension must be
    /// exactly lower-case ".json", and the file name must be lower-case hex of the package-id
    /// length.
    /// </summary>
    private IEnumerable<string> EnumerateStoredImportReviewCommitReceiptFiles()
    {
        return EnumerateDataFilesRecursive(ImportReviewCommitReceiptsDirectory)
            .Where(path => string.Equals(
                Path.GetDirectoryName(path)?.Replace('\\', '/'),
                ImportReviewCommitReceiptsDirectory,
                StringComparison.Ordinal))
            .Where(path => string.Equals(
                Path.GetExtension(path),
                ".json",
                StringComparison.Ordinal))
            .Where(path => IsLowerHex(
                Path.GetFileNameWithoutExtension(path),
                CalendarUidSecretBytes));
    }

    /// <summary>
    /// Builds a listing entry for one receipt file without throwing on the expected failures. If
    /// the hash cannot be read, the entry is invalid and has an empty hash. If the hash is read but
    /// the receipt fails to load, the entry is invalid but keeps the hash. Otherwise the entry
    /// reports the receipt's state, times and committed count.
    /// </summary>
    private ImportReviewCommitReceiptSummary ImportReviewCommitReceiptSummaryFor(string relativePath)
    {
        // The file name without its extension is used as the package id.
        var packageId = Path.GetFileNameWithoutExtension(relativePath);
        string fileHash;
        try
        {
            fileHash = DataFileStoredHash(relativePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The file hash could not be read, so the stored hash is left empty.
            return new ImportReviewCommitReceiptSummary(
                packageId,
                false,
                null,
                null,
                null,
                0,
                "");
        }
        try
        {
            var snapshot = LoadImportReviewCommitReceiptCore(packageId, null);
            return new ImportReviewCommitReceiptSummary(
                packageId,
                true,
                snapshot.Receipt.CommitState,
                snapshot.Receipt.PreparedAtUtc,
                snapshot.Receipt.CommittedAtUtc,
                snapshot.Receipt.CommittedTransactionCount,
                fileHash);
        }
        catch (Exception error)
            when (error is InvalidDataException or IOException
                or UnauthorizedAccessException or CryptographicException)
        {
            return new ImportReviewCommitReceiptSummary(
                packageId,
                false,
                null,
                null,
                null,
                0,
                fileHash);
        }
    }

    /// <summary>
    /// Deletes a stored package only when it loads against the expected hash. A missing package
    /// returns at once, and any other package file is left in place.
    /// </summary>
    private void RetireCommittedPackageIfPresent(
        string packageId,
        string expectedPackageHash)
    {
        var packagePath = ImportReviewPackageFile(packageId);
        if (!DataFileExists(packagePath))
        {
            return;
        }
        try
        {
            LoadImportReviewPackageCore(packageId, expectedPackageHash);
            DeleteDataFile(packagePath);
        }
        catch (Exception error)
            when (error is InvalidDataException or IOException
                or UnauthorizedAccessException or CryptographicException)
        {
            // Leave malformed/superseded same-key evidence inspectable. A committed
            // receipt is sufficient to preserve idempotency and reject retry.
        }
    }

    /// <summary>
    /// Cancels a staged import only when no part of it has reached the ledger. Otherwise it either
    /// recovers a committed receipt or throws while keeping the pending receipt, so that an exact
    /// retry can finish.
    /// </summary>
    private void CancelStoredImportReviewPackageCore(
        string packageId,
        string expectedPackageHash)
    {
        // The package is loaded against the expected hash before anything is compared or deleted.
        var stored = LoadImportReviewPackageCore(packageId, expectedPackageHash);
        var receiptSnapshot = TryLoadImportReviewCommitReceiptCore(packageId);
        // With no receipt there is nothing to reconcile, so only the package file is removed.
        if (receiptSnapshot is null)
        {
            DeleteDataFile(ImportReviewPackageFile(packageId));
            return;
        }
        EnsureReceiptMatchesPackage(receiptSnapshot.Receipt, stored);
        // A committed receipt means ledger rows exist. The package is retired and the exception
        // tells the caller that those rows remain.
        if (receiptSnapshot.Receipt.CommitState == "committed")
        {
            DeleteDataFile(ImportReviewPackageFile(packageId));
            throw new InvalidOperationException(
                "This reviewed import was already committed. Its package was retired, but cancellation did not undo ledger rows.");
        }

        // Rebuilds the planned account and balance ids, and the transactions and balances the
        // package would have written, so they can be compared with the current ledger files.
        var destinationAccountIds = PlanImportReviewDestinationAccountIds(
            stored.Package,
            receiptSnapshot.Receipt);
        var balanceIds = PlanImportReviewBalanceIds(
            stored.Package,
            receiptSnapshot.Receipt);
        var expectedTransactions = MaterializeReviewedTransactions(
            stored.Package,
            destinationAccountIds);
        var expectedBalances = MaterializeReviewedBalances(
            stored.Package,
            destinationAccountIds,
            balanceIds);
        var evidence = ClassifyReviewedLedgerEvidence(
            stored.Package,
            expectedTransactions,
            LoadLedgerTransactionsFromFlatFile());
        var balanceEvidence = ClassifyReviewedBalanceEvidence(
            stored.Package,
            expectedBalances,
            LoadAccountBalancesFromFlatFile());
        var provenanceEvidence = ClassifyReviewedSourceProvenance(
            stored.Package,
            LoadLedgerTransactionsFromFlatFile());
        // Any inconsistent classification aborts before a file is deleted, leaving the package and
        // receipt as they were.
        if (evidence.State == "inconsistent")
        {
            throw new InvalidOperationException(evidence.FailureMessage);
        }
        if (balanceEvidence.State == "inconsistent")
        {
            throw new InvalidOperationException(balanceEvidence.FailureMessage);
        }
        if (provenanceEvidence.FailureMessage.Length > 0)
        {
            throw new InvalidOperationException(provenanceEvidence.FailureMessage);
        }
        // Checks the pending receipt against the classified balance state before any branch below
        // acts on it.
        EnsurePendingReviewedBalanceState(
            receiptSnapshot.Receipt,
            balanceEvidence);
        // A balance that is already written cannot be undone by cancellation, so the receipt is
        // kept for a retry.
        if (balanceEvidence.State == "all")
        {
            throw new InvalidOperationException(
                "This reviewed import already wrote a balance. Its pending receipt was preserved; retry the exact staged review to finish recovery.");
        }
        // When every transaction is already in the ledger, missing provenance is written and then
        // classified again, and the receipt is rewritten as committed only if provenance is exact.
        // The receipt is saved before the package is deleted, so a failure between the two steps
        // leaves a committed receipt whose package a later cancel retires.
        if (evidence.State == "all")
        {
            MaterializeReviewedSourceProvenance(provenanceEvidence);
            var recoveredProvenance = ClassifyReviewedSourceProvenance(
                stored.Package,
                LoadLedgerTransactionsFromFlatFile());
            if (recoveredProvenance.FailureMessage.Length > 0 || !recoveredProvenance.AllExact)
            {
                throw new InvalidOperationException(
                    "This reviewed import reached the ledger without its exact source provenance. Its pending receipt and package were preserved for recovery.");
            }
            var committedReceipt = BuildImportReviewCommitReceipt(
                stored,
                receiptSnapshot.Receipt,
                evidence.TransactionIds,
                "committed",
                LedgerRevisionToken(),
                destinationAccountIds,
                balanceIds);
            SaveImportReviewCommitReceiptCore(committedReceipt, false);
            DeleteDataFile(ImportReviewPackageFile(packageId));
            throw new InvalidOperationException(
                "This reviewed import had already reached the ledger. Its receipt was recovered as committed; cancellation did not undo rows.");
        }
        // An account created by this package also cannot be undone here, so the pending receipt is
        // kept.
        if (stored.Package.EntityMutations.Count > 0
            && HasAnyReviewedAccountSideEffect(stored.Package, destinationAccountIds))
        {
            throw new InvalidOperationException(
                "This reviewed import already created an account. Its pending receipt was preserved; retry the exact staged review to finish recovery.");
        }
        // Unused account reservations are released, then the receipt is deleted before the
        // package. If deletion stops after the receipt, a repeated cancel finds no receipt and
        // removes the leftover package.
        ReleaseUnusedReviewedAccountReservations(stored.Package);
        DeleteDataFile(ImportReviewCommitReceiptFile(packageId));
        DeleteDataFile(ImportReviewPackageFile(packageId));
    }
}
