/*
 * Declares a mutable batch of events for one binding, the events themselves, and an immutable plan
 * record that holds before and after state hashes, the last sequence, current rows and attention
 * items.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.Services;

public sealed class AccountSourceTransactionEventBatch
{
    /// <summary>
    /// Strings default to empty and the event list to a new empty list, so a fresh batch has no
    /// null members.
    /// </summary>
    public string BindingId { get; set; } = "";
    public string NormalizationVersion { get; set; } = "";
    public string ExpectedStateHash { get; set; } = "";
    public List<AccountSourceTransactionEvent> Events { get; set; } = [];
}

public sealed class AccountSourceTransactionEvent
{
    public string EventId { get; set; } = "";
    public long Sequence { get; set; }
    public string Kind { get; set; } = "";
    public string SourceTransactionKey { get; set; } = "";
    public DateTime Date { get; set; }
    public string TransactionStatus { get; set; } = "";
    public string ReplacesSourceTransactionKey { get; set; } = "";
    /// <summary>
    /// The amount is a whole count of minor currency units rather than a decimal.
    /// </summary>
    public long AmountMinorUnits { get; set; }
    public string Description { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
}

public sealed record AccountSourceTransactionEventPlan(
    string PlanHash,
    string BatchHash,
    string BindingId,
    int AccountId,
    string NormalizationVersion,
    string BeforeStateHash,
    string AfterStateHash,
    long LastSequence,
    IReadOnlyList<AccountSourceTransactionCurrentRow> CurrentRows,
    IReadOnlyList<AccountSourceTransactionAttention> Attention);
