/*
 * A client's statement as of a date, whose rows each carry a charge, payment or credit plus a
 * running balance, with each column summed.
 */
namespace ZenviVia.Core;

public sealed class ClientStatement
{
    public InvoiceClient Client { get; init; } = new();
    public DateTime AsOf { get; init; } = DateTime.Today;
    /// <summary>
    /// Defaults to an empty array, so the totals come out as 0 and Balance takes its empty branch.
    /// </summary>
    public IReadOnlyList<ClientStatementRow> Rows { get; init; } = Array.Empty<ClientStatementRow>();
    public decimal TotalCharges => Rows.Sum(r => r.Charge);
    public decimal TotalPayments => Rows.Sum(r => r.Payment);
    public decimal TotalCredits => Rows.Sum(r => r.Credit);
    /// <summary>
    /// Read from the last row's running balance rather than recomputed from the totals; with no
    /// rows the balance is 0.
    /// </summary>
    public decimal Balance => Rows.Count == 0 ? 0m : Rows[^1].Balance;
}

public sealed class ClientStatementRow
{
    public DateTime Date { get; init; }
    public string Type { get; init; } = "";
    public string InvoiceId { get; init; } = "";
    public int InvoiceNumber { get; init; }
    public string PaymentId { get; init; } = "";
    public string Description { get; init; } = "";
    public decimal Charge { get; init; }
    public decimal Payment { get; init; }
    public decimal Credit { get; init; }
    public decimal Balance { get; init; }
}
