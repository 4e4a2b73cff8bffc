/*
 * Keeps two CSV registries: account source bindings, keyed by BindingId and each pointing at an
 * AccountId with its source evidence, and row provenance, which ties a TransactionId and
 * SourceRowIdentity to a binding and a reviewed fingerprint. Every read checks the header, parses
 * and validates each row, and rejects duplicate keys; every write rewrites the whole file. A
 * reviewed binding is checked against its match request, then rechecked inside the data write lock
 * against the current accounts and bindings before it is stored. Provenance is handled in two
 * steps: ClassifyReviewedSourceProvenance compares a review package with the durable ledger rows
 * and existing provenance, and MaterializeReviewedSourceProvenance either throws the recorded
 * failure or stores the planned rows.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// A missing registry file yields an empty list, and a malformed one throws. With no
        /// accountId every binding is returned. Results are ordered by AccountId, then by ordinal
        /// BindingId, which is the same order the file is written in.
        /// </summary>
        public IReadOnlyList<AccountSourceBindingInfo> LoadAccountSourceBindings(int? accountId = null)
        {
            return ReadAccountSourceBindings()
                .Where(binding => !accountId.HasValue || binding.AccountId == accountId.Value)
                .Select(binding => binding.ToInfo())
                .OrderBy(binding => binding.AccountId)
                .ThenBy(binding => binding.BindingId, StringComparer.Ordinal)
                .ToArray();
        }

        public void SaveReviewedAccountSourceBinding(
            AccountSourceBindingInfo binding,
            AccountSourceMatchRequest matchRequest,
            bool explicitlyConfirmed)
        {
            ArgumentNullException.ThrowIfNull(binding);
            ArgumentNullException.ThrowIfNull(matchRequest);
            // Shape validation comes first, so a malformed binding fails before any evidence or
            // file checks run.
            AccountSourceBindingRecord record = AccountSourceBindingRecord.FromInfo(binding);
            ValidateAccountSourceBinding(record);
            // Bindings whose SourceKind is "connected" are refused on this path whatever the
            // review says.
            if (string.Equals(record.SourceKind, "connected", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Connected account sources require the reviewed authorization and source-migration boundary.");
            }
            // Ordinal comparisons make the match exact, so a Mask that differs only in letter case
            // counts as a mismatch. Any one differing field rejects the save before the lock is
            // taken.
            if (!string.Equals(binding.NormalizationVersion, matchRequest.NormalizationVersion, StringComparison.Ordinal)
                || !string.Equals(binding.SourceKind, matchRequest.Incoming.SourceKind, StringComparison.Ordinal)
                || !string.Equals(binding.ProviderKey, matchRequest.Incoming.ProviderKey, StringComparison.Ordinal)
                || !string.Equals(binding.SourceAccountKey, matchRequest.Incoming.ProviderAccountKey, StringComparison.Ordinal)
                || !string.Equals(binding.InstitutionKey, matchRequest.Incoming.InstitutionKey, StringComparison.Ordinal)
                || !string.Equals(binding.Mask, matchRequest.Incoming.Mask, StringComparison.Ordinal)
                || !string.Equals(binding.OfficialName, matchRequest.Incoming.OfficialName, StringComparison.Ordinal)
                || !string.Equals(binding.AccountType, matchRequest.Incoming.AccountType, StringComparison.Ordinal)
                || !string.Equals(binding.SourceIdentityVersion, matchRequest.Incoming.SourceIdentityVersion, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The account source binding does not match its reviewed incoming evidence.");
            }

            // The account, candidate and plan checks run again under the write lock. A destination
            // account or candidate binding that changed after the review was built is caught here,
            // not written over.
            WithDataWriteLock(() =>
            {
                if (!LoadAccountsFromFlatFile().Any(account => account.AccountId == binding.AccountId))
                {
                    throw new InvalidOperationException("The reviewed account source destination no longer exists.");
                }
                Dictionary<string, AccountSourceBindingRecord> existingBindings = ReadAccountSourceBindings()
                    .ToDictionary(candidate => candidate.BindingId, StringComparer.Ordinal);
                // Each candidate the request was built from must still exist with the same
                // AccountId, Status and static evidence. Otherwise the rebuilt plan would judge
                // bindings that are no longer on disk.
                foreach (AccountSourceMatchCandidate candidate in matchRequest.Candidates)
                {
                    if (!existingBindings.TryGetValue(candidate.BindingId, out AccountSourceBindingRecord? current)
                        || candidate.AccountId != current.AccountId
                        || !string.Equals(candidate.Status, current.Status, StringComparison.Ordinal)
                        || !AccountSourceCandidateStaticEvidenceMatches(candidate.Evidence, current))
                    {
                        throw new InvalidOperationException("The reviewed account source candidates changed before binding persistence.");
                    }
                }
                // The plan is rebuilt from the request instead of being trusted from the caller,
                // so the decision below reflects the planner's rules at write time.
                AccountSourceMatchPlan plan = AccountSourceMatchPlanner.Build(matchRequest);
                bool planRecommendsBinding = string.Equals(plan.DecisionCode, "recommended", StringComparison.Ordinal)
                    && plan.RecommendedAccountId == binding.AccountId;
                // The explicit path needs a candidate for the same account that is
                // lifecycle-eligible and has no conflict codes.
                bool explicitCandidateIsReviewed = plan.Candidates.Any(candidate =>
                    candidate.AccountId == binding.AccountId
                    && candidate.IsLifecycleEligible
                    && candidate.ConflictCodes.Count == 0);
                // The save goes through if the plan recommends this account, or if the caller
                // confirmed and a clean candidate exists. Example: DecisionCode "recommended" for
                // account 7 with binding.AccountId 9 fails the first test, so it passes only if
                // explicitlyConfirmed is true and account 9 has an eligible, conflict-free
                // candidate.
                if (!planRecommendsBinding && !(explicitlyConfirmed && explicitCandidateIsReviewed))
                {
                    throw new InvalidOperationException("The account source binding destination was not recommended or explicitly selected from its reviewed candidates.");
                }
                // The core save only inserts. Repeating an identical binding returns quietly,
                // while a different record under the same id throws.
                SaveAccountSourceBindingCore(record);
            });
        }

        public IReadOnlyList<AccountSourceRowProvenanceInfo> LoadAccountSourceRowProvenance(string bindingId)
        {
            // An id that fails the IsLowerHex check against CalendarUidSecretBytes returns an
            // empty list instead of throwing, so malformed ids never reach the file read.
            if (!IsLowerHex(bindingId, CalendarUidSecretBytes))
            {
                return Array.Empty<AccountSourceRowProvenanceInfo>();
            }
            return ReadAccountSourceRowProvenance()
                .Where(row => string.Equals(row.BindingId, bindingId, StringComparison.Ordinal))
                .Select(row => row.ToInfo())
                .OrderBy(row => row.TransactionId)
                .ToArray();
        }

        /// <summary>
        /// Insert-only store. Validation is repeated because this method can be reached without the
        /// public checks.
        /// </summary>
        private void SaveAccountSourceBindingCore(AccountSourceBindingRecord planned)
        {
            ValidateAccountSourceBinding(planned);
            List<AccountSourceBindingRecord> bindings = ReadAccountSourceBindings();
            AccountSourceBindingRecord[] sameId = bindings.Where(binding => string.Equals(binding.BindingId, planned.BindingId, StringComparison.Ordinal)).ToArray();
            if (sameId.Length != 0)
            {
                // Records compare by value, so this only matches a fully identical record,
                // timestamps and status included. That lets a retried save succeed without
                // rewriting the file.
                if (sameId.Length == 1 && sameId[0] == planned)
                {
                    return;
                }
                throw new InvalidOperationException("The reviewed account source binding id already names different source evidence.");
            }
            bindings.Add(planned);
            RewriteAccountSourceBindings(bindings);
        }

        /// <summary>
        /// Same-id conflicts are settled in this order: insert when new, no-op when identical,
        /// in-place replace when SameAccountSourceBindingIdentity holds, otherwise throw.
        /// </summary>
        private void UpsertAccountSourceBindingCore(AccountSourceBindingRecord planned)
        {
            ValidateAccountSourceBinding(planned);
            List<AccountSourceBindingRecord> bindings = ReadAccountSourceBindings();
            (AccountSourceBindingRecord Binding, int Index)[] sameId = bindings
                .Select((binding, index) => (Binding: binding, Index: index))
                .Where(item => string.Equals(item.Binding.BindingId, planned.BindingId, StringComparison.Ordinal))
                .ToArray();
            // More than one match cannot come from a valid file, since the reader rejects
            // duplicate ids, but it still falls to the throwing branch.
            if (sameId.Length == 0)
            {
                bindings.Add(planned);
            }
            else if (sameId.Length == 1 && sameId[0].Binding == planned)
            {
                return;
            }
            else if (sameId.Length == 1 && SameAccountSourceBindingIdentity(sameId[0].Binding, planned))
            {
                // The stored index lets the new record take the old one's slot. The rewrite
                // re-sorts the file anyway.
                bindings[sameId[0].Index] = planned;
            }
            else
            {
                throw new InvalidOperationException("The reviewed account source binding id already names different source identity.");
            }
            RewriteAccountSourceBindings(bindings);
        }

        /// <summary>
        /// Returns true only when an exactly equal record was removed and the file rewritten. A
        /// missing file or a record that differs in any field leaves the file untouched and returns
        /// false.
        /// </summary>
        private bool RemoveExactAccountSourceBindingCore(AccountSourceBindingRecord expected)
        {
            if (!DataFileExists(AccountSourceBindingsFile))
            {
                return false;
            }
            List<AccountSourceBindingRecord> bindings = ReadAccountSourceBindings();
            if (!bindings.Remove(expected))
            {
                return false;
            }
            RewriteAccountSourceBindings(bindings);
            return true;
        }

        /// <summary>
        /// Moves every binding from one account to another. The file is rewritten only when at
        /// least one binding matched, and a missing file means nothing to move.
        /// </summary>
        private void RepointAccountSourceBindings(int fromAccountId, int toAccountId)
        {
            if (!DataFileExists(AccountSourceBindingsFile))
            {
                return;
            }
            List<AccountSourceBindingRecord> bindings = ReadAccountSourceBindings();
            bool changed = false;
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].AccountId == fromAccountId)
                {
                    bindings[i] = bindings[i] with { AccountId = toAccountId };
                    changed = true;
                }
            }
            if (changed)
            {
                RewriteAccountSourceBindings(bindings);
            }
        }

        private void SaveAccountSourceRowProvenanceCore(IEnumerable<AccountSourceRowProvenanceRecord> planned)
        {
            // The input is materialized once so that validation, the distinctness checks and the
            // merge all see the same rows.
            AccountSourceRowProvenanceRecord[] rows = planned.ToArray();
            if (rows.Length == 0)
            {
                return;
            }
            foreach (AccountSourceRowProvenanceRecord row in rows)
            {
                ValidateAccountSourceRowProvenance(row);
            }
            // The batch must be distinct on both keys by itself. That also means rows added
            // earlier in the loop below cannot collide with later additions.
            if (rows.Select(row => row.TransactionId).Distinct().Count() != rows.Length
                || rows.Select(row => row.SourceRowIdentity).Distinct(StringComparer.Ordinal).Count() != rows.Length)
            {
                throw new InvalidDataException("Reviewed account source provenance must name distinct transactions and row identities.");
            }
            List<AccountSourceRowProvenanceRecord> durableRows = ReadAccountSourceRowProvenance();
            foreach (AccountSourceRowProvenanceRecord addition in rows)
            {
                // An existing row conflicts if it shares either key. Example: stored (5, "r1")
                // against addition (5, "r2") gives one match that is not equal, so it throws.
                // Stored (5, "r1") and (6, "r2") against (5, "r2") gives two matches and also
                // throws.
                AccountSourceRowProvenanceRecord[] sameIdentity = durableRows
                    .Where(row => row.TransactionId == addition.TransactionId || string.Equals(row.SourceRowIdentity, addition.SourceRowIdentity, StringComparison.Ordinal))
                    .ToArray();
                if (sameIdentity.Length != 0)
                {
                    if (sameIdentity.Length != 1 || sameIdentity[0] != addition)
                    {
                        throw new InvalidOperationException("A reviewed transaction now names different account source provenance.");
                    }
                    // An exact duplicate is skipped, which keeps repeated materialization
                    // idempotent.
                    continue;
                }
                durableRows.Add(addition);
            }
            // The file is rewritten whenever the batch was non-empty, even if every row was an
            // exact duplicate.
            RewriteAccountSourceRowProvenance(durableRows);
        }

        private void RemoveAccountSourceRowProvenanceCore(IEnumerable<int> transactionIds)
        {
            if (!DataFileExists(AccountSourceRowProvenanceFile))
            {
                return;
            }
            // Duplicate ids collapse in the set. An empty set, like a missing file, returns before
            // any read.
            HashSet<int> ids = transactionIds.ToHashSet();
            if (ids.Count == 0)
            {
                return;
            }
            List<AccountSourceRowProvenanceRecord> durableRows = ReadAccountSourceRowProvenance();
            // The file is only rewritten when at least one row was actually removed.
            if (durableRows.RemoveAll(row => ids.Contains(row.TransactionId)) > 0)
            {
                RewriteAccountSourceRowProvenance(durableRows);
            }
        }

        private ImportReviewProvenanceEvidence ClassifyReviewedSourceProvenance(
            ImportReviewPackage package,
            IReadOnlyList<LedgerTransaction> durableRows)
        {
            // ToDictionary throws if two source accounts share a ref, and the indexer below throws
            // if a mutation names an unknown ref.
            Dictionary<string, ImportReviewSourceAccount> sourcesByRef = package.SourceAccounts
                .ToDictionary(source => source.SourceAccountRef, StringComparer.Ordinal);
            // Only mutations whose source account has a non-empty BindingId get provenance.
            // Ordinal sorting by SourceRowIdentity keeps the planned list in a stable order.
            ImportReviewTransactionMutation[] sourceMutations = package.TransactionMutations
                .Where(mutation => !string.IsNullOrEmpty(sourcesByRef[mutation.SourceAccountRef].BindingId))
                .OrderBy(mutation => mutation.SourceRowIdentity, StringComparer.Ordinal)
                .ToArray();
            List<AccountSourceRowProvenanceRecord> durableProvenance = ReadAccountSourceRowProvenance();
            List<AccountSourceRowProvenanceRecord> planned = new(sourceMutations.Length);
            HashSet<string> exactSourceRowIdentities = new(StringComparer.Ordinal);
            foreach (ImportReviewTransactionMutation mutation in sourceMutations)
            {
                string bindingId = sourcesByRef[mutation.SourceAccountRef].BindingId;
                LedgerTransaction[] durableRowsForIdentity = durableRows
                    .Where(row => string.Equals(row.SourceRowIdentity, mutation.SourceRowIdentity, StringComparison.Ordinal))
                    .ToArray();
                AccountSourceRowProvenanceRecord[] provenanceForIdentity = durableProvenance
                    .Where(row => string.Equals(row.SourceRowIdentity, mutation.SourceRowIdentity, StringComparison.Ordinal))
                    .ToArray();
                // A reviewed row with no ledger row is skipped, since nothing was written for it.
                // Provenance that already names that row, though, means the registries disagree,
                // and the whole classification stops.
                if (durableRowsForIdentity.Length == 0)
                {
                    if (provenanceForIdentity.Length != 0)
                    {
                        return ImportReviewProvenanceEvidence.Inconsistent(
                            sourceMutations.Length,
                            "Account source provenance exists without its reviewed ledger row. The pending receipt and package were preserved for recovery.");
                    }
                    continue;
                }
                // Provenance needs exactly one positive TransactionId. Duplicate ledger rows, or a
                // row without an assigned id, make the result inconsistent.
                if (durableRowsForIdentity.Length != 1 || durableRowsForIdentity[0].TransactionId <= 0)
                {
                    return ImportReviewProvenanceEvidence.Inconsistent(
                        sourceMutations.Length,
                        "A reviewed source row does not resolve to one durable transaction for provenance. The pending receipt and package were preserved for recovery.");
                }
                AccountSourceRowProvenanceRecord expected = new(
                    durableRowsForIdentity[0].TransactionId,
                    mutation.SourceRowIdentity,
                    bindingId,
                    ReviewedSourceRowFingerprint(durableRowsForIdentity[0]));
                // Every resolved row is planned, including rows already stored exactly. Those are
                // recorded as exact identities so the materialize step can filter them out.
                planned.Add(expected);
                AccountSourceRowProvenanceRecord[] sameIdentity = durableProvenance
                    .Where(row => row.TransactionId == expected.TransactionId
                        || string.Equals(row.SourceRowIdentity, expected.SourceRowIdentity, StringComparison.Ordinal))
                    .ToArray();
                if (sameIdentity.Length != 0)
                {
                    // As in the save core, a stored row sharing either key must equal the expected
                    // record, fingerprint included. Otherwise the first such conflict ends the
                    // loop with an inconsistent result.
                    if (sameIdentity.Length != 1 || sameIdentity[0] != expected)
                    {
                        return ImportReviewProvenanceEvidence.Inconsistent(
                            sourceMutations.Length,
                            "A reviewed transaction now names different account source provenance. The pending receipt and package were preserved for recovery.");
                    }
                    exactSourceRowIdentities.Add(expected.SourceRowIdentity);
                }
            }
            // An empty failure message marks success. MaterializeReviewedSourceProvenance tests
            // its length.
            return new ImportReviewProvenanceEvidence(sourceMutations.Length, planned, exactSourceRowIdentities, string.Empty);
        }

        private void MaterializeReviewedSourceProvenance(ImportReviewProvenanceEvidence evidence)
        {
            if (evidence.FailureMessage.Length > 0)
            {
                throw new InvalidOperationException(evidence.FailureMessage);
            }
            // Only rows not already stored exactly are passed on. The save core still rechecks
            // them against the file as it is now.
            SaveAccountSourceRowProvenanceCore(evidence.Planned.Where(row => !evidence.ExactSourceRowIdentities.Contains(row.SourceRowIdentity)));
        }

        private List<AccountSourceBindingRecord> ReadAccountSourceBindings()
        {
            if (!DataFileExists(AccountSourceBindingsFile))
            {
                return new List<AccountSourceBindingRecord>();
            }

            RequireAccountSourceRegistryHeader(
                AccountSourceBindingsFile,
                AccountSourceBindingsHeader,
                "The account source binding registry is malformed. Restore it from backup before importing another source.");
            List<AccountSourceBindingRecord> bindings = new();
            foreach (var row in ReadCsv(AccountSourceBindingsFile))
            {
                // Missing columns read as empty strings, so a missing AccountId or required
                // timestamp fails parsing here. LastSuccessUtc goes through the optional parser.
                if (!int.TryParse(row.GetValueOrDefault("AccountId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int accountId)
                    || !TryParseCanonicalUtc(row.GetValueOrDefault("FirstSeenUtc", ""), out DateTime firstSeenUtc)
                    || !TryParseCanonicalUtc(row.GetValueOrDefault("LastSeenUtc", ""), out DateTime lastSeenUtc)
                    || !TryParseOptionalCanonicalUtc(row.GetValueOrDefault("LastSuccessUtc", ""), out DateTime? lastSuccessUtc))
                {
                    throw new AccountSourceBindingRegistryException("The account source binding registry is malformed. Restore it from backup before importing another source.");
                }
                AccountSourceBindingRecord binding = new(
                    row.GetValueOrDefault("BindingId", ""),
                    accountId,
                    row.GetValueOrDefault("SourceKind", ""),
                    row.GetValueOrDefault("ProviderKey", ""),
                    row.GetValueOrDefault("InstitutionKey", ""),
                    row.GetValueOrDefault("ConnectionKey", ""),
                    row.GetValueOrDefault("SourceAccountKey", ""),
                    row.GetValueOrDefault("Mask", ""),
                    row.GetValueOrDefault("OfficialName", ""),
                    row.GetValueOrDefault("AccountType", ""),
                    firstSeenUtc,
                    lastSeenUtc,
                    lastSuccessUtc,
                    row.GetValueOrDefault("Status", ""),
                    row.GetValueOrDefault("SourceIdentityVersion", ""),
                    row.GetValueOrDefault("NormalizationVersion", ""));
                try
                {
                    ValidateAccountSourceBinding(binding);
                }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
                {
                    throw new AccountSourceBindingRegistryException(
                        "The account source binding registry is malformed. Restore it from backup before importing another source.",
                        ex);
                }
                bindings.Add(binding);
            }
            // Ordinal duplicate BindingIds make the whole file invalid instead of one copy
            // winning.
            if (bindings.Select(binding => binding.BindingId).Distinct(StringComparer.Ordinal).Count() != bindings.Count)
            {
                throw new AccountSourceBindingRegistryException("The account source binding registry is malformed. Restore it from backup before importing another source.");
            }
            return bindings;
        }

        private List<AccountSourceRowProvenanceRecord> ReadAccountSourceRowProvenance()
        {
            if (!DataFileExists(AccountSourceRowProvenanceFile))
            {
                return new List<AccountSourceRowProvenanceRecord>();
            }

            RequireAccountSourceRegistryHeader(
                AccountSourceRowProvenanceFile,
                AccountSourceRowProvenanceHeader,
                "The account source row provenance registry is malformed. Restore it from backup before changing source identities.");
            List<AccountSourceRowProvenanceRecord> rows = new();
            foreach (var row in ReadCsv(AccountSourceRowProvenanceFile))
            {
                if (!int.TryParse(row.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int transactionId))
                {
                    throw new AccountSourceBindingRegistryException("The account source row provenance registry is malformed. Restore it from backup before changing source identities.");
                }
                AccountSourceRowProvenanceRecord record = new(
                    transactionId,
                    row.GetValueOrDefault("SourceRowIdentity", ""),
                    row.GetValueOrDefault("BindingId", ""),
                    row.GetValueOrDefault("ReviewedFingerprint", ""));
                try
                {
                    ValidateAccountSourceRowProvenance(record);
                }
                catch (InvalidDataException ex)
                {
                    throw new AccountSourceBindingRegistryException("The account source row provenance registry is malformed. Restore it from backup before changing source identities.", ex);
                }
                rows.Add(record);
            }
            // Both TransactionId and SourceRowIdentity must be unique across the file, matching
            // the rule the save core enforces on writes.
            if (rows.Select(row => row.TransactionId).Distinct().Count() != rows.Count
                || rows.Select(row => row.SourceRowIdentity).Distinct(StringComparer.Ordinal).Count() != rows.Count)
            {
                throw new AccountSourceBindingRegistryException("The account source row provenance registry is malformed. Restore it from backup before changing source identities.");
            }
            return rows;
        }

        private void RewriteAccountSourceBindings(IEnumerable<AccountSourceBindingRecord> bindings)
        {
            // The full text is built first and then written in a single WriteDataText call for the
            // file.
            WriteDataText(AccountSourceBindingsFile, AccountSourceBindingsText(bindings));
        }

        private static string AccountSourceBindingsText(IEnumerable<AccountSourceBindingRecord> bindings)
        {
            StringWriter text = new(CultureInfo.InvariantCulture);
            text.WriteLine(AccountSourceBindingsHeader);
            // Sorting here makes the file contents independent of list order. After a Repoint or
            // an Upsert the rows land in AccountId, then ordinal BindingId order.
            foreach (AccountSourceBindingRecord binding in bindings
                .OrderBy(value => value.AccountId)
                .ThenBy(value => value.BindingId, StringComparer.Ordinal))
            {
                // Values go out in this fixed order, which has to line up with
                // AccountSourceBindingsHeader because the reader looks fields up by column name.
                // Timestamps use CanonicalUtc to match the canonical parser, and a null
                // LastSuccessUtc is written as an empty field.
                WriteCsvRow(text,
                    binding.BindingId,
                    binding.AccountId.ToString(CultureInfo.InvariantCulture),
                    binding.SourceKind,
                    binding.ProviderKey,
                    binding.InstitutionKey,
                    binding.ConnectionKey,
                    binding.SourceAccountKey,
                    binding.Mask,
                    binding.OfficialName,
                    binding.AccountType,
                    CanonicalUtc(binding.FirstSeenUtc),
                    CanonicalUtc(binding.LastSeenUtc),
                    binding.LastSuccessUtc.HasValue ? CanonicalUtc(binding.LastSuccessUtc.Value) : "",
                    binding.Status,
                    binding.SourceIdentityVersion,
                    binding.NormalizationVersion);
            }
            return text.ToString();
        }
    }
}
