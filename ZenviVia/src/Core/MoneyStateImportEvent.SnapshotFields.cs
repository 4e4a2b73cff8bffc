/*
 * Holds one import record as plain settable properties: a generated Guid identity, optional batch
 * and account links, before, after and filed UTC times, paired before and after counts, two JSON
 * snapshot strings, a content digest and an optional notice.
 */
namespace ZenviVia.Core;

public sealed partial class MoneyStateImportEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ImportBatchId { get; set; }
    public Guid? ExternalAccountId { get; set; }
    public DateTime BeforeSnapshotDateUtc { get; set; } = DateTime.UtcNow;
    public DateTime AfterSnapshotDateUtc { get; set; } = DateTime.UtcNow;
    public DateTime FiledDateUtc { get; set; } = DateTime.UtcNow;
    public string SnapshotContentDigest { get; set; } = string.Empty;
    public int BeforeCoordinationCount { get; set; }
    public int AfterCoordinationCount { get; set; }
    public int BeforeVideCount { get; set; }
    public int AfterVideCount { get; set; }
    public int BeforeProposalCount { get; set; }
    public int AfterProposalCount { get; set; }
    /// <summary>
    /// Unset snapshots default to the empty JSON object rather than null or an empty string.
    /// </summary>
    public string BeforeSnapshotJson { get; set; } = "{}";
    public string AfterSnapshotJson { get; set; } = "{}";
    public string? SafetyBlockerNotice { get; set; }
}
