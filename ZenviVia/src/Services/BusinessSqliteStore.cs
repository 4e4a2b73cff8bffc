/*
 * Saves and loads a business snapshot in SQLite: invoices with their clients, recurring templates,
 * line items, payments, credits and attachments, plus contractor payments, assets, mileage trips,
 * monthly totals, settings, Schedule C mapping rows, expense receipts and receipt bindings. Each
 * public call opens its own connection through the injected delegate and runs
 * BusinessSqliteSchema.Create before it touches any table. ReplaceSnapshot deletes every business
 * table and re-inserts the whole snapshot in one transaction. On the way in, it fills blank ids
 * with GUIDs, drops duplicate rows (the first one wins), and stores money as integer cents,
 * decimals as invariant text and dates as ISO text. LoadSnapshot reads each table into private row
 * classes, groups child rows by owner id, and maps them back to domain objects with the same
 * fallbacks the writer applies. Saving also writes client ids and empty collections back onto the
 * caller's invoice objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZenviVia.Core;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/**
 * SQLite persistence for professional business records.
 */

public sealed class BusinessSqliteStore
{
    // Replaces blank/missing client names on migrated history.
    internal const string UnspecifiedClientName = "Unspecified client";

    /// <summary>
    /// Produces a new open connection. Each public method calls it once and disposes the result
    /// before returning, so no connection or transaction is held between calls.
    /// </summary>
    private readonly Func<SqliteConnection> _openConnection;

    /// <summary>
    /// Binds the factory's Open method as the connection delegate, so both constructors end up on
    /// the same path.
    /// </summary>
    public BusinessSqliteStore(BusinessSqliteConnectionFactory connectionFactory)
        : this(connectionFactory.Open)
    {
    }

    public BusinessSqliteStore(Func<SqliteConnection> openConnection)
    {
        // Rejecting a null delegate here makes the failure appear at construction rather than at
        // the first save or load.
        _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));
    }

    /// <summary>
    /// Only makes sure the schema exists. Calling it is optional, because ReplaceSnapshot and
    /// LoadSnapshot run the same schema step on their own connection first.
    /// </summary>
    public void Initialize()
    {
        using var connection = _openConnection();
        BusinessSqliteSchema.Create(connection);
    }

    /// <summary>
    /// Replaces all stored business data with the snapshot; nothing is merged. If any step throws,
    /// the transaction is disposed without Commit, the connection rolls it back, and the previously
    /// stored rows stay as they were.
    /// </summary>
    public void ReplaceSnapshot(BusinessSqliteSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        using var connection = _openConnection();
        // The schema step runs before BeginTransaction, so any table creation it does is not part
        // of the replacement and stays even if the replacement later fails.
        BusinessSqliteSchema.Create(connection);

        // Every command below must be given this transaction. Microsoft.Data.Sqlite refuses to run
        // a command that has no transaction while one is pending on its connection.
        using var tx = connection.BeginTransaction();

        using (var pragma = CreateCommand(connection, """
PRAGMA defer_foreign_keys = ON;
""", tx))
        {
            pragma.ExecuteNonQuery();
        }

        // Every old row is removed before any insert, so ids reused from the previous save cannot
        // collide with the new rows.
        DeleteBusinessRows(connection, tx);

        // The invoice store goes first, and it handles its own internal order. The remaining
        // sections are independent inserts, and foreign keys are deferred, so their order here
        // only decides when each one runs.
        InsertInvoiceStore(connection, tx, snapshot.Invoices);
        InsertContractorPayments(connection, tx, snapshot.ContractorPayments);
        InsertAssets(connection, tx, snapshot.Assets);
        InsertMileage(connection, tx, snapshot.Mileage);
        InsertMonthly(connection, tx, snapshot.Monthly);
        InsertSettings(connection, tx, snapshot.Settings);
        InsertScheduleCMapping(connection, tx, snapshot.ScheduleCMapping);
        InsertExpenseReceipts(connection, tx, snapshot.ExpenseReceipts);
        InsertExpenseReceiptBindings(connection, tx, snapshot.ExpenseReceiptBindings);
        // Deferred foreign-key checks run at this point. A violation makes Commit throw, and the
        // transaction then rolls back on dispose.
        tx.Commit();
    }

    /// <summary>
    /// Reads every section on one connection without an explicit transaction. Each SELECT sees
    /// whatever was committed when it ran.
    /// </summary>
    public BusinessSqliteSnapshot LoadSnapshot()
    {
        using var connection = _openConnection();
        BusinessSqliteSchema.Create(connection);

        // The seven older sections go through the record constructor. The two receipt lists are
        // set through the initializer.
        return new BusinessSqliteSnapshot(
            Invoices: LoadInvoiceStore(connection),
            ContractorPayments: LoadContractorPayments(connection),
            Assets: LoadAssets(connection),
            Mileage: LoadMileage(connection),
            Monthly: LoadMonthly(connection),
            Settings: LoadSettings(connection),
            ScheduleCMapping: LoadScheduleCMapping(connection))
        {
            ExpenseReceipts = LoadExpenseReceipts(connection),
            ExpenseReceiptBindings = LoadExpenseReceiptBindings(connection)
        };
    }

    /// <summary>
    /// Sends all the DELETE statements as one command. Microsoft.Data.Sqlite runs each statement in
    /// the text in turn. Emptying invoice_profile lets the fixed id-1 profile insert succeed
    /// afterwards.
    /// </summary>
    private static void DeleteBusinessRows(SqliteConnection connection, SqliteTransaction tx)
    {
        using var cmd = CreateCommand(connection, """
DELETE FROM expense_receipts;
DELETE FROM expense_receipt_bindings;
DELETE FROM invoice_attachments;
DELETE FROM invoice_payments;
DELETE FROM invoice_credits;
DELETE FROM invoice_line_items;
DELETE FROM recurring_template_lines;
DELETE FROM invoices;
DELETE FROM recurring_templates;
DELETE FROM clients;
DELETE FROM invoice_profile;
DELETE FROM business_1099_payments;
DELETE FROM business_assets;
DELETE FROM business_mileage;
DELETE FROM business_monthly;
DELETE FROM business_settings;
DELETE FROM schedule_c_mapping;
""", tx);

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the profile, then clients, then templates with their lines, then the de-duplicated
    /// invoices with their lines, payments, credits and attachments. Ids from templates and
    /// invoices are collected as they are written, so later references can be checked against rows
    /// that really exist.
    /// </summary>
    private static void InsertInvoiceStore(
        SqliteConnection connection,
        SqliteTransaction tx,
        InvoiceStore store)
    {
        // The ??= assignments store the new empty objects on the caller's InvoiceStore and
        // profile, not only in locals, so the caller sees them after the save.
        store ??= new InvoiceStore();
        store.Profile ??= new InvoiceProfile();
        store.Invoices ??= new List<Invoice>();
        store.Clients ??= new List<InvoiceClient>();
        store.RecurringTemplates ??= new List<RecurringInvoiceTemplate>();

        // The profile is always written as the single row with id 1, which is the row
        // LoadInvoiceStore reads back.
        using (var cmd = CreateCommand(connection, """
INSERT INTO invoice_profile (
    id, business_name, details, payment_instructions, payment_link, currency_symbol, logo_filename,
    accent_color, number_prefix, number_padding, page_size, next_invoice_number, next_estimate_number)
VALUES (1, @BusinessName, @Details, @PaymentInstructions, @PaymentLink, @CurrencySymbol, @LogoFileName,
    @AccentColor, @NumberPrefix, @NumberPadding, @PageSize, @NextInvoiceNumber, @NextEstimateNumber);
""", tx))
        {
            AddParam(cmd, "@BusinessName", store.Profile.BusinessName ?? "");
            AddParam(cmd, "@Details", store.Profile.Details ?? "");
            AddParam(cmd, "@PaymentInstructions", store.Profile.PaymentInstructions ?? "");
            AddParam(cmd, "@PaymentLink", store.Profile.PaymentLink ?? "");
            // A blank currency symbol falls back to "$". The accent colour and page size below do
            // the same with their own fallbacks, and LoadInvoiceStore applies the same fallbacks,
            // so a blank value never survives a round trip.
            AddParam(cmd, "@CurrencySymbol", string.IsNullOrWhiteSpace(store.Profile.CurrencySymbol)
                ? "$"
                : store.Profile.CurrencySymbol);
            AddParam(cmd, "@LogoFileName", store.Profile.LogoFileName ?? "");
            AddParam(cmd, "@AccentColor", string.IsNullOrWhiteSpace(store.Profile.AccentColor)
                ? "#b85225"
                : store.Profile.AccentColor);
            AddParam(cmd, "@NumberPrefix", store.Profile.NumberPrefix ?? "");
            // Padding is kept within 0 to 12. For example, 20 is stored as 12 and -3 as 0.
            AddParam(cmd, "@NumberPadding", Math.Clamp(store.Profile.NumberPadding, 0, 12));
            AddParam(cmd, "@PageSize", string.IsNullOrWhiteSpace(store.Profile.PageSize)
                ? "Letter"
                : store.Profile.PageSize);
            // Counters that are zero or negative restart at 1001. Any positive counter is stored
            // unchanged.
            AddParam(cmd, "@NextInvoiceNumber", store.NextInvoiceNumber <= 0 ? 1001 : store.NextInvoiceNumber);
            AddParam(cmd, "@NextEstimateNumber", store.NextEstimateNumber <= 0 ? 1001 : store.NextEstimateNumber);
            cmd.ExecuteNonQuery();
        }

        // This single timestamp fills every missing created, updated or uploaded time in this
        // save, so all filled-in rows share one value. The helper's own fallback would instead
        // read the clock on each call.
        var now = DateTime.UtcNow;
        // Building the index also creates clients for invoices and templates whose client is not
        // found, and writes the chosen id back onto them. Every client id used by the inserts
        // below is therefore already in this dictionary.
        var clients = BuildClientIndex(store, now);
        // Clients are inserted alphabetically by name, ignoring case. This order only affects
        // insert order; the loader sorts by name_key.
        foreach (var client in clients.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO clients (id, name, name_key, details, email, imported_notes, created_at_utc, updated_at_utc)
VALUES (@Id, @Name, @NameKey, @Details, @Email, @ImportedNotes, @CreatedAtUtc, @UpdatedAtUtc);
""", tx);

            // Keys in the index are never blank, so CleanId only trims here.
            // ResolveInvoiceClientId returns the same trimmed value for the invoice rows.
            AddParam(cmd, "@Id", CleanId(client.Id));
            // A blank name is stored as UnspecifiedClientName. The name_key on the next line is
            // computed from the original name, not from this substitute.
            AddParam(cmd, "@Name", string.IsNullOrWhiteSpace(client.Name)
                ? UnspecifiedClientName
                : client.Name.Trim());
            AddParam(cmd, "@NameKey", InvoiceNormalization.NormalizeClientKey(client.Name));
            AddParam(cmd, "@Details", client.Details ?? "");
            AddParam(cmd, "@Email", client.Email ?? "");
            AddParam(cmd, "@ImportedNotes", client.ImportedNotes ?? "");
            AddParam(cmd, "@CreatedAtUtc", ToIsoDateTime(client.CreatedAtUtc == default ? now : client.CreatedAtUtc));
            AddParam(cmd, "@UpdatedAtUtc", ToIsoDateTime(client.UpdatedAtUtc == default ? now : client.UpdatedAtUtc));
            cmd.ExecuteNonQuery();
        }

        // These sets hold the ids actually written, compared ignoring case. Add returning false
        // drops a later duplicate, and ResolveReference uses the template set to accept only
        // references to rows written in this save.
        var templateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paymentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var creditIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var attachmentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sorting by IsEstimate puts invoices (false) before estimates (true), then orders by
        // ascending number. LINQ ordering is stable, so entries with equal keys keep their input
        // order.
        var orderedInvoices = store.Invoices
            .OrderBy(i => i.IsEstimate)
            .ThenBy(i => i.Number)
            .ToList();

        // An invoice is skipped if either its cleaned id or its kind-and-number pair has been seen
        // already. For example, if two entries of one kind are both numbered 1005, the first in
        // sorted order is kept and the second is dropped with all its lines, payments, credits and
        // attachments.
        var seenInvoiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenInvoiceNumberKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var safeInvoices = new List<(Invoice Invoice, string Id)>();
        foreach (var invoice in orderedInvoices)
        {
            // A blank id becomes a fresh GUID here, so invoices without ids never clash with each
            // other on id. They can still clash on kind and number.
            var id = CleanId(invoice.Id);
            // The key is the normalized kind, a "|" and the number in invariant culture, so the
            // text does not depend on the machine's locale.
            var numberKey = $"{InvoiceKind.Normalize(invoice.Kind)}|{invoice.Number.ToString(CultureInfo.InvariantCulture)}";
            if (seenInvoiceIds.Contains(id) || seenInvoiceNumberKeys.Contains(numberKey))
                continue;

            seenInvoiceIds.Add(id);
            seenInvoiceNumberKeys.Add(numberKey);
            safeInvoices.Add((invoice, id));
        }

        // Templates are written before invoices so that templateIds is complete when invoices
        // resolve RecurringTemplateId. seenInvoiceIds is already filled above, so a template's
        // SourceInvoiceId can be resolved even though the invoice rows come later.
        foreach (var template in store.RecurringTemplates)
        {
            var id = CleanId(template.Id);
            // A template whose cleaned id matches an earlier one, ignoring case, is skipped
            // together with its lines.
            if (!templateIds.Add(id))
                continue;

            using (var cmd = CreateCommand(connection, """
INSERT INTO recurring_templates (
    id, source_invoice_id, name, cadence, start_date, next_issue_date, due_in_days, is_paused,
    client_id, client_name_snapshot, client_details_snapshot, tax_label, tax_rate_pct,
    reference, terms, payment_link, notes,
    created_at_utc, updated_at_utc, last_generated_at_utc)
VALUES (
    @Id, @SourceInvoiceId, @Name, @Cadence, @StartDate, @NextIssueDate, @DueInDays, @IsPaused,
    @ClientId, @ClientNameSnapshot, @ClientDetailsSnapshot, @TaxLabel, @TaxRatePct,
    @Reference, @Terms, @PaymentLink, @Notes,
    @CreatedAtUtc, @UpdatedAtUtc, @LastGeneratedAtUtc);
""", tx))
            {
                AddParam(cmd, "@Id", id);
                // The source invoice is kept only if it is one of the invoices that will actually
                // be written. Otherwise the column is NULL.
                AddParam(cmd, "@SourceInvoiceId", ResolveReference(template.SourceInvoiceId, seenInvoiceIds));
                AddParam(cmd, "@Name", string.IsNullOrWhiteSpace(template.Name)
                    ? "Recurring invoice"
                    : template.Name.Trim());
                AddParam(cmd, "@Cadence", RecurringInvoiceCadence.Normalize(template.Cadence));
                AddParam(cmd, "@StartDate", ToIsoDate(template.StartDate));
                AddParam(cmd, "@NextIssueDate", ToIsoDate(template.NextIssueDate));
                // Due days are kept within 0 to 365. For example, 400 is stored as 365.
                AddParam(cmd, "@DueInDays", Math.Clamp(template.DueInDays, 0, 365));
                AddParam(cmd, "@IsPaused", template.IsPaused ? 1 : 0);
                // The resolver returns "" when the template has no client name. EmptyToNull turns
                // that "" into a NULL column.
                AddParam(cmd, "@ClientId", EmptyToNull(ResolveTemplateClientId(template, clients, now)));
                AddParam(cmd, "@ClientNameSnapshot", template.ClientName ?? "");
                AddParam(cmd, "@ClientDetailsSnapshot", template.ClientDetails ?? "");
                AddParam(cmd, "@TaxLabel", string.IsNullOrWhiteSpace(template.TaxLabel) ? "Tax" : template.TaxLabel);
                // The tax rate is stored as invariant decimal text rather than a floating-point
                // column, so ParseDecimal gets back the exact decimal.
                AddParam(cmd, "@TaxRatePct", DecimalText(template.TaxRatePercent));
                AddParam(cmd, "@Reference", template.Reference ?? "");
                AddParam(cmd, "@Terms", template.Terms ?? "");
                AddParam(cmd, "@PaymentLink", template.PaymentLink ?? "");
                AddParam(cmd, "@Notes", template.Notes ?? "");
                AddParam(cmd, "@CreatedAtUtc", ToIsoDateTime(template.CreatedAtUtc == default ? now : template.CreatedAtUtc));
                AddParam(cmd, "@UpdatedAtUtc", ToIsoDateTime(template.UpdatedAtUtc == default ? now : template.UpdatedAtUtc));
                // A missing last-generated time stays NULL. A present one is converted to UTC
                // round-trip text.
                AddParam(cmd, "@LastGeneratedAtUtc", ToIsoDateTimeOrNull(template.LastGeneratedAtUtc));
                cmd.ExecuteNonQuery();
            }

            // line_order starts again at 0 for each template and follows list order. The loader
            // sorts by it, which restores the original sequence.
            var lineOrder = 0;
            foreach (var line in template.Lines ?? Enumerable.Empty<InvoiceLine>())
            {
                using var cmd = CreateCommand(connection, """
INSERT INTO recurring_template_lines (template_id, line_order, item_name, description, quantity, rate_cents)
VALUES (@TemplateId, @LineOrder, @ItemName, @Description, @Quantity, @RateCents);
""", tx);

                AddParam(cmd, "@TemplateId", id);
                AddParam(cmd, "@LineOrder", lineOrder++);
                AddParam(cmd, "@ItemName", line.Name ?? "");
                AddParam(cmd, "@Description", line.Description ?? "");
                AddParam(cmd, "@Quantity", DecimalText(line.Quantity));
                AddParam(cmd, "@RateCents", ToCents(line.Rate));
                cmd.ExecuteNonQuery();
            }
        }

        // Only the de-duplicated invoices are written, in the sorted order worked out above.
        foreach (var (invoice, id) in safeInvoices)
        {
            var kind = InvoiceKind.Normalize(invoice.Kind);

            using (var cmd = CreateCommand(connection, """
INSERT INTO invoices (
    id, kind, number, client_id, client_name_snapshot, client_details_snapshot, issue_date,
    due_date, reference, terms, payment_link, status, paid_date, tax_label, tax_rate_pct, notes, imported_history_notes, created_at_utc,
    recurring_template_id, recurring_issue_date, converted_to_invoice_id, linked_transaction_id)
VALUES (
    @Id, @Kind, @Number, @ClientId, @ClientNameSnapshot, @ClientDetailsSnapshot, @IssueDate,
    @DueDate, @Reference, @Terms, @PaymentLink, @Status, @PaidDate, @TaxLabel, @TaxRatePct, @Notes, @ImportedHistoryNotes, @CreatedAtUtc,
    @RecurringTemplateId, @RecurringIssueDate, @ConvertedToInvoiceId, @LinkedTransactionId);
""", tx))
            {
                AddParam(cmd, "@Id", id);
                AddParam(cmd, "@Kind", kind);
                AddParam(cmd, "@Number", invoice.Number);
                // By now BuildClientIndex has set ClientId to a key that is in the index. This
                // call therefore finds the client by id and creates nothing new.
                AddParam(cmd, "@ClientId", ResolveInvoiceClientId(invoice, clients, now));
                AddParam(cmd, "@ClientNameSnapshot", invoice.ClientName ?? "");
                AddParam(cmd, "@ClientDetailsSnapshot", invoice.ClientDetails ?? "");
                AddParam(cmd, "@IssueDate", ToIsoDate(invoice.IssueDate));
                AddParam(cmd, "@DueDate", ToIsoDateOrNull(invoice.DueDate));
                AddParam(cmd, "@Reference", invoice.Reference ?? "");
                AddParam(cmd, "@Terms", invoice.Terms ?? "");
                AddParam(cmd, "@PaymentLink", invoice.PaymentLink ?? "");
                // The status is mapped to the allowed spelling for the invoice's kind, or to
                // "Draft" if it matches none.
                AddParam(cmd, "@Status", InvoiceStatusFor(invoice));
                AddParam(cmd, "@PaidDate", ToIsoDateOrNull(invoice.PaidDate));
                AddParam(cmd, "@TaxLabel", string.IsNullOrWhiteSpace(invoice.TaxLabel) ? "Tax" : invoice.TaxLabel);
                AddParam(cmd, "@TaxRatePct", DecimalText(invoice.TaxRatePercent));
                AddParam(cmd, "@Notes", invoice.Notes ?? "");
                // Unlike Notes, a null value here becomes NULL rather than "". The loader keeps
                // that null.
                AddParam(cmd, "@ImportedHistoryNotes", invoice.ImportedHistoryNotes);
                AddParam(cmd, "@CreatedAtUtc", ToIsoDateTime(invoice.CreatedAt == default ? now : invoice.CreatedAt));
                // The template reference is kept only if that template was written in this save.
                // Otherwise it becomes NULL.
                AddParam(cmd, "@RecurringTemplateId", ResolveReference(invoice.RecurringTemplateId, templateIds));
                AddParam(cmd, "@RecurringIssueDate", ToIsoDateOrNull(invoice.RecurringIssueDate));
                AddParam(cmd, "@ConvertedToInvoiceId", EmptyToNull(""));
                AddParam(cmd, "@LinkedTransactionId", invoice.LinkedTransactionId);
                cmd.ExecuteNonQuery();
            }

            // Invoice lines follow the same numbering scheme as template lines: line_order
            // restarts at 0 per invoice.
            var lineOrder = 0;
            foreach (var line in invoice.Lines ?? Enumerable.Empty<InvoiceLine>())
            {
                using var cmd = CreateCommand(connection, """
INSERT INTO invoice_line_items (invoice_id, line_order, item_name, description, quantity, rate_cents)
VALUES (@InvoiceId, @LineOrder, @ItemName, @Description, @Quantity, @RateCents);
""", tx);

                AddParam(cmd, "@InvoiceId", id);
                AddParam(cmd, "@LineOrder", lineOrder++);
                AddParam(cmd, "@ItemName", line.Name ?? "");
                AddParam(cmd, "@Description", line.Description ?? "");
                AddParam(cmd, "@Quantity", DecimalText(line.Quantity));
                AddParam(cmd, "@RateCents", ToCents(line.Rate));
                cmd.ExecuteNonQuery();
            }

            // Payment ids are checked across all invoices in this save, not per invoice. A payment
            // whose id has already been used anywhere is dropped, even if it belongs to another
            // invoice.
            foreach (var payment in invoice.Payments ?? Enumerable.Empty<InvoicePayment>())
            {
                var paymentId = CleanId(payment.Id);
                if (!paymentIds.Add(paymentId))
                    continue;

                using var cmd = CreateCommand(connection, """
INSERT INTO invoice_payments (id, invoice_id, amount_cents, paid_on, note, linked_transaction_id)
VALUES (@Id, @InvoiceId, @AmountCents, @PaidOn, @Note, @LinkedTransactionId);
""", tx);

                AddParam(cmd, "@Id", paymentId);
                AddParam(cmd, "@InvoiceId", id);
                // Amounts are rounded to whole cents here. For example, 10.005 is stored as 1001.
                AddParam(cmd, "@AmountCents", ToCents(payment.Amount));
                // A default date is stored as "" rather than NULL. ParseDate reads "" back as the
                // default date.
                AddParam(cmd, "@PaidOn", ToIsoDate(payment.Date));
                AddParam(cmd, "@Note", payment.Note ?? "");
                AddParam(cmd, "@LinkedTransactionId", payment.LinkedTransactionId);
                cmd.ExecuteNonQuery();
            }

            // Credit ids are checked across the whole save in the same way as payment ids.
            foreach (var credit in invoice.Credits ?? Enumerable.Empty<InvoiceCredit>())
            {
                var creditId = CleanId(credit.Id);
                if (!creditIds.Add(creditId))
                    continue;

                using var cmd = CreateCommand(connection, """
INSERT INTO invoice_credits (id, invoice_id, number, amount_cents, issued_on, reason)
VALUES (@Id, @InvoiceId, @Number, @AmountCents, @IssuedOn, @Reason);
""", tx);

                AddParam(cmd, "@Id", creditId);
                AddParam(cmd, "@InvoiceId", id);
                AddParam(cmd, "@Number", credit.Number);
                AddParam(cmd, "@AmountCents", ToCents(credit.Amount));
                AddParam(cmd, "@IssuedOn", ToIsoDate(credit.Date));
                AddParam(cmd, "@Reason", credit.Reason ?? "");
                cmd.ExecuteNonQuery();
            }

            // Attachment ids are checked across the whole save in the same way as payment ids.
            foreach (var attachment in invoice.Attachments ?? Enumerable.Empty<InvoiceAttachment>())
            {
                var attachmentId = CleanId(attachment.Id);
                if (!attachmentIds.Add(attachmentId))
                    continue;

                using var cmd = CreateCommand(connection, """
INSERT INTO invoice_attachments (
    id, invoice_id, original_filename, stored_filename, content_type, size_bytes, uploaded_at_utc)
VALUES (
    @Id, @InvoiceId, @OriginalFileName, @StoredFileName, @ContentType, @SizeBytes, @UploadedAtUtc);
""", tx);

                AddParam(cmd, "@Id", attachmentId);
                AddParam(cmd, "@InvoiceId", id);
                AddParam(cmd, "@OriginalFileName", attachment.OriginalFileName ?? "");
                // The stored file name is normalized to a relative path with forward slashes, so
                // the same file always gets the same text.
                AddParam(cmd, "@StoredFileName", NormalizeRelativePath(attachment.StoredFileName ?? ""));
                // A blank content type is stored as the generic binary type. The loader falls back
                // to the same value.
                AddParam(cmd, "@ContentType", string.IsNullOrWhiteSpace(attachment.ContentType)
                    ? "application/octet-stream"
                    : attachment.ContentType);
                AddParam(cmd, "@SizeBytes", attachment.SizeBytes);
                AddParam(cmd, "@UploadedAtUtc", ToIsoDateTime(attachment.UploadedAtUtc == default
                    ? now
                    : attachment.UploadedAtUtc));
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Keeps the first row for each Id and drops later duplicates. Id values themselves are not
    /// filtered, so zero or negative ids are written too. Null text fields become NULL through
    /// AddParam.
    /// </summary>
    private static void InsertContractorPayments(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<Business1099PaymentDto> rows)
    {
        foreach (var row in rows
                     .GroupBy(r => r.Id)
                     .Select(g => g.First()))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO business_1099_payments (id, paid_on, vendor, amount_cents, purpose, notes)
VALUES (@Id, @PaidOn, @Vendor, @AmountCents, @Purpose, @Notes);
""", tx);

            AddParam(cmd, "@Id", row.Id);
            AddParam(cmd, "@PaidOn", ToIsoDate(row.PaidOn));
            AddParam(cmd, "@Vendor", row.Vendor);
            AddParam(cmd, "@AmountCents", ToCents(row.Amount));
            AddParam(cmd, "@Purpose", row.Purpose);
            AddParam(cmd, "@Notes", row.Notes);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows with an AssetId of zero or less are dropped, and for repeated ids only the first row is
    /// written.
    /// </summary>
    private static void InsertAssets(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessAssetDto> rows)
    {
        foreach (var row in rows
                     .Where(r => r.AssetId > 0)
                     .GroupBy(r => r.AssetId)
                     .Select(g => g.First()))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO business_assets (asset_id, acquired_date, description, cost_cents, method, disposed_date, notes, vehicle_class, business_use_pct)
VALUES (@AssetId, @AcquiredDate, @Description, @CostCents, @Method, @DisposedDate, @Notes, @VehicleClass, @BusinessUsePct);
""", tx);

            AddParam(cmd, "@AssetId", row.AssetId);
            AddParam(cmd, "@AcquiredDate", ToIsoDate(row.AcquiredDate));
            AddParam(cmd, "@Description", row.Description);
            AddParam(cmd, "@CostCents", ToCents(row.Cost));
            AddParam(cmd, "@Method", row.Method);
            AddParam(cmd, "@DisposedDate", ToIsoDateOrNull(row.DisposedDate));
            AddParam(cmd, "@Notes", row.Notes);
            // A blank vehicle class is stored as "None". LoadAssets applies the same fallback.
            AddParam(cmd, "@VehicleClass", string.IsNullOrWhiteSpace(row.VehicleClass) ? "None" : row.VehicleClass);
            // This uses decimal.ToString rather than DecimalText, so trailing zeros in the
            // decimal's scale are kept. For example, 50.00m is stored as "50.00". ParseDecimal
            // reads either form.
            AddParam(cmd, "@BusinessUsePct", row.BusinessUsePct.ToString(CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Keeps the first trip for each Id and drops later duplicates.
    /// </summary>
    private static void InsertMileage(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessMileageTripDto> rows)
    {
        foreach (var row in rows
                     .GroupBy(r => r.Id)
                     .Select(g => g.First()))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO business_mileage (id, trip_date, start_location, end_location, purpose, miles, notes)
VALUES (@Id, @TripDate, @StartLocation, @EndLocation, @Purpose, @Miles, @Notes);
""", tx);

            AddParam(cmd, "@Id", row.Id);
            AddParam(cmd, "@TripDate", ToIsoDate(row.TripDate));
            AddParam(cmd, "@StartLocation", row.StartLocation);
            AddParam(cmd, "@EndLocation", row.EndLocation);
            AddParam(cmd, "@Purpose", row.Purpose);
            // Miles are stored as invariant decimal text so fractional distances come back
            // exactly.
            AddParam(cmd, "@Miles", DecimalText(row.Miles));
            AddParam(cmd, "@Notes", row.Notes);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows with a blank month are dropped. Months are compared trimmed and ignoring case, but the
    /// untrimmed text of the first row is what gets stored. For example, " Jan" and "jan" count as
    /// one month and " Jan" is written.
    /// </summary>
    private static void InsertMonthly(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessMonthlyDto> rows)
    {
        foreach (var row in rows
                     .Where(r => !string.IsNullOrWhiteSpace(r.Month))
                     .GroupBy(r => r.Month.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Select(g => g.First()))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO business_monthly (month, revenue_cents, expenses_cents, net_cash_margin_cents, notes)
VALUES (@Month, @RevenueCents, @ExpensesCents, @NetCashMarginCents, @Notes);
""", tx);

            AddParam(cmd, "@Month", row.Month);
            AddParam(cmd, "@RevenueCents", ToCents(row.Revenue));
            AddParam(cmd, "@ExpensesCents", ToCents(row.Expenses));
            AddParam(cmd, "@NetCashMarginCents", ToCents(row.NetCashMargin));
            AddParam(cmd, "@Notes", row.Notes);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows with a blank key are dropped. Keys are compared ignoring case, and the first row's key
    /// is stored exactly as given.
    /// </summary>
    private static void InsertSettings(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessSettingDto> rows)
    {
        foreach (var row in rows
                     .Where(r => !string.IsNullOrWhiteSpace(r.Key))
                     .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                     .Select(g => g.First()))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO business_settings (key, value, notes)
VALUES (@Key, @Value, @Notes);
""", tx);

            AddParam(cmd, "@Key", row.Key);
            AddParam(cmd, "@Value", row.Value);
            AddParam(cmd, "@Notes", row.Notes);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows with a CategoryId of zero or less are dropped, and for repeated ids only the first row
    /// is written.
    /// </summary>
    private static void InsertScheduleCMapping(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<ScheduleCMappingDto> rows)
    {
        foreach (var row in rows
                     .Where(r => r.CategoryId > 0)
                     .GroupBy(r => r.CategoryId)
                     .Select(g => g.First()))
        {
            using var cmd = CreateCommand(connection, """
INSERT INTO schedule_c_mapping (category_id, schedule_c_line, line_label, section, category_name, notes)
VALUES (@CategoryId, @ScheduleCLine, @LineLabel, @Section, @CategoryName, @Notes);
""", tx);

            AddParam(cmd, "@CategoryId", row.CategoryId);
            AddParam(cmd, "@ScheduleCLine", row.ScheduleCLine);
            AddParam(cmd, "@LineLabel", row.LineLabel);
            AddParam(cmd, "@Section", row.Section);
            AddParam(cmd, "@CategoryName", row.CategoryName);
            AddParam(cmd, "@Notes", row.Notes);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the profile, clients, templates and every invoice child table into row objects. Each
    /// child set is grouped into a dictionary keyed by owner id before the invoices are read, so
    /// each invoice can then pick up its own lists in one pass.
    /// </summary>
    private static InvoiceStore LoadInvoiceStore(SqliteConnection connection)
    {
        InvoiceProfileRow? profileRow = null;

        using (var cmd = CreateCommand(connection, """
SELECT
    business_name AS BusinessName,
    details AS Details,
    payment_instructions AS PaymentInstructions,
    payment_link AS PaymentLink,
    currency_symbol AS CurrencySymbol,
    logo_filename AS LogoFileName,
    accent_color AS AccentColor,
    number_prefix AS NumberPrefix,
    number_padding AS NumberPadding,
    page_size AS PageSize,
    next_invoice_number AS NextInvoiceNumber,
    next_estimate_number AS NextEstimateNumber
FROM invoice_profile
WHERE id = 1;
"""))
        using (var r = cmd.ExecuteReader())
        {
            // Column positions are looked up once by alias before reading, and reused for each
            // row.
            var iBusinessName = r.GetOrdinal("BusinessName");
            var iDetails = r.GetOrdinal("Details");
            var iPaymentInstructions = r.GetOrdinal("PaymentInstructions");
            var iPaymentLink = r.GetOrdinal("PaymentLink");
            var iCurrency = r.GetOrdinal("CurrencySymbol");
            var iLogo = r.GetOrdinal("LogoFileName");
            var iAccent = r.GetOrdinal("AccentColor");
            var iPrefix = r.GetOrdinal("NumberPrefix");
            var iPadding = r.GetOrdinal("NumberPadding");
            var iPageSize = r.GetOrdinal("PageSize");
            var iInvoiceNumber = r.GetOrdinal("NextInvoiceNumber");
            var iEstimateNumber = r.GetOrdinal("NextEstimateNumber");

            // Only one profile row is expected. If there is none, profileRow stays null and the
            // defaults of InvoiceProfileRow are used.
            if (r.Read())
            {
                profileRow = new InvoiceProfileRow
                {
                    BusinessName = r.IsDBNull(iBusinessName) ? "" : r.GetString(iBusinessName),
                    Details = r.IsDBNull(iDetails) ? "" : r.GetString(iDetails),
                    PaymentInstructions = r.IsDBNull(iPaymentInstructions) ? "" : r.GetString(iPaymentInstructions),
                    PaymentLink = r.IsDBNull(iPaymentLink) ? "" : r.GetString(iPaymentLink),
                    CurrencySymbol = r.IsDBNull(iCurrency) ? "$" : r.GetString(iCurrency),
                    LogoFileName = r.IsDBNull(iLogo) ? "" : r.GetString(iLogo),
                    AccentColor = r.IsDBNull(iAccent) ? "#b85225" : r.GetString(iAccent),
                    NumberPrefix = r.IsDBNull(iPrefix) ? "" : r.GetString(iPrefix),
                    NumberPadding = r.IsDBNull(iPadding) ? 0 : r.GetInt32(iPadding),
                    PageSize = r.IsDBNull(iPageSize) ? "Letter" : r.GetString(iPageSize),
                    NextInvoiceNumber = r.IsDBNull(iInvoiceNumber) ? 1001 : r.GetInt32(iInvoiceNumber),
                    NextEstimateNumber = r.IsDBNull(iEstimateNumber) ? 1001 : r.GetInt32(iEstimateNumber)
                };
            }
        }

        // Stored values are checked again after reading, so blank, out-of-range or non-positive
        // values get the same defaults ReplaceSnapshot uses when writing.
        var profileSource = profileRow ?? new InvoiceProfileRow();
        var store = new InvoiceStore
        {
            Profile = new InvoiceProfile
            {
                BusinessName = profileSource.BusinessName,
                Details = profileSource.Details,
                PaymentInstructions = profileSource.PaymentInstructions,
                PaymentLink = profileSource.PaymentLink,
                CurrencySymbol = string.IsNullOrWhiteSpace(profileSource.CurrencySymbol)
                    ? "$"
                    : profileSource.CurrencySymbol,
                LogoFileName = profileSource.LogoFileName,
                AccentColor = string.IsNullOrWhiteSpace(profileSource.AccentColor)
                    ? "#b85225"
                    : profileSource.AccentColor,
                NumberPrefix = profileSource.NumberPrefix,
                NumberPadding = Math.Clamp(profileSource.NumberPadding, 0, 12),
                PageSize = string.IsNullOrWhiteSpace(profileSource.PageSize)
                    ? "Letter"
                    : profileSource.PageSize
            },
            NextInvoiceNumber = profileSource.NextInvoiceNumber <= 0 ? 1001 : profileSource.NextInvoiceNumber,
            NextEstimateNumber = profileSource.NextEstimateNumber <= 0 ? 1001 : profileSource.NextEstimateNumber
        };

        // Clients come back ordered by name_key, the key stored next to each name.
        var clientRows = new List<ClientRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    id AS Id,
    name AS Name,
    details AS Details,
    email AS Email,
    imported_notes AS ImportedNotes,
    created_at_utc AS CreatedAtUtc,
    updated_at_utc AS UpdatedAtUtc
FROM clients
ORDER BY name_key;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iId = r.GetOrdinal("Id");
            var iName = r.GetOrdinal("Name");
            var iDetails = r.GetOrdinal("Details");
            var iEmail = r.GetOrdinal("Email");
            var iImportedNotes = r.GetOrdinal("ImportedNotes");
            var iCreated = r.GetOrdinal("CreatedAtUtc");
            var iUpdated = r.GetOrdinal("UpdatedAtUtc");

            while (r.Read())
            {
                clientRows.Add(new ClientRow
                {
                    Id = r.IsDBNull(iId) ? "" : r.GetString(iId),
                    Name = r.IsDBNull(iName) ? "" : r.GetString(iName),
                    Details = r.IsDBNull(iDetails) ? "" : r.GetString(iDetails),
                    Email = r.IsDBNull(iEmail) ? "" : r.GetString(iEmail),
                    ImportedNotes = r.IsDBNull(iImportedNotes) ? "" : r.GetString(iImportedNotes),
                    CreatedAtUtc = r.IsDBNull(iCreated) ? "" : r.GetString(iCreated),
                    UpdatedAtUtc = r.IsDBNull(iUpdated) ? "" : r.GetString(iUpdated)
                });
            }
        }

        // Timestamps that are empty or cannot be parsed become default(DateTime) rather than
        // throwing.
        store.Clients = clientRows.Select(r => new InvoiceClient
        {
            Id = r.Id,
            Name = r.Name,
            Details = r.Details,
            Email = r.Email,
            ImportedNotes = r.ImportedNotes,
            CreatedAtUtc = ParseDateTime(r.CreatedAtUtc),
            UpdatedAtUtc = ParseDateTime(r.UpdatedAtUtc)
        }).ToList();

        // Sorting by template_id and line_order matters because GroupBy keeps the source order
        // inside each group, so each template's lines come back in their saved sequence.
        var templateLineRows = new List<TemplateLineRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    template_id AS TemplateId,
    item_name AS ItemName,
    description AS Description,
    quantity AS Quantity,
    rate_cents AS RateCents
FROM recurring_template_lines
ORDER BY template_id, line_order;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iTemplateId = r.GetOrdinal("TemplateId");
            var iItemName = r.GetOrdinal("ItemName");
            var iDescription = r.GetOrdinal("Description");
            var iQuantity = r.GetOrdinal("Quantity");
            var iRateCents = r.GetOrdinal("RateCents");

            while (r.Read())
            {
                templateLineRows.Add(new TemplateLineRow
                {
                    TemplateId = r.IsDBNull(iTemplateId) ? "" : r.GetString(iTemplateId),
                    ItemName = r.IsDBNull(iItemName) ? "" : r.GetString(iItemName),
                    Description = r.IsDBNull(iDescription) ? "" : r.GetString(iDescription),
                    Quantity = r.IsDBNull(iQuantity) ? "1" : r.GetString(iQuantity),
                    RateCents = r.IsDBNull(iRateCents) ? 0 : r.GetInt64(iRateCents)
                });
            }
        }

        // The dictionary ignores case, so a template finds its lines even if the stored ids differ
        // only in case.
        var templateLines = templateLineRows
            .GroupBy(r => r.TemplateId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(ToInvoiceLine).ToList(),
                StringComparer.OrdinalIgnoreCase);

        var templateRows = new List<TemplateRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    id AS Id,
    source_invoice_id AS SourceInvoiceId,
    name AS Name,
    cadence AS Cadence,
    start_date AS StartDate,
    next_issue_date AS NextIssueDate,
    due_in_days AS DueInDays,
    is_paused AS IsPaused,
    client_id AS ClientId,
    client_name_snapshot AS ClientName,
    client_details_snapshot AS ClientDetails,
    tax_label AS TaxLabel,
    tax_rate_pct AS TaxRatePct,
    reference AS Reference,
    terms AS Terms,
    payment_link AS PaymentLink,
    notes AS Notes,
    created_at_utc AS CreatedAtUtc,
    updated_at_utc AS UpdatedAtUtc,
    last_generated_at_utc AS LastGeneratedAtUtc
FROM recurring_templates
ORDER BY next_issue_date, name;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iId = r.GetOrdinal("Id");
            var iSourceInvoiceId = r.GetOrdinal("SourceInvoiceId");
            var iName = r.GetOrdinal("Name");
            var iCadence = r.GetOrdinal("Cadence");
            var iStartDate = r.GetOrdinal("StartDate");
            var iNextIssueDate = r.GetOrdinal("NextIssueDate");
            var iDueInDays = r.GetOrdinal("DueInDays");
            var iIsPaused = r.GetOrdinal("IsPaused");
            var iClientId = r.GetOrdinal("ClientId");
            var iClientName = r.GetOrdinal("ClientName");
            var iClientDetails = r.GetOrdinal("ClientDetails");
            var iTaxLabel = r.GetOrdinal("TaxLabel");
            var iTaxRate = r.GetOrdinal("TaxRatePct");
            var iReference = r.GetOrdinal("Reference");
            var iTerms = r.GetOrdinal("Terms");
            var iPaymentLink = r.GetOrdinal("PaymentLink");
            var iNotes = r.GetOrdinal("Notes");
            var iCreated = r.GetOrdinal("CreatedAtUtc");
            var iUpdated = r.GetOrdinal("UpdatedAtUtc");
            var iLast = r.GetOrdinal("LastGeneratedAtUtc");

            while (r.Read())
            {
                templateRows.Add(new TemplateRow
                {
                    Id = r.IsDBNull(iId) ? "" : r.GetString(iId),
                    SourceInvoiceId = r.IsDBNull(iSourceInvoiceId) ? null : r.GetString(iSourceInvoiceId),
                    Name = r.IsDBNull(iName) ? "" : r.GetString(iName),
                    Cadence = r.IsDBNull(iCadence) ? "Monthly" : r.GetString(iCadence),
                    StartDate = r.IsDBNull(iStartDate) ? "" : r.GetString(iStartDate),
                    NextIssueDate = r.IsDBNull(iNextIssueDate) ? "" : r.GetString(iNextIssueDate),
                    DueInDays = r.IsDBNull(iDueInDays) ? 0 : r.GetInt32(iDueInDays),
                    IsPaused = r.IsDBNull(iIsPaused) ? 0 : r.GetInt32(iIsPaused),
                    ClientId = r.IsDBNull(iClientId) ? null : r.GetString(iClientId),
                    ClientName = r.IsDBNull(iClientName) ? "" : r.GetString(iClientName),
                    ClientDetails = r.IsDBNull(iClientDetails) ? "" : r.GetString(iClientDetails),
                    TaxLabel = r.IsDBNull(iTaxLabel) ? "Tax" : r.GetString(iTaxLabel),
                    TaxRatePct = r.IsDBNull(iTaxRate) ? "0" : r.GetString(iTaxRate),
                    Reference = r.IsDBNull(iReference) ? "" : r.GetString(iReference),
                    Terms = r.IsDBNull(iTerms) ? "" : r.GetString(iTerms),
                    PaymentLink = r.IsDBNull(iPaymentLink) ? "" : r.GetString(iPaymentLink),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes),
                    CreatedAtUtc = r.IsDBNull(iCreated) ? "" : r.GetString(iCreated),
                    UpdatedAtUtc = r.IsDBNull(iUpdated) ? "" : r.GetString(iUpdated),
                    LastGeneratedAtUtc = r.IsDBNull(iLast) ? null : r.GetString(iLast)
                });
            }
        }

        // NULL source invoice and client ids become "" on the domain object. A template with no
        // lines gets an empty list rather than null.
        store.RecurringTemplates = templateRows.Select(r => new RecurringInvoiceTemplate
        {
            Id = r.Id,
            SourceInvoiceId = r.SourceInvoiceId ?? "",
            Name = r.Name,
            Cadence = RecurringInvoiceCadence.Normalize(r.Cadence),
            StartDate = ParseDate(r.StartDate),
            NextIssueDate = ParseDate(r.NextIssueDate),
            DueInDays = r.DueInDays,
            IsPaused = r.IsPaused != 0,
            ClientId = r.ClientId ?? "",
            ClientName = r.ClientName,
            ClientDetails = r.ClientDetails,
            TaxLabel = string.IsNullOrWhiteSpace(r.TaxLabel) ? "Tax" : r.TaxLabel,
            TaxRatePercent = ParseDecimal(r.TaxRatePct),
            Reference = r.Reference,
            Terms = r.Terms,
            PaymentLink = r.PaymentLink,
            Notes = r.Notes,
            CreatedAtUtc = ParseDateTime(r.CreatedAtUtc),
            UpdatedAtUtc = ParseDateTime(r.UpdatedAtUtc),
            LastGeneratedAtUtc = ParseDateTimeOrNull(r.LastGeneratedAtUtc),
            Lines = templateLines.GetValueOrDefault(r.Id) ?? new List<InvoiceLine>()
        }).ToList();

        // Invoice lines are read the same way as template lines: sorted by owner and line_order,
        // then grouped with that order kept.
        var lineRows = new List<InvoiceLineRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    invoice_id AS InvoiceId,
    item_name AS ItemName,
    description AS Description,
    quantity AS Quantity,
    rate_cents AS RateCents
FROM invoice_line_items
ORDER BY invoice_id, line_order;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iInvoiceId = r.GetOrdinal("InvoiceId");
            var iItemName = r.GetOrdinal("ItemName");
            var iDescription = r.GetOrdinal("Description");
            var iQuantity = r.GetOrdinal("Quantity");
            var iRateCents = r.GetOrdinal("RateCents");

            while (r.Read())
            {
                lineRows.Add(new InvoiceLineRow
                {
                    InvoiceId = r.IsDBNull(iInvoiceId) ? "" : r.GetString(iInvoiceId),
                    ItemName = r.IsDBNull(iItemName) ? "" : r.GetString(iItemName),
                    Description = r.IsDBNull(iDescription) ? "" : r.GetString(iDescription),
                    Quantity = r.IsDBNull(iQuantity) ? "1" : r.GetString(iQuantity),
                    RateCents = r.IsDBNull(iRateCents) ? 0 : r.GetInt64(iRateCents)
                });
            }
        }

        var lines = lineRows
            .GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(ToInvoiceLine).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Payments are sorted by invoice, then date, then id, so each invoice's list comes back in
        // date order.
        var paymentRows = new List<PaymentRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    invoice_id AS InvoiceId,
    id AS Id,
    amount_cents AS AmountCents,
    paid_on AS PaidOn,
    note AS Note,
    linked_transaction_id AS LinkedTransactionId
FROM invoice_payments
ORDER BY invoice_id, paid_on, id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iInvoiceId = r.GetOrdinal("InvoiceId");
            var iId = r.GetOrdinal("Id");
            var iAmount = r.GetOrdinal("AmountCents");
            var iPaidOn = r.GetOrdinal("PaidOn");
            var iNote = r.GetOrdinal("Note");
            var iLinkedTransactionId = r.GetOrdinal("LinkedTransactionId");

            while (r.Read())
            {
                paymentRows.Add(new PaymentRow
                {
                    InvoiceId = r.IsDBNull(iInvoiceId) ? "" : r.GetString(iInvoiceId),
                    Id = r.IsDBNull(iId) ? "" : r.GetString(iId),
                    AmountCents = r.IsDBNull(iAmount) ? 0 : r.GetInt64(iAmount),
                    PaidOn = r.IsDBNull(iPaidOn) ? "" : r.GetString(iPaidOn),
                    Note = r.IsDBNull(iNote) ? "" : r.GetString(iNote),
                    LinkedTransactionId = r.IsDBNull(iLinkedTransactionId) ? null : r.GetInt32(iLinkedTransactionId)
                });
            }
        }

        // Cents are turned back into decimal amounts. For example, 1001 becomes 10.01.
        var payments = paymentRows
            .GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => new InvoicePayment
                {
                    Id = r.Id,
                    Amount = FromCents(r.AmountCents),
                    Date = ParseDate(r.PaidOn),
                    Note = r.Note,
                    LinkedTransactionId = r.LinkedTransactionId
                }).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Credits are sorted by invoice, issue date and id, the same way as payments.
        var creditRows = new List<CreditRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    invoice_id AS InvoiceId,
    id AS Id,
    number AS Number,
    amount_cents AS AmountCents,
    issued_on AS IssuedOn,
    reason AS Reason
FROM invoice_credits
ORDER BY invoice_id, issued_on, id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iInvoiceId = r.GetOrdinal("InvoiceId");
            var iId = r.GetOrdinal("Id");
            var iNumber = r.GetOrdinal("Number");
            var iAmount = r.GetOrdinal("AmountCents");
            var iIssuedOn = r.GetOrdinal("IssuedOn");
            var iReason = r.GetOrdinal("Reason");

            while (r.Read())
            {
                creditRows.Add(new CreditRow
                {
                    InvoiceId = r.IsDBNull(iInvoiceId) ? "" : r.GetString(iInvoiceId),
                    Id = r.IsDBNull(iId) ? "" : r.GetString(iId),
                    Number = r.IsDBNull(iNumber) ? 0 : r.GetInt32(iNumber),
                    AmountCents = r.IsDBNull(iAmount) ? 0 : r.GetInt64(iAmount),
                    IssuedOn = r.IsDBNull(iIssuedOn) ? "" : r.GetString(iIssuedOn),
                    Reason = r.IsDBNull(iReason) ? "" : r.GetString(iReason)
                });
            }
        }

        var credits = creditRows
            .GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => new InvoiceCredit
                {
                    Id = r.Id,
                    Number = r.Number,
                    Amount = FromCents(r.AmountCents),
                    Date = ParseDate(r.IssuedOn),
                    Reason = r.Reason
                }).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Attachments are sorted by invoice, upload time and id.
        var attachmentRows = new List<AttachmentRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    invoice_id AS InvoiceId,
    id AS Id,
    original_filename AS OriginalFileName,
    stored_filename AS StoredFileName,
    content_type AS ContentType,
    size_bytes AS SizeBytes,
    uploaded_at_utc AS UploadedAtUtc
FROM invoice_attachments
ORDER BY invoice_id, uploaded_at_utc, id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iInvoiceId = r.GetOrdinal("InvoiceId");
            var iId = r.GetOrdinal("Id");
            var iOriginal = r.GetOrdinal("OriginalFileName");
            var iStored = r.GetOrdinal("StoredFileName");
            var iContentType = r.GetOrdinal("ContentType");
            var iSize = r.GetOrdinal("SizeBytes");
            var iUploaded = r.GetOrdinal("UploadedAtUtc");

            while (r.Read())
            {
                attachmentRows.Add(new AttachmentRow
                {
                    InvoiceId = r.IsDBNull(iInvoiceId) ? "" : r.GetString(iInvoiceId),
                    Id = r.IsDBNull(iId) ? "" : r.GetString(iId),
                    OriginalFileName = r.IsDBNull(iOriginal) ? "" : r.GetString(iOriginal),
                    StoredFileName = r.IsDBNull(iStored) ? "" : r.GetString(iStored),
                    ContentType = r.IsDBNull(iContentType) ? "" : r.GetString(iContentType),
                    SizeBytes = r.IsDBNull(iSize) ? 0 : r.GetInt64(iSize),
                    UploadedAtUtc = r.IsDBNull(iUploaded) ? "" : r.GetString(iUploaded)
                });
            }
        }

        var attachments = attachmentRows
            .GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => new InvoiceAttachment
                {
                    Id = r.Id,
                    OriginalFileName = r.OriginalFileName,
                    StoredFileName = r.StoredFileName,
                    ContentType = string.IsNullOrWhiteSpace(r.ContentType)
                        ? "application/octet-stream"
                        : r.ContentType,
                    SizeBytes = r.SizeBytes,
                    UploadedAtUtc = ParseDateTime(r.UploadedAtUtc)
                }).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Template names are looked up here, not stored on the invoice rows. ToDictionary throws
        // if two template ids differ only in case; rows written by ReplaceSnapshot never do,
        // because template ids are de-duplicated ignoring case.
        var templateNames = store.RecurringTemplates.ToDictionary(
            t => t.Id,
            t => t.Name,
            StringComparer.OrdinalIgnoreCase);

        // Invoices come back sorted by their kind text, then number.
        var invoiceRows = new List<InvoiceRow>();
        using (var cmd = CreateCommand(connection, """
SELECT
    id AS Id,
    kind AS Kind,
    number AS Number,
    client_id AS ClientId,
    client_name_snapshot AS ClientName,
    client_details_snapshot AS ClientDetails,
    issue_date AS IssueDate,
    due_date AS DueDate,
    reference AS Reference,
    terms AS Terms,
    payment_link AS PaymentLink,
    status AS Status,
    paid_date AS PaidDate,
    tax_label AS TaxLabel,
    tax_rate_pct AS TaxRatePct,
    notes AS Notes,
    imported_history_notes AS ImportedHistoryNotes,
    created_at_utc AS CreatedAtUtc,
    recurring_template_id AS RecurringTemplateId,
    recurring_issue_date AS RecurringIssueDate,
    linked_transaction_id AS LinkedTransactionId
FROM invoices
ORDER BY kind, number;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iId = r.GetOrdinal("Id");
            var iKind = r.GetOrdinal("Kind");
            var iNumber = r.GetOrdinal("Number");
            var iClientId = r.GetOrdinal("ClientId");
            var iClientName = r.GetOrdinal("ClientName");
            var iClientDetails = r.GetOrdinal("ClientDetails");
            var iIssueDate = r.GetOrdinal("IssueDate");
            var iDueDate = r.GetOrdinal("DueDate");
            var iReference = r.GetOrdinal("Reference");
            var iTerms = r.GetOrdinal("Terms");
            var iPaymentLink = r.GetOrdinal("PaymentLink");
            var iStatus = r.GetOrdinal("Status");
            var iPaidDate = r.GetOrdinal("PaidDate");
            var iTaxLabel = r.GetOrdinal("TaxLabel");
            var iTaxRatePct = r.GetOrdinal("TaxRatePct");
            var iNotes = r.GetOrdinal("Notes");
            var iImportedHistoryNotes = r.GetOrdinal("ImportedHistoryNotes");
            var iCreatedAtUtc = r.GetOrdinal("CreatedAtUtc");
            var iRecurringTemplateId = r.GetOrdinal("RecurringTemplateId");
            var iRecurringIssueDate = r.GetOrdinal("RecurringIssueDate");
            var iLinkedTransactionId = r.GetOrdinal("LinkedTransactionId");

            while (r.Read())
            {
                invoiceRows.Add(new InvoiceRow
                {
                    Id = r.IsDBNull(iId) ? "" : r.GetString(iId),
                    Kind = r.IsDBNull(iKind) ? "Invoice" : r.GetString(iKind),
                    Number = r.IsDBNull(iNumber) ? 0 : r.GetInt32(iNumber),
                    ClientId = r.IsDBNull(iClientId) ? "" : r.GetString(iClientId),
                    ClientName = r.IsDBNull(iClientName) ? "" : r.GetString(iClientName),
                    ClientDetails = r.IsDBNull(iClientDetails) ? "" : r.GetString(iClientDetails),
                    IssueDate = r.IsDBNull(iIssueDate) ? "" : r.GetString(iIssueDate),
                    DueDate = r.IsDBNull(iDueDate) ? null : r.GetString(iDueDate),
                    Reference = r.IsDBNull(iReference) ? "" : r.GetString(iReference),
                    Terms = r.IsDBNull(iTerms) ? "" : r.GetString(iTerms),
                    PaymentLink = r.IsDBNull(iPaymentLink) ? "" : r.GetString(iPaymentLink),
                    Status = r.IsDBNull(iStatus) ? "Draft" : r.GetString(iStatus),
                    PaidDate = r.IsDBNull(iPaidDate) ? null : r.GetString(iPaidDate),
                    TaxLabel = r.IsDBNull(iTaxLabel) ? "Tax" : r.GetString(iTaxLabel),
                    TaxRatePct = r.IsDBNull(iTaxRatePct) ? "0" : r.GetString(iTaxRatePct),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes),
                    ImportedHistoryNotes = r.IsDBNull(iImportedHistoryNotes) ? null : r.GetString(iImportedHistoryNotes),
                    CreatedAtUtc = r.IsDBNull(iCreatedAtUtc) ? "" : r.GetString(iCreatedAtUtc),
                    RecurringTemplateId = r.IsDBNull(iRecurringTemplateId) ? null : r.GetString(iRecurringTemplateId),
                    RecurringIssueDate = r.IsDBNull(iRecurringIssueDate) ? null : r.GetString(iRecurringIssueDate),
                    LinkedTransactionId = r.IsDBNull(iLinkedTransactionId) ? null : r.GetInt32(iLinkedTransactionId)
                });
            }
        }

        // Builds each invoice and attaches its child lists by id, with an empty list where none
        // exist. RecurringTemplateName is "" when the template id is NULL or names a template that
        // was not loaded.
        store.Invoices = invoiceRows.Select(r => new Invoice
        {
            Id = r.Id,
            Kind = InvoiceKind.Normalize(r.Kind),
            Number = r.Number,
            ClientId = r.ClientId,
            ClientName = r.ClientName,
            ClientDetails = r.ClientDetails,
            IssueDate = ParseDate(r.IssueDate),
            DueDate = ParseDateOrNull(r.DueDate),
            Reference = r.Reference,
            Terms = r.Terms,
            PaymentLink = r.PaymentLink,
            Status = r.Status,
            PaidDate = ParseDateOrNull(r.PaidDate),
            TaxLabel = string.IsNullOrWhiteSpace(r.TaxLabel) ? "Tax" : r.TaxLabel,
            TaxRatePercent = ParseDecimal(r.TaxRatePct),
            Notes = r.Notes,
            ImportedHistoryNotes = r.ImportedHistoryNotes,
            CreatedAt = ParseDateTime(r.CreatedAtUtc),
            RecurringTemplateId = r.RecurringTemplateId ?? "",
            RecurringTemplateName = r.RecurringTemplateId != null
                && templateNames.TryGetValue(r.RecurringTemplateId, out var templateName)
                    ? templateName
                    : "",
            RecurringIssueDate = ParseDateOrNull(r.RecurringIssueDate),
            LinkedTransactionId = r.LinkedTransactionId,
            Lines = lines.GetValueOrDefault(r.Id) ?? new List<InvoiceLine>(),
            Payments = payments.GetValueOrDefault(r.Id) ?? new List<InvoicePayment>(),
            Credits = credits.GetValueOrDefault(r.Id) ?? new List<InvoiceCredit>(),
            Attachments = attachments.GetValueOrDefault(r.Id) ?? new List<InvoiceAttachment>()
        }).ToList();

        return store;
    }

    /// <summary>
    /// Reads contractor payments sorted by date and id. Stored cents go back to decimal amounts,
    /// and dates are parsed without the time part.
    /// </summary>
    private static IReadOnlyList<Business1099PaymentDto> LoadContractorPayments(SqliteConnection connection)
    {
        var rows = new List<ContractorPaymentRow>();

        using (var cmd = CreateCommand(connection, """
SELECT id AS Id, paid_on AS PaidOn, vendor AS Vendor, amount_cents AS AmountCents, purpose AS Purpose, notes AS Notes
FROM business_1099_payments
ORDER BY paid_on, id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iId = r.GetOrdinal("Id");
            var iPaidOn = r.GetOrdinal("PaidOn");
            var iVendor = r.GetOrdinal("Vendor");
            var iAmount = r.GetOrdinal("AmountCents");
            var iPurpose = r.GetOrdinal("Purpose");
            var iNotes = r.GetOrdinal("Notes");

            while (r.Read())
            {
                rows.Add(new ContractorPaymentRow
                {
                    Id = r.IsDBNull(iId) ? 0 : r.GetInt32(iId),
                    PaidOn = r.IsDBNull(iPaidOn) ? "" : r.GetString(iPaidOn),
                    Vendor = r.IsDBNull(iVendor) ? "" : r.GetString(iVendor),
                    AmountCents = r.IsDBNull(iAmount) ? 0 : r.GetInt64(iAmount),
                    Purpose = r.IsDBNull(iPurpose) ? "" : r.GetString(iPurpose),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes)
                });
            }
        }

        return rows.Select(r => new Business1099PaymentDto(
            Id: r.Id,
            PaidOn: ParseDate(r.PaidOn),
            Vendor: r.Vendor,
            Amount: FromCents(r.AmountCents),
            Purpose: r.Purpose,
            Notes: r.Notes)).ToList();
    }

    /// <summary>
    /// Reads assets sorted by id. A NULL method falls back to "Section179" and a NULL business-use
    /// percent to "100" before parsing.
    /// </summary>
    private static IReadOnlyList<BusinessAssetDto> LoadAssets(SqliteConnection connection)
    {
        var rows = new List<AssetRow>();

        using (var cmd = CreateCommand(connection, """
SELECT asset_id AS AssetId, acquired_date AS AcquiredDate, description AS Description, cost_cents AS CostCents, method AS Method, disposed_date AS DisposedDate, notes AS Notes, vehicle_class AS VehicleClass, business_use_pct AS BusinessUsePct
FROM business_assets
ORDER BY asset_id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iAssetId = r.GetOrdinal("AssetId");
            var iAcquiredDate = r.GetOrdinal("AcquiredDate");
            var iDescription = r.GetOrdinal("Description");
            var iCost = r.GetOrdinal("CostCents");
            var iMethod = r.GetOrdinal("Method");
            var iDisposedDate = r.GetOrdinal("DisposedDate");
            var iNotes = r.GetOrdinal("Notes");
            var iVehicleClass = r.GetOrdinal("VehicleClass");
            var iBusinessUse = r.GetOrdinal("BusinessUsePct");

            while (r.Read())
            {
                rows.Add(new AssetRow
                {
                    AssetId = r.IsDBNull(iAssetId) ? 0 : r.GetInt32(iAssetId),
                    AcquiredDate = r.IsDBNull(iAcquiredDate) ? "" : r.GetString(iAcquiredDate),
                    Description = r.IsDBNull(iDescription) ? "" : r.GetString(iDescription),
                    CostCents = r.IsDBNull(iCost) ? 0 : r.GetInt64(iCost),
                    Method = r.IsDBNull(iMethod) ? "Section179" : r.GetString(iMethod),
                    DisposedDate = r.IsDBNull(iDisposedDate) ? null : r.GetString(iDisposedDate),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes),
                    VehicleClass = r.IsDBNull(iVehicleClass) ? "None" : r.GetString(iVehicleClass),
                    BusinessUsePct = r.IsDBNull(iBusinessUse) ? "100" : r.GetString(iBusinessUse)
                });
            }
        }

        return rows.Select(r => new BusinessAssetDto(
            AssetId: r.AssetId,
            AcquiredDate: ParseDate(r.AcquiredDate),
            Description: r.Description,
            Cost: FromCents(r.CostCents),
            Method: r.Method,
            DisposedDate: ParseDateOrNull(r.DisposedDate),
            Notes: r.Notes,
            VehicleClass: string.IsNullOrWhiteSpace(r.VehicleClass) ? "None" : r.VehicleClass,
            BusinessUsePct: ParseDecimal(r.BusinessUsePct))).ToList();
    }

    /// <summary>
    /// Reads trips sorted by date and id. Miles text that cannot be parsed becomes 0.
    /// </summary>
    private static IReadOnlyList<BusinessMileageTripDto> LoadMileage(SqliteConnection connection)
    {
        var rows = new List<MileageRow>();

        using (var cmd = CreateCommand(connection, """
SELECT id AS Id, trip_date AS TripDate, start_location AS StartLocation, end_location AS EndLocation, purpose AS Purpose, miles AS Miles, notes AS Notes
FROM business_mileage
ORDER BY trip_date, id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iId = r.GetOrdinal("Id");
            var iTripDate = r.GetOrdinal("TripDate");
            var iStart = r.GetOrdinal("StartLocation");
            var iEnd = r.GetOrdinal("EndLocation");
            var iPurpose = r.GetOrdinal("Purpose");
            var iMiles = r.GetOrdinal("Miles");
            var iNotes = r.GetOrdinal("Notes");

            while (r.Read())
            {
                rows.Add(new MileageRow
                {
                    Id = r.IsDBNull(iId) ? 0 : r.GetInt32(iId),
                    TripDate = r.IsDBNull(iTripDate) ? "" : r.GetString(iTripDate),
                    StartLocation = r.IsDBNull(iStart) ? "" : r.GetString(iStart),
                    EndLocation = r.IsDBNull(iEnd) ? "" : r.GetString(iEnd),
                    Purpose = r.IsDBNull(iPurpose) ? "" : r.GetString(iPurpose),
                    Miles = r.IsDBNull(iMiles) ? "0" : r.GetString(iMiles),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes)
                });
            }
        }

        return rows.Select(r => new BusinessMileageTripDto(
            Id: r.Id,
            TripDate: ParseDate(r.TripDate),
            StartLocation: r.StartLocation,
            EndLocation: r.EndLocation,
            Purpose: r.Purpose,
            Miles: ParseDecimal(r.Miles),
            Notes: r.Notes)).ToList();
    }

    /// <summary>
    /// Reads monthly rows sorted by their month text. The three amounts come back from cents.
    /// </summary>
    private static IReadOnlyList<BusinessMonthlyDto> LoadMonthly(SqliteConnection connection)
    {
        var rows = new List<MonthlyRow>();

        using (var cmd = CreateCommand(connection, """
SELECT month AS Month, revenue_cents AS RevenueCents, expenses_cents AS ExpensesCents, net_cash_margin_cents AS NetCashMarginCents, notes AS Notes
FROM business_monthly
ORDER BY month;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iMonth = r.GetOrdinal("Month");
            var iRevenue = r.GetOrdinal("RevenueCents");
            var iExpenses = r.GetOrdinal("ExpensesCents");
            var iNet = r.GetOrdinal("NetCashMarginCents");
            var iNotes = r.GetOrdinal("Notes");

            while (r.Read())
            {
                rows.Add(new MonthlyRow
                {
                    Month = r.IsDBNull(iMonth) ? "" : r.GetString(iMonth),
                    RevenueCents = r.IsDBNull(iRevenue) ? 0 : r.GetInt64(iRevenue),
                    ExpensesCents = r.IsDBNull(iExpenses) ? 0 : r.GetInt64(iExpenses),
                    NetCashMarginCents = r.IsDBNull(iNet) ? 0 : r.GetInt64(iNet),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes)
                });
            }
        }

        return rows.Select(r => new BusinessMonthlyDto(
            Month: r.Month,
            Revenue: FromCents(r.RevenueCents),
            Expenses: FromCents(r.ExpensesCents),
            NetCashMargin: FromCents(r.NetCashMarginCents),
            Notes: r.Notes)).ToList();
    }

    /// <summary>
    /// Sorting with COLLATE NOCASE ignores ASCII letter case, which matches the case-insensitive
    /// de-duplication on write.
    /// </summary>
    private static IReadOnlyList<BusinessSettingDto> LoadSettings(SqliteConnection connection)
    {
        var rows = new List<SettingRow>();

        using (var cmd = CreateCommand(connection, """
SELECT key AS Key, value AS Value, notes AS Notes
FROM business_settings
ORDER BY key COLLATE NOCASE;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iKey = r.GetOrdinal("Key");
            var iValue = r.GetOrdinal("Value");
            var iNotes = r.GetOrdinal("Notes");

            while (r.Read())
            {
                rows.Add(new SettingRow
                {
                    Key = r.IsDBNull(iKey) ? "" : r.GetString(iKey),
                    Value = r.IsDBNull(iValue) ? "" : r.GetString(iValue),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes)
                });
            }
        }

        return rows.Select(r => new BusinessSettingDto(r.Key, r.Value, r.Notes)).ToList();
    }

    /// <summary>
    /// Reads mapping rows sorted by category id and maps them field by field.
    /// </summary>
    private static IReadOnlyList<ScheduleCMappingDto> LoadScheduleCMapping(SqliteConnection connection)
    {
        var rows = new List<ScheduleRow>();

        using (var cmd = CreateCommand(connection, """
SELECT category_id AS CategoryId, schedule_c_line AS ScheduleCLine, line_label AS LineLabel, section AS Section, category_name AS CategoryName, notes AS Notes
FROM schedule_c_mapping
ORDER BY category_id;
"""))
        using (var r = cmd.ExecuteReader())
        {
            var iCategoryId = r.GetOrdinal("CategoryId");
            var iLine = r.GetOrdinal("ScheduleCLine");
            var iLabel = r.GetOrdinal("LineLabel");
            var iSection = r.GetOrdinal("Section");
            var iName = r.GetOrdinal("CategoryName");
            var iNotes = r.GetOrdinal("Notes");

            while (r.Read())
            {
                rows.Add(new ScheduleRow
                {
                    CategoryId = r.IsDBNull(iCategoryId) ? 0 : r.GetInt32(iCategoryId),
                    ScheduleCLine = r.IsDBNull(iLine) ? "" : r.GetString(iLine),
                    LineLabel = r.IsDBNull(iLabel) ? "" : r.GetString(iLabel),
                    Section = r.IsDBNull(iSection) ? "" : r.GetString(iSection),
                    CategoryName = r.IsDBNull(iName) ? "" : r.GetString(iName),
                    Notes = r.IsDBNull(iNotes) ? "" : r.GetString(iNotes)
                });
            }
        }

        return rows.Select(r => new ScheduleCMappingDto(
            CategoryId: r.CategoryId,
            ScheduleCLine: r.ScheduleCLine,
            LineLabel: r.LineLabel,
            Section: r.Section,
            CategoryName: r.CategoryName,
            Notes: r.Notes)).ToList();
    }

    /// <summary>
    /// Seeds the index with every client that has a non-blank id. The indexer assignment means a
    /// later client with the same id, ignoring case, replaces the earlier one. The index is then
    /// grown by resolving every invoice, including ones later skipped as duplicates, and every
    /// template.
    /// </summary>
    private static Dictionary<string, InvoiceClient> BuildClientIndex(InvoiceStore store, DateTime now)
    {
        var clients = new Dictionary<string, InvoiceClient>(StringComparer.OrdinalIgnoreCase);

        foreach (var client in store.Clients.Where(c => !string.IsNullOrWhiteSpace(c.Id)))
            clients[client.Id] = client;

        foreach (var invoice in store.Invoices)
            ResolveInvoiceClientId(invoice, clients, now);

        foreach (var template in store.RecurringTemplates)
            ResolveTemplateClientId(template, clients, now);

        return clients;
    }

    /// <summary>
    /// Looks up a client in three steps: by the invoice's ClientId, then by normalized name, and
    /// otherwise creates one. For example, an invoice with no id and name "Acme" first reuses any
    /// client whose normalized name matches. If none does, it gets a new GUID client, and that GUID
    /// is written back to invoice.ClientId.
    /// </summary>
    private static string ResolveInvoiceClientId(
        Invoice invoice,
        Dictionary<string, InvoiceClient> clients,
        DateTime now)
    {
        if (!string.IsNullOrWhiteSpace(invoice.ClientId)
            && clients.TryGetValue(invoice.ClientId, out var existingById))
        {
            return CleanId(existingById.Id);
        }

        // A blank name is matched and created as UnspecifiedClientName, so all invoices without a
        // name share one client.
        var desiredName = string.IsNullOrWhiteSpace(invoice.ClientName)
            ? UnspecifiedClientName : invoice.ClientName.Trim();

        // This scans every client in the index and normalizes both names on each call. The first
        // match in dictionary enumeration order wins.
        var existingByName = clients.Values.FirstOrDefault(c =>
            InvoiceNormalization.NormalizeClientKey(c.Name) == InvoiceNormalization.NormalizeClientKey(desiredName));

        if (existingByName != null)
        {
            invoice.ClientId = existingByName.Id;
            return CleanId(existingByName.Id);
        }

        // An unknown but non-blank ClientId is kept as the new client's key, so the invoice keeps
        // its own id. Only a blank id gets a GUID.
        var id = string.IsNullOrWhiteSpace(invoice.ClientId)
            ? Guid.NewGuid().ToString("N")
            : invoice.ClientId;

        clients[id] = new InvoiceClient
        {
            Id = id,
            Name = desiredName,
            Details = invoice.ClientDetails ?? "",
            CreatedAtUtc = invoice.CreatedAt == default ? now : invoice.CreatedAt,
            UpdatedAtUtc = now
        };

        // Writing the id back is what lets the second resolution during insert find the client by
        // id.
        invoice.ClientId = id;
        return CleanId(id);
    }

    /// <summary>
    /// Works like the invoice resolver, except that a template with a blank client name links to no
    /// client. It returns "" and leaves both ClientId and the index unchanged.
    /// </summary>
    private static string ResolveTemplateClientId(
        RecurringInvoiceTemplate template,
        Dictionary<string, InvoiceClient> clients,
        DateTime now)
    {
        if (string.IsNullOrWhiteSpace(template.ClientName))
            return "";

        if (!string.IsNullOrWhiteSpace(template.ClientId)
            && clients.TryGetValue(template.ClientId, out var existingById))
        {
            return CleanId(existingById.Id);
        }

        var existing = clients.Values.FirstOrDefault(c =>
            InvoiceNormalization.NormalizeClientKey(c.Name) == InvoiceNormalization.NormalizeClientKey(template.ClientName));

        if (existing != null)
        {
            template.ClientId = existing.Id;
            return CleanId(existing.Id);
        }

        var id = string.IsNullOrWhiteSpace(template.ClientId)
            ? Guid.NewGuid().ToString("N")
            : template.ClientId;

        clients[id] = new InvoiceClient
        {
            Id = id,
            Name = template.ClientName.Trim(),
            Details = template.ClientDetails ?? "",
            CreatedAtUtc = template.CreatedAtUtc == default ? now : template.CreatedAtUtc,
            UpdatedAtUtc = now
        };

        template.ClientId = id;
        return CleanId(id);
    }

    /// <summary>
    /// Estimates and invoices accept different status sets. For example, "Accepted" is kept for an
    /// estimate but becomes "Draft" on an invoice.
    /// </summary>
    private static string InvoiceStatusFor(Invoice invoice)
    {
        if (invoice.IsEstimate)
        {
            return Canonical(invoice.Status, "Draft", "Sent", "Accepted", "Declined", "Converted")
                   ?? "Draft";
        }

        return Canonical(invoice.Status, "Draft", "Sent", "Partial", "Paid")
               ?? "Draft";
    }

    /// <summary>
    /// Trims the value and compares it with each allowed entry ignoring case, returning the allowed
    /// spelling. For example, "  paid " returns "Paid". No match, including null, returns null.
    /// </summary>
    private static string? Canonical(string? value, params string[] allowed)
    {
        var trimmed = (value ?? "").Trim();
        return allowed.FirstOrDefault(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns a stored line back into an InvoiceLine. Quantity text that cannot be parsed becomes 0,
    /// and the rate is converted from cents.
    /// </summary>
    private static InvoiceLine ToInvoiceLine(InvoiceLineRow row) => new()
    {
        Name = row.ItemName,
        Description = row.Description,
        Quantity = ParseDecimal(row.Quantity),
        Rate = FromCents(row.RateCents)
    };

    /// <summary>
    /// Same mapping as the invoice-line overload, for template line rows.
    /// </summary>
    private static InvoiceLine ToInvoiceLine(TemplateLineRow row) => new()
    {
        Name = row.ItemName,
        Description = row.Description,
        Quantity = ParseDecimal(row.Quantity),
        Rate = FromCents(row.RateCents)
    };

    /// <summary>
    /// Multiplies by 100 and rounds halves away from zero. For example, 12.345 gives 1234.5 and
    /// then 1235, and -0.005 gives -1. The explicit decimal-to-long cast throws OverflowException
    /// if the result is outside the long range.
    /// </summary>
    private static long ToCents(decimal value)
        => (long)Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Divides exactly in decimal. For example, 1235 becomes 12.35.
    /// </summary>
    private static decimal FromCents(long cents)
        => cents / 100m;

    /// <summary>
    /// NumberStyles.Any also accepts currency symbols, thousands separators, exponents and
    /// parentheses under the invariant culture. Null or text that cannot be parsed gives 0 rather
    /// than throwing.
    /// </summary>
    private static decimal ParseDecimal(string? value)
        => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;

    /// <summary>
    /// Writes up to 29 fraction digits without trailing zeros. For example, 1.50m becomes "1.5" and
    /// 2m becomes "2". This keeps every digit of a decimal's scale.
    /// </summary>
    private static string DecimalText(decimal value)
        => value.ToString("0.#############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// The default DateTime becomes "" rather than a date. Otherwise only the date part is written,
    /// as year-month-day.
    /// </summary>
    private static string ToIsoDate(DateTime value)
        => value == default ? "" : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? ToIsoDateOrNull(DateTime? value)
        => value == null ? null : ToIsoDate(value.Value);

    /// <summary>
    /// Parses with the invariant culture and drops the time of day. Empty or unparseable text gives
    /// default(DateTime).
    /// </summary>
    private static DateTime ParseDate(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : default;

    /// <summary>
    /// Blank text gives null. Any other text goes through ParseDate, so text that cannot be parsed
    /// gives the default date rather than null.
    /// </summary>
    private static DateTime? ParseDateOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : ParseDate(value);

    /// <summary>
    /// A default value is replaced by the current UTC time. Other values are converted to UTC,
    /// where an Unspecified kind is treated as local time, and written in round-trip "O" format.
    /// </summary>
    private static string ToIsoDateTime(DateTime value)
        => (value == default ? DateTime.UtcNow : value.ToUniversalTime())
            .ToString("O", CultureInfo.InvariantCulture);

    private static string? ToIsoDateTimeOrNull(DateTime? value)
        => value == null ? null : ToIsoDateTime(value.Value);

    /// <summary>
    /// RoundtripKind keeps the UTC kind recorded in "O" text. Unparseable or empty text gives
    /// default(DateTime).
    /// </summary>
    private static DateTime ParseDateTime(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : default;

    private static DateTime? ParseDateTimeOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : ParseDateTime(value);

    /// <summary>
    /// Blank or whitespace-only text becomes null. Anything else is returned trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the id as stored in the set, not as given. For example, if the set holds "AbC", a
    /// reference of "abc" returns "AbC". A blank reference or an id that was not written returns
    /// null, which becomes a NULL column.
    /// </summary>
    private static string? ResolveReference(string? value, HashSet<string> insertedIds)
    {
        var cleaned = EmptyToNull(value);
        if (cleaned == null || !insertedIds.TryGetValue(cleaned, out var actualId))
            return null;
        return actualId;
    }

    /// <summary>
    /// A blank id gets a fresh GUID in "N" format (32 hex digits, no hyphens). Any other id is
    /// trimmed.
    /// </summary>
    private static string CleanId(string? value)
        => string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();

    /// <summary>
    /// Turns backslashes into slashes, strips leading slashes and collapses repeated slashes. For
    /// example, "\\a\\\\b" becomes "a/b".
    /// </summary>
    private static string NormalizeRelativePath(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        // The loop is needed because a single Replace pass turns "///" into "//". It repeats until
        // no doubled slash is left.
        while (normalized.Contains("//", StringComparison.Ordinal))
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);

        return normalized;
    }

    /// <summary>
    /// The transaction is optional. Load methods pass none, while every write inside
    /// ReplaceSnapshot must pass the open transaction.
    /// </summary>
    private static SqliteCommand CreateCommand(
        SqliteConnection connection,
        string sql,
        SqliteTransaction? tx = null)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }

    private static void AddParam(SqliteCommand cmd, string name, object? value)
    {
        // Null is turned into DBNull.Value so the column gets SQL NULL.
        cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Writes each binding as given, with no filtering or de-duplication. Because the INSERT has no
    /// column list, the three parameters must match the table's column order.
    /// </summary>
    private static void InsertExpenseReceiptBindings(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<ExpenseReceiptBinding> bindings)
    {
        foreach (var binding in bindings)
        {
            using var command = CreateCommand(connection, """
INSERT INTO expense_receipt_bindings VALUES ($id,$tx,$revision);
""", tx);
            command.Parameters.AddWithValue("$id", binding.ReceiptId);
            command.Parameters.AddWithValue("$tx", binding.TransactionId);
            command.Parameters.AddWithValue("$revision", binding.TransactionRevision);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the three columns by position in SELECT order, sorted by receipt id.
    /// </summary>
    private static IReadOnlyList<ExpenseReceiptBinding> LoadExpenseReceiptBindings(SqliteConnection connection)
    {
        using var command = CreateCommand(connection,
            """
SELECT receipt_id,transaction_id,transaction_revision FROM expense_receipt_bindings ORDER BY receipt_id;
""");
        using var reader = command.ExecuteReader();
        var results = new List<ExpenseReceiptBinding>();
        while (reader.Read())
            results.Add(new ExpenseReceiptBinding(
                reader.GetString(0), reader.GetInt32(1), reader.GetString(2)));
        return results;
    }

    /// <summary>
    /// Writes each receipt as given, with no filtering or de-duplication. The INSERT has no column
    /// list, so the eleven parameters must follow the table's column order. The creation time is
    /// written as round-trip "O" text, which the loader parses back.
    /// </summary>
    private static void InsertExpenseReceipts(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<ExpenseReceipt> receipts)
    {
        foreach (var receipt in receipts)
        {
            using var command = CreateCommand(connection, """
INSERT INTO expense_receipts VALUES ($id,$tx,$name,$type,$size,$sha,$created,$state,$replaces,$revision,$fingerprint);
""", tx);
            command.Parameters.AddWithValue("$id", receipt.Id);
            command.Parameters.AddWithValue("$tx", receipt.TransactionId);
            command.Parameters.AddWithValue("$name", receipt.OriginalFileName);
            command.Parameters.AddWithValue("$type", receipt.ContentType);
            command.Parameters.AddWithValue("$size", receipt.SizeBytes);
            command.Parameters.AddWithValue("$sha", receipt.Sha256);
            command.Parameters.AddWithValue("$created", receipt.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$state", receipt.State);
            command.Parameters.AddWithValue("$replaces", receipt.ReplacesId);
            command.Parameters.AddWithValue("$revision", receipt.TransactionRevision);
            command.Parameters.AddWithValue("$fingerprint", receipt.Fingerprint);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads by column position, so the SELECT list order must match the constructor's parameter
    /// order. The creation time is parsed back into a DateTimeOffset with the invariant culture.
    /// </summary>
    private static IReadOnlyList<ExpenseReceipt> LoadExpenseReceipts(SqliteConnection connection)
    {
        using var command = CreateCommand(connection, """
SELECT id,transaction_id,original_file_name,content_type,size_bytes,sha256,created_at_utc,state,replaces_id,transaction_revision,fingerprint FROM expense_receipts ORDER BY id;
""");
        using var reader = command.ExecuteReader();
        var rows = new List<ExpenseReceipt>();
        while (reader.Read())
            rows.Add(new ExpenseReceipt(
                reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt64(4), reader.GetString(5),
                DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                reader.GetString(7), reader.GetString(8), reader.GetString(9), reader.GetString(10)));
        return rows;
    }

    /// <summary>
    /// Holds the raw profile columns. Its initial values match the write-side fallbacks and are
    /// used as they are when no profile row exists.
    /// </summary>
    private sealed class InvoiceProfileRow
    {
        public string BusinessName { get; set; } = "";
        public string Details { get; set; } = "";
        public string PaymentInstructions { get; set; } = "";
        public string PaymentLink { get; set; } = "";
        public string CurrencySymbol { get; set; } = "$";
        public string LogoFileName { get; set; } = "";
        public string AccentColor { get; set; } = "#b85225";
        public string NumberPrefix { get; set; } = "";
        public int NumberPadding { get; set; }
        public string PageSize { get; set; } = "Letter";
        public int NextInvoiceNumber { get; set; } = 1001;
        public int NextEstimateNumber { get; set; } = 1001;
    }

    /// <summary>
    /// Raw client columns, with timestamps kept as text until they are parsed during mapping.
    /// </summary>
    private sealed class ClientRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Details { get; set; } = "";
        public string Email { get; set; } = "";
        public string ImportedNotes { get; set; } = "";
        public string CreatedAtUtc { get; set; } = "";
        public string UpdatedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Raw template columns. The nullable fields are the columns whose NULL maps to "" or to no
    /// timestamp on the domain object.
    /// </summary>
    private sealed class TemplateRow
    {
        public string Id { get; set; } = "";
        public string? SourceInvoiceId { get; set; }
        public string Name { get; set; } = "";
        public string Cadence { get; set; } = "Monthly";
        public string StartDate { get; set; } = "";
        public string NextIssueDate { get; set; } = "";
        public int DueInDays { get; set; }
        public int IsPaused { get; set; }
        public string? ClientId { get; set; }
        public string ClientName { get; set; } = "";
        public string ClientDetails { get; set; } = "";
        public string TaxLabel { get; set; } = "Tax";
        public string TaxRatePct { get; set; } = "0";
        public string Reference { get; set; } = "";
        public string Terms { get; set; } = "";
        public string PaymentLink { get; set; } = "";
        public string Notes { get; set; } = "";
        public string CreatedAtUtc { get; set; } = "";
        public string UpdatedAtUtc { get; set; } = "";
        public string? LastGeneratedAtUtc { get; set; }
    }

    /// <summary>
    /// Raw template line columns, with quantity kept as stored text until ParseDecimal.
    /// </summary>
    private sealed class TemplateLineRow
    {
        public string TemplateId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Quantity { get; set; } = "1";
        public long RateCents { get; set; }
    }

    /// <summary>
    /// Raw invoice columns. Dates and tax rate stay text until mapping, and the nullable fields
    /// keep NULL separate from empty.
    /// </summary>
    private sealed class InvoiceRow
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "Invoice";
        public int Number { get; set; }
        public string ClientId { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string ClientDetails { get; set; } = "";
        public string IssueDate { get; set; } = "";
        public string? DueDate { get; set; }
        public string Reference { get; set; } = "";
        public string Terms { get; set; } = "";
        public string PaymentLink { get; set; } = "";
        public string Status { get; set; } = "Draft";
        public string? PaidDate { get; set; }
        public string TaxLabel { get; set; } = "Tax";
        public string TaxRatePct { get; set; } = "0";
        public string Notes { get; set; } = "";
        public string? ImportedHistoryNotes { get; set; }
        public string CreatedAtUtc { get; set; } = "";
        public string? RecurringTemplateId { get; set; }
        public string? RecurringIssueDate { get; set; }
        public int? LinkedTransactionId { get; set; }
    }

    /// <summary>
    /// Raw invoice line columns, with the owning invoice id used for grouping.
    /// </summary>
    private sealed class InvoiceLineRow
    {
        public string InvoiceId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Quantity { get; set; } = "1";
        public long RateCents { get; set; }
    }

    /// <summary>
    /// Raw payment columns, with amounts in cents.
    /// </summary>
    private sealed class PaymentRow
    {
        public string InvoiceId { get; set; } = "";
        public string Id { get; set; } = "";
        public long AmountCents { get; set; }
        public string PaidOn { get; set; } = "";
        public string Note { get; set; } = "";
        public int? LinkedTransactionId { get; set; }
    }

    /// <summary>
    /// Raw credit columns, with amounts in cents.
    /// </summary>
    private sealed class CreditRow
    {
        public string InvoiceId { get; set; } = "";
        public string Id { get; set; } = "";
        public int Number { get; set; }
        public long AmountCents { get; set; }
        public string IssuedOn { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Raw attachment columns. An empty content type is replaced during mapping.
    /// </summary>
    private sealed class AttachmentRow
    {
        public string InvoiceId { get; set; } = "";
        public string Id { get; set; } = "";
        public string OriginalFileName { get; set; } = "";
        public string StoredFileName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public long SizeBytes { get; set; }
        public string UploadedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Raw contractor payment columns, with amounts in cents.
    /// </summary>
    private sealed class ContractorPaymentRow
    {
        public int Id { get; set; }
        public string PaidOn { get; set; } = "";
        public string Vendor { get; set; } = "";
        public long AmountCents { get; set; }
        public string Purpose { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// Raw asset columns. The business-use percent stays text because it is stored that way.
    /// </summary>
    private sealed class AssetRow
    {
        public int AssetId { get; set; }
        public string AcquiredDate { get; set; } = "";
        public string Description { get; set; } = "";
        public long CostCents { get; set; }
        public string Method { get; set; } = "Section179";
        public string? DisposedDate { get; set; }
        public string Notes { get; set; } = "";
        public string VehicleClass { get; set; } = "None";
        public string BusinessUsePct { get; set; } = "100";
    }

    /// <summary>
    /// Raw mileage columns, with miles kept as stored decimal text.
    /// </summary>
    private sealed class MileageRow
    {
        public int Id { get; set; }
        public string TripDate { get; set; } = "";
        public string StartLocation { get; set; } = "";
        public string EndLocation { get; set; } = "";
        public string Purpose { get; set; } = "";
        public string Miles { get; set; } = "0";
        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// Raw monthly columns, with all three amounts in cents.
    /// </summary>
    private sealed class MonthlyRow
    {
        public string Month { get; set; } = "";
        public long RevenueCents { get; set; }
        public long ExpensesCents { get; set; }
        public long NetCashMarginCents { get; set; }
        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// Raw setting columns, with NULLs already turned into "".
    /// </summary>
    private sealed class SettingRow
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    /// <summary>
    /// Raw Schedule C mapping columns, with NULL text already turned into "".
    /// </summary>
    private sealed class ScheduleRow
    {
        public int CategoryId { get; set; }
        public string ScheduleCLine { get; set; } = "";
        public string LineLabel { get; set; } = "";
        public string Section { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public string Notes { get; set; } = "";
    }
}
