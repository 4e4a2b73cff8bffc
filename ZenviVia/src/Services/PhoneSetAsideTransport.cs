using System.Security.Cryptography;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record PhoneRecoveryStoreInspection(LocalHouseholdProfile Household, string RecordRevision, bool HasPendingRequest, string StoredDigest, string CaptureRevision, bool HasPendingCaptureRequest);

public sealed record PhoneRecoveryArchiveInspection(PhoneRecoveryMetadata Metadata, LocalHouseholdProfile Household);

/// <summary>The displayed identity of a set-aside artifact before its destination is chosen.</summary>
public sealed record PhoneSetAsideInfo(
    Guid HouseholdId,
    string Kind,
    string ThroughDate,
    int AccountId,
    string ExpectedRevision,
    int ItemCount,
    int RemainingCount,
    string SetAsideDigest,
    string FileName,
    string ContentType,
    long Length,
    string? ClosesThrough = null);

/// <summary>The request and Set-Aside details one artifact would carry.</summary>
public sealed record PhoneSetAsidePreview(Guid HouseholdId, string Kind, string ThroughDate, int AccountId, string ExpectedRevision, int ItemCount, int RemainingCount, string? ClosesThrough = null);

/// <summary>Rejection of an artifact whose period does not fit this device's timeline.</summary>
public sealed class PhoneSetAsidePeriodException(string message) : InvalidOperationException(message);

/// <summary>A verified artifact held open until it is written out; the
/// held buffer is zeroed with <c>CryptographicOperations.ZeroMemory</c> on disposal.</summary>
public sealed class PhoneSetAsideSnapshot : IDisposable
{
    /// <summary>
    /// Serializes CopyTo against Dispose.
    /// </summary>
    private readonly object _gate = new();
    private byte[]? _bytes;
    public PhoneSetAsideInfo Info { get; }

    internal PhoneSetAsideSnapshot(byte[] bytes, PhoneSetAsideInfo info)
    {
        // The snapshot keeps the passed array itself, so the caller must not reuse or change it
        // afterwards.
        _bytes = bytes;
        Info = info;
    }

    /// <summary>Write the verified bytes to one sink; the caller opens and closes the destination.</summary>
    public void CopyTo(Stream nativeSink)
    {
        ArgumentNullException.ThrowIfNull(nativeSink);
        lock (_gate)
        {
            // Dispose sets the buffer to null under the same lock, so a copy never writes from a
            // buffer being wiped; a write after disposal throws instead.
            ObjectDisposedException.ThrowIf(_bytes is null, this);
            nativeSink.Write(_bytes);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls are harmless: once the buffer is null, the wipe is skipped.
            if (_bytes is not null)
            {
                // Zero the buffer before dropping the reference so the verified artifact does not
                // linger in memory; ZeroMemory writes over every byte the snapshot holds.
                CryptographicOperations.ZeroMemory(_bytes);
            }
            _bytes = null;
        }
    }
}
