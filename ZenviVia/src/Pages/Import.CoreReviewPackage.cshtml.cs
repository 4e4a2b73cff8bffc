/*
 * Turns a reviewed staged import into a prepared review package, and turns packages and receipts
 * into the page's view data. TryPrepareCoreImportReviewPackage first checks eligibility and
 * records the CSV mapping-profile options on the staged file. It then re-reads the saved staging
 * file to confirm it still matches the in-memory copy, builds a StagedImportBatch with one account
 * choice per source, and previews it through _data to get row identities and the overlaps that
 * need a decision. Last, it prepares the package with the preview's id and token.
 * ApplyCoreImportReviewPreview and the two RecentImport builders turn a package or a stored
 * receipt into page and history data, and all three use CoreReviewDestinationLabel for the account
 * label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages
{
    public partial class ImportModel : PageModel
    {
        /// <summary>
        /// Returns true with review set once a package is prepared. It returns false in two cases:
        /// when the staging cannot be a core review (coreReviewEligible is false), or when overlaps
        /// need Keep/Skip decisions that were not posted (coreReviewEligible is true). acceptedRows
        /// must line up index for index with rows. The method writes SourceRowIdentity onto each
        /// row and throws if the staged file drifted or if the posted decisions do not cover the
        /// required overlaps.
        /// </summary>
        private bool TryPrepareCoreImportReviewPackage(
            StagedFile staged, string stagingId, string batchId, string[] fieldMapping,
            IReadOnlyList<LedgerTransaction> rows, IReadOnlyList<CoreReviewRowEvidence> acceptedRows,
            IReadOnlyList<CoreReviewRowEvidence> unreadableRows, int unreadableCount, bool saveProfile,
            bool businessQuickStart, string[] crossSourceDecisions, string dateFormat, string profileName,
            out ImportReviewPackageSnapshot? review, out bool coreReviewEligible)
        {
            // Starts null so every false return leaves no package behind.
            review = null;
            coreReviewEligible = CanRepresentCoreImportReview(
                staged, stagingId, batchId, rows, acceptedRows, unreadableRows, unreadableCount,
                businessQuickStart, saveProfile, fieldMapping, out var sources);
            if (!coreReviewEligible)
            {
                // An ineligible review drops any CSV options kept from an earlier review, so they
                // cannot carry over, and it saves only when something was actually cleared.
                if (staged.ReviewedCsvOptions != null)
                {
                    staged.ReviewedCsvOptions = null;
                    SaveStaged(staged);
                }
                return false;
            }

            if (staged.DetectedFormat == "csv")
            {
                // True when the posted profile name is blank, meaning the name has to be inferred
                // instead of taken from the form.
                var chosenName = string.IsNullOrWhiteSpace(profileName);
                // A profile is built only when saving was requested. HeaderFingerprint joins the
                // headers with "|", so the headers Date and Amount give "Date|Amount".
                ImportProfile? mappingProfile = saveProfile ? new ImportProfile
                {
                    Name = chosenName ? Path.GetFileNameWithoutExtension(staged.FileName) : profileName,
                    HeaderFingerprint = string.Join("|", staged.Headers),
                    FieldMapping = fieldMapping,
                    DateFormat = dateFormat,
                    TargetType = "transactions",
                    LastUsed = DateTime.UtcNow
                } : null;
                if (mappingProfile != null)
                {
                    // The sign-convention answer is worked out against the stored profiles and the
                    // distinct account ids the rows were routed to; rows with account id 0 are
                    // left out of that set.
                    var signReview = SignAnswerForProfile(
                        staged, fieldMapping, LoadProfiles(),
                        rows.Select(row => row.AccountId).Where(accountId => accountId != 0).ToHashSet());
                    mappingProfile.SignConventionAnswer = signReview.Answer;
                    mappingProfile.SignConventionAnswerAccountIds = signReview.Destinations;
                }
                // The file-name placeholder is replaced by the inferred name, and a profile whose
                // name still ends up blank is dropped instead of saved without a name.
                if (mappingProfile != null && chosenName)
                    mappingProfile.Name = ResolveInferredProfileName(mappingProfile);
                if (mappingProfile != null && string.IsNullOrWhiteSpace(mappingProfile.Name))
                    mappingProfile = null;
                // Saving here comes before the staged bytes are re-read below, so the comparison
                // sees these options on both sides.
                staged.ReviewedCsvOptions = new ReviewedCsvImportOptions { MappingProfile = mappingProfile };
                SaveStaged(staged);
            }

            // Both copies are deserialized and serialized again before hashing, so the check
            // compares the same serializer's output and not the text layout of the stored file.
            var stagedBytes = ReadStagedReviewBytes(stagingId);
            var revalidatedStaged = JsonSerializer.Deserialize<StagedFile>(stagedBytes)
                ?? throw new InvalidDataException("The staged review is empty.");
            var postedStagedBytes = JsonSerializer.SerializeToUtf8Bytes(staged);
            var revalidatedStagedBytes = JsonSerializer.SerializeToUtf8Bytes(revalidatedStaged);
            // A hash mismatch means the stored staging file no longer equals the state this
            // request holds, for example after another save in between, so preparing stops instead
            // of building facts from stale data.
            if (!CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(postedStagedBytes), SHA256.HashData(revalidatedStagedBytes)))
                throw new InvalidOperationException(
                    "The staged review changed while its transaction facts were being prepared. Review its current bytes again.");

            // SourceFingerprint covers the private source file, while StagedSourceFingerprint
            // covers the staging bytes just verified above. Each source takes its first display
            // name, so each source needs at least one name. Transactions pair each row with the
            // evidence at the same index.
            var sourceBytes = PrivateFileSourceBytes(staged);
            var batch = new ZenviVia.Services.StagedImportBatch
            {
                SourceFingerprint = DataService.ComputeImportSourceFingerprint(sourceBytes),
                StagedSourceFingerprint = DataService.ComputeImportSourceFingerprint(stagedBytes),
                NormalizationContractVersion = MoneyNormalizationContractVersionFor(staged),
                SourceKind = "private-file",
                CurrencyCode = "USD",
                SourceAccounts = sources.Select(source => new StagedImportSourceAccount
                {
                    SourceAccountRef = source.SourceAccountRef,
                    DisplayName = source.DisplayNames[0],
                    // A reviewed OFX/QFX source carries its account's identity, so its rows keep
                    // their FITID identities from one statement to the next and its binding is saved.
                    Binding = IsCoreReviewedOfx(staged) ? new StagedImportSourceBinding
                    {
                        BindingId = staged.SourceBindingId,
                        SourceAccountKey = staged.SourceAccountBindingKey,
                        InstitutionKey = staged.SourceInstitutionBindingKey,
                        SourceRowIdentityScheme = "ofx-v1"
                    } : null
                }).ToList(),
                Transactions = rows.Select((row, rowIndex) => ToCoreImportTransaction(row, acceptedRows[rowIndex])).ToList(),
                UnreadableRows = unreadableRows.Select(row => new StagedImportUnreadableRow
                {
                    SourceAccountRef = row.SourceAccountRef,
                    SourceRowKey = row.SourceRowKey,
                    ReasonCode = "unreadable"
                }).ToList()
            };
            // Every source account goes to the one existing account it was reviewed into.
            var choices = new ImportReviewChoices
            {
                SourceAccounts = sources.Select(source => new ImportReviewSourceAccountChoice
                {
                    SourceAccountRef = source.SourceAccountRef,
                    InventoryAction = "match-existing",
                    ExistingAccountId = source.DestinationAccountIds[0]
                }).ToList()
            };

            // The preview gives a candidate identity per (source account ref, row key), the
            // overlaps that need a decision, and an id and token that must be passed back when the
            // package is prepared.
            var reviewPreview = _data.PreviewImportReview(batch, choices);
            var candidateIdentities = reviewPreview.CandidateIdentities.ToDictionary(
                identity => (identity.SourceAccountRef, identity.SourceRowKey),
                identity => identity.SourceRowIdentity);
            // The dictionary indexer throws if the preview returned no identity for an accepted
            // row; ToDictionary above throws if it returned the same pair twice.
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                rows[rowIndex].SourceRowIdentity = candidateIdentities[
                    (acceptedRows[rowIndex].SourceAccountRef, acceptedRows[rowIndex].SourceRowKey)];
            var selectedOverlaps = new List<ImportReviewOverlapChoice>();
            if (reviewPreview.RequiredOverlaps.Count > 0)
            {
                // Returning false while eligibility stays true tells the caller that the overlap
                // decisions still have to be collected.
                if (crossSourceDecisions == null || crossSourceDecisions.Length == 0)
                    return false;
                // Maps each (source account ref, row key) pair to its row index so that each
                // requirement can find the row it stands for.
                var rowIndexes = acceptedRows
                    .Select((evidence, index) => (evidence, index))
                    .ToDictionary(item => (item.evidence.SourceAccountRef, item.evidence.SourceRowKey), item => item.index);
                // A requirement is keyed by the decision key of the row it stands for, the key the
                // overlap review posts back.
                var requirements = reviewPreview.RequiredOverlaps.ToDictionary(requirement =>
                {
                    // Throws if a requirement names a row that is not among the accepted rows.
                    var rowIndex = rowIndexes[(requirement.SourceAccountRef, requirement.SourceRowKey)];
                    return CrossSourceDecisionKey(rows[rowIndex], rowIndex);
                }, StringComparer.Ordinal);
                // The parse must cover exactly the requirement keys. Keys marked Skip become
                // rejected overlaps and all others become accepted, so two requirements with one
                // skipped give one rejected choice and one accepted choice.
                if (!TryParseCrossSourceDecisions(crossSourceDecisions, requirements.Keys.ToHashSet(StringComparer.Ordinal),
                    out var skippedKeys))
                    throw new InvalidDataException("Choose Keep or Skip exactly once for every possible cross-source overlap.");
                selectedOverlaps.AddRange(requirements.Select(pair => new ImportReviewOverlapChoice
                {
                    SourceAccountRef = pair.Value.SourceAccountRef,
                    SourceRowKey = pair.Value.SourceRowKey,
                    Decision = skippedKeys.Contains(pair.Key) ? "possible-overlap-rejected" : "possible-overlap-accepted"
                }));
            }

            // The preview id and token tie the package to the preview just made; the source
            // account choices are copied into a new list.
            review = _data.PrepareImportReviewPackage(batch, new ImportReviewChoices
            {
                PreviewId = reviewPreview.PreviewId,
                PreviewToken = reviewPreview.PreviewToken,
                SourceAccounts = choices.SourceAccounts.ToList(),
                PossibleOverlaps = selectedOverlaps
            });
            return true;
        }

        /// <summary>
        /// True only for OFX or QFX files whose import contract is locked and whose source identity
        /// is bound to the destination account; these are the sources that carry an OFX row
        /// identity scheme and a saved binding.
        /// </summary>
        private static bool IsCoreReviewedOfx(StagedFile staged) =>
            staged.HasLockedImportContract && staged.BindSourceIdentityToDestinationAccount &&
            staged.DetectedFormat is "ofx" or "qfx";
        /// <summary>
        /// Both lookups use ordinal keys and throw on a duplicate source ref or destination key.
        /// The ledger revision token is cleared. WouldSkipDuplicate counts exact duplicates and
        /// rejected overlaps.
        /// </summary>
        private static void ApplyCoreImportReviewPreview(ImportPreviewVm vm, ImportReviewPackageSnapshot review)
        {
            var package = review.Package;
            var sourceAccounts = package.SourceAccounts.ToDictionary(source => source.SourceAccountRef, StringComparer.Ordinal);
            var destinations = package.Destinations.ToDictionary(destination => destination.Key, StringComparer.Ordinal);
            vm.ImportReviewPackageId = package.PackageId;
            vm.ImportReviewPackageHash = review.PackageHash;
            vm.LedgerRevisionToken = "";
            vm.AccountName = CoreReviewDestinationLabel(package.Destinations);
            vm.SourceCurrency = package.CurrencyCode;
            vm.TotalRows = package.RowDecisions.Count;
            vm.WouldAdd = package.TransactionMutations.Count;
            vm.WouldSkipDuplicate = package.RowDecisions.Count(decision => decision.Decision is
                "exact-duplicate" or "possible-overlap-rejected");
            vm.Unreadable = package.RowDecisions.Count(decision => decision.Decision == "unreadable");
            // Min and Max throw on an empty sequence, so a package with no mutations shows no date
            // range.
            vm.MinDate = package.TransactionMutations.Count == 0 ? null : package.TransactionMutations.Min(mutation => mutation.Date);
            vm.MaxDate = package.TransactionMutations.Count == 0 ? null : package.TransactionMutations.Max(mutation => mutation.Date);
            vm.NetAmount = package.AccountSummaries.Sum(summary => summary.SignedNet);
            vm.Inflow = package.AccountSummaries.Sum(summary => summary.Inflow);
            vm.Outflow = package.AccountSummaries.Sum(summary => summary.Outflow);
            vm.AccountSummaries = package.AccountSummaries.Select(summary =>
            {
                if (!sourceAccounts.TryGetValue(summary.SourceAccountRef, out var source))
                    throw new InvalidDataException("The reviewed account summary points to an unknown source account.");
                // An empty destination key means the source was not imported, while a non-empty
                // key that names no destination throws.
                var destinationName = summary.DestinationKey.Length == 0 ? "Not imported"
                    : destinations.TryGetValue(summary.DestinationKey, out var destination)
                        ? destination.DisplayName
                        : throw new InvalidDataException("The reviewed account summary points to an unknown destination.");
                return new ImportPreviewVm.AccountReviewSummary
                {
                    SourceAccountName = source.DisplayName,
                    DestinationAccountName = destinationName,
                    ReviewedRowCount = summary.ReviewedRowCount,
                    AcceptedRowCount = summary.AcceptedRowCount,
                    IgnoredRowCount = summary.IgnoredRowCount,
                    UnreadableRowCount = summary.UnreadableRowCount,
                    ExactDuplicateCount = summary.ExactDuplicateCount,
                    PossibleOverlapCount = summary.PossibleOverlapCount,
                    EarliestDate = summary.EarliestDate,
                    LatestDate = summary.LatestDate,
                    Inflow = summary.Inflow,
                    Outflow = summary.Outflow,
                    SignedNet = summary.SignedNet,
                    UnresolvedCategoryCount = summary.UnresolvedCategoryCount,
                    TransferAttentionCount = summary.TransferAttentionCount,
                    PairedTransferCount = summary.PairedTransferCount
                };
            }).ToList();
            // Identical warning messages from several rows or accounts are shown once.
            vm.Warnings.AddRange(package.Warnings.Select(warning => warning.Message).Distinct(StringComparer.Ordinal));
            // Shows the first six mutations by date, with ties ordered by row identity so the pick
            // stays stable. Payee falls back to the description when it is blank.
            vm.Samples = package.TransactionMutations.OrderBy(mutation => mutation.Date)
                .ThenBy(mutation => mutation.SourceRowIdentity, StringComparer.Ordinal).Take(6)
                .Select(mutation => new ImportPreviewVm.SampleRow
                {
                    Date = mutation.Date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
                    Payee = string.IsNullOrWhiteSpace(mutation.Payee) ? mutation.Description : mutation.Payee,
                    Amount = mutation.Amount
                }).ToList();
            ApplyManualAccountInventoryPreview(vm, package);
        }

        /// <summary>
        /// Rejects a blank batch id or a malformed staging id before loading anything. It is true
        /// only when the batch has an item with the same staging id (ordinal match) whose status is
        /// "ready".
        /// </summary>
        private bool IsReadyBatchItem(string batchId, string stagingId)
        {
            if (string.IsNullOrWhiteSpace(batchId) || !IsStagingId(stagingId)) return false;
            var batch = LoadStagedBatch(batchId);
            return batch != null && batch.Items.Any(item =>
                string.Equals(item.StagingId, stagingId, StringComparison.Ordinal) && item.Status == "ready");
        }

        /// <summary>
        /// The id is validated before any staging file path is built from it; the text that was
        /// read is re-encoded as UTF-8 for hashing and deserializing.
        /// </summary>
        private byte[] ReadStagedReviewBytes(string stagingId)
        {
            if (!IsStagingId(stagingId))
                throw new InvalidDataException("The staged review id is invalid.");
            return Encoding.UTF8.GetBytes(_data.ReadDataText(StagingFile(stagingId)));
        }

        /// <summary>
        /// Builds the history entry from a prepared package, stamped with the current time. Skipped
        /// rows count exact duplicates, rejected overlaps and ignored rows, and accounts and
        /// balances are counted from entity mutations by their class.
        /// </summary>
        private static RecentImport RecentImportForCoreReview(
            StagedFile staged, ImportReviewPackage package, string packageHash, string receiptHash,
            string commitState)
        {
            return new RecentImport
            {
                ImportedAt = DateTime.UtcNow,
                FileName = staged.FileName,
                RowsWritten = package.TransactionMutations.Count,
                RowsSkipped = package.RowDecisions.Count(decision =>
                    decision.Decision is "exact-duplicate" or "possible-overlap-rejected" or "ignored"),
                RowsUnreadable = package.RowDecisions.Count(decision => decision.Decision == "unreadable"),
                AccountsCreated = package.EntityMutations.Count(mutation => mutation.EntityClass == "account"),
                BalancesWritten = package.EntityMutations.Count(mutation => mutation.EntityClass == "balance"),
                TargetType = IsManualAccountInventory(staged) ? ManualAccountInventoryTargetType : "transactions",
                AccountName = CoreReviewDestinationLabel(package.Destinations),
                ImportSource = DataService.ImportReviewLedgerSource(package.PackageId),
                CommitState = commitState,
                ImportReviewPackageId = package.PackageId,
                ImportReviewPackageHash = packageHash,
                ImportReviewReceiptHash = receiptHash
            };
        }

        /// <summary>
        /// Builds the history entry from a stored receipt. It uses the commit time, or the prepare
        /// time when there is none, counts a null balance list as 0, and records a blank receipt
        /// hash when nothing was stored.
        /// </summary>
        private static RecentImport RecentImportForCoreReceipt(StagedFile staged, ImportReviewCommitReceiptSnapshot committed, string commitState)
        {
            var receipt = committed.Receipt;
            return new RecentImport
            {
                ImportedAt = receipt.CommittedAtUtc ?? receipt.PreparedAtUtc,
                FileName = staged.FileName,
                RowsWritten = receipt.CommittedTransactionCount,
                RowsSkipped = receipt.ExactDuplicateCount + receipt.PossibleOverlapSkippedCount + receipt.IgnoredRowCount,
                RowsUnreadable = receipt.UnreadableRowCount,
                AccountsCreated = receipt.Accounts.Count,
                BalancesWritten = receipt.Balances?.Count ?? 0,
                TargetType = IsManualAccountInventory(staged) ? ManualAccountInventoryTargetType : "transactions",
                AccountName = CoreReviewDestinationLabel(receipt.Destinations),
                ImportSource = receipt.LedgerSource,
                CommitState = commitState,
                ImportReviewPackageId = receipt.PackageId,
                ImportReviewPackageHash = receipt.PackageHash,
                ImportReviewReceiptHash = committed.StoredContentHash ?? ""
            };
        }

        /// <summary>
        /// Drops blank names and collapses ordinal duplicates. No names gives "No account changes",
        /// one name is shown as it is, and three names give "3 accounts".
        /// </summary>
        private static string CoreReviewDestinationLabel(IReadOnlyCollection<ImportReviewDestinationRef> destinations)
        {
            var names = destinations.Select(destination => destination.DisplayName)
                .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).ToArray();
            return names.Length switch { 0 => "No account changes",
                1 => names[0],
                _ => names.Length.ToString(CultureInfo.InvariantCulture) + " accounts" };
        }

        /// <summary>
        /// Builds the rows without collecting core review evidence by passing null for both
        /// evidence arguments.
        /// </summary>
        private (List<LedgerTransaction> rows, int skippedDuplicates) BuildTransactionRows(
            StagedFile staged, string[] mapping, Account account, string dateFormat,
            string importSource, IReadOnlyDictionary<string, Account>? accountRouting = null,
            ImportRowNotes? rowNotes = null) =>
            BuildTransactionRowsWithCoreEvidence(staged, mapping, account, dateFormat,
                importSource, accountRouting, null, null, rowNotes);
    }
}
