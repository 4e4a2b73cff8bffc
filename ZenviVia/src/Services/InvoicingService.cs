/*
 * Data shapes for client statements and invoice history: a statement entry carrying a dated
 * charge, payment or credit, and immutable records that summarise a history preview with its
 * clients, invoices and warnings.
 */
using System.Data.Common;
using System.Security.Cryptography;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;

namespace ZenviVia.Services;

/// <summary>
/// Properties are init-only, so an event is fixed once built, and its string properties default to
/// empty rather than null.
/// </summary>
internal sealed class ClientStatementEvent
{
    public DateTime Date { get; init; }
    public int SortOrder { get; init; }
    public string Type { get; init; } = "";
    public string InvoiceId { get; init; } = "";
    public string PaymentId { get; init; } = "";
    public int InvoiceNumber { get; init; }
    public string Description { get; init; } = "";
    public decimal Charge { get; init; }
    public decimal Payment { get; init; }
    public decimal Credit { get; init; }
}

/// <summary>
/// As a positional record it compares by value over all members, but the list members compare by
/// reference, not by their contents.
/// </summary>
public sealed record InvoiceHistoryPreview(
    string Token,
    int NewClients,
    int NewInvoices,
    int ExistingInvoices,
    decimal Invoiced,
    decimal Paid,
    decimal Outstanding,
    decimal DraftTotal,
    int ExcludedIncomeCount,
    decimal ExcludedIncomeTotal,
    int ZeroPaymentCount,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<InvoiceHistoryClient> Clients,
    IReadOnlyList<InvoiceHistoryRow> Invoices);
public sealed record InvoiceHistoryClient(string Name, string Details, string Email, string ImportedNotes);
public sealed record InvoiceHistoryPayment(DateTime Date, decimal Amount, string Note);
