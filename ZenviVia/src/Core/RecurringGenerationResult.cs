/*
 * Wraps the invoices produced by a recurring run, with their count.
 */
namespace ZenviVia.Core;

public sealed class RecurringGenerationResult(IReadOnlyList<Invoice> invoices)
{
    public IReadOnlyList<Invoice> Invoices { get; } = invoices;
    public int Count => Invoices.Count;
}
