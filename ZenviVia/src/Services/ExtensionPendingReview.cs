namespace ZenviVia.Services;

/// <summary>A browser-extension capture staged for review rather than imported straight away.</summary>
public sealed record ExtensionPendingReview(
    string Id,
    string FileName,
    DateTime StagedAtUtc,
    string PrivateRefreshSiteName,
    string PrivateRefreshCaptureEvidence);

/// <summary>
/// A staged capture read for review: either Ok with its bytes and the fingerprint of exactly those bytes,
/// or not Ok with an error code and message and every other field empty.
/// </summary>
public sealed record ExtensionPendingReviewRead(
    bool Ok, string? Error, string? Message,
    string FileName, byte[] Bytes, string ContentFingerprint,
    string PrivateRefreshIntentId,
    int PrivateRefreshFinancialSiteId,
    string PrivateRefreshSiteName,
    string PrivateRefreshInstitutionId,
    string PrivateRefreshCaptureEvidence,
    string SourceUrl,
    string RequestUrl)
{
    public static ExtensionPendingReviewRead Success(
        string fileName, byte[] bytes, string contentFingerprint,
        string privateRefreshIntentId, int privateRefreshFinancialSiteId, string privateRefreshSiteName,
        string privateRefreshInstitutionId, string privateRefreshCaptureEvidence, string sourceUrl, string requestUrl) =>
        new(true, null, null, fileName, bytes, contentFingerprint, privateRefreshIntentId, privateRefreshFinancialSiteId,
            privateRefreshSiteName, privateRefreshInstitutionId, privateRefreshCaptureEvidence, sourceUrl, requestUrl);

    public static ExtensionPendingReviewRead Fail(string error, string message) =>
        new(false, error, message, "", [], "", "", 0, "", "", "", "", "");
}
