/*
 * Stores a refusal kind in an exception's Data dictionary so that callers can find it anywhere in
 * an inner-exception chain. The remaining classes are settable data holders for accounts,
 * bindings, balances, reservations and a hashed rollback intent.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Tags exceptions with the kind of import review refusal they stand for,
/// and checks an exception chain for a given kind.
/// </summary>
public static class ImportReviewRefusal
{
    /// <summary>
    /// Mark and Is must both use this key in Exception.Data.
    /// </summary>
    private const string KindKey = "BrimeMex.ImportReviewRefusalKind";
    public const string StorageFull = "storage-full";
    public const string ListingChanged = "listing-changed";

    public static TException Mark<TException>(TException ex, string kind) where TException : Exception
    {
        // Overwrites any earlier kind on the same exception, so only the last mark counts.
        // Returning the typed exception allows throw Mark(new X(...), kind).
        ex.Data[KindKey] = kind;
        return ex;
    }

    public static bool Is(Exception ex, string kind)
    {
        // Walks inward through InnerException, so a mark on a wrapped exception still matches. The
        // ordinal comparison means case must match exactly.
        for (var current = ex; current != null; current = current.InnerException)
            if (current.Data[KindKey] is string actual && string.Equals(actual, kind, StringComparison.Ordinal))
                return true;
        return false;
    }
}

internal sealed class ImportReviewRollbackBalanceIdentity
{
    public int BalanceId { get; set; }
    public string ContentFingerprint { get; set; } = "";
}


internal sealed class ImportReviewRollbackBinding
{
    public int AccountId { get; set; }
    public string SourceKind { get; set; }
    public string SourceIdentityVersion { get; set; }
    public string NormalizationVersion { get; set; }
    public string OfficialName { get; set; }
    public DateTime? FirstSeenUtc { get; set; }
    public string BindingId { get; set; } = "";
    public string SourceAccountKey { get; set; } = "";
    public string InstitutionKey { get; set; } = "";
}
internal sealed class ImportReviewRollbackAccountReservation
{
    public int AccountId { get; set; }
    public string OperationId { get; set; } = "";
}
internal sealed class ImportReviewRollbackAccountIdentity
{
    public int AccountId { get; set; }
    public string ContentFingerprint { get; set; } = "";
}

internal sealed class ImportReviewScopedRollbackIntentEnvelope
{
    public ImportReviewScopedRollbackIntent Intent { get; set; }
    public string IntentHash { get; set; } = "";
}
