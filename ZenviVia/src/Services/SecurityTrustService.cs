/*
 * Holds the facts a trust posture is judged from, such as folder, encryption, backups, app lock,
 * licence, tax rules and app mode as of a given time, and the resulting title, body, tone, cards
 * and attention items.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// The last four parameters have defaults, so callers that give no newest-backup details get zero
/// links left out, readable, no skipped-file list and fully named files.
/// </summary>
public sealed record TrustPostureInput(
    string DataFolder,
    string? FolderError,
    DataService.EncMode EncryptionMode,
    bool EncryptionLocked,
    bool EncryptionError,
    DateTime? LastBackupAt,
    int BackupCount,
    bool AutoBackupOnStartup,
    bool AppLockConfigured,
    int LockIdleMinutes,
    ActivationState ActivationState,
    DateTime? LicenseLastVerifiedAt,
    string LicenseKeyMasked,
    TaxRulesVersion TaxRules,
    int CloudTouchpointCount,
    string AppVersion,
    bool IsDemo,
    bool IsExploring,
    bool IsPartnerScoped,
    DateTime AsOf,
    int NewestBackupLinksLeftOut = 0,
    bool NewestBackupLinksLeftOutUnreadable = false,
    IReadOnlyList<string>? NewestBackupSkippedFiles = null,
    bool NewestBackupSkippedFilesFullyNamed = true);

public sealed record TrustPostureSnapshot(
    string Title,
    string Body,
    string Tone,
    IReadOnlyList<TrustPostureCard> Cards,
    IReadOnlyList<TrustAttentionItem> AttentionItems)
{
    /// <summary>
    /// One shared loading placeholder whose empty arrays let callers enumerate Cards and
    /// AttentionItems without null checks.
    /// </summary>
    public static TrustPostureSnapshot Empty { get; } = new(
        Title: "Trust posture is loading.",
        Body: "",
        Tone: "watch",
        Cards: Array.Empty<TrustPostureCard>(),
        AttentionItems: Array.Empty<TrustAttentionItem>());
}
