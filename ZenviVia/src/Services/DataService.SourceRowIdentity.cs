namespace ZenviVia.Services;

/// <summary>
/// The prefixes that say where a ledger row's source-row identity came from, and the check for
/// a canonical import-review identity: the prefix, a lowercase SHA-256 direction key, ":", and a
/// lowercase SHA-256 row key; or a reviewed OFX row's (OfxSourceRowIdentity): its prefix and a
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
        if (identity is not null && identity.StartsWith(OfxSourceRowIdentityPrefix, StringComparison.Ordinal))
            return identity.Length == OfxSourceRowIdentityPrefix.Length + Sha256HexLength && IsLowerHexRun(identity.AsSpan(OfxSourceRowIdentityPrefix.Length));
        if (identity is null || !identity.StartsWith(ImportReviewSourceRowIdentityPrefix, StringComparison.Ordinal))
            return false;
        var keys = identity.AsSpan(ImportReviewSourceRowIdentityPrefix.Length);
        return keys.Length == Sha256HexLength * 2 + 1
            && keys[Sha256HexLength] == ':'
            && IsLowerHexRun(keys[..Sha256HexLength])
            && IsLowerHexRun(keys[(Sha256HexLength + 1)..]);
    }

    /// <summary>Refuses an incoming row whose source-row identity the ledger already holds on a row with
    /// other money, date or destination.</summary>
    private static void ValidateSourceRowIdentities(IReadOnlyList<LedgerTransaction> existing, IReadOnlyList<LedgerTransaction> incoming)
    {
        var ledger = new Dictionary<string, LedgerTransaction>(StringComparer.Ordinal);
        foreach (var row in existing)
            if (row.SourceRowIdentity is { Length: > 0 } id) ledger.TryAdd(id, row);
        for (var i = 0; i < incoming.Count; i++)
        {
            if (incoming[i].SourceRowIdentity is not { Length: > 0 } id || !ledger.TryGetValue(id, out var held)) continue;
            if (held.Amount != incoming[i].Amount || held.Date.Date != incoming[i].Date.Date || held.AccountId != incoming[i].AccountId)
                throw new SourceRowIdentityConflictException(i, id);
        }
    }

    /// <summary>For each incoming row whose source-row identity is new to the ledger, the unmarked ledger rows
    /// (no identity) with the same account, date and amount, at most MaxCrossSourceMatchesPerCandidate of
    /// them; empty for every other row.</summary>
    private static LedgerTransaction[][] PossibleCrossSourceOverlapMatches(IReadOnlyList<LedgerTransaction> existing, IReadOnlyList<LedgerTransaction> incoming)
    {
        var known = existing.Where(r => r.SourceRowIdentity is { Length: > 0 })
            .Select(r => r.SourceRowIdentity!).ToHashSet(StringComparer.Ordinal);
        var unmarked = existing.Where(r => r.SourceRowIdentity is not { Length: > 0 })
            .ToLookup(r => (r.AccountId, r.Date.Date, r.Amount));
        return incoming.Select(row => row.SourceRowIdentity is { Length: > 0 } id && !known.Contains(id)
                ? unmarked[(row.AccountId, row.Date.Date, row.Amount)].Take(MaxCrossSourceMatchesPerCandidate).ToArray()
                : Array.Empty<LedgerTransaction>())
            .ToArray();
    }

    private static bool IsLowerHexRun(ReadOnlySpan<char> run)
    {
        foreach (var c in run)
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }
}
