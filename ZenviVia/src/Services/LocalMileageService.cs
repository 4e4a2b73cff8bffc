/*
 * Declares immutable records: a paged view of one household's mileage trips at a revision, plus
 * internal records tying a capture request's id and fingerprint to a before/after revision change
 * on a file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZenviVia.Services;

public sealed record LocalMileageTripsView(
    Guid HouseholdId,
    string Revision,
    LocalMileageTripView[] Trips,
    bool Truncated,
    int? NextOffset);

internal sealed record LocalCaptureIntent(
    string BeforeRevision,
    string AfterRevision,
    string File,
    string Content);

internal sealed record LocalCaptureReceipt(Guid RequestId, string Fingerprint, LocalCaptureIntent Intent);
