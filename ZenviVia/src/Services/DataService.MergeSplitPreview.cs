/*
 * Builds previews for merging two canonical accounts and for splitting one source binding's rows
 * onto another account, and previews and commits batches of source transaction events. Merge and
 * split previews read accounts, ledger rows, row provenance and source bindings from the data
 * files. They collect review items for rows whose provenance is missing, points elsewhere or no
 * longer matches the row, and return a plan hash covering both the plan's parts and the current
 * text of the data files. Event commits run under the data write lock, project the batch again
 * against the stored binding state, and save only when the fresh plan hash equals the reviewed
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Reads everything and changes nothing. The last boolean passed to the preview is true
        /// only when there are no fingerprint collisions and no provenance problems.
        /// </summary>
        public AccountSourceMergePreview PreviewCanonicalAccountMerge(int fromAccountId, int toAccountId, string currencyCode, string normalizationVersion)
        {
            // A call such as (5, 5) or (0, 7) is rejected here, before any file is read.
            if (fromAccountId <= 0 || toAccountId <= 0 || fromAccountId == toAccountId) throw new ArgumentException("A canonical account merge must name two distinct positive account ids.");
            var accounts = LoadAccountsFromFlatFile();
            // Both accounts must exist, even though only the source account's bindings and
            // balances are listed.
            if (!accounts.Any(account => account.AccountId == fromAccountId) || !accounts.Any(account => account.AccountId == toAccountId)) throw new InvalidOperationException("A canonical account merge destination is missing.");
            var ledger = LoadLedgerTransactionsFromFlatFile();
            // Rows are ordered by transaction id so the id lists folded into the hash come out the
            // same for the same data.
            var from = ledger.Where(row => row.AccountId == fromAccountId).OrderBy(row => row.TransactionId).ToArray();
            var to = ledger.Where(row => row.AccountId == toAccountId).OrderBy(row => row.TransactionId).ToArray();
            var provenance = ReadAccountSourceRowProvenance();
            var bindings = ReadAccountSourceBindings();
            // Looks at bindings on either account with kind "connected" whose status
            // IsLiveSourceBinding accepts. Two of them sharing an InstitutionKey, whether on one
            // account or across both, abort the merge outright rather than becoming a review item.
            if (bindings.Where(binding => (binding.AccountId == fromAccountId || binding.AccountId == toAccountId) && string.Equals(binding.SourceKind, "connected", StringComparison.Ordinal) && IsLiveSourceBinding(binding.Status)).GroupBy(binding => binding.InstitutionKey, StringComparer.Ordinal).Any(group => group.Count() > 1)) throw new InvalidOperationException("These accounts have multiple live Connected sources at the same institution. Resolve their source bindings before merging accounts.");
            // Checks provenance for the rows of both accounts, because after the merge all of them
            // sit under the destination account.
            var provenanceProblems = ProvenanceReviewItems(from.Concat(to), provenance, bindings);
            var sourceFingerprints = MergeFingerprintGroups(from, currencyCode, normalizationVersion);
            var targetFingerprints = MergeFingerprintGroups(to, currencyCode, normalizationVersion);
            // A collision is a fingerprint found on both sides. For example, a source row and a
            // target row with the same date, amount and description collide. Ordinal sorting keeps
            // the collision list and its hash contribution stable.
            var collisions = sourceFingerprints.Keys.Intersect(targetFingerprints.Keys, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal)
                .Select(fingerprint => new AccountSourceMergeCollision(fingerprint, sourceFingerprints[fingerprint], targetFingerprints[fingerprint])).ToArray();
            var bindingIds = bindings.Where(binding => binding.AccountId == fromAccountId).Select(binding => binding.BindingId).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // Balance ids are sorted for the hash. An absent balances file contributes no ids.
            var balanceIds = DataFileExists("account_balances.csv") ? LoadAccountBalancesFromFlatFile().Where(balance => balance.AccountId == fromAccountId).OrderBy(balance => balance.BalanceId).Select(balance => balance.BalanceId).ToArray() : Array.Empty<int>();
            var balanceDates = DataFileExists("account_balances.csv") ? LoadAccountBalancesFromFlatFile().Where(balance => balance.AccountId == fromAccountId).Select(balance => balance.AsOfDate.Date).ToArray() : Array.Empty<DateTime>();
            // Affected statement periods come from the source rows' dates and the source account's
            // balance dates.
            var periods = AccountStatementPeriodIdsAffectedByMerge(fromAccountId, toAccountId, from.Select(row => row.Date.Date), balanceDates);
            // Every list that feeds the hash has a defined order. Problems enter as "id:code"
            // pairs, so a change in either the set of rows or their problem codes changes the
            // hash.
            var hash = AccountSourceMutationPlanHash("merge", fromAccountId.ToString(CultureInfo.InvariantCulture), toAccountId.ToString(CultureInfo.InvariantCulture), string.Join(",", bindingIds), string.Join(',', balanceIds), string.Join(",", from.Select(row => row.TransactionId)), string.Join(",", to.Select(row => row.TransactionId)), string.Join(",", periods), string.Join(",", collisions.Select(collision => collision.Fingerprint)), string.Join(",", provenanceProblems.Select(item => $"{item.TransactionId}:{item.Code}")));
            return new AccountSourceMergePreview(fromAccountId, toAccountId, bindingIds, balanceIds, from.Length, to.Length, collisions, provenanceProblems, periods, collisions.Length == 0 && provenanceProblems.Length == 0, hash);
        }
        /// <summary>
        /// Works out which ledger rows tied to the binding would move to the target account from
        /// the boundary date on, without changing any data.
        /// </summary>
        public AccountSourceSplitPreview PreviewCanonicalAccountSplit(string bindingId, DateTime effectiveFrom, int targetAccountId)
        {
            // The binding id is checked with IsLowerHex against CalendarUidSecretBytes before any
            // file is read.
            if (!IsLowerHex(bindingId, CalendarUidSecretBytes)) throw new ArgumentException("A canonical account split must name a valid binding id.", nameof(bindingId));
            // The boundary must be a bare date: not the default value, of Unspecified kind, and at
            // midnight. A value carrying a 13:00 time is rejected.
            if (effectiveFrom == default || effectiveFrom.Kind != DateTimeKind.Unspecified || effectiveFrom.TimeOfDay != TimeSpan.Zero) throw new ArgumentException("A canonical account split boundary must be a normalized local ledger date.", nameof(effectiveFrom));
            if (targetAccountId <= 0) throw new ArgumentException("A canonical account split target must be positive.", nameof(targetAccountId));
            // SingleOrDefault also throws if two bindings share this id.
            var binding = ReadAccountSourceBindings().SingleOrDefault(candidate => string.Equals(candidate.BindingId, bindingId, StringComparison.Ordinal)) ?? throw new InvalidOperationException("That account source binding no longer exists.");
            // Splitting onto the account that already owns the binding is refused.
            if (binding.AccountId == targetAccountId) throw new ArgumentException("A canonical account split must name a different target account.");
            if (!LoadAccountsFromFlatFile().Any(account => account.AccountId == targetAccountId)) throw new InvalidOperationException("The canonical account split target is missing.");
            var ledger = LoadLedgerTransactionsFromFlatFile();
            var provenance = ReadAccountSourceRowProvenance();
            // Indexes provenance for every binding by transaction id. Two provenance records for
            // one transaction make ToDictionary throw.
            var byTransaction = provenance.ToDictionary(row => row.TransactionId);
            var bindingRows = provenance.Where(row => string.Equals(row.BindingId, bindingId, StringComparison.Ordinal)).OrderBy(row => row.TransactionId).ToArray();
            // Only positive transaction ids are indexed. Provenance pointing at a non-positive id
            // therefore shows up below as "missing-row".
            var byId = ledger.Where(row => row.TransactionId > 0).ToDictionary(row => row.TransactionId);
            var movable = new List<int>();
            var problems = new List<AccountSourceMutationReviewItem>();
            // Each of the binding's provenance rows gets the first check it fails: missing, owned
            // by another account, or changed since review. Only rows passing all checks and dated
            // on or after the boundary become movable. Clean earlier rows stay with the account
            // and raise no problem.
            foreach (var row in bindingRows)
            {
                if (!byId.TryGetValue(row.TransactionId, out var ledgerRow)) problems.Add(new AccountSourceMutationReviewItem(row.TransactionId, "missing-row", "The binding provenance points to a ledger row that is no longer present."));
                else if (ledgerRow.AccountId != binding.AccountId) problems.Add(new AccountSourceMutationReviewItem(ledgerRow.TransactionId, "wrong-account", "The binding row already belongs to a different canonical account."));
                else if (!string.Equals(row.ReviewedFingerprint, ReviewedSourceRowFingerprint(ledgerRow), StringComparison.Ordinal)) problems.Add(new AccountSourceMutationReviewItem(ledgerRow.TransactionId, "edited-row", "The binding row changed after its source provenance was reviewed."));
                else if (ledgerRow.Date.Date >= effectiveFrom.Date) movable.Add(ledgerRow.TransactionId);
            }
            // Rows of the binding's account at or after the boundary that have no provenance from
            // any binding are flagged. Rows whose provenance names another binding are neither
            // flagged nor moved.
            foreach (var ledgerRow in ledger.Where(row => row.AccountId == binding.AccountId && row.Date.Date >= effectiveFrom.Date && !byTransaction.ContainsKey(row.TransactionId)).OrderBy(row => row.TransactionId)) problems.Add(new AccountSourceMutationReviewItem(ledgerRow.TransactionId, "missing-provenance", "A row at or after the split boundary has no retained binding provenance."));
            // Sorted by id, then by ordinal code, so the hash input is stable.
            var sorted = problems.OrderBy(item => item.TransactionId).ThenBy(item => item.Code, StringComparer.Ordinal).ToArray();
            // Affected dates merge the movable rows' dates with the dates of the binding's source
            // transaction rows, deduplicated and ascending.
            var affectedDates = ledger.Where(row => movable.Contains(row.TransactionId)).Select(row => row.Date.Date).Concat(LoadAccountSourceTransactionRows(bindingId).Select(row => row.Date)).Distinct().OrderBy(date => date).ToArray();
            var periods = AccountStatementPeriodIdsAffectedBySplit(binding.AccountId, targetAccountId, affectedDates);
            // The boundary enters the hash as an invariant yyyy-MM-dd string, so culture settings
            // cannot change the hash.
            var hash = AccountSourceMutationPlanHash("split", bindingId, binding.AccountId.ToString(CultureInfo.InvariantCulture), targetAccountId.ToString(CultureInfo.InvariantCulture), effectiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), string.Join(",", movable), string.Join(",", periods), string.Join(",", sorted.Select(item => $"{item.TransactionId}:{item.Code}")));
            // The split is ready only when at least one row would move and there are no problems.
            // A boundary after every row yields an empty, not-ready plan.
            return new AccountSourceSplitPreview(bindingId, binding.AccountId, targetAccountId, effectiveFrom, movable, sorted, periods, movable.Count > 0 && sorted.Length == 0, hash);
        }
        /// <summary>
        /// Amounts become minor units by multiplying by 100 and truncating toward zero, so 12.345
        /// becomes 1234. A null description fingerprints as empty text. Rows sharing a fingerprint
        /// are grouped, with their ids ascending.
        /// </summary>
        private static Dictionary<string, IReadOnlyList<int>> MergeFingerprintGroups(IEnumerable<LedgerTransaction> rows, string currencyCode, string normalizationVersion)
            => rows.GroupBy(row => AccountSourceMatchPlanner.CrossSourceTransactionFingerprint(currencyCode, normalizationVersion, new AccountSourceObservedTransaction { Date = row.Date.Date, AmountMinorUnits = decimal.ToInt64(row.Amount * 100m), NormalizedDescription = row.Description ?? "" }), StringComparer.Ordinal)
                  .ToDictionary(group => group.Key, group => (IReadOnlyList<int>)group.Select(row => row.TransactionId).OrderBy(id => id).ToArray(), StringComparer.Ordinal);
        /// <summary>
        /// Each row gets at most one item: the first of missing provenance, missing binding,
        /// binding on another account, or edited row. Rows passing every check return null and are
        /// filtered out. Output follows transaction id order.
        /// </summary>
        private static AccountSourceMutationReviewItem[] ProvenanceReviewItems(IEnumerable<LedgerTransaction> rows, IReadOnlyList<AccountSourceRowProvenanceRecord> provenance, IReadOnlyList<AccountSourceBindingRecord> bindings)
        {
            var byTransaction = provenance.ToDictionary(row => row.TransactionId);
            var bindingsById = bindings.ToDictionary(row => row.BindingId, StringComparer.Ordinal);
            return rows.OrderBy(row => row.TransactionId).Select(row => {
                if (!byTransaction.TryGetValue(row.TransactionId, out var source)) return new AccountSourceMutationReviewItem(row.TransactionId, "missing-provenance", "The account row has no retained binding provenance.");
                if (!bindingsById.TryGetValue(source.BindingId, out var binding)) return new AccountSourceMutationReviewItem(row.TransactionId, "missing-binding", "The row provenance names a binding that is no longer present.");
                if (binding.AccountId != row.AccountId) return new AccountSourceMutationReviewItem(row.TransactionId, "wrong-account", "The row provenance binding belongs to a different canonical account.");
                if (!string.Equals(source.ReviewedFingerprint, ReviewedSourceRowFingerprint(row), StringComparison.Ordinal)) return new AccountSourceMutationReviewItem(row.TransactionId, "edited-row", "The account row changed after its source provenance was reviewed.");
                return null;
            }).Where(item => item != null).ToArray();
        }
        /// <summary>
        /// Hashes the contract version, the raw text of the account, ledger, balance, binding,
        /// provenance, statement registry and transaction state files, and the plan parts joined by
        /// NUL. An edit to any of those files between preview and use therefore changes the hash.
        /// </summary>
        private string AccountSourceMutationPlanHash(params string[] planParts)
            => HashCanonical(AccountSourceMutationPlanContractVersion, ReadDataTextOrBlank("accounts.csv"), ReadDataTextOrBlank("transactions.csv"), ReadDataTextOrBlank("account_balances.csv"), ReadDataTextOrBlank(OfxSourceBindingsFile), ReadDataTextOrBlank(AccountSourceBindingsFile), ReadDataTextOrBlank(AccountSourceRowProvenanceFile), ReadDataTextOrBlank(AccountStatementRegistryFile), ReadDataTextOrBlank(AccountSourceTransactionStateFile), string.Join('\0', planParts));
        /// <summary>
        /// A missing file contributes empty text, so it hashes the same as an empty file.
        /// </summary>
        private string ReadDataTextOrBlank(string fileName) => DataFileExists(fileName) ? ReadDataText(fileName) : "";
        /// <summary>
        /// Validates both tokens, then hashes a state holding only the binding id and normalization
        /// version. This gives the state hash a binding has before any events are committed.
        /// </summary>
        public static string ComputeEmptyAccountSourceTransactionStateHash(string bindingId, string normalizationVersion)
        {
            ValidateSourceTransactionBindingId(bindingId);
            ValidateSourceTransactionToken(normalizationVersion, "normalization version");
            return ComputeAccountSourceTransactionStateHash(new AccountSourceTransactionBindingState { BindingId = bindingId, NormalizationVersion = normalizationVersion });
        }

        /// <summary>
        /// Runs without the write lock and saves nothing. The state is null when the binding has no
        /// committed events yet, and the projection starts from scratch in that case.
        /// </summary>
        public AccountSourceTransactionEventPlan PreviewAccountSourceTransactionEvents(AccountSourceTransactionEventBatch batch)
        {
            ArgumentNullException.ThrowIfNull(batch);

            var registry = LoadAccountSourceTransactionStateRegistry();
            var binding = RequireAccountSourceTransactionBinding(batch);
            var state = registry.Bindings.SingleOrDefault(candidate => string.Equals(candidate.BindingId, batch.BindingId, StringComparison.Ordinal));
            return ProjectAccountSourceTransactionEvents(binding, state, batch).Plan;
        }

        /// <summary>
        /// Commits a batch only if projecting it now reproduces the plan hash the caller reviewed.
        /// </summary>
        public AccountSourceTransactionEventPlan CommitReviewedAccountSourceTransactionEvents(
            AccountSourceTransactionEventBatch batch,
            string expectedPlanHash)
        {
            // The registry is read, changed and saved under one write lock, so concurrent commits
            // cannot overwrite each other's state.
            return WithDataWriteLock(() =>
            {
                ArgumentNullException.ThrowIfNull(batch);
                // The expected hash is checked as hex of Sha256HexLength inside the lock, before
                // the registry is loaded.
                RequireHex(expectedPlanHash, Sha256HexLength, "source transaction event plan hash");

                var registry = LoadAccountSourceTransactionStateRegistry();
                var binding = RequireAccountSourceTransactionBinding(batch);
                var existingIndex = registry.Bindings.FindIndex(candidate =>
                    string.Equals(candidate.BindingId, batch.BindingId, StringComparison.Ordinal));
                var existing = existingIndex >= 0 ? registry.Bindings[existingIndex] : null;
                var batchHash = ComputeAccountSourceTransactionBatchHash(batch);

                // A retry of the last committed batch with its own plan hash returns the plan
                // rebuilt from stored state and writes nothing. Without this, a replay would be
                // projected on top of its own effects.
                if (existing != null &&
                    HashesEqual(existing.LastPlanHash, expectedPlanHash) &&
                    HashesEqual(existing.LastBatchHash, batchHash))
                {
                    return AccountSourceTransactionPlanFromCommittedState(existing);
                }

                var projection = ProjectAccountSourceTransactionEvents(binding, existing, batch);
                var plan = projection.Plan;
                // A mismatch means the data or batch changed since review. It throws before any
                // write, leaving the registry untouched.
                if (!HashesEqual(plan.PlanHash, expectedPlanHash))
                    throw new InvalidOperationException("The reviewed source transaction event plan changed before commit.");

                // These last-commit fields are what the replay check above compares against.
                var nextState = projection.State;
                nextState.LastPlanHash = plan.PlanHash;
                nextState.LastBatchHash = plan.BatchHash;
                nextState.LastBeforeStateHash = plan.BeforeStateHash;
                nextState.LastAccountId = plan.AccountId;
                if (existingIndex >= 0)
                    registry.Bindings[existingIndex] = nextState;
                else
                    registry.Bindings.Add(nextState);
                // Bindings are kept in ordinal id order so the saved registry text does not depend
                // on insertion order.
                registry.Bindings = registry.Bindings
                    .OrderBy(candidate => candidate.BindingId, StringComparer.Ordinal)
                    .ToList();

                SaveAccountSourceTransactionStateRegistry(registry);

                return plan;
            });
        }
    }
}
