/*
 * Defines the immutable records that make up one local money-state snapshot, plus a
 * source-generated System.Text.Json context that serializes it. The root view nests an overview,
 * which holds accounts, balance coverage and activity totals, and also carries an array of cards.
 * Only the root type is registered, and the generator also covers every type reachable from it,
 * writing property names in camelCase.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Positional record, so its parameters become init-only properties, and SchemaVersion is written
/// to JSON as schemaVersion.
/// </summary>
public sealed record LocalMoneyStateView(
    int SchemaVersion,
    Guid HouseholdId,
    string Revision,
    string AsOf,
    string PeriodLabel,
    string StatusLabel,
    string SummaryLine,
    string BoundaryLine,
    int TransactionCount,
    int CategoryReviewCount,
    int TransferReviewCount,
    int StaleBalanceCount,
    LocalOverviewView Overview,
    LocalMoneyStateCard[] Cards);

public sealed record LocalOverviewView(
    Guid HouseholdId,
    string Revision,
    string Month,
    string AsOf,
    LocalAccountView[] Accounts,
    LocalBalanceCoverage BalanceCoverage,
    string? NetRecordedBalance,
    string? NetRecordedBalanceDisplay,
    LocalActivityTotals Activity);

public sealed record LocalAccountView(
    int AccountId,
    string DisplayName,
    string Kind,
    string? Balance,
    string? BalanceDisplay,
    string? BalanceAsOf,
    bool IsLiability);

/// <summary>
/// No constructor logic ties Complete, the two counts and MissingAccountIds together, so whoever
/// builds this must keep them consistent.
/// </summary>
public sealed record LocalBalanceCoverage(
    int AccountCount,
    int ObservedAccountCount,
    int[] MissingAccountIds,
    string[] ObservationDates,
    bool HasMixedObservationDates,
    bool Complete);

/// <summary>
/// Amounts are carried as strings, each paired with its own display string, so the JSON holds no
/// numeric money values.
/// </summary>
public sealed record LocalActivityTotals(
    int TransactionCount,
    string PositiveAmount,
    string PositiveAmountDisplay,
    string NegativeAmount,
    string NegativeAmountDisplay,
    string NetAmount,
    string NetAmountDisplay);

public sealed record LocalMoneyStateCard(string Id, string Title, string Body, string Action);

[JsonSerializable(typeof(LocalMoneyStateView))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public sealed partial class LocalMoneyStateJsonContext : JsonSerializerContext
{
}
