/*
 * Holds a recurring schedule plus client, tax and line fields matching those on Invoice, with
 * totals worked out by the same formulas.
 */
namespace ZenviVia.Core;

public class RecurringInvoiceTemplate
{
    public string Id { get; set; } = "";
    public string SourceInvoiceId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Stored as given; RecurringInvoiceCadence.Normalize reads an unknown value as Monthly.
    /// </summary>
    public string Cadence { get; set; } = RecurringInvoiceCadence.Monthly;
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime NextIssueDate { get; set; } = DateTime.Today;
    public int DueInDays { get; set; } = 14;
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string ClientDetails { get; set; } = "";
    public string TaxLabel { get; set; } = "Tax";
    public decimal TaxRatePercent { get; set; }
    public string Reference { get; set; } = "";
    public string Terms { get; set; } = "";
    public string PaymentLink { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<InvoiceLine> Lines { get; set; } = new();
    public bool IsPaused { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? LastGeneratedAtUtc { get; set; }

    public decimal Subtotal => Lines.Sum(l => l.LineTotal);
    /// <summary>
    /// Tax is rounded once on the subtotal, not per line: lines of 10.00 and 5.00 at 7.5% give
    /// 15.00 × 0.075 = 1.125 → 1.13, for a total of 16.13.
    /// </summary>
    public decimal TaxAmount => Math.Round(Subtotal * (TaxRatePercent / 100m), 2, MidpointRounding.AwayFromZero);
    public decimal Total => Subtotal + TaxAmount;
}
