namespace ZenviVia.Services;

/// <summary>
/// The prefixes that say where a ledger row's source-row identity came from, and the check for
/// a canonical import-review identity: the prefix, a lowercase SHA-256 direction key, ":", and a
/// lowercase SHA-256 row key.
/// </summary>
public partial class DataService
{
    private const string ImportReviewSourceRowIdentityPrefix = "import-review:";
    private const string OfxSourceRowIdentityPrefix = "ofx-row:";
    private const string OcrSourceRowIdentityPrefix = "pdf-ocr:";
    private const string OcrV2SourceRowIdentityPrefix = "pdf-ocr-v2:";
    private const string StatementRepairSourceRowIdentityPrefix = "statement-repair:";

    private static bool IsCanonicalSourceRowIdentity(string? identity)
    {
        if (identity is null || !identity.StartsWith(ImportReviewSourceRowIdentityPrefix, StringComparison.Ordinal))
            return false;
        var keys = identity.AsSpan(ImportReviewSourceRowIdentityPrefix.Length);
        return keys.Length == Sha256HexLength * 2 + 1
            && keys[Sha256HexLength] == ':'
            && IsLowerHexRun(keys[..Sha256HexLength])
            && IsLowerHexRun(keys[(Sha256HexLength + 1)..]);
    }

    private static bool IsLowerHexRun(ReadOnlySpan<char> run)
    {
        foreach (var c in run)
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }
}
