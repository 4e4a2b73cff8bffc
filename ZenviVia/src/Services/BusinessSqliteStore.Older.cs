/*
 * Saves a whole business snapshot to SQLite with Dapper and reads it back. The snapshot holds an
 * invoice store, contractor payments, assets, mileage, monthly totals, settings and a Schedule C
 * mapping. ReplaceSnapshot opens a connection and ensures the schema. Inside one transaction it
 * then empties every business table and reinserts the snapshot, dropping duplicates, filling
 * defaults and resolving client, template and invoice references. LoadSnapshot runs one query per
 * table and rebuilds the domain objects, attaching child rows to parents through case-insensitive
 * dictionaries keyed by parent id. Money is stored as whole cents, decimals as invariant text and
 * dates as ISO strings, with private converters for each direction.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Holds no state beyond the connection delegate. Each public call opens its own connection and
/// disposes it before returning, so no handle stays open between calls.
/// </summary>
public sealed class BusinessSqliteStore
{
    /// <summary>
    /// Stored as the client name whenever an invoice has a blank client name, so all such invoices
    /// resolve through the name key to one shared client row.
    /// </summary>
    internal const string UnspecifiedClientName = "Unspecified client";

    /// <summary>
    /// Invoked once per public operation, and the calling method disposes the result.
    /// BeginTransaction needs an open connection, so the delegate must return one ready for use, as
    /// the factory overload does by calling Open.
    /// </summary>
    private readonly Func<SqliteConnection> _openConnection;

    /// <summary>
    /// Wraps the factory in a lambda, so the factory is only called when an operation runs, not at
    /// construction.
    /// </summary>
    public BusinessSqliteStore(BusinessSqliteConnectionFactory connectionFactory)
        : this(() => connectionFactory.Open())
    {
    }

    public BusinessSqliteStore(Func<SqliteConnection> openConnection)
    {
        // Rejecting null here makes construction fail, instead of the first Initialize,
        // ReplaceSnapshot or LoadSnapshot call.
        _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));
    }

    /// <summary>
    /// Only ensures the schema. ReplaceSnapshot and LoadSnapshot run the same schema step on their
    /// own connections, so calling this first is not required for them.
    /// </summary>
    public void Initialize()
    {
        using var connection = _openConnection();
        BusinessSqliteSchema.Create(connection);
    }

    /// <summary>
    /// Replaces every business row with the snapshot's contents as one unit. If any statement
    /// throws, the transaction is disposed without a commit and rolls back, leaving the previous
    /// data. Objects in the snapshot's invoice store can be changed in place: null collections are
    /// filled and client ids are assigned.
    /// </summary>
    public void ReplaceSnapshot(BusinessSqliteSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        using var connection = _openConnection();
        BusinessSqliteSchema.Create(connection);

        using var tx = connection.BeginTransaction();
        // Where foreign keys are enforced, this postpones their checks to commit. Rows may then
        // reference parents inserted later in the same transaction; for example, templates point
        // at invoices that are written after them.
        connection.Execute("PRAGMA defer_foreign_keys = ON;", transaction: tx);
        // Deletes run before any insert, so the new rows never collide with keys from the old
        // data.
        DeleteBusinessRows(connection, tx);
        InsertInvoiceStore(connection, tx, snapshot.Invoices);
        InsertContractorPayments(connection, tx, snapshot.ContractorPayments);
        InsertAssets(connection, tx, snapshot.Assets);
        InsertMileage(connection, tx, snapshot.Mileage);
        InsertMonthly(connection, tx, snapshot.Monthly);
        InsertSettings(connection, tx, snapshot.Settings);
        InsertScheduleCMapping(connection, tx, snapshot.ScheduleCMapping);
        // Commit is the last step. Any deferred foreign key violation surfaces here and aborts the
        // whole replacement.
        tx.Commit();
    }

    /// <summary>
    /// Reads every table on one connection without a transaction. An empty database yields empty
    /// lists, the default profile values and next numbers of 1001.
    /// </summary>
    public BusinessSqliteSnapshot LoadSnapshot()
    {
        using var connection = _openConnection();
        BusinessSqliteSchema.Create(connection);

        return new BusinessSqliteSnapshot(
            LoadInvoiceStore(connection),
            LoadContractorPayments(connection),
            LoadAssets(connection),
            LoadMileage(connection),
            LoadMonthly(connection),
            LoadSettings(connection),
            LoadScheduleCMapping(connection));
    }

    /// <summary>
    /// Child tables come before their parents: attachments, payments, credits and lines before
    /// invoices, template lines before templates, and invoices and templates before clients.
    /// </summary>
    private static void DeleteBusinessRows(SqliteConnection connection, SqliteTransaction tx)
    {
        connection.Execute("""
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
""", transaction: tx);
    }

    /// <summary>
    /// Writes the profile, then clients, recurring templates, and invoices with their children.
    /// Clients are resolved first so every invoice and template can point at a client id that
    /// exists. Surviving invoice ids are collected before templates are written so each template's
    /// source reference can be checked against them. Duplicates are detected by trimmed id,
    /// ignoring case.
    /// </summary>
    private static void InsertInvoiceStore(
        SqliteConnection connection,
        SqliteTransaction tx,
        InvoiceStore store)
    {
        // Only the local parameter is replaced when the store is null. For a supplied store, the
        // assignments below write defaults into the caller's object.
        store ??= new InvoiceStore();
        store.Profile ??= new InvoiceProfile();
        store.Invoices ??= [];
        store.Clients ??= [];
        store.RecurringTemplates ??= [];

        // The profile is a single row with fixed id 1, the id LoadInvoiceStore reads back. Blank
        // currency, accent color and page size fall back to the same defaults applied on load.
        // Counters of zero or less become 1001; for example, a NextInvoiceNumber of -5 is stored
        // as 1001.
        connection.Execute("""
INSERT INTO invoice_profile (
    id, business_name, details, payment_instructions, currency_symbol, logo_filename,
    accent_color, number_prefix, page_size, next_invoice_number, next_estimate_number)
VALUES (1, @BusinessName, @Details, @PaymentInstructions, @CurrencySymbol, @LogoFileName,
    @AccentColor, @NumberPrefix, @PageSize, @NextInvoiceNumber, @NextEstimateNumber);
""", new
        {
            BusinessName = store.Profile.BusinessName ?? "",
            Details = store.Profile.Details ?? "",
            PaymentInstructions = store.Profile.PaymentInstructions ?? "",
            CurrencySymbol = string.IsNullOrWhiteSpace(store.Profile.CurrencySymbol) ? "$" : store.Profile.CurrencySymbol,
            LogoFileName = store.Profile.LogoFileName ?? "",
            AccentColor = string.IsNullOrWhiteSpace(store.Profile.AccentColor) ? "#b85225" : store.Profile.AccentColor,
            NumberPrefix = store.Profile.NumberPrefix ?? "",
            PageSize = string.IsNullOrWhiteSpace(store.Profile.PageSize) ? "Letter" : store.Profile.PageSize,
            NextInvoiceNumber = store.NextInvoiceNumber <= 0 ? 1001 : store.NextInvoiceNumber,
            NextEstimateNumber = store.NextEstimateNumber <= 0 ? 1001 : store.NextEstimateNumber
        }, tx);

        // One timestamp is shared by every defaulted created or updated value in this call, so
        // rows written together get identical times.
        var now = DateTime.UtcNow;
        // Resolves the client of every invoice and template before any insert, adding clients
        // known only by name, so the client rows below include all of them.
        var clientsById = BuildClientIndex(store, now);
        foreach (var client in clientsById.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // NameKey uses the same normalization as client matching, and LoadInvoiceStore orders
            // clients by this column.
            connection.Execute("""
INSERT INTO clients (id, name, name_key, details, created_at_utc, updated_at_utc)
VALUES (@Id, @Name, @NameKey, @Details, @CreatedAtUtc, @UpdatedAtUtc);
""", new
            {
                Id = CleanId(client.Id),
                Name = string.IsNullOrWhiteSpace(client.Name) ? UnspecifiedClientName : client.Name.Trim(),
                NameKey = InvoiceService.NormalizeClientKey(client.Name),
                Details = client.Details ?? "",
                CreatedAtUtc = ToIsoDateTime(client.CreatedAtUtc == default ? now : client.CreatedAtUtc),
                UpdatedAtUtc = ToIsoDateTime(client.UpdatedAtUtc == default ? now : client.UpdatedAtUtc)
            }, tx);
        }

        // Case-insensitive sets of ids already written, one per table. A later row whose trimmed
        // id matches an earlier one in any case is skipped. The child sets span all invoices, so a
        // payment id used on two invoices is kept only for the first.
        var insertedTemplateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedPaymentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedCreditIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedAttachmentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // This first pass only chooses which invoices survive and writes nothing. Templates can
        // then check their SourceInvoiceId against the final set of invoice ids.
        var uniqueInvoices = new List<(Invoice Invoice, string Id)>();
        var insertedInvoiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedInvoiceNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Regular invoices come before estimates, then by ascending number, so in a collision the
        // non-estimate or lower-numbered entry wins. An entry is dropped if its id or its
        // kind-and-number key is already taken; of two Invoice entries numbered 1005, only the
        // first is kept. The dropped entry's lines, payments, credits and attachments are dropped
        // with it.
        foreach (var invoice in store.Invoices.OrderBy(i => i.IsEstimate).ThenBy(i => i.Number))
        {
            var id = CleanId(invoice.Id);
            // Numbers are unique per kind, not overall: an invoice and an estimate can both be
            // number 1005 because the key includes the normalized kind.
            var numberKey = $"{InvoiceKind.Normalize(invoice.Kind)}|{invoice.Number.ToString(CultureInfo.InvariantCulture)}";
            if (insertedInvoiceIds.Contains(id) || insertedInvoiceNumbers.Contains(numberKey))
            {
                continue;
            }

            insertedInvoiceIds.Add(id);
            insertedInvoiceNumbers.Add(numberKey);
            uniqueInvoices.Add((invoice, id));
        }

        foreach (var template in store.RecurringTemplates)
        {
            var id = CleanId(template.Id);
            // Add returns false when a template with the same trimmed id was already written.
            // Blank ids never collide here because CleanId gives each one a new GUID.
            if (!insertedTemplateIds.Add(id))
            {
                continue;
            }

            // SourceInvoiceId is kept only if it names an invoice chosen above, and it is then
            // written with that invoice's stored spelling; otherwise it becomes null. DueInDays is
            // clamped to 0 through 365, so 400 is stored as 365 and -3 as 0. A template with a
            // blank client name stores a null client id.
            connection.Execute("""
INSERT INTO recurring_templates (
    id, source_invoice_id, name, cadence, start_date, next_issue_date, due_in_days, is_paused,
    client_id, client_name_snapshot, client_details_snapshot, tax_label, tax_rate_pct, notes,
    created_at_utc, updated_at_utc, last_generated_at_utc)
VALUES (
    @Id, @SourceInvoiceId, @Name, @Cadence, @StartDate, @NextIssueDate, @DueInDays, @IsPaused,
    @ClientId, @ClientNameSnapshot, @ClientDetailsSnapshot, @TaxLabel, @TaxRatePct, @Notes,
    @CreatedAtUtc, @UpdatedAtUtc, @LastGeneratedAtUtc);
""", new
            {
                Id = id,
                SourceInvoiceId = ResolveReference(template.SourceInvoiceId, insertedInvoiceIds),
                Name = string.IsNullOrWhiteSpace(template.Name) ? "Recurring invoice" : template.Name.Trim(),
                Cadence = RecurringInvoiceCadence.Normalize(template.Cadence),
                StartDate = ToIsoDate(template.StartDate),
                NextIssueDate = ToIsoDate(template.NextIssueDate),
                DueInDays = Math.Clamp(template.DueInDays, 0, 365),
                IsPaused = template.IsPaused ? 1 : 0,
                ClientId = EmptyToNull(ResolveTemplateClientId(template, clientsById, now)),
                ClientNameSnapshot = template.ClientName ?? "",
                ClientDetailsSnapshot = template.ClientDetails ?? "",
                TaxLabel = string.IsNullOrWhiteSpace(template.TaxLabel) ? "Tax" : template.TaxLabel,
                TaxRatePct = DecimalText(template.TaxRatePercent),
                Notes = template.Notes ?? "",
                CreatedAtUtc = ToIsoDateTime(template.CreatedAtUtc == default ? now : template.CreatedAtUtc),
                UpdatedAtUtc = ToIsoDateTime(template.UpdatedAtUtc == default ? now : template.UpdatedAtUtc),
                LastGeneratedAtUtc = ToIsoDateTimeOrNull(template.LastGeneratedAtUtc)
            }, tx);

            // line_order restarts at 0 for each template and records list position. Loading sorts
            // by it to restore the order.
            var lineOrder = 0;
            foreach (var line in template.Lines ?? Enumerable.Empty<InvoiceLine>())
            {
                connection.Execute("""
INSERT INTO recurring_template_lines (template_id, line_order, description, quantity, rate_cents)
VALUES (@TemplateId, @LineOrder, @Description, @Quantity, @RateCents);
""", new
                {
                    TemplateId = id,
                    LineOrder = lineOrder++,
                    Description = line.Description ?? "",
                    Quantity = DecimalText(line.Quantity),
                    RateCents = ToCents(line.Rate)
                }, tx);
            }
        }

        // Second pass writes the surviving invoices. RecurringTemplateId is kept only when it
        // matches a template written above, so a reference to a skipped or unknown template
        // becomes null.
        foreach (var (invoice, invoiceId) in uniqueInvoices)
        {
            var kind = InvoiceKind.Normalize(invoice.Kind);
            // ClientId is never null here, because ResolveInvoiceClientId either finds the client
            // resolved earlier or creates one. Status is narrowed by InvoiceStatusFor to a value
            // allowed for the invoice's kind.
            connection.Execute("""
INSERT INTO invoices (
    id, kind, number, client_id, client_name_snapshot, client_details_snapshot, issue_date,
    due_date, status, paid_date, tax_label, tax_rate_pct, notes, created_at_utc,
    recurring_template_id, recurring_issue_date, converted_to_invoice_id, linked_transaction_id)
VALUES (
    @Id, @Kind, @Number, @ClientId, @ClientNameSnapshot, @ClientDetailsSnapshot, @IssueDate,
    @DueDate, @Status, @PaidDate, @TaxLabel, @TaxRatePct, @Notes, @CreatedAtUtc,
    @RecurringTemplateId, @RecurringIssueDate, @ConvertedToInvoiceId, @LinkedTransactionId);
""", new
            {
                Id = invoiceId,
                Kind = kind,
                Number = invoice.Number,
                ClientId = ResolveInvoiceClientId(invoice, clientsById, now),
                ClientNameSnapshot = invoice.ClientName ?? "",
                ClientDetailsSnapshot = invoice.ClientDetails ?? "",
                IssueDate = ToIsoDate(invoice.IssueDate),
                DueDate = ToIsoDateOrNull(invoice.DueDate),
                Status = InvoiceStatusFor(invoice),
                PaidDate = ToIsoDateOrNull(invoice.PaidDate),
                TaxLabel = string.IsNullOrWhiteSpace(invoice.TaxLabel) ? "Tax" : invoice.TaxLabel,
                TaxRatePct = DecimalText(invoice.TaxRatePercent),
                Notes = invoice.Notes ?? "",
                CreatedAtUtc = ToIsoDateTime(invoice.CreatedAt == default ? now : invoice.CreatedAt),
                RecurringTemplateId = ResolveReference(invoice.RecurringTemplateId, insertedTemplateIds),
                RecurringIssueDate = ToIsoDateOrNull(invoice.RecurringIssueDate),
                ConvertedToInvoiceId = EmptyToNull(""),
                LinkedTransactionId = invoice.LinkedTransactionId
            }, tx);

            // Same per-parent ordering as template lines: positions start at 0 for each invoice.
            var lineOrder = 0;
            foreach (var line in invoice.Lines ?? Enumerable.Empty<InvoiceLine>())
            {
                connection.Execute("""
INSERT INTO invoice_line_items (invoice_id, line_order, description, quantity, rate_cents)
VALUES (@InvoiceId, @LineOrder, @Description, @Quantity, @RateCents);
""", new
                {
                    InvoiceId = invoiceId,
                    LineOrder = lineOrder++,
                    Description = line.Description ?? "",
                    Quantity = DecimalText(line.Quantity),
                    RateCents = ToCents(line.Rate)
                }, tx);
            }

            // Payments, credits and attachments follow one pattern: trim or generate the id, skip
            // it if this snapshot already used it, then insert it under the surviving invoice's
            // id.
            foreach (var payment in invoice.Payments ?? Enumerable.Empty<InvoicePayment>())
            {
                var paymentId = CleanId(payment.Id);
                if (!insertedPaymentIds.Add(paymentId))
                {
                    continue;
                }

                // Amounts go through ToCents, so a payment of 19.995 is stored as 2000 cents.
                connection.Execute("""
INSERT INTO invoice_payments (id, invoice_id, amount_cents, paid_on, note)
VALUES (@Id, @InvoiceId, @AmountCents, @PaidOn, @Note);
""", new
                {
                    Id = paymentId,
                    InvoiceId = invoiceId,
                    AmountCents = ToCents(payment.Amount),
                    PaidOn = ToIsoDate(payment.Date),
                    Note = payment.Note ?? ""
                }, tx);
            }

            foreach (var credit in invoice.Credits ?? Enumerable.Empty<InvoiceCredit>())
            {
                var creditId = CleanId(credit.Id);
                if (!insertedCreditIds.Add(creditId))
                {
                    continue;
                }

                connection.Execute("""
INSERT INTO invoice_credits (id, invoice_id, number, amount_cents, issued_on, reason)
VALUES (@Id, @InvoiceId, @Number, @AmountCents, @IssuedOn, @Reason);
""", new
                {
                    Id = creditId,
                    InvoiceId = invoiceId,
                    Number = credit.Number,
                    AmountCents = ToCents(credit.Amount),
                    IssuedOn = ToIsoDate(credit.Date),
                    Reason = credit.Reason ?? ""
                }, tx);
            }

            foreach (var attachment in invoice.Attachments ?? Enumerable.Empty<InvoiceAttachment>())
            {
                var attachmentId = CleanId(attachment.Id);
                if (!insertedAttachmentIds.Add(attachmentId))
                {
                    continue;
                }

                // Stored filenames are rewritten into forward-slash relative form. A blank content
                // type is stored as application/octet-stream, the same fallback LoadInvoiceStore
                // applies.
                connection.Execute("""
INSERT INTO invoice_attachments (
    id, invoice_id, original_filename, stored_filename, content_type, size_bytes, uploaded_at_utc)
VALUES (
    @Id, @InvoiceId, @OriginalFileName, @StoredFileName, @ContentType, @SizeBytes, @UploadedAtUtc);
""", new
                {
                    Id = attachmentId,
                    InvoiceId = invoiceId,
                    OriginalFileName = attachment.OriginalFileName ?? "",
                    StoredFileName = NormalizeRelativePath(attachment.StoredFileName ?? ""),
                    ContentType = string.IsNullOrWhiteSpace(attachment.ContentType)
                        ? "application/octet-stream"
                        : attachment.ContentType,
                    SizeBytes = attachment.SizeBytes,
                    UploadedAtUtc = ToIsoDateTime(attachment.UploadedAtUtc == default ? now : attachment.UploadedAtUtc)
                }, tx);
            }
        }
    }

    private static void InsertContractorPayments(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<Business1099PaymentDto> rows)
    {
        // Rows with an equal Id keep only their first occurrence in list order. Dapper binds the
        // anonymous object's property names to the @ parameters.
        foreach (var row in rows.GroupBy(r => r.Id).Select(g => g.First()))
        {
            connection.Execute("""
INSERT INTO business_1099_payments (id, paid_on, vendor, amount_cents, purpose, notes)
VALUES (@Id, @PaidOn, @Vendor, @AmountCents, @Purpose, @Notes);
""", new
            {
                row.Id,
                PaidOn = ToIsoDate(row.PaidOn),
                row.Vendor,
                AmountCents = ToCents(row.Amount),
                row.Purpose,
                row.Notes
            }, tx);
        }
    }

    private static void InsertAssets(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessAssetDto> rows)
    {
        // Only positive AssetIds are written, first occurrence per id. A blank vehicle class is
        // stored as "None", and the business-use percentage is written as invariant-culture text
        // so ParseDecimal can read it back.
        foreach (var row in rows.Where(r => r.AssetId > 0).GroupBy(r => r.AssetId).Select(g => g.First()))
        {
            connection.Execute("""
INSERT INTO business_assets (asset_id, acquired_date, description, cost_cents, method, disposed_date, notes, vehicle_class, business_use_pct)
VALUES (@AssetId, @AcquiredDate, @Description, @CostCents, @Method, @DisposedDate, @Notes, @VehicleClass, @BusinessUsePct);
""", new
            {
                row.AssetId,
                AcquiredDate = ToIsoDate(row.AcquiredDate),
                row.Description,
                CostCents = ToCents(row.Cost),
                row.Method,
                DisposedDate = ToIsoDateOrNull(row.DisposedDate),
                row.Notes,
                VehicleClass = string.IsNullOrWhiteSpace(row.VehicleClass) ? "None" : row.VehicleClass,
                BusinessUsePct = row.BusinessUsePct.ToString(CultureInfo.InvariantCulture)
            }, tx);
        }
    }

    private static void InsertMileage(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessMileageTripDto> rows)
    {
        // First row per Id wins. Miles are stored through DecimalText, without trailing zeros.
        foreach (var row in rows.GroupBy(r => r.Id).Select(g => g.First()))
        {
            connection.Execute("""
INSERT INTO business_mileage (id, trip_date, start_location, end_location, purpose, miles, notes)
VALUES (@Id, @TripDate, @StartLocation, @EndLocation, @Purpose, @Miles, @Notes);
""", new
            {
                row.Id,
                TripDate = ToIsoDate(row.TripDate),
                row.StartLocation,
                row.EndLocation,
                row.Purpose,
                Miles = DecimalText(row.Miles),
                row.Notes
            }, tx);
        }
    }

    private static void InsertMonthly(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessMonthlyDto> rows)
    {
        // Blank months are dropped, and months are grouped after trimming and ignoring case, so "
        // Jan" and "jan" count as one. The first row of each group is written with its Month
        // exactly as given.
        foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Month))
            .GroupBy(r => r.Month.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()))
        {
            connection.Execute("""
INSERT INTO business_monthly (month, revenue_cents, expenses_cents, net_cash_margin_cents, notes)
VALUES (@Month, @RevenueCents, @ExpensesCents, @NetCashMarginCents, @Notes);
""", new
            {
                row.Month,
                RevenueCents = ToCents(row.Revenue),
                ExpensesCents = ToCents(row.Expenses),
                NetCashMarginCents = ToCents(row.NetCashMargin),
                row.Notes
            }, tx);
        }
    }

    private static void InsertSettings(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<BusinessSettingDto> rows)
    {
        // Blank keys are dropped, and keys that differ only in case keep the first row. The DTO
        // itself is the parameter object, so its Key, Value and Notes properties feed the @
        // parameters.
        foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.Key))
            .GroupBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()))
        {
            connection.Execute("""
INSERT INTO business_settings (key, value, notes)
VALUES (@Key, @Value, @Notes);
""", row, tx);
        }
    }

    private static void InsertScheduleCMapping(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<ScheduleCMappingDto> rows)
    {
        // Writes positive category ids only, first row per id, binding the DTO directly by
        // property name.
        foreach (var row in rows.Where(r => r.CategoryId > 0).GroupBy(r => r.CategoryId).Select(g => g.First()))
        {
            connection.Execute("""
INSERT INTO schedule_c_mapping (category_id, schedule_c_line, line_label, section, category_name, notes)
VALUES (@CategoryId, @ScheduleCLine, @LineLabel, @Section, @CategoryName, @Notes);
""", row, tx);
        }
    }

    /// <summary>
    /// Rebuilds the invoice store in dependency order: profile and clients, then template lines and
    /// templates, then each invoice's child rows grouped by invoice id. The invoices come last and
    /// pick up their children and their template's name by id lookup. Lookups ignore case, matching
    /// how ids were deduplicated on write.
    /// </summary>
    private static InvoiceStore LoadInvoiceStore(SqliteConnection connection)
    {
        // When no profile row exists, a new InvoiceProfileRow is used, and its initializers supply
        // the same defaults the writer uses.
        var profileRow = connection.QuerySingleOrDefault<InvoiceProfileRow>("""
SELECT
    business_name AS BusinessName,
    details AS Details,
    payment_instructions AS PaymentInstructions,
    currency_symbol AS CurrencySymbol,
    logo_filename AS LogoFileName,
    accent_color AS AccentColor,
    number_prefix AS NumberPrefix,
    page_size AS PageSize,
    next_invoice_number AS NextInvoiceNumber,
    next_estimate_number AS NextEstimateNumber
FROM invoice_profile
WHERE id = 1;
""") ?? new InvoiceProfileRow();

        // Defaults are applied again on read, so a stored next_invoice_number of 0 loads as 1001
        // and a blank page size as "Letter".
        var store = new InvoiceStore
        {
            Profile = new InvoiceProfile
            {
                BusinessName = profileRow.BusinessName,
                Details = profileRow.Details,
                PaymentInstructions = profileRow.PaymentInstructions,
                CurrencySymbol = string.IsNullOrWhiteSpace(profileRow.CurrencySymbol) ? "$" : profileRow.CurrencySymbol,
                LogoFileName = profileRow.LogoFileName,
                AccentColor = string.IsNullOrWhiteSpace(profileRow.AccentColor) ? "#b85225" : profileRow.AccentColor,
                NumberPrefix = profileRow.NumberPrefix,
                PageSize = string.IsNullOrWhiteSpace(profileRow.PageSize) ? "Letter" : profileRow.PageSize
            },
            NextInvoiceNumber = profileRow.NextInvoiceNumber <= 0 ? 1001 : profileRow.NextInvoiceNumber,
            NextEstimateNumber = profileRow.NextEstimateNumber <= 0 ? 1001 : profileRow.NextEstimateNumber,
            Clients = connection.Query<ClientRow>("""
SELECT
    id AS Id,
    name AS Name,
    details AS Details,
    created_at_utc AS CreatedAtUtc,
    updated_at_utc AS UpdatedAtUtc
FROM clients
ORDER BY name_key;
""").Select(r => new InvoiceClient
            {
                Id = r.Id,
                Name = r.Name,
                Details = r.Details,
                CreatedAtUtc = ParseDateTime(r.CreatedAtUtc),
                UpdatedAtUtc = ParseDateTime(r.UpdatedAtUtc)
            }).ToList()
        };

        // Lines are grouped by template id into a case-insensitive dictionary. GroupBy keeps each
        // group's elements in source order, so the ORDER BY on line_order carries through to every
        // list.
        var templateLines = connection.Query<TemplateLineRow>("""
SELECT
    template_id AS TemplateId,
    description AS Description,
    quantity AS Quantity,
    rate_cents AS RateCents
FROM recurring_template_lines
ORDER BY template_id, line_order;
""").GroupBy(r => r.TemplateId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(ToInvoiceLine).ToList(), StringComparer.OrdinalIgnoreCase);

        // Templates are ordered by next issue date, then name. Null source invoice and client ids
        // become empty strings, and a template with no lines gets an empty list.
        store.RecurringTemplates = connection.Query<TemplateRow>("""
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
    notes AS Notes,
    created_at_utc AS CreatedAtUtc,
    updated_at_utc AS UpdatedAtUtc,
    last_generated_at_utc AS LastGeneratedAtUtc
FROM recurring_templates
ORDER BY next_issue_date, name;
""").Select(r => new RecurringInvoiceTemplate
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
            Notes = r.Notes,
            CreatedAtUtc = ParseDateTime(r.CreatedAtUtc),
            UpdatedAtUtc = ParseDateTime(r.UpdatedAtUtc),
            LastGeneratedAtUtc = ParseDateTimeOrNull(r.LastGeneratedAtUtc),
            Lines = templateLines.GetValueOrDefault(r.Id) ?? []
        }).ToList();

        // Lines, payments, credits and attachments are each loaded in one query and grouped by
        // invoice id. The invoice projection below then looks them up in dictionaries instead of
        // querying once per invoice.
        var lines = connection.Query<InvoiceLineRow>("""
SELECT
    invoice_id AS InvoiceId,
    description AS Description,
    quantity AS Quantity,
    rate_cents AS RateCents
FROM invoice_line_items
ORDER BY invoice_id, line_order;
""").GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(ToInvoiceLine).ToList(), StringComparer.OrdinalIgnoreCase);
        // Within an invoice, payments come back by paid date, then id, not in insertion order;
        // amounts are converted back from cents, so 2000 becomes 20.00.
        var payments = connection.Query<PaymentRow>("""
SELECT
    invoice_id AS InvoiceId,
    id AS Id,
    amount_cents AS AmountCents,
    paid_on AS PaidOn,
    note AS Note
FROM invoice_payments
ORDER BY invoice_id, paid_on, id;
""").GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => new InvoicePayment
            {
                Id = r.Id,
                Amount = FromCents(r.AmountCents),
                Date = ParseDate(r.PaidOn),
                Note = r.Note
            }).ToList(), StringComparer.OrdinalIgnoreCase);
        var credits = connection.Query<CreditRow>("""
SELECT
    invoice_id AS InvoiceId,
    id AS Id,
    number AS Number,
    amount_cents AS AmountCents,
    issued_on AS IssuedOn,
    reason AS Reason
FROM invoice_credits
ORDER BY invoice_id, issued_on, id;
""").GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => new InvoiceCredit
            {
                Id = r.Id,
                Number = r.Number,
                Amount = FromCents(r.AmountCents),
                Date = ParseDate(r.IssuedOn),
                Reason = r.Reason
            }).ToList(), StringComparer.OrdinalIgnoreCase);
        // Attachments are ordered by upload time, then id, and a blank content type is read as
        // application/octet-stream.
        var attachments = connection.Query<AttachmentRow>("""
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
""").GroupBy(r => r.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => new InvoiceAttachment
            {
                Id = r.Id,
                OriginalFileName = r.OriginalFileName,
                StoredFileName = r.StoredFileName,
                ContentType = string.IsNullOrWhiteSpace(r.ContentType) ? "application/octet-stream" : r.ContentType,
                SizeBytes = r.SizeBytes,
                UploadedAtUtc = ParseDateTime(r.UploadedAtUtc)
            }).ToList(), StringComparer.OrdinalIgnoreCase);
        // Lets each invoice carry its template's name. An invoice whose template id is null or not
        // found gets an empty name.
        var templateNames = store.RecurringTemplates.ToDictionary(t => t.Id, t => t.Name, StringComparer.OrdinalIgnoreCase);

        // Invoices come back ordered by kind text, then number. Status is taken as stored, without
        // the narrowing applied on write. An invoice with no child rows gets empty lists, not
        // null.
        store.Invoices = connection.Query<InvoiceRow>("""
SELECT
    id AS Id,
    kind AS Kind,
    number AS Number,
    client_id AS ClientId,
    client_name_snapshot AS ClientName,
    client_details_snapshot AS ClientDetails,
    issue_date AS IssueDate,
    due_date AS DueDate,
    status AS Status,
    paid_date AS PaidDate,
    tax_label AS TaxLabel,
    tax_rate_pct AS TaxRatePct,
    notes AS Notes,
    created_at_utc AS CreatedAtUtc,
    recurring_template_id AS RecurringTemplateId,
    recurring_issue_date AS RecurringIssueDate,
    linked_transaction_id AS LinkedTransactionId
FROM invoices
ORDER BY kind, number;
""").Select(r => new Invoice
        {
            Id = r.Id,
            Kind = InvoiceKind.Normalize(r.Kind),
            Number = r.Number,
            ClientId = r.ClientId,
            ClientName = r.ClientName,
            ClientDetails = r.ClientDetails,
            IssueDate = ParseDate(r.IssueDate),
            DueDate = ParseDateOrNull(r.DueDate),
            Status = r.Status,
            PaidDate = ParseDateOrNull(r.PaidDate),
            TaxLabel = string.IsNullOrWhiteSpace(r.TaxLabel) ? "Tax" : r.TaxLabel,
            TaxRatePercent = ParseDecimal(r.TaxRatePct),
            Notes = r.Notes,
            CreatedAt = ParseDateTime(r.CreatedAtUtc),
            RecurringTemplateId = r.RecurringTemplateId ?? "",
            RecurringTemplateName = r.RecurringTemplateId != null && templateNames.TryGetValue(r.RecurringTemplateId, out var templateName)
                ? templateName
                : "",
            RecurringIssueDate = ParseDateOrNull(r.RecurringIssueDate),
            LinkedTransactionId = r.LinkedTransactionId,
            Lines = lines.GetValueOrDefault(r.Id) ?? [],
            Payments = payments.GetValueOrDefault(r.Id) ?? [],
            Credits = credits.GetValueOrDefault(r.Id) ?? [],
            Attachments = attachments.GetValueOrDefault(r.Id) ?? []
        }).ToList();

        return store;
    }

    /// <summary>
    /// Each loader below maps one table to its DTO list, turning cents into decimals and ISO text
    /// into dates. A blank or unreadable date becomes DateTime's default value.
    /// </summary>
    private static IReadOnlyList<Business1099PaymentDto> LoadContractorPayments(SqliteConnection connection) =>
        connection.Query<ContractorPaymentRow>("""
SELECT id AS Id, paid_on AS PaidOn, vendor AS Vendor, amount_cents AS AmountCents, purpose AS Purpose, notes AS Notes
FROM business_1099_payments
ORDER BY paid_on, id;
""").Select(r => new Business1099PaymentDto(r.Id, ParseDate(r.PaidOn), r.Vendor, FromCents(r.AmountCents), r.Purpose, r.Notes)).ToList();

    /// <summary>
    /// A blank vehicle class loads as "None", matching InsertAssets. Business-use text that does
    /// not parse loads as 0.
    /// </summary>
    private static IReadOnlyList<BusinessAssetDto> LoadAssets(SqliteConnection connection) =>
        connection.Query<AssetRow>("""
SELECT asset_id AS AssetId, acquired_date AS AcquiredDate, description AS Description, cost_cents AS CostCents, method AS Method, disposed_date AS DisposedDate, notes AS Notes, vehicle_class AS VehicleClass, business_use_pct AS BusinessUsePct
FROM business_assets
ORDER BY asset_id;
""").Select(r => new BusinessAssetDto(
            r.AssetId,
            ParseDate(r.AcquiredDate),
            r.Description,
            FromCents(r.CostCents),
            r.Method,
            ParseDateOrNull(r.DisposedDate),
            r.Notes,
            string.IsNullOrWhiteSpace(r.VehicleClass) ? "None" : r.VehicleClass,
            ParseDecimal(r.BusinessUsePct))).ToList();

    /// <summary>
    /// Miles are parsed from decimal text, and unreadable text gives 0.
    /// </summary>
    private static IReadOnlyList<BusinessMileageTripDto> LoadMileage(SqliteConnection connection) =>
        connection.Query<MileageRow>("""
SELECT id AS Id, trip_date AS TripDate, start_location AS StartLocation, end_location AS EndLocation, purpose AS Purpose, miles AS Miles, notes AS Notes
FROM business_mileage
ORDER BY trip_date, id;
""").Select(r => new BusinessMileageTripDto(
            r.Id,
            ParseDate(r.TripDate),
            r.StartLocation,
            r.EndLocation,
            r.Purpose,
            ParseDecimal(r.Miles),
            r.Notes)).ToList();

    /// <summary>
    /// Months are sorted as plain stored text.
    /// </summary>
    private static IReadOnlyList<BusinessMonthlyDto> LoadMonthly(SqliteConnection connection) =>
        connection.Query<MonthlyRow>("""
SELECT month AS Month, revenue_cents AS RevenueCents, expenses_cents AS ExpensesCents, net_cash_margin_cents AS NetCashMarginCents, notes AS Notes
FROM business_monthly
ORDER BY month;
""").Select(r => new BusinessMonthlyDto(r.Month, FromCents(r.RevenueCents), FromCents(r.ExpensesCents), FromCents(r.NetCashMarginCents), r.Notes)).ToList();

    /// <summary>
    /// Keys are sorted ignoring case, the same comparison used to deduplicate keys on write.
    /// </summary>
    private static IReadOnlyList<BusinessSettingDto> LoadSettings(SqliteConnection connection) =>
        connection.Query<SettingRow>("""
SELECT key AS Key, value AS Value, notes AS Notes
FROM business_settings
ORDER BY key COLLATE NOCASE;
""").Select(r => new BusinessSettingDto(r.Key, r.Value, r.Notes)).ToList();

    private static IReadOnlyList<ScheduleCMappingDto> LoadScheduleCMapping(SqliteConnection connection) =>
        connection.Query<ScheduleRow>("""
SELECT category_id AS CategoryId, schedule_c_line AS ScheduleCLine, line_label AS LineLabel, section AS Section, category_name AS CategoryName, notes AS Notes
FROM schedule_c_mapping
ORDER BY category_id;
""").Select(r => new ScheduleCMappingDto(r.CategoryId, r.ScheduleCLine, r.LineLabel, r.Section, r.CategoryName, r.Notes)).ToList();

    /// <summary>
    /// Builds the case-insensitive id-to-client map used for the whole write. Clients with blank
    /// ids are left out, and of two ids that differ only in case the later client wins. Resolving
    /// every invoice and template then adds clients known only by name and writes the chosen ids
    /// back onto those objects, so later per-row resolution finds them by id.
    /// </summary>
    private static Dictionary<string, InvoiceClient> BuildClientIndex(InvoiceStore store, DateTime now)
    {
        var clients = new Dictionary<string, InvoiceClient>(StringComparer.OrdinalIgnoreCase);
        foreach (var client in store.Clients.Where(c => !string.IsNullOrWhiteSpace(c.Id)))
        {
            clients[client.Id] = client;
        }

        foreach (var invoice in store.Invoices)
        {
            ResolveInvoiceClientId(invoice, clients, now);
        }

        foreach (var template in store.RecurringTemplates)
        {
            ResolveTemplateClientId(template, clients, now);
        }

        return clients;
    }

    /// <summary>
    /// Picks a client id in three steps. First, an id already in the map. Next, the first client
    /// whose normalized name key equals that of the invoice's trimmed name, or the
    /// unspecified-client name. Last, a new client built from the invoice under its own id or a
    /// fresh GUID. The last two steps write the id to invoice.ClientId. For example, ClientId "c9",
    /// absent from the map, with an unmatched name creates client "c9".
    /// </summary>
    private static string ResolveInvoiceClientId(Invoice invoice, Dictionary<string, InvoiceClient> clients, DateTime now)
    {
        if (!string.IsNullOrWhiteSpace(invoice.ClientId) && clients.TryGetValue(invoice.ClientId, out var byId))
        {
            return CleanId(byId.Id);
        }

        var desiredName = string.IsNullOrWhiteSpace(invoice.ClientName) ? UnspecifiedClientName : invoice.ClientName.Trim();
        var existing = clients.Values.FirstOrDefault(c =>
            InvoiceService.NormalizeClientKey(c.Name) == InvoiceService.NormalizeClientKey(desiredName));
        if (existing is not null)
        {
            invoice.ClientId = existing.Id;
            return CleanId(existing.Id);
        }

        // An unknown, non-blank id becomes the new client's key, so the next call for this invoice
        // succeeds at the first step.
        var id = string.IsNullOrWhiteSpace(invoice.ClientId) ? Guid.NewGuid().ToString("N") : invoice.ClientId;
        clients[id] = new InvoiceClient
        {
            Id = id,
            Name = desiredName,
            Details = invoice.ClientDetails ?? "",
            CreatedAtUtc = invoice.CreatedAt == default ? now : invoice.CreatedAt,
            UpdatedAtUtc = now
        };
        invoice.ClientId = id;
        return CleanId(id);
    }

    /// <summary>
    /// Follows the same three steps as the invoice version, except that a blank client name returns
    /// an empty string at once. The caller stores that as a null client id, whatever ClientId
    /// holds.
    /// </summary>
    private static string ResolveTemplateClientId(RecurringInvoiceTemplate template, Dictionary<string, InvoiceClient> clients, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(template.ClientName))
        {
            return "";
        }

        if (!string.IsNullOrWhiteSpace(template.ClientId) && clients.TryGetValue(template.ClientId, out var byId))
        {
            return CleanId(byId.Id);
        }

        var existing = clients.Values.FirstOrDefault(c =>
            InvoiceService.NormalizeClientKey(c.Name) == InvoiceService.NormalizeClientKey(template.ClientName));
        if (existing is not null)
        {
            template.ClientId = existing.Id;
            return CleanId(existing.Id);
        }

        var id = string.IsNullOrWhiteSpace(template.ClientId) ? Guid.NewGuid().ToString("N") : template.ClientId;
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
    /// Keeps only statuses valid for the kind, in canonical spelling, and turns anything else into
    /// Draft. An estimate with " accepted " stores "Accepted", while an estimate marked "Paid"
    /// stores "Draft".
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
    /// Returns the allowed entry's own spelling rather than the input's, so case is normalized.
    /// Null or blank input matches nothing and returns null.
    /// </summary>
    private static string? Canonical(string? value, params string[] allowed)
    {
        var trimmed = (value ?? "").Trim();
        return allowed.FirstOrDefault(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both overloads map stored line rows the same way: quantity parsed from text (0 if
    /// unreadable) and rate converted from whole cents.
    /// </summary>
    private static InvoiceLine ToInvoiceLine(InvoiceLineRow row) => new()
    {
        Description = row.Description,
        Quantity = ParseDecimal(row.Quantity),
        Rate = FromCents(row.RateCents)
    };

    private static InvoiceLine ToInvoiceLine(TemplateLineRow row) => new()
    {
        Description = row.Description,
        Quantity = ParseDecimal(row.Quantity),
        Rate = FromCents(row.RateCents)
    };

    /// <summary>
    /// Scales to cents and rounds halves away from zero: 12.345 becomes 1234.5 and then 1235, and
    /// -0.005 becomes -1. A result outside the long range throws OverflowException on the
    /// decimal-to-long cast.
    /// </summary>
    private static long ToCents(decimal value) => (long)Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Exact inverse for whole cents: 1235 gives 12.35.
    /// </summary>
    private static decimal FromCents(long cents) => cents / 100m;

    /// <summary>
    /// Invariant culture with NumberStyles.Any accepts a dot decimal separator, signs, thousands
    /// separators and exponents. Null or unparseable text returns 0.
    /// </summary>
    private static decimal ParseDecimal(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;

    /// <summary>
    /// Writes the decimal without trailing zeros or an exponent, using invariant culture: 1.50
    /// becomes "1.5" and 2.000 becomes "2".
    /// </summary>
    private static string DecimalText(decimal value) =>
        value.ToString("0.#############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// DateTime's default value is written as an empty string, which ParseDate reads back as
    /// default, so an unset date survives a save and load.
    /// </summary>
    private static string ToIsoDate(DateTime value) => value == default ? "" : value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string? ToIsoDateOrNull(DateTime? value) => value.HasValue ? ToIsoDate(value.Value) : null;

    /// <summary>
    /// Accepts any invariant-culture date text and keeps only the date part. Empty or unparseable
    /// text gives DateTime's default.
    /// </summary>
    private static DateTime ParseDate(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : default;

    /// <summary>
    /// Blank text means no date (null). Any other text, even unparseable, goes through ParseDate
    /// and yields a value.
    /// </summary>
    private static DateTime? ParseDateOrNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : ParseDate(value);

    /// <summary>
    /// A default value is replaced by the current UTC time, so an unset timestamp is never stored
    /// as year 1. Other values are converted to UTC, and ToUniversalTime treats an Unspecified kind
    /// as local time. The round-trip "O" format keeps full precision and a trailing Z.
    /// </summary>
    private static string ToIsoDateTime(DateTime value)
    {
        var normalized = value == default ? DateTime.UtcNow : value.ToUniversalTime();
        return normalized.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null stays null. Of the fields written here, only LastGeneratedAtUtc goes through this
    /// nullable form.
    /// </summary>
    private static string? ToIsoDateTimeOrNull(DateTime? value) => value.HasValue ? ToIsoDateTime(value.Value) : null;

    /// <summary>
    /// RoundtripKind restores the UTC kind from the trailing Z that ToIsoDateTime writes.
    /// Unreadable text gives DateTime's default.
    /// </summary>
    private static DateTime ParseDateTime(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : default;

    private static DateTime? ParseDateTimeOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : ParseDateTime(value);

    /// <summary>
    /// Trims text that is not blank; null or whitespace-only input becomes null.
    /// </summary>
    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the id as stored in the set when the trimmed reference matches it ignoring case,
    /// else null. HashSet.TryGetValue hands back the stored element, so a reference "ABC" to an id
    /// stored as "abc" is saved as "abc".
    /// </summary>
    private static string? ResolveReference(string? value, HashSet<string> insertedIds)
    {
        var id = EmptyToNull(value);
        return id is not null && insertedIds.TryGetValue(id, out var canonical) ? canonical : null;
    }

    /// <summary>
    /// A blank id gets a new 32-character hex GUID in "N" format, so each call on a blank value
    /// yields a different id. Other ids are only trimmed.
    /// </summary>
    private static string CleanId(string value) => string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();

    private static string NormalizeRelativePath(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        // The loop repeats until no "//" remains, because one Replace pass turns "///" into "//".
        while (normalized.Contains("//", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        }

        return normalized;
    }

    /// <summary>
    /// Dapper target for the single profile row. Its initializers are the defaults used when no row
    /// exists.
    /// </summary>
    private sealed class InvoiceProfileRow
    {
        public string BusinessName { get; set; } = "";
        public string Details { get; set; } = "";
        public string PaymentInstructions { get; set; } = "";
        public string CurrencySymbol { get; set; } = "$";
        public string LogoFileName { get; set; } = "";
        public string AccentColor { get; set; } = "#b85225";
        public string NumberPrefix { get; set; } = "";
        public string PageSize { get; set; } = "Letter";
        public int NextInvoiceNumber { get; set; } = 1001;
        public int NextEstimateNumber { get; set; } = 1001;
    }

    /// <summary>
    /// Timestamps are read as text and parsed afterwards with ParseDateTime.
    /// </summary>
    private sealed class ClientRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Details { get; set; } = "";
        public string CreatedAtUtc { get; set; } = "";
        public string UpdatedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// The nullable properties match columns the writer may set to null: source invoice, client id
    /// and last generated time.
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
        public string Notes { get; set; } = "";
        public string CreatedAtUtc { get; set; } = "";
        public string UpdatedAtUtc { get; set; } = "";
        public string? LastGeneratedAtUtc { get; set; }
    }

    /// <summary>
    /// Quantity is decimal text and the rate is whole cents, as InsertInvoiceStore writes them.
    /// </summary>
    private sealed class TemplateLineRow
    {
        public string TemplateId { get; set; } = "";
        public string Description { get; set; } = "";
        public string Quantity { get; set; } = "1";
        public long RateCents { get; set; }
    }

    /// <summary>
    /// Dates are ISO text. The nullable ones match columns written as null when an invoice has no
    /// such date or reference.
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
        public string Status { get; set; } = "Draft";
        public string? PaidDate { get; set; }
        public string TaxLabel { get; set; } = "Tax";
        public string TaxRatePct { get; set; } = "0";
        public string Notes { get; set; } = "";
        public string CreatedAtUtc { get; set; } = "";
        public string? RecurringTemplateId { get; set; }
        public string? RecurringIssueDate { get; set; }
        public int? LinkedTransactionId { get; set; }
    }

    /// <summary>
    /// Same shape as the template line row, keyed by invoice id instead of template id.
    /// </summary>
    private sealed class InvoiceLineRow
    {
        public string InvoiceId { get; set; } = "";
        public string Description { get; set; } = "";
        public string Quantity { get; set; } = "1";
        public long RateCents { get; set; }
    }

    private sealed class PaymentRow
    {
        public string InvoiceId { get; set; } = "";
        public string Id { get; set; } = "";
        public long AmountCents { get; set; }
        public string PaidOn { get; set; } = "";
        public string Note { get; set; } = "";
    }

    private sealed class CreditRow
    {
        public string InvoiceId { get; set; } = "";
        public string Id { get; set; } = "";
        public int Number { get; set; }
        public long AmountCents { get; set; }
        public string IssuedOn { get; set; } = "";
        public string Reason { get; set; } = "";
    }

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
    /// Integer id, date text and cents, as InsertContractorPayments writes them.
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
    /// BusinessUsePct is text because InsertAssets stores the percentage as an invariant-culture
    /// string.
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
    /// Miles are read as text and parsed with ParseDecimal.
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
    /// All three amounts are whole cents.
    /// </summary>
    private sealed class MonthlyRow
    {
        public string Month { get; set; } = "";
        public long RevenueCents { get; set; }
        public long ExpensesCents { get; set; }
        public long NetCashMarginCents { get; set; }
        public string Notes { get; set; } = "";
    }

    private sealed class SettingRow
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string Notes { get; set; } = "";
    }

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
