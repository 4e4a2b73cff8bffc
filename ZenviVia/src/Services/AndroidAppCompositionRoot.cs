/*
 * Describes a generated accountant pack and optional business identity fields, and holds the
 * pack's bytes in a snapshot that can be written to a stream until it is disposed.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record PhoneAccountantPackInfo(Guid HouseholdId, int TaxYear, string SourceRevision, string FileName, string ContentType, long Length, AccountantTaxContext TaxContext, string ReceiptCoverage, DateTimeOffset GeneratedAt);
public sealed record PhoneBusinessIdentityInput(string BusinessName = "", string BusinessDescription = "", string PrincipalBusinessCode = "", string AccountingMethod = "", int? StartYear = null);
public sealed class PhoneAccountantPackSnapshot : IDisposable {
    public PhoneAccountantPackInfo Info { get; }
    private byte[]? _bytes;
    private readonly object _gate = new();

    internal PhoneAccountantPackSnapshot(byte[] bytes, PhoneAccountantPackInfo info) { _bytes = bytes; Info = info; }

    public void CopyTo(Stream nativeSink) {
        ArgumentNullException.ThrowIfNull(nativeSink);
        // The shared lock stops a concurrent Dispose from zeroing or clearing the buffer
        // mid-write; once disposed, this throws ObjectDisposedException.
        lock (_gate) { ObjectDisposedException.ThrowIf(_bytes is null, this); nativeSink.Write(_bytes); }
    }

    public void Dispose() {
        // Overwrites the bytes with zeros before dropping them; later calls find null and change
        // nothing.
        lock (_gate) { if (_bytes is { }) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_bytes); _bytes = null; }
    }
}
