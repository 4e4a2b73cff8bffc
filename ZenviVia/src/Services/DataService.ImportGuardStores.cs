using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>A stored balance snapshot as the import-review guard sees it.</summary>
public sealed record StoredImportBalance(ImportReviewDestinationRef? Destination);

/// <summary>A stored import rule's destination scope as the import-review guard sees it.</summary>
public sealed record StoredImportRuleScope(
    string? InstitutionScope, string? AccountScope, string? AccountNumberScope, string? OwnerScope);

/// <summary>One effective category line of a ledger row, with whether savings pace admits it.</summary>
public sealed record ExcludedAutoCategoryFlow(
    LedgerTransaction Row, EffectiveCategoryLine Line, bool Admitted, bool AdmittedForSoleAccount);

public static class ExcludedAutoCategoryService
{
    /// <summary>
    /// A row excluded from budget is never admitted. A transfer between own accounts is admitted
    /// only for a one-account goal (its full signed flow), not for multi-account goals.
    /// </summary>
    public static IEnumerable<ExcludedAutoCategoryFlow> EffectiveCategoryLines(
        LedgerTransaction row,
        IReadOnlyDictionary<int, List<TransactionSplit>> splitsByTxId,
        IReadOnlyDictionary<int, string> categoryNames)
    {
        foreach (var line in DataService.EffectiveCategoryLines(row.TransactionId, row.CategoryId ?? 0, row.Amount, splitsByTxId))
        {
            bool sole = !row.ExcludedFromBudget;
            bool transfer = TransactionRegisterFilter.IsTransferBetweenOwnAccounts(
                categoryNames.GetValueOrDefault(line.CategoryId), row.TransferGroupId);
            yield return new ExcludedAutoCategoryFlow(row, line, sole && !transfer, sole);
        }
    }
}

public partial class DataService
{
    // This version keeps no stored import balances or import rules with a destination scope: staged
    // balances are committed straight onto an account (DataService.ImportReviewCoordinator, StagedImportService,
    // ImportReviewCommitService), and category rules and import presets carry no institution,
    // account, account-number or owner scope. Nothing writes such a store, so the guards see none.
    private List<StoredImportBalance> LoadDataJsonRawImportBalances() => [];

    private static List<StoredImportBalance> NormalizeImportBalances(IEnumerable<StoredImportBalance> balances) =>
        balances.Where(b => b is not null).ToList();

    private List<StoredImportRuleScope> LoadImportRules() => [];

    /// <summary>Some but not all of the four destination scopes are set.</summary>
    private static bool HasIncompleteDestinationScope(string? institution, string? account, string? accountNumber, string? owner)
    {
        int set = new[] { institution, account, accountNumber, owner }.Count(s => !string.IsNullOrWhiteSpace(s));
        return set > 0 && set < 4;
    }
}
