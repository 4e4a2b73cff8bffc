/*
 * Supports the import review: it builds overlap requirements with stable match keys, computes a
 * preview token over everything the review depends on, resolves categories for staged rows,
 * summarizes decisions per source account, pairs opposite transfers within one batch, and
 * validates staged rows, balances and bindings. Keys and tokens come from StableLowerHex over
 * ordered string lists, so every collection is sorted with ordinal comparers first and the output
 * does not depend on input order. PairReviewedSameBatchTransfers drives the pairing through
 * ComputeExpectedReviewedTransferGroups, CanPairFrozenReviewedTransfer and
 * FrozenTransferEvidenceNamesCounterpart, and it writes results back into the mutations in place.
 * Validators throw InvalidDataException, which IsSupportedImportReviewTransaction turns into a
 * boolean.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Konscious.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Matches are ordered by date, then transaction id, so the list is the same however the caller
    /// collected them. Each MatchKey is built from a version tag plus every listed field of the
    /// ledger match, so a change to any of them yields a different key. A null SourceRowIdentity is
    /// fed in as an empty string.
    /// </summary>
    private static ImportReviewOverlapRequirement BuildOverlapRequirement(
        CoordinatorCandidateRow candidate,
        IReadOnlyCollection<LedgerTransaction> matches) => new()
        {
            SourceAccountRef = candidate.StagedSourceAccountRef,
            SourceRowKey = candidate.SourceRowKey,
            DestinationAccountId = candidate.Ledger.AccountId,
            Date = candidate.Ledger.Date,
            Amount = candidate.Ledger.Amount,
            Description = candidate.Ledger.Description,
            Matches = matches
                .OrderBy(match => match.Date)
                .ThenBy(match => match.TransactionId)
                .Select(match => new ImportReviewOverlapMatch
                {
                    MatchKey = StableLowerHex(
                        "import-review-overlap-match-v1",
                        match.TransactionId.ToString(CultureInfo.InvariantCulture),
                        match.AccountId.ToString(CultureInfo.InvariantCulture),
                        match.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        match.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                        match.Description,
                        match.Payee,
                        match.Source,
                        match.SourceRowIdentity ?? ""),
                    Date = match.Date,
                    Amount = match.Amount,
                    Description = match.Description,
                    Payee = match.Payee,
                })
                .ToList(),
        };
    /// <summary>
    /// The token is the StableLowerHex of one flat list of strings. Any change to the package, the
    /// staged data, the account choices, the candidates, the duplicate flags, the overlaps or the
    /// revision tokens changes the token. A preview computed earlier can then be compared against
    /// the current state.
    /// </summary>
    private static string ComputeCoordinatorPreviewToken(
        string packageId,
        StagedImportBatch staged,
        IReadOnlyCollection<ImportReviewSourceAccountChoice> accountChoices,
        IReadOnlyCollection<StagedImportBalance> stagedBalances,
        IReadOnlyCollection<StagedImportTransaction> stagedTransactions,
        IReadOnlyCollection<StagedImportUnreadableRow> stagedUnreadable,
        IReadOnlyCollection<ImportReviewSourceAccount> reviewedSources,
        IReadOnlyList<CoordinatorCandidateRow> candidates,
        IReadOnlyList<bool> exactDuplicates,
        IReadOnlyCollection<ImportReviewOverlapRequirement> requiredOverlaps,
        ImportReviewRevisionSnapshot revisions)
    {
        // The version tag goes first, followed by the batch fingerprints and the revision tokens,
        // in this fixed order. Reordering these entries changes every token.
        var pairs = new List<string>
        {
            "import-review-preview-v1", packageId,
            staged.SourceFingerprint, staged.StagedSourceFingerprint,
            staged.NormalizationContractVersion, staged.SourceKind, staged.CurrencyCode,
            revisions.LedgerRevisionToken, revisions.AccountCatalogRevisionToken,
            revisions.ImportDependenciesRevisionToken
        };
        // Each section starts with a literal tag word such as "target" or "choice", which keeps
        // entries from one section from being read as the next. Sorting with the ordinal comparer
        // keeps the token stable whatever order the collection arrives in.
        foreach (var target in revisions.Targets.OrderBy(
            target => target.DestinationKey, StringComparer.Ordinal))
        {
            pairs.Add("target");
            pairs.Add(target.DestinationKey);
            pairs.Add(target.RevisionToken);
        }
        foreach (var choice in accountChoices.OrderBy(
            choice => choice.SourceAccountRef, StringComparer.Ordinal))
        {
            pairs.Add("choice");
            pairs.Add(choice.SourceAccountRef);
            pairs.Add(choice.InventoryAction);
            // Absent optional values are written as empty strings, so every choice adds the same
            // ten entries and the positions stay aligned.
            pairs.Add(choice.ExistingAccountId?.ToString(CultureInfo.InvariantCulture) ?? "");
            pairs.Add(choice.NewAccount?.AccountName ?? "");
            pairs.Add(choice.NewAccount?.AccountSubtype ?? "");
            pairs.Add(choice.NewAccount?.AccountType ?? "");
            pairs.Add(choice.NewAccount?.Institution ?? "");
            pairs.Add(choice.NewAccount?.Notes ?? "");
            pairs.Add(choice.NewAccount?.Owner ?? "");
        }
        foreach (var source in reviewedSources.OrderBy(
            source => source.SourceAccountRef, StringComparer.Ordinal))
        {
            pairs.Add("source");
            pairs.Add(source.SourceAccountRef);
            pairs.Add(source.DisplayName);
            pairs.Add(source.IdentityAmbiguous ? "true" : "false");
            pairs.Add(source.InventoryAction);
            pairs.Add(source.DestinationKey);
        }
        foreach (var balance in stagedBalances.OrderBy(
            balance => balance.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(balance => balance.SourceBalanceKey, StringComparer.Ordinal))
        {
            pairs.Add("balance");
            pairs.Add(balance.SourceAccountRef);
            pairs.Add(balance.SourceBalanceKey);
            // Dates use yyyy-MM-dd and amounts use 0.00 with the invariant culture, so the token
            // does not depend on the machine's locale.
            pairs.Add(balance.AsOfDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            pairs.Add(balance.Balance.ToString("0.00", CultureInfo.InvariantCulture));
            pairs.Add(balance.VestedBalance?.ToString(
                "0.00", CultureInfo.InvariantCulture) ?? "");
            pairs.Add(balance.LoanOutstanding?.ToString(
                "0.00", CultureInfo.InvariantCulture) ?? "");
            pairs.Add(balance.Notes);
        }
        foreach (var stagedTransaction in stagedTransactions.OrderBy(
            transaction => transaction.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(transaction => transaction.SourceRowKey, StringComparer.Ordinal))
        {
            pairs.Add("transaction");
            pairs.Add(stagedTransaction.SourceAccountRef);
            pairs.Add(stagedTransaction.SourceRowKey);
            pairs.Add(stagedTransaction.Date.ToString(
                "yyyy-MM-dd", CultureInfo.InvariantCulture));
            pairs.Add(stagedTransaction.Amount.ToString(
                "0.00", CultureInfo.InvariantCulture));
            pairs.Add(stagedTransaction.Description);
            pairs.Add(stagedTransaction.Payee);
            pairs.Add(stagedTransaction.SourceCategory);
            pairs.Add(stagedTransaction.Notes);
        }
        foreach (var unreadable in stagedUnreadable.OrderBy(
            row => row.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(row => row.SourceRowKey, StringComparer.Ordinal))
        {
            pairs.Add("unreadable");
            pairs.Add(unreadable.SourceAccountRef);
            pairs.Add(unreadable.SourceRowKey);
            pairs.Add(unreadable.ReasonCode);
        }
        // Candidates are not sorted, so their order is part of the token. exactDuplicates is read
        // by the same index and must have at least as many entries as candidates, or the indexer
        // throws.
        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            pairs.Add("candidate");
            pairs.Add(candidate.Ledger.SourceRowIdentity ?? "");
            pairs.Add(candidate.DestinationKey);
            pairs.Add(candidate.Ledger.CategoryId?.ToString(
                CultureInfo.InvariantCulture) ?? "");
            pairs.Add(candidate.Ledger.CategorySource);
            pairs.Add(candidate.SourceCategory ?? "");
            pairs.Add(candidate.SourceCategoryResolution ?? "");
            pairs.Add(candidate.ResolvedCategoryName ?? "");
            pairs.Add(candidate.TransferAttentionCode ?? "");
            pairs.Add(exactDuplicates[index] ? "exact-duplicate" : "new");
        }
        foreach (var requirement in requiredOverlaps.OrderBy(
            requirement => requirement.SourceAccountRef, StringComparer.Ordinal)
            .ThenBy(requirement => requirement.SourceRowKey, StringComparer.Ordinal))
        {
            pairs.Add("overlap");
            pairs.Add(requirement.SourceAccountRef);
            pairs.Add(requirement.SourceRowKey);
            // Matches are re-sorted here by MatchKey rather than kept in BuildOverlapRequirement's
            // date order, which keeps this section independent of how the requirement was built.
            foreach (var match in requirement.Matches.OrderBy(
                match => match.MatchKey, StringComparer.Ordinal))
            {
                pairs.Add(match.MatchKey);
            }
        }
        return StableLowerHex(pairs.ToArray());
    }
    private static ReviewedCategoryEvidence MaterializeReviewedCategorization(
        StagedImportTransaction staged,
        LedgerTransaction transaction,
        CategoryRuleEngine ruleEngine,
        IReadOnlyDictionary<int, Category> categoriesById,
        IReadOnlyDictionary<string, Category> categoriesByName,
        IReadOnlyCollection<StagedImportSourceAccount> stagedAccounts)
    {
        // An empty staged source category is treated as absent, so the resolution stays "absent"
        // and no attention code is produced.
        var sourceCategory = staged.SourceCategory.Length == 0
            ? null
            : staged.SourceCategory;
        var sourceResolution = "absent";
        if (sourceCategory is not null)
        {
            sourceResolution = "unresolved";
            // A name that matches an existing category sets CategoryId and marks the provenance
            // "import". This overrides any category already on the transaction. Whether the match
            // ignores case depends on the comparer of categoriesByName.
            if (categoriesByName.TryGetValue(sourceCategory, out var category))
            {
                transaction.CategoryId = category.CategoryId;
                transaction.CategorySource = "import";
                sourceResolution = "matched-existing";
            }
        }

        // The rule engine only runs when no category is set yet. A transaction without a category
        // but with a non-empty CategorySource has contradictory provenance and is rejected rather
        // than overwritten.
        if (transaction.CategoryId == null)
        {
            if (transaction.CategorySource.Length != 0)
                throw new InvalidDataException(
                    "An uncategorized staged transaction cannot claim category provenance.");
            var hit = ruleEngine.Resolve(transaction);
            if (hit is not null)
            {
                transaction.CategoryId = hit.CategoryId;
                transaction.CategorySource = "rule";
            }
        }
        // If the id is not found in categoriesById, the resolved name is null even though
        // CategoryId is set.
        var resolvedCategoryName = transaction.CategoryId.HasValue
            && categoriesById.TryGetValue(
                transaction.CategoryId.Value, out var resolvedCategory)
                ? resolvedCategory.Name
                : null;
        // A transfer-like source category takes priority. Otherwise the category is flagged when
        // it names a different staged account. For example, a row from account A with category
        // "savings" is flagged "staged-account-name" when staged account B is displayed as
        // "Savings". The row's own account is excluded from this check.
        var attentionCode = sourceCategory is null ? null
            : IsTransferCategory(sourceCategory) ? "transfer-category"
            : stagedAccounts.Any(account =>
                !string.Equals(account.SourceAccountRef, staged.SourceAccountRef,
                    StringComparison.Ordinal)
                && string.Equals(account.DisplayName, sourceCategory,
                    StringComparison.OrdinalIgnoreCase))
                ? "staged-account-name" : null;
        return new(
            sourceCategory,
            sourceResolution,
            resolvedCategoryName,
            attentionCode
        );
    }
    /// <summary>
    /// Decisions are counted per source account, and mutations are the accepted rows for it. Money
    /// totals, dates and attention counts cover only the accepted rows. The two possible-overlap
    /// outcomes are counted together in one figure.
    /// </summary>
    private static ImportReviewAccountSummary BuildCoordinatorSummary(
        ImportReviewSourceAccount source,
        IReadOnlyCollection<ImportReviewRowDecision> decisions,
        IReadOnlyCollection<ImportReviewTransactionMutation> mutations)
    {
        var accountDecisions = decisions
            .Where(decision => string.Equals(
                decision.SourceAccountRef, source.SourceAccountRef,
                StringComparison.Ordinal))
            .ToList();
        var accepted = mutations
            .Where(mutation => string.Equals(
                mutation.SourceAccountRef, source.SourceAccountRef,
                StringComparison.Ordinal))
            .ToList();
        var money = ComputeImportReviewMoneyTotals(
            accepted.Select(mutation => mutation.Amount));
        return new ImportReviewAccountSummary
        {
            SourceAccountRef = source.SourceAccountRef,
            DestinationKey = source.DestinationKey,
            ReviewedRowCount = accountDecisions.Count,
            AcceptedRowCount = accepted.Count,
            IgnoredRowCount = accountDecisions.Count(
                decision => decision.Decision == "ignored"),
            UnreadableRowCount = accountDecisions.Count(
                decision => decision.Decision == "unreadable"),
            ExactDuplicateCount = accountDecisions.Count(
                decision => decision.Decision == "exact-duplicate"),
            PossibleOverlapCount = accountDecisions.Count(
                decision => decision.Decision is "possible-overlap-accepted"
                    or "possible-overlap-rejected"),
            EarliestDate = accepted.Count == 0
                ? null : accepted.Min(mutation => mutation.Date),
            LatestDate = accepted.Count == 0
                ? null : accepted.Max(mutation => mutation.Date),
            Inflow = money.Additions,
            Outflow = money.Removals,
            SignedNet = money.Net,
            UnresolvedCategoryCount = accepted.Count(mutation =>
                mutation.SourceCategoryResolution == "unresolved"),
            TransferAttentionCount = accepted.Count(
                mutation => mutation.TransferAttentionCode != null),
            PairedTransferCount = accepted.Count(
                mutation => mutation.TransferGroupId.StartsWith(
                    "import-transfer-", StringComparison.Ordinal)),
        };
    }
    /// <summary>
    /// Every mutation is overwritten, so running this again over the same inputs gives the same
    /// result. A paired row loses its attention code. An unpaired row gets an empty group and its
    /// attention code recomputed. ToDictionary throws if two source accounts share a
    /// SourceAccountRef.
    /// </summary>
    private static void PairReviewedSameBatchTransfers(
        string packageId,
        IReadOnlyList<ImportReviewTransactionMutation> mutations,
        IReadOnlyCollection<ImportReviewSourceAccount> sourceAccounts)
    {
        var accountsByRef = sourceAccounts.ToDictionary(
            account => account.SourceAccountRef, StringComparer.Ordinal);
        var expectedGroups = ComputeExpectedReviewedTransferGroups(
            packageId, mutations, accountsByRef);
        foreach (var mutation in mutations)
        {
            if (expectedGroups.TryGetValue(mutation.OperationId, out var groupId))
            {
                mutation.TransferGroupId = groupId;
                mutation.TransferAttentionCode = null;
            }
            else
            {
                mutation.TransferGroupId = "";
                mutation.TransferAttentionCode =
                    ExpectedReviewedTransferAttentionCode(mutation, accountsByRef);
            }
        }
    }

    /// <summary>
    /// Builds an undirected graph in which each edge joins two mutations that could be transfer
    /// halves. Only rows with transfer evidence can start an edge, and
    /// CanPairFrozenReviewedTransfer requires evidence on both sides anyway.
    /// </summary>
    private static Dictionary<string, string> ComputeExpectedReviewedTransferGroups(
        string packageId,
        IReadOnlyList<ImportReviewTransactionMutation> mutations,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> accountsByRef)
    {
        var candidates = new Dictionary<int, List<int>>();
        for (var leftIndex = 0; leftIndex < mutations.Count; leftIndex++)
        {
            if (ExpectedReviewedTransferAttentionCode(
                mutations[leftIndex], accountsByRef) is null)
                continue;
            for (var rightIndex = leftIndex + 1; rightIndex < mutations.Count; rightIndex++)
            {
                if (!CanPairFrozenReviewedTransfer(
                    mutations[leftIndex], mutations[rightIndex], accountsByRef))
                    continue;
                if (!candidates.TryGetValue(leftIndex, out var leftNeighbors))
                    candidates[leftIndex] = leftNeighbors = [];
                if (!candidates.TryGetValue(rightIndex, out var rightNeighbors))
                    candidates[rightIndex] = rightNeighbors = [];
                leftNeighbors.Add(rightIndex);
                rightNeighbors.Add(leftIndex);
            }
        }
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are visited in ordinal OperationId order so that the group ids do not depend on
        // list order.
        foreach (var leftIndex in candidates.Keys.OrderBy(
            index => mutations[index].OperationId, StringComparer.Ordinal))
        {
            // A pair is formed only when each row has exactly one candidate and that candidate is
            // the other row. For example, if A is -100 and both B and C are +100 and qualify, A
            // has two neighbours and all three stay unpaired rather than being guessed.
            if (result.ContainsKey(mutations[leftIndex].OperationId)
                || candidates[leftIndex].Count != 1)
                continue;
            var rightIndex = candidates[leftIndex][0];
            if (result.ContainsKey(mutations[rightIndex].OperationId)
                || candidates[rightIndex].Count != 1 || candidates[rightIndex][0] != leftIndex)
                continue;
            // The two ids are sorted so the group id is the same whichever row was visited first.
            var operationIds = new[] { mutations[leftIndex].OperationId, mutations[rightIndex].OperationId }
                .OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // The hex digest is cut to its first CalendarUidSecretBytes characters and prefixed,
            // and both halves of the pair receive the same id.
            var groupId = "import-transfer-" + StableLowerHex(
                "import-review-transfer-pair-v1", packageId,
                operationIds[0], operationIds[1])[..CalendarUidSecretBytes];
            result[mutations[leftIndex].OperationId] = groupId;
            result[mutations[rightIndex].OperationId] = groupId;
        }
        return result;
    }

    private static bool CanPairFrozenReviewedTransfer(
        ImportReviewTransactionMutation left,
        ImportReviewTransactionMutation right,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> accountsByRef)
    {
        // A pair needs a non-zero amount, amounts that cancel exactly (-250.00 and +250.00),
        // different source accounts, different destinations, and dates at most 3 days apart.
        // Staged dates are midnight, so Days counts whole days: a row on the 1st pairs with one on
        // the 4th but not with one on the 5th.
        if (left.Amount == 0 || left.Amount + right.Amount != 0
            || string.Equals(left.SourceAccountRef, right.SourceAccountRef, StringComparison.Ordinal)
            || string.Equals(
                left.DestinationKey, right.DestinationKey, StringComparison.Ordinal)
            || Math.Abs((left.Date - right.Date).Days) > 3)
            return false;
        // Evidence is checked in both directions, so each row must point at the other.
        return FrozenTransferEvidenceNamesCounterpart(left, right, accountsByRef)
            && FrozenTransferEvidenceNamesCounterpart(right, left, accountsByRef);
    }

    /// <summary>
    /// A transfer-like category counts as evidence for any counterpart. A staged-account-name code
    /// counts only when the category equals the counterpart's display name, ignoring case. An
    /// unknown counterpart ref counts as no evidence.
    /// </summary>
    private static bool FrozenTransferEvidenceNamesCounterpart(
        ImportReviewTransactionMutation source,
        ImportReviewTransactionMutation counterpart,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> accountsByRef)
    {
        var evidence = ExpectedReviewedTransferAttentionCode(source, accountsByRef);
        return evidence == "transfer-category"
            || (evidence == "staged-account-name"
                && accountsByRef.TryGetValue(
                    counterpart.SourceAccountRef, out var counterpartSource)
                && string.Equals(
                    source.SourceCategory, counterpartSource.DisplayName,
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a receipt plan that expects no writes for the given entity class.
    /// </summary>
    private static ImportReviewReceiptEntityPlan ZeroReceiptEntity(string entityClass) =>
        new() { EntityClass = entityClass, ExpectedWriteCount = 0 };

    /// <summary>
    /// The reference is checked against a 100-character limit before the lookup. Any ref missing
    /// from sources fails the staged data instead of being skipped.
    /// </summary>
    private static StagedImportSourceAccount RequireStagedSource(
        IReadOnlyDictionary<string, StagedImportSourceAccount> sources,
        string sourceAccountRef)
    {
        ValidateCoordinatorText(
            sourceAccountRef, "transaction source-account reference",
            100, false);
        if (!sources.TryGetValue(sourceAccountRef, out var source))
            throw new InvalidDataException(
                "A staged row points to an unknown source account.");
        return source;
    }

    /// <summary>
    /// Reports validation failure as false. A null argument still throws ArgumentNullException, and
    /// exceptions other than InvalidDataException propagate.
    /// </summary>
    public static bool IsSupportedImportReviewTransaction(StagedImportTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        try
        {
            ValidateStagedTransaction(transaction);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static void ValidateStagedTransaction(StagedImportTransaction transaction)
    {
        // The row key must be lowercase hex of Sha256HexLength.
        RequireLowerHex(
            transaction.SourceRowKey, Sha256HexLength, "transaction source row key");
        // Dates must be date-only values: not MinValue, with Kind Unspecified and a zero time. A
        // UTC or local-kind date is rejected even at midnight.
        if (transaction.Date == DateTime.MinValue
            || transaction.Date.Kind != DateTimeKind.Unspecified
            || transaction.Date.TimeOfDay != TimeSpan.Zero)
            throw new InvalidDataException(
                "A staged transaction must use a normalized date without a local time or offset.");
        // Amounts must have no more than two decimal places. For example, 12.345 rounds to 12.34,
        // differs from the original and is rejected, while 12.30 passes.
        if (decimal.Round(transaction.Amount, 2) != transaction.Amount)
            throw new InvalidDataException(
                "A staged transaction amount must be exact to cents.");
        ValidateImportReviewAmount(transaction.Amount, "staged transaction amount");
        ValidateCoordinatorText(transaction.Description, "transaction description", 1024, true);
        ValidateCoordinatorText(transaction.Payee, "transaction payee", 1024, true);
        ValidateCoordinatorText(
            transaction.SourceCategory, "transaction source category",
            100, true);
        // A category with leading or trailing whitespace, such as " Food", is rejected rather than
        // trimmed here. This keeps the later name lookups and comparisons exact.
        if (!string.Equals(
            transaction.SourceCategory, transaction.SourceCategory.Trim(), StringComparison.Ordinal))
            throw new InvalidDataException(
                "A staged transaction source category must already be normalized.");
        ValidateCoordinatorText(transaction.Notes, "transaction notes", 2048, true);
    }

    private static void ValidateStagedSourceBinding(StagedImportSourceBinding? binding)
    {
        // A missing binding is allowed. A binding that is present must have a well-formed id and
        // account key, an institution key that is either empty or hex, and the ofx-v1 scheme.
        if (binding is null)
            return;
        RequireLowerHex(
            binding.BindingId, CalendarUidSecretBytes, "staged source binding id");
        RequireLowerHex(
            binding.SourceAccountKey, Sha256HexLength, "staged source account key");
        if (binding.InstitutionKey.Length > 0)
            RequireLowerHex(
                binding.InstitutionKey, Sha256HexLength, "staged source institution key");
        if (!string.Equals(
            binding.SourceRowIdentityScheme, "ofx-v1", StringComparison.Ordinal))
            throw new InvalidDataException(
                "The staged source-row identity scheme is unsupported.");
    }

    private static string CoordinatorSourceRowIdentity(
        StagedImportSourceAccount source,
        string direction,
        string sourceRowKey)
    {
        // OFX-bound sources ignore direction and derive identity from the row key alone. All other
        // sources mix direction into the identity.
        return source.Binding?.SourceRowIdentityScheme == "ofx-v1"
            ? OfxSourceRowIdentity(sourceRowKey)
            : ImportReviewSourceRowIdentity(direction, sourceRowKey);
    }

    private static void ValidateStagedBalance(StagedImportBalance balance)
    {
        RequireLowerHex(
            balance.SourceBalanceKey, Sha256HexLength, "balance source key");
        if (balance.AsOfDate == DateTime.MinValue
            || balance.AsOfDate.Kind != DateTimeKind.Unspecified
            || balance.AsOfDate.TimeOfDay != TimeSpan.Zero)
            throw new InvalidDataException(
                "A staged balance must use a normalized date without a local time or offset.");
        // Balance is always checked. VestedBalance and LoanOutstanding are checked only when
        // present, for both cent precision and the amount limit.
        foreach (var amount in new decimal?[] { balance.Balance, balance.VestedBalance, balance.LoanOutstanding })
        {
            if (amount.HasValue && decimal.Round(amount.Value, 2) != amount.Value)
                throw new InvalidDataException(
                    "A staged balance amount must be exact to cents.");
            if (amount.HasValue)
                ValidateImportReviewAmount(amount.Value, "staged balance amount");
        }
        ValidateCoordinatorText(balance.Notes, "balance notes", 2048, true);
    }

    private static void ValidateReasonCode(string reasonCode)
    {
        // Reason codes must be 1 to 64 characters long and use only lowercase ASCII
        // letters, digits or '-'.
        if (reasonCode.Length is < 1 or > 64
            || reasonCode.Any(character =>
                character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9')
                    or '-')))
            throw new InvalidDataException(
                "An unreadable staged row must use a bounded lowercase reason code.");
    }
}
