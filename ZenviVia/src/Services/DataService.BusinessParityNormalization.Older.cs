/*
 * Puts business data into a canonical form and then reduces each store to a metric of row count,
 * cents total and JSON hash, so two snapshots can be compared store by store.
 * NormalizeForBusinessSqliteParity fills null text and lists with defaults, rounds money,
 * normalizes dates and instants, rebuilds payment and credit ids from their sorted position,
 * removes duplicate rows in some stores and sorts every collection by fixed keys.
 * BuildParityMetrics then reads those collections without null checks, so it depends on the
 * invoice lists being filled in. Because the hash covers serialized rows, row order and field
 * values both affect it.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns 15 metrics in a fixed order. Stores without money columns pass 0 as their cents sum.
    /// The profile and the next invoice and estimate numbers are wrapped in a one-element array, so
    /// that metric always counts 1.
    /// </summary>
    private static IReadOnlyList<BusinessSqliteParityMetric> BuildParityMetrics(BusinessSqliteSnapshot snapshot)
    {
        var invoices = snapshot.Invoices;
        // Child rows from all invoices are flattened into one list, so each child metric covers
        // the whole store and not a single invoice.
        var lines = invoices.Invoices.SelectMany(i => i.Lines).ToList();
        var payments = invoices.Invoices.SelectMany(i => i.Payments).ToList();
        var credits = invoices.Invoices.SelectMany(i => i.Credits).ToList();
        var attachments = invoices.Invoices.SelectMany(i => i.Attachments).ToList();
        // Template lines are flattened the same way, across every recurring template.
        var templateLines = invoices.RecurringTemplates.SelectMany(t => t.Lines).ToList();
        return
        [
            Metric("invoice_profile", new[] { new InvoiceProfileParityDto(invoices.Profile.BusinessName, invoices.Profile.Details, invoices.Profile.PaymentInstructions, invoices.Profile.CurrencySymbol, invoices.Profile.LogoFileName, invoices.Profile.AccentColor, invoices.Profile.NumberPrefix, invoices.Profile.PageSize, invoices.NextInvoiceNumber, invoices.NextEstimateNumber) }, 0),
            Metric("clients", invoices.Clients, 0),
            Metric("invoices", invoices.Invoices, invoices.Invoices.Sum(i => ToCents(i.Subtotal) + ToCents(i.TaxAmount) + ToCents(i.AmountPaid))),
            Metric("invoice_line_items", lines, lines.Sum(l => ToCents(l.Rate))),
            Metric("invoice_payments", payments, payments.Sum(p => ToCents(p.Amount))),
            Metric("invoice_credits", credits, credits.Sum(c => ToCents(c.Amount))),
            Metric("invoice_attachments", attachments, 0),
            Metric("recurring_templates", invoices.RecurringTemplates, invoices.RecurringTemplates.Sum(t => ToCents(t.Subtotal) + ToCents(t.TaxAmount))),
            Metric("recurring_template_lines", templateLines, templateLines.Sum(l => ToCents(l.Rate))),
            Metric("business_1099_payments", snapshot.ContractorPayments, snapshot.ContractorPayments.Sum(p => ToCents(p.Amount))),
            Metric("business_assets", snapshot.Assets, snapshot.Assets.Sum(a => ToCents(a.Cost))),
            Metric("business_mileage", snapshot.Mileage, 0),
            Metric("business_monthly", snapshot.Monthly, snapshot.Monthly.Sum(m => ToCents(m.Revenue) + ToCents(m.Expenses) + ToCents(m.NetCashMargin))),
            Metric("business_settings", snapshot.Settings, 0),
            Metric("schedule_c_mapping", snapshot.ScheduleCMapping, 0)
        ];
    }

    /// <summary>
    /// Row count and hash both come from the same collection, so a row that is added, dropped or
    /// reordered shows up in that store's metric.
    /// </summary>
    private static BusinessSqliteParityMetric Metric<T>(string store, IReadOnlyCollection<T> rows, long amountCentsSum)
        => new(store, rows.Count, amountCentsSum, HashJson(rows));

    /// <summary>
    /// Each store is rebuilt into a canonical shape so that equivalent data from different sources
    /// normalizes to equal rows in the same order.
    /// </summary>
    private static BusinessSqliteSnapshot NormalizeForBusinessSqliteParity(BusinessSqliteSnapshot snapshot)
    {
        var invoices = Clone(snapshot.Invoices);
        // Null containers become empty ones here, so the Select chains below and the SelectMany
        // calls in BuildParityMetrics never enumerate null.
        invoices.Profile ??= new InvoiceProfile();
        invoices.Invoices ??= [];
        invoices.Clients ??= [];
        invoices.RecurringTemplates ??= [];
        NormalizeClientIdsForParity(invoices);
        // Client timestamps are reset to default, so they never affect the hash. Clients are then
        // sorted by cleaned id, ignoring case.
        invoices.Clients = invoices.Clients
            .Select(c => new InvoiceClient
            {
                Id = CleanParityString(c.Id),
                Name = CleanParityString(c.Name),
                Details = c.Details ?? "",
                CreatedAtUtc = default,
                UpdatedAtUtc = default
            })
            .OrderBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // DueInDays is clamped into 0..365, so -5 becomes 0 and 400 becomes 365. A blank tax label
        // becomes "Tax".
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
                Notes = t.Notes ?? "",
                CreatedAtUtc = NormalizeInstant(t.CreatedAtUtc),
                UpdatedAtUtc = NormalizeInstant(t.UpdatedAtUtc),
                LastGeneratedAtUtc = t.LastGeneratedAtUtc is null ? null : NormalizeInstant(t.LastGeneratedAtUtc.Value),
                Lines = (t.Lines ?? []).Select(NormalizeLine).ToList()
            })
            .OrderBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The map is keyed by cleaned template id and ignores case. Two templates whose ids differ
        // only by case make ToDictionary throw.
        var templateNames = invoices.RecurringTemplates.ToDictionary(t => t.Id, t => t.Name, StringComparer.OrdinalIgnoreCase);
        // An invoice takes its template name from the map when its raw template id is found there,
        // and otherwise keeps its own cleaned name. A null status becomes "Draft". Payments are
        // sorted by date, then amount, then note, and only then given ids from PaymentParityId
        // using that position, so stored payment ids are ignored. For example, payments of 50 and
        // 20 on the same date become index 0 for the 20 and index 1 for the 50. Credits follow the
        // same pattern but also sort by number. Invoices end up ordered by kind, number and id.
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
                Status = i.Status ?? "Draft",
                PaidDate = NormalizeDateOnly(i.PaidDate),
                TaxLabel = string.IsNullOrWhiteSpace(i.TaxLabel) ? "Tax" : i.TaxLabel,
                TaxRatePercent = CanonicalDecimal(i.TaxRatePercent),
                Notes = i.Notes ?? "",
                CreatedAt = NormalizeInstant(i.CreatedAt),
                RecurringTemplateId = CleanParityString(i.RecurringTemplateId),
                RecurringTemplateName = !string.IsNullOrWhiteSpace(i.RecurringTemplateId) && templateNames.TryGetValue(i.RecurringTemplateId, out var n) ? n : CleanParityString(i.RecurringTemplateName),
                RecurringIssueDate = NormalizeDateOnly(i.RecurringIssueDate),
                LinkedTransactionId = i.LinkedTransactionId,
                Lines = (i.Lines ?? []).Select(NormalizeLine).ToList(),
                Payments = (i.Payments ?? [])
                    .Select(p => new InvoicePayment { Id = "", Amount = RoundMoney(p.Amount), Date = NormalizeDateOnly(p.Date), Note = p.Note ?? "" })
                    .OrderBy(p => p.Date).ThenBy(p => p.Amount).ThenBy(p => p.Note, StringComparer.OrdinalIgnoreCase)
                    .Select((p, index) => new InvoicePayment { Id = PaymentParityId(i.Id, index, p), Amount = p.Amount, Date = p.Date, Note = p.Note })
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
                    .OrderBy(a => a.Id, StringComparer.OrdinalIgnoreCase).ToList(),
                Credits = (i.Credits ?? [])
                    .Select(c => new InvoiceCredit { Id = "", Number = c.Number, Amount = RoundMoney(c.Amount), Date = NormalizeDateOnly(c.Date), Reason = c.Reason ?? "" })
                    .OrderBy(c => c.Date).ThenBy(c => c.Amount).ThenBy(c => c.Number).ThenBy(c => c.Reason, StringComparer.OrdinalIgnoreCase)
                    .Select((c, index) => new InvoiceCredit { Id = CreditParityId(i.Id, index, c), Number = c.Number, Amount = c.Amount, Date = c.Date, Reason = c.Reason })
                    .ToList()
            })
            .OrderBy(i => i.Kind, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Number).ThenBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Contractor payments and mileage keep only the first row for each Id. Monthly rows keep
        // the first row for each cleaned month, ignoring case, so "Mar" and "mar" collapse into
        // one row. Assets and Schedule C rows are not deduplicated. Blank asset methods become
        // "Section179" and blank sections become "Expense". Each store is sorted by its key so the
        // hashes are taken in a stable order.
        return new BusinessSqliteSnapshot(
            invoices,
            snapshot.ContractorPayments.Select(p => p with { PaidOn = NormalizeDateOnly(p.PaidOn), Amount = RoundMoney(p.Amount), Vendor = p.Vendor ?? "", Purpose = p.Purpose ?? "", Notes = p.Notes ?? "" })
                .GroupBy(p => p.Id).Select(group => group.First()).OrderBy(p => p.Id).ToList(),
            snapshot.Assets.Select(a => a with { AcquiredDate = NormalizeDateOnly(a.AcquiredDate), Cost = RoundMoney(a.Cost), Method = string.IsNullOrWhiteSpace(a.Method) ? "Section179" : a.Method, DisposedDate = NormalizeDateOnly(a.DisposedDate), Description = a.Description ?? "", Notes = a.Notes ?? "" })
                .OrderBy(a => a.AssetId).ToList(),
            snapshot.Mileage.Select(m => m with { TripDate = NormalizeDateOnly(m.TripDate), Miles = CanonicalDecimal(m.Miles), StartLocation = m.StartLocation ?? "", EndLocation = m.EndLocation ?? "", Purpose = m.Purpose ?? "", Notes = m.Notes ?? "" })
                .GroupBy(m => m.Id).Select(group => group.First()).OrderBy(m => m.Id).ToList(),
            snapshot.Monthly.Select(m => m with { Month = m.Month ?? "", Revenue = RoundMoney(m.Revenue), Expenses = RoundMoney(m.Expenses), NetCashMargin = RoundMoney(m.NetCashMargin), Notes = m.Notes ?? "" })
                .GroupBy(m => CleanParityString(m.Month), StringComparer.OrdinalIgnoreCase).Select(group => group.First()).OrderBy(m => m.Month, StringComparer.OrdinalIgnoreCase).ToList(),
            snapshot.Settings.Select(s => s with { Key = s.Key ?? "", Value = s.Value ?? "", Notes = s.Notes ?? "" }).OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase).ToList(),
            snapshot.ScheduleCMapping.Select(s => s with { ScheduleCLine = s.ScheduleCLine ?? "", LineLabel = s.LineLabel ?? "", Section = string.IsNullOrWhiteSpace(s.Section) ? "Expense" : s.Section, CategoryName = s.CategoryName ?? "", Notes = s.Notes ?? "" })
                .OrderBy(s => s.CategoryId).ToList());
    }
}
