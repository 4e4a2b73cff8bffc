/*
 * Checks a commit receipt against its stored review package, then turns the package's transaction
 * mutations into ledger rows and writes them into a single rewritten copy of the transactions
 * file. EnsureReceiptMatchesPackage rejects a receipt whose hashes, ids, counts or per-item
 * account, binding, balance or transaction entries differ from the package.
 * MaterializeReviewedTransactions builds ledger rows using a destination-key to account-id map.
 * ClassifyReviewedLedgerEvidence compares those rows with the current ledger and reports whether
 * none, all or an inconsistent part of the batch is already present. BuildReviewedLedgerProjection
 * assigns fresh ids and gets the complete file text from BuildSingleWriteLedgerText, along with a
 * hash of that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Checks a hash-bound receipt against the account, binding, balance,
        /// and transaction operations in its review package.
        /// </summary>
        private static void EnsureReceiptMatchesPackage(
            ImportReviewCommitReceipt receipt,
            ImportReviewPackageSnapshot stored)
        {
            // These checks tie the receipt to this exact package before any per-item check runs. A
            // differing package hash, source fingerprint, receipt operation id, ledger source,
            // recomputed transaction-plan hash or planned count rejects the receipt.
            var package = stored.Package;
            if (!HashesEqual(receipt.PackageHash, stored.PackageHash)
                || !HashesEqual(receipt.StagedSourceFingerprint, package.StagedSourceFingerprint)
                || !string.Equals(receipt.ReceiptOperationId, package.ReceiptPlan.OperationId, StringComparison.Ordinal)
                || !string.Equals(receipt.LedgerSource, ImportReviewLedgerSource(package.PackageId), StringComparison.Ordinal)
                || !HashesEqual(receipt.TransactionPlanHash, ComputeImportReviewTransactionPlanHash(package))
                || receipt.PlannedTransactionCount != package.TransactionMutations.Count)
            {
                throw new InvalidDataException("The import commit receipt does not match its hash-bound review package.");
            }

            var transactionMutations = package.TransactionMutations;
            // Account mutations are sorted by ordinal operation id, so receipt.Accounts must list
            // them in that same order. A receipt that holds the right accounts in another order
            // still fails the index-by-index comparison below.
            var accountMutations = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "account")
                .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
                .ToList();
            // Counts are compared first so that receipt.Accounts[index] in the loop cannot run
            // past the end of the list.
            if (receipt.Accounts.Count != accountMutations.Count)
            {
                throw new InvalidDataException("The import commit receipt does not cover its account-creation plan.");
            }
            for (var index = 0; index < accountMutations.Count; index++)
            {
                var committedAccount = receipt.Accounts[index];
                var plannedAccount = accountMutations[index];
                // Fields are compared as ordered (Name, Value) pairs, so reordered, missing or
                // extra fields all count as a mismatch. The committed account id must also be
                // positive.
                if (!string.Equals(committedAccount.OperationId, plannedAccount.OperationId, StringComparison.Ordinal)
                    || !string.Equals(committedAccount.DestinationKey, plannedAccount.DestinationKey, StringComparison.Ordinal)
                    || committedAccount.AccountId <= 0
                    || !committedAccount.Fields
                        .Select(field => (field.Name, field.Value))
                        .SequenceEqual(plannedAccount.Fields.Select(field => (field.Name, field.Value))))
                {
                    throw new InvalidDataException("The import commit receipt account plan does not match its review package.");
                }
            }

            // Maps each destination key to an account id. An existing-account destination uses its
            // stored id. Any other destination takes the id of the single receipt account with
            // that key, and Single throws if there are zero or several. Duplicate destination keys
            // make ToDictionary throw.
            var destinationAccountIds = package.Destinations.ToDictionary(
                destination => destination.Key,
                destination => destination.Kind == "existing-account"
                    ? destination.ExistingAccountId!.Value
                    : receipt.Accounts.Single(account => string.Equals(account.DestinationKey, destination.Key, StringComparison.Ordinal)).AccountId,
                StringComparer.Ordinal);
            var bindingMutations = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "binding")
                .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
                .ToList();
            // A null Bindings list is treated as empty, so it is accepted only when the package
            // plans no bindings. Balances get the same treatment below, but Accounts and
            // Transactions are read without this fallback.
            var bindings = receipt.Bindings ?? new List<ImportReviewCommittedBinding>();
            if (bindings.Count != bindingMutations.Count)
            {
                throw new InvalidDataException("The import commit receipt does not cover its source-binding plan.");
            }
            for (var index = 0; index < bindingMutations.Count; index++)
            {
                var committedBinding = bindings[index];
                var plannedBinding = bindingMutations[index];
                if (!string.Equals(committedBinding.OperationId, plannedBinding.OperationId, StringComparison.Ordinal)
                    || !string.Equals(committedBinding.DestinationKey, plannedBinding.DestinationKey, StringComparison.Ordinal)
                    || committedBinding.AccountId != destinationAccountIds[plannedBinding.DestinationKey]
                    || !committedBinding.Fields
                        .Select(field => (field.Name, field.Value))
                        .SequenceEqual(plannedBinding.Fields.Select(field => (field.Name, field.Value))))
                {
                    throw new InvalidDataException("The import commit receipt source-binding plan does not match its review package.");
                }
            }

            var balanceMutations = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "balance")
                .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
                .ToList();
            var balances = receipt.Balances ?? new List<ImportReviewCommittedBalance>();
            if (balances.Count != balanceMutations.Count)
            {
                throw new InvalidDataException("The import commit receipt does not cover its balance plan.");
            }
            for (var index = 0; index < balanceMutations.Count; index++)
            {
                var committedBalance = balances[index];
                var plannedBalance = balanceMutations[index];
                if (!string.Equals(committedBalance.OperationId, plannedBalance.OperationId, StringComparison.Ordinal)
                    || !string.Equals(committedBalance.DestinationKey, plannedBalance.DestinationKey, StringComparison.Ordinal)
                    || committedBalance.AccountId != destinationAccountIds[plannedBalance.DestinationKey]
                    || committedBalance.BalanceId <= 0
                    || !committedBalance.Fields
                        .Select(field => (field.Name, field.Value))
                        .SequenceEqual(plannedBalance.Fields.Select(field => (field.Name, field.Value))))
                {
                    throw new InvalidDataException("The import commit receipt balance plan does not match its review package.");
                }
            }

            // Transactions are not re-sorted: the receipt must follow the package's own mutation
            // order, the same order used when the transaction-plan hash is computed.
            if (receipt.Transactions.Count != transactionMutations.Count)
            {
                throw new InvalidDataException("The import commit receipt does not cover its transaction plan.");
            }

            for (var index = 0; index < transactionMutations.Count; index++)
            {
                var committed = receipt.Transactions[index];
                var operation = transactionMutations[index];
                var accountId = destinationAccountIds[operation.DestinationKey];
                // Only ids, source-row identity, destination and account are compared per row
                // here. The remaining transaction fields are covered by the TransactionPlanHash
                // check at the top.
                if (!string.Equals(committed.OperationId, operation.OperationId, StringComparison.Ordinal)
                    || !string.Equals(committed.SourceRowIdentity, operation.SourceRowIdentity, StringComparison.Ordinal)
                    || !string.Equals(committed.DestinationKey, operation.DestinationKey, StringComparison.Ordinal)
                    || committed.AccountId != accountId)
                {
                    throw new InvalidDataException("The import commit receipt transaction plan does not match its review package.");
                }
            }
        }

        /// <summary>
        /// Materializes only the package's transaction operations. Every
        /// row uses its planned destination.
        /// </summary>
        private static List<LedgerTransaction> MaterializeReviewedTransactions(
            ImportReviewPackage package,
            IReadOnlyDictionary<string, int> destinationAccountIds)
        {
            // Duplicate destination keys make ToDictionary throw. A mutation whose key is missing
            // from this map throws KeyNotFoundException at the lookup below.
            var destinations = package.Destinations.ToDictionary(destination => destination.Key, StringComparer.Ordinal);
            // Yields one ledger row per transaction mutation, in package order. TransactionId and
            // ReportExclusionOverride are not set here; ids are given later by
            // BuildReviewedLedgerProjection.
            return package.TransactionMutations.Select(mutation =>
            {
                var destination = destinations[mutation.DestinationKey];
                return new LedgerTransaction
                {
                    Date = mutation.Date,
                    AccountId = destinationAccountIds[destination.Key],
                    AccountName = destination.DisplayName,
                    Amount = mutation.Amount,
                    Description = mutation.Description,
                    Payee = mutation.Payee,
                    CategoryId = mutation.CategoryId,
                    Subcategory = mutation.Subcategory,
                    Tags = mutation.Tags,
                    TransferGroupId = mutation.TransferGroupId,
                    Source = mutation.Source,
                    Notes = mutation.Notes,
                    ExcludedFromBudget = mutation.ExcludedFromBudget,
                    CategorySource = mutation.CategorySource,
                    SourceRowIdentity = mutation.SourceRowIdentity
                };
            }).ToList();
        }

        /// <summary>
        /// Decides what the current ledger already holds of the planned batch: nothing, the whole
        /// batch with its transaction ids in planned order, or an inconsistent state described by a
        /// message.
        /// </summary>
        private static ImportReviewLedgerEvidence ClassifyReviewedLedgerEvidence(
            ImportReviewPackage package,
            IReadOnlyList<LedgerTransaction> planned,
            IReadOnlyList<LedgerTransaction> existing)
        {
            var ledgerSource = ImportReviewLedgerSource(package.PackageId);
            // Repeated positive ids are checked only when something is planned. Rows with an id of
            // zero or less are ignored by this check.
            if (planned.Count > 0 && existing.Where(row => row.TransactionId > 0).GroupBy(row => row.TransactionId).Any(group => group.Count() != 1))
            {
                return ImportReviewLedgerEvidence.Inconsistent("The ledger contains a repeated transaction id, so reviewed commit evidence is ambiguous. The pending receipt was preserved for recovery.");
            }
            // A stray row carries this package's ledger source but has no identity or an identity
            // outside the plan. Such a row means the ledger holds data this package did not plan,
            // so the result is Inconsistent.
            var expectedIdentities = planned.Select(row => row.SourceRowIdentity).ToHashSet(StringComparer.Ordinal);
            var stray = existing
                .Where(row => string.Equals(row.Source, ledgerSource, StringComparison.Ordinal)
                    && (row.SourceRowIdentity is null || !expectedIdentities.Contains(row.SourceRowIdentity)))
                .ToList();
            if (stray.Count > 0)
            {
                return ImportReviewLedgerEvidence.Inconsistent("The ledger contains an unexpected row with this package's unique source. The pending receipt was preserved for recovery.");
            }

            var matches = new List<int>();
            var matchedCount = 0;
            foreach (var expected in planned)
            {
                // Matching uses SourceRowIdentity alone and scans the whole ledger, whatever a
                // row's Source is.
                var matchingRows = existing
                    .Where(row => string.Equals(row.SourceRowIdentity, expected.SourceRowIdentity, StringComparison.Ordinal))
                    .ToList();
                if (matchingRows.Count == 0)
                {
                    continue;
                }

                // A present row counts only if it is the single match, has a positive id and
                // equals the planned row field by field.
                if (matchingRows.Count != 1
                    || matchingRows[0].TransactionId <= 0
                    || !ReviewedLedgerRowsEqual(expected, matchingRows[0]))
                {
                    return ImportReviewLedgerEvidence.Inconsistent("A reviewed source-row identity conflicts with the exact durable ledger evidence. The pending receipt was preserved for recovery.");
                }

                matchedCount++;
                matches.Add(matchingRows[0].TransactionId);
            }
            // Reused ids can arise when two planned rows share one identity and both match the
            // same ledger row.
            if (matches.Distinct().Count() != matches.Count)
            {
                return ImportReviewLedgerEvidence.Inconsistent("The reviewed ledger evidence reuses a transaction id. The pending receipt was preserved for recovery.");
            }
            // With 3 rows planned: 0 found gives None, 2 found gives Inconsistent (nothing is
            // appended), and 3 found gives All with their ids.
            if (matchedCount == 0)
            {
                return ImportReviewLedgerEvidence.None();
            }
            if (matchedCount != planned.Count)
            {
                return ImportReviewLedgerEvidence.Inconsistent("Only part of the reviewed transaction batch is present. The pending receipt was preserved and no missing rows were appended.");
            }
            return ImportReviewLedgerEvidence.All(matches);
        }

        /// <summary>
        /// Dates are compared by calendar day only, which fits the yyyy-MM-dd form rows are saved
        /// in. TransactionId is not compared, so an existing row can match a planned row that has
        /// no id yet.
        /// </summary>
        private static bool ReviewedLedgerRowsEqual(LedgerTransaction expected, LedgerTransaction actual)
            => expected.Date.Date == actual.Date.Date
                && expected.AccountId == actual.AccountId
                && string.Equals(expected.AccountName, actual.AccountName, StringComparison.Ordinal)
                && expected.Amount == actual.Amount
                && string.Equals(expected.Description, actual.Description, StringComparison.Ordinal)
                && string.Equals(expected.Payee, actual.Payee, StringComparison.Ordinal)
                && expected.CategoryId == actual.CategoryId
                && string.Equals(expected.Subcategory, actual.Subcategory, StringComparison.Ordinal)
                && string.Equals(expected.Tags, actual.Tags, StringComparison.Ordinal)
                && string.Equals(expected.TransferGroupId, actual.TransferGroupId, StringComparison.Ordinal)
                && string.Equals(expected.Source, actual.Source, StringComparison.Ordinal)
                && string.Equals(expected.Notes, actual.Notes, StringComparison.Ordinal)
                && expected.ExcludedFromBudget == actual.ExcludedFromBudget
                && expected.ReportExclusionOverride == actual.ReportExclusionOverride
                && string.Equals(expected.CategorySource, actual.CategorySource, StringComparison.Ordinal)
                && string.Equals(expected.SourceRowIdentity, actual.SourceRowIdentity, StringComparison.Ordinal);

        /// <summary>
        /// Assigns fresh transaction ids above every known id and builds the
        /// resulting ledger text with its hash.
        /// </summary>
        private ImportReviewLedgerProjection BuildReviewedLedgerProjection(
            IReadOnlyList<LedgerTransaction> planned,
            IReadOnlyList<LedgerTransaction> existing)
        {
            // Any repeated positive id in the existing ledger stops the import before new ids are
            // assigned.
            var existingIds = existing.Where(row => row.TransactionId > 0).Select(row => row.TransactionId).ToList();
            if (existingIds.Distinct().Count() != existingIds.Count)
            {
                throw new InvalidDataException("The ledger contains duplicate transaction ids and cannot accept a reviewed import.");
            }

            // The next id starts from the largest of the ledger ids, the stored high-water value
            // and the audit ids. It is 0 when all three are empty.
            var nextId = Math.Max(
                existingIds.DefaultIfEmpty(0).Max(),
                Math.Max(
                    ReadTransactionIdHighWater(),
                    LoadTransactionAudit().Select(entry => entry.TransactionId).DefaultIfEmpty(0).Max()));
            try
            {
                checked
                {
                    // The last assigned id is nextId + planned.Count, and it must fit in an int.
                    // With nextId = int.MaxValue - 2, three rows fail and two rows succeed,
                    // getting ids int.MaxValue - 1 and int.MaxValue.
                    if (planned.Count > 0 && nextId > int.MaxValue - planned.Count)
                    {
                        throw new OverflowException();
                    }
                }
            }
            catch (OverflowException exception)
            {
                // Running out of ids is reported as InvalidOperationException, with the overflow
                // kept as the inner exception.
                throw new InvalidOperationException("The ledger has exhausted its transaction id range.", exception);
            }

            // Pre-increment means the first row gets nextId + 1. If the largest known id is 41,
            // three rows receive 42, 43 and 44. CopyReviewedLedgerRow makes new objects, so the
            // planned rows keep no id.
            var assigned = planned.Select(row => CopyReviewedLedgerRow(row, ++nextId)).ToList();
            // With nothing planned, the projection is the current file text unchanged, or empty
            // text if there is no file, hashed the same way.
            var content = assigned.Count == 0
                ? (DataFileExists("transactions.csv") ? ReadDataText("transactions.csv") : "")
                : BuildSingleWriteLedgerText(assigned);
            return new ImportReviewLedgerProjection(assigned, content, ComputePackageJsonHash(content));
        }

        /// <summary>
        /// Builds one final ledger file using the existing-header compatibility
        /// rules; existing rows are kept and the assigned rows are appended.
        /// </summary>
        private string BuildSingleWriteLedgerText(IReadOnlyList<LedgerTransaction> assigned)
        {
            var existed = DataFileExists("transactions.csv");
            var current = existed ? ReadDataText("transactions.csv") : "";
            // Only the text before the first CR or LF is the header. A leading byte-order mark is
            // removed so it does not stop an exact match.
            var eol = current.IndexOfAny(new[] { '\r', '\n' });
            var firstLine = (eol < 0 ? current : current[..eol]).TrimStart('\uFEFF');
            var supportsReportExclusionHeader = string.Equals(firstLine, TransactionsCsvHeader, StringComparison.Ordinal);
            var supportsPreservedWithoutChoiceHeader = string.Equals(
                firstLine, TransactionsCsvHeaderWithoutReportExclusionOverride, StringComparison.Ordinal);
            var supportsOlderOrIdentityLessHeader = string.Equals(
                firstLine, TransactionsCsvHeaderWithoutSourceRowIdentity, StringComparison.Ordinal)
                || string.Equals(firstLine, TransactionsCsvHeaderFromInitialMigration, StringComparison.Ordinal);
            var preservedHeader = supportsReportExclusionHeader || supportsPreservedWithoutChoiceHeader;
            // A non-empty file whose header is none of the four known forms is refused before any
            // text is built. An existing but empty file is treated like a missing one.
            if (existed && current.Length > 0 && !preservedHeader && !supportsOlderOrIdentityLessHeader)
            {
                throw new InvalidDataException("The transactions file has an unknown header. No reviewed import was written; restore or explicitly migrate the ledger schema first.");
            }

            // The report-exclusion column is written if the file already has it or if any new row
            // carries an override. Otherwise the header without that column is kept.
            var upgradeStoredHeader = supportsReportExclusionHeader
                || assigned.Any(row => row.ReportExclusionOverride.HasValue);
            var header = upgradeStoredHeader
                ? TransactionsCsvHeader
                : TransactionsCsvHeaderWithoutReportExclusionOverride;
            var owned = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            // A new or empty file gets only the chosen header, followed by the new rows.
            if (!existed || current.Length == 0)
            {
                owned.WriteLine(header);
            }
            else if (preservedHeader && upgradeStoredHeader == supportsReportExclusionHeader)
            {
                // The stored text is copied verbatim when its header is one of the two preserved
                // forms and the target header is the same one.
                owned.Write(current);
                // A newline is added if the file lacks a trailing line break, so the first
                // appended row does not join the last existing line.
                if (current[^1] is not '\n' and not '\r')
                {
                    owned.Write(Environment.NewLine);
                }
            }
            else
            {
                // Every other case rewrites the file: older or identity-less headers, and upgrades
                // that add the report-exclusion column. Each existing row is re-serialized through
                // ReadCsv, and any column it lacks becomes empty.
                owned.WriteLine(header);
                foreach (var existing in ReadCsv("transactions.csv"))
                {
                    var preservedFields = new List<string>
                    {
                        existing.GetValueOrDefault("TransactionId", ""),
                        existing.GetValueOrDefault("Date", ""),
                        existing.GetValueOrDefault("AccountId", ""),
                        existing.GetValueOrDefault("AccountName", ""),
                        existing.GetValueOrDefault("Amount", ""),
                        existing.GetValueOrDefault("Description", ""),
                        existing.GetValueOrDefault("Payee", ""),
                        existing.GetValueOrDefault("CategoryId", ""),
                        existing.GetValueOrDefault("Subcategory", ""),
                        existing.GetValueOrDefault("Tags", ""),
                        existing.GetValueOrDefault("TransferGroupId", ""),
                        existing.GetValueOrDefault("Source", ""),
                        existing.GetValueOrDefault("Notes", ""),
                        existing.GetValueOrDefault("ExcludedFromBudget", ""),
                        existing.GetValueOrDefault("CategorySource", ""),
                        existing.GetValueOrDefault("SourceRowIdentity", "")
                    };
                    // The override column is appended only when the new header has it, so each row
                    // has as many fields as the header.
                    if (upgradeStoredHeader)
                        preservedFields.Add(existing.GetValueOrDefault("ReportExclusionOverride", ""));
                    WriteCsvRow(owned, preservedFields.ToArray());
                }
            }
            foreach (var row in assigned)
            {
                // New rows follow the existing ones, written with the same column set as the
                // chosen header.
                WritePersistedLedgerRow(owned, row, upgradeStoredHeader);
            }
            return owned.ToString();
        }

        /// <summary>
        /// Copies every field, including ReportExclusionOverride, into a new row carrying the given
        /// id, so the input row is left unchanged.
        /// </summary>
        private static LedgerTransaction CopyReviewedLedgerRow(LedgerTransaction row, int transactionId)
            => new()
            {
                TransactionId = transactionId,
                Date = row.Date,
                AccountId = row.AccountId,
                AccountName = row.AccountName,
                Amount = row.Amount,
                Description = row.Description,
                Payee = row.Payee,
                CategoryId = row.CategoryId,
                Subcategory = row.Subcategory,
                Tags = row.Tags,
                TransferGroupId = row.TransferGroupId,
                Source = row.Source,
                Notes = row.Notes,
                ExcludedFromBudget = row.ExcludedFromBudget,
                ReportExclusionOverride = row.ReportExclusionOverride,
                CategorySource = row.CategorySource,
                SourceRowIdentity = row.SourceRowIdentity
            };

        private static void WritePersistedLedgerRow(
            StringWriter writer,
            LedgerTransaction row,
            bool includeReportChoice)
        {
            // Values are formatted with the invariant culture. A date becomes yyyy-MM-dd, 12.5
            // becomes "12.50", and a null category or identity becomes an empty field.
            var fields = new List<string>
            {
                row.TransactionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                row.AccountId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                row.AccountName,
                row.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                row.Description,
                row.Payee,
                row.CategoryId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                row.Subcategory,
                row.Tags,
                row.TransferGroupId,
                row.Source,
                row.Notes,
                row.ExcludedFromBudget ? "true" : "false",
                row.CategorySource,
                row.SourceRowIdentity ?? ""
            };
            if (includeReportChoice)
            {
                // bool.ToString gives "True" or "False", so the value is lowercased to "true" or
                // "false". A null override writes an empty field.
                fields.Add(row.ReportExclusionOverride?.ToString().ToLowerInvariant() ?? "");
            }
            WriteCsvRow(writer, fields.ToArray());
        }

        /// <summary>
        /// Hashes a version tag, the package id, the receipt operation id and then 16 fields per
        /// mutation in package order. Reordering the mutations or changing any field, including
        /// SourceAccountRef, changes the hash.
        /// </summary>
        private static string ComputeImportReviewTransactionPlanHash(ImportReviewPackage package)
        {
            var fields = new List<string>
            {
                "import-review-transaction-plan-v1",
                package.PackageId,
                package.ReceiptPlan.OperationId
            };
            foreach (var mutation in package.TransactionMutations)
            {
                fields.Add(mutation.OperationId);
                fields.Add(mutation.SourceAccountRef);
                fields.Add(mutation.DestinationKey);
                // Dates and amounts are formatted with the same invariant patterns used for
                // persisted ledger rows, so a plan hash does not depend on the current culture.
                fields.Add(mutation.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                fields.Add(mutation.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                fields.Add(mutation.Description);
                fields.Add(mutation.Payee);
                fields.Add(mutation.CategoryId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
                fields.Add(mutation.Subcategory);
                fields.Add(mutation.Tags);
                fields.Add(mutation.TransferGroupId);
                fields.Add(mutation.Source);
                fields.Add(mutation.Notes);
                fields.Add(mutation.ExcludedFromBudget ? "true" : "false");
                fields.Add(mutation.CategorySource);
                fields.Add(mutation.SourceRowIdentity);
            }
            return HashCanonical(fields.ToArray());
        }

        private static void ValidateImportReviewCommitReceiptSafely(ImportReviewCommitReceipt receipt)
        {
            try
            {
                // Any InvalidDataException from validation is rethrown as is.
                ValidateImportReviewCommitReceipt(receipt);
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception exception) when (exception is NullReferenceException or ArgumentException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
            {
                // The listed exception types, typical of reading a malformed persisted value, are
                // wrapped as InvalidDataException with the original kept as the inner exception.
                // Any other exception type passes through unchanged.
                throw new InvalidDataException("The import commit receipt contains a malformed persisted value.", exception);
            }
        }
    }
}
