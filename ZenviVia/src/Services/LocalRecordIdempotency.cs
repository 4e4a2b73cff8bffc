using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>The outcome — and the immutable ID assignment — that the server recorded for one request.</summary>
/// <param name="RequestId">The caller-chosen, persisted client request key.</param>
/// <param name="Fingerprint">The SHA-256 of the caller-supplied record content, as <c>{schema version}:{lowercase hex}</c>.</param>
/// <param name="Intent">The assigned ID, recorded when the request was first accepted.</param>
internal sealed record LocalRecordReceipt(Guid RequestId, string Fingerprint, LocalRecordIntent Intent);

/// <summary>
/// The household's idempotency journal — the server-local record of every request it has accepted,
/// stored as its own file beside the revision-less pointer. Unlike the manifest (which the caller
/// re-signs wholesale on every advance), this journal is mutated only under the store's advisory lock,
/// so the which-host-on-retry decision is atomic across same-host processes.
/// </summary>
/// <param name="SchemaVersion">1.</param>
/// <param name="HouseholdId">Binds the journal to its household; verified on load.</param>
/// <param name="Revision">
/// The lowercase-hex SHA-256 of this journal's exact on-disk bytes — the journal's small, separate
/// analogue of the manifest's revision pin. It is not a full optimistic-concurrency claim (the journal
/// is edited under its own lock, not CAS-committed), but it lets a corrupted journal be detected and
/// refused rather than trusted.
/// </param>
/// <param name="Receipts">Every accepted request with its fingerprint and assigned ID.</param>
/// <param name="CompactedRequests">
/// How many keyed transaction requests have been compacted away — those receipts are gone, but
/// each folded into its still-present id's marker, so its fingerprint still lives in
/// <see cref="Services.LocalRecordTransaction.RequestFingerprint"/>. The counter is observability, not
/// an enforcement step: faithfulness is carried by the markers and the live record's distinctness
/// validation (a mutated request re-presents a different content set and is refused there). Nothing
/// reads it for enforcement; it just tells an operator how much has been compacted.
/// </param>
/// <param name="TransactionsSetAsideThrough">
/// The high-water mark of transaction-retention work the server has DURABLY CONFIRMED complete
/// — a local day id (<c>yyyymmdd</c>), compared as a string. <c>null</c> means no pass has ever been
/// confirmed. The compaction pass (<see cref="LocalRecordSnapshotTransactions.SetAsideAged"/>) walks
/// only what its anchored window could select that is <b>strictly after</b> this mark — so, because
/// today's civil date is monotonic, the steady-state pass does O(newly aged), not O(whole journal).
/// </param>
/// <param name="TransactionIdFloor">
/// A durable mint floor — no transaction ID at or below this ordinal is ever issued again. The
/// pass writes it (from its window-local counter) BEFORE it drops any receipt, in the SAME
/// journal commit, so a dropped receipt's (id, fingerprint) is already covered by construction and
/// the committed mark can never run ahead of the protection that lets it advance. The mint is
/// <c>max(transaction ids, this floor)</c> + 1; 0 = no compaction has ever run.
/// </param>
/// <param name="BalanceIdFloor">
/// The balance-id twin of <see cref="TransactionIdFloor"/> — truncation removes the highest
/// existing balance-id string from the manifest, and without this the server would mint that same id
/// again with different values, mooting the "same value as before, only identity changes" guarantee.
/// </param>
internal sealed record LocalRecordJournal(
    int SchemaVersion,
    Guid HouseholdId,
    string Revision,
    List<LocalRecordReceipt> Receipts,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    long CompactedRequests = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TransactionsSetAsideThrough = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int TransactionIdFloor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int BalanceIdFloor = 0)
{
}
