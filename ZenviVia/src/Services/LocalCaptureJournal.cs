/*
 * Holds a household's capture receipts, along with a schema version and a revision string, in a
 * record that can be serialized to JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// When written to JSON, CompactedRequests is left out while it is zero, and MileageSetAsideThrough
/// is left out while it is null.
/// </summary>
internal sealed record LocalCaptureJournal(
    int SchemaVersion,
    Guid HouseholdId,
    string Revision,
    List<LocalCaptureReceipt> Receipts,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long CompactedRequests = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string MileageSetAsideThrough = null);
