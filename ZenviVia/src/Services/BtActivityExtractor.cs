namespace ZenviVia.Services;

/// Snippet for the /bt Offer Inspector form.
public class BtSnippet
{
    public int PositionInDoc { get; set; }
    public string Text { get; set; } = "";
    public string MatchedKeyword { get; set; } = "";
    public string Label { get; set; } = "";
    public BtSnippetCategory Category { get; set; } = BtSnippetCategory.GeneralLanguage;
}

/// Per-offer BT activity totals extracted from a statement.
public class BtActivitySummary
{
    public bool Found { get; set; }
    /// Balance-transfer amount for the statement period. 0 when the statement shows
    /// no active BT this period.
    public decimal BalanceTransfersAmount { get; set; }

    /// <summary>
    /// Any nonzero amount, including a negative one, reads as an active transfer. Only an exact
    /// zero gives the no-activity verdict.
    /// </summary>
    public string VerdictText => Found
        ? (BalanceTransfersAmount != 0
            ? $"Active BT detected: ${BalanceTransfersAmount:N2} in balance transfers"
            : "No active BT this statement period")
        : "Couldn't auto-detect activity totals — review the snippets below";

    /// <summary>
    /// Gives the same three outcomes as VerdictText: a nonzero amount is "warn", zero is "ok", and
    /// not found is "info".
    /// </summary>
    public string Severity => Found
        ? (BalanceTransfersAmount != 0 ? "warn" : "ok")
        : "info";
}

public class BtExtractionHint
{
    public string? CardLast4 { get; set; }
    public string? CardName { get; set; }
    public DateTime? PromoEndDate { get; set; }
    public DateTime? StatementDate { get; set; }
    public decimal? PostPromoApr { get; set; }
    public decimal? PromoApr { get; set; }
    public decimal? BtFeePercent { get; set; }
    public decimal? CurrentBalance { get; set; }
    public string? OfferId { get; set; }
    /// Which bank the import came from.
    public string? DetectedBank { get; set; }
}

/// One parsed statement transaction.
public class StatementTransaction
{
    /// <summary>
    /// Ordering of day and month in the source text is governed by the date order fields on the
    /// result.
    /// </summary>
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    /// Negative for debits.
    public decimal Amount { get; set; }
    public string RawAmountText { get; set; } = "";
}

/// One bank's reader output on raw text, for the parser-audit tool.
public class StatementTransactionResult
{
    public bool Supported { get; set; }
    public string Bank { get; set; } = "";
    public List<StatementTransaction> Transactions { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// A recognized statement with genuinely zero activity, as opposed to a
    /// statement the reader did not understand.
    public bool ZeroActivity { get; set; }
    /// True when the bank profile came up empty and the generic word-layout march
    /// produced these transactions instead.
    public bool UsedGenericReader { get; set; }
    /// Generic view columns plus any explicit $ debit/credit assignment.
    public List<PdfGenericColumnMetadata> GenericColumns { get; set; } = new();
    /// <summary>
    /// Both mappings start as empty arrays rather than null, so callers can read Length without a
    /// null check.
    /// </summary>
    public string[] SuggestedGenericMapping { get; set; } = Array.Empty<string>();
    public string[] AppliedGenericMapping { get; set; } = Array.Empty<string>();
    public string GenericColumnSummary { get; set; } = "";
    /// The contract that had to be supplied to reach a known reconciliation total.
    public PdfMoneyContract? AppliedMoneyContract { get; set; }
    public bool RequiresExplicitMoneyContract { get; set; }
    public PdfDateOrder? AppliedDateOrder { get; set; }
    public PdfDateOrder? SuggestedDateOrder { get; set; }
    public string SuggestedDateOrderReason { get; set; } = "";
    /// True when the reader had to guess which side of the ledger is a decrease.
    public bool SignConventionUnverified { get; set; }
    public decimal? StatementPurchasesTotal { get; set; }
    public decimal? StatementPaymentsCreditsTotal { get; set; }
    /// <summary>
    /// A printed purchases total counts even when it is zero. A payments total counts only when it
    /// is above zero, the same rule Reconciles uses.
    /// </summary>
    public bool HasPrintedTotals
        => StatementPurchasesTotal.HasValue || StatementPaymentsCreditsTotal is > 0m;
    /// Matches the printed statement totals, within a cent. Only meaningful when
    /// HasPrintedTotals.
    public bool Reconciles
    {
        get
        {
            // With neither total printed this returns true. A payments total of zero or below is
            // never compared. For example, printed purchases of 120.00 against 120.01 extracted
            // passes, but 120.02 extracted fails.
            if (StatementPurchasesTotal is { } p && Math.Abs(ExtractedPurchases - p) > 0.01m) return false;
            if (StatementPaymentsCreditsTotal is { } c && c > 0m && Math.Abs(ExtractedPaymentsCredits - c) > 0.01m) return false;
            return true;
        }
    }
    /// <summary>
    /// Debits are stored negative, so they are negated here to give a positive purchases sum.
    /// Zero-amount rows fall into neither this sum nor the payments sum.
    /// </summary>
    public decimal ExtractedPurchases => Transactions.Where(t => t.Amount < 0).Sum(t => -t.Amount);
    public decimal ExtractedPaymentsCredits => Transactions.Where(t => t.Amount > 0).Sum(t => t.Amount);
}
