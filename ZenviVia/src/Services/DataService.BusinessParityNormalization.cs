/*
 * Builds a normalized copy of a business snapshot in which nulls are filled with defaults,
 * strings, dates, instants and decimals pass through canonicalizing helpers, and every collection
 * is sorted by fixed keys. Invoice data is cloned first and then rebuilt bottom-up, so clients and
 * recurring templates are settled before invoices read template names from them. Payment and
 * credit ids are regenerated from each item's position after sorting. Several flat record lists
 * are deduplicated by key, keeping the first row. Receipt data is only reordered.
 */
using System;
using System.Data;
using System.Linq;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns a new snapshot and leaves the caller to compare or store it. Tie-breaking comparers
    /// are chosen per collection, so identical data sorts identically regardless of input order,
    /// except where sort keys tie.
    /// </summary>
    private static BusinessSqliteSnapshot NormalizeForBusinessSqliteParity(BusinessSqliteSnapshot snapshot)
    {
        // The null fills and reassignments below act on what Clone returns, not on
        // snapshot.Invoices itself.
        var invoices = Clone(snapshot.Invoices, DataServiceDefaultJsonContext.Default.InvoiceStore);
        // Each collection gets an empty default here, so the Select chains below never run on a
        // null list.
        invoices.Profile ??= new InvoiceProfile();
        invoices.Invoices ??= [];
        invoices.Clients ??= [];
        invoices.RecurringTemplates ??= [];
        // Runs while the store still holds the original client objects, before their ids are
        // cleaned and sorted below.
        NormalizeClientIdsForParity(invoices);
        // Clients are rebuilt with only the listed fields. Both timestamps are forced to default,
        // so edit times never make two otherwise equal clients differ.
        invoices.Clients = invoices.Clients
            .Select(c => new InvoiceClient
            {
                Id = CleanParityString(c.Id),
                Name = CleanParityString(c.Name),
                Details = c.Details ?? "",
                Email = c.Email ?? "",
                ImportedNotes = c.ImportedNotes ?? "",
                CreatedAtUtc = default,
                UpdatedAtUtc = default
            })
            .OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // DueInDays is clamped, so -5 becomes 0 and 400 becomes 365. A blank or whitespace
        // TaxLabel becomes "Tax", a null LastGeneratedAtUtc stays null, and template lines keep
        // their stored order.
        invoices.RecurringTemplates = invoices.RecurringTemplates
            .Select(t => new RecurringInvoiceTemplate
            {
                Id = CleanParityString(t.Id),
                SourceInvoiceId = CleanParityString(t.SourceInvoiceId),
                Name = CleanParityString(t.Name),
                Cadence = RecurringInvoiceCadence.Normalize(t.Cadence),
                StartDate = NormalizeDateOnly(t.StartDate),
                NextIssueDate = NormalizeDateOnly(t.NextIssueDate),
                DueInDays = Math.Clamp(t.DueInDays, 0, 365),
                IsPaused = t.IsPaused,
                ClientId = CleanParityString(t.ClientId),
                ClientName = CleanParityString(t.ClientName),
                ClientDetails = t.ClientDetails ?? "",
                TaxLabel = string.IsNullOrWhiteSpace(t.TaxLabel) ? "Tax" : t.TaxLabel,
                TaxRatePercent = CanonicalDecimal(t.TaxRatePercent),
                Reference = t.Reference ?? "",
                Terms = t.Terms ?? "",
                Notes = t.Notes ?? "",
                CreatedAtUtc = NormalizeInstant(t.CreatedAtUtc),
                UpdatedAtUtc = NormalizeInstant(t.UpdatedAtUtc),
                LastGeneratedAtUtc = t.LastGeneratedAtUtc is null ? null : NormalizeInstant(t.LastGeneratedAtUtc.Value),
                Lines = (t.Lines ?? [])
                    .Select(NormalizeLine)
                    .ToList()
            })
            .OrderBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // ToDictionary throws if two cleaned template ids match ignoring case. The
        // case-insensitive comparer lets an invoice's template id find its template whatever its
        // casing.
        var recurringNames = invoices.RecurringTemplates.ToDictionary(t => t.Id, t => t.Name, StringComparer.OrdinalIgnoreCase);
        // A null Status becomes "Draft", but a whitespace Status is kept, unlike TaxLabel.
        // Payments are sorted by date, amount and note, then renumbered in a second Select,
        // because PaymentParityId needs the sorted index: a payment on an earlier date gets index
        // 0 even if it was stored second. Credits follow the same two-pass scheme with Number as
        // an extra tie-breaker. A missing attachment content type becomes
        // "application/octet-stream". Invoices sort by Kind, then Number, then Id.
        invoices.Invoices = invoices.Invoices
            .Select(i => new Invoice
            {
                Id = CleanParityString(i.Id),
                Kind = InvoiceKind.Normalize(i.Kind),
                Number = i.Number,
                ClientId = CleanParityString(i.ClientId),
                ClientName = CleanParityString(i.ClientName),
                ClientDetails = i.ClientDetails ?? "",
                IssueDate = NormalizeDateOnly(i.IssueDate),
                DueDate = NormalizeDateOnly(i.DueDate),
                Reference = i.Reference ?? "",
                Terms = i.Terms ?? "",
                Status = i.Status ?? "Draft",
                PaidDate = NormalizeDateOnly(i.PaidDate),
                TaxLabel = string.IsNullOrWhiteSpace(i.TaxLabel) ? "Tax" : i.TaxLabel,
                TaxRatePercent = CanonicalDecimal(i.TaxRatePercent),
                Notes = i.Notes ?? "",
                ImportedHistoryNotes = i.ImportedHistoryNotes,
                CreatedAt = NormalizeInstant(i.CreatedAt),
                RecurringTemplateId = CleanParityString(i.RecurringTemplateId),
                RecurringTemplateName = !string.IsNullOrWhiteSpace(i.RecurringTemplateId) && recurringNames.TryGetValue(i.RecurringTemplateId!, out var templateName)
                    ? templateName
                    : CleanParityString(i.RecurringTemplateName),
                RecurringIssueDate = NormalizeDateOnly(i.RecurringIssueDate),
                LinkedTransactionId = i.LinkedTransactionId,
                Lines = (i.Lines ?? []).Select(NormalizeLine).ToList(),
                Payments = (i.Payments ?? [])
                    .Select(p => new InvoicePayment
                    {
                        Id = "",
                        Amount = RoundMoney(p.Amount),
                        Date = NormalizeDateOnly(p.Date),
                        Note = p.Note ?? "",
                        LinkedTransactionId = p.LinkedTransactionId
                    })
                    .OrderBy(p => p.Date)
                    .ThenBy(p => p.Amount)
                    .ThenBy(p => p.Note, StringComparer.OrdinalIgnoreCase)
                    .Select((p, index) => new InvoicePayment
                    {
                        Id = PaymentParityId(i.Id, index, p),
                        Amount = p.Amount,
                        Date = p.Date,
                        Note = p.Note,
                        LinkedTransactionId = p.LinkedTransactionId
                    })
                    .ToList(),
                Attachments = (i.Attachments ?? [])
                    .Select(a => new InvoiceAttachment
                    {
                        Id = CleanParityString(a.Id),
                        OriginalFileName = a.OriginalFileName ?? "",
                        StoredFileName = NormalizeRelativePathForParity(a.StoredFileName ?? ""),
                        ContentType = string.IsNullOrWhiteSpace(a.ContentType) ? "application/octet-stream" : a.ContentType,
                        SizeBytes = a.SizeBytes,
                        UploadedAtUtc = NormalizeInstant(a.UploadedAtUtc)
                    })
                    .OrderBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                Credits = (i.Credits ?? [])
                    .Select(c => new InvoiceCredit
                    {
                        Id = "",
                        Number = c.Number,
                        Amount = RoundMoney(c.Amount),
                        Date = NormalizeDateOnly(c.Date),
                        Reason = c.Reason ?? ""
                    })
                    .OrderBy(c => c.Date)
                    .ThenBy(c => c.Amount)
                    .ThenBy(c => c.Number)
                    .ThenBy(c => c.Reason, StringComparer.OrdinalIgnoreCase)
                    .Select((c, index) => new InvoiceCredit
                    {
                        Id = CreditParityId(i.Id, index, c),
                        Number = c.Number,
                        Amount = c.Amount,
                        Date = c.Date,
                        Reason = c.Reason
                    })
                    .ToList()
            })
            .OrderBy(i => i.Kind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Number)
            .ThenBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Contractor payments and mileage are deduplicated by Id. GroupBy keeps groups in
        // first-seen order and First takes the earliest row, so the first occurrence in the input
        // wins. Monthly rows group on the cleaned month ignoring case, but the kept row's Month is
        // stored only with null replaced by "". Assets, settings and Schedule C mappings are not
        // deduplicated. Blank Method and Section fall back to "Section179" and "Expense".
        return new BusinessSqliteSnapshot(
            invoices,
            snapshot.ContractorPayments
                .Select(p => p with
                {
                    PaidOn = NormalizeDateOnly(p.PaidOn),
                    Amount = RoundMoney(p.Amount),
                    Vendor = p.Vendor ?? "",
                    Purpose = p.Purpose ?? "",
                    Notes = p.Notes ?? ""
                })
                .GroupBy(p => p.Id)
                .Select(group => group.First())
                .OrderBy(p => p.Id)
                .ToList(),
            snapshot.Assets
                .Select(a => a with
                {
                    AcquiredDate = NormalizeDateOnly(a.AcquiredDate),
                    Cost = RoundMoney(a.Cost),
                    Method = string.IsNullOrWhiteSpace(a.Method) ? "Section179" : a.Method,
                    DisposedDate = NormalizeDateOnly(a.DisposedDate),
                    Description = a.Description ?? "",
                    Notes = a.Notes ?? ""
                })
                .OrderBy(a => a.AssetId)
                .ToList(),
            snapshot.Mileage
                .Select(m => m with
                {
                    TripDate = NormalizeDateOnly(m.TripDate),
                    Miles = CanonicalDecimal(m.Miles),
                    StartLocation = m.StartLocation ?? "",
                    EndLocation = m.EndLocation ?? "",
                    Purpose = m.Purpose ?? "",
                    Notes = m.Notes ?? ""
                })
                .GroupBy(m => m.Id)
                .Select(group => group.First())
                .OrderBy(m => m.Id)
                .ToList(),
            snapshot.Monthly
                .Select(m => m with
                {
                    Month = m.Month ?? "",
                    Revenue = RoundMoney(m.Revenue),
                    Expenses = RoundMoney(m.Expenses),
                    NetCashMargin = RoundMoney(m.NetCashMargin),
                    Notes = m.Notes ?? ""
                })
                .GroupBy(m => CleanParityString(m.Month), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(m => m.Month, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            snapshot.Settings
                .Select(s => s with { Key = s.Key ?? "", Value = s.Value ?? "", Notes = s.Notes ?? "" })
                .OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            snapshot.ScheduleCMapping
                .Select(s => s with
                {
                    ScheduleCLine = s.ScheduleCLine ?? "",
                    LineLabel = s.LineLabel ?? "",
                    Section = string.IsNullOrWhiteSpace(s.Section) ? "Expense" : s.Section,
                    CategoryName = s.CategoryName ?? "",
                    Notes = s.Notes ?? ""
                })
                .OrderBy(s => s.CategoryId)
                .ToList())
        {
            // Receipts and bindings are sorted with ordinal comparison rather than the ignore-case
            // ordering used above. With ids "a" and "B", ordinal puts "B" first, whereas
            // ignore-case would put "a" first. Their elements are copied into new arrays without
            // being rewritten.
            ExpenseReceipts = snapshot.ExpenseReceipts.OrderBy(r => r.Id, StringComparer.Ordinal).ToArray(),
            ExpenseReceiptBindings = snapshot.ExpenseReceiptBindings.OrderBy(r => r.ReceiptId, StringComparer.Ordinal).ToArray()
        };
    }
}
