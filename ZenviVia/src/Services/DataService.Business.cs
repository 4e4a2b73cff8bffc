/*
 * Loads business mileage, monthly summaries, settings and Schedule C category mappings from CSV
 * files into DTOs, and compares two business snapshots store by store. Each loader reads rows
 * through ReadCsv, parses columns with the shared value helpers, and except for the mapping loader
 * keeps only the first row per key. The comparison normalizes both snapshots and builds one metric
 * per store: row count, an amount sum in cents and a hash of the store's JSON. Any mismatch in
 * these becomes a divergence message, otherwise the report is a match.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Flat-file-backed business mileage. Reads each row's real "Id" column and mints
    /// synthetic ids for rows that have none, keeping the first row per id.
    /// </summary>
    private IReadOnlyList<BusinessMileageTripDto> LoadBusinessMileageFromFlatFile()
    {
        // Materialized because the rows are enumerated twice: once to seed the synthetic id
        // counter and once to build the trips.
        var rows = ReadCsv("business-mileage.csv").ToList();
        var loaded = new List<BusinessMileageTripDto>();
        // Seeded once from every stored id before the loop starts; the loop then hands out this
        // value and increments it for each row lacking a positive id.
        var nextSyntheticId = NextSyntheticId(rows.Select(row => IntValue(row.GetValueOrDefault("Id", ""))));
        foreach (var row in rows)
        {
            var storedId = IntValue(row.GetValueOrDefault("Id", ""));
            // Only a positive stored id is kept. For ids 5, blank, blank, the two blank rows get
            // the seeded value and the value after it, in file order.
            loaded.Add(new BusinessMileageTripDto(storedId > 0 ? storedId : nextSyntheticId++,
                DateValue(row.GetValueOrDefault("Date", "")),
                row.GetValueOrDefault("StartLocation", ""),
                row.GetValueOrDefault("EndLocation", ""),
                row.GetValueOrDefault("Purpose", ""),
                DecimalValue(row.GetValueOrDefault("Miles", "")),
                row.GetValueOrDefault("Notes", "")));
        }
        // GroupBy keeps groups in first-occurrence order and First takes the earliest row, so a
        // later row repeating an id (stored or minted) is dropped.
        return loaded.GroupBy(row => row.Id)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Rows with a blank Month are skipped, and money values are rounded after parsing. Months that
    /// match after CleanParityString, ignoring case, collapse to the first row, so "March" and
    /// "march" yield one entry.
    /// </summary>
    private IReadOnlyList<BusinessMonthlyDto> LoadBusinessMonthlyFromFlatFile() => ReadCsv("business-monthly.csv")
        .Where(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Month", "")))
        .Select(row => new BusinessMonthlyDto(row.GetValueOrDefault("Month", ""), RoundMoney(ParseMoney(row.GetValueOrDefault("Revenue", ""))), RoundMoney(ParseMoney(row.GetValueOrDefault("Expenses", ""))), RoundMoney(ParseMoney(row.GetValueOrDefault("Net Cash Margin", ""))), row.GetValueOrDefault("Notes", "")))
        .GroupBy(r => CleanParityString(r.Month), StringComparer.OrdinalIgnoreCase)
        .Select(g => g.First())
        .ToList();

    /// <summary>
    /// The file name comes from PhoneBusinessSettingsFile. Blank keys are dropped, and keys
    /// differing only in case keep the first row.
    /// </summary>
    private IReadOnlyList<BusinessSettingDto> LoadBusinessSettingsFromFlatFile() => ReadCsv(PhoneBusinessSettingsFile)
        .Where(row => !string.IsNullOrWhiteSpace(row.GetValueOrDefault("Key", "")))
        .Select(row => new BusinessSettingDto(row.GetValueOrDefault("Key", ""), row.GetValueOrDefault("Value", ""), row.GetValueOrDefault("Notes", "")))
        .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.First())
        .ToList();

    /// <summary>
    /// Section falls back to "Expense" only when the column is absent. Rows with a CategoryId of
    /// zero or less are filtered out, and duplicate category ids are all kept.
    /// </summary>
    private IReadOnlyList<ScheduleCMappingDto> LoadScheduleCMappingFromFlatFile() => ReadCsv("schedule-c-mapping.csv")
        .Select(row => new ScheduleCMappingDto(IntValue(row.GetValueOrDefault("CategoryId", "")), row.GetValueOrDefault("ScheduleCLine", ""), row.GetValueOrDefault("LineLabel", ""), row.GetValueOrDefault("Section", "Expense"), row.GetValueOrDefault("CategoryName", ""), row.GetValueOrDefault("Notes", "")))
        .Where(row => row.CategoryId > 0)
        .ToList();

    /// <summary>
    /// Compares per-store row counts, money-scoped amount sums, and deterministic DTO-JSON
    /// hashes between what the flat files serve and what the SQLite store returns.
    /// </summary>
    private static BusinessSqliteParityReport CompareBusinessSqliteSnapshots(
        string reason,
        BusinessSqliteSnapshot expected,
        BusinessSqliteSnapshot actual)
    {
        // Both sides go through the same normalization before metrics are built, so only
        // differences that survive it are reported.
        var expectedNormalized = NormalizeForBusinessSqliteParity(expected);
        var actualNormalized = NormalizeForBusinessSqliteParity(actual);
        var expectedMetrics = BuildParityMetrics(expectedNormalized);
        var actualMetrics = BuildParityMetrics(actualNormalized);

        var divergences = new List<string>();
        // Iterates the expected side only, so a store present solely in the actual metrics yields
        // no divergence.
        foreach (var expectedMetric in expectedMetrics)
        {
            var actualMetric = actualMetrics.FirstOrDefault(m => m.Store == expectedMetric.Store);
            if (actualMetric is null)
            {
                divergences.Add($"{expectedMetric.Store}: missing from SQLite parity metrics.");
                continue;
            }

            // The three checks are independent, so one store can add up to three messages.
            if (actualMetric.RowCount != expectedMetric.RowCount)
            {
                divergences.Add($"{expectedMetric.Store}: row count flat={expectedMetric.RowCount} sqlite={actualMetric.RowCount}.");
            }
            if (actualMetric.AmountCentsSum != expectedMetric.AmountCentsSum)
            {
                divergences.Add($"{expectedMetric.Store}: amount cents flat={expectedMetric.AmountCentsSum} sqlite={actualMetric.AmountCentsSum}.");
            }
            if (!string.Equals(actualMetric.DtoHash, expectedMetric.DtoHash, StringComparison.Ordinal))
            {
                divergences.Add($"{expectedMetric.Store}: DTO hash flat={expectedMetric.DtoHash} sqlite={actualMetric.DtoHash}.");
            }
        }

        // Both outcomes carry the actual side's metrics, not the expected side's.
        return divergences.Count == 0
            ? BusinessSqliteParityReport.Match(reason, actualMetrics)
            : BusinessSqliteParityReport.Diverged(reason, divergences, actualMetrics);
    }

    private static IReadOnlyList<BusinessSqliteParityMetric> BuildParityMetrics(BusinessSqliteSnapshot snapshot)
    {
        var invoices = snapshot.Invoices;
        // Child rows are flattened across all invoices so that each child kind is counted, summed
        // and hashed as its own store.
        var lines = invoices.Invoices.SelectMany(i => i.Lines).ToList();
        var payments = invoices.Invoices.SelectMany(i => i.Payments).ToList();
        var credits = invoices.Invoices.SelectMany(i => i.Credits).ToList();
        var attachments = invoices.Invoices.SelectMany(i => i.Attachments).ToList();
        var templateLines = invoices.RecurringTemplates.SelectMany(t => t.Lines).ToList();
        // The profile is wrapped in a one-element array so it can go through the same Metric path
        // as the list stores. The next invoice and estimate numbers are included so that a counter
        // change alters the hash. NumberPadding is clamped to 0–12, so padding values of 20 and 12
        // hash the same.
        var profileAsList = new[] { new InvoiceProfileParityDto(
            invoices.Profile.BusinessName,
            invoices.Profile.Details,
            invoices.Profile.PaymentInstructions,
            invoices.Profile.PaymentLink,
            invoices.Profile.CurrencySymbol,
            invoices.Profile.LogoFileName,
            invoices.Profile.AccentColor,
            invoices.Profile.NumberPrefix,
            Math.Clamp(invoices.Profile.NumberPadding, 0, 12),
            invoices.Profile.PageSize,
            invoices.NextInvoiceNumber,
            invoices.NextEstimateNumber) };

        // The source-generated context supplies the JSON type info for most stores; the receipt
        // stores use ExpenseReceiptJsonContext instead.
        var context = DataServiceDefaultJsonContext.Default;
        // Stores given an amount of 0 are compared only by row count and hash. Invoices sum
        // subtotal, tax and amount paid. Recurring templates sum subtotal and tax. Line items sum
        // Rate alone.
        return
        [
            Metric("invoice_profile", profileAsList, 0, context.IReadOnlyCollectionInvoiceProfileParityDto),
            Metric("clients", invoices.Clients, 0, context.IReadOnlyCollectionInvoiceClient),
            Metric("invoices", invoices.Invoices, invoices.Invoices.Sum(i => ToCents(i.Subtotal) + ToCents(i.TaxAmount) + ToCents(i.AmountPaid)), context.IReadOnlyCollectionInvoice),
            Metric("invoice_line_items", lines, lines.Sum(l => ToCents(l.Rate)), context.IReadOnlyCollectionInvoiceLine),
            Metric("invoice_payments", payments, payments.Sum(p => ToCents(p.Amount)), context.IReadOnlyCollectionInvoicePayment),
            Metric("invoice_credits", credits, credits.Sum(c => ToCents(c.Amount)), context.IReadOnlyCollectionInvoiceCredit),
            Metric("invoice_attachments", attachments, 0, context.IReadOnlyCollectionInvoiceAttachment),
            Metric("recurring_templates", invoices.RecurringTemplates, invoices.RecurringTemplates.Sum(t => ToCents(t.Subtotal) + ToCents(t.TaxAmount)), context.IReadOnlyCollectionRecurringInvoiceTemplate),
            Metric("recurring_template_lines", templateLines, templateLines.Sum(l => ToCents(l.Rate)), context.IReadOnlyCollectionInvoiceLine),
            Metric("business_1099_payments", snapshot.ContractorPayments, snapshot.ContractorPayments.Sum(p => ToCents(p.Amount)), context.IReadOnlyCollectionBusiness1099PaymentDto),
            Metric("business_assets", snapshot.Assets, snapshot.Assets.Sum(a => ToCents(a.Cost)), context.IReadOnlyCollectionBusinessAssetDto),
            Metric("business_mileage", snapshot.Mileage, 0, context.IReadOnlyCollectionBusinessMileageTripDto),
            Metric("business_monthly", snapshot.Monthly, snapshot.Monthly.Sum(m => ToCents(m.Revenue) + ToCents(m.Expenses) + ToCents(m.NetCashMargin)), context.IReadOnlyCollectionBusinessMonthlyDto),
            Metric("business_settings", snapshot.Settings, 0, context.IReadOnlyCollectionBusinessSettingDto),
            Metric("schedule_c_mapping", snapshot.ScheduleCMapping, 0, context.IReadOnlyCollectionScheduleCMappingDto),
            Metric("expense_receipt_bindings", snapshot.ExpenseReceiptBindings, 0, ExpenseReceiptJsonContext.Default.IReadOnlyCollectionExpenseReceiptBinding),
            Metric("expense_receipts", snapshot.ExpenseReceipts, 0, ExpenseReceiptJsonContext.Default.IReadOnlyCollectionExpenseReceipt),
        ];
    }

    /// <summary>
    /// Row count and amount are stored as given. The hash comes from HashJson over the whole
    /// collection using the supplied type info, so a change to any serialized field, on any row,
    /// can change it.
    /// </summary>
    private static BusinessSqliteParityMetric Metric<T>(
        string store,
        IReadOnlyCollection<T> rows,
        long amountCentsSum,
        JsonTypeInfo<IReadOnlyCollection<T>> typeInfo) => new(
            store,
            rows.Count,
            amountCentsSum,
            HashJson(rows, typeInfo));
}
