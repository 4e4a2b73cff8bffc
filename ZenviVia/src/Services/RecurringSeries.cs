/*
 * One payee's repeating charges as a series, with its transactions, date span, cadence and median
 * figures.
 */
namespace ZenviVia.Services;

public class RecurringSeries
{
    public string NormalizedKey { get; set; } = "";
    public string DisplayPayee { get; set; } = "";
    public string Category { get; set; } = "";
    public string Account { get; set; } = "";
    public int MonthsSeen { get; set; }
    public string Cadence { get; set; } = "Monthly";
    public DateTime FirstDate { get; set; }
    public DateTime LastDate { get; set; }
    public decimal MedianCharge { get; set; }
    public decimal MedianMonthly { get; set; }
    public decimal AnnualizedTotal { get; set; }
    public int Occurrences { get; set; }
    /// <summary>
    /// Active when the last charge falls within 45 days of today's local date; a LastDate in the
    /// future also counts.
    /// </summary>
    public bool IsActiveRecent => (DateTime.Today - LastDate).TotalDays <= 45;
    public List<Transaction> Transactions { get; set; } = new();
}
