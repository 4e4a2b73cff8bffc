/*
 * Commits a reviewed import package into the account, source-binding, balance, ledger and
 * provenance files under the data write lock. A write-ahead receipt moves from "pending" to
 * "committed", so an interrupted commit resumes when the caller retries with the same package hash
 * and staged bytes. The commit plans every row from the package, classifies what is already on
 * disk, and saves a pending receipt sized to a fixed reservation. It then writes each file with a
 * checkpoint callback after each step, re-verifies the result, saves the committed receipt and
 * deletes the package. The other members load, find, list, retire, check or apply undo on, and set
 * aside receipts. Each receipt is stored as an envelope holding a hash of its re-serialized JSON,
 * and loading recomputes that hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns the committed receipt snapshot for the package. A repeated call for an already
    /// committed package only finishes cleanup and returns the stored receipt. A call that finds a
    /// pending receipt resumes from whatever files already hold the planned rows.
    /// </summary>
    public ImportReviewCommitReceiptSnapshot CommitImportReviewPackage(
        string packageId,
        string expectedPackageHash,
        ReadOnlySpan<byte> currentStagedSourceBytes)
    {
        // Argument checks and the staged-source fingerprint run before the lock is taken, so
        // malformed input fails without waiting on other writers.
        ValidatePackageId(packageId);
        RequireHex(expectedPackageHash, Sha256HexLength, "package hash");
        // This fingerprint must match both the reviewed package and any existing receipt. A retry
        // therefore has to supply byte-for-byte the same staged source that was reviewed.
        string stagedFingerprint = ComputeImportSourceFingerprint(currentStagedSourceBytes);

        return WithDataWriteLock(() =>
        {
            // A receipt that exists but cannot authenticate throws here rather than reading as
            // absent. Null therefore means no earlier attempt reached the pending-receipt write.
            ImportReviewCommitReceiptSnapshot? existingReceipt = TryLoadImportReviewCommitReceiptCore(packageId);
            if (existingReceipt is not null)
            {
                EnsureReceiptSubmissionMatches(existingReceipt.Receipt, expectedPackageHash, stagedFingerprint);
                // When the receipt is committed, all data writes have finished. Only package
                // retirement and transfer-attention reconciliation may remain, so the stored
                // receipt is returned unchanged.
                if (existingReceipt.Receipt.CommitState == "committed")
                {
                    RetireCommittedPackageIfPresent(packageId, expectedPackageHash);
                    ReconcileImportReviewTransferAttentionCore();
                    return existingReceipt;
                }
            }

            // The package is loaded against the caller's expected hash, so a package edited after
            // review is refused before any planning.
            ImportReviewPackageSnapshot reviewed = LoadImportReviewPackageCore(packageId, expectedPackageHash);
            EnsurePackageSupportsTransactionCommit(reviewed.Package);
            if (!HashesEqual(reviewed.Package.StagedSourceFingerprint, stagedFingerprint))
            {
                throw new InvalidOperationException("The staged source changed after review. Stage and review its current bytes again.");
            }
            if (existingReceipt is not null)
            {
                // On a retry, the pending receipt must describe this same reviewed package before
                // its stored plan values are trusted.
                EnsureReceiptMatchesPackage(existingReceipt.Receipt, reviewed);
            }

            // The existing receipt, when present, is passed into planning so that account and
            // balance ids are planned with the earlier attempt taken into account. Every later
            // Materialize call uses these dictionaries.
            Dictionary<string, int> plannedAccountIds = PlanImportReviewDestinationAccountIds(reviewed.Package, existingReceipt?.Receipt);
            IReadOnlyList<ImportReviewBindingPlan> plannedBindings =
                MaterializeReviewedBindings(reviewed.Package, plannedAccountIds);
            // A non-empty failure message from binding classification aborts before any receipt or
            // file is written.
            ImportReviewBindingEvidence bindingEvidence = ClassifyReviewedBindingEvidence(plannedBindings);
            if (bindingEvidence.FailureMessage.Length > 0)
            {
                throw new InvalidOperationException(bindingEvidence.FailureMessage);
            }
            if (existingReceipt is not null)
            {
                EnsurePendingReviewedBindingState(existingReceipt.Receipt, plannedBindings, bindingEvidence);
            }
            // On a first attempt, the set comes from the bindings classification finds exactly
            // present before this commit writes anything. On a retry, it is rebuilt from the
            // receipt's bindings not flagged CreatedByReceipt, with a missing list treated as
            // empty. The ids are compared ordinally.
            HashSet<string> bindingIdsToRemoveOnRollback = existingReceipt == null
                ? bindingEvidence.ExactBindingIds
                : (existingReceipt.Receipt.Bindings ?? new List<ImportReviewCommittedBinding>())
                    .Where(binding => !binding.CreatedByReceipt)
                    .Select(binding => binding.OperationId)
                    .ToHashSet(StringComparer.Ordinal);
            // This value is tri-state. A retry takes the receipt's recorded value when it is
            // non-null. Otherwise it is null when no bindings are planned, or else whether the
            // binding registry file exists now, before any binding write. For example, with no
            // receipt, two planned bindings and no registry file, it is false.
            bool? bindingRegistryExistedAtPreparation = existingReceipt?.Receipt.OfxBindingRegistryExistedAtPreparation
                ?? (plannedBindings.Count == 0 ? null : DataFileExists(OfxSourceBindingsFile));

            Dictionary<string, int> plannedBalanceIds = PlanImportReviewBalanceIds(reviewed.Package, existingReceipt?.Receipt);
            List<LedgerTransaction> plannedTransactions =
                MaterializeReviewedTransactions(reviewed.Package, plannedAccountIds);
            List<AccountBalance> plannedBalances =
                MaterializeReviewedBalances(reviewed.Package, plannedAccountIds, plannedBalanceIds);
            // The current ledger is loaded once. It is shared by ledger classification, provenance
            // classification and the ledger projection built below.
            List<LedgerTransaction> currentTransactions = LoadLedgerTransactionsFromFlatFile();
            ImportReviewLedgerEvidence ledgerEvidence =
                ClassifyReviewedLedgerEvidence(reviewed.Package, plannedTransactions, currentTransactions);
            ImportReviewBalanceEvidence preBalanceEvidence =
                ClassifyReviewedBalanceEvidence(reviewed.Package, plannedBalances, LoadAccountBalancesFromFlatFile());
            ImportReviewProvenanceEvidence preProvenanceEvidence =
                ClassifyReviewedSourceProvenance(reviewed.Package, currentTransactions);

            // Without a receipt, any planned ledger or balance row already on disk means rows were
            // written with no write-ahead record. The commit refuses rather than adding to them.
            if (existingReceipt is null &&
                (ledgerEvidence.State != "none"
                 || preBalanceEvidence.State != "none"))
            {
                throw new InvalidOperationException("Rows for this import review exist without its write-ahead receipt. The package was preserved for recovery; no additional rows were written.");
            }
            if (ledgerEvidence.State == "inconsistent")
            {
                throw new InvalidOperationException(ledgerEvidence.FailureMessage);
            }
            if (preBalanceEvidence.State == "inconsistent")
            {
                throw new InvalidOperationException(preBalanceEvidence.FailureMessage);
            }
            if (preProvenanceEvidence.FailureMessage.Length > 0)
            {
                throw new InvalidOperationException(preProvenanceEvidence.FailureMessage);
            }
            if (existingReceipt is not null)
            {
                EnsurePendingReviewedBalanceState(existingReceipt.Receipt, preBalanceEvidence);
            }
            // Balance snapshots are written before ledger rows. Finding every ledger row present
            // but no planned snapshots is an order that this method never produces, so it is
            // refused.
            if (plannedBalances.Count > 0 &&
                ledgerEvidence.State == "all" &&
                preBalanceEvidence.State == "none")
            {
                throw new InvalidOperationException("Reviewed ledger rows exist without the balance snapshots that must precede them. The pending receipt was preserved for recovery.");
            }

            // Convergence depends on whether anything was planned. With zero planned transactions,
            // the ledger has converged only when state is "none". With one or more planned
            // transactions, the state must be "all". The same rule applies to balances below.
            bool ledgerAlreadyConverged =
                plannedTransactions.Count == 0
                    ? ledgerEvidence.State == "none"
                    : ledgerEvidence.State == "all";
            bool balancesAlreadyConverged =
                plannedBalances.Count == 0
                    ? preBalanceEvidence.State == "none"
                    : preBalanceEvidence.State == "all";
            bool bindingsAlreadyConverged = bindingEvidence.AllExact(plannedBindings.Count);
            bool provenanceAlreadyConverged = preProvenanceEvidence.AllExact;
            // This guard keeps a plan with no transactions, balances or bindings from trivially
            // satisfying every converged flag and taking the shortcut below.
            bool reviewedRowsPlanned = plannedTransactions.Count > 0
                                       || plannedBalances.Count > 0
                                       || plannedBindings.Count > 0;

            // Used only when a validated receipt and every exact planned row already
            // converged across independent managed files, but only the old
            // package-retirement step remained interrupted.
            if (existingReceipt is not null &&
                reviewedRowsPlanned &&
                ledgerAlreadyConverged &&
                balancesAlreadyConverged &&
                bindingsAlreadyConverged &&
                provenanceAlreadyConverged)
            {
                // The shortcut receipt records the transaction ids found on disk and the ledger's
                // current revision token, not a planned projection, because nothing further is
                // written to the ledger.
                ImportReviewCommitReceipt committedConvergedReceipt = BuildImportReviewCommitReceipt(
                    reviewed,
                    existingReceipt.Receipt,
                    ledgerEvidence.TransactionIds,
                    "committed",
                    LedgerRevisionToken(),
                    plannedAccountIds,
                    plannedBalanceIds,
                    bindingIdsToRemoveOnRollback,
                    bindingRegistryExistedAtPreparation);
                // Accounts are ensured before the committed receipt is saved, so a committed
                // receipt is not saved until these checks on its accounts have passed.
                EnsureReviewedAccountsMaterialized(reviewed.Package, plannedAccountIds);
                ImportReviewCommitReceiptSnapshot committedConvergedSnapshot =
                    SaveImportReviewCommitReceiptCore(committedConvergedReceipt, capacityAlreadyChecked: true);
                ImportReviewCommitCheckpoint?.Invoke("after-committed-receipt");
                // The package is deleted only after the committed receipt is durable. If the
                // process stops in between, the next call sees "committed" and retires the
                // leftover package through the early path.
                DeleteDataFile(ImportReviewPackageFile(packageId));
                ImportReviewCommitCheckpoint?.Invoke("after-package-cleanup");
                ReconcileImportReviewTransferAttentionCore();
                return committedConvergedSnapshot;
            }

            // A resumed package with entity mutations goes through a pending-specific currency
            // check. That check is balance-based when balances are planned, and otherwise compares
            // account creation against the receipt. All other cases use the general commit
            // currency check.
            if (existingReceipt is not null && reviewed.Package.EntityMutations.Count > 0)
            {
                if (plannedBalances.Count > 0)
                {
                    EnsurePendingReviewedBalancePackageCurrent(reviewed.Package);
                }
                else
                {
                    EnsurePendingAccountCreationPackageCurrent(reviewed.Package, existingReceipt.Receipt);
                }
            }
            else
            {
                EnsureImportReviewPackageCurrentForCommit(reviewed.Package);
            }

            // The projection merges planned transactions into the current ledger. It yields the
            // rows to write, the full replacement text and the revision token the ledger should
            // have afterward.
            ImportReviewLedgerProjection plannedLedger =
                BuildReviewedLedgerProjection(plannedTransactions, currentTransactions);
            ImportReviewCommitReceipt pendingReceipt;
            // A first attempt builds a fresh pending receipt with no transaction ids. A retry
            // reuses the stored pending receipt and requires its planned token to equal the
            // recomputed one, so the retry would write the same ledger result.
            if (existingReceipt is null)
            {
                pendingReceipt = BuildImportReviewCommitReceipt(
                    reviewed,
                    null,
                    Array.Empty<int>(),
                    "pending",
                    plannedLedger.PlannedLedgerRevisionToken,
                    plannedAccountIds,
                    plannedBalanceIds,
                    bindingIdsToRemoveOnRollback,
                    bindingRegistryExistedAtPreparation);
            }
            else
            {
                pendingReceipt = existingReceipt.Receipt;
                if (!HashesEqual(pendingReceipt.PlannedLedgerRevisionToken, plannedLedger.PlannedLedgerRevisionToken))
                {
                    throw new InvalidOperationException("The pending import no longer produces its reviewed ledger result. Its receipt and package were preserved for recovery.");
                }
            }

            // The committed receipt is built before any write, so its size is known when storage
            // is reserved for both receipts.
            ImportReviewCommitReceipt committedReceipt = BuildImportReviewCommitReceipt(
                reviewed,
                pendingReceipt,
                plannedLedger.Rows.Select(row => row.TransactionId).ToArray(),
                "committed",
                plannedLedger.PlannedLedgerRevisionToken,
                plannedAccountIds,
                plannedBalanceIds,
                bindingIdsToRemoveOnRollback,
                bindingRegistryExistedAtPreparation);

            // A first attempt computes one reservation that fits both receipts and checks free
            // capacity for it. A retry keeps the stored reservation and only verifies that both
            // receipts still fit inside it.
            if (existingReceipt is null)
            {
                ReserveImportReviewCommitReceiptStorage(pendingReceipt, committedReceipt);
                EnsureImportReviewCommitReceiptStorageCapacity(packageId, pendingReceipt.ReservedStoredBytes);
            }
            else
            {
                EnsureImportReviewCommitReceiptFitsReservation(pendingReceipt);
                EnsureImportReviewCommitReceiptFitsReservation(committedReceipt);
            }

            if (existingReceipt is null)
            {
                // Saving the pending receipt is the write-ahead point. Every later failure leaves
                // this receipt on disk for a retry to resume from.
                SaveImportReviewCommitReceiptCore(pendingReceipt, capacityAlreadyChecked: true);
                ImportReviewCommitCheckpoint?.Invoke("after-pending-receipt");
            }

            // Accounts are written first because planned bindings, balances and transactions all
            // refer to the ids in plannedAccountIds.
            MaterializeReviewedAccounts(reviewed.Package, plannedAccountIds);
            ImportReviewCommitCheckpoint?.Invoke("after-account-write");

            MaterializeReviewedBindings(plannedBindings, bindingEvidence);
            ImportReviewCommitCheckpoint?.Invoke("after-binding-write");

            // Snapshots are appended only when none are present yet. A retry that already got past
            // this step skips it, which keeps snapshots from being appended twice.
            if (preBalanceEvidence.State == "none" &&
                plannedBalances.Count > 0)
            {
                EnsureReviewedBalanceIdsAvailable(plannedBalances);
                AppendAccountBalancesCore(plannedBalances);
            }
            ImportReviewCommitCheckpoint?.Invoke("after-balance-write");

            if (plannedLedger.Rows.Count > 0)
            {
                // The ledger is replaced as a whole with the projected text, and only when at
                // least one projected row exists.
                WriteKnownLedgerMutation("transactions.csv", plannedLedger.LedgerText);
            }
            ImportReviewCommitCheckpoint?.Invoke("after-ledger-write");

            // Provenance is classified against the ledger as written, so the rows it records match
            // the file's actual contents.
            List<LedgerTransaction> resultingTransactions = LoadLedgerTransactionsFromFlatFile();
            ImportReviewProvenanceEvidence sourceProvenance =
                ClassifyReviewedSourceProvenance(reviewed.Package, resultingTransactions);
            MaterializeReviewedSourceProvenance(sourceProvenance);
            ImportReviewCommitCheckpoint?.Invoke("after-source-provenance-write");

            // Every file is classified again after the writes. A missing planned row raises
            // IOException and leaves the pending receipt in place, so a retry resumes instead of
            // starting over.
            ImportReviewLedgerEvidence resultingLedgerEvidence =
                ClassifyReviewedLedgerEvidence(reviewed.Package, plannedTransactions, resultingTransactions);
            ImportReviewBalanceEvidence resultingBalanceEvidence =
                ClassifyReviewedBalanceEvidence(reviewed.Package, plannedBalances, LoadAccountBalancesFromFlatFile());
            ImportReviewBindingEvidence resultingBindingEvidence =
                ClassifyReviewedBindingEvidence(plannedBindings);
            ImportReviewProvenanceEvidence resultingProvenanceEvidence =
                ClassifyReviewedSourceProvenance(reviewed.Package, resultingTransactions);
            // When nothing was planned for the ledger, any matching row present afterward is a
            // failure rather than a success.
            if (plannedTransactions.Count == 0)
            {
                if (resultingLedgerEvidence.State != "none")
                {
                    throw new InvalidOperationException(resultingLedgerEvidence.FailureMessage);
                }
            }
            else if (resultingLedgerEvidence.State != "all")
            {
                throw new IOException("The reviewed ledger replacement did not durably contain every exact planned transaction. The pending receipt was preserved for recovery.");
            }
            if (plannedBalances.Count == 0)
            {
                if (resultingBalanceEvidence.State != "none")
                {
                    throw new InvalidOperationException(resultingBalanceEvidence.FailureMessage);
                }
            }
            else if (resultingBalanceEvidence.State != "all")
            {
                throw new IOException("The reviewed balance write did not durably contain every exact planned snapshot. The pending receipt was preserved for recovery.");
            }
            if (resultingBindingEvidence.FailureMessage.Length > 0 ||
                !resultingBindingEvidence.AllExact(plannedBindings.Count))
            {
                throw new IOException("The reviewed source binding write did not durably contain every exact planned binding. The pending receipt was preserved for recovery.");
            }
            if (resultingProvenanceEvidence.FailureMessage.Length > 0 ||
                !resultingProvenanceEvidence.AllExact)
            {
                throw new IOException("The reviewed source provenance write did not durably contain every exact planned row. The pending receipt was preserved for recovery.");
            }

            // The final receipt replaces the planned ids and token with the transaction ids read
            // back from disk and the ledger's revision token after the write.
            ImportReviewCommitReceipt finalReceipt = BuildImportReviewCommitReceipt(
                reviewed,
                pendingReceipt,
                resultingLedgerEvidence.TransactionIds,
                "committed",
                LedgerRevisionToken(),
                plannedAccountIds,
                plannedBalanceIds,
                bindingIdsToRemoveOnRollback,
                bindingRegistryExistedAtPreparation);
            ImportReviewCommitReceiptSnapshot committedEvidence =
                SaveImportReviewCommitReceiptCore(finalReceipt, capacityAlreadyChecked: true);
            ImportReviewCommitCheckpoint?.Invoke("after-committed-receipt");
            // As in the shortcut path, the package is removed only after the committed receipt is
            // saved.
            DeleteDataFile(ImportReviewPackageFile(packageId));
            ImportReviewCommitCheckpoint?.Invoke("after-package-cleanup");
            ReconcileImportReviewTransferAttentionCore();
            return committedEvidence;
        });
    }

    /// <summary>Returns a committed receipt only when the caller's package hash matches it.</summary>
    public ImportReviewCommitReceiptSnapshot LoadCommittedImportReviewReceipt(
        string packageId,
        string expectedPackageHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedPackageHash, Sha256HexLength, "package hash");
        // This method does not take the write lock. The receipt is loaded with no expected receipt
        // hash, so it only has to authenticate against its own stored hash. The caller's package
        // hash is then compared and checked before the commit state, so a wrong hash is reported
        // ahead of a pending state.
        ImportReviewCommitReceiptSnapshot evidence = LoadImportReviewCommitReceiptCore(packageId, null);
        if (!HashesEqual(evidence.Receipt.PackageHash, expectedPackageHash))
        {
            throw new InvalidOperationException("The requested package hash does not match its commit receipt.");
        }
        if (evidence.Receipt.CommitState != "committed")
        {
            throw new InvalidOperationException("That import review is still pending and requires its exact staged source to recover.");
        }
        return evidence;
    }

    /// <summary>Finds the selected staged source's only current operation, if any; an unreadable matching receipt blocks review.</summary>
    public ImportReviewCommitReceiptSnapshot? FindImportReviewReceiptForStagedSource(ReadOnlySpan<byte> stagedSourceBytes)
    {
        // The fingerprint is computed once, before the lock. Each stored receipt's staged-source
        // fingerprint is compared against it.
        string fingerprint = ComputeImportSourceFingerprint(stagedSourceBytes);
        return WithDataWriteLock<ImportReviewCommitReceiptSnapshot?>(() =>
        {
            ImportReviewCommitReceiptSnapshot? match = null;
            foreach (string file in EnumerateStoredImportReviewCommitReceiptFiles())
            {
                // Receipt file names are the package id plus an extension, so the stem is fed back
                // into the loader as the package id.
                string packageId = Path.GetFileNameWithoutExtension(file);
                ImportReviewCommitReceiptSnapshot loaded;
                try
                {
                    loaded = LoadImportReviewCommitReceiptCore(packageId, null);
                }
                catch (Exception exception) when (exception is InvalidDataException or CryptographicException)
                {
                    // An unreadable receipt blocks the search only when its package could belong
                    // to these staged bytes. Any other unreadable receipt is skipped.
                    if (UnreadableReceiptCouldOwnStagedSource(packageId, fingerprint))
                    {
                        throw ImportReviewCommitReceiptUnreadable.Create(packageId, exception);
                    }
                    continue;
                }
                if (!HashesEqual(loaded.Receipt.StagedSourceFingerprint, fingerprint))
                {
                    continue;
                }
                // A second receipt owning the same fingerprint throws instead of picking one, so
                // the result is either null or the single owner.
                if (match is not null)
                {
                    throw new InvalidOperationException(
                        "More than one import attempt owns these staged bytes. Preserve them for recovery.");
                }
                match = loaded;
            }
            return match;
        });
    }

    /// <summary>Lists the stored import commit receipts, newest first.</summary>
    public IReadOnlyList<ImportReviewCommitReceiptSummary> ListImportReviewCommitReceipts()
    {
        // Newest prepared receipts come first. Ties on PreparedAtUtc fall back to ordinal package
        // id order, so the listing is stable between calls.
        return WithDataWriteLock<List<ImportReviewCommitReceiptSummary>>(() =>
            EnumerateStoredImportReviewCommitReceiptFiles()
            .Select(ImportReviewCommitReceiptSummaryFor)
            .OrderByDescending(summary => summary.PreparedAtUtc)
            .ThenBy(summary => summary.PackageId, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>Deletes the committed receipt's inert record only once its review package is gone.</summary>
    public void RetireImportReviewCommitReceipt(string packageId, string expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        WithDataWriteLock(() =>
        {
            // Passing the expected receipt hash makes a mismatch throw InvalidOperationException,
            // so only the exact receipt the caller saw can be retired.
            ImportReviewCommitReceiptSnapshot evidence = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            if (evidence.Receipt.CommitState != "committed")
            {
                throw new InvalidOperationException("A pending import receipt cannot be retired.");
            }
            // A live committed package must be finished by its idempotent committed retry;
            // retention must never leave the same operation simultaneously live and retired.
            if (DataFileExists(ImportReviewPackageFile(packageId)))
            {
                throw new InvalidOperationException("Retry the committed import once to finish retiring its review package first.");
            }
            // A committed receipt owns one explicit reservation for each account it
            // observed or created. Completing it here is what permits reusing that
            // account operation after its inert receipt leaves retained summaries.
            foreach (ImportReviewCommittedAccount account in evidence.Receipt.Accounts)
            {
                CompleteImportAccountReservation(account.OperationId, account.AccountId);
            }
            // The receipt file is deleted only after every account reservation it holds has been
            // completed.
            DeleteDataFile(ImportReviewCommitReceiptFile(packageId));
        });
    }

    /// <summary>Checks and does not change data for a committed receipt whose statement can still be rolled back.</summary>
    public void ValidateImportReviewCommitUndo(string packageId, string expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        WithDataWriteLock(() =>
        {
            ImportReviewCommitReceiptSnapshot evidence = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            if (evidence.Receipt.CommitState != "committed")
            {
                throw new InvalidOperationException("A pending import receipt cannot be undone.");
            }
            if (DataFileExists(ImportReviewPackageFile(packageId)))
            {
                throw new InvalidOperationException("Retry the committed import once to finish retiring its review package before undoing it.");
            }

            // This check passes true for allowMissingAsRemoved, while the undo below passes false.
            // The same files can therefore pass this check yet be refused by the undo.
            RollbackEvaluation evaluation = EvaluateImportReviewRollback(evidence, allowMissingAsRemoved: true);
            if (!evaluation.Preview.CanFullUndo)
            {
                throw new InvalidOperationException(evaluation.Preview.FullUndoRefusal);
            }
        });
    }

    /// <summary>Undoes a committed receipt only when every exact file and every later ledger fact still proves the receipted statement state.</summary>
    public void UndoImportReviewCommitReceipt(string packageId, string expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedReceiptHash, Sha256HexLength, "commit receipt hash");
        WithDataWriteLock(() =>
        {
            ImportReviewCommitReceiptSnapshot evidence = LoadImportReviewCommitReceiptCore(packageId, expectedReceiptHash);
            if (evidence.Receipt.CommitState != "committed")
            {
                throw new InvalidOperationException("A pending import receipt cannot be undone.");
            }
            // A compatibility committed package still returns to its review state even
            // when no affected ledger row, account, balance, or binding remains.
            // Stop this retired-only path instead of deleting a live review package
            // and receipt without the ordinary refusal-preserving package retirement.
            if (DataFileExists(ImportReviewPackageFile(packageId)))
            {
                throw new InvalidOperationException("Retry the committed import once to finish retiring its review package before undoing it.");
            }

            RollbackEvaluation evaluation = EvaluateImportReviewRollback(evidence, allowMissingAsRemoved: false);
            if (!evaluation.Preview.CanFullUndo)
            {
                throw new InvalidOperationException(evaluation.Preview.FullUndoRefusal);
            }
            // The rollback is applied first. The receipt is deleted only if the rollback returns
            // without throwing, so a failed rollback keeps its receipt.
            ApplyFullImportReviewRollback(evidence.Receipt, evaluation);
            DeleteDataFile(ImportReviewCommitReceiptFile(packageId));
        });
    }

    /// <summary>The consistent recovery matrix for one unreadable receipt.</summary>
    public UnreadableImportReceiptOutcome SetAsideUnreadableImportReviewCommitReceipt(
        string packageId,
        string expectedStoredContentHash)
    {
        ValidatePackageId(packageId);
        RequireHex(expectedStoredContentHash, Sha256HexLength, "stored receipt content hash");
        return WithDataWriteLock(() =>
        {
            // Set-aside is refused while encryption is locked or in error, before any stored hash
            // is read or load is attempted.
            if (EncryptionLocked || EncryptionError)
            {
                throw new InvalidOperationException("Unlock your encrypted data before setting an unreadable import receipt aside.");
            }
            string receiptFile = ImportReviewCommitReceiptFile(packageId);
            // The stored-content hash from the listing is compared here, after the load attempt,
            // before recovery and before removal. A file changed at any of those points is refused
            // with the "listing-changed" mark.
            string currentStoredHash = DataFileStoredHash(receiptFile);
            if (!HashesEqual(expectedStoredContentHash, currentStoredHash))
            {
                throw ImportReviewRefusal.Mark(
                    new InvalidOperationException("The unreadable import commit receipt changed after it was listed."),
                    "listing-changed");
            }
            // Only InvalidDataException and CryptographicException count as unreadable. Any other
            // exception from the load propagates, and nothing is set aside.
            bool unreadable = false;
            try
            {
                LoadImportReviewCommitReceiptCore(packageId, null);
            }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException)
            {
                // This public path succeeds only for unreadable or tampered receipt
                // content. An encoding/read defect outside the receipt object itself
                // never receives a set-aside/delete path merely because stored bytes
                // did not change.
                unreadable = true;
            }
            if (!unreadable)
            {
                throw ImportReviewRefusal.Mark(
                    new InvalidOperationException("This import commit receipt is readable. Retire it with its receipt hash instead."),
                    "listing-changed");
            }
            // Do not rebind an authenticated different receipt read from a
            // concurrently mutated file. Only the exact unreadable snapshot may leave
            // this public mailbox route.
            if (!HashesEqual(expectedStoredContentHash, DataFileStoredHash(receiptFile)))
            {
                throw ImportReviewRefusal.Mark(
                    new InvalidOperationException("The unreadable import commit receipt changed while it was being inspected."),
                    "listing-changed");
            }

            // A damaged package makes the rebuild path unavailable. Other package states allow it
            // to be loaded and inspected.
            UnreadableReceiptPackageState packageState = InspectUnreadableReceiptPackage(packageId).Item1;
            bool packageAvailable = packageState != UnreadableReceiptPackageState.Damaged;
            if (packageAvailable)
            {
                ImportReviewPackageSnapshot reviewed = LoadImportReviewPackageCore(packageId, null);
                EnsurePackageSupportsTransactionCommit(reviewed.Package);
                // This can rebuild a committed transaction import without beginning
                // an interactive account/rule review. Account-creation recovery
                // evidence is required to keep the pending receipt instead.
                if (reviewed.Package.EntityMutations.Count != 0)
                {
                    throw new InvalidOperationException("An unreadable receipt may contain account-creation recovery evidence. Preserve it and its review package for manual recovery.");
                }
                // Planning runs with no receipt, because the unreadable receipt's contents cannot
                // be used.
                Dictionary<string, int> plannedAccountIds =
                    PlanImportReviewDestinationAccountIds(reviewed.Package, null);
                List<LedgerTransaction> plannedTransactions =
                    MaterializeReviewedTransactions(reviewed.Package, plannedAccountIds);
                ImportReviewLedgerEvidence ledgerEvidence =
                    ClassifyReviewedLedgerEvidence(
                        reviewed.Package,
                        plannedTransactions,
                        LoadLedgerTransactionsFromFlatFile());
                if (ledgerEvidence.State == "inconsistent")
                {
                    throw new InvalidOperationException(ledgerEvidence.FailureMessage);
                }
                // When every planned ledger row is already present, the receipt is rebuilt as
                // committed. It is built from a pending receipt and carries the current revision
                // token, with no account, balance or binding plan data. Any other ledger state
                // falls through to plain set-aside.
                if (ledgerEvidence.State == "all")
                {
                    string ledgerRevision = LedgerRevisionToken();
                    ImportReviewCommitReceipt pendingReceipt = BuildImportReviewCommitReceipt(
                        reviewed,
                        null,
                        Array.Empty<int>(),
                        "pending",
                        ledgerRevision,
                        null,
                        null,
                        null,
                        null);
                    ImportReviewCommitReceipt committedReceipt = BuildImportReviewCommitReceipt(
                        reviewed,
                        pendingReceipt,
                        ledgerEvidence.TransactionIds,
                        "committed",
                        ledgerRevision,
                        null,
                        null,
                        null,
                        null);
                    // Both receipts get the same reservation, so checking capacity with the
                    // committed receipt's reservation covers the pending receipt as well.
                    ReserveImportReviewCommitReceiptStorage(pendingReceipt, committedReceipt);
                    EnsureImportReviewCommitReceiptStorageCapacity(packageId, committedReceipt.ReservedStoredBytes);
                    if (!HashesEqual(expectedStoredContentHash, DataFileStoredHash(receiptFile)))
                    {
                        throw ImportReviewRefusal.Mark(
                            new InvalidOperationException("The unreadable import commit receipt changed before recovery."),
                            "listing-changed");
                    }
                    // The unreadable bytes are copied aside before the rebuilt receipt overwrites
                    // the original file. The original content stays recoverable under its
                    // hash-derived name.
                    string setAsidePath = SetAsideImportReviewCommitReceiptFile(packageId, expectedStoredContentHash);
                    PreserveDataFileCopy(receiptFile, setAsidePath);
                    ImportReviewCommitCheckpoint?.Invoke("after-unreadable-receipt-set-aside-copy");
                    SaveImportReviewCommitReceiptCore(committedReceipt, capacityAlreadyChecked: true);
                    ImportReviewCommitCheckpoint?.Invoke("after-unreadable-receipt-rebuilt");
                    DeleteDataFile(ImportReviewPackageFile(packageId));
                    return UnreadableImportReceiptOutcome.RebuiltAsCommitted;
                }
            }

            // This point is reached with a damaged package or a ledger that does not hold every
            // planned row. The receipt is copied aside and deleted, and any package is left for
            // review.
            if (!HashesEqual(expectedStoredContentHash, DataFileStoredHash(receiptFile)))
            {
                throw ImportReviewRefusal.Mark(
                    new InvalidOperationException("The unreadable import commit receipt changed before removal."),
                    "listing-changed");
            }
            string setAside = SetAsideImportReviewCommitReceiptFile(packageId, expectedStoredContentHash);
            PreserveDataFileCopy(receiptFile, setAside);
            ImportReviewCommitCheckpoint?.Invoke("after-unreadable-receipt-set-aside-copy");
            DeleteDataFile(receiptFile);
            return packageAvailable
                ? UnreadableImportReceiptOutcome.SetAside
                : UnreadableImportReceiptOutcome.SetAsideWithoutReviewPackage;
        });
    }

    /// <summary>
    /// The path combines the set-aside directory, the package id and the first 16 characters of the
    /// stored hash in lower case. For example, package "p1" with hash "ABCDEF0123456789…" yields
    /// "p1-abcdef0123456789.json" in that directory. The hex check runs before the slice.
    /// </summary>
    private static string SetAsideImportReviewCommitReceiptFile(string packageId, string storedContentHash)
    {
        ValidatePackageId(packageId);
        RequireHex(storedContentHash, Sha256HexLength, "stored receipt content hash");
        return
            $"{ImportReviewCommitReceiptsSetAsideDirectory}/{packageId}-{storedContentHash[..16].ToLowerInvariant()}.json";
    }

    private bool UnreadableReceiptCouldOwnStagedSource(string packageId, string stagedFingerprint)
    {
        // The mapping is Damaged to false, so the receipt is skipped, and Readable to a
        // fingerprint comparison. Every other state yields true, so the staged bytes are treated
        // as possibly owned and the search blocks.
        var (state, packageFingerprint) = InspectUnreadableReceiptPackage(packageId);
        // Broken or wrong-CSV source-owned review state never gets a staged-source
        // consume/remove lease.
        return state switch
        {
            UnreadableReceiptPackageState.Damaged => false,
            UnreadableReceiptPackageState.Readable =>
                HashesEqual(packageFingerprint, stagedFingerprint),
            _ => true
        };
    }

    /// <summary>Loads a receipt that exists and can authenticate as its own file; null only when no receipt file exists.</summary>
    private ImportReviewCommitReceiptSnapshot? TryLoadImportReviewCommitReceiptCore(string packageId)
    {
        return DataFileExists(ImportReviewCommitReceiptFile(packageId))
            ? LoadImportReviewCommitReceiptCore(packageId, null)
            : null;
    }

    /// <summary>
    /// Load order matters. The id and optional expected hash are checked first, then existence,
    /// then the stored length cap before any bytes are read. After that come parsing, body
    /// validation, the id and hash checks, re-serialization under its own size cap, hash
    /// recomputation and finally the caller's expected hash.
    /// </summary>
    private ImportReviewCommitReceiptSnapshot LoadImportReviewCommitReceiptCore(
        string packageId,
        string? expectedReceiptHash)
    {
        ValidatePackageId(packageId);
        if (expectedReceiptHash is not null && !IsHex(expectedReceiptHash, Sha256HexLength))
        {
            // A malformed expected hash is reported as InvalidDataException, the same type the
            // unreadable-receipt handlers catch.
            throw new InvalidDataException("The import commit receipt hash is invalid.");
        }

        string file = ImportReviewCommitReceiptFile(packageId);
        if (!DataFileExists(file))
        {
            throw new FileNotFoundException("That import commit receipt is no longer available.", file);
        }
        // Never deserialize a receipt after paying for an unbounded plaintext/envelope allocation.
        if (DataFileStoredLength(file) > 8392733L)
        {
            throw new InvalidDataException("The import commit receipt exceeds its bounded stored size.");
        }
        ImportReviewCommitReceiptEnvelope? envelope;
        string receiptJson;
        string hash;
        try
        {
            envelope = JsonSerializer.Deserialize(
                ReadDataText(file),
                ImportReviewPackageJsonContext.Default.ImportReviewCommitReceiptEnvelope)
                ?? throw new InvalidDataException("The import commit receipt is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The import commit receipt is unreadable. Its bytes were preserved for recovery.", exception);
        }
        if (envelope.Receipt is null)
        {
            throw new InvalidDataException("The stored import commit receipt is missing its receipt body.");
        }
        ValidateImportReviewCommitReceiptSafely(envelope.Receipt);
        if (!string.Equals(envelope.Receipt.PackageId, packageId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The import commit receipt id does not match its stored file.");
        }
        if (envelope.ReceiptHash is null || !IsHex(envelope.ReceiptHash, Sha256HexLength))
        {
            throw new InvalidDataException("The stored import commit receipt hash is invalid.");
        }

        // The hash is recomputed over the receipt re-serialized from the parsed object, not over
        // the stored text. This is the same canonical form the save path hashes.
        receiptJson = JsonSerializer.Serialize(
            envelope.Receipt,
            ImportReviewPackageJsonContext.Default.ImportReviewCommitReceipt);
        if (Encoding.UTF8.GetByteCount(receiptJson) > 8388608)
        {
            throw new InvalidDataException("The import commit receipt exceeds its bounded canonical size.");
        }
        hash = ComputePackageJsonHash(receiptJson);
        if (!HashesEqual(envelope.ReceiptHash, hash))
        {
            throw new InvalidDataException("The import commit receipt changed after it was written.");
        }
        if (expectedReceiptHash is not null && !HashesEqual(expectedReceiptHash, hash))
        {
            // A caller mismatch raises InvalidOperationException, which the unreadable-receipt
            // handlers do not catch. A mismatch therefore never routes a receipt to set-aside.
            throw new InvalidOperationException("The submitted import commit receipt hash does not match its stored receipt.");
        }
        return new ImportReviewCommitReceiptSnapshot(envelope.Receipt, hash);
    }

    /// <summary>
    /// Saves the envelope and returns a snapshot of the frozen copy and its hash, rather than of
    /// the caller's receipt object.
    /// </summary>
    private ImportReviewCommitReceiptSnapshot SaveImportReviewCommitReceiptCore(
        ImportReviewCommitReceipt receipt,
        bool capacityAlreadyChecked = false)
    {
        SerializedImportReviewCommitReceipt serialized =
            SerializeImportReviewCommitReceiptForStorage(receipt);
        // This size formula matches the one ReserveImportReviewCommitReceiptStorage converges on.
        // A receipt that fit its reservation when it was reserved passes here.
        if (Encoding.UTF8.GetByteCount(serialized.StoredJson) + 29
            > receipt.ReservedStoredBytes)
        {
            throw new InvalidOperationException(
                "The import commit receipt exceeded the storage reserved before its ledger mutation.");
        }
        if (!capacityAlreadyChecked)
        {
            EnsureImportReviewCommitReceiptStorageCapacity(receipt.PackageId, receipt.ReservedStoredBytes);
        }
        WriteDataText(ImportReviewCommitReceiptFile(receipt.PackageId), serialized.StoredJson);
        return new ImportReviewCommitReceiptSnapshot(serialized.Frozen, serialized.ReceiptHash);
    }

    /// <summary>
    /// Performs the same size check as the save without writing. A retry uses it to confirm that
    /// both receipts still fit the reservation stored in the pending receipt.
    /// </summary>
    private void EnsureImportReviewCommitReceiptFitsReservation(ImportReviewCommitReceipt receipt)
    {
        SerializedImportReviewCommitReceipt serialized = SerializeImportReviewCommitReceiptForStorage(receipt);
        if (Encoding.UTF8.GetByteCount(serialized.StoredJson) + 29
            > receipt.ReservedStoredBytes)
        {
            throw new InvalidOperationException(
                "The import commit receipt exceeded the durable storage reserved before its ledger mutation.");
        }
    }

    private SerializedImportReviewCommitReceipt SerializeImportReviewCommitReceiptForStorage(
        ImportReviewCommitReceipt receipt)
    {
        // A serialize-and-deserialize round trip produces a new object graph. Validation, hashing
        // and the returned snapshot all use that copy, so later changes to the caller's receipt
        // cannot alter what was hashed.
        ImportReviewCommitReceipt frozen = JsonSerializer.Deserialize(
            JsonSerializer.Serialize(
                receipt,
                ImportReviewPackageJsonContext.Default.ImportReviewCommitReceipt),
            ImportReviewPackageJsonContext.Default.ImportReviewCommitReceipt)
            ?? throw new InvalidDataException("The import commit receipt could not be frozen for persistence.");
        ValidateImportReviewCommitReceiptSafely(frozen);
        string receiptJson = JsonSerializer.Serialize(
            frozen,
            ImportReviewPackageJsonContext.Default.ImportReviewCommitReceipt);
        if (Encoding.UTF8.GetByteCount(receiptJson) > 8388608)
        {
            throw new InvalidDataException("The import commit receipt exceeds its bounded size.");
        }
        // The hash covers only the receipt JSON. The stored text is the envelope that wraps that
        // hash together with the receipt.
        string hash = ComputePackageJsonHash(receiptJson);
        string envelopeJson = JsonSerializer.Serialize(
            new ImportReviewCommitReceiptEnvelope
            {
                ReceiptHash = hash,
                Receipt = frozen
            },
            ImportReviewPackageJsonContext.Default.ImportReviewCommitReceiptEnvelope);
        return new SerializedImportReviewCommitReceipt(frozen, hash, envelopeJson);
    }

    /// <summary>
    /// The reservation value is serialized inside both receipts, so changing it can change their
    /// length. The loop seeks a fixed point. For example, starting at 1053 with a larger stored
    /// JSON of 1500 bytes gives 1529. Setting 1529 leaves the digit count unchanged, so the next
    /// pass measures 1529 again and returns. Convergence fails after eight passes.
    /// </summary>
    private void ReserveImportReviewCommitReceiptStorage(
        ImportReviewCommitReceipt pending,
        ImportReviewCommitReceipt committed)
    {
        long reservation = 1053L;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            pending.ReservedStoredBytes = reservation;
            committed.ReservedStoredBytes = reservation;
            string pendingJson = SerializeImportReviewCommitReceiptForStorage(pending).StoredJson;
            string committedJson = SerializeImportReviewCommitReceiptForStorage(committed).StoredJson;
            int required = Math.Max(
                Encoding.UTF8.GetByteCount(pendingJson),
                Encoding.UTF8.GetByteCount(committedJson)) + 29;
            if (required == reservation)
            {
                return;
            }
            reservation = required;
        }
        throw new InvalidOperationException("The import commit receipt storage reservation did not converge.");
    }
}
