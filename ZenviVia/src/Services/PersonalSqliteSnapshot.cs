/*
 * Groups personal finance data into one immutable record of fourteen read-only lists, from
 * accounts and ledger transactions to holdings, prices and equity grants, with a shared empty
 * instance and a plain key, value and notes row type.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public sealed record PersonalSqliteSnapshot(
    IReadOnlyList<Account> Accounts,
    IReadOnlyList<AccountBalance> AccountBalances,
    IReadOnlyList<Category> Categories,
    IReadOnlyList<LedgerTransaction> Transactions,
    IReadOnlyList<TransactionSplit> TransactionSplits,
    IReadOnlyList<TransactionOverride> TransactionOverrides,
    IReadOnlyList<Loan> Loans,
    IReadOnlyList<Holding> Holdings,
    IReadOnlyList<HoldingLot> HoldingLots,
    IReadOnlyList<SecurityPrice> Prices,
    IReadOnlyList<PersonalKeyValueRow> RetirementInputs,
    IReadOnlyList<EquityGrant> EquityGrants,
    IReadOnlyList<EquityVest> EquityVests,
    IReadOnlyList<EquitySale> EquitySales)
{
    /// <summary>
    /// One cached instance whose lists are all empty arrays, so callers can enumerate every list
    /// without null checks.
    /// </summary>
    public static PersonalSqliteSnapshot Empty { get; } = new(
        Array.Empty<Account>(),
        Array.Empty<AccountBalance>(),
        Array.Empty<Category>(),
        Array.Empty<LedgerTransaction>(),
        Array.Empty<TransactionSplit>(),
        Array.Empty<TransactionOverride>(),
        Array.Empty<Loan>(),
        Array.Empty<Holding>(),
        Array.Empty<HoldingLot>(),
        Array.Empty<SecurityPrice>(),
        Array.Empty<PersonalKeyValueRow>(),
        Array.Empty<EquityGrant>(),
        Array.Empty<EquityVest>(),
        Array.Empty<EquitySale>());
}

/// <summary>
/// A plain string row, used here for the retirement inputs list.
/// </summary>
public sealed record PersonalKeyValueRow(string Key, string Value, string Notes);
