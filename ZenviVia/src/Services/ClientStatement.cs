namespace ZenviVia.Services;

/// <summary>
/// Rolling per-customer ledger assembled from a customer's invoices and the
/// payments/credits recorded against them.
/// </summary>
public sealed class ClientStatement
{
    public InvoiceClient Client { get; init; } = new();
    public DateTime AsOf { get; init; } = DateTime.Today;
    public IReadOnlyList<ClientStatementRow> Rows { get; init; } = Array.Empty<ClientStatementRow>();

    public decimal TotalCharges => Rows.Sum(r => r.Charge);
    public decimal TotalPayments => Rows.Sum(r => r.Payment);
    public decimal TotalCredits => Rows.Sum(r => r.Credit);
    /// <summary>
    /// This assumes the rows are in chronological order, with each row's Balance carrying the
    /// running total. The last row's balance is the closing figure, and an empty statement owes 0.
    /// </summary>
    public decimal Balance => Rows.Count == 0 ? 0m : Rows[^1].Balance;
}
