/*
 * Brings a SQLite connection's business tables, their indexes and the invoice_amounts view to the
 * expected shape, whether the file is new or already populated. Create first removes a
 * business_assets table that lacks vehicle_class, then sends one batch of CREATE ... IF NOT EXISTS
 * statements, so tables already present keep their columns and rows. Money is held as integer
 * cents, while quantities, percentages and dates are stored as text and cast when the view
 * computes totals.
 */
using System;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Creates the <b>disposable</b> Business shadow store: invoices, Schedule C and invoice attachment
/// tables, typed for SQLite.
/// </summary>
public static class BusinessSqliteSchema
{
    /// <summary>
    /// Can run on every open, because each statement is guarded by IF NOT EXISTS or IF EXISTS and
    /// repeat calls leave existing tables, rows and the view as they are. The stale-table check has
    /// to come before the batch: run afterwards, it would find the old table still in place, since
    /// the CREATE was skipped, and drop it, leaving no business_assets table until the next call.
    /// </summary>
    public static void Create(SqliteConnection connection)
    {
        // SQLite CREATE TABLE IF NOT EXISTS never migrates, so an older business_assets table without
        // vehicle_class would let Create succeed while the full-shape INSERT breaks. Drop it when
        // vehicle_class is missing; the shadow table is disposable.
        DropStaleBusinessAssets(connection);

        // One command carries every statement, and recurring_templates references invoices before
        // invoices exists, which SQLite accepts because foreign keys are resolved when rows are
        // written. An existing invoice_amounts view is never replaced, so edits to its SQL reach
        // only new files. Invoice and estimate numbers are unique per kind, and invoice_profile
        // holds one row (id = 1). View example: quantity '2.5' at 1999 cents rounds to 4998, tax
        // '8.25' gives ROUND(412.335) = 412 and a total of 5410; 6000 paid clamps the balance to
        // 0, not -590, and an invoice without lines or payments shows zeros.
        connection.Execute(@"
CREATE TABLE IF NOT EXISTS clients (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    name_key TEXT NOT NULL,
    details TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    CHECK (length(name) > 0)
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_clients_name_key ON clients(name_key);

CREATE TABLE IF NOT EXISTS recurring_templates (
    id TEXT PRIMARY KEY,
    source_invoice_id TEXT REFERENCES invoices(id) ON DELETE SET NULL,
    name TEXT NOT NULL DEFAULT 'Recurring invoice',
    cadence TEXT NOT NULL DEFAULT 'Monthly',
    start_date TEXT NOT NULL,
    next_issue_date TEXT NOT NULL,
    due_in_days INTEGER NOT NULL DEFAULT 14,
    is_paused INTEGER NOT NULL DEFAULT 0,
    client_id TEXT REFERENCES clients(id) ON DELETE SET NULL,
    client_name_snapshot TEXT NOT NULL DEFAULT '',
    client_details_snapshot TEXT NOT NULL DEFAULT '',
    tax_label TEXT NOT NULL DEFAULT 'Tax',
    tax_rate_pct TEXT NOT NULL DEFAULT '0',
    notes TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    last_generated_at_utc TEXT,
    CHECK (cadence IN ('Weekly','Monthly','Quarterly','Yearly')),
    CHECK (due_in_days BETWEEN 0 AND 365)
);
CREATE INDEX IF NOT EXISTS ix_rec_templates_next ON recurring_templates(is_paused, next_issue_date);

CREATE TABLE IF NOT EXISTS invoices (
    id TEXT PRIMARY KEY,
    kind TEXT NOT NULL,
    number INTEGER NOT NULL,
    client_id TEXT NOT NULL REFERENCES clients(id) ON DELETE RESTRICT,
    client_name_snapshot TEXT NOT NULL DEFAULT '',
    client_details_snapshot TEXT NOT NULL DEFAULT '',
    issue_date TEXT NOT NULL,
    due_date TEXT,
    status TEXT NOT NULL,
    paid_date TEXT,
    tax_label TEXT NOT NULL DEFAULT 'Tax',
    tax_rate_pct TEXT NOT NULL DEFAULT '0',
    notes TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    recurring_template_id TEXT REFERENCES recurring_templates(id) ON DELETE SET NULL,
    recurring_issue_date TEXT,
    converted_to_invoice_id TEXT REFERENCES invoices(id) ON DELETE SET NULL,
    linked_transaction_id INTEGER,
    CHECK (kind IN ('Invoice','Estimate')),
    CHECK (number > 0),
    CHECK (
        (kind = 'Invoice' AND status IN ('Draft','Sent','Partial','Paid'))
        OR (kind = 'Estimate' AND status IN ('Draft','Sent','Accepted','Declined','Converted'))
    )
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_invoices_kind_number ON invoices(kind, number);
CREATE INDEX IF NOT EXISTS ix_invoices_client ON invoices(client_id);
CREATE INDEX IF NOT EXISTS ix_invoices_status ON invoices(kind, status);
CREATE INDEX IF NOT EXISTS ix_invoices_due ON invoices(due_date);
CREATE INDEX IF NOT EXISTS ix_invoices_issue ON invoices(issue_date);
CREATE INDEX IF NOT EXISTS ix_invoices_recurring ON invoices(recurring_template_id, recurring_issue_date);

CREATE TABLE IF NOT EXISTS invoice_line_items (
    id INTEGER PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    line_order INTEGER NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    quantity TEXT NOT NULL DEFAULT '1',
    rate_cents INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_line_items_invoice ON invoice_line_items(invoice_id, line_order);

CREATE TABLE IF NOT EXISTS invoice_payments (
    id TEXT PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    amount_cents INTEGER NOT NULL,
    paid_on TEXT NOT NULL,
    note TEXT NOT NULL DEFAULT '',
    CHECK (amount_cents > 0)
);
CREATE INDEX IF NOT EXISTS ix_payments_invoice ON invoice_payments(invoice_id);
CREATE INDEX IF NOT EXISTS ix_payments_date ON invoice_payments(paid_on);

CREATE TABLE IF NOT EXISTS invoice_credits (
    id TEXT PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    number INTEGER NOT NULL DEFAULT 0,
    amount_cents INTEGER NOT NULL,
    issued_on TEXT NOT NULL,
    reason TEXT NOT NULL DEFAULT '',
    CHECK (amount_cents > 0)
);
CREATE INDEX IF NOT EXISTS ix_credits_invoice ON invoice_credits(invoice_id);
CREATE INDEX IF NOT EXISTS ix_credits_date ON invoice_credits(issued_on);

CREATE TABLE IF NOT EXISTS invoice_attachments (
    id TEXT PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES invoices(id) ON DELETE CASCADE,
    original_filename TEXT NOT NULL,
    stored_filename TEXT NOT NULL,
    content_type TEXT NOT NULL DEFAULT 'application/octet-stream',
    size_bytes INTEGER NOT NULL,
    uploaded_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_attachments_invoice ON invoice_attachments(invoice_id);

CREATE TABLE IF NOT EXISTS recurring_template_lines (
    id INTEGER PRIMARY KEY,
    template_id TEXT NOT NULL REFERENCES recurring_templates(id) ON DELETE CASCADE,
    line_order INTEGER NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    quantity TEXT NOT NULL DEFAULT '1',
    rate_cents INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_rec_lines_template ON recurring_template_lines(template_id, line_order);

CREATE TABLE IF NOT EXISTS invoice_profile (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    business_name TEXT NOT NULL DEFAULT '',
    details TEXT NOT NULL DEFAULT '',
    payment_instructions TEXT NOT NULL DEFAULT '',
    currency_symbol TEXT NOT NULL DEFAULT '$',
    logo_filename TEXT NOT NULL DEFAULT '',
    accent_color TEXT NOT NULL DEFAULT '#b85225',
    number_prefix TEXT NOT NULL DEFAULT '',
    page_size TEXT NOT NULL DEFAULT 'Letter',
    next_invoice_number INTEGER NOT NULL DEFAULT 1001,
    next_estimate_number INTEGER NOT NULL DEFAULT 1001
);

CREATE TABLE IF NOT EXISTS business_1099_payments (
    id INTEGER PRIMARY KEY,
    paid_on TEXT NOT NULL,
    vendor TEXT NOT NULL,
    amount_cents INTEGER NOT NULL,
    purpose TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_1099_vendor ON business_1099_payments(vendor);
CREATE INDEX IF NOT EXISTS ix_1099_date ON business_1099_payments(paid_on);

CREATE TABLE IF NOT EXISTS business_assets (
    asset_id INTEGER PRIMARY KEY,
    acquired_date TEXT NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    cost_cents INTEGER NOT NULL DEFAULT 0,
    method TEXT NOT NULL DEFAULT 'Section179',
    disposed_date TEXT,
    notes TEXT NOT NULL DEFAULT '',
    vehicle_class TEXT NOT NULL DEFAULT 'None',
    business_use_pct TEXT NOT NULL DEFAULT '100',
    CHECK (method IN ('Section179','MACRS5','MACRS7'))
);

CREATE TABLE IF NOT EXISTS business_mileage (
    id INTEGER PRIMARY KEY,
    trip_date TEXT NOT NULL,
    start_location TEXT NOT NULL DEFAULT '',
    end_location TEXT NOT NULL DEFAULT '',
    purpose TEXT NOT NULL DEFAULT '',
    miles TEXT NOT NULL DEFAULT '0',
    notes TEXT NOT NULL DEFAULT ''
);
-- Mileage is an append journal: identity is the row id, never the trip content.
-- A content-quad unique index (date/miles/start/end) collapsed legitimate repeat
-- trips (same-day same-route with different purposes) and would undercount the
-- deduction log once reads flip. DROP handles shadows created before this change.
DROP INDEX IF EXISTS ux_mileage_trip;

CREATE TABLE IF NOT EXISTS business_monthly (
    month TEXT PRIMARY KEY,
    revenue_cents INTEGER NOT NULL DEFAULT 0,
    expenses_cents INTEGER NOT NULL DEFAULT 0,
    net_cash_margin_cents INTEGER NOT NULL DEFAULT 0,
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS business_settings (
    key TEXT PRIMARY KEY COLLATE NOCASE,
    value TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS schedule_c_mapping (
    category_id INTEGER PRIMARY KEY,
    schedule_c_line TEXT NOT NULL,
    line_label TEXT NOT NULL DEFAULT '',
    section TEXT NOT NULL DEFAULT 'Expense',
    category_name TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE VIEW IF NOT EXISTS invoice_amounts AS
WITH line_totals AS (
    SELECT
        invoice_id,
        CAST(ROUND(CAST(quantity AS REAL) * rate_cents) AS INTEGER) AS line_cents
    FROM invoice_line_items
),
subtotal AS (
    SELECT invoice_id, COALESCE(SUM(line_cents), 0) AS subtotal_cents
    FROM line_totals
    GROUP BY invoice_id
),
payments AS (
    SELECT invoice_id, COALESCE(SUM(amount_cents), 0) AS paid_cents
    FROM invoice_payments
    GROUP BY invoice_id
)
SELECT
    i.id AS invoice_id,
    COALESCE(s.subtotal_cents, 0) AS subtotal_cents,
    CAST(ROUND(COALESCE(s.subtotal_cents, 0) * CAST(i.tax_rate_pct AS REAL) / 100.0) AS INTEGER) AS tax_cents,
    COALESCE(s.subtotal_cents, 0)
        + CAST(ROUND(COALESCE(s.subtotal_cents, 0) * CAST(i.tax_rate_pct AS REAL) / 100.0) AS INTEGER) AS total_cents,
    COALESCE(p.paid_cents, 0) AS paid_cents,
    MAX(
        0,
        COALESCE(s.subtotal_cents, 0)
        + CAST(ROUND(COALESCE(s.subtotal_cents, 0) * CAST(i.tax_rate_pct AS REAL) / 100.0) AS INTEGER)
        - COALESCE(p.paid_cents, 0)
    ) AS balance_cents
FROM invoices i
LEFT JOIN subtotal s ON s.invoice_id = i.id
LEFT JOIN payments p ON p.invoice_id = i.id;");
    }

    /// <summary>
    /// Leaves the store untouched when business_assets is absent or already has vehicle_class, so
    /// only the older shape is dropped and Create's CREATE TABLE then rebuilds it with every
    /// current column and default. Rows in a dropped table are not copied anywhere first.
    /// </summary>
    private static void DropStaleBusinessAssets(SqliteConnection connection)
    {
        // count(*) always returns exactly one row, so the result is 0 or 1 and the default value
        // of QueryFirstOrDefault never decides the branch.
        var tableExists = connection.QueryFirstOrDefault<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='business_assets';");
        if (tableExists == 0) return;

        var columns = connection.Query<string>(
            "SELECT name FROM pragma_table_info('business_assets');");
        // Compared ignoring case because SQLite treats column names case-insensitively, so a
        // column declared as VEHICLE_CLASS still satisfies later statements written against
        // vehicle_class.
        var hasVehicleClass = columns.Any(c => string.Equals(c, "vehicle_class", StringComparison.OrdinalIgnoreCase));
        if (!hasVehicleClass)
        {
            // No IF EXISTS is needed, because the table's presence was just confirmed on this same
            // connection.
            connection.Execute("DROP TABLE business_assets;");
        }
    }
}
