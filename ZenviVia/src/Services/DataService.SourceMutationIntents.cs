/*
 * Prepares, stores, checks and replays sealed change plans that move account source data between
 * two accounts, working on flat data files. A split plan is built from the current file contents,
 * and each affected file is recorded with a before hash, an after hash and its full after text.
 * Files whose text would not change are left out. On save, the plan is wrapped in an envelope
 * carrying a SHA-256 of the plan's JSON, and on load that hash and the file path are both checked
 * again. Replay writes each file still in its before state, confirms that every file reached its
 * after hash, and only then rewrites the plan as committed with its stored texts cleared.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ZenviVia;
using ZenviVia.FinanceCore;
#pragma warning disable CA1416
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// Sealing the complete split file set lets a current build recover
        /// every partial write deterministically without consulting timing.
        private AccountSourceMutationIntent BuildSplitIntent(AccountSourceSplitPreview preview)
        {
            // Single throws unless exactly one loaded account has the target id, so a missing or
            // duplicated target account stops the split before anything else is read.
            var targetAccount = LoadAccountsFromFlatFile().Single(account => account.AccountId == preview.TargetAccountId);
            var movedIdSet = preview.MovableTransactionIds.ToHashSet();
            // The raw text is read before the rows are parsed, so the before hash describes the
            // file as it currently stands rather than a re-rendered copy.
            var beforeTransactions = ReadDataTextOrBlank("transactions.csv");
            var transactionRows = ReadCsv("transactions.csv");
            var movedRows = 0;
            foreach (var row in transactionRows)
            {
                // A row moves only if its TransactionId parses as an invariant integer and is in
                // the reviewed set. Because rows are edited in place, transactionRows becomes the
                // after state that is rendered below.
                if (int.TryParse(row.GetValueOrDefault("TransactionId", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && movedIdSet.Contains(id))
                {
                    row["AccountId"] = preview.TargetAccountId.ToString(CultureInfo.InvariantCulture);
                    row["AccountName"] = targetAccount.AccountName;
                    movedRows++;
                }
            }
            // The generic binding must still exist and still belong to FromAccountId; otherwise
            // the reviewed preview no longer describes the data.
            var bindings = ReadAccountSourceBindings();
            var bindingIndex = bindings.FindIndex(binding => string.Equals(binding.BindingId, preview.BindingId, StringComparison.Ordinal));
            if (bindingIndex < 0 || bindings[bindingIndex].AccountId != preview.FromAccountId) throw new InvalidOperationException("The reviewed split binding changed before apply.");
            // This keeps the pre-split record, whose AccountId is still FromAccountId. The legacy
            // OFX comparison below uses it as its reference.
            var binding = bindings[bindingIndex];
            // The record is copied with the new owner and put back into its slot, so bindings now
            // holds the after state while binding keeps the original.
            bindings[bindingIndex] = binding with { AccountId = preview.TargetAccountId };
            var beforeOfxBindings = ReadDataTextOrBlank(OfxSourceBindingsFile);
            var ofxBindings = ReadOfxSourceBindings();
            for (int i = 0; i < ofxBindings.Count; i++)
            {
                if (string.Equals(ofxBindings[i].BindingId, preview.BindingId, StringComparison.Ordinal))
                {
                    // Every legacy OFX entry with the same BindingId must match the original
                    // generic binding on account, source account key and institution key. Each
                    // matching entry is then retargeted.
                    if (ofxBindings[i].AccountId != binding.AccountId ||
                        !string.Equals(ofxBindings[i].SourceAccountKey, binding.SourceAccountKey, StringComparison.Ordinal) ||
                        !string.Equals(ofxBindings[i].InstitutionKey, binding.InstitutionKey, StringComparison.Ordinal))
                        throw new InvalidOperationException("The reviewed generic and legacy OFX source bindings no longer agree.");
                    ofxBindings[i] = ofxBindings[i] with { AccountId = preview.TargetAccountId };
                }
            }
            // The count check runs after the scan. For example, a preview listing three ids when
            // only two matching rows remain gives 2 != 3 and throws. Extra rows carrying a
            // reviewed id also raise the count and fail the check.
            if (movedRows != preview.MovableTransactionIds.Count) throw new InvalidOperationException("The reviewed split rows changed before apply.");
            var beforeStatementRegistry = ReadDataTextOrBlank(AccountStatementRegistryFile);
            var afterStatementRegistry = AccountStatementRegistryAfterSplit(preview.AffectedStatementPeriodIds);
            // The currency and normalization version are blank, there are no balance ids and the
            // moved balance count is zero. The validator requires all of these for a split. If the
            // legacy OFX file is absent, its after text equals its before text, so
            // BuildMutationFileStates drops it.
            return NewAccountSourceMutationIntent("split", preview.PlanHash, preview.FromAccountId, preview.TargetAccountId, preview.BindingId, preview.EffectiveFrom, "", "", [preview.BindingId], [], preview.MovableTransactionIds, movedRows, 0, BuildMutationFileStates(
                (AccountSourceBindingsFile, ReadDataTextOrBlank(AccountSourceBindingsFile), AccountSourceBindingsText(bindings)),
                (OfxSourceBindingsFile, beforeOfxBindings, DataFileExists(OfxSourceBindingsFile) ? OfxSourceBindingsText(ofxBindings) : beforeOfxBindings),
                ("transactions.csv", beforeTransactions, TransactionsCsvText(transactionRows)),
                (AccountStatementRegistryFile, beforeStatementRegistry, afterStatementRegistry)));
        }

        /// <summary>
        /// Every new plan starts as pending with schema version 1 and a UTC PreparedAtUtc, which
        /// the validator requires. The id lists are copied with ToList, so later changes to the
        /// caller's lists do not reach the plan.
        /// </summary>
        private static AccountSourceMutationIntent NewAccountSourceMutationIntent(string operation, string planHash, int fromAccountId, int targetAccountId, string bindingId, DateTime? effectiveFrom, string currencyCode, string normalizationVersion, IReadOnlyList<string> bindingIds, IReadOnlyList<int> balanceIds, IReadOnlyList<int> transactionIds, int movedTransactionCount, int movedBalanceCount, IReadOnlyList<AccountSourceMutationFileState> files) =>
            new()
            {
                SchemaVersion = 1,
                ContractVersion = AccountSourceMutationIntentContractVersion,
                State = "pending",
                Operation = operation,
                PlanHash = planHash,
                FromAccountId = fromAccountId,
                TargetAccountId = targetAccountId,
                BindingId = bindingId,
                EffectiveFrom = effectiveFrom,
                CurrencyCode = currencyCode,
                NormalizationVersion = normalizationVersion,
                BindingIds = bindingIds.ToList(),
                BalanceIds = balanceIds.ToList(),
                TransactionIds = transactionIds.ToList(),
                MovedTransactionCount = movedTransactionCount,
                MovedBalanceCount = movedBalanceCount,
                PreparedAtUtc = DateTime.UtcNow,
                Files = files.ToList()
            };

        /// <summary>
        /// Only candidates whose before and after texts differ by ordinal comparison are kept. If
        /// four files are offered and one is unchanged, three states result. Because the validator
        /// demands one to six files, a plan that changes nothing cannot be saved.
        /// </summary>
        private IReadOnlyList<AccountSourceMutationFileState> BuildMutationFileStates(params (string FileName, string Before, string After)[] candidates) =>
            candidates.Where(candidate => !string.Equals(candidate.Before, candidate.After, StringComparison.Ordinal)).Select(candidate =>
                new AccountSourceMutationFileState
                {
                    FileName = candidate.FileName,
                    BeforeHash = AccountSourceMutationFileHash(candidate.FileName, candidate.Before),
                    AfterHash = AccountSourceMutationFileHash(candidate.FileName, candidate.After),
                    AfterText = candidate.After
                }).ToArray();

        /// The sealed intent is authoritative once it exists. Normal loads use
        /// this idempotent recovery path before exposing accounts or evidence.
        private AccountSourceMutationResult ReplayAccountSourceMutationIntent(AccountSourceMutationIntent intent)
        {
            // The plan is validated before any file is touched, so a malformed pending plan never
            // writes.
            ValidateAccountSourceMutationIntent(intent);
            if (intent.State == "committed")
            {
                // A committed plan writes nothing. It only confirms that every recorded file still
                // hashes to its after state, which makes the committed record serve as evidence
                // against later edits.
                if (intent.Files.Any(file => !HashesEqual(AccountSourceMutationFileHash(file.FileName, ReadDataTextOrBlank(file.FileName)), file.AfterHash)))
                    throw new InvalidOperationException("The committed account source mutation evidence changed after completion.");
                return AccountSourceMutationResultFor(intent);
            }

            // The current account ids plus both ids named by the plan are passed to
            // RaiseAccountIdHighWater before any file is rewritten.
            RaiseAccountIdHighWater(LoadAccountsFromFlatFile().Select(account => account.AccountId).Append(intent.FromAccountId).Append(intent.TargetAccountId));
            foreach (var file in intent.Files)
            {
                var currentHash = AccountSourceMutationFileHash(file.FileName, ReadDataTextOrBlank(file.FileName));
                // A file already in its after state is skipped. This makes replay idempotent after
                // an interruption between file writes.
                if (HashesEqual(currentHash, file.AfterHash)) continue;
                // A file matching neither hash was changed by something else. A dedicated
                // exception is thrown, and the plan file is left where it is.
                if (!HashesEqual(currentHash, file.BeforeHash))
                    throw new AccountSourceMutationFileChangedException("The pending account source mutation found a changed " + file.FileName + ". Its sealed intent was preserved for recovery.");
                WriteDataText(file.FileName, file.AfterText);
                // The checkpoint name is derived from the file name; for example, transactions.csv
                // gives "after-transactions-write".
                AccountSourceMutationCheckpoint?.Invoke("after-" + Path.GetFileNameWithoutExtension(file.FileName) + "-write");
            }
            // A second pass re-reads every file, so the plan is marked committed only when all of
            // its after states can be read back.
            foreach (var file in intent.Files)
            {
                if (!HashesEqual(AccountSourceMutationFileHash(file.FileName, ReadDataTextOrBlank(file.FileName)), file.AfterHash))
                    throw new InvalidOperationException("The pending account source mutation did not durably reach its sealed after-state.");
            }
            if (intent.State == "pending")
            {
                // The files are written before the plan is marked committed. An interruption
                // before the save leaves a pending plan whose replay skips every file. AfterText
                // is cleared because the validator forbids stored text on committed plans.
                intent.State = "committed"; intent.CommittedAtUtc = DateTime.UtcNow;
                foreach (var file in intent.Files) file.AfterText = "";
                // The plan path comes from the plan hash, so this save replaces the pending plan
                // file.
                SaveAccountSourceMutationIntent(intent);
                AccountSourceMutationCheckpoint?.Invoke("after-committed-intent");
            }
            // The transaction cache is cleared so later reads see the rewritten files.
            _txCache.Invalidate();
            return AccountSourceMutationResultFor(intent);
        }

        private static AccountSourceMutationResult AccountSourceMutationResultFor(AccountSourceMutationIntent intent) =>
            new(intent.Operation, intent.PlanHash, intent.FromAccountId, intent.TargetAccountId, intent.BindingId, intent.TransactionIds, intent.BalanceIds, intent.MovedTransactionCount, intent.MovedBalanceCount, intent.State);

        /// A backup can contain procedural provenance without any existing
        /// account row. Ordinary restore therefore consults the evidence that
        /// will be imported instead of the pre-restore database.
        public bool AccountMergeRequiresSealedPlan(int fromAccountId, int toAccountId) =>
            HasReviewedAccountSourceEvidenceForMerge(fromAccountId, toAccountId);

        private bool HasReviewedAccountSourceEvidenceForMerge(int fromAccountId, int toAccountId)
        {
            // Any generic binding owned by either account is enough to require a sealed plan.
            if (ReadAccountSourceBindings().Any(binding => binding.AccountId == fromAccountId || binding.AccountId == toAccountId))
                return true;
            // The ledger is loaded only when provenance rows exist. The result is then true if any
            // reviewed transaction currently sits on either account.
            var reviewedTransactionIds = ReadAccountSourceRowProvenance().Select(row => row.TransactionId).ToHashSet();
            return reviewedTransactionIds.Count > 0 && LoadLedgerTransactionsFromFlatFile().Any(row =>
                reviewedTransactionIds.Contains(row.TransactionId) &&
                row.AccountId is var accountId && (accountId == fromAccountId || accountId == toAccountId));
        }

        private void SaveAccountSourceMutationIntent(AccountSourceMutationIntent intent)
        {
            ValidateAccountSourceMutationIntent(intent);
            var json = JsonSerializer.Serialize(intent, ImportReviewPackageJsonContext.Default.AccountSourceMutationIntent);
            // The limit is applied to the UTF-8 byte length of the plan JSON before the envelope
            // is built.
            if (Encoding.UTF8.GetByteCount(json) > 33554432)
                throw new InvalidOperationException("The account source mutation intent exceeds its bounded size.");
            var envelope = new AccountSourceMutationIntentEnvelope
            {
                IntentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))),
                Intent = intent
            };
            WriteDataText(AccountSourceMutationIntentFile(intent.PlanHash), JsonSerializer.Serialize(envelope, ImportReviewPackageJsonContext.Default.AccountSourceMutationIntentEnvelope));
        }

        private AccountSourceMutationIntent TryLoadAccountSourceMutationIntent(string planHash)
        {
            var path = AccountSourceMutationIntentFile(planHash);
            // Returns null when no plan is stored for this plan hash.
            return DataFileExists(path) ? LoadAccountSourceMutationIntent(path) : null;
        }

        private AccountSourceMutationIntent LoadAccountSourceMutationIntent(string path)
        {
            // The stored length is checked before reading. This limit is 4096 bytes larger than
            // the save limit, which leaves room for the envelope around the plan.
            if (DataFileStoredLength(path) > 33558528L)
                throw new InvalidDataException("The stored account source mutation intent exceeds its bounded size.");
            AccountSourceMutationIntentEnvelope envelope;
            // Malformed JSON, unsupported content and a null envelope all become
            // InvalidDataException, so callers handle a single failure type.
            try { envelope = JsonSerializer.Deserialize(ReadDataText(path), ImportReviewPackageJsonContext.Default.AccountSourceMutationIntentEnvelope) ?? throw new JsonException("Missing mutation intent envelope."); }
            catch (Exception error) when (error is JsonException or NotSupportedException) { throw new InvalidDataException("The stored account source mutation intent is malformed.", error); }
            ValidateAccountSourceMutationIntent(envelope.Intent);
            // The parsed plan is serialized again and hashed, so editing any field in the stored
            // file breaks the match with IntentHash.
            var json = JsonSerializer.Serialize(envelope.Intent, ImportReviewPackageJsonContext.Default.AccountSourceMutationIntent);
            if (!HashesEqual(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))), envelope.IntentHash))
                throw new InvalidDataException("The stored account source mutation intent hash is invalid.");
            // The plan must sit at the path its own plan hash produces. A copy stored under
            // another name, or with upper-case letters in the name, is rejected because the
            // expected path is lower-cased.
            if (!string.Equals(path, AccountSourceMutationIntentFile(envelope.Intent.PlanHash), StringComparison.Ordinal))
                throw new InvalidDataException("The stored account source mutation intent path is invalid.");
            return envelope.Intent;
        }

        private void ValidateAccountSourceMutationIntent(AccountSourceMutationIntent intent)
        {
            // A plan is pending exactly when it has no CommittedAtUtc. Both timestamps must have
            // UTC kind, and the two account ids must be positive and different.
            bool structuralIdentity = intent.SchemaVersion == 1 && string.Equals(intent.ContractVersion, AccountSourceMutationIntentContractVersion, StringComparison.Ordinal) &&
                intent.State is "pending" or "committed" && intent.Operation is "merge" or "split" && intent.FromAccountId > 0 && intent.TargetAccountId > 0 &&
                intent.FromAccountId != intent.TargetAccountId && intent.PreparedAtUtc != default && intent.PreparedAtUtc.Kind == DateTimeKind.Utc &&
                (intent.State == "committed") == intent.CommittedAtUtc.HasValue && (!intent.CommittedAtUtc.HasValue || intent.CommittedAtUtc.Value.Kind == DateTimeKind.Utc);
            if (!structuralIdentity) throw new InvalidDataException("The account source mutation intent identity is invalid.");
            RequireHex(intent.PlanHash, Sha256HexLength, "account source mutation plan hash");
            // A merge carries no binding id or effective date but needs a currency and a
            // normalization version. A split is the reverse, and its effective date must be a
            // non-default midnight value of Unspecified kind.
            if (intent.Operation == "merge")
            {
                if (intent.BindingId.Length != 0 || intent.EffectiveFrom.HasValue || string.IsNullOrWhiteSpace(intent.CurrencyCode) || string.IsNullOrWhiteSpace(intent.NormalizationVersion))
                    throw new InvalidDataException("The account source merge intent is malformed.");
            }
            else if (!IsLowerHex(intent.BindingId, CalendarUidSecretBytes) || intent.EffectiveFrom is not { Kind: DateTimeKind.Unspecified } effective || effective == default || effective.TimeOfDay != TimeSpan.Zero ||
                     intent.CurrencyCode.Length != 0 || intent.NormalizationVersion.Length != 0)
                throw new InvalidDataException("The account source split intent is malformed.");
            // The lists must be present, and there must be one to six files. The ids must be
            // positive and unique; for example, TransactionIds [5, 5] fails the distinct check.
            // Each moved count must equal its list length.
            if (intent.BindingIds is null || intent.BalanceIds is null || intent.TransactionIds is null || intent.Files is null || intent.Files.Count is < 1 or > 6 ||
                intent.BindingIds.Any(bindingId => !IsLowerHex(bindingId, CalendarUidSecretBytes)) || intent.BindingIds.Distinct(StringComparer.Ordinal).Count() != intent.BindingIds.Count ||
                intent.BalanceIds.Any(id => id <= 0) || intent.BalanceIds.Distinct().Count() != intent.BalanceIds.Count ||
                intent.TransactionIds.Any(id => id <= 0) || intent.TransactionIds.Distinct().Count() != intent.TransactionIds.Count ||
                intent.MovedTransactionCount != intent.TransactionIds.Count || intent.MovedBalanceCount != intent.BalanceIds.Count)
                throw new InvalidDataException("The account source mutation intent row evidence is invalid.");
            var allowedFiles = new HashSet<string>(StringComparer.Ordinal) {
                "accounts.csv", "transactions.csv", "account_balances.csv",
                AccountSourceBindingsFile, OfxSourceBindingsFile, AccountStatementRegistryFile };
            // Null entries and repeated file names are rejected, so each file has at most one
            // recorded state.
            if (intent.Files.Any(file => file is null) || intent.Files.Select(file => file.FileName).Distinct(StringComparer.Ordinal).Count() != intent.Files.Count)
                throw new InvalidDataException("The account source mutation intent file set is invalid.");
            foreach (var file in intent.Files)
            {
                // A pending plan must carry after text that hashes to AfterHash, so replay can
                // write it. A committed plan must carry none.
                if (!allowedFiles.Contains(file.FileName) || !IsHex(file.BeforeHash, Sha256HexLength) || !IsHex(file.AfterHash, Sha256HexLength) ||
                    (intent.State == "pending" && !HashesEqual(file.AfterHash, AccountSourceMutationFileHash(file.FileName, file.AfterText))) ||
                    (intent.State == "committed" && file.AfterText.Length != 0))
                    throw new InvalidDataException("The account source mutation intent file evidence is invalid.");
            }
        }

        /// A SHA collision or stale direct JSON write must not be treated as
        /// the same operation; only complete identity agreement is idempotent.
        private static void EnsureMergeIntentMatches(AccountSourceMutationIntent intent, int fromAccountId, int toAccountId, string currencyCode, string normalizationVersion)
        {
            // Every identifying field of a merge must match. A plan that shares only the plan hash
            // is treated as a different operation.
            if (intent.Operation != "merge" || intent.FromAccountId != fromAccountId || intent.TargetAccountId != toAccountId ||
                !string.Equals(intent.CurrencyCode, currencyCode, StringComparison.Ordinal) || !string.Equals(intent.NormalizationVersion, normalizationVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("That account source mutation plan already names a different operation.");
        }

        private static void EnsureSplitIntentMatches(AccountSourceMutationIntent intent, string bindingId, DateTime effectiveFrom, int targetAccountId)
        {
            // EffectiveFrom is compared with DateTime equality, so the dates must match to the
            // tick, together with the binding id and the target account.
            if (intent.Operation != "split" || !string.Equals(intent.BindingId, bindingId, StringComparison.Ordinal) ||
                intent.EffectiveFrom != effectiveFrom || intent.TargetAccountId != targetAccountId)
                throw new InvalidOperationException("That account source mutation plan already names a different operation.");
        }

        /// Address the complete compatibility family. Current fan-out makes
        /// collision detection scale with applied operations, not prior
        /// cleartext plan-hash prefixes.
        private IEnumerable<string> EnumerateStoredAccountSourceMutationIntents() =>
            EnumerateDataFilesRecursive(AccountSourceMutationIntentsDirectory)
                .Where(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
                               !Path.GetFileName(path).StartsWith("._", StringComparison.Ordinal))
                .Where(path => AccountSourceMutationPlanHashRun.IsMatch(path.AsSpan(AccountSourceMutationIntentsDirectory.Length)))
                .OrderBy(path => path, StringComparer.Ordinal);

        /// <summary>
        /// Lower-casing the plan hash maps hashes that differ only by case to the same file.
        /// </summary>
        private static string AccountSourceMutationIntentFile(string planHash) => AccountSourceMutationIntentsDirectory + "/" + planHash.ToLowerInvariant() + ".json";

        /// <summary>
        /// The version tag and the file name are part of the hash, so identical text in two
        /// different files gives different hashes.
        /// </summary>
        private string AccountSourceMutationFileHash(string fileName, string content) => HashCanonical("account-source-mutation-file-v1", fileName, content);

        private static string TransactionsCsvText(IEnumerable<Dictionary<string, string>> rows)
        {
            var writer = new StringWriter(CultureInfo.InvariantCulture);
            // Columns are written in a fixed order whatever the dictionary order. A missing key
            // becomes an empty field, and keys outside this list are dropped.
            writer.WriteLine(TransactionsCsvHeader);
            foreach (var row in rows) WriteCsvRow(writer,
                row.GetValueOrDefault("TransactionId", ""), row.GetValueOrDefault("Date", ""), row.GetValueOrDefault("AccountId", ""), row.GetValueOrDefault("AccountName", ""),
                row.GetValueOrDefault("Amount", ""), row.GetValueOrDefault("Description", ""), row.GetValueOrDefault("Payee", ""), row.GetValueOrDefault("CategoryId", ""), row.GetValueOrDefault("Subcategory", ""),
                row.GetValueOrDefault("Tags", ""), row.GetValueOrDefault("TransferGroupId", ""), row.GetValueOrDefault("Source", ""), row.GetValueOrDefault("Notes", ""),
                row.GetValueOrDefault("ExcludedFromBudget", ""), row.GetValueOrDefault("CategorySource", ""), row.GetValueOrDefault("SourceRowIdentity", ""), row.GetValueOrDefault("ReportExclusionOverride", ""));
            return writer.ToString();
        }

        private static string BalancesCsvText(IEnumerable<Dictionary<string, string>> rows)
        {
            var writer = new StringWriter(CultureInfo.InvariantCulture);
            // There are eight columns in a fixed order with their own header line. A missing key
            // becomes an empty field, as in the transactions writer.
            writer.WriteLine("BalanceId,AccountId,AsOfDate,Balance,VestedBalance,LoanOutstanding,Source,Notes");
            foreach (var row in rows) WriteCsvRow(writer,
                row.GetValueOrDefault("BalanceId", ""), row.GetValueOrDefault("AccountId", ""), row.GetValueOrDefault("AsOfDate", ""), row.GetValueOrDefault("Balance", ""),
                row.GetValueOrDefault("VestedBalance", ""), row.GetValueOrDefault("LoanOutstanding", ""), row.GetValueOrDefault("Source", ""), row.GetValueOrDefault("Notes", ""));
            return writer.ToString();
        }
    }
}
#pragma warning restore CA1416
