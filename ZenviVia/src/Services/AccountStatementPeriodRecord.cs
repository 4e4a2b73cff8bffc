namespace ZenviVia.Services;

/// <summary>
/// One registered statement period in the statement reconciliation registry: the statement's own
/// evidence (balances, posted rows, coverage, stored file and its hash), the user-confirmed repair
/// rows, and the stored verdict of the last reconciliation (null when unverified).
/// </summary>
public sealed class AccountStatementPeriodRecord
{
    public string PeriodId { get; set; } = "";
    public int AccountId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public long OpeningBalanceMinorUnits { get; set; }
    public long ClosingBalanceMinorUnits { get; set; }
    public string StatementHash { get; set; } = "";
    public string StoredStatementFile { get; set; } = "";
    public string SourceKind { get; set; } = "user";
    public bool CompletePostedTransactionList { get; set; }
    public bool SingleCurrency { get; set; }
    public List<AccountStatementStoredActivity> Transactions { get; set; } = new();
    public List<AccountStatementCoverageRange> Coverage { get; set; } = new();
    public List<AccountStatementRepairRecord> Repairs { get; set; } = new();
    public AccountStatementStoredVerdict? Verdict { get; set; }

    /// <summary>A new period from a registration: its evidence copied, no repairs and no verdict yet.</summary>
    public static AccountStatementPeriodRecord FromRegistration(AccountStatementRegistration registration) => new()
    {
        PeriodId = registration.PeriodId,
        AccountId = registration.AccountId,
        PeriodStart = registration.PeriodStart,
        PeriodEnd = registration.PeriodEnd,
        CurrencyCode = registration.CurrencyCode,
        OpeningBalanceMinorUnits = registration.OpeningBalanceMinorUnits,
        ClosingBalanceMinorUnits = registration.ClosingBalanceMinorUnits,
        StatementHash = registration.StatementHash,
        StoredStatementFile = registration.StoredStatementFile,
        SourceKind = registration.SourceKind,
        CompletePostedTransactionList = registration.CompletePostedTransactionList,
        SingleCurrency = registration.SingleCurrency,
        Transactions = registration.Transactions.Select(row => new AccountStatementStoredActivity
        {
            RowId = row.RowId,
            Date = row.Date,
            AmountMinorUnits = row.AmountMinorUnits,
            Description = row.Description,
            SignResolved = row.SignResolved,
            RepairEligible = row.RepairEligible,
            RepairClass = row.RepairClass
        }).ToList(),
        Coverage = registration.Coverage.ToList()
    };
}

/// <summary>One posted statement row as stored with its period; amounts are signed minor units.</summary>
public sealed class AccountStatementStoredActivity
{
    public string RowId { get; set; } = "";
    public DateTime Date { get; set; }
    public long AmountMinorUnits { get; set; }
    public string Description { get; set; } = "";
    public bool SignResolved { get; set; } = true;
    public bool RepairEligible { get; set; }
    public string RepairClass { get; set; } = "";
}

/// <summary>A statement row the user confirmed into the ledger as a repair, and the ledger row it created.</summary>
public sealed class AccountStatementRepairRecord
{
    public string StatementRowId { get; set; } = "";
    public int TransactionId { get; set; }
    public DateTime ConfirmedAtUtc { get; set; }
}

/// <summary>One thing a statement and the ledger disagree on. StatementRowId is "" and LedgerTransactionId 0 where
/// the difference is not about one row.</summary>
public sealed record AccountStatementDifference(
    string Code,
    string StatementRowId,
    int LedgerTransactionId,
    DateTime Date,
    string Message);

/// <summary>The reconciliation result of one statement period (or of an account with none).</summary>
public sealed record AccountStatementVerification(
    string PeriodId,
    int AccountId,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    string Status,
    string VerificationValue,
    string Reason,
    string InputHash,
    string OverlapFingerprint,
    bool IsChecked,
    bool IsCurrent,
    int RepairCount,
    IReadOnlyList<AccountStatementDifference> Differences,
    DateTime? ReconciledAtUtc = null);

/// <summary>A verification as stored on its period, sealed by VerdictHash over its fields.</summary>
public sealed partial class AccountStatementStoredVerdict
{
    public string Status { get; set; } = "";
    public string VerificationValue { get; set; } = "";
    public string Reason { get; set; } = "";
    public string InputHash { get; set; } = "";
    public string OverlapFingerprint { get; set; } = "";
    public bool IsChecked { get; set; }
    public int RepairCount { get; set; }
    public DateTime ReconciledAtUtc { get; set; }
    public List<AccountStatementDifference> Differences { get; set; } = new();
    public string VerdictHash { get; set; } = "";

    /// <summary>The stored verdict read back as the current verification of its period.</summary>
    public AccountStatementVerification ToVerification(AccountStatementPeriodRecord period) => new(
        period.PeriodId, period.AccountId, period.PeriodStart, period.PeriodEnd,
        Status, VerificationValue, Reason, InputHash, OverlapFingerprint,
        IsChecked, true, RepairCount, Differences, ReconciledAtUtc);
}

/// <summary>Every verification status. A stored verdict is never "unverified": an unverified period has no verdict.</summary>
public static class AccountStatementVerificationStatuses
{
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "unverified", "failing", "checked-user-statement", "checked-provider-statement", "exceptions-accepted", "not-eligible"
    };
}

/// <summary>Every difference code reconciliation reports.</summary>
public static class AccountStatementDifferenceCodes
{
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "statement-file-changed", "incomplete-statement", "multiple-currencies", "unresolved-sign", "stale-pending-posted",
        "statement-invariant", "amount-changed", "missing-ledger-row", "extra-ledger-row",
        "ledger-closing-balance-missing", "ledger-closing-balance-changed"
    };
}

/// <summary>Every reason a period is not eligible for a checked verdict.</summary>
public static class AccountStatementIneligibleReasons
{
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "no contract for this account class", "coverage", "boundary", "overlap"
    };
}
