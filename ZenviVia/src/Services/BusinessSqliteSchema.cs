using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>
/// Idempotent DDL for the Business module's tables, which live in the vault database alongside
/// the personal tables.
///
/// <para>The caller owns connection lifetime and passes its open connection in; this never opens
/// one itself and does not begin or commit a transaction.</para>
///
/// <para>Every <c>CREATE TABLE/INDEX/VIEW</c> is <c>IF NOT EXISTS</c>, so this is safe on a fresh
/// or an already-populated vault.</para>
///
/// <para><b>Stale-table cleanup</b> (<see cref="DropStaleBusinessAssets"/>) runs before the DDL and
/// <b>additive column additions</b> (<see cref="EnsureColumn"/>) run after it.</para>
/// </summary>
public static class BusinessSqliteSchema
{
    /// <summary>
    /// Creates (or confirms the presence of) every Business table, index and view.
    /// <b>Runs under the caller's <paramref name="connection"/> — does not open one, does not
    /// begin/commit a transaction.</b>
    /// </summary>
    public static void Create(SqliteConnection connection)
    {
        // This must run before the CREATE batch. A stale table dropped here is rebuilt by its
        // CREATE TABLE IF NOT EXISTS with the current columns. In the reverse order, IF NOT EXISTS
        // would skip the old table, and the later drop would leave it missing altogether.
        DropStaleBusinessAssets(connection);

        using SqliteCommand command = connection.CreateCommand();
        // The batch also drops and recreates the invoice_amounts view on every run, so its
        // definition always matches this text. For one invoice with line quantity '1.5' at
        // rate_cents 1000 and tax_rate_pct '8.25', the view gives line_cents 1500, tax
        // round(123.75)=124 and total 1624. With 1000 paid and 700 credited, the balance is MAX(0,
        // -76)=0. An invoice with no lines gets subtotal 0. recurring_templates names invoices
        // before invoices is created, which SQLite accepts because foreign-key targets are
        // resolved only when rows are written.
        command.CommandText = SchemaBody;
        // Microsoft.Data.Sqlite runs every statement in the multi-statement CommandText in order.
        // A failure part way stops the batch, and the statements before it stay applied.
        command.ExecuteNonQuery();

        // Additive columns: email/imported_notes (clients) and
        // imported_history_notes (invoices).
        EnsureColumn(connection, "clients", "email", "TEXT NOT NULL DEFAULT ''");
        // clients is not in the stale-probe list, so an older clients table keeps its rows and
        // gets brought up to date here. SQLite needs a non-null default to add a NOT NULL column,
        // and existing rows take ''. On a freshly created table both columns already exist, so
        // nothing is altered.
        EnsureColumn(connection, "clients", "imported_notes", "TEXT NOT NULL DEFAULT ''");
        // This column is added as nullable with no default, so invoice rows that existed before
        // read NULL here. An invoices table only reaches this point with payment_link present,
        // because the stale probe would otherwise have dropped and rebuilt it.
        EnsureColumn(connection, "invoices", "imported_history_notes", "TEXT");
    }

    /// <summary>
    /// Adds <paramref name="column"/> (with the given <paramref name="definition"/>) to
    /// <paramref name="table"/> when the on-disk table does not already carry it.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string table, string column,
        string definition)
    {
        bool present = false;
        // The scoped block disposes the probe and its reader before the ALTER is issued on the
        // same connection.
        using (SqliteCommand probe = connection.CreateCommand())
        {
            probe.CommandText = "SELECT name FROM pragma_table_info(@Table);";
            probe.Parameters.AddWithValue("@Table", table);
            using SqliteDataReader reader = probe.ExecuteReader();
            while (reader.Read())
            {
                // SQLite column names are case-insensitive, so an existing "Email" counts as the
                // column "email". An exact comparison would instead lead to an ALTER that fails on
                // a duplicate column name.
                if (string.Equals(reader.GetString(0), column, StringComparison.OrdinalIgnoreCase))
                {
                    present = true;
                    // Stops reading once a match is found. The remaining column names are not
                    // needed.
                    break;
                }
            }
        }
        // Returning here is what makes repeated calls harmless. A second ADD COLUMN of the same
        // name would throw.
        if (present)
        {
            return;
        }

        using SqliteCommand alter = connection.CreateCommand();
        // Identifiers and column definitions cannot be bound as parameters, so they are spliced
        // into the text. The only values passed in are the fixed literals in Create.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops any old Business table whose shape no longer matches, rows and all. Each table is
    /// probed for a column its current schema is guaranteed to have:
    /// <c>business_assets</c>→<c>vehicle_class</c>, <c>invoice_payments</c>→<c>linked_transaction_id</c>,
    /// <c>invoice_line_items</c>→<c>item_name</c>, <c>recurring_template_lines</c>→<c>item_name</c>,
    /// <c>recurring_templates</c>→<c>payment_link</c>, <c>invoices</c>→<c>payment_link</c>,
    /// <c>invoice_profile</c>→<c>payment_link</c>.
    /// </summary>
    private static void DropStaleBusinessAssets(SqliteConnection connection)
    {
        // Follows the array order. Tables that reference invoices or recurring_templates are
        // listed before those tables, so each child is handled before its parent.
        foreach (var (table, requiredColumn) in StaleTableProbes)
        {
            DropTableIfMissingColumn(connection, table, requiredColumn);
        }
    }

    /// <summary>
    /// Drops table when it exists but lacks requiredColumn, taking all its rows with it. A missing
    /// table and a table that already has the column both leave the database unchanged.
    /// </summary>
    private static void DropTableIfMissingColumn(SqliteConnection connection, string table,
        string requiredColumn)
    {
        // count(*) comes back from SQLite as a 64-bit integer, which is why the scalar is unboxed
        // as long.
        long exists;
        using (SqliteCommand probe = connection.CreateCommand())
        {
            // type='table' limits the match to tables, so an index or view with the same name is
            // not counted.
            probe.CommandText =
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@Table;";
            probe.Parameters.AddWithValue("@Table", table);
            exists = (long)probe.ExecuteScalar()!;
        }
        if (exists == 0)
        {
            return;
        }

        // All column names are gathered first and the required one is searched afterwards. Unlike
        // EnsureColumn, this does not stop early.
        var columns = new List<string>();
        using (SqliteCommand pragma = connection.CreateCommand())
        {
            pragma.CommandText = "SELECT name FROM pragma_table_info(@Table);";
            pragma.Parameters.AddWithValue("@Table", table);
            using SqliteDataReader reader = pragma.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader.GetString(0));
            }
        }
        // Matches without regard to case, the same way as EnsureColumn. For example,
        // "Payment_Link" on disk satisfies the marker "payment_link" and keeps the table.
        if (columns.Any(c => string.Equals(c, requiredColumn, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        using SqliteCommand drop = connection.CreateCommand();
        // The table name is concatenated rather than bound, since DDL takes no parameters. It
        // always comes from StaleTableProbes.
        drop.CommandText = "DROP TABLE " + table + ";";
        // The table and its rows are gone after this. The CREATE batch in Create then makes the
        // empty replacement with the current columns.
        drop.ExecuteNonQuery();
    }

    /// <summary>
    /// Stale-table probe list — table name and the column its CURRENT schema is guaranteed to have.
    /// </summary>
    private static readonly (string Table, string RequiredColumn)[] StaleTableProbes =
    {
        ("business_assets", "vehicle_class"),
        ("invoice_payments", "linked_transaction_id"),
        ("invoice_line_items", "item_name"),
        ("recurring_template_lines", "item_name"),
        ("recurring_templates", "payment_link"),
        ("invoices", "payment_link"),
        ("invoice_profile", "payment_link"),
    };

    /// <summary>
    /// The Business tables, indexes and the <c>invoice_amounts</c> view as DDL text.
    /// </summary>
    private const string SchemaBody = """
CREATE TABLE IF NOT EXISTS expense_receipt_bindings (
    receipt_id TEXT PRIMARY KEY, transaction_id INTEGER NOT NULL, transaction_revision TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS expense_receipts (
    id TEXT PRIMARY KEY,
    transaction_id INTEGER NOT NULL,
    original_file_name TEXT NOT NULL,
    content_type TEXT NOT NULL,
    size_bytes INTEGER NOT NULL,
    sha256 TEXT NOT NULL,
    created_at_utc TEXT NOT NULL,
    state TEXT NOT NULL,
    replaces_id TEXT NOT NULL,
    transaction_revision TEXT NOT NULL,
    fingerprint TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS clients (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    name_key TEXT NOT NULL,
    details TEXT NOT NULL DEFAULT '',
    email TEXT NOT NULL DEFAULT '',
    imported_notes TEXT NOT NULL DEFAULT '',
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
    reference TEXT NOT NULL DEFAULT '',
    terms TEXT NOT NULL DEFAULT '',
    payment_link TEXT NOT NULL DEFAULT '',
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
    reference TEXT NOT NULL DEFAULT '',
    terms TEXT NOT NULL DEFAULT '',
    payment_link TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL,
    paid_date TEXT,
    tax_label TEXT NOT NULL DEFAULT 'Tax',
    tax_rate_pct TEXT NOT NULL DEFAULT '0',
    notes TEXT NOT NULL DEFAULT '',
    imported_history_notes TEXT,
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
    item_name TEXT NOT NULL DEFAULT '',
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
    -- The deposit this INDIVIDUAL payment was matched to. Nullable: most payments are
    -- recorded without a matched bank deposit. Distinct from invoices.linked_transaction_id,
    -- which is the AGGREGATE match for the invoice as a whole — an invoice uses one or the
    -- other, never both.
    linked_transaction_id INTEGER,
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
    item_name TEXT NOT NULL DEFAULT '',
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
    payment_link TEXT NOT NULL DEFAULT '',
    currency_symbol TEXT NOT NULL DEFAULT '$',
    logo_filename TEXT NOT NULL DEFAULT '',
    accent_color TEXT NOT NULL DEFAULT '#b85225',
    number_prefix TEXT NOT NULL DEFAULT '',
    number_padding INTEGER NOT NULL DEFAULT 0,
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

DROP VIEW IF EXISTS invoice_amounts;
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
),
credits AS (
    SELECT invoice_id, COALESCE(SUM(amount_cents), 0) AS credit_cents
    FROM invoice_credits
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
        - COALESCE(c.credit_cents, 0)
    ) AS balance_cents
FROM invoices i
LEFT JOIN subtotal s ON s.invoice_id = i.id
LEFT JOIN payments p ON p.invoice_id = i.id
LEFT JOIN credits c ON c.invoice_id = i.id;
""";
}
