/*
 * Per-payee spending across months: MerchantStat holds one payee's month-start-keyed amounts and
 * derived figures, and MerchantSummary gathers them with the month list and a grand total summed
 * from each merchant's Total.
 */
namespace ZenviVia.Services;

public class MerchantStat
{
    public string Payee { get; set; } = "";
    public string BusinessPersonal { get; set; } = "Personal"; // Business | Personal
    public Dictionary<DateTime, decimal> Amounts { get; set; } = new(); // by month-start date
    public decimal Total { get; set; }
    public int TxCount { get; set; }
    public decimal BusinessShare { get; set; }

    /// <summary>
    /// Returns zero instead of dividing when months is zero or negative.
    /// </summary>
    public decimal MonthlyAvg(int months) => months > 0 ? Total / months : 0m;
    public decimal AtMonth(DateTime m) => Amounts.GetValueOrDefault(m);
    public decimal Peak => Amounts.Count > 0 ? Amounts.Values.Max() : 0m;
}

public class MerchantSummary
{
    public List<DateTime> Months { get; set; } = new();
    public List<MerchantStat> Merchants { get; set; } = new();
    public int MonthsCovered { get; set; }
    public decimal GrandTotal => Merchants.Sum(m => m.Total);
}
