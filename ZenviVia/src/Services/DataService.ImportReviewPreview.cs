/*
 * Runs the offline import-review flow in stages. A preview builds a review package without saving
 * it and returns a token that the caller must echo back. Preparation rebuilds the package with the
 * final choices, requires the same token and saves it. Confirmation reloads the saved package by
 * hash and rejects it if the staged bytes, category references or revisions have moved.
 * Cancellation swaps the package for a tombstone, and a guard decides whether a pending commit
 * receipt may be deleted along with an unreadable package. Every public entry point does its
 * stored-data work inside WithDataWriteLock.
 */
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Hex length of a SHA-256 digest: 32 bytes at two characters each.
    /// </summary>
    private const int Sha256HexLength = 64;
    /// <summary>
    /// Passed to RequireLowerHex as the expected size of a preview id.
    /// </summary>
    private const int CalendarUidSecretBytes = 32;

    /// <summary>
    /// Throws when ledger rows could still trace back to this package's receipt, so that receipt is
    /// never lost while evidence remains. A pending receipt is deleted only when no such rows
    /// exist.
    /// </summary>
    private void GuardUnreadableImportReviewPackageRemovalAgainstCommitReceipt(string packageId)
    {
        ImportReviewCommitReceiptSnapshot receipt;
        try
        {
            // A null result means no receipt exists, and the check below then returns without
            // deleting anything.
            receipt = TryLoadImportReviewCommitReceiptCore(packageId);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
            // The receipt exists but cannot be proven safe. Preserve it rather than guessing.
            if (LoadLedgerTransactionsFromFlatFile().Any(row =>
                string.Equals(row.Source, ImportReviewLedgerSource(packageId), StringComparison.Ordinal)))
                throw new InvalidOperationException("The unreadable review package and receipt still have possible ledger evidence. Preserve both for manual recovery.", ex);

            // An unreadable receipt with no ledger rows under this package's source is left on
            // disk rather than deleted.
            return;
        }

        // A committed receipt is kept, and with no receipt there is nothing to remove.
        if (receipt is null || receipt.Receipt.CommitState == "committed") return;

        // Ordinal set of the source-row identities the pending commit planned to write, so a
        // partially applied commit is caught even under another source.
        var plannedIdentities = receipt.Receipt.Transactions
            .Select(transaction => transaction.SourceRowIdentity)
            .ToHashSet(StringComparer.Ordinal);
        // Any ledger row that matches the receipt's source or carries a planned identity counts as
        // possible evidence.
        if (LoadLedgerTransactionsFromFlatFile().Any(row =>
            string.Equals(row.Source, receipt.Receipt.LedgerSource, StringComparison.Ordinal)
            || (row.SourceRowIdentity is not null && plannedIdentities.Contains(row.SourceRowIdentity))))
            throw new InvalidOperationException("This unreadable review package has a pending receipt and possible ledger evidence. Preserve both for manual recovery; package removal could erase the only exact reconciliation plan.");

        // Reached only for a readable, pending receipt with no matching ledger rows.
        DeleteDataFile(ImportReviewCommitReceiptFile(packageId));
    }

    private static string ImportReviewCommitReceiptFile(string packageId)
    {
        // Validated before it is interpolated, so the id cannot reshape the relative file path.
        ValidatePackageId(packageId);
        return $"import-review-commit-receipts/{packageId}.json";
    }

    private static DateTime UtcNowToSecond()
    {
        var now = DateTime.UtcNow;
        // Drops sub-second ticks, for example 12:00:05.7 becomes 12:00:05.0, while keeping UTC
        // kind.
        return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    /// <summary>
    /// Reproduces the committed planning result without changing any files. The returned token is what
    /// the browser must echo back with its overlap choices.
    /// </summary>
    public ImportReviewPreview PreviewImportReview(
        StagedImportBatch staged,
        ImportReviewChoices routingChoices)
    {
        ArgumentNullException.ThrowIfNull(staged);
        ArgumentNullException.ThrowIfNull(routingChoices);
        GuardCoordinatorCollectionBounds(staged, routingChoices);
        // A first preview must arrive with an empty id, an empty token and no overlap decisions;
        // anything else is rejected.
        if (routingChoices.PreviewId.Length > 0 || routingChoices.PreviewToken.Length > 0
            || routingChoices.PossibleOverlaps.Count > 0)
            throw new InvalidDataException("An initial import preview cannot carry a prior preview token or overlap decisions.");

        return WithDataWriteLock(() =>
        {
            var result = BuildImportReviewPackageCore(staged, routingChoices, finalizing: false);
            // Size check on the package with no overlap decisions applied.
            EnsureImportReviewPackageWithinByteLimit(result.Package);

            // Once the exact prerequisite-free plan is accepted, refresh its revisions and changeset before
            // returning any proof used to supply the next overlap decision.
            if (result.RequiredOverlaps.Count > 0)
            {
                // Builds a choice set that accepts every required overlap. The finalized package
                // it produces is size-checked before the token goes out, so a later prepare call
                // with those choices is less likely to fail on size.
                var accepted = new ImportReviewChoices
                {
                    PreviewId = result.Package.PackageId,
                    PreviewToken = result.PreviewToken,
                    SourceAccounts = [.. routingChoices.SourceAccounts],
                    PossibleOverlaps =
                    [
                        .. result.RequiredOverlaps.Select(overlap => new ImportReviewOverlapChoice
                        {
                            SourceAccountRef = overlap.SourceAccountRef,
                            SourceRowKey = overlap.SourceRowKey,
                            Decision = "possible-overlap-accepted",
                        }),
                    ],
                };
                // Only the size check matters here; the finalized result itself is discarded.
                EnsureImportReviewPackageWithinByteLimit(
                    BuildImportReviewPackageCore(staged, accepted, finalizing: true).Package);
            }

            // Nothing is saved; the caller receives only the data it needs to submit its overlap
            // choices.
            return new ImportReviewPreview
            {
                PreviewId = result.Package.PackageId,
                PreviewToken = result.PreviewToken,
                RequiredOverlaps = result.RequiredOverlaps,
                CandidateIdentities = result.CandidateIdentities,
            };
        });
    }

    /// <summary>Saves the computed review offline without mutating the ledger or account catalog.</summary>
    public ImportReviewPackageSnapshot PrepareImportReviewPackage(
        StagedImportBatch staged,
        ImportReviewChoices choices)
    {
        ArgumentNullException.ThrowIfNull(staged);
        ArgumentNullException.ThrowIfNull(choices);
        GuardCoordinatorCollectionBounds(staged, choices);
        // Format checks run before the lock is taken, so malformed input is rejected cheaply.
        RequireLowerHex(choices.PreviewId, CalendarUidSecretBytes, "preview id");
        RequireHex(choices.PreviewToken, Sha256HexLength, "preview token");

        return WithDataWriteLock(() =>
        {
            var result = BuildImportReviewPackageCore(staged, choices, finalizing: true);
            // The token is recomputed from current data. If anything it covers changed since the
            // preview, the tokens differ and nothing is saved.
            if (!HashesEqual(choices.PreviewToken, result.PreviewToken))
                throw new InvalidOperationException(
                 "This import preview changed before its choices were confirmed. Review the current overlap evidence again.");
            return SaveImportReviewPackage(result.Package);
        });
    }

    /// <summary>
    /// Checks the offline package against its saved point-in-time revisions before staged bytes,
    /// payment per-file encryption state, or the normal import lock can mutate anything. A returned
    /// snapshot still requires a final revision check inside the commit transaction.
    /// </summary>
    public ImportReviewPackageSnapshot ValidateImportReviewConfirmation(
        string packageId,
        string expectedHash,
        ReadOnlySpan<byte> currentStagedSourceBytes)
    {
        // Fingerprint of the bytes the caller holds now, compared against the fingerprint recorded
        // at review time.
        var currentStagedFingerprint = ComputeImportSourceFingerprint(currentStagedSourceBytes);
        return WithDataWriteLock(() =>
        {
            // Loads the package only if its stored hash matches the caller's expected hash.
            var loaded = LoadImportReviewPackageCore(packageId, expectedHash);
            if (!HashesEqual(loaded.Package.StagedSourceFingerprint, currentStagedFingerprint))
                throw new InvalidOperationException(
                 "The staged source changed after review. Stage and review its current bytes again.");

            ValidateCategoryReferences(loaded.Package);

            // This intentionally performs the same non-writing accounting material checks used by commit.
            // A false value therefore covers rule material as well as account/ledger/balance changes.
            ImportReviewRevisionSnapshot currentRevisions;
            try
            {
                currentRevisions = CaptureImportReviewRevisionSnapshot(loaded.Package.Destinations);
            }
            catch (InvalidDataException ex)
            {
                // A destination that no longer resolves is reported as a stale review rather than
                // as corrupt data.
                throw new InvalidOperationException(
                    "This import review is stale because a reviewed destination no longer matches the account catalog. Review the staged source again before committing it.", ex);
            }
            if (!RevisionSnapshotsEqual(loaded.Package.Revisions, currentRevisions))
                throw new InvalidOperationException(
                    "This import review is stale because the ledger, accounts, balances, or import rules changed. Review the staged source again before committing it.");
            return loaded;
        });
    }

    /// <summary>Replaces a durable offline review with a discard tombstone after atomically checking its hash.</summary>
    public void CancelImportReviewPackage(string packageId, string expectedHash)
    {
        // Both arguments are format-checked before the lock; the hash comparison and replacement
        // happen in the core call under the lock.
        ValidatePackageId(packageId);
        RequireHex(expectedHash, Sha256HexLength, "package hash");
        WithDataWriteLock(() => CancelStoredImportReviewPackageCore(packageId, expectedHash));
    }
}
