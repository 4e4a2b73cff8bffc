namespace ZenviVia.Core;

public class InvoicePayment
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// Optionally records which deposit covers this payment, by the transaction's
    /// database id. <see cref="Invoice.DeadDepositLinks"/> names links that no longer resolve.
    /// </summary>
    public int? LinkedTransactionId { get; set; }
}

public class InvoiceCredit
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Numbers the credit note only and takes no part in any amount.
    /// </summary>
    public int Number { get; set; }               // non-monetary credit-note number
    public DateTime Date { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
}

public static class InvoiceKind
{
    public const string Invoice = "Invoice";
    public const string Estimate = "Estimate";

    /// <summary>
    /// Unknown or empty kinds become Invoice — never a third bill type. The
    /// canonical casing is kept rather than taken from input, so stored kinds
    /// are always exactly "Invoice" or "Estimate".
    /// </summary>
    public static string Normalize(string? kind)
        => string.Equals(kind, Estimate, StringComparison.OrdinalIgnoreCase) ? Estimate : Invoice;

    public static bool IsEstimate(string? kind)
        => string.Equals(kind, Estimate, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything that is not an estimate counts as an invoice, including null, empty or unknown
    /// kinds.
    /// </summary>
    public static bool IsInvoice(string? kind) => !IsEstimate(kind);
}
