using System;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

// Personal-data schema: creates the tables and indexes and adds columns missing from older stores.
public static class PersonalSqliteSchema
{
    /// <summary>
    /// Expects an already open connection. Running it again on a current store changes nothing,
    /// because every CREATE uses IF NOT EXISTS and EnsureColumn skips columns that already exist.
    /// </summary>
    public static void Create(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite runs each statement of this text in turn. CREATE TABLE IF NOT
        // EXISTS never adds columns to a table that already exists, which is why the columns below
        // are also checked one by one. The prices, retirement_inputs and transaction_overrides
        // keys use COLLATE NOCASE, so "abc" and "ABC" collide as the same key. equity_vests is the
        // only table with a declared foreign key. SQLite enforces that key, and its ON DELETE
        // CASCADE, only when foreign_keys is on for the connection, and this batch does not turn
        // it on.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS accounts (
    account_id INTEGER PRIMARY KEY,
    account_name TEXT NOT NULL DEFAULT '',
    institution TEXT NOT NULL DEFAULT '',
    account_type TEXT NOT NULL DEFAULT '',
    account_subtype TEXT NOT NULL DEFAULT '',
    owner TEXT NOT NULL DEFAULT '',
    last4 TEXT NOT NULL DEFAULT '',
    apy TEXT NOT NULL DEFAULT '',
    opened_date TEXT,
    notes TEXT NOT NULL DEFAULT '',
    closed INTEGER NOT NULL DEFAULT 0,
    linked_partner_id INTEGER
);
CREATE INDEX IF NOT EXISTS ix_accounts_owner ON accounts(owner);
CREATE INDEX IF NOT EXISTS ix_accounts_type ON accounts(account_type, account_subtype);

CREATE TABLE IF NOT EXISTS account_balances (
    balance_id INTEGER PRIMARY KEY,
    account_id INTEGER NOT NULL,
    as_of_date TEXT NOT NULL,
    balance_cents INTEGER NOT NULL DEFAULT 0,
    vested_balance_cents INTEGER,
    loan_outstanding_cents INTEGER,
    source TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_balances_account_date ON account_balances(account_id, as_of_date);

CREATE TABLE IF NOT EXISTS categories (
    category_id INTEGER PRIMARY KEY,
    name TEXT NOT NULL DEFAULT '',
    parent_category_id INTEGER,
    is_income INTEGER NOT NULL DEFAULT 0,
    color TEXT NOT NULL DEFAULT '',
    icon TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_categories_name ON categories(name);

CREATE TABLE IF NOT EXISTS ledger_transactions (
    transaction_id INTEGER PRIMARY KEY,
    tx_date TEXT NOT NULL,
    account_id INTEGER NOT NULL DEFAULT 0,
    account_name TEXT NOT NULL DEFAULT '',
    amount_cents INTEGER NOT NULL DEFAULT 0,
    description TEXT NOT NULL DEFAULT '',
    payee TEXT NOT NULL DEFAULT '',
    category_id INTEGER,
    subcategory TEXT NOT NULL DEFAULT '',
    tags TEXT NOT NULL DEFAULT '',
    transfer_group_id TEXT NOT NULL DEFAULT '',
    source TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT '',
    excluded_from_budget INTEGER NOT NULL DEFAULT 0,
    category_source TEXT NOT NULL DEFAULT '',
    source_row_identity TEXT NOT NULL DEFAULT '',
    report_exclusion_override INTEGER
);
CREATE INDEX IF NOT EXISTS ix_transactions_date ON ledger_transactions(tx_date);
CREATE INDEX IF NOT EXISTS ix_transactions_account ON ledger_transactions(account_id, tx_date);
CREATE INDEX IF NOT EXISTS ix_transactions_category ON ledger_transactions(category_id);

CREATE TABLE IF NOT EXISTS transaction_splits (
    split_id INTEGER PRIMARY KEY,
    transaction_id INTEGER NOT NULL,
    category_id INTEGER NOT NULL,
    amount_cents INTEGER NOT NULL DEFAULT 0,
    notes TEXT NOT NULL DEFAULT '',
    created_at TEXT,
    is_business INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_splits_transaction ON transaction_splits(transaction_id, split_id);

CREATE TABLE IF NOT EXISTS transaction_overrides (
    payee_contains TEXT PRIMARY KEY COLLATE NOCASE,
    override_usage TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS loans (
    account_id INTEGER PRIMARY KEY,
    loan_type TEXT NOT NULL DEFAULT '',
    original_principal_cents INTEGER NOT NULL DEFAULT 0,
    apr TEXT NOT NULL DEFAULT '0',
    origination_date TEXT,
    maturity_date TEXT,
    monthly_payment_cents INTEGER NOT NULL DEFAULT 0,
    escrow_monthly_cents INTEGER,
    next_payment_date TEXT,
    collateral TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS holdings (
    holding_id INTEGER PRIMARY KEY,
    account_id INTEGER NOT NULL,
    symbol TEXT NOT NULL DEFAULT '',
    name TEXT NOT NULL DEFAULT '',
    quantity TEXT NOT NULL DEFAULT '0',
    cost_basis_total_cents INTEGER NOT NULL DEFAULT 0,
    as_of_date TEXT,
    notes TEXT NOT NULL DEFAULT '',
    asset_class TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_holdings_account ON holdings(account_id);
CREATE INDEX IF NOT EXISTS ix_holdings_symbol ON holdings(symbol);

CREATE TABLE IF NOT EXISTS holding_lots (
    lot_id INTEGER PRIMARY KEY,
    holding_id INTEGER NOT NULL,
    quantity TEXT NOT NULL DEFAULT '0',
    cost_basis_total_cents INTEGER NOT NULL DEFAULT 0,
    purchase_date TEXT,
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_holding_lots_holding ON holding_lots(holding_id, lot_id);

CREATE TABLE IF NOT EXISTS prices (
    symbol TEXT PRIMARY KEY COLLATE NOCASE,
    price TEXT NOT NULL DEFAULT '0',
    last_updated TEXT,
    source TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS retirement_inputs (
    key TEXT PRIMARY KEY COLLATE NOCASE,
    value TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS equity_grants (
    grant_id INTEGER PRIMARY KEY,
    account_id INTEGER,
    ticker TEXT NOT NULL DEFAULT '',
    grant_type TEXT NOT NULL DEFAULT 'Rsu',
    grant_date TEXT,
    total_shares TEXT,
    strike_price TEXT,
    fmv_at_grant TEXT,
    employer TEXT NOT NULL DEFAULT '',
    award_code TEXT NOT NULL DEFAULT '',
    notes TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS equity_vests (
    vest_id INTEGER PRIMARY KEY,
    grant_id INTEGER NOT NULL REFERENCES equity_grants(grant_id) ON DELETE CASCADE,
    vest_date TEXT,
    shares TEXT,
    fmv_at_vest TEXT,
    shares_withheld TEXT,
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_equity_vests_grant ON equity_vests(grant_id, vest_date, vest_id);

CREATE TABLE IF NOT EXISTS equity_sales (
    sale_id INTEGER PRIMARY KEY,
    grant_id INTEGER,
    ticker TEXT NOT NULL DEFAULT '',
    sale_date TEXT,
    shares TEXT,
    price_per_share TEXT,
    notes TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_equity_sales_grant ON equity_sales(grant_id, sale_date, sale_id);
""";
        command.ExecuteNonQuery();

        // These three columns are already in the CREATE statements for new stores, so on a fresh
        // database every call returns early. SQLite accepts ADD COLUMN with NOT NULL only when a
        // non-null default is given, as '' and 0 are here. Existing rows then read '' for
        // source_row_identity.
        EnsureColumn(connection, "ledger_transactions", "source_row_identity", "TEXT NOT NULL DEFAULT ''");
        // This column is nullable with no default, so rows that already exist get NULL after it is
        // added.
        EnsureColumn(connection, "ledger_transactions", "report_exclusion_override", "INTEGER");
        EnsureColumn(connection, "transaction_splits", "is_business", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// The table and column names are put into the SQL text directly rather than passed as
    /// parameters, because SQLite does not accept parameters for identifiers. Create passes only
    /// literal names.
    /// </summary>
    private static void EnsureColumn(SqliteConnection connection, string table, string column, string definition)
    {
        using var pragma = connection.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({table});";
        using var reader = pragma.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of a table_info row is the column name. The compare ignores case, in line
            // with SQLite identifiers, so an existing "IS_BUSINESS" counts as present. An early
            // return disposes the reader through its using declaration.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        }
        reader.Close();
        using var alter = connection.CreateCommand();
        // The definition is appended as given. For example, "INTEGER NOT NULL DEFAULT 0" yields
        // ALTER TABLE transaction_splits ADD COLUMN is_business INTEGER NOT NULL DEFAULT 0.
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }
}
