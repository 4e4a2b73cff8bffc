/*
 * Defines the data shapes for tracking source transactions per account binding and for registering
 * account statements. Stored rows are built from events with FromEvent and duplicated with Copy. A
 * projection pairs an event plan with the binding state it yields. The status constants decide
 * which rows count as current. Statement registrations carry activity rows and coverage ranges.
 * None of the shown methods perform I/O; these types only hold state handed between callers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using Konscious.Security.Cryptography;
using SQLitePCL;

namespace ZenviVia.Services;

public sealed record AccountSourceTransactionCurrentRow(
    string BindingId,
    string SourceTransactionKey,
    string Status,
    DateTime Date,
    long AmountMinorUnits,
    string Description,
    string CurrencyCode,
    long LastSequence);

public sealed record AccountSourceTransactionAttention(
    string Code,
    string BindingId,
    string PendingSourceTransactionKey,
    string PostedSourceTransactionKey,
    DateTime Date,
    string Message);

public static class AccountSourceTransactionStatuses
{
    public const string Pending = "pending";
    public const string Posted = "posted";
    public const string Removed = "removed";
    public const string Replaced = "replaced";

    /// <summary>
    /// Only Pending and Posted are current, so Removed, Replaced and any unrecognised string give
    /// false. String == compares ordinally and is case-sensitive, so "Posted" with a capital letter
    /// is not treated as current.
    /// </summary>
    internal static bool IsCurrent(string status)
    {
        return status == Pending || status == Posted;
    }
}

/// <summary>
/// SchemaVersion starts at 1 and Bindings starts empty, so a freshly created registry never has a
/// null list.
/// </summary>
internal sealed class AccountSourceTransactionStateRegistry
{
    public int SchemaVersion { get; set; } = 1;
    public List<AccountSourceTransactionBindingState> Bindings { get; set; } = new();
}

internal sealed class AccountSourceTransactionBindingState
{
    /// <summary>
    /// Every string property defaults to "" rather than null, so code reading a new or partially
    /// filled state can compare values without null checks.
    /// </summary>
    public string BindingId { get; set; } = "";
    public string NormalizationVersion { get; set; } = "";
    public long LastSequence { get; set; }
    public int LastAccountId { get; set; }
    public string StateHash { get; set; } = "";
    public List<AccountSourceTransactionStoredRow> Rows { get; set; } = new();
    public string LastPlanHash { get; set; } = "";
    public string LastBatchHash { get; set; } = "";
    public string LastBeforeStateHash { get; set; } = "";
}

internal sealed record AccountSourceTransactionProjection(
    AccountSourceTransactionEventPlan Plan,
    AccountSourceTransactionBindingState State);

internal sealed class AccountSourceTransactionStoredRow
{
    public string SourceTransactionKey { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime Date { get; set; }
    public long AmountMinorUnits { get; set; }
    public string Description { get; set; } = "";
    public string CurrencyCode { get; set; } = "";
    public string ReplacedBySourceTransactionKey { get; set; } = "";
    public string LastEventId { get; set; } = "";
    public long LastSequence { get; set; }

    /// <summary>
    /// ReplacedBySourceTransactionKey is left as "" because the event supplies no value for it. The
    /// row's Status comes from the event's TransactionStatus, and LastEventId and LastSequence
    /// record which event produced the row.
    /// </summary>
    public static AccountSourceTransactionStoredRow FromEvent(AccountSourceTransactionEvent sourceEvent)
    {
        return new AccountSourceTransactionStoredRow
        {
            SourceTransactionKey = sourceEvent.SourceTransactionKey,
            Status = sourceEvent.TransactionStatus,
            Date = sourceEvent.Date,
            AmountMinorUnits = sourceEvent.AmountMinorUnits,
            Description = sourceEvent.Description,
            CurrencyCode = sourceEvent.CurrencyCode,
            LastEventId = sourceEvent.EventId,
            LastSequence = sourceEvent.Sequence
        };
    }

    /// <summary>
    /// Copies each property into a new instance, so changing the copy leaves the source row
    /// untouched. The properties are strings, DateTime and long, so a member-by-member copy is
    /// enough. Any property added to this class must also be added here, or copies will silently
    /// reset it to its default.
    /// </summary>
    public static AccountSourceTransactionStoredRow Copy(AccountSourceTransactionStoredRow row)
    {
        return new AccountSourceTransactionStoredRow
        {
            SourceTransactionKey = row.SourceTransactionKey,
            Status = row.Status,
            Date = row.Date,
            AmountMinorUnits = row.AmountMinorUnits,
            Description = row.Description,
            CurrencyCode = row.CurrencyCode,
            ReplacedBySourceTransactionKey = row.ReplacedBySourceTransactionKey,
            LastEventId = row.LastEventId,
            LastSequence = row.LastSequence
        };
    }
}

/// <summary>
/// Defaults are USD currency, "user" source kind, and both completeness flags set to true, so a
/// registration that sets neither flag claims a complete single-currency statement.
/// </summary>
public sealed class AccountStatementRegistration
{
    public int AccountId { get; set; }
    public string PeriodId { get; set; } = "";
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public long OpeningBalanceMinorUnits { get; set; }
    public long ClosingBalanceMinorUnits { get; set; }
    public string StatementHash { get; set; } = "";
    public string StoredStatementFile { get; set; } = "";
    public string SourceKind { get; set; } = "user";
    public bool CompletePostedTransactionList { get; set; } = true;
    public bool SingleCurrency { get; set; } = true;
    public List<AccountStatementActivity> Transactions { get; set; } = new();
    public List<AccountStatementCoverageRange> Coverage { get; set; } = new();
}

/// <summary>
/// SignResolved defaults to true, RepairEligible defaults to false, and RepairClass defaults to
/// empty, so plain activity rows need only the first four values.
/// </summary>
public sealed record AccountStatementActivity(
    string RowId,
    DateTime Date,
    long AmountMinorUnits,
    string Description,
    bool SignResolved = true,
    bool RepairEligible = false,
    string RepairClass = "");

/// <summary>
/// Nothing here checks that Start is on or before End.
/// </summary>
public sealed record AccountStatementCoverageRange(
    DateTime Start,
    DateTime End);
