using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the camelCase service-envelope
/// types (<see cref="LedgerTransaction"/>, <see cref="TransactionAuditSnapshot"/>,
/// <see cref="TransactionAuditFingerprint"/>, and the small value records they embed) used by
/// the data service. The data service reads its request bodies and serializes its
/// response bodies with <c>JsonSerializer.Deserialize(body, type, DataServiceVersionMetadata.JsonOptions)</c>
/// / <c>JsonSerializer.Serialize(value, type, JsonOptions)</c> at varying runtime types, which
/// <c>IsCommandStartupBackupSupportedJsonShape</c> blocks when no generated context is
/// supplied — pushing startup backup to the ship-everything path and triggering the
/// reflection quarantine. Passing this context registers the metadata so
/// the sync serializer wrappers take the generated path. Mirrors the startup-backup
/// <c>StartupMonthlyBackupJsonContext</c> pattern.
/// </summary>
/// <remarks>
/// Like that context, this one carries NO <c>JsonSerializable</c> metadata for
/// <see cref="CenterBalance"/> / <see cref="DailyBalancePoint"/> and the other balance records:
/// <c>IsCommandStartupBackupSupportedJsonShape</c> withholds the backup for those shapes (no
/// metadata -&gt; unsupported -&gt; ship-everything), which backs
/// <c>CommandCenterTests.EnvelopeCommandRequestsSkipStartupBackup_RequestShapes</c>. A follow-up
/// adding balance metadata would flip those gates to backed and needs the re-entrancy review,
/// so they stay deferred.
/// </remarks>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(TransactionAuditSnapshot))]
[JsonSerializable(typeof(TransactionAuditFingerprint))]
internal sealed partial class DataServiceCamelCaseJsonContext : JsonSerializerContext
{
}
