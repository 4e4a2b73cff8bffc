/*
 * Holds accrual adjustment amounts and free-text status fields as mutable properties, with strings
 * defaulting to empty and decimals to zero; nothing here is calculated.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCAccrualOrganizer
{
    public decimal ReceivablesAdjustment { get; set; }

    public decimal PayablesAdjustment { get; set; }

    public decimal InventoryAdjustment { get; set; }

    public decimal OtherIncomeAdjustment { get; set; }

    public decimal OtherExpenseAdjustment { get; set; }

    public string ReconciliationStatus { get; set; } = "";

    public decimal Section481Adjustment { get; set; }

    public string MethodChange { get; set; } = "";

    public string Form3115Status { get; set; } = "";

    public string Notes { get; set; } = "";
}
