/*
 * Types for saving a captured PDF statement: a record for a stored file, a class of init-only
 * capture details, and three InvalidOperationException subtypes. Each exception carries a fixed
 * user-facing message, for locked data, an unfinished encryption change, or a statement that is
 * too large.
 */
namespace ZenviVia.Services;

public sealed record CapturedPdfFile(
    string FileName,
    long StoredBytes,
    DateTime CreatedUtc);

public sealed class CapturedPdfCapture
{
    public string OriginalFileName { get; init; }
    public string SourceUrl { get; init; }
    public string BankHostname { get; init; }
    public string? PrivateRefreshIntentId { get; init; }
    public int PrivateRefreshFinancialSiteId { get; init; }
    public string? PrivateRefreshSiteName { get; init; }
    public string? PrivateRefreshInstitutionId { get; init; }
    public string? PrivateRefreshCaptureEvidence { get; init; }
    /// <summary>
    /// These defaults are read when the object is created, not when the page was captured, unless
    /// the caller sets them. CapturedVia defaults to an empty string rather than null.
    /// </summary>
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime CapturedAtLocal { get; init; } = DateTime.Now;
    public string CapturedVia { get; init; } = "";
}

public sealed class CapturedPdfLockedException : InvalidOperationException
{
    public CapturedPdfLockedException()
        : base("BrimeMex's data is locked, so this statement was not saved or opened.") { }
}

public sealed class EncryptionChangeUnfinishedException : InvalidOperationException
{
    public EncryptionChangeUnfinishedException()
        : base("Encryption was not turned off, and nothing was changed: an earlier change to encryption has not finished yet. It finishes once BrimeMex can keep this data's key on this computer.") { }
}

public sealed class CapturedPdfTooLargeException : InvalidOperationException
{
    public CapturedPdfTooLargeException()
        : base("This statement is larger than BrimeMex keeps, so it was not saved or opened.") { }
}
