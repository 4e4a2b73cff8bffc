using System;

namespace ZenviVia.Services;

/// <summary>
/// Classifies a transaction as an <i>account‑movement</i>: money moved between your
/// own accounts. Such a row becomes an internal transfer that is excluded from the
/// budget and grouped under its own transfer id.
/// </summary>
public static class AccountActivityClassifier
{
    /// <summary>
    /// Overwrites the category with transferCategoryId even when it is null, so a null argument
    /// clears any existing category.
    /// </summary>
    public static void MarkAsAccountTransfer(LedgerTransaction row, int? transferCategoryId)
    {
        row.CategoryId = transferCategoryId;
        row.ExcludedFromBudget = true;
        // Each call makes a fresh id, so calling twice regroups the row apart from its earlier
        // partner.
        row.TransferGroupId = $"acct-activity-{Guid.NewGuid():N}";
    }
}
