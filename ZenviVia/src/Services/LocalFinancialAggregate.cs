/*
 * Declares immutable positional records for a household's local financial overview, in which the
 * overview nests per-account views, balance coverage and activity totals, and each amount is held
 * as a string paired with a display string.
 */
using System;

namespace ZenviVia.Services;

/// <summary>
/// Record equality compares the array members by reference, so two coverages holding equal contents
/// in separate arrays are not equal.
/// </summary>
public sealed record LocalBalanceCoverage(
    int AccountCount,
    int ObservedAccountCount,
    int[] MissingAccountIds,
    string[] ObservationDates,
    bool HasMixedObservationDates,
    bool Complete);

public sealed record LocalActivityTotals(
    int TransactionCount,
    string PositiveAmount,
    string PositiveAmountDisplay,
    string NegativeAmount,
    string NegativeAmountDisplay,
    string NetAmount,
    string NetAmountDisplay);

public sealed record LocalOverviewView(
    Guid HouseholdId,
    string Revision,
    string Month,
    string AsOf,
    LocalAccountView[] Accounts,
    LocalBalanceCoverage BalanceCoverage,
    string NetRecordedBalance,
    string NetRecordedBalanceDisplay,
    LocalActivityTotals Activity);

public sealed record LocalAccountView(
    int AccountId,
    string DisplayName,
    string Kind,
    string Balance,
    string BalanceDisplay,
    string BalanceAsOf,
    bool IsLiability);
