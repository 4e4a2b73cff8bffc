/*
 * Gathers the figures behind a trust check (transaction review, data sanity, backup state, invoice
 * proof, cloud and AI touchpoints, PDF and attachment limits) as of a given time, and holds the
 * resulting headline, tone, primary action and cards. The snapshot splits its cards into two views
 * by tone.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record OperationalTrustInput(
    TransactionReviewReport TransactionReview,
    DataSanityReport Sanity,
    DateTime? LastBackupAt,
    int BackupCount,
    bool AutoBackupOnStartup,
    InvoiceProofSummary InvoiceProof,
    int CloudTouchpointCount,
    int AiTouchpointCount,
    int PdfMaxPages,
    int PdfTimeoutSeconds,
    long InvoiceAttachmentMaxBytes,
    bool IsPartnerScoped,
    DateTime AsOf,
    int NewestBackupLinksLeftOut = 0,
    bool NewestBackupLinksLeftOutUnreadable = false,
    IReadOnlyList<string>? NewestBackupSkippedFiles = null,
    bool NewestBackupSkippedFilesFullyNamed = true);

public sealed record OperationalTrustSnapshot(
    string Title,
    string Body,
    string Tone,
    string PrimaryActionLabel,
    string PrimaryActionHref,
    string PrimaryActionReason,
    bool IsPartnerScoped,
    IReadOnlyList<OperationalTrustCard> Cards)
{
    /// <summary>
    /// Placeholder with the "watch" tone and no cards, so both card views come back empty.
    /// </summary>
    public static OperationalTrustSnapshot Empty { get; } = new(
        "Trust checks are loading.",
        "",
        "watch",
        "",
        "",
        "",
        false,
        Array.Empty<OperationalTrustCard>());

    /// <summary>
    /// Only the exact string "good" counts as trusted; any other tone, including a different
    /// casing, goes to NeedsReview, and each read builds a new list.
    /// </summary>
    public IReadOnlyList<OperationalTrustCard> TrustedNow => Cards.Where(c => c.Tone == "good").ToList();
    public IReadOnlyList<OperationalTrustCard> NeedsReview => Cards.Where(c => c.Tone != "good").ToList();
}
