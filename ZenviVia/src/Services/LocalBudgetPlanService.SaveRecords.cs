using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>A parsed request to commit one household budget period locally.</summary>
public sealed record LocalBudgetSaveCommand(
    Guid HouseholdId,
    string ExpectedRevision,
    Guid RequestId,
    string Month,
    LocalBudgetCategoryInput[] Categories);

/// <summary>The outcome of the budget-period write: success flag, message and the plan.</summary>
public sealed record LocalBudgetSaveResult(bool Success, string Message, LocalBudgetPlanView Plan);

/// <summary>
/// The request whose commit is still unresolved, held with its fingerprint and its exact content.
/// </summary>
internal sealed record LocalBudgetPendingRequest(
    Guid RequestId,
    string Fingerprint,
    string Month,
    LocalBudgetCategoryInput[] Categories);

/// <summary>One decided request's outcome and the fingerprint it decided on.</summary>
internal sealed record LocalBudgetReceipt(Guid RequestId, string Fingerprint, bool Success, string Message);

/// <summary>
/// The journal for a household's private data file: its current revision, the request still pending,
/// the receipts of decided requests, and how many requests have been compacted away.
/// </summary>
internal sealed record LocalBudgetJournal(
    int SchemaVersion,
    Guid HouseholdId,
    string Revision,
    LocalBudgetPendingRequest? Pending,
    List<LocalBudgetReceipt> Receipts,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    long CompactedRequests = 0);
