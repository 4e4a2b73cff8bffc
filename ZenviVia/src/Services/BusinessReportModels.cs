/*
 * Plain data shapes for the business reports. BusinessReportPack gathers one period's ledger rows
 * and the finished report sections: profit and loss, sales tax, revenue by client, expenses and
 * payments collected. Most report totals are computed properties that re-sum their row lists on
 * every read, so they stay in step with whatever rows are assigned. BusinessLedgerRow is
 * init-only, so a row cannot change once it is built, while the report classes expose setters so
 * they can be filled in after construction.
 */
using ZenviVia.Core;

namespace ZenviVia.Services;

// A single CSV the /api/business/reports/export endpoint downloads.
public sealed record BusinessReportCsv(string FileName, string Content);

// Everything the /reports/business page and the export endpoint need. Each report holds its rows
// for the whole selected period.
public sealed class BusinessReportPack
{
    /// <summary>
    /// DateTime.Today is read when each pack is constructed, so a pack built without setting Period
    /// defaults to the calendar year current at that moment.
    /// </summary>
    public BusinessReportPeriod Period { get; set; } = BusinessReportPeriod.ForYear(DateTime.Today.Year);

    public int BusinessAccountCount { get; set; }

    public DateTime? LatestActivityDate { get; set; }

    public string BasisStatement { get; set; } = "";

    public IReadOnlyList<BusinessLedgerRow> PersonalShareRows { get; set; } = [];

    public IReadOnlyList<BusinessLedgerRow> LedgerRows { get; set; } = [];

    public ProfitLossReport ProfitLoss { get; set; } = new();
    public SalesTaxReport SalesTax { get; set; } = new();
    public RevenueByClientReport RevenueByClient { get; set; } = new();
    public ExpenseReport ExpenseReport { get; set; } = new();
    public IReadOnlyList<PaymentCollectedRow> PaymentsCollected { get; set; } = [];

    /// <summary>
    /// True as soon as any one of the five lists has a row. PersonalShareRows and the ProfitLoss
    /// section are not checked, so a pack whose only rows are personal shares still reports false.
    /// </summary>
    public bool HasAnyActivity =>
        LedgerRows.Count > 0
        || SalesTax.Rows.Count > 0
        || RevenueByClient.Rows.Count > 0
        || ExpenseReport.Categories.Count > 0
        || PaymentsCollected.Count > 0;
}

// The synthesized payment event a Paid invoice's payment section renders as.
internal sealed class InvoicePaymentEvent
{
    public DateTime PaymentDate { get; set; }
    public string InvoiceId { get; set; } = "";
    public int InvoiceNumber { get; set; }
    public string PaymentId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public decimal TaxRatePercent { get; set; }
    public string TaxLabel { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public int? LinkedTransactionId { get; set; }
    public bool LinkedDepositCounts { get; set; }
}

public sealed class ProfitLossReport
{
    public const string NotOnScheduleCLineLabel = "Unmapped / no Schedule C line";

    public IReadOnlyList<ProfitLossGroup> CategoryRows { get; set; } = [];
    public IReadOnlyList<ProfitLossGroup> ScheduleCLineRows { get; set; } = [];
    public ProfitLossGroup NotOnScheduleCLine { get; set; }
    public IReadOnlyList<ProfitLossHeldOutRow> HeldOutRows { get; set; } = [];

    public decimal TotalIncome { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal TotalExpensesSigned { get; set; }
    public decimal NetIncome { get; set; }

    public decimal OwnerDrawsTotal { get; set; }
    public decimal OwnerContributionsTotal { get; set; }
    /// <summary>
    /// Re-summed on every read from HeldOutRows. An empty list gives 0m.
    /// </summary>
    public decimal HeldOutTotal => HeldOutRows.Sum(r => r.Amount);
    public int TransactionCount { get; set; }
}

public sealed class ProfitLossHeldOutRow
{
    public ScheduleCHeldOutReason Reason { get; set; }
    public string ReasonLabel { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal MoneyIn { get; set; }
    public decimal MoneyOut { get; set; }
    /// <summary>
    /// Both sides must be strictly positive. For example, MoneyIn 50 with MoneyOut 20 gives true,
    /// and MoneyIn 50 with MoneyOut 0 gives false.
    /// </summary>
    public bool HasBothDirections => MoneyIn > 0m && MoneyOut > 0m;
    public int TransactionCount { get; set; }
}

public sealed class ProfitLossGroup
{
    public string Label { get; set; } = "";
    public string ScheduleCLine { get; set; } = "";
    public decimal Income { get; set; }
    public decimal ExpensesSigned { get; set; }      // 0 on income-only groups
    /// <summary>
    /// Reports the signed figure as a positive size. For example, ExpensesSigned of -120.50 gives
    /// 120.50.
    /// </summary>
    public decimal ExpenseOutflow => Math.Abs(ExpensesSigned); // 0 on income-only groups
    public decimal Net { get; set; }
    public int TransactionCount { get; set; }
}

public sealed class SalesTaxReport
{
    public IReadOnlyList<SalesTaxSummaryRow> Rows { get; set; } = [];
    public string BasisStatement { get; set; } = "";

    /// <summary>
    /// This and TotalTaxCollected are summed across rows on each access. With no rows, both are 0m.
    /// </summary>
    public decimal TotalTaxableSubtotal => Rows.Sum(r => r.TaxableSubtotal);
    public decimal TotalTaxCollected => Rows.Sum(r => r.TaxCollected);
}

public sealed class SalesTaxSummaryRow
{
    public string TaxLabel { get; set; } = "";
    public decimal TaxRatePercent { get; set; }
    public decimal TaxableSubtotal { get; set; }
    public decimal TaxCollected { get; set; }
    public int InvoiceCount { get; set; }
}

public sealed class RevenueByClientReport
{
    public IReadOnlyList<RevenueByClientRow> Rows { get; set; } = [];
    public string BasisStatement { get; set; } = "";

    /// <summary>
    /// Sums each row's Total. The stored SharePercent values are not used or checked here, so they
    /// must be set consistently by whoever fills the rows.
    /// </summary>
    public decimal TotalRevenue => Rows.Sum(r => r.Total);
    public decimal TotalSubtotal => Rows.Sum(r => r.Subtotal);
    public decimal TotalTax => Rows.Sum(r => r.Tax);
}

public sealed class RevenueByClientRow
{
    public string ClientName { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public int InvoiceCount { get; set; }
    public decimal SharePercent { get; set; }
}

public sealed class ExpenseReport
{
    public IReadOnlyList<ExpenseCategoryRow> Categories { get; set; } = [];
    public string BasisStatement { get; set; } = "";

    /// <summary>
    /// Only category Amounts are added, and the nested Payees rows are ignored. Payee amounts
    /// therefore cannot be counted twice in this total.
    /// </summary>
    public decimal TotalExpenses => Categories.Sum(c => c.Amount);
}

public sealed class ExpenseCategoryRow
{
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
    public int TransactionCount { get; set; }
    public IReadOnlyList<ExpensePayeeRow> Payees { get; set; } = [];
}

public sealed class ExpensePayeeRow
{
    public string Payee { get; set; } = "";
    public decimal Amount { get; set; }
    public int TransactionCount { get; set; }
}

public sealed class PaymentCollectedRow
{
    public DateTime PaymentDate { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public string ClientName { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public PaymentDepositMatch? LinkedDeposit { get; set; }

    /// <summary>
    /// The text depends only on whether LinkedDeposit is null. The deposit's amount or date is
    /// never compared with the payment.
    /// </summary>
    public string MatchStatus => LinkedDeposit is not null ? "matched to deposit" : "not matched to a deposit";
}

public sealed class PaymentDepositMatch
{
    public int TransactionId { get; set; }
    public DateTime Date { get; set; }
    public string AccountName { get; set; } = "";
    public decimal Amount { get; set; }
}

// One business line of the ledger for a report period: a business-account transaction, or the
// business share of a personal-account transaction (one row per split leg), with where it lands on
// Schedule C and whether it is held out of the operating figures.
public sealed class BusinessLedgerRow
{
    /// <summary>
    /// Every property is init-only, so a row is fixed once its initializer runs. Changing a row
    /// means creating a new instance.
    /// </summary>
    public int TransactionId { get; init; }
    public DateTime Date { get; init; }
    public int AccountId { get; init; }
    public string AccountName { get; init; } = "";
    public string Payee { get; init; } = "";
    public string Description { get; init; } = "";
    public decimal Amount { get; init; }
    public string Category { get; init; } = "";
    public int? CategoryId { get; init; }
    public string Subcategory { get; init; } = "";
    public string ScheduleCLine { get; init; } = "";
    public ZenviVia.FinanceCore.ScheduleCLineSection? ScheduleCSection { get; init; }
    public string Source { get; init; } = "";
    public string Notes { get; init; } = "";
    public bool? ReportExclusionOverride { get; init; }
    /// <summary>
    /// OwnerEquity and HeldOutReason are both carried on the row. The CountsAsIncome and
    /// CountsAsExpense flags below do not look at either of them.
    /// </summary>
    public OwnerEquityFlow OwnerEquity { get; init; }
    /// <summary>Why the line is kept off Schedule C; null when it counts.</summary>
    public ScheduleCHeldOutReason? HeldOutReason { get; init; }
    public int SplitIndex { get; init; }
    public int SplitTotal { get; init; }
    /// <summary>
    /// A row with SplitTotal of 0 or 1 is not a split. A leg whose SplitTotal is 3 counts as split,
    /// whatever its SplitIndex.
    /// </summary>
    public bool IsSplit => SplitTotal > 1;
    public bool FromPersonalAccount { get; init; }

    // Money in is income and money out an expense; owner draws/contributions and held-out lines are
    // filtered out by the reports before these are summed.
    public bool CountsAsIncome => Amount > 0m;
    /// <summary>
    /// Both tests are strict, so an Amount of exactly 0m counts as neither income nor expense.
    /// </summary>
    public bool CountsAsExpense => Amount < 0m;
}
