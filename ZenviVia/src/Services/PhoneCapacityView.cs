/*
 * Immutable record grouping one household's per-kind counts, record files, byte totals with their
 * limits, and two set-aside-through strings.
 */
namespace ZenviVia.Services;

/// <summary>
/// Record equality compares each field by value, except RecordFiles, which compares by array
/// reference.
/// </summary>
public sealed record PhoneCapacityView(
    Guid HouseholdId,
    PhoneCapacityCount Notes,
    PhoneCapacityCount Mileage,
    PhoneCapacityCount Receipts,
    PhoneCapacityCount Accounts,
    PhoneCapacityCount Categories,
    PhoneCapacityFile[] RecordFiles,
    long BackupBytes,
    long BackupLimit,
    long ReceiptBackupLimit,
    long AccountantPackInputBytes,
    long AccountantPackInputLimit,
    string TransactionsSetAsideThrough,
    string MileageSetAsideThrough);
