/*
 * Plain records for ledger transactions with optional split and business-share identifiers,
 * deposit candidates with their current category, mileage rows, and payee-substring usage
 * overrides.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

public class Transaction
{
    public DateTime Date { get; set; }
    public string Account { get; set; } = "";
    public int AccountId { get; set; }
    public string Payee { get; set; } = "";
    public string RawPayee { get; set; } = "";
    public string Description { get; set; } = "";
    public string Usage { get; set; } = "";
    public string Category { get; set; } = "";
    public string Exclusion { get; set; } = "";
    /// <summary>
    /// When serializing, a null override is left out of the JSON entirely instead of being written
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReportExclusionOverride { get; set; }
    public decimal Amount { get; set; }
    public string TransferGroupId { get; set; } = "";
    public bool OverrideApplied { get; set; }
    public string CategorySource { get; set; } = "";

    // Review workstation fields. These are optional: SimpleCsv loads keep the old parser
    // shape, while Finance.sqlite replay opts into the extra ledger identifiers.
    public int LedgerTransactionId { get; set; }
    public int SplitIndex { get; set; }
    /// <summary>
    /// A zero SplitTotal, the default when no split data is loaded, makes IsSplit false.
    /// </summary>
    public int SplitTotal { get; set; }
    public decimal SplitOfAmount { get; set; }
    public bool IsBusinessShare { get; set; }
    public bool IsSplit => SplitTotal > 0;
}

public class DepositCandidate
{
    public int TransactionId { get; set; }
    public DateTime Date { get; set; }
    public string Payee { get; set; } = "";
    public decimal Amount { get; set; }
    public int CurrentCategoryId { get; set; }
    public string CurrentCategory { get; set; } = "";
}

public class MileageImportRow
{
    public DateTime Date { get; set; }
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    /// <summary>
    /// Miles is a decimal, so fractional distances keep their precision.
    /// </summary>
    public decimal Miles { get; set; }
    public string Purpose { get; set; } = "";
    public string Notes { get; set; } = "";
}

public class TransactionOverride
{
    public string PayeeContains { get; set; } = "";
    public string OverrideUsage { get; set; } = "";
    public string Notes { get; set; } = "";
}
