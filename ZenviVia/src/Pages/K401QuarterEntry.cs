/*
 * Holds a single quarter-end record of vested balance, outstanding loan and free-text notes.
 */
namespace ZenviVia.Pages;

public class K401QuarterEntry
{
    public DateTime QuarterEnd { get; set; }
    public decimal VestedBalance { get; set; }
    public decimal LoanOutstanding { get; set; }
    public string Notes { get; set; } = "";
}
