
namespace ZenviVia.Services;

/// <summary>One entry on a customer account statement — an invoice (charge), a payment, or a credit.</summary>
public sealed class ClientStatementRow
{
    public DateTime Date { get; init; }
    /// <summary>"Invoice", "Payment", or "Credit".</summary>
    public string Type { get; init; } = "";
    public string InvoiceId { get; init; } = "";
    /// <summary>
    /// Non-nullable, so a row that sets no invoice number reads 0 here.
    /// </summary>
    public int InvoiceNumber { get; init; }
    public string PaymentId { get; init; } = "";
    public string Description { get; init; } = "";
    public decimal Charge { get; init; }
    public decimal Payment { get; init; }
    public decimal Credit { get; init; }
    public decimal Balance { get; init; }
}
