using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Everything business.sqlite holds, as BusinessSqliteStore writes it in one transaction and
/// reads it back; the flat-file side builds the same shape so the two can be compared.
/// </summary>
public sealed record BusinessSqliteSnapshot(
    InvoiceStore Invoices,
    IReadOnlyList<Business1099PaymentDto> ContractorPayments,
    IReadOnlyList<BusinessAssetDto> Assets,
    IReadOnlyList<BusinessMileageTripDto> Mileage,
    IReadOnlyList<BusinessMonthlyDto> Monthly,
    IReadOnlyList<BusinessSettingDto> Settings,
    IReadOnlyList<ScheduleCMappingDto> ScheduleCMapping)
{
    public IReadOnlyList<ExpenseReceipt> ExpenseReceipts { get; init; } = [];
    public IReadOnlyList<ExpenseReceiptBinding> ExpenseReceiptBindings { get; init; } = [];

    /// <summary>No business data: what a failed SQLite read hands back while callers read the flat files.</summary>
    public static BusinessSqliteSnapshot Empty { get; } = new(new InvoiceStore(), [], [], [], [], [], []);
}

/// <summary>One payment to a contractor, the rows a 1099 is prepared from.</summary>
public sealed record Business1099PaymentDto(
    int Id,
    DateTime PaidOn,
    string Vendor,
    decimal Amount,
    string Purpose,
    string Notes);

/// <summary>
/// Ties an attached expense receipt to the ledger transaction it documents, at the transaction
/// revision it was attached against.
/// </summary>
public sealed record ExpenseReceiptBinding(string ReceiptId, int TransactionId, string TransactionRevision);

/// <summary>
/// Connection factory for the keyed business.sqlite. The data key is used only inside
/// <see cref="DataService.WithUnwrappedDek{T}"/> to open the connection, as for the personal store.
/// </summary>
public sealed class BusinessSqliteConnectionFactory
{
    private readonly DataService _data;
    private readonly string _dbPath;

    public BusinessSqliteConnectionFactory(DataService data, string dbPath)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _dbPath = string.IsNullOrWhiteSpace(dbPath)
            ? throw new ArgumentException("A database path is required.", nameof(dbPath))
            : dbPath;
    }

    public SqliteConnection Open() => _data.WithUnwrappedDek(dek => OpenKeyedDatabase(_dbPath, dek));

    /// <summary>
    /// Opens (creating if needed) the database at <paramref name="path"/> keyed with the data key,
    /// given to SQLite as its hex text. The native SQLite library must support encryption; one that
    /// does not refuses the keyed open.
    /// </summary>
    internal static SqliteConnection OpenKeyedDatabase(string path, ReadOnlySpan<byte> dek)
    {
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = Convert.ToHexString(dek),
        }.ToString();
        var connection = new SqliteConnection(connectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}
