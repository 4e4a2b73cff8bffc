/*
 * Loads a persisted rollback intent for an import-review package, checks its seal and structure,
 * and supplies helpers the rollback uses: record builders, display text, field comparisons,
 * dependency checks, validation of frozen commit evidence and content fingerprints. Loading reads
 * the file, bounds its size and parses the envelope. It then re-serializes the body, compares the
 * hash, validates every list and rule, and finally matches the package id. Each validator throws
 * InvalidDataException on the first broken rule, so a caller gets back either a fully checked
 * intent or an exception. Fingerprints hash a canonical string array whose first element is a
 * version tag.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
public partial class DataService
{
    /// <summary>
    /// Returns the intent only after four gates pass in order: size, parse, hash, structural rules,
    /// then a package id match against the requested id.
    /// </summary>
    private ImportReviewScopedRollbackIntent LoadImportReviewScopedRollbackIntent(string packageId)
    {
        var text = ReadDataText(ImportReviewRollbackIntentFile(packageId));
        // The bound counts UTF-8 bytes, not characters, and is checked before any parsing, so an
        // oversized file is rejected without being deserialized.
        if (Encoding.UTF8.GetByteCount(text) > 8 * 1024 * 1024) throw new InvalidDataException("The scoped rollback intent exceeds its bounded size.");
        ImportReviewScopedRollbackIntentEnvelope envelope;
        try
        {
            // Uses the source-generated JSON context. A literal JSON null deserializes to null and
            // is reported as an empty intent rather than a parse error.
            envelope = JsonSerializer.Deserialize(text, ImportReviewPackageJsonContext.Default.ImportReviewScopedRollbackIntentEnvelope)
                ?? throw new InvalidDataException("The scoped rollback intent is empty.");
        }
        catch (JsonException exception)
        {
            // Parse failures are rethrown as InvalidDataException with the JsonException kept as
            // the inner exception. Nothing here deletes or rewrites the file.
            throw new InvalidDataException("The scoped rollback intent is unreadable. Its bytes were preserved.", exception);
        }
        // The stored hash format is checked first, so a malformed hash fails with its own message
        // instead of just failing the comparison below.
        RequireHex(envelope.IntentHash, Sha256HexLength, "rollback intent hash");
        var intent = envelope.Intent ?? throw new InvalidDataException("The scoped rollback intent body is empty.");
        // The hash is taken over the serializer's own output for the body, not over the raw file
        // text. Layout differences in the file therefore do not matter, but any changed value
        // makes the hashes differ.
        var canonical = JsonSerializer.Serialize(intent, ImportReviewPackageJsonContext.Default.ImportReviewScopedRollbackIntent);
        if (!HashesEqual(envelope.IntentHash, ComputePackageJsonHash(canonical)))
            throw new InvalidDataException("The scoped rollback intent changed after it was written.");
        // Structural validation runs only once the body is known to match its hash.
        ValidateImportReviewScopedRollbackIntent(intent);
        // This is checked last, so a well-formed, correctly sealed intent stored under another
        // package's file name is still rejected.
        if (!string.Equals(intent.PackageId, packageId, StringComparison.Ordinal))
            throw new InvalidDataException("The scoped rollback intent names a different package.");
        return intent;
    }

    /// <summary>
    /// Enforces every structural rule of an intent and throws on the first violation. It reads no
    /// stored data, so it can check an intent before it is written as well as after it is loaded.
    /// </summary>
    private static void ValidateImportReviewScopedRollbackIntent(ImportReviewScopedRollbackIntent intent)
    {
        ValidatePackageId(intent.PackageId);
        RequireHex(intent.ReceiptHash, Sha256HexLength, "rollback receipt hash");
        RequireHex(intent.PlanHash, Sha256HexLength, "rollback plan hash");
        // A default timestamp, or one whose Kind is Local or Unspecified, is rejected. Only a
        // value deserialized or created as UTC passes.
        if (intent.PreparedAtUtc == default || intent.PreparedAtUtc.Kind != DateTimeKind.Utc)
            throw new InvalidDataException("The scoped rollback intent must carry its UTC preparation time.");
        // Every list must be non-null, ids must be positive, and each id list must be free of
        // duplicates. For example, TransactionIds [3, 3] gives a Distinct count of 1 against a
        // Count of 2 and throws.
        if (intent.TransactionIds is null || intent.BalanceIds is null || intent.BindingRemovals is null
            || intent.AccountIds is null || intent.AccountReservations is null
            || intent.UnreversibleRecords is null || intent.TransactionIdentities is null || intent.BalanceIdentities is null
            || intent.AccountIdentities is null || intent.TransactionIds.Any(id => id <= 0) || intent.BalanceIds.Any(id => id <= 0)
            || intent.AccountIds.Any(id => id <= 0) || intent.TransactionIds.Distinct().Count() != intent.TransactionIds.Count
            || intent.BalanceIds.Distinct().Count() != intent.BalanceIds.Count
            || intent.AccountIds.Distinct().Count() != intent.AccountIds.Count)
            throw new InvalidDataException("The scoped rollback intent contains invalid durable ids.");
        // Each identity list must name exactly the same set of ids as its id list. With
        // TransactionIds [1, 2] and an identity only for 1, SetEquals fails. A null
        // OriginalAccountId passes the pattern; only a value of zero or below fails.
        if (!intent.TransactionIdentities.Select(item => item.TransactionId).ToHashSet().SetEquals(intent.TransactionIds)
            || !intent.BalanceIdentities.Select(item => item.BalanceId).ToHashSet().SetEquals(intent.BalanceIds)
            || !intent.AccountIdentities.Select(item => item.AccountId).ToHashSet().SetEquals(intent.AccountIds)
            || intent.TransactionIdentities.Any(item => !IsHex(item.ContentFingerprint, Sha256HexLength)
                                                       || item.SourceRowIdentity.Length == 0 || item.OriginalAccountId is <= 0)
            || intent.BalanceIdentities.Any(item => !IsHex(item.ContentFingerprint, Sha256HexLength))
            || intent.AccountIdentities.Any(item => !IsHex(item.ContentFingerprint, Sha256HexLength)))
            throw new InvalidDataException(
                "This removal's saved plan is missing the record identities it needs to resume, so it was left in place. Restart the removal from the Import ledger to work out its records again.");
        // Collects binding ids so that a second removal with the same BindingId makes Add return
        // false and fails the check below.
        var bindingIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in intent.BindingRemovals)
        {
            RequireLowerHex(item.BindingId, CalendarUidSecretBytes, "rollback source binding id");
            RequireLowerHex(item.SourceAccountKey, Sha256HexLength, "rollback source account key");
            // An empty InstitutionKey is allowed. A non-empty one must be lower-case hex of
            // SHA-256 length.
            if (!bindingIds.Add(item.BindingId) || item.AccountId <= 0
                || (item.InstitutionKey.Length > 0 && !IsLowerHex(item.InstitutionKey, Sha256HexLength)))
                throw new InvalidDataException("The scoped rollback source binding is invalid.");
            // When SourceKind is set, a source binding must be derivable from the removal. When
            // one is derived, it must also pass the normal binding validation.
            var envelope = AccountSourceBindingFor(item);
            if (item.SourceKind is not null && envelope is null)
                throw new InvalidDataException("The scoped rollback source-neutral binding is incomplete.");
            if (envelope is not null) ValidateAccountSourceBinding(envelope);
        }
        foreach (var item in intent.AccountReservations)
        {
            RequireLowerHex(item.OperationId, CalendarUidSecretBytes, "rollback account operation id");
            if (item.AccountId <= 0) throw new InvalidDataException("The scoped rollback account reservation is invalid.");
        }
        foreach (var item in intent.UnreversibleRecords) ValidateRollbackRecord(item);
        var transactionIds = intent.TransactionIds.ToHashSet();
        // ChangedTransactions is optional. When present, it must be non-empty, and every entry
        // must name a transaction listed in TransactionIds.
        if (intent.ChangedTransactions is not null) ValidateChangedTransactions(intent.ChangedTransactions, transactionIds, true);
        var result = intent.CompletedResult;
        // Each removed count must lie between zero and its matching list size, e.g.
        // RemovedBalanceCount 3 with two BalanceIds throws. The last clause requires
        // RemovedChangedTransactions to be present exactly when the intent has
        // ChangedTransactions; either mismatch throws.
        if (result is not null && (result.RemovedTransactionCount < 0 || result.RemovedTransactionCount > intent.TransactionIds.Count
            || result.RemovedBalanceCount < 0 || result.RemovedBalanceCount > intent.BalanceIds.Count
            || result.RemovedAccountCount < 0 || result.RemovedAccountCount > intent.AccountIds.Count
            || result.RemovedBindingCount < 0 || result.RemovedBindingCount > intent.BindingRemovals.Count
            || result.UnreversibleRecords is null
            || (result.RemovedChangedTransactions is null) == (intent.ChangedTransactions is not null)))
            throw new InvalidDataException("The completed scoped rollback result is invalid.");
        if (result is not null)
        {
            foreach (var item in result.UnreversibleRecords) ValidateRollbackRecord(item);
            // The null-forgiving operator relies on the rule above: a non-null
            // RemovedChangedTransactions implies that the intent's ChangedTransactions is
            // non-null. This list may be empty but must stay within the intent's changed ids.
            if (result.RemovedChangedTransactions is not null) ValidateChangedTransactions(
                result.RemovedChangedTransactions,
                intent.ChangedTransactions!.Select(item => item.TransactionId).ToHashSet(),
                false);
        }
    }

    /// <summary>
    /// Checks a changed-row list against a set of allowed ids. requireNonEmpty is true for the
    /// intent's own list and false for the completed result's list.
    /// </summary>
    private static void ValidateChangedTransactions(
        IReadOnlyList<ImportReviewChangedTransaction> changed, IReadOnlySet<int> allowedTransactionIds,
        bool requireNonEmpty)
    {
        // Each entry must be non-null, allowed, of kind "labels" or "money", carry a non-blank
        // name of up to 512 characters and non-blank field text of up to 100 characters.
        // Transaction ids may not repeat.
        if ((requireNonEmpty && changed.Count == 0) || changed.Any(item => item is null
            || !allowedTransactionIds.Contains(item.TransactionId)
            || item.ChangeKind is not ("labels" or "money") || string.IsNullOrWhiteSpace(item.DisplayName)
            || item.DisplayName.Length > 512 || string.IsNullOrWhiteSpace(item.ChangedFields)
            || item.ChangedFields.Length > 100)
            || changed.Select(item => item.TransactionId).Distinct().Count() != changed.Count)
            throw new InvalidDataException("The scoped rollback's changed-row list is invalid.");
    }

    private static void ValidateRollbackRecord(ImportReviewRollbackRecord? record)
    {
        // A record must name one of four entity classes, carry a non-blank id of up to 128
        // characters and a non-blank name and reason of up to 512 characters each, and be marked
        // "preserve" or "missing".
        if (record is null || record.EntityClass is not ("transaction" or "balance" or "account" or "binding")
            || string.IsNullOrWhiteSpace(record.EntityId) || record.EntityId.Length > 128
            || string.IsNullOrWhiteSpace(record.DisplayName) || record.DisplayName.Length > 512
            || record.Disposition is not ("preserve" or "missing")
            || string.IsNullOrWhiteSpace(record.Reason) || record.Reason.Length > 512)
            throw new InvalidDataException("The scoped rollback record is invalid.");
    }

    /// <summary>
    /// The integer overload formats the id with the invariant culture, so 42 is stored as "42"
    /// whatever the current culture.
    /// </summary>
    private static ImportReviewRollbackRecord RollbackRecord(
        string entityClass, int entityId, string displayName, string disposition, string reason) =>
        new()
        {
            EntityClass = entityClass,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            DisplayName = displayName,
            Disposition = disposition,
            Reason = reason
        };

    private static ImportReviewRollbackRecord RollbackRecord(
        string entityClass, string entityId, string displayName, string disposition, string reason) =>
        new()
        {
            EntityClass = entityClass,
            EntityId = entityId,
            DisplayName = displayName,
            Disposition = disposition,
            Reason = reason
        };

    /// <summary>
    /// Joins date, description and a two-decimal invariant amount with middle dots. An amount of
    /// -4.5 shows as "-4.50".
    /// </summary>
    private static string DisplayTransactionForRollback(LedgerTransaction row) =>
        $"{row.Date:yyyy-MM-dd} · {row.Description} · {row.Amount.ToString("0.00", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Compares the reviewed fields by exact ordinal text and parses Closed with bool.Parse. It
    /// also requires the fields the review does not capture to still be empty or unset. A missing
    /// field name throws KeyNotFoundException, and a repeated name makes ToDictionary throw.
    /// </summary>
    private static bool ReviewedAccountFieldsEqual(ImportReviewCommittedAccount evidence, Account account)
    {
        var fields = evidence.Fields.ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
        return string.Equals(account.AccountName, fields["AccountName"], StringComparison.Ordinal)
               && string.Equals(account.AccountSubtype, fields["AccountSubtype"], StringComparison.Ordinal)
               && string.Equals(account.AccountType, fields["AccountType"], StringComparison.Ordinal)
               && account.Closed == bool.Parse(fields["Closed"])
               && string.Equals(account.Institution, fields["Institution"], StringComparison.Ordinal)
               && string.Equals(account.Notes, fields["Notes"], StringComparison.Ordinal)
               && string.Equals(account.Owner, fields["Owner"], StringComparison.Ordinal)
               && account.Last4.Length == 0
               && account.Apy.Length == 0
               && !account.OpenedDate.HasValue
               && !account.LinkedPartnerId.HasValue;
    }

    /// <summary>
    /// Returns true only if the account exists with exactly one catalog row and no dependent rows
    /// of any listed kind. If it carries an import reservation, every reservation for this account
    /// must belong to the given operation.
    /// </summary>
    private bool AccountForeignDependenciesClear(
        AccountRemovalAssessment assessment, int accountId, string ownReservationOperationId)
    {
        if (!assessment.Exists || assessment.CatalogRows != 1) return false;
        if (assessment.Holdings != 0 || assessment.EquityGrants != 0 || assessment.StatementPeriods != 0
            || assessment.HasLoanRow || assessment.HasCreditCardRow || assessment.BalanceTransfers != 0
            || assessment.LinkedGoals != 0 || assessment.BankMappings != 0 || assessment.PendingPhoneProposals != 0
            || assessment.PendingSourceMutations != 0 || assessment.UnreadableRecords != 0) return false;
        if (!assessment.HasImportReservation) return true;
        // When no loaded reservation matches the account, All returns true.
        return LoadImportAccountReservations().Where(reservation => reservation.AccountId == accountId)
            .All(reservation => string.Equals(
                reservation.OperationId, ownReservationOperationId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The names and order here must match the list in
    /// ValidateImportReviewCommittedTransactionEvidence, which compares them with SequenceEqual. A
    /// null CategoryId is frozen as an empty string, and the flag as lower-case "true" or "false".
    /// </summary>
    private static List<ImportReviewMutationField> ImportReviewCommittedTransactionFields(
        ImportReviewTransactionMutation mutation, string accountName) =>
        [
            new() { Name = "Date", Value = mutation.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            new() { Name = "AccountName", Value = accountName },
            new() { Name = "Amount", Value = mutation.Amount.ToString("0.00", CultureInfo.InvariantCulture) },
            new() { Name = "Description", Value = mutation.Description },
            new() { Name = "Payee", Value = mutation.Payee },
            new() { Name = "CategoryId", Value = mutation.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "" },
            new() { Name = "Subcategory", Value = mutation.Subcategory },
            new() { Name = "Tags", Value = mutation.Tags },
            new() { Name = "TransferGroupId", Value = mutation.TransferGroupId },
            new() { Name = "Source", Value = mutation.Source },
            new() { Name = "Notes", Value = mutation.Notes },
            new() { Name = "ExcludedFromBudget", Value = mutation.ExcludedFromBudget ? "true" : "false" },
            new() { Name = "CategorySource", Value = mutation.CategorySource },
            new() { Name = "SourceRowIdentity", Value = mutation.SourceRowIdentity }
        ];

    private static LedgerTransaction? MaterializeReceiptTransaction(
        ImportReviewCommitReceipt receipt, ImportReviewCommittedTransaction evidence)
    {
        // Schema v1 receipts froze no fields, so there is nothing to rebuild from and the caller
        // gets null.
        if (receipt.SchemaVersion < 2 || evidence.Fields is null) return null;
        var fields = evidence.Fields.ToDictionary(
            field => field.Name, field => field.Value, StringComparer.Ordinal);
        // Parsing mirrors the formats written by ImportReviewCommittedTransactionFields: an exact
        // date, an invariant decimal, and an empty string for no category. Evidence that passed
        // the schema-v2 validator parses without error.
        return new LedgerTransaction
        {
            TransactionId = evidence.TransactionId,
            Date = DateTime.ParseExact(fields["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
            AccountId = evidence.AccountId,
            AccountName = fields["AccountName"],
            Amount = decimal.Parse(fields["Amount"], CultureInfo.InvariantCulture),
            Description = fields["Description"],
            Payee = fields["Payee"],
            CategoryId = fields["CategoryId"].Length == 0
                ? null : int.Parse(fields["CategoryId"], CultureInfo.InvariantCulture),
            Subcategory = fields["Subcategory"],
            Tags = fields["Tags"],
            TransferGroupId = fields["TransferGroupId"],
            Source = fields["Source"],
            Notes = fields["Notes"],
            ExcludedFromBudget = bool.Parse(fields["ExcludedFromBudget"]),
            CategorySource = fields["CategorySource"],
            SourceRowIdentity = fields["SourceRowIdentity"]
        };
    }

    private static bool ReviewedLedgerRowsEqualExceptTransferGroup(
        LedgerTransaction expected, LedgerTransaction actual)
    {
        // The comparison is made with TransferGroupId made equal on both rows, so only that field
        // is ignored. The finally block restores the caller's value even if the comparison throws.
        var original = expected.TransferGroupId;
        expected.TransferGroupId = actual.TransferGroupId;
        try { return ReviewedLedgerRowsEqual(expected, actual); }
        finally { expected.TransferGroupId = original; }
    }

    private static void ValidateImportReviewCommittedTransactionEvidence(
        int schemaVersion, ImportReviewCommittedTransaction transaction)
    {
        // Only schema 1 takes this path. Any other version, including 0, is held to the strict
        // frozen-field rules below.
        if (schemaVersion == 1)
        {
            if ((transaction.Fields?.Count ?? 0) != 0 || transaction.TransferAttentionCode is not null
                || transaction.TransferEvidence is not null)
                throw new InvalidDataException("A schema-v1 import transaction carries unsupported frozen evidence.");
            return;
        }
        var fieldNames = new[]
        {
            "Date", "AccountName", "Amount", "Description", "Payee", "CategoryId", "Subcategory",
            "Tags", "TransferGroupId", "Source", "Notes", "ExcludedFromBudget", "CategorySource", "SourceRowIdentity"
        };
        // The field names must appear in exactly this order with no null entries, so an extra,
        // missing or reordered field fails.
        if (transaction.Fields is null || transaction.Fields.Any(field => field is null)
            || !transaction.Fields.Select(field => field.Name).SequenceEqual(fieldNames, StringComparer.Ordinal))
            throw new InvalidDataException("The import commit transaction frozen fields are incomplete.");
        var fields = transaction.Fields.ToDictionary(
            field => field.Name, field => field.Value, StringComparer.Ordinal);
        // NumberStyles.None limits CategoryId to plain digits, so "-1" or " 5" fails while an
        // empty value means no category. NumberStyles.Number lets Amount carry a sign, a decimal
        // point and thousands separators. The frozen SourceRowIdentity must also equal the
        // transaction's own value.
        if (!DateTime.TryParseExact(fields["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            || !decimal.TryParse(fields["Amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out _)
            || (fields["CategoryId"].Length > 0
                && !int.TryParse(fields["CategoryId"], NumberStyles.None, CultureInfo.InvariantCulture, out _))
            || !bool.TryParse(fields["ExcludedFromBudget"], out _)
            || string.IsNullOrWhiteSpace(fields["AccountName"])
            || !string.Equals(fields["SourceRowIdentity"], transaction.SourceRowIdentity, StringComparison.Ordinal))
            throw new InvalidDataException("The import commit transaction frozen fields are malformed.");
        // An unpaired transaction may carry no transfer evidence. A paired one needs one of two
        // attention codes together with non-blank evidence.
        if (transaction.TransferAttentionCode is null)
        {
            if (transaction.TransferEvidence is not null)
                throw new InvalidDataException("An unpaired import transaction cannot carry paired transfer evidence.");
        }
        else if (transaction.TransferAttentionCode is not ("transfer-category" or "staged-account-name")
                 || string.IsNullOrWhiteSpace(transaction.TransferEvidence))
            throw new InvalidDataException("The import commit transaction transfer evidence is invalid.");
    }

    /// <summary>
    /// The intent path is relative to the data store, one JSON file per package id.
    /// </summary>
    private static string ImportReviewRollbackIntentFile(string packageId) =>
        "import-review-rollback-intents/" + packageId + ".json";

    private void RemoveAccountSourceRowProvenanceBySourceRowIdentity(IEnumerable<string> sourceRowIdentities)
    {
        // Returns before reading anything when the provenance file is absent or no non-empty
        // identity was given.
        if (!DataFileExists(AccountSourceRowProvenanceFile)) return;
        var identities = sourceRowIdentities.Where(identity => !string.IsNullOrEmpty(identity))
            .ToHashSet(StringComparer.Ordinal);
        if (identities.Count == 0) return;
        var rows = ReadAccountSourceRowProvenance();
        // The file is rewritten only when at least one row was actually removed.
        if (rows.RemoveAll(row => identities.Contains(row.SourceRowIdentity)) > 0)
            RewriteAccountSourceRowProvenance(rows);
    }

    private static string TransactionContentFingerprint(
        LedgerTransaction row, IReadOnlyList<TransactionSplit> splits)
    {
        // A row with no explicit report-exclusion override hashes the same as the historical
        // fingerprint. Only rows that carry an override get a separately tagged hash that wraps
        // the historical one.
        var historical = HistoricalTransactionContentFingerprint(row, splits);
        if (!row.ReportExclusionOverride.HasValue) return historical;
        return HashCanonical(new[]
        {
            "import-review-explicit-report-exclusion-v1",
            historical,
            row.ReportExclusionOverride.Value ? "true" : "false"
        });
    }

    private static string HistoricalTransactionContentFingerprint(
        LedgerTransaction row, IReadOnlyList<TransactionSplit> splits) =>
        HashCanonical(new[]
        {
            "import-review-rollback-transaction-identity-v2",
            row.Date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            row.AccountId.ToString(CultureInfo.InvariantCulture),
            row.AccountName,
            row.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            row.Description,
            row.Payee,
            row.CategoryId?.ToString(CultureInfo.InvariantCulture) ?? "",
            row.Subcategory,
            row.Tags,
            row.TransferGroupId,
            row.Source,
            row.Notes,
            row.ExcludedFromBudget ? "true" : "false",
            row.CategorySource,
            row.SourceRowIdentity ?? "",
            string.Join("|", splits.OrderBy(split => split.SplitId).Select(split =>
                string.Join(":",
                    split.SplitId.ToString(CultureInfo.InvariantCulture),
                    split.CategoryId.ToString(CultureInfo.InvariantCulture),
                    split.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    split.Notes)
                + (split.IsBusiness ? ":business" : "")))
        });
}
}
