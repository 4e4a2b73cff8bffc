/*
 * Declares immutable records for continuity enrollment: an offer, a response that wraps it with
 * phone key fields, stored entries, a versioned ring of entries, and an exception type.
 */
using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

public sealed record ContinuityEnrollmentOffer(
    int SchemaVersion,
    string SourceHouseholdId,
    string TargetHouseholdHash,
    string DeviceId,
    string PairingId,
    long DesktopEpoch,
    string ExpiresAtUtc,
    string RecipientKeyId,
    string RecipientPublicKey,
    string ReceiptKeyId,
    string ReceiptPublicKey
);

public sealed record ContinuityEnrollmentResponse(
    ContinuityEnrollmentOffer Offer,
    string PhoneKeyId,
    string PhonePublicKey,
    string Signature
);

/// <summary>
/// Internal only: unlike the public records, an entry holds the recipient and receipt private keys;
/// Response is nullable, so an entry can exist without one.
/// </summary>
internal sealed record ContinuityEnrollmentEntry(
    string HouseholdId,
    ContinuityEnrollmentOffer Offer,
    string RecipientPrivate,
    string ReceiptPrivate,
    ContinuityEnrollmentResponse? Response,
    bool Revoked
);

internal sealed record ContinuityEnrollmentRing(
    int SchemaVersion,
    List<ContinuityEnrollmentEntry> Entries
);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch this one.
/// </summary>
public sealed class ContinuityEnrollmentUnavailableException : InvalidOperationException
{
    public ContinuityEnrollmentUnavailableException(string message) : base(message) { }
}
