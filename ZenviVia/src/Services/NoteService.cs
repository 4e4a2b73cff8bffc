/*
 * Declares immutable records for notes, locally stored receipts, and note and mileage-trip views;
 * they hold data only, with no behavior.
 */
using System;

namespace ZenviVia.Services;

public sealed record NoteEntry(
    int Id,
    DateTime Date,
    string Text);

public sealed record LocalReceiptEntry(
    int Id,
    DateTime Date,
    string Vendor,
    decimal? Amount,
    string? Notes,
    string AttachmentFileName,
    string ContentType,
    long SizeBytes,
    DateTimeOffset CreatedAtUtc);

public sealed record LocalNoteView(
    int NoteId,
    string Date,
    string Text);

/// <summary>
/// Truncated and NextOffset default to false and null, so a caller can leave them out when it
/// returns the full note list.
/// </summary>
public sealed record LocalNotesView(
    Guid HouseholdId,
    string Revision,
    LocalNoteView[] Notes,
    bool Truncated = false,
    int? NextOffset = null);

public sealed record LocalMileageTripView(
    int MileageId,
    string Date,
    string? StartLocation,
    string? EndLocation,
    string? Purpose,
    string Miles,
    string DeductibleAmount,
    string DeductibleAmountDisplay,
    string? Notes);
