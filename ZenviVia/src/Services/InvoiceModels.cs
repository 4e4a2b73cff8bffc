/*
 * Defines the JSON-serialisable invoicing model: a store that holds the business profile,
 * numbering counters, invoices, clients and recurring templates. Invoice and
 * RecurringInvoiceTemplate recompute subtotal, tax and total from their lines on every read.
 * Invoice also derives balance, settlement, overdue and income-matching flags from its payments,
 * credits, status, dates and linked transaction, so none of these figures is stored.
 */
using System.Text.Json.Serialization;

namespace ZenviVia.Services;

/// <summary>
/// Client invoice data and billing rules, deliberately separate from finance
/// import aliasing and dashboard analytics.
/// </summary>
public class InvoiceStore
{
    public InvoiceProfile Profile { get; set; } = new();
    public int NextInvoiceNumber { get; set; }
    /// <summary>
    /// Estimate numbering defaults to 1001 while NextInvoiceNumber defaults to zero; the two
    /// counters advance independently.
    /// </summary>
    public int NextEstimateNumber { get; set; } = 1001;
    public List<Invoice> Invoices { get; set; } = new();
    public List<InvoiceClient> Clients { get; set; } = new();
    public List<RecurringInvoiceTemplate> RecurringTemplates { get; set; } = new();

    /// <summary>
    /// Binds to the JSON name "NextNumber" and is omitted on write while null, so that name appears
    /// in output only when a value is set.
    /// </summary>
    [JsonPropertyName("NextNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LegacyNextNumber { get; set; }
}

public class InvoiceProfile
{
    public string BusinessName { get; set; } = "";
    public string Details { get; set; } = "";
    public string PaymentInstructions { get; set; } = "";
    public string CurrencySymbol { get; set; } = "$";
    public string LogoFileName { get; set; } = "";
    public string AccentColor { get; set; } = "#b85225";
    public string NumberPrefix { get; set; } = "";
    public string PageSize { get; set; } = "Letter";
}

public class Invoice
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "Invoice";
    public int Number { get; set; }
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string ClientDetails { get; set; } = "";
    public DateTime IssueDate { get; set; } = DateTime.Today;
    public DateTime? DueDate { get; set; }
    public DateTime? PaidDate { get; set; }
    public string Status { get; set; } = "Draft";
    public decimal TaxRatePercent { get; set; }
    public string TaxLabel { get; set; } = "Tax";
    public string Notes { get; set; } = "";
    public List<InvoiceLine> Lines { get; set; } = new();
    public List<InvoicePayment> Payments { get; set; } = new();
    public List<InvoiceCredit> Credits { get; set; } = new();
    public List<InvoiceAttachment> Attachments { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? RecurringIssueDate { get; set; }
    public string RecurringTemplateId { get; set; } = "";
    public string RecurringTemplateName { get; set; } = "";

    /// <summary>
    /// Transaction linked from the finance hub. Payments stay separate, but
    /// this lets an invoice table row open the income row it created without
    /// splitting, deleting, or recategorising that transaction.
    /// </summary>
    public int? LinkedTransactionId { get; set; }

    public decimal Subtotal => Lines.Sum(l => l.LineTotal);
    /// <summary>
    /// Tax is rounded to cents with halves away from zero. A subtotal of 10.10 at 5 percent gives
    /// 0.505, stored as 0.51 rather than 0.50, which makes Total 10.61.
    /// </summary>
    public decimal TaxAmount => Math.Round(Subtotal * (TaxRatePercent / 100), 2, MidpointRounding.AwayFromZero);
    public decimal Total => Subtotal + TaxAmount;
    public decimal AmountPaid => Payments.Sum(p => p.Amount);
    public decimal CreditsTotal => Credits.Sum(c => c.Amount);
    /// <summary>
    /// Clamped at zero: a total of 100 with 80 paid and 30 credited gives 0, not -10.
    /// </summary>
    public decimal Balance => Math.Max(0m, Total - AmountPaid - CreditsTotal);
    /// <summary>
    /// Only cash payments count here. Unlike IsSettled, it ignores credits, so an invoice covered
    /// partly by credits can be settled without being fully paid.
    /// </summary>
    public bool IsFullyPaid => AmountPaid >= Total;
    /// <summary>True when paid-in-cash plus credits cover the full total.</summary>
    public bool IsSettled => AmountPaid + CreditsTotal >= Total;
    public bool IsInvoice => InvoiceKind.IsInvoice(Kind);
    public bool IsEstimate => InvoiceKind.IsEstimate(Kind);
    /// <summary>
    /// The comparison is by calendar day. A due date of today is not yet overdue, a missing due
    /// date never is, and only Sent or Partial invoices qualify.
    /// </summary>
    public bool IsOverdue => IsInvoice
        && (Status == "Sent" || Status == "Partial")
        && DueDate is { } d && d.Date < DateTime.Today;
    public bool IsRecordedAsIncome => IsInvoice && LinkedTransactionId.HasValue;
    /// <summary>
    /// A Paid invoice with no recorded payments is not flagged, even when it has no linked
    /// transaction.
    /// </summary>
    public bool NeedsDepositMatch => IsInvoice
        && Status == "Paid"
        && AmountPaid > 0m
        && !IsRecordedAsIncome;
}

public class InvoiceClient
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Details { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

public class RecurringInvoiceTemplate
{
    public string Id { get; set; } = "";
    /// <summary>Historical invoice/estimate used as this template's source.</summary>
    public string SourceInvoiceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Cadence { get; set; } = "Monthly";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime NextIssueDate { get; set; } = DateTime.Today;
    public int DueInDays { get; set; } = 14;
    public bool IsPaused { get; set; }

    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string ClientDetails { get; set; } = "";
    public decimal TaxRatePercent { get; set; }
    public string TaxLabel { get; set; } = "Tax";
    public string Notes { get; set; } = "";
    public List<InvoiceLine> Lines { get; set; } = new();
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? LastGeneratedAtUtc { get; set; }

    public decimal Subtotal => Lines.Sum(l => l.LineTotal);
    /// <summary>
    /// Uses the same rounding rule as Invoice.TaxAmount, so equal lines and rate give equal totals.
    /// </summary>
    public decimal TaxAmount => Math.Round(Subtotal * (TaxRatePercent / 100), 2, MidpointRounding.AwayFromZero);
    public decimal Total => Subtotal + TaxAmount;
}

public sealed class RecurringGenerationResult
{
    public RecurringGenerationResult(IReadOnlyList<Invoice> invoices)
    {
        Invoices = invoices;
    }

    public IReadOnlyList<Invoice> Invoices { get; }
    public int Count => Invoices.Count;
}
