/*
 * One quarter-end 401(k) snapshot: vested balance, outstanding loan, total plan value and
 * free-text notes.
 */
namespace ZenviVia.Services;

using System;

public class K401QuarterPoint
{
    public DateTime QuarterEnd { get; set; }
    public decimal VestedBalance { get; set; }
    public decimal LoanOutstanding { get; set; }
    public decimal TotalPlanValue { get; set; }
    public string Notes { get; set; } = "";
}
