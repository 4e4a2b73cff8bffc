/*
 * Declares immutable records holding invoice data: one per invoice with its amounts, dates, lines
 * and payments, and one per invoice line.
 */
using System;
using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// Total, Paid and Outstanding are separate values, so nothing here keeps Outstanding equal to
/// Total minus Paid.
/// </summary>
public sealed record InvoiceHistoryRow(
    string Number,
    string Client,
    DateTime Issued,
    string Status,
    decimal Total,
    decimal Paid,
    decimal Outstanding,
    IReadOnlyList<InvoiceHistoryLine> Lines,
    DateTime? Due,
    DateTime? PaidDate,
    string? Notes,
    IReadOnlyList<InvoiceHistoryPayment> Payments);

// A line of an invoice.
public sealed record InvoiceHistoryLine(string Name, string? Description, decimal Quantity, decimal Rate, decimal Total);
