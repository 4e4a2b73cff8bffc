/*
 * Declares immutable receipt records: one receipt's metadata, with its amount held as text beside
 * a display form, and a household's receipt list at a revision with paging fields.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ZenviVia.Services;

public sealed record LocalReceiptView(
    int ReceiptId,
    string Date,
    string Vendor,
    string Amount,
    string AmountDisplay,
    string Notes,
    string ContentType,
    long SizeBytes,
    string CreatedAtUtc);

public sealed record LocalReceiptsView(
    Guid HouseholdId,
    string Revision,
    LocalReceiptView[] Receipts,
    bool Truncated,
    int? NextOffset);
