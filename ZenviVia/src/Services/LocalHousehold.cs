/*
 * Defines immutable record types that carry a household's accounts and transactions as view data.
 */
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public sealed record LocalTransactionView(
    int TransactionId,
    int AccountId,
    string Date,
    string Payee,
    string Amount,
    string AmountDisplay,
    string Notes,
    int? CategoryId,
    string CategoryName
);

/// <summary>
/// Records compare by value, so two views with equal array references and fields count as equal.
/// </summary>
public sealed record LocalRecordsView(
    Guid HouseholdId,
    string Revision,
    LocalAccountView[] Accounts,
    LocalTransactionView[] Transactions,
    bool Truncated,
    int? NextTransactionOffset
);
