/*
 * Collects cost-of-goods-sold inputs and inventory method answers, and derives the cost figure
 * from the amounts.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCCogsOrganizer
{
    public decimal BeginningInventory { get; set; }
    public decimal Purchases { get; set; }
    public decimal PersonalUseWithdrawals { get; set; }
    public decimal CostOfLabor { get; set; }
    public decimal MaterialsAndSupplies { get; set; }
    public decimal OtherCosts { get; set; }
    public decimal EndingInventory { get; set; }

    public string InventoryMethod { get; set; } = "";

    public string ValuationMethod { get; set; } = "";

    public string ChangedMethod { get; set; } = "";

    public string Form3115Status { get; set; } = "";

    public string PartIIIComplete { get; set; } = "";

    public string BooksLine4Reconciled { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>
    /// The sum is floored at zero, so a negative result never reaches callers. Example: beginning
    /// 1000, purchases 500, withdrawals 50, ending 1600 gives 1000 + 500 - 50 - 1600 = -150, which
    /// returns 0.
    /// </summary>
    public decimal CalculatedCogs =>
        Math.Max(
            0m,
            BeginningInventory
            + Purchases
            - PersonalUseWithdrawals
            + CostOfLabor
            + MaterialsAndSupplies
            + OtherCosts
            - EndingInventory);
}
