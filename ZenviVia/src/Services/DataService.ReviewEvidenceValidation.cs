/*
 * Rejects an import review package with InvalidDataException when its per-account summaries,
 * category evidence, transfer pairing or entity mutations disagree with the reviewed source data.
 * ValidateAccountSummaries recomputes counts, money totals and date ranges from the transaction
 * mutations and row decisions and compares them with each summary.
 * ValidateImportReviewCategoryEvidence and ValidateImportReviewTransferPairs both recompute the
 * expected attention marker through ExpectedReviewedTransferAttentionCode.
 * ValidateEntityMutationShape checks one entity mutation's fixed field contract through
 * RequireExactFieldNames and IsCanonicalMoney, and ValidateAccountCreationMutations ties each
 * create-account destination to one source account and one account mutation. The validators hold
 * no state and stop at the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Checks that each source account has exactly one summary. Each summary's own numbers must be
    /// non-negative and internally consistent. Every count, total and date range must equal what is
    /// recomputed from that account's mutations and row decisions. A final pass makes sure that no
    /// mutation falls outside every summary.
    /// </summary>
    private static void ValidateAccountSummaries(
        List<ImportReviewAccountSummary> summaries,
        IReadOnlyCollection<ImportReviewTransactionMutation> mutations,
        IReadOnlyCollection<ImportReviewRowDecision> rowDecisions,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> sourceAccountsByRef,
        IReadOnlySet<string> destinationKeys)
    {
        if (summaries is null)
        {
            throw new InvalidDataException("The import review account summaries are missing.");
        }
        if (summaries.Any(summary => summary is null))
        {
            throw new InvalidDataException("The import review contains an empty account summary.");
        }
        // Equal counts, distinct refs and the lookup in the loop below together mean one summary
        // for each source account. For example, two accounts with summaries for A and A fail here.
        if (summaries.Count != sourceAccountsByRef.Count ||
            summaries.Select(summary => summary.SourceAccountRef).Distinct(StringComparer.Ordinal).Count() != summaries.Count)
        {
            throw new InvalidDataException("The import review must carry exactly one summary per source account.");
        }
        foreach (ImportReviewAccountSummary summary in summaries)
        {
            if (!sourceAccountsByRef.TryGetValue(summary.SourceAccountRef, out ImportReviewSourceAccount? sourceAccount))
            {
                throw new InvalidDataException("An account summary points to an unknown source account.");
            }
            // An empty DestinationKey skips the destination lookup, but it must still equal the
            // source account's own key on the next check.
            if (summary.DestinationKey.Length > 0 && !destinationKeys.Contains(summary.DestinationKey))
            {
                throw new InvalidDataException("An account summary points to an unknown destination.");
            }
            if (!string.Equals(summary.DestinationKey, sourceAccount.DestinationKey, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "An account summary does not match its reviewed source-account destination.");
            }
            // SignedNet must equal Inflow minus Outflow: Inflow 120.00 and Outflow 45.50 require
            // 74.50. The two dates must be both present or both absent. The lifted > comparison is
            // false when either date is null.
            if (summary.ReviewedRowCount < 0 || summary.AcceptedRowCount < 0 ||
                summary.IgnoredRowCount < 0 || summary.UnreadableRowCount < 0 ||
                summary.ExactDuplicateCount < 0 || summary.PossibleOverlapCount < 0 ||
                summary.UnresolvedCategoryCount < 0 || summary.TransferAttentionCount < 0 ||
                summary.PairedTransferCount < 0 || summary.Inflow < 0m || summary.Outflow < 0m ||
                summary.SignedNet != summary.Inflow - summary.Outflow ||
                summary.EarliestDate.HasValue != summary.LatestDate.HasValue ||
                summary.EarliestDate > summary.LatestDate ||
                !IsNormalizedDate(summary.EarliestDate) || !IsNormalizedDate(summary.LatestDate))
            {
                throw new InvalidDataException(
                    "An import account summary contains inconsistent counts, dates, or signed totals.");
            }
            // Mutations are matched on both source ref and destination key. A mutation that has
            // the right ref but a different destination counts toward no summary and is caught by
            // the final loop.
            List<ImportReviewTransactionMutation> accountMutations = mutations
                .Where(mutation => string.Equals(
                    mutation.SourceAccountRef, summary.SourceAccountRef, StringComparison.Ordinal) &&
                    string.Equals(mutation.DestinationKey, summary.DestinationKey, StringComparison.Ordinal))
                .ToList();
            // Row decisions carry only a source ref, so they are grouped by ref alone. Their count
            // must equal ReviewedRowCount.
            List<ImportReviewRowDecision> accountDecisions = rowDecisions
                .Where(decision => string.Equals(decision.SourceAccountRef, summary.SourceAccountRef, StringComparison.Ordinal))
                .ToList();
            (decimal accountInflow, decimal accountOutflow, decimal accountSignedNet) =
                ComputeImportReviewMoneyTotals(accountMutations.Select(mutation => mutation.Amount));
            // PossibleOverlapCount covers both accepted and rejected overlap decisions.
            // PairedTransferCount counts group ids with the "import-transfer-" prefix. The date
            // range must equal the min and max mutation dates. With no mutations, EarliestDate
            // must be null, and the earlier HasValue check then forces LatestDate to be null too.
            if (summary.ReviewedRowCount != accountDecisions.Count ||
                summary.AcceptedRowCount != accountMutations.Count ||
                summary.IgnoredRowCount !=
                    accountDecisions.Count(decision => decision.Decision == "ignored") ||
                summary.UnreadableRowCount !=
                    accountDecisions.Count(decision => decision.Decision == "unreadable") ||
                summary.ExactDuplicateCount !=
                    accountDecisions.Count(decision => decision.Decision == "exact-duplicate") ||
                summary.PossibleOverlapCount !=
                    accountDecisions.Count(decision => decision.Decision is
                        "possible-overlap-accepted" or "possible-overlap-rejected") ||
                summary.UnresolvedCategoryCount !=
                    accountMutations.Count(mutation => mutation.SourceCategoryResolution == "unresolved") ||
                summary.TransferAttentionCount !=
                    accountMutations.Count(mutation => mutation.TransferAttentionCode is not null) ||
                summary.PairedTransferCount !=
                    accountMutations.Count(mutation => mutation.TransferGroupId.StartsWith("import-transfer-", StringComparison.Ordinal)) ||
                summary.Inflow != accountInflow ||
                summary.Outflow != accountOutflow ||
                summary.SignedNet != accountSignedNet ||
                (accountMutations.Count > 0 &&
                    (summary.EarliestDate != accountMutations.Min(mutation => mutation.Date) ||
                    summary.LatestDate != accountMutations.Max(mutation => mutation.Date))) ||
                (accountMutations.Count == 0 && summary.EarliestDate is not null))
            {
                throw new InvalidDataException(
                    "An import account summary does not match its exact normalized transaction mutations.");
            }
        }
        // This is the reverse direction of the loop above. A mutation whose ref and destination
        // pair matches no summary would otherwise go uncounted in every total.
        foreach (ImportReviewTransactionMutation mutation in mutations)
        {
            if (!summaries.Any(summary => string.Equals(
                summary.SourceAccountRef, mutation.SourceAccountRef, StringComparison.Ordinal) &&
                string.Equals(summary.DestinationKey, mutation.DestinationKey, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("A transaction mutation has no per-account summary.");
            }
        }
    }

    /// <summary>
    /// Validates one mutation's category evidence. The attention code must come from the known set
    /// and equal the recomputed expectation. Then schema-dependent rules apply to the source
    /// category and its resolution. Last, the category id, resolved name and provenance must agree
    /// with each other.
    /// </summary>
    private static void ValidateImportReviewCategoryEvidence(
        ImportReviewTransactionMutation mutation,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> sourceAccountsByRef,
        int packageSchemaVersion)
    {
        if (mutation.TransferAttentionCode
            is not null and not "transfer-category" and not "staged-account-name")
        {
            throw new InvalidDataException("A reviewed transaction has an unknown transfer-attention reason.");
        }
        // Only mutations without a transfer group get a recomputed code. A grouped mutation must
        // carry a null attention code. For example, an ungrouped mutation whose source category
        // equals another account's display name must carry "staged-account-name".
        string? expectedAttention = mutation.TransferGroupId.Length == 0
            ? ExpectedReviewedTransferAttentionCode(mutation, sourceAccountsByRef)
            : null;
        if (!string.Equals(mutation.TransferAttentionCode, expectedAttention, StringComparison.Ordinal))
        {
            throw new InvalidDataException("A reviewed transfer-attention marker does not match its frozen source label.");
        }
        // A mutation counts as having evidence if any category field, attention code or transfer
        // group is present.
        bool hasReviewedCategoryEvidence =
            mutation.SourceCategory is not null ||
            mutation.SourceCategoryResolution is not null ||
            mutation.ResolvedCategoryName is not null ||
            mutation.TransferAttentionCode is not null ||
            mutation.TransferGroupId.Length != 0;
        // A schema-v1 mutation with no evidence at all skips every later check. A v1 mutation that
        // does carry evidence goes through the same checks as later schemas.
        if (packageSchemaVersion == 1 && !hasReviewedCategoryEvidence)
        {
            return;
        }
        if (mutation.SourceCategory is not null)
        {
            ValidateCoordinatorText(mutation.SourceCategory, "transaction source category",
                100, false);
            // Surrounding whitespace is rejected, so " Food" fails and "Food" passes.
            if (!string.Equals(mutation.SourceCategory, mutation.SourceCategory.Trim(), StringComparison.Ordinal))
            {
                throw new InvalidDataException("A reviewed transaction source category is not normalized.");
            }
            if (mutation.SourceCategoryResolution is not ("matched-existing" or "unresolved"))
            {
                throw new InvalidDataException("A reviewed transaction source category has no valid resolution.");
            }
        }
        else if (packageSchemaVersion >= 2)
        {
            // From schema 2 on, a missing source category must be recorded explicitly as "absent"
            // rather than left null.
            if (mutation.SourceCategoryResolution != "absent")
            {
                throw new InvalidDataException(
                    "A schema-v2 reviewed transaction must explicitly record that its source category was absent.");
            }
        }
        else if (mutation.SourceCategoryResolution is not null || mutation.TransferAttentionCode is not null)
        {
            // This is reached below schema 2 when the source category is null. Resolution and
            // attention must then be null too.
            throw new InvalidDataException(
                "A reviewed transaction cannot claim source-category evidence without a source category.");
        }
        if (mutation.ResolvedCategoryName is not null)
        {
            ValidateCoordinatorText(mutation.ResolvedCategoryName, "resolved transaction category name",
                100, false);
        }
        // The category id and the resolved name must be both present or both absent.
        if (mutation.CategoryId.HasValue != (mutation.ResolvedCategoryName is not null))
        {
            throw new InvalidDataException(
                "A reviewed transaction category id and resolved name must be recorded together.");
        }
        // Provenance is checked only when a category id exists.
        if (mutation.CategoryId.HasValue && mutation.CategorySource is not ("import" or "rule"))
        {
            throw new InvalidDataException("A reviewed transaction category has unsupported provenance.");
        }
        // A matched category must carry an id and import provenance, and its resolved name must
        // equal the source category ignoring case. For example, source "groceries" may resolve to
        // "Groceries".
        if (mutation.SourceCategoryResolution == "matched-existing" &&
            (!mutation.CategoryId.HasValue || mutation.CategorySource != "import" ||
             !string.Equals(mutation.SourceCategory, mutation.ResolvedCategoryName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(
                "A matched source category must resolve to the reviewed existing category.");
        }
        // An unresolved category may still end up categorised, but only through "rule" provenance.
        if (mutation.SourceCategoryResolution == "unresolved" && mutation.CategorySource == "import")
        {
            throw new InvalidDataException(
                "An unresolved source category cannot claim direct import-category provenance.");
        }
    }

    /// <summary>
    /// Returns null without a source category. It returns "transfer-category" when
    /// IsTransferCategory accepts the source category. Otherwise it returns "staged-account-name"
    /// when the category equals, ignoring case, the display name of a different source account in
    /// the package, and null when nothing matches.
    /// </summary>
    private static string? ExpectedReviewedTransferAttentionCode(
        ImportReviewTransactionMutation mutation,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> sourceAccountsByRef)
    {
        if (mutation.SourceCategory is null)
        {
            return null;
        }
        if (IsTransferCategory(mutation.SourceCategory))
        {
            return "transfer-category";
        }
        // The mutation's own account is excluded, so a category that names its own account is not
        // flagged.
        return sourceAccountsByRef.Values.Any(account =>
            !string.Equals(account.SourceAccountRef, mutation.SourceAccountRef, StringComparison.Ordinal) &&
            string.Equals(account.DisplayName, mutation.SourceCategory, StringComparison.OrdinalIgnoreCase))
            ? "staged-account-name"
            : null;
    }

    /// <summary>
    /// Schema-v1 packages may not carry any transfer group. For later schemas, the expected groups
    /// are recomputed from the ordered mutations. Each mutation must then carry exactly its
    /// expected group and, if ungrouped, the recomputed attention code.
    /// </summary>
    private static void ValidateImportReviewTransferPairs(
        string packageId,
        IReadOnlyCollection<ImportReviewTransactionMutation> mutations,
        IReadOnlyDictionary<string, ImportReviewSourceAccount> sourceAccountsByRef,
        int packageSchemaVersion)
    {
        if (packageSchemaVersion == 1)
        {
            if (mutations.Any(mutation => mutation.TransferGroupId.Length != 0))
            {
                throw new InvalidDataException("A schema-v1 import review package cannot claim transfer pairing.");
            }
            return;
        }
        // Sorting by OperationId ordinally gives the group computation the same input order,
        // whatever order the collection arrived in.
        var orderedMutations = mutations.OrderBy(mutation => mutation.OperationId, StringComparer.Ordinal).ToList();
        Dictionary<string, string> expectedGroups =
            ComputeExpectedReviewedTransferGroups(packageId, orderedMutations, sourceAccountsByRef);
        foreach (ImportReviewTransactionMutation mutation in orderedMutations)
        {
            // A mutation absent from the map is expected to be unpaired, so its expected group is
            // the empty string.
            string expectedGroup = expectedGroups.GetValueOrDefault(mutation.OperationId, "");
            string? expectedAttention = expectedGroup.Length == 0
                ? ExpectedReviewedTransferAttentionCode(mutation, sourceAccountsByRef)
                : null;
            if (!string.Equals(mutation.TransferGroupId, expectedGroup, StringComparison.Ordinal) ||
                !string.Equals(mutation.TransferAttentionCode, expectedAttention, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A reviewed transfer pairing or attention marker does not match its frozen same-batch evidence.");
            }
        }
    }

    /// <summary>
    /// Dispatches on EntityClass. Each supported class requires a fixed Action, a known
    /// destination, an exact ordered field list and valid field values. Any other class is
    /// rejected.
    /// </summary>
    private static void ValidateEntityMutationShape(
        ImportReviewEntityMutation mutation,
        IReadOnlyDictionary<string, ImportReviewDestinationRef> destinationsByKey)
    {
        switch (mutation.EntityClass)
        {
            case "account":
                // An account mutation must be a create. Its destination must be a create-account
                // destination, and both OperationId and EntityKey must equal that destination's
                // CreationOperationId.
                if (mutation.Action != "create" ||
                    !destinationsByKey.TryGetValue(mutation.DestinationKey, out ImportReviewDestinationRef? destination) ||
                    destination.Kind != "create-account" ||
                    !string.Equals(mutation.OperationId, destination.CreationOperationId, StringComparison.Ordinal) ||
                    !string.Equals(mutation.EntityKey, destination.CreationOperationId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "An account mutation must exactly materialize one stable create-account destination.");
                }
                // Names must match this exact order, so each Single lookup below finds exactly one
                // field.
                RequireExactFieldNames(mutation, ["AccountName", "AccountSubtype", "AccountType",
                    "Closed", "Institution", "Notes", "Owner"]);
                if (!string.Equals(
                    mutation.Fields.Single(field => field.Name == "AccountName").Value,
                    destination.DisplayName,
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "An account-creation mutation does not use its reviewed destination name.");
                }
                // bool.TryParse ignores case and surrounding whitespace, so "True" and "false" are
                // both accepted.
                if (!bool.TryParse(mutation.Fields.Single(field => field.Name == "Closed").Value, out _))
                {
                    throw new InvalidDataException("An account-creation mutation has an invalid Closed value.");
                }
                break;
            case "balance":
                // A balance mutation may append to a destination of any kind, as long as its key
                // is known.
                if (mutation.Action != "append" ||
                    !destinationsByKey.ContainsKey(mutation.DestinationKey))
                {
                    throw new InvalidDataException(
                        "A balance mutation must append to a stable reviewed destination.");
                }
                RequireExactFieldNames(mutation, ["AsOfDate", "Balance", "LoanOutstanding",
                    "Notes", "Source", "VestedBalance"]);
                // ToDictionary cannot hit a duplicate key here, because the exact field list has
                // distinct names.
                Dictionary<string, string> balanceFields = mutation.Fields.ToDictionary(
                    field => field.Name, field => field.Value, StringComparer.Ordinal);
                // The date must be exactly yyyy-MM-dd. Balance must be canonical money.
                // LoanOutstanding and VestedBalance may be empty. Source must contain
                // non-whitespace text.
                if (!DateTime.TryParseExact(balanceFields["AsOfDate"], "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ||
                    !IsCanonicalMoney(balanceFields["Balance"], false) ||
                    !IsCanonicalMoney(balanceFields["LoanOutstanding"], true) ||
                    !IsCanonicalMoney(balanceFields["VestedBalance"], true) ||
                    string.IsNullOrWhiteSpace(balanceFields["Source"]))
                {
                    throw new InvalidDataException(
                        "A balance mutation contains an invalid date, amount, or source.");
                }
                break;
            case "binding":
                // A binding's EntityKey must equal its own OperationId, unlike the account case,
                // which keys on the destination.
                if (mutation.Action != "upsert" ||
                    !destinationsByKey.ContainsKey(mutation.DestinationKey) ||
                    !string.Equals(mutation.EntityKey, mutation.OperationId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "A binding mutation must upsert against a stable reviewed destination.");
                }
                RequireExactFieldNames(mutation, ["InstitutionKey", "SourceAccountKey"]);
                Dictionary<string, string> bindingFields = mutation.Fields.ToDictionary(
                    field => field.Name, field => field.Value, StringComparer.Ordinal);
                // SourceAccountKey must always pass IsLowerHex at Sha256HexLength. InstitutionKey
                // may be empty, but if it is present it must pass the same check.
                if (!IsLowerHex(bindingFields["SourceAccountKey"], Sha256HexLength) ||
                    (bindingFields["InstitutionKey"].Length > 0 &&
                     !IsLowerHex(bindingFields["InstitutionKey"], Sha256HexLength)))
                {
                    throw new InvalidDataException(
                        "A binding mutation does not use the canonical one-way source identities.");
                }
                break;
            default:
                throw new InvalidDataException("The import review contains an unsupported entity mutation class.");
        }
    }

    /// <summary>
    /// The comparison is order- and case-sensitive. Actual names ["B","A"] against expected
    /// ["A","B"] fail, and so does any extra or missing name.
    /// </summary>
    private static void RequireExactFieldNames(
        ImportReviewEntityMutation mutation,
        IEnumerable<string> expectedNames)
    {
        if (!mutation.Fields.Select(field => field.Name).SequenceEqual(expectedNames, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                $"A {mutation.EntityClass} mutation does not contain its exact field contract.");
        }
    }

    /// <summary>
    /// An empty value passes only when allowEmpty is set. Otherwise the text must parse with at
    /// most a leading sign and a decimal point, then round-trip exactly to two decimals. "12.50"
    /// passes, while "12.5", "+12.50" and "1,200.00" fail.
    /// </summary>
    private static bool IsCanonicalMoney(string value, bool allowEmpty) =>
        value.Length == 0
            ? allowEmpty
            : decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                  CultureInfo.InvariantCulture, out decimal parsed) &&
              string.Equals(value, parsed.ToString("0.00", CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>
    /// For each create-account destination, exactly one account mutation and one source account
    /// must point at it. The mutation's Closed flag must agree with the source's inventory action.
    /// Finally, every account mutation must target some create-account destination.
    /// </summary>
    private static void ValidateAccountCreationMutations(
        IReadOnlyCollection<ImportReviewDestinationRef> destinations,
        IReadOnlyCollection<ImportReviewSourceAccount> sourceAccounts,
        IReadOnlyCollection<ImportReviewEntityMutation> mutations)
    {
        var accountMutations = mutations
            .Where(mutation => mutation.EntityClass == "account")
            .ToList();
        foreach (ImportReviewDestinationRef destination in
            destinations.Where(destination => destination.Kind == "create-account"))
        {
            var destinationMutations = accountMutations
                .Where(mutation => string.Equals(
                    mutation.DestinationKey, destination.Key, StringComparison.Ordinal))
                .ToList();
            var destinationSources = sourceAccounts
                .Where(account => string.Equals(
                    account.DestinationKey, destination.Key, StringComparison.Ordinal))
                .ToList();
            if (destinationMutations.Count != 1 || destinationSources.Count != 1)
            {
                throw new InvalidDataException(
                    "Each create-account destination must have exactly one source decision and one account-creation mutation.");
            }
            // Single assumes exactly one Closed field, which the shape check enforces.
            string closedValue = destinationMutations[0]
                .Fields.Single(field => field.Name == "Closed").Value;
            string inventoryAction = destinationSources[0].InventoryAction;
            // Closed must parse and equal whether the action is "create-closed", and the action
            // must be one of the two create values. For example, "create-closed" with "True"
            // passes, but "create-active" with "True" fails.
            if (!bool.TryParse(closedValue, out bool parsedMutationClosed) ||
                parsedMutationClosed != string.Equals(
                    inventoryAction,
                    "create-closed",
                    StringComparison.Ordinal) ||
                inventoryAction is not ("create-active" or "create-closed"))
            {
                throw new InvalidDataException(
                    "The account-creation mutation does not match its reviewed active/closed inventory action.");
            }
        }
        // This catches account mutations aimed at destinations of another kind or unknown key,
        // which the per-destination loop above never visits.
        if (accountMutations.Any(mutation => !destinations.Any(destination =>
            destination.Kind == "create-account" &&
            string.Equals(destination.Key, mutation.DestinationKey, StringComparison.Ordinal))))
        {
            throw new InvalidDataException(
                "An account-creation mutation does not have a create-account destination.");
        }
    }
}
