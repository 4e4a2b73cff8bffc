/*
 * Checks storage room for import-review commit receipts, builds the receipt record for a reviewed
 * import package in either pending or committed state, and checks that a package is still current
 * before a commit or a resumed account creation. The capacity check adds up the bytes each other
 * stored receipt reserves. When a receipt cannot be read, it counts the file length plus fixed
 * padding, or a larger fixed floor, instead. The builder merges the stored package snapshot with
 * an optional prior receipt, and prior values win for the prepared time, binding provenance,
 * reserved bytes and revision tokens, so rebuilding a receipt keeps what was first recorded. The
 * staleness checks compare revision tokens captured at review time with freshly captured ones.
 * When they differ, they throw InvalidOperationException with text meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Refuses a new receipt when storing it would break either the receipt count limit or the
        /// fixed aggregate byte budget. The receipt file for packageId itself is left out of both
        /// totals, so rewriting that package's receipt (for example from pending to committed) is
        /// not counted twice. reservedStoredBytes is the room claimed for this package's receipt.
        /// </summary>
        private void EnsureImportReviewCommitReceiptStorageCapacity(string packageId, long reservedStoredBytes)
        {
            var currentPath = ImportReviewCommitReceiptFile(packageId);
            var receipts = EnumerateStoredImportReviewCommitReceiptFiles()
                .Where(path => !string.Equals(path, currentPath, StringComparison.Ordinal))
                .ToList();
            // Other receipts only are counted, so with a limit of N and N others already stored,
            // this receipt would be number N+1 and is refused.
            if (receipts.Count >= ImportReviewCommitReceiptCountLimit)
            {
                throw ImportReviewRefusal.Mark(new InvalidOperationException(
                    $"BrimeMex's import receipt storage is full ({ImportReviewCommitReceiptCountLimit.ToString(CultureInfo.InvariantCulture)} receipts). Make room under Import receipts on the Import page, then try this import again."),
                    "storage-full");
            }

            // Summing stops as soon as the total passes the budget, because the refusal below is
            // then certain and loading more receipts would add nothing.
            long existingBytes = 0;
            foreach (var path in receipts)
            {
                existingBytes += ReservedImportReviewCommitReceiptBytes(path);
                if (existingBytes > 134217728L)
                    break;
            }

            // The test is written as existing > budget - reserved rather than existing + reserved
            // > budget, so a very large reservation cannot overflow the sum. The non-positive
            // check runs first and short-circuits, so the subtraction only ever sees a positive
            // value. Example: with 100 bytes reserved, existing bytes equal to the budget minus
            // 100 pass, and one byte more is refused.
            if (reservedStoredBytes <= 0 ||
                existingBytes > 134217728L - reservedStoredBytes)
            {
                throw ImportReviewRefusal.Mark(new InvalidOperationException(
                    "BrimeMex's import receipt storage is full. Make room under Import receipts on the Import page, then try this import again."),
                    "storage-full");
            }
        }

        /// <summary>
        /// Returns how many bytes one stored receipt counts against the budget. A readable receipt
        /// counts its own recorded ReservedStoredBytes. The package id comes from the file name
        /// without its extension.
        /// </summary>
        private long ReservedImportReviewCommitReceiptBytes(string path)
        {
            var packageId = Path.GetFileNameWithoutExtension(path);
            // The two exception filters are tried in order. A format or cryptographic failure for
            // a receipt that UnreadableReceiptCannotResume reports as unable to resume takes the
            // first clause. The same failures for a receipt that can still resume, and I/O or
            // access failures, fall to the second clause. Exception types outside these four
            // propagate to the caller.
            try
            {
                return LoadImportReviewCommitReceiptCore(packageId, null).Receipt.ReservedStoredBytes;
            }
            catch (Exception exception) when ((exception is InvalidDataException
                || exception is CryptographicException) && UnreadableReceiptCannotResume(packageId))
            {
                // No torn or unknown-format receipt is an accepted authority. Terminal
                // and no-longer-resumable evidence stays conservatively counted until
                // it is explicitly reviewed and made room under the weaker refusal below.
                return DataFileStoredLength(path) + 29L;
            }
            catch (Exception exception) when (exception is InvalidDataException
                || exception is IOException
                || exception is UnauthorizedAccessException
                || exception is CryptographicException)
            {
                // A concurrent/external read failure must not let new work bypass
                // aggregate-capacity enforcement. Mark the occupied bytes unavailable
                // for the large required-retention budget, which makes even a
                // worst-case package fail closed rather than under-count.
                return Math.Max(
                    DataFileStoredLength(path) + 29L,
                    8389661L);
            }
        }

        /// <summary>
        /// Any state other than exactly "committed" produces a pending receipt with zero write
        /// counts, zero transaction ids and no committed tokens. The optional maps fall back to the
        /// package's existing account ids, or to the prior receipt's balance ids, when they are not
        /// supplied.
        /// </summary>
        private ImportReviewCommitReceipt BuildImportReviewCommitReceipt(ImportReviewPackageSnapshot stored,
            ImportReviewCommitReceipt? priorReceipt,
            IReadOnlyList<int> transactionIds, string state, string committedLedgerRevisionToken,
            IReadOnlyDictionary<string, int>? destinationAccountIds = null,
            IReadOnlyDictionary<string, int>? balanceIds = null,
            IReadOnlySet<string>? bindingIdsPresentBeforeReceipt = null,
            bool? bindingRegistryExistedAtPreparation = null)
        {
            var package = stored.Package;
            // Without a supplied map, every destination must already carry an existing account id.
            // Reading .Value on a missing one throws InvalidOperationException, and duplicate
            // destination keys make ToDictionary throw.
            destinationAccountIds ??= package.Destinations.ToDictionary(
                destination => destination.Key,
                destination => destination.ExistingAccountId!.Value,
                StringComparer.Ordinal);
            bool isCommitted = state == "committed";
            // A committed receipt needs exactly one ledger id per planned transaction, and the ids
            // are paired with mutations by position below. A pending receipt must supply none.
            if (isCommitted && transactionIds.Count != package.TransactionMutations.Count)
                throw new InvalidOperationException("The committed import receipt does not cover every planned transaction.");
            if (!isCommitted && transactionIds.Count != 0)
                throw new InvalidOperationException("A pending import receipt cannot claim ledger transaction ids.");
            // Reusing the prior PreparedAtUtc keeps the first preparation time when a pending
            // receipt is rebuilt as committed. Only a fresh receipt takes the current time,
            // truncated to the second.
            var receiptTimestamp = priorReceipt?.PreparedAtUtc ?? UtcNowToSecond();
            // Balance mutations are sorted by operation id with ordinal comparison, so the
            // receipt's balance order does not depend on the order in the package.
            var entityMutationsOrdered = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "balance")
                .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal).ToList();
            // Balance ids are resolved in this order: the explicit argument, then the prior
            // receipt's balances keyed by operation id, and then an empty map. The empty map is
            // allowed only when there are no balance mutations. Otherwise the build throws,
            // because a balance cannot be recorded without a reserved id.
            balanceIds ??= priorReceipt?.Balances?.ToDictionary(
                balance => balance.OperationId, balance => balance.BalanceId,
                StringComparer.Ordinal)
                ?? (entityMutationsOrdered.Count == 0
                    ? new Dictionary<string, int>(StringComparer.Ordinal)
                    : throw new InvalidOperationException("The reviewed balance plan does not reserve its durable ids."));
            // Transactions keep package order so that index matches the position in
            // transactionIds. The destination lookup uses Single, so a missing or duplicated
            // destination key throws, and a key absent from destinationAccountIds throws
            // KeyNotFoundException. TransferEvidence is set from the source category only when a
            // transfer attention code is present.
            var transactions = package.TransactionMutations.Select((mutation, index) => new ImportReviewCommittedTransaction
            {
                OperationId = mutation.OperationId,
                SourceRowIdentity = mutation.SourceRowIdentity,
                DestinationKey = mutation.DestinationKey,
                AccountId = destinationAccountIds[mutation.DestinationKey],
                TransactionId = isCommitted ? transactionIds[index] : 0,
                ActualWriteCount = isCommitted ? 1 : 0,
                Fields = ImportReviewCommittedTransactionFields(mutation, package.Destinations.Single(destination =>
                    string.Equals(destination.Key, mutation.DestinationKey, StringComparison.Ordinal)).DisplayName),
                TransferAttentionCode = mutation.TransferAttentionCode,
                TransferEvidence = mutation.TransferAttentionCode != null ? mutation.SourceCategory : null
            }).ToList();
            // Account-creation mutations are sorted by operation id, and their fields are copied
            // into new ImportReviewMutationField objects rather than shared with the package.
            var accounts = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "account")
                .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
                .Select(mutation => new ImportReviewCommittedAccount
                {
                    OperationId = mutation.OperationId,
                    DestinationKey = mutation.DestinationKey,
                    AccountId = destinationAccountIds[mutation.DestinationKey],
                    ActualWriteCount = isCommitted ? 1 : 0,
                    Fields = mutation.Fields.Select(field => new ImportReviewMutationField { Name = field.Name, Value = field.Value }).ToList()
                }).ToList();
            // Prior bindings are keyed by operation id so each reviewed binding mutation can
            // inherit what the earlier receipt recorded. Duplicate operation ids in the prior
            // receipt make ToDictionary throw.
            var priorBindings = (priorReceipt?.Bindings ?? new List<ImportReviewCommittedBinding>())
                .ToDictionary(binding => binding.OperationId, StringComparer.Ordinal);
            // Receipt v1 has no separate field for a reviewed first-registry
            // disposition. For a no-message OFX source Core synthesizes its
            // denominated generic create. A caller can still supply that exact
            // binding explicitly, but merely being the only OFX source is not
            // enough; the durable operation id must match the reviewed plan.
            var sourceAccountsByBinding = package.SourceAccounts
                .Where(account => !string.IsNullOrEmpty(account.BindingId))
                .ToDictionary(account => account.BindingId!, StringComparer.Ordinal);
            // The current source-binding registry is read here only to supply FirstSeenUtc for a
            // binding that no prior receipt recorded.
            var currentGenericBindings = ReadAccountSourceBindings()
                .ToDictionary(binding => binding.BindingId, StringComparer.Ordinal);
            var bindings = package.EntityMutations
                .Where(mutation => mutation.EntityClass == "binding")
                .OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal)
                .Select(mutation =>
                {
                    // A binding recorded by an earlier receipt keeps its CreatedByReceipt flag, so
                    // repeating a commit does not reclaim a binding this receipt did not create.
                    // With no prior binding, the binding counts as created by this receipt unless
                    // the pre-receipt id set is known and contains it.
                    priorBindings.TryGetValue(mutation.OperationId, out var prior);
                    // For example, with no prior binding and bindingIdsPresentBeforeReceipt null,
                    // the flag is true. With a known set that contains the id, it is false. With a
                    // known set that lacks the id, it is true.
                    bool createdByReceipt = prior?.CreatedByReceipt
                        ?? bindingIdsPresentBeforeReceipt?.Contains(mutation.OperationId) != true;
                    return new ImportReviewCommittedBinding
                    {
                        OperationId = mutation.OperationId,
                        DestinationKey = mutation.DestinationKey,
                        AccountId = destinationAccountIds[mutation.DestinationKey],
                        ActualWriteCount = isCommitted ? 1 : 0,
                        CreatedByReceipt = createdByReceipt,
                        SourceKind = prior?.SourceKind ?? "file",
                        SourceIdentityVersion = prior?.SourceIdentityVersion ?? "ofx-v1",
                        NormalizationVersion = prior?.NormalizationVersion ?? package.NormalizationContractVersion,
                        OfficialName = prior?.OfficialName ?? sourceAccountsByBinding.GetValueOrDefault(mutation.OperationId)?.DisplayName ?? "",
                        FirstSeenUtc = prior?.FirstSeenUtc ?? currentGenericBindings.GetValueOrDefault(mutation.OperationId)?.FirstSeenUtc ?? package.CreatedAtUtc,
                        Fields = mutation.Fields.Select(field => new ImportReviewMutationField { Name = field.Name, Value = field.Value }).ToList()
                    };
                }).ToList();
            // Each reviewed balance takes its reserved id from balanceIds. An operation id missing
            // from that map throws KeyNotFoundException rather than recording a balance without an
            // id.
            var reviewedBalances = entityMutationsOrdered
                .Select(mutation => new ImportReviewCommittedBalance
                {
                    OperationId = mutation.OperationId,
                    DestinationKey = mutation.DestinationKey,
                    AccountId = destinationAccountIds[mutation.DestinationKey],
                    BalanceId = balanceIds[mutation.OperationId],
                    ActualWriteCount = isCommitted ? 1 : 0,
                    Fields = mutation.Fields.Select(field => new ImportReviewMutationField { Name = field.Name, Value = field.Value }).ToList()
                })
                .ToList();
            // A repair has actual prepared evidence in both the legacy and stable
            // v1 envelopes. Fresh-package resume/comparison uses these same
            // dimensions as operation-relevant tokens, while balance-only drift
            // deliberately preserves them.
            string? reviewedBalanceRevision = priorReceipt?.ReviewedBalanceRevisionToken ??
                (reviewedBalances.Count == 0 ? null : CurrentImportReviewBalanceRevisionToken());
            // The planned token is projected from the balances this package would write, built
            // from the same destination and balance id maps as the rows above.
            string? plannedBalanceRevision = priorReceipt?.PlannedBalanceRevisionToken ??
                (reviewedBalances.Count == 0
                    ? null
                    : ProjectedImportReviewBalanceRevisionToken(
                        MaterializeReviewedBalances(package, destinationAccountIds, balanceIds)));
            string? reviewedDependencies = priorReceipt?.ReviewedNonBalanceDependenciesRevisionToken ??
                (reviewedBalances.Count == 0 ? null : CurrentImportReviewNonBalanceDependenciesRevisionToken());
            // PlannedLedgerRevisionToken keeps the prior value, or else the caller's token, while
            // CommittedLedgerRevisionToken stays an empty string until the receipt is committed. A
            // committed receipt records its planned balance token as the committed one.
            // ReservedStoredBytes is carried from the prior receipt, or else starts at 0. Row
            // counts match decision strings exactly, so rows with any other decision count only
            // toward ReviewedRowCount. Empty binding and balance lists are stored as null. When
            // bindings exist, the registry preparation state must come from the prior receipt or
            // the caller, or the build throws.
            var receipt = new ImportReviewCommitReceipt
            {
                PackageId = package.PackageId!, PackageHash = stored.PackageHash,
                StagedSourceFingerprint = package.StagedSourceFingerprint,
                ReceiptOperationId = package.ReceiptPlan.OperationId!,
                TransactionPlanHash = ComputeImportReviewTransactionPlanHash(package),
                LedgerSource = ImportReviewLedgerSource(package.PackageId!), CommitState = state,
                PreparedAtUtc = receiptTimestamp,
                CommittedAtUtc = isCommitted ? UtcNowToSecond() : null,
                ReviewedLedgerRevisionToken = package.Revisions.LedgerRevisionToken,
                PlannedLedgerRevisionToken = priorReceipt?.PlannedLedgerRevisionToken
                    ?? committedLedgerRevisionToken,
                CommittedLedgerRevisionToken = isCommitted ? committedLedgerRevisionToken : "",
                ReviewedBalanceRevisionToken = reviewedBalanceRevision,
                PlannedBalanceRevisionToken = plannedBalanceRevision,
                CommittedBalanceRevisionToken = isCommitted ? plannedBalanceRevision : null,
                ReviewedNonBalanceDependenciesRevisionToken = reviewedDependencies,
                ReservedStoredBytes = priorReceipt?.ReservedStoredBytes ?? 0,
                ReviewedRowCount = package.RowDecisions.Count,
                PlannedTransactionCount = package.TransactionMutations.Count,
                CommittedTransactionCount = isCommitted ? package.TransactionMutations.Count : 0,
                ExactDuplicateCount = package.RowDecisions.Count(row => row.Decision == "exact-duplicate"),
                PossibleOverlapKeptCount = package.RowDecisions.Count(row => row.Decision == "possible-overlap-accepted"),
                PossibleOverlapSkippedCount = package.RowDecisions.Count(row => row.Decision == "possible-overlap-rejected"),
                IgnoredRowCount = package.RowDecisions.Count(row => row.Decision == "ignored"),
                UnreadableRowCount = package.RowDecisions.Count(row => row.Decision == "unreadable"),
                Destinations = package.Destinations, AccountSummaries = package.AccountSummaries,
                Accounts = accounts, Bindings = bindings.Count == 0 ? null : bindings,
                // Only a binding carries account-wide possible-new/unknown text,
                // and it is captured before mutation.  If no review scope can
                // apply that account text, its creation disposition is
                // independent of whatever generic message is reviewed.
                OfxBindingRegistryExistedAtPreparation = bindings.Count == 0
                    ? null
                    : priorReceipt?.OfxBindingRegistryExistedAtPreparation
                        ?? bindingRegistryExistedAtPreparation
                        ?? throw new InvalidOperationException("The reviewed binding receipt is missing its registry preparation state."),
                Balances = reviewedBalances.Count == 0 ? null : reviewedBalances,
                Transactions = transactions
            };
            return receipt;
        }

        /// <summary>
        /// Guards a commit: the category references must be valid, the freshly captured revision
        /// snapshot must equal the reviewed one, and every existing-account destination must still
        /// exist, be open and carry exactly the reviewed name. An InvalidDataException from
        /// capturing the snapshot is rethrown as a stale-review InvalidOperationException, with the
        /// original kept as the inner exception.
        /// </summary>
        private void EnsureImportReviewPackageCurrentForCommit(ImportReviewPackage package)
        {
            ValidateCategoryReferences(package);
            ImportReviewRevisionSnapshot currentSnapshot;
            try { currentSnapshot = CaptureImportReviewRevisionSnapshot(package.Destinations); }
            catch (InvalidDataException exception)
            {
                throw new InvalidOperationException("This import review is stale because a reviewed destination no longer matches the account catalog. Review the staged source again before committing it.", exception);
            }
            if (!RevisionSnapshotsEqual(package.Revisions, currentSnapshot))
                throw new InvalidOperationException("This import review is stale because the ledger, accounts, balances, or import rules changed. Review the staged source again before committing it.");
            // Accounts are keyed by AccountId, so duplicate account ids in the flat file make
            // ToDictionary throw before any destination is checked.
            var accountsById = LoadAccountsFromFlatFile().ToDictionary(a => a.AccountId);
            if (package.Destinations.Any(destination => destination.Kind == "existing-account" &&
                (!accountsById.TryGetValue(destination.ExistingAccountId!.Value, out var account) ||
                 account.Closed || !string.Equals(account.AccountName, destination.DisplayName, StringComparison.Ordinal))))
            {
                throw new InvalidOperationException("This import review is stale because a destination is missing, closed, or renamed. Review the staged source again before committing it.");
            }
        }

        /// <summary>
        /// Guards resuming a pending account creation. It is looser than the commit check: only the
        /// ledger token, the import-dependencies token and the existing-destination target tokens
        /// are compared, and the last two are computed without the receipt's own bindings. Any
        /// mismatch throws, and the message states that the receipt and package were kept for
        /// recovery.
        /// </summary>
        private void EnsurePendingAccountCreationPackageCurrent(ImportReviewPackage package, ImportReviewCommitReceipt receipt)
        {
            ValidateCategoryReferences(package);
            ImportReviewRevisionSnapshot currentSnapshot;
            try
            {
                currentSnapshot = CaptureImportReviewRevisionSnapshot(package.Destinations);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidOperationException("This pending reviewed account creation no longer matches its destination catalog. Its receipt and package were preserved for recovery.", exception);
            }

            // Only targets for existing-account destinations are compared. Targets for accounts
            // this package creates are expected to change once the creation succeeds.
            var reviewedExistingTargets = package.Revisions.Targets
                .Where(target => package.Destinations.Any(destination =>
                    destination.Kind == "existing-account" &&
                    string.Equals(destination.Key, target.DestinationKey, StringComparison.Ordinal)))
                .ToDictionary(target => target.DestinationKey, target => target.RevisionToken, StringComparer.Ordinal);
            // When the receipt records bindings, each target token is recomputed for the
            // destination's existing account while ignoring those bindings, so a binding written
            // by this pending creation does not count as drift. Without bindings, the freshly
            // captured token is used directly.
            var currentExistingTargets = currentSnapshot.Targets
                .Where(target => reviewedExistingTargets.ContainsKey(target.DestinationKey))
                .ToDictionary(target => target.DestinationKey, target =>
                    (receipt.Bindings?.Count ?? 0) == 0
                        ? target.RevisionToken
                        : CurrentImportReviewExistingTargetRevisionTokenIgnoringReceiptBindings(
                            receipt,
                            package.Destinations.Single(destination => string.Equals(destination.Key, target.DestinationKey, StringComparison.Ordinal))
                                .ExistingAccountId!.Value),
                    StringComparer.Ordinal);
            var currentImportDependencies = CurrentImportReviewDependenciesRevisionTokenIgnoringReceiptBindings(receipt);

            // Account creation changes the catalog and account-import-rule files,
            // and its generic OFX binding changes the account-source registry.
            // Resuming after the successful account mutation must therefore not
            // require all three of those token dimensions to remain unchanged.
            // The ledger, existing-destination identities, transactions, balances,
            // categories, balance-import settings, and import rules remain guarded.
            if (!HashesEqual(package.Revisions.LedgerRevisionToken, currentSnapshot.LedgerRevisionToken) ||
                !HashesEqual(package.Revisions.ImportDependenciesRevisionToken,
                    currentImportDependencies) ||
                reviewedExistingTargets.Count != currentExistingTargets.Count ||
                reviewedExistingTargets.Any(target => !currentExistingTargets.TryGetValue(target.Key, out var current) ||
                    !HashesEqual(target.Value, current)))
            {
                throw new InvalidOperationException("The ledger, balances, bindings, categories, or import rules changed while this reviewed account creation was pending. Its receipt and package were preserved for recovery.");
            }
        }

        /// <summary>
        /// Each entity class allows exactly one action: account create, binding upsert and balance
        /// append. Any other class or action refuses the package. Receipt-plan entities outside the
        /// four supported classes are allowed only when they expect zero writes.
        /// </summary>
        private static void EnsurePackageSupportsTransactionCommit(ImportReviewPackage package)
        {
            if (package.EntityMutations.Any(mutation => mutation.EntityClass switch
            {
                "account" => mutation.Action != "create",
                "binding" => mutation.Action != "upsert",
                "balance" => mutation.Action != "append",
                _ => true
            }) || package.ReceiptPlan.Entities.Any(entity => entity.EntityClass is
                not ("account" or "binding"
                or "balance" or "transaction")
                && entity.ExpectedWriteCount != 0))
                throw new InvalidOperationException("This Core commit slice supports reviewed account creation, source bindings, balances, and transactions only.");
        }

        /// <summary>
        /// Both the package hash and the staged source fingerprint supplied with a request must
        /// match the values stored in the receipt, and they are checked in that order, each with
        /// its own message.
        /// </summary>
        private static void EnsureReceiptSubmissionMatches(ImportReviewCommitReceipt receipt, string expectedPackageHash, string stagedFingerprint)
        {
            if (!HashesEqual(receipt.PackageHash, expectedPackageHash))
                throw new InvalidOperationException("The requested package hash does not match its durable commit receipt.");
            if (!HashesEqual(receipt.StagedSourceFingerprint, stagedFingerprint))
                throw new InvalidOperationException("The staged source does not match the source bound to this durable commit receipt.");
        }
    }
}
