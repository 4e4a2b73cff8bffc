/*
 * Holds the result records for a watcher's file-review read. One carries the file that was read
 * with its review and refresh metadata; the other reports how a size-bounded file read ended.
 */
namespace ZenviVia.Services;

public sealed record WatcherReviewReadResult(
    bool Ok, string? Error, string? Message,
    string FileName, byte[] Bytes, string Preset,
    bool RequiresAccountRoutingReview,
    bool WasPresentedForReview,
    string ContentFingerprint,
    string PrivateRefreshIntentId,
    int PrivateRefreshFinancialSiteId,
    string PrivateRefreshSiteName,
    string PrivateRefreshInstitutionId,
    string PrivateRefreshCaptureEvidence)
{
    public static WatcherReviewReadResult Success(
        string fileName,
        byte[] bytes,
        string preset,
        bool requiresAccountRoutingReview,
        bool wasPresentedForReview,
        string contentFingerprint,
        string privateRefreshIntentId,
        int privateRefreshFinancialSiteId,
        string privateRefreshSiteName,
        string privateRefreshInstitutionId,
        string privateRefreshCaptureEvidence) =>
        new(true, null, null, fileName, bytes, preset,
            requiresAccountRoutingReview, wasPresentedForReview, contentFingerprint,
            privateRefreshIntentId, privateRefreshFinancialSiteId,
            privateRefreshSiteName, privateRefreshInstitutionId, privateRefreshCaptureEvidence);

    /// <summary>
    /// A failure fills every payload field with an empty string, an empty byte array or zero, so
    /// callers should test Ok before using them.
    /// </summary>
    public static WatcherReviewReadResult Fail(string error, string message) =>
        new(false, error, message, "", [], "", false, false, "", "", 0, "", "", "");
}

/// <summary>
/// Success, TooLarge and Missing each set exactly one flag. Failed sets none, which means the read
/// ended for some other reason.
/// </summary>
internal sealed record BoundedFileRead(bool Ok, bool IsTooLarge, bool IsMissing, byte[] Bytes)
{
    public static BoundedFileRead Success(byte[] bytes) => new(true, false, false, bytes);
    public static BoundedFileRead TooLarge() => new(false, true, false, []);
    public static BoundedFileRead Missing() => new(false, false, true, []);
    public static BoundedFileRead Failed() => new(false, false, false, []);
}
