/*
 * Persists a complete financial snapshot into SQLite and reads it back. The snapshot holds
 * accounts, balances, categories, ledger transactions, splits, payee overrides, loans, holdings,
 * lots, prices, retirement key/value inputs, and equity grants, vests and sales. Each write is
 * all-or-nothing: one transaction deletes every row of the fourteen tables and then reinserts the
 * snapshot's lists, parent tables before the tables whose rows point at them. Each read runs one
 * SELECT per table into private row classes that hold raw storage types. A second pass then
 * converts cents, decimal text, date text and 0/1 flags into the model types. Each public call
 * opens its own connection through the injected delegate and runs the schema step before touching
 * data.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public sealed class PersonalSqliteStore
{
    /// <summary>
    /// Invoked once per public call. Every caller disposes the returned connection with a using
    /// declaration, so the delegate must hand out a fresh connection each time rather than one
    /// shared across calls.
    /// </summary>
    private readonly Func<SqliteConnection> _openConnection;

    /// <summary>
    /// Binds the factory's Open method as the connection delegate, so each store operation calls
    /// Open exactly once.
    /// </summary>
    public PersonalSqliteStore(PersonalSqliteConnectionFactory connectionFactory)
        : this(connectionFactory.Open)
    {
    }

    /// <summary>
    /// Lets callers supply the connection source directly.
    /// </summary>
    public PersonalSqliteStore(Func<SqliteConnection> openConnection)
    {
        // A null delegate throws ArgumentNullException here, at construction, rather than failing
        // on the first store call.
        _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));
    }

    /// <summary>
    /// Runs only the schema step, on a short-lived connection. LoadSnapshot, ReplaceSnapshot and
    /// ReplaceSnapshotAndReload each run the same step themselves, so calling Initialize first is
    /// not a precondition for them.
    /// </summary>
    public void Initialize()
    {
        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);
    }

    /// <summary>
    /// Replaces every stored row with the snapshot's rows. Deletion covers all fourteen tables
    /// whatever the snapshot holds, so an empty list leaves its table empty afterwards.
    /// </summary>
    public void ReplaceSnapshot(PersonalSqliteSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        using var connection = _openConnection();
        // The schema step runs before the transaction begins, so it is outside the rollback if a
        // later insert throws.
        PersonalSqliteSchema.Create(connection);
        // Every delete and insert below carries this transaction. If any statement throws, Commit
        // is never reached, and disposing the uncommitted transaction rolls it back, leaving the
        // previously stored rows in place.
        using var tx = connection.BeginTransaction();

        // Clearing first means the rows inserted next are the only rows afterwards. Each table
        // then equals its snapshot list, minus the rows that the override, price and retirement
        // helpers skip for blank keys.
        DeletePersonalRows(connection, tx);
        // Inserts run parents first. Accounts and categories come before the balances,
        // transactions, loans, holdings and grants that carry account_id or category_id.
        // Transactions come before splits, holdings before lots, and grants before vests and
        // sales. Keep this order when adding a table.
        InsertAccounts(connection, tx, snapshot.Accounts);
        InsertAccountBalances(connection, tx, snapshot.AccountBalances);
        InsertCategories(connection, tx, snapshot.Categories);
        InsertTransactions(connection, tx, snapshot.Transactions);
        InsertTransactionSplits(connection, tx, snapshot.TransactionSplits);
        InsertTransactionOverrides(connection, tx, snapshot.TransactionOverrides);
        InsertLoans(connection, tx, snapshot.Loans);
        InsertHoldings(connection, tx, snapshot.Holdings);
        InsertHoldingLots(connection, tx, snapshot.HoldingLots);
        InsertPrices(connection, tx, snapshot.Prices);
        InsertRetirementInputs(connection, tx, snapshot.RetirementInputs);
        InsertEquityGrants(connection, tx, snapshot.EquityGrants);
        InsertEquityVests(connection, tx, snapshot.EquityVests);
        InsertEquitySales(connection, tx, snapshot.EquitySales);

        // Nothing written above becomes visible until this point. The using declarations then
        // dispose the transaction and the connection in reverse order of declaration.
        tx.Commit();
    }

    /// <summary>
    /// Builds a new snapshot from the current table contents. The schema step runs first, as in
    /// every public method, and the per-table reads follow on the same connection.
    /// </summary>
    public PersonalSqliteSnapshot LoadSnapshot()
    {
        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);

        return LoadSnapshot(connection);
    }

    /// <summary>
    /// Runs the same delete-and-insert transaction as ReplaceSnapshot, then reads everything back
    /// on the same connection. The returned snapshot shows what storage kept, which can differ from
    /// the input. Amounts are rounded to whole cents (10.005 becomes 1001 cents and reads back as
    /// 10.01). Symbols and tickers come back trimmed and upper-cased, and unset dates come back
    /// null or DateTime.MinValue. Overrides, prices and retirement inputs with blank keys are
    /// dropped.
    /// </summary>
    public PersonalSqliteSnapshot ReplaceSnapshotAndReload(PersonalSqliteSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);
        using var tx = connection.BeginTransaction();

        // This write sequence is a separate copy of the one in ReplaceSnapshot, so any change to
        // one must be mirrored in the other.
        DeletePersonalRows(connection, tx);
        InsertAccounts(connection, tx, snapshot.Accounts);
        InsertAccountBalances(connection, tx, snapshot.AccountBalances);
        InsertCategories(connection, tx, snapshot.Categories);
        InsertTransactions(connection, tx, snapshot.Transactions);
        InsertTransactionSplits(connection, tx, snapshot.TransactionSplits);
        InsertTransactionOverrides(connection, tx, snapshot.TransactionOverrides);
        InsertLoans(connection, tx, snapshot.Loans);
        InsertHoldings(connection, tx, snapshot.Holdings);
        InsertHoldingLots(connection, tx, snapshot.HoldingLots);
        InsertPrices(connection, tx, snapshot.Prices);
        InsertRetirementInputs(connection, tx, snapshot.RetirementInputs);
        InsertEquityGrants(connection, tx, snapshot.EquityGrants);
        InsertEquityVests(connection, tx, snapshot.EquityVests);
        InsertEquitySales(connection, tx, snapshot.EquitySales);

        // The commit happens before the reload, so the reads see committed rows, and a failure
        // while reading cannot undo the write.
        tx.Commit();

        return LoadSnapshot(connection);
    }

    /// <summary>
    /// Issues one independent query per table in sequence and passes the lists positionally to the
    /// snapshot constructor, so each list must sit at its parameter's position. Lots and vests come
    /// back as flat lists of their own, not nested inside holdings or grants.
    /// </summary>
    private static PersonalSqliteSnapshot LoadSnapshot(SqliteConnection connection) => new(
        LoadAccounts(connection),
        LoadAccountBalances(connection),
        LoadCategories(connection),
        LoadTransactions(connection),
        LoadTransactionSplits(connection),
        LoadTransactionOverrides(connection),
        LoadLoans(connection),
        LoadHoldings(connection),
        LoadHoldingLots(connection),
        LoadPrices(connection),
        LoadRetirementInputs(connection),
        LoadEquityGrants(connection),
        LoadEquityVests(connection),
        LoadEquitySales(connection));

    /// <summary>
    /// Empties all fourteen tables with a single command; Microsoft.Data.Sqlite executes each
    /// statement of the command text in turn. A table whose rows hold a reference column (grant_id,
    /// holding_id, transaction_id, account_id) is cleared before the table that column names, the
    /// reverse of the insert order, so accounts is cleared last.
    /// </summary>
    private static void DeletePersonalRows(SqliteConnection connection, SqliteTransaction tx)
    {
        const string sql = """
            DELETE FROM retirement_inputs;
            DELETE FROM equity_sales;
            DELETE FROM equity_vests;
            DELETE FROM equity_grants;
            DELETE FROM prices;
            DELETE FROM holding_lots;
            DELETE FROM holdings;
            DELETE FROM loans;
            DELETE FROM transaction_overrides;
            DELETE FROM transaction_splits;
            DELETE FROM ledger_transactions;
            DELETE FROM categories;
            DELETE FROM account_balances;
            DELETE FROM accounts;
            """;
        using var cmd = CreateCommand(connection, sql, tx);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds one command per row from the same constant SQL, with fresh parameters each time. Null
    /// text fields are stored as empty strings rather than SQL NULL, while LinkedPartnerId stays
    /// NULL when absent.
    /// </summary>
    private static void InsertAccounts(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Account> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO accounts (
                    account_id, account_name, institution, account_type, account_subtype, owner, last4,
                    apy, opened_date, notes, closed, linked_partner_id)
                VALUES (
                    @AccountId, @AccountName, @Institution, @AccountType, @AccountSubtype, @Owner, @Last4,
                    @Apy, @OpenedDate, @Notes, @Closed, @LinkedPartnerId);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@AccountId", row.AccountId);
            AddParam(cmd, "@AccountName", row.AccountName ?? "");
            AddParam(cmd, "@Institution", row.Institution ?? "");
            AddParam(cmd, "@AccountType", row.AccountType ?? "");
            AddParam(cmd, "@AccountSubtype", row.AccountSubtype ?? "");
            AddParam(cmd, "@Owner", row.Owner ?? "");
            AddParam(cmd, "@Last4", row.Last4 ?? "");
            // Apy is written as the text it already is, not passed through DecimalText, and it
            // reads back as the same string.
            AddParam(cmd, "@Apy", row.Apy ?? "");
            // OpenedDate has no empty-string fallback. A null or default date reaches AddParam as
            // null and is stored as SQL NULL, and the loader maps that back to a null OpenedDate.
            AddParam(cmd, "@OpenedDate", ToIsoDate(row.OpenedDate));
            AddParam(cmd, "@Notes", row.Notes ?? "");
            // Flags are stored as 1 or 0, and the loaders treat any non-zero integer as true.
            AddParam(cmd, "@Closed", row.Closed ? 1 : 0);
            AddParam(cmd, "@LinkedPartnerId", row.LinkedPartnerId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Amounts are written as whole cents through ToCents. For example, a balance of 1234.567
    /// becomes 123456.7, which rounds to 123457 cents and reads back as 1234.57.
    /// </summary>
    private static void InsertAccountBalances(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<AccountBalance> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO account_balances (
                    balance_id, account_id, as_of_date, balance_cents, vested_balance_cents,
                    loan_outstanding_cents, source, notes)
                VALUES (
                    @BalanceId, @AccountId, @AsOfDate, @BalanceCents, @VestedBalanceCents,
                    @LoanOutstandingCents, @Source, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@BalanceId", row.BalanceId);
            AddParam(cmd, "@AccountId", row.AccountId);
            // An unset as-of date turns into null in ToIsoDate and is then stored as an empty
            // string, not NULL. The loader's DateValue turns that empty string back into
            // DateTime.MinValue.
            AddParam(cmd, "@AsOfDate", ToIsoDate(row.AsOfDate) ?? "");
            AddParam(cmd, "@BalanceCents", ToCents(row.Balance));
            // Optional amounts stay NULL when null instead of becoming zero, and FromNullableCents
            // returns null for them on load, so null and 0 remain distinct.
            AddParam(cmd, "@VestedBalanceCents", ToNullableCents(row.VestedBalance));
            AddParam(cmd, "@LoanOutstandingCents", ToNullableCents(row.LoanOutstanding));
            AddParam(cmd, "@Source", row.Source ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes categories in list order. The nullable ParentCategoryId is stored as NULL when absent
    /// and loads back as null.
    /// </summary>
    private static void InsertCategories(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Category> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO categories (category_id, name, parent_category_id, is_income, color, icon, notes)
                VALUES (@CategoryId, @Name, @ParentCategoryId, @IsIncome, @Color, @Icon, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@CategoryId", row.CategoryId);
            AddParam(cmd, "@Name", row.Name ?? "");
            AddParam(cmd, "@ParentCategoryId", row.ParentCategoryId);
            AddParam(cmd, "@IsIncome", row.IsIncome ? 1 : 0);
            AddParam(cmd, "@Color", row.Color ?? "");
            AddParam(cmd, "@Icon", row.Icon ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes one ledger row per transaction. An unset date becomes an empty string, the amount
    /// becomes cents, and a missing category id becomes NULL.
    /// </summary>
    private static void InsertTransactions(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<LedgerTransaction> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO ledger_transactions (
                    transaction_id, tx_date, account_id, account_name, amount_cents, description, payee,
                    category_id, subcategory, tags, transfer_group_id, source, notes, excluded_from_budget, category_source,
                    source_row_identity, report_exclusion_override)
                VALUES (
                    @TransactionId, @Date, @AccountId, @AccountName, @AmountCents, @Description, @Payee,
                    @CategoryId, @Subcategory, @Tags, @TransferGroupId, @Source, @Notes, @ExcludedFromBudget, @CategorySource,
                    @SourceRowIdentity, @ReportExclusionOverride);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@TransactionId", row.TransactionId);
            AddParam(cmd, "@Date", ToIsoDate(row.Date) ?? "");
            AddParam(cmd, "@AccountId", row.AccountId);
            AddParam(cmd, "@AccountName", row.AccountName ?? "");
            AddParam(cmd, "@AmountCents", ToCents(row.Amount));
            AddParam(cmd, "@Description", row.Description ?? "");
            AddParam(cmd, "@Payee", row.Payee ?? "");
            AddParam(cmd, "@CategoryId", row.CategoryId);
            AddParam(cmd, "@Subcategory", row.Subcategory ?? "");
            AddParam(cmd, "@Tags", row.Tags ?? "");
            AddParam(cmd, "@TransferGroupId", row.TransferGroupId ?? "");
            AddParam(cmd, "@Source", row.Source ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            AddParam(cmd, "@ExcludedFromBudget", row.ExcludedFromBudget ? 1 : 0);
            AddParam(cmd, "@CategorySource", row.CategorySource ?? "");
            // A null SourceRowIdentity is stored as an empty string. LoadTransactions turns an
            // empty value back into null, so both null and an empty-string input come back as
            // null.
            AddParam(cmd, "@SourceRowIdentity", row.SourceRowIdentity ?? "");
            // Keeps three states: true as 1, false as 0, and no override as NULL. On load, a
            // stored override decides ExcludedFromBudget ahead of the excluded_from_budget column.
            AddParam(cmd, "@ReportExclusionOverride", row.ReportExclusionOverride.HasValue ? (row.ReportExclusionOverride.Value ? 1 : 0) : null);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes splits flat, each with its transaction_id. The transactions inserted earlier in the
    /// same transaction provide the rows those ids refer to.
    /// </summary>
    private static void InsertTransactionSplits(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<TransactionSplit> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO transaction_splits (split_id, transaction_id, category_id, amount_cents, notes, created_at, is_business)
                VALUES (@SplitId, @TransactionId, @CategoryId, @AmountCents, @Notes, @CreatedAt, @IsBusiness);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@SplitId", row.SplitId);
            AddParam(cmd, "@TransactionId", row.TransactionId);
            AddParam(cmd, "@CategoryId", row.CategoryId);
            AddParam(cmd, "@AmountCents", ToCents(row.Amount));
            AddParam(cmd, "@Notes", row.Notes ?? "");
            // ToIsoDate keeps only the date part of CreatedAt, so any time of day is not stored. A
            // default CreatedAt becomes NULL and loads back as DateTime.MinValue.
            AddParam(cmd, "@CreatedAt", ToIsoDate(row.CreatedAt));
            AddParam(cmd, "@IsBusiness", row.IsBusiness ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Skips rows whose payee pattern is blank, so a reload can hold fewer overrides than the input
    /// had. Patterns are stored trimmed, so "  abc " comes back as "abc".
    /// </summary>
    private static void InsertTransactionOverrides(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<TransactionOverride> rows)
    {
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.PayeeContains))
            {
                continue;
            }

            const string sql = """
                INSERT INTO transaction_overrides (payee_contains, override_usage, notes)
                VALUES (@PayeeContains, @OverrideUsage, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            // The blank check above guarantees PayeeContains is non-null before Trim runs on it.
            AddParam(cmd, "@PayeeContains", row.PayeeContains.Trim());
            AddParam(cmd, "@OverrideUsage", row.OverrideUsage ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Each loan is written with only account_id as its key. The loader also orders loans by
    /// account_id, since no separate loan id column is written.
    /// </summary>
    private static void InsertLoans(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Loan> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO loans (
                    account_id, loan_type, original_principal_cents, apr, origination_date, maturity_date,
                    monthly_payment_cents, escrow_monthly_cents, next_payment_date, collateral, notes)
                VALUES (
                    @AccountId, @LoanType, @OriginalPrincipalCents, @Apr, @OriginationDate, @MaturityDate,
                    @MonthlyPaymentCents, @EscrowMonthlyCents, @NextPaymentDate, @Collateral, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@AccountId", row.AccountId);
            AddParam(cmd, "@LoanType", row.LoanType ?? "");
            AddParam(cmd, "@OriginalPrincipalCents", ToCents(row.OriginalPrincipal));
            // Apr is stored as decimal text rather than cents, keeping its full scale: 6.125m is
            // written as 6.125 and parses back to the same value.
            AddParam(cmd, "@Apr", DecimalText(row.Apr));
            // All three loan dates are optional. A null or default value is stored as NULL, and
            // NullableDateValue maps it back to null on load.
            AddParam(cmd, "@OriginationDate", ToIsoDate(row.OriginationDate));
            AddParam(cmd, "@MaturityDate", ToIsoDate(row.MaturityDate));
            AddParam(cmd, "@MonthlyPaymentCents", ToCents(row.MonthlyPayment));
            AddParam(cmd, "@EscrowMonthlyCents", ToNullableCents(row.EscrowMonthly));
            AddParam(cmd, "@NextPaymentDate", ToIsoDate(row.NextPaymentDate));
            AddParam(cmd, "@Collateral", row.Collateral ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes holdings with their account_id. Quantity is kept as decimal text and the cost basis
    /// as cents.
    /// </summary>
    private static void InsertHoldings(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Holding> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO holdings (
                    holding_id, account_id, symbol, name, quantity, cost_basis_total_cents,
                    as_of_date, notes, asset_class)
                VALUES (
                    @HoldingId, @AccountId, @Symbol, @Name, @Quantity, @CostBasisTotalCents,
                    @AsOfDate, @Notes, @AssetClass);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@HoldingId", row.HoldingId);
            AddParam(cmd, "@AccountId", row.AccountId);
            // A symbol is trimmed and upper-cased, so " abc " is stored as ABC. A null symbol
            // becomes an empty string and the row is still inserted, unlike InsertPrices, which
            // skips blank symbols.
            AddParam(cmd, "@Symbol", (row.Symbol ?? "").Trim().ToUpperInvariant());
            AddParam(cmd, "@Name", row.Name ?? "");
            // DecimalText keeps fractional quantities exactly as text and drops trailing zeros, so
            // 10.50m is stored as 10.5.
            AddParam(cmd, "@Quantity", DecimalText(row.Quantity));
            AddParam(cmd, "@CostBasisTotalCents", ToCents(row.CostBasisTotal));
            AddParam(cmd, "@AsOfDate", ToIsoDate(row.AsOfDate));
            AddParam(cmd, "@Notes", row.Notes ?? "");
            AddParam(cmd, "@AssetClass", row.AssetClass ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes lots flat with their holding_id. The holdings inserted just before, in the same
    /// transaction, provide the ids the lots point to.
    /// </summary>
    private static void InsertHoldingLots(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<HoldingLot> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO holding_lots (lot_id, holding_id, quantity, cost_basis_total_cents, purchase_date, notes)
                VALUES (@LotId, @HoldingId, @Quantity, @CostBasisTotalCents, @PurchaseDate, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@LotId", row.LotId);
            AddParam(cmd, "@HoldingId", row.HoldingId);
            AddParam(cmd, "@Quantity", DecimalText(row.Quantity));
            AddParam(cmd, "@CostBasisTotalCents", ToCents(row.CostBasisTotal));
            AddParam(cmd, "@PurchaseDate", ToIsoDate(row.PurchaseDate));
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes one price row per symbol entry, with the price as decimal text and LastUpdated as a
    /// full timestamp.
    /// </summary>
    private static void InsertPrices(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<SecurityPrice> rows)
    {
        foreach (var row in rows)
        {
            // A price with a blank symbol is skipped entirely, so it does not appear after a
            // reload.
            if (string.IsNullOrWhiteSpace(row.Symbol))
            {
                continue;
            }

            const string sql = """
                INSERT INTO prices (symbol, price, last_updated, source)
                VALUES (@Symbol, @Price, @LastUpdated, @Source);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            // Trimming and upper-casing here put price symbols in the same form that
            // InsertHoldings writes.
            AddParam(cmd, "@Symbol", row.Symbol.Trim().ToUpperInvariant());
            AddParam(cmd, "@Price", DecimalText(row.Price));
            // Unlike the date-only columns, LastUpdated keeps its time of day in the round-trip
            // "o" format. A default value is stored as NULL.
            AddParam(cmd, "@LastUpdated", ToIsoDateTime(row.LastUpdated));
            AddParam(cmd, "@Source", row.Source ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes free-form key/value text rows. Keys are trimmed and blank keys are skipped, while
    /// values and notes are stored as given, with null turned into an empty string.
    /// </summary>
    private static void InsertRetirementInputs(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<PersonalKeyValueRow> rows)
    {
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Key))
            {
                continue;
            }

            const string sql = """
                INSERT INTO retirement_inputs ([key], value, notes)
                VALUES (@Key, @Value, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@Key", row.Key.Trim());
            AddParam(cmd, "@Value", row.Value ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes grants with their account_id, a normalized ticker, the grant type as text, and share
    /// counts and prices as decimal text.
    /// </summary>
    private static void InsertEquityGrants(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<EquityGrant> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO equity_grants (
                    grant_id, account_id, ticker, grant_type, grant_date, total_shares,
                    strike_price, fmv_at_grant, employer, award_code, notes)
                VALUES (
                    @GrantId, @AccountId, @Ticker, @GrantType, @GrantDate, @TotalShares,
                    @StrikePrice, @FmvAtGrant, @Employer, @AwardCode, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@GrantId", row.GrantId);
            AddParam(cmd, "@AccountId", row.AccountId);
            // Tickers get the same trim and upper-case as holding symbols, and a null ticker is
            // stored as an empty string.
            AddParam(cmd, "@Ticker", (row.Ticker ?? "").Trim().ToUpperInvariant());
            // Stores the enum member name from ToString. GrantTypeValue parses that name back on
            // load, and any name it does not recognise falls back to Rsu.
            AddParam(cmd, "@GrantType", row.GrantType.ToString());
            AddParam(cmd, "@GrantDate", ToIsoDate(row.GrantDate));
            AddParam(cmd, "@TotalShares", DecimalText(row.TotalShares));
            // StrikePrice and FmvAtGrant are optional. Null is written as SQL NULL, and
            // NullableDecimalValue returns null for it on load.
            AddParam(cmd, "@StrikePrice", NullableDecimalText(row.StrikePrice));
            AddParam(cmd, "@FmvAtGrant", NullableDecimalText(row.FmvAtGrant));
            AddParam(cmd, "@Employer", row.Employer ?? "");
            AddParam(cmd, "@AwardCode", row.AwardCode ?? "");
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes vests flat with their grant_id, after the grants they point to have been inserted in
    /// this transaction.
    /// </summary>
    private static void InsertEquityVests(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<EquityVest> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO equity_vests (
                    vest_id, grant_id, vest_date, shares, fmv_at_vest, shares_withheld, notes)
                VALUES (
                    @VestId, @GrantId, @VestDate, @Shares, @FmvAtVest, @SharesWithheld, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@VestId", row.VestId);
            AddParam(cmd, "@GrantId", row.GrantId);
            AddParam(cmd, "@VestDate", ToIsoDate(row.VestDate));
            AddParam(cmd, "@Shares", DecimalText(row.Shares));
            AddParam(cmd, "@FmvAtVest", NullableDecimalText(row.FmvAtVest));
            // Shares and SharesWithheld are required decimals written as text. Only FmvAtVest may
            // be stored as NULL.
            AddParam(cmd, "@SharesWithheld", DecimalText(row.SharesWithheld));
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes sales with grant_id plus a ticker of their own, after the grants have been inserted.
    /// </summary>
    private static void InsertEquitySales(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<EquitySale> rows)
    {
        foreach (var row in rows)
        {
            const string sql = """
                INSERT INTO equity_sales (
                    sale_id, grant_id, ticker, sale_date, shares, price_per_share, notes)
                VALUES (
                    @SaleId, @GrantId, @Ticker, @SaleDate, @Shares, @PricePerShare, @Notes);
                """;

            using var cmd = CreateCommand(connection, sql, tx);
            AddParam(cmd, "@SaleId", row.SaleId);
            AddParam(cmd, "@GrantId", row.GrantId);
            // The ticker is normalized exactly like grant tickers: trimmed, upper-cased, and an
            // empty string when null.
            AddParam(cmd, "@Ticker", (row.Ticker ?? "").Trim().ToUpperInvariant());
            AddParam(cmd, "@SaleDate", ToIsoDate(row.SaleDate));
            AddParam(cmd, "@Shares", DecimalText(row.Shares));
            AddParam(cmd, "@PricePerShare", DecimalText(row.PricePerShare));
            AddParam(cmd, "@Notes", row.Notes ?? "");
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads all accounts ordered by account_id in two passes. The reader loop copies raw column
    /// values into AccountRow, keeping NULL as null, or as 0 for non-nullable int fields. The
    /// projection below then fills the Account model with defaults.
    /// </summary>
    private static IReadOnlyList<Account> LoadAccounts(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                account_id AS AccountId,
                account_name AS AccountName,
                institution AS Institution,
                account_type AS AccountType,
                account_subtype AS AccountSubtype,
                owner AS Owner,
                last4 AS Last4,
                apy AS Apy,
                opened_date AS OpenedDate,
                notes AS Notes,
                closed AS Closed,
                linked_partner_id AS LinkedPartnerId
            FROM accounts
            ORDER BY account_id;
            """;

        var rows = new List<AccountRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Each field finds its column through the alias given in the SELECT. An alias and the
            // name passed to GetOrdinal must therefore change together, or the read fails when the
            // row is processed.
            rows.Add(new AccountRow
            {
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? 0 : reader.GetInt32(reader.GetOrdinal("AccountId")),
                AccountName = reader.IsDBNull(reader.GetOrdinal("AccountName")) ? null : reader.GetString(reader.GetOrdinal("AccountName")),
                Institution = reader.IsDBNull(reader.GetOrdinal("Institution")) ? null : reader.GetString(reader.GetOrdinal("Institution")),
                AccountType = reader.IsDBNull(reader.GetOrdinal("AccountType")) ? null : reader.GetString(reader.GetOrdinal("AccountType")),
                AccountSubtype = reader.IsDBNull(reader.GetOrdinal("AccountSubtype")) ? null : reader.GetString(reader.GetOrdinal("AccountSubtype")),
                Owner = reader.IsDBNull(reader.GetOrdinal("Owner")) ? null : reader.GetString(reader.GetOrdinal("Owner")),
                Last4 = reader.IsDBNull(reader.GetOrdinal("Last4")) ? null : reader.GetString(reader.GetOrdinal("Last4")),
                Apy = reader.IsDBNull(reader.GetOrdinal("Apy")) ? null : reader.GetString(reader.GetOrdinal("Apy")),
                OpenedDate = reader.IsDBNull(reader.GetOrdinal("OpenedDate")) ? null : reader.GetString(reader.GetOrdinal("OpenedDate")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes")),
                Closed = reader.IsDBNull(reader.GetOrdinal("Closed")) ? 0 : reader.GetInt32(reader.GetOrdinal("Closed")),
                LinkedPartnerId = reader.IsDBNull(reader.GetOrdinal("LinkedPartnerId")) ? null : reader.GetInt32(reader.GetOrdinal("LinkedPartnerId"))
            });
        }

        // Null text becomes an empty string here. Closed is true for any non-zero value, and a
        // blank OpenedDate stays null rather than becoming DateTime.MinValue.
        return rows.Select(r => new Account
        {
            AccountId = r.AccountId,
            AccountName = r.AccountName ?? "",
            Institution = r.Institution ?? "",
            AccountType = r.AccountType ?? "",
            AccountSubtype = r.AccountSubtype ?? "",
            Owner = r.Owner ?? "",
            Last4 = r.Last4 ?? "",
            Apy = r.Apy ?? "",
            OpenedDate = NullableDateValue(r.OpenedDate),
            Notes = r.Notes ?? "",
            Closed = r.Closed != 0,
            LinkedPartnerId = r.LinkedPartnerId
        }).ToList();
    }

    /// <summary>
    /// Reads every balance row. The ordering puts balance_id first, so account_id and as_of_date
    /// only decide the order among rows that share a balance id.
    /// </summary>
    private static IReadOnlyList<AccountBalance> LoadAccountBalances(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                balance_id AS BalanceId,
                account_id AS AccountId,
                as_of_date AS AsOfDate,
                balance_cents AS BalanceCents,
                vested_balance_cents AS VestedBalanceCents,
                loan_outstanding_cents AS LoanOutstandingCents,
                source AS Source,
                notes AS Notes
            FROM account_balances
            ORDER BY balance_id, account_id, as_of_date;
            """;

        var rows = new List<AccountBalanceRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new AccountBalanceRow
            {
                BalanceId = reader.IsDBNull(reader.GetOrdinal("BalanceId")) ? 0 : reader.GetInt32(reader.GetOrdinal("BalanceId")),
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? 0 : reader.GetInt32(reader.GetOrdinal("AccountId")),
                AsOfDate = reader.IsDBNull(reader.GetOrdinal("AsOfDate")) ? null : reader.GetString(reader.GetOrdinal("AsOfDate")),
                BalanceCents = reader.IsDBNull(reader.GetOrdinal("BalanceCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("BalanceCents")),
                VestedBalanceCents = reader.IsDBNull(reader.GetOrdinal("VestedBalanceCents")) ? null : reader.GetInt64(reader.GetOrdinal("VestedBalanceCents")),
                LoanOutstandingCents = reader.IsDBNull(reader.GetOrdinal("LoanOutstandingCents")) ? null : reader.GetInt64(reader.GetOrdinal("LoanOutstandingCents")),
                Source = reader.IsDBNull(reader.GetOrdinal("Source")) ? null : reader.GetString(reader.GetOrdinal("Source")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        // Cents are divided back by 100, so 123457 becomes 1234.57. A NULL balance_cents was
        // already read as 0 and becomes 0m, while the two optional amounts stay null.
        return rows.Select(r => new AccountBalance
        {
            BalanceId = r.BalanceId,
            AccountId = r.AccountId,
            AsOfDate = DateValue(r.AsOfDate),
            Balance = FromCents(r.BalanceCents),
            VestedBalance = FromNullableCents(r.VestedBalanceCents),
            LoanOutstanding = FromNullableCents(r.LoanOutstandingCents),
            Source = r.Source ?? "",
            Notes = r.Notes ?? ""
        }).ToList();
    }

    /// <summary>
    /// Reads all categories ordered by category_id, keeping a NULL parent id as null.
    /// </summary>
    private static IReadOnlyList<Category> LoadCategories(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                category_id AS CategoryId,
                name AS Name,
                parent_category_id AS ParentCategoryId,
                is_income AS IsIncome,
                color AS Color,
                icon AS Icon,
                notes AS Notes
            FROM categories
            ORDER BY category_id;
            """;

        var rows = new List<CategoryRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new CategoryRow
            {
                CategoryId = reader.IsDBNull(reader.GetOrdinal("CategoryId")) ? 0 : reader.GetInt32(reader.GetOrdinal("CategoryId")),
                Name = reader.IsDBNull(reader.GetOrdinal("Name")) ? null : reader.GetString(reader.GetOrdinal("Name")),
                ParentCategoryId = reader.IsDBNull(reader.GetOrdinal("ParentCategoryId")) ? null : reader.GetInt32(reader.GetOrdinal("ParentCategoryId")),
                IsIncome = reader.IsDBNull(reader.GetOrdinal("IsIncome")) ? 0 : reader.GetInt32(reader.GetOrdinal("IsIncome")),
                Color = reader.IsDBNull(reader.GetOrdinal("Color")) ? null : reader.GetString(reader.GetOrdinal("Color")),
                Icon = reader.IsDBNull(reader.GetOrdinal("Icon")) ? null : reader.GetString(reader.GetOrdinal("Icon")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        // IsIncome is true for any non-zero stored value, and null text fields become empty
        // strings.
        return rows.Select(r => new Category
        {
            CategoryId = r.CategoryId,
            Name = r.Name ?? "",
            ParentCategoryId = r.ParentCategoryId,
            IsIncome = r.IsIncome != 0,
            Color = r.Color ?? "",
            Icon = r.Icon ?? "",
            Notes = r.Notes ?? ""
        }).ToList();
    }

    /// <summary>
    /// Reads all ledger transactions ordered by transaction_id. The raw exclusion column and the
    /// override column are both kept so the projection can combine them.
    /// </summary>
    private static IReadOnlyList<LedgerTransaction> LoadTransactions(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                transaction_id AS TransactionId,
                tx_date AS Date,
                account_id AS AccountId,
                account_name AS AccountName,
                amount_cents AS AmountCents,
                description AS Description,
                payee AS Payee,
                category_id AS CategoryId,
                subcategory AS Subcategory,
                tags AS Tags,
                transfer_group_id AS TransferGroupId,
                source AS Source,
                notes AS Notes,
                excluded_from_budget AS ExcludedFromBudget,
                category_source AS CategorySource,
                source_row_identity AS SourceRowIdentity,
                report_exclusion_override AS ReportExclusionOverride
            FROM ledger_transactions
            ORDER BY transaction_id;
            """;

        var rows = new List<TransactionRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new TransactionRow
            {
                TransactionId = reader.IsDBNull(reader.GetOrdinal("TransactionId")) ? 0 : reader.GetInt32(reader.GetOrdinal("TransactionId")),
                Date = reader.IsDBNull(reader.GetOrdinal("Date")) ? null : reader.GetString(reader.GetOrdinal("Date")),
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? 0 : reader.GetInt32(reader.GetOrdinal("AccountId")),
                AccountName = reader.IsDBNull(reader.GetOrdinal("AccountName")) ? null : reader.GetString(reader.GetOrdinal("AccountName")),
                AmountCents = reader.IsDBNull(reader.GetOrdinal("AmountCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("AmountCents")),
                Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? null : reader.GetString(reader.GetOrdinal("Description")),
                Payee = reader.IsDBNull(reader.GetOrdinal("Payee")) ? null : reader.GetString(reader.GetOrdinal("Payee")),
                CategoryId = reader.IsDBNull(reader.GetOrdinal("CategoryId")) ? null : reader.GetInt32(reader.GetOrdinal("CategoryId")),
                Subcategory = reader.IsDBNull(reader.GetOrdinal("Subcategory")) ? null : reader.GetString(reader.GetOrdinal("Subcategory")),
                Tags = reader.IsDBNull(reader.GetOrdinal("Tags")) ? null : reader.GetString(reader.GetOrdinal("Tags")),
                TransferGroupId = reader.IsDBNull(reader.GetOrdinal("TransferGroupId")) ? null : reader.GetString(reader.GetOrdinal("TransferGroupId")),
                Source = reader.IsDBNull(reader.GetOrdinal("Source")) ? null : reader.GetString(reader.GetOrdinal("Source")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes")),
                ExcludedFromBudget = reader.IsDBNull(reader.GetOrdinal("ExcludedFromBudget")) ? 0 : reader.GetInt32(reader.GetOrdinal("ExcludedFromBudget")),
                CategorySource = reader.IsDBNull(reader.GetOrdinal("CategorySource")) ? null : reader.GetString(reader.GetOrdinal("CategorySource")),
                SourceRowIdentity = reader.IsDBNull(reader.GetOrdinal("SourceRowIdentity")) ? null : reader.GetString(reader.GetOrdinal("SourceRowIdentity")),
                ReportExclusionOverride = reader.IsDBNull(reader.GetOrdinal("ReportExclusionOverride")) ? null : reader.GetInt32(reader.GetOrdinal("ReportExclusionOverride"))
            });
        }

        // A NULL account id or amount reads as 0, and a NULL category id stays null.
        // ExcludedFromBudget takes the stored override when there is one: excluded_from_budget 1
        // with override 0 loads as false, and with override NULL it loads as true.
        // ReportExclusionOverride is null, true or false as stored, and an empty SourceRowIdentity
        // becomes null.
        return rows.Select(r => new LedgerTransaction
        {
            TransactionId = r.TransactionId,
            Date = DateValue(r.Date),
            AccountId = r.AccountId,
            AccountName = r.AccountName ?? "",
            Amount = FromCents(r.AmountCents),
            Description = r.Description ?? "",
            Payee = r.Payee ?? "",
            CategoryId = r.CategoryId,
            Subcategory = r.Subcategory ?? "",
            Tags = r.Tags ?? "",
            TransferGroupId = r.TransferGroupId ?? "",
            Source = r.Source ?? "",
            Notes = r.Notes ?? "",
            ExcludedFromBudget = (r.ReportExclusionOverride ?? r.ExcludedFromBudget) != 0,
            ReportExclusionOverride = r.ReportExclusionOverride is null ? null : r.ReportExclusionOverride.Value != 0,
            CategorySource = r.CategorySource ?? "",
            SourceRowIdentity = string.IsNullOrEmpty(r.SourceRowIdentity) ? null : r.SourceRowIdentity
        }).ToList();
    }

    /// <summary>
    /// Splits are sorted by transaction_id and then split_id, so all splits of one transaction sit
    /// next to each other in the list.
    /// </summary>
    private static IReadOnlyList<TransactionSplit> LoadTransactionSplits(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                split_id AS SplitId,
                transaction_id AS TransactionId,
                category_id AS CategoryId,
                amount_cents AS AmountCents,
                notes AS Notes,
                created_at AS CreatedAt,
                is_business AS IsBusiness
            FROM transaction_splits
            ORDER BY transaction_id, split_id;
            """;

        var rows = new List<TransactionSplitRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // IsBusiness is the only flag converted to bool inside the reader loop. Any non-zero
            // value reads as true and NULL reads as false.
            rows.Add(new TransactionSplitRow
            {
                SplitId = reader.IsDBNull(reader.GetOrdinal("SplitId")) ? 0 : reader.GetInt32(reader.GetOrdinal("SplitId")),
                TransactionId = reader.IsDBNull(reader.GetOrdinal("TransactionId")) ? 0 : reader.GetInt32(reader.GetOrdinal("TransactionId")),
                CategoryId = reader.IsDBNull(reader.GetOrdinal("CategoryId")) ? 0 : reader.GetInt32(reader.GetOrdinal("CategoryId")),
                AmountCents = reader.IsDBNull(reader.GetOrdinal("AmountCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("AmountCents")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes")),
                CreatedAt = reader.IsDBNull(reader.GetOrdinal("CreatedAt")) ? null : reader.GetString(reader.GetOrdinal("CreatedAt")),
                IsBusiness = reader.IsDBNull(reader.GetOrdinal("IsBusiness")) ? false : reader.GetInt64(reader.GetOrdinal("IsBusiness")) != 0
            });
        }

        // A NULL category id was read as 0, and a NULL or unparseable CreatedAt becomes
        // DateTime.MinValue.
        return rows.Select(r => new TransactionSplit
        {
            SplitId = r.SplitId,
            TransactionId = r.TransactionId,
            CategoryId = r.CategoryId,
            Amount = FromCents(r.AmountCents),
            Notes = r.Notes ?? "",
            CreatedAt = DateValue(r.CreatedAt),
            IsBusiness = r.IsBusiness
        }).ToList();
    }

    /// <summary>
    /// Overrides come back sorted by pattern under COLLATE NOCASE, which in SQLite folds only ASCII
    /// letters.
    /// </summary>
    private static IReadOnlyList<TransactionOverride> LoadTransactionOverrides(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                payee_contains AS PayeeContains,
                override_usage AS OverrideUsage,
                notes AS Notes
            FROM transaction_overrides
            ORDER BY payee_contains COLLATE NOCASE;
            """;

        var rows = new List<TransactionOverride>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // No projection pass runs for overrides, so NULL columns stay null in the returned
            // objects instead of becoming empty strings.
            rows.Add(new TransactionOverride
            {
                PayeeContains = reader.IsDBNull(reader.GetOrdinal("PayeeContains")) ? null : reader.GetString(reader.GetOrdinal("PayeeContains")),
                OverrideUsage = reader.IsDBNull(reader.GetOrdinal("OverrideUsage")) ? null : reader.GetString(reader.GetOrdinal("OverrideUsage")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        return rows;
    }

    /// <summary>
    /// Reads all loans ordered by account_id. Money columns are in cents and Apr is decimal text.
    /// </summary>
    private static IReadOnlyList<Loan> LoadLoans(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                account_id AS AccountId,
                loan_type AS LoanType,
                original_principal_cents AS OriginalPrincipalCents,
                apr AS Apr,
                origination_date AS OriginationDate,
                maturity_date AS MaturityDate,
                monthly_payment_cents AS MonthlyPaymentCents,
                escrow_monthly_cents AS EscrowMonthlyCents,
                next_payment_date AS NextPaymentDate,
                collateral AS Collateral,
                notes AS Notes
            FROM loans
            ORDER BY account_id;
            """;

        var rows = new List<LoanRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new LoanRow
            {
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? 0 : reader.GetInt32(reader.GetOrdinal("AccountId")),
                LoanType = reader.IsDBNull(reader.GetOrdinal("LoanType")) ? null : reader.GetString(reader.GetOrdinal("LoanType")),
                OriginalPrincipalCents = reader.IsDBNull(reader.GetOrdinal("OriginalPrincipalCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("OriginalPrincipalCents")),
                Apr = reader.IsDBNull(reader.GetOrdinal("Apr")) ? null : reader.GetString(reader.GetOrdinal("Apr")),
                OriginationDate = reader.IsDBNull(reader.GetOrdinal("OriginationDate")) ? null : reader.GetString(reader.GetOrdinal("OriginationDate")),
                MaturityDate = reader.IsDBNull(reader.GetOrdinal("MaturityDate")) ? null : reader.GetString(reader.GetOrdinal("MaturityDate")),
                MonthlyPaymentCents = reader.IsDBNull(reader.GetOrdinal("MonthlyPaymentCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("MonthlyPaymentCents")),
                EscrowMonthlyCents = reader.IsDBNull(reader.GetOrdinal("EscrowMonthlyCents")) ? null : reader.GetInt64(reader.GetOrdinal("EscrowMonthlyCents")),
                NextPaymentDate = reader.IsDBNull(reader.GetOrdinal("NextPaymentDate")) ? null : reader.GetString(reader.GetOrdinal("NextPaymentDate")),
                Collateral = reader.IsDBNull(reader.GetOrdinal("Collateral")) ? null : reader.GetString(reader.GetOrdinal("Collateral")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        // Apr text that cannot be parsed becomes 0m through DecimalValue, while blank loan dates
        // become null rather than DateTime.MinValue.
        return rows.Select(r => new Loan
        {
            AccountId = r.AccountId,
            LoanType = r.LoanType ?? "",
            OriginalPrincipal = FromCents(r.OriginalPrincipalCents),
            Apr = DecimalValue(r.Apr),
            OriginationDate = NullableDateValue(r.OriginationDate),
            MaturityDate = NullableDateValue(r.MaturityDate),
            MonthlyPayment = FromCents(r.MonthlyPaymentCents),
            EscrowMonthly = FromNullableCents(r.EscrowMonthlyCents),
            NextPaymentDate = NullableDateValue(r.NextPaymentDate),
            Collateral = r.Collateral ?? "",
            Notes = r.Notes ?? ""
        }).ToList();
    }

    /// <summary>
    /// Reads all holdings ordered by holding_id.
    /// </summary>
    private static IReadOnlyList<Holding> LoadHoldings(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                holding_id AS HoldingId,
                account_id AS AccountId,
                symbol AS Symbol,
                name AS Name,
                quantity AS Quantity,
                cost_basis_total_cents AS CostBasisTotalCents,
                as_of_date AS AsOfDate,
                notes AS Notes,
                asset_class AS AssetClass
            FROM holdings
            ORDER BY holding_id;
            """;

        var rows = new List<HoldingRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new HoldingRow
            {
                HoldingId = reader.IsDBNull(reader.GetOrdinal("HoldingId")) ? 0 : reader.GetInt32(reader.GetOrdinal("HoldingId")),
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? 0 : reader.GetInt32(reader.GetOrdinal("AccountId")),
                Symbol = reader.IsDBNull(reader.GetOrdinal("Symbol")) ? null : reader.GetString(reader.GetOrdinal("Symbol")),
                Name = reader.IsDBNull(reader.GetOrdinal("Name")) ? null : reader.GetString(reader.GetOrdinal("Name")),
                Quantity = reader.IsDBNull(reader.GetOrdinal("Quantity")) ? null : reader.GetString(reader.GetOrdinal("Quantity")),
                CostBasisTotalCents = reader.IsDBNull(reader.GetOrdinal("CostBasisTotalCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("CostBasisTotalCents")),
                AsOfDate = reader.IsDBNull(reader.GetOrdinal("AsOfDate")) ? null : reader.GetString(reader.GetOrdinal("AsOfDate")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes")),
                AssetClass = reader.IsDBNull(reader.GetOrdinal("AssetClass")) ? null : reader.GetString(reader.GetOrdinal("AssetClass"))
            });
        }

        // Symbol is upper-cased again on read but not trimmed. Lots is left empty because lots are
        // returned as their own flat list in the snapshot.
        return rows.Select(r => new Holding
        {
            HoldingId = r.HoldingId,
            AccountId = r.AccountId,
            Symbol = (r.Symbol ?? "").ToUpperInvariant(),
            Name = r.Name ?? "",
            Quantity = DecimalValue(r.Quantity),
            CostBasisTotal = FromCents(r.CostBasisTotalCents),
            AsOfDate = DateValue(r.AsOfDate),
            Notes = r.Notes ?? "",
            AssetClass = r.AssetClass ?? "",
            Lots = []
        }).ToList();
    }

    /// <summary>
    /// Lots are sorted by holding_id and then lot_id, so the lots of one holding are adjacent in
    /// the list.
    /// </summary>
    private static IReadOnlyList<HoldingLot> LoadHoldingLots(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                lot_id AS LotId,
                holding_id AS HoldingId,
                quantity AS Quantity,
                cost_basis_total_cents AS CostBasisTotalCents,
                purchase_date AS PurchaseDate,
                notes AS Notes
            FROM holding_lots
            ORDER BY holding_id, lot_id;
            """;

        var rows = new List<HoldingLotRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new HoldingLotRow
            {
                LotId = reader.IsDBNull(reader.GetOrdinal("LotId")) ? 0 : reader.GetInt32(reader.GetOrdinal("LotId")),
                HoldingId = reader.IsDBNull(reader.GetOrdinal("HoldingId")) ? 0 : reader.GetInt32(reader.GetOrdinal("HoldingId")),
                Quantity = reader.IsDBNull(reader.GetOrdinal("Quantity")) ? null : reader.GetString(reader.GetOrdinal("Quantity")),
                CostBasisTotalCents = reader.IsDBNull(reader.GetOrdinal("CostBasisTotalCents")) ? 0 : reader.GetInt64(reader.GetOrdinal("CostBasisTotalCents")),
                PurchaseDate = reader.IsDBNull(reader.GetOrdinal("PurchaseDate")) ? null : reader.GetString(reader.GetOrdinal("PurchaseDate")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        return rows.Select(r => new HoldingLot
        {
            LotId = r.LotId,
            HoldingId = r.HoldingId,
            Quantity = DecimalValue(r.Quantity),
            CostBasisTotal = FromCents(r.CostBasisTotalCents),
            PurchaseDate = DateValue(r.PurchaseDate),
            Notes = r.Notes ?? ""
        }).ToList();
    }

    /// <summary>
    /// Reads every stored price, sorted by symbol under the same ASCII case folding that the
    /// overrides use.
    /// </summary>
    private static IReadOnlyList<SecurityPrice> LoadPrices(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                symbol AS Symbol,
                price AS Price,
                last_updated AS LastUpdated,
                source AS Source
            FROM prices
            ORDER BY symbol COLLATE NOCASE;
            """;

        var rows = new List<PriceRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PriceRow
            {
                Symbol = reader.IsDBNull(reader.GetOrdinal("Symbol")) ? null : reader.GetString(reader.GetOrdinal("Symbol")),
                Price = reader.IsDBNull(reader.GetOrdinal("Price")) ? null : reader.GetString(reader.GetOrdinal("Price")),
                LastUpdated = reader.IsDBNull(reader.GetOrdinal("LastUpdated")) ? null : reader.GetString(reader.GetOrdinal("LastUpdated")),
                Source = reader.IsDBNull(reader.GetOrdinal("Source")) ? null : reader.GetString(reader.GetOrdinal("Source"))
            });
        }

        // LastUpdated keeps its time of day and the Kind recorded by its suffix. Blank or
        // unparseable text becomes DateTime.MinValue, and an unparseable price becomes 0m.
        return rows.Select(r => new SecurityPrice
        {
            Symbol = (r.Symbol ?? "").ToUpperInvariant(),
            Price = DecimalValue(r.Price),
            LastUpdated = DateTimeValue(r.LastUpdated),
            Source = r.Source ?? ""
        }).ToList();
    }

    /// <summary>
    /// The column name key is bracket-quoted because KEY is an SQLite keyword. Rows are returned
    /// exactly as read, so NULL columns stay null instead of becoming empty strings.
    /// </summary>
    private static IReadOnlyList<PersonalKeyValueRow> LoadRetirementInputs(SqliteConnection connection)
    {
        const string sql = """
            SELECT [key] AS Key, value AS Value, notes AS Notes
            FROM retirement_inputs
            ORDER BY [key] COLLATE NOCASE;
            """;

        var rows = new List<PersonalKeyValueRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PersonalKeyValueRow(
                reader.IsDBNull(reader.GetOrdinal("Key")) ? null : reader.GetString(reader.GetOrdinal("Key")),
                reader.IsDBNull(reader.GetOrdinal("Value")) ? null : reader.GetString(reader.GetOrdinal("Value")),
                reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))));
        }

        return rows;
    }

    /// <summary>
    /// Reads all grants ordered by grant_id. account_id is the one id column here that is read as
    /// nullable.
    /// </summary>
    private static IReadOnlyList<EquityGrant> LoadEquityGrants(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                grant_id AS GrantId,
                account_id AS AccountId,
                ticker AS Ticker,
                grant_type AS GrantType,
                grant_date AS GrantDate,
                total_shares AS TotalShares,
                strike_price AS StrikePrice,
                fmv_at_grant AS FmvAtGrant,
                employer AS Employer,
                award_code AS AwardCode,
                notes AS Notes
            FROM equity_grants
            ORDER BY grant_id;
            """;

        var rows = new List<EquityGrantRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new EquityGrantRow
            {
                GrantId = reader.IsDBNull(reader.GetOrdinal("GrantId")) ? 0 : reader.GetInt32(reader.GetOrdinal("GrantId")),
                AccountId = reader.IsDBNull(reader.GetOrdinal("AccountId")) ? null : reader.GetInt32(reader.GetOrdinal("AccountId")),
                Ticker = reader.IsDBNull(reader.GetOrdinal("Ticker")) ? null : reader.GetString(reader.GetOrdinal("Ticker")),
                GrantType = reader.IsDBNull(reader.GetOrdinal("GrantType")) ? null : reader.GetString(reader.GetOrdinal("GrantType")),
                GrantDate = reader.IsDBNull(reader.GetOrdinal("GrantDate")) ? null : reader.GetString(reader.GetOrdinal("GrantDate")),
                TotalShares = reader.IsDBNull(reader.GetOrdinal("TotalShares")) ? null : reader.GetString(reader.GetOrdinal("TotalShares")),
                StrikePrice = reader.IsDBNull(reader.GetOrdinal("StrikePrice")) ? null : reader.GetString(reader.GetOrdinal("StrikePrice")),
                FmvAtGrant = reader.IsDBNull(reader.GetOrdinal("FmvAtGrant")) ? null : reader.GetString(reader.GetOrdinal("FmvAtGrant")),
                Employer = reader.IsDBNull(reader.GetOrdinal("Employer")) ? null : reader.GetString(reader.GetOrdinal("Employer")),
                AwardCode = reader.IsDBNull(reader.GetOrdinal("AwardCode")) ? null : reader.GetString(reader.GetOrdinal("AwardCode")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        // A NULL account_id becomes 0, and a NULL or unrecognised grant type becomes Rsu. Vests is
        // left empty because vests load as a separate flat list.
        return rows.Select(r => new EquityGrant
        {
            GrantId = r.GrantId,
            AccountId = r.AccountId ?? 0,
            Ticker = (r.Ticker ?? "").ToUpperInvariant(),
            GrantType = GrantTypeValue(r.GrantType),
            GrantDate = DateValue(r.GrantDate),
            TotalShares = DecimalValue(r.TotalShares),
            StrikePrice = NullableDecimalValue(r.StrikePrice),
            FmvAtGrant = NullableDecimalValue(r.FmvAtGrant),
            Employer = r.Employer ?? "",
            AwardCode = r.AwardCode ?? "",
            Notes = r.Notes ?? "",
            Vests = []
        }).ToList();
    }

    /// <summary>
    /// Vests are sorted by grant, then by date text, then by id. Dates are stored as yyyy-MM-dd
    /// text, so text order matches date order.
    /// </summary>
    private static IReadOnlyList<EquityVest> LoadEquityVests(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                vest_id AS VestId,
                grant_id AS GrantId,
                vest_date AS VestDate,
                shares AS Shares,
                fmv_at_vest AS FmvAtVest,
                shares_withheld AS SharesWithheld,
                notes AS Notes
            FROM equity_vests
            ORDER BY grant_id, vest_date, vest_id;
            """;

        var rows = new List<EquityVestRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new EquityVestRow
            {
                VestId = reader.IsDBNull(reader.GetOrdinal("VestId")) ? 0 : reader.GetInt32(reader.GetOrdinal("VestId")),
                GrantId = reader.IsDBNull(reader.GetOrdinal("GrantId")) ? 0 : reader.GetInt32(reader.GetOrdinal("GrantId")),
                VestDate = reader.IsDBNull(reader.GetOrdinal("VestDate")) ? null : reader.GetString(reader.GetOrdinal("VestDate")),
                Shares = reader.IsDBNull(reader.GetOrdinal("Shares")) ? null : reader.GetString(reader.GetOrdinal("Shares")),
                FmvAtVest = reader.IsDBNull(reader.GetOrdinal("FmvAtVest")) ? null : reader.GetString(reader.GetOrdinal("FmvAtVest")),
                SharesWithheld = reader.IsDBNull(reader.GetOrdinal("SharesWithheld")) ? null : reader.GetString(reader.GetOrdinal("SharesWithheld")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        // Missing share counts parse to 0m, a NULL FmvAtVest stays null, and a blank vest date
        // becomes DateTime.MinValue.
        return rows.Select(r => new EquityVest
        {
            VestId = r.VestId,
            GrantId = r.GrantId,
            VestDate = DateValue(r.VestDate),
            Shares = DecimalValue(r.Shares),
            FmvAtVest = NullableDecimalValue(r.FmvAtVest),
            SharesWithheld = DecimalValue(r.SharesWithheld),
            Notes = r.Notes ?? ""
        }).ToList();
    }

    /// <summary>
    /// Reads all sales ordered by sale_id, independent of grant order.
    /// </summary>
    private static IReadOnlyList<EquitySale> LoadEquitySales(SqliteConnection connection)
    {
        const string sql = """
            SELECT
                sale_id AS SaleId,
                grant_id AS GrantId,
                ticker AS Ticker,
                sale_date AS SaleDate,
                shares AS Shares,
                price_per_share AS PricePerShare,
                notes AS Notes
            FROM equity_sales
            ORDER BY sale_id;
            """;

        var rows = new List<EquitySaleRow>();
        using var cmd = CreateCommand(connection, sql);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new EquitySaleRow
            {
                SaleId = reader.IsDBNull(reader.GetOrdinal("SaleId")) ? 0 : reader.GetInt32(reader.GetOrdinal("SaleId")),
                GrantId = reader.IsDBNull(reader.GetOrdinal("GrantId")) ? 0 : reader.GetInt32(reader.GetOrdinal("GrantId")),
                Ticker = reader.IsDBNull(reader.GetOrdinal("Ticker")) ? null : reader.GetString(reader.GetOrdinal("Ticker")),
                SaleDate = reader.IsDBNull(reader.GetOrdinal("SaleDate")) ? null : reader.GetString(reader.GetOrdinal("SaleDate")),
                Shares = reader.IsDBNull(reader.GetOrdinal("Shares")) ? null : reader.GetString(reader.GetOrdinal("Shares")),
                PricePerShare = reader.IsDBNull(reader.GetOrdinal("PricePerShare")) ? null : reader.GetString(reader.GetOrdinal("PricePerShare")),
                Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? null : reader.GetString(reader.GetOrdinal("Notes"))
            });
        }

        // The ticker is upper-cased on read, and both share count and price per share fall back to
        // 0m when the stored text cannot be parsed.
        return rows.Select(r => new EquitySale
        {
            SaleId = r.SaleId,
            GrantId = r.GrantId,
            Ticker = (r.Ticker ?? "").ToUpperInvariant(),
            SaleDate = DateValue(r.SaleDate),
            Shares = DecimalValue(r.Shares),
            PricePerShare = DecimalValue(r.PricePerShare),
            Notes = r.Notes ?? ""
        }).ToList();
    }

    /// <summary>
    /// The custom format prints up to 28 fractional digits, the most a decimal can carry, and drops
    /// trailing zeros: 1.500m gives 1.5, 100m gives 100, and -0.25m gives -0.25. The invariant
    /// culture fixes the separator as a period whatever the machine locale is.
    /// </summary>
    private static string DecimalText(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps null to null and sends any value through DecimalText.
    /// </summary>
    private static string? NullableDecimalText(decimal? value) => value.HasValue ? DecimalText(value.Value) : null;

    /// <summary>
    /// Parses with NumberStyles.Any under the invariant culture, which also accepts surrounding
    /// spaces, thousands commas and exponents: "1,234.5" gives 1234.5 and "1e2" gives 100. Null,
    /// empty or unparseable text yields 0m instead of throwing.
    /// </summary>
    private static decimal DecimalValue(string? value)
        => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;

    /// <summary>
    /// Blank text maps to null, but non-blank text that fails to parse still maps to 0m through
    /// DecimalValue.
    /// </summary>
    private static decimal? NullableDecimalValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : DecimalValue(value);

    /// <summary>
    /// Matches the trimmed text against member names, ignoring case. Null, empty or unmatched text
    /// falls back to Rsu. Enum.TryParse also accepts a numeric string and returns that value even
    /// when no member defines it.
    /// </summary>
    private static EquityGrantType GrantTypeValue(string? value) =>
        Enum.TryParse<EquityGrantType>((value ?? "").Trim(), ignoreCase: true, out var parsed)
            ? parsed
            : EquityGrantType.Rsu;

    /// <summary>
    /// Scales to cents and rounds halves away from zero: 12.345m becomes 1234.5 and rounds to 1235,
    /// and -12.345m rounds to -1235. The cast to long throws OverflowException if the scaled value
    /// falls outside the long range.
    /// </summary>
    private static long ToCents(decimal value) => (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);

    private static long? ToNullableCents(decimal? value) => value.HasValue ? ToCents(value.Value) : null;

    /// <summary>
    /// The division is done in decimal, so 1235 gives exactly 12.35m with no binary floating-point
    /// error.
    /// </summary>
    private static decimal FromCents(long cents) => cents / 100m;

    /// <summary>
    /// Maps null to null so that a NULL optional amount column stays distinct from zero.
    /// </summary>
    private static decimal? FromNullableCents(long? cents) => cents.HasValue ? FromCents(cents.Value) : null;

    /// <summary>
    /// Maps null to null and forwards any value to the non-nullable overload below.
    /// </summary>
    private static string? ToIsoDate(DateTime? value) => value.HasValue ? ToIsoDate(value.Value) : null;

    /// <summary>
    /// The default DateTime, which equals DateTime.MinValue, counts as no date and is written as
    /// NULL. Any other value keeps only its date part, so the time of day is not written. DateValue
    /// returns DateTime.MinValue for blank text, so an unset date stays unset across a save and
    /// reload.
    /// </summary>
    private static string? ToIsoDate(DateTime value) => value == default ? null : value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The "o" format keeps the full ticks and the Kind, with a Z suffix for Utc and an offset for
    /// Local. DateTimeValue restores these through RoundtripKind, and the default value again
    /// becomes NULL.
    /// </summary>
    private static string? ToIsoDateTime(DateTime value) => value == default ? null : value.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses under the invariant culture and truncates the result to midnight. Blank or
    /// unparseable text yields DateTime.MinValue. RoundtripKind sets the Kind from a Z or offset
    /// suffix instead of assuming local time.
    /// </summary>
    private static DateTime DateValue(string? value) =>
        string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? DateTime.MinValue
            : parsed.Date;

    /// <summary>
    /// Distinguishes a missing value from a bad one: blank text gives null, while non-blank text
    /// that fails to parse still gives DateTime.MinValue.
    /// </summary>
    private static DateTime? NullableDateValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : DateValue(value);

    /// <summary>
    /// Works like DateValue but keeps the time of day, for LastUpdated.
    /// </summary>
    private static DateTime DateTimeValue(string? value) =>
        string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? DateTime.MinValue
            : parsed;

    /// <summary>
    /// Write paths pass the open transaction, because Microsoft.Data.Sqlite refuses to execute a
    /// command on a connection with a pending transaction unless the command's Transaction is set
    /// to it. Read paths pass nothing and run when no transaction is pending.
    /// </summary>
    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, SqliteTransaction? tx = null)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }

    /// <summary>
    /// AddWithValue infers the SQLite type from the runtime value, and null is replaced by
    /// DBNull.Value so the column receives SQL NULL.
    /// </summary>
    private static void AddParam(SqliteCommand cmd, string name, object? value)
    {
        cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Holds one accounts row in storage types, with flags as int, dates as text, and a nullable
    /// int where the column may be NULL. Only LoadAccounts uses it, as the step between the reader
    /// and Account.
    /// </summary>
    private sealed class AccountRow
    {
        public int AccountId { get; set; }
        public string? AccountName { get; set; }
        public string? Institution { get; set; }
        public string? AccountType { get; set; }
        public string? AccountSubtype { get; set; }
        public string? Owner { get; set; }
        public string? Last4 { get; set; }
        public string? Apy { get; set; }
        public string? OpenedDate { get; set; }
        public string? Notes { get; set; }
        public int Closed { get; set; }
        public int? LinkedPartnerId { get; set; }
    }

    /// <summary>
    /// Amounts stay in cents here. The two optional ones are long? so that a NULL column remains
    /// distinct from 0.
    /// </summary>
    private sealed class AccountBalanceRow
    {
        public int BalanceId { get; set; }
        public int AccountId { get; set; }
        public string? AsOfDate { get; set; }
        public long BalanceCents { get; set; }
        public long? VestedBalanceCents { get; set; }
        public long? LoanOutstandingCents { get; set; }
        public string? Source { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// IsIncome stays the stored int until the projection turns non-zero into true.
    /// </summary>
    private sealed class CategoryRow
    {
        public int CategoryId { get; set; }
        public string? Name { get; set; }
        public int? ParentCategoryId { get; set; }
        public int IsIncome { get; set; }
        public string? Color { get; set; }
        public string? Icon { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// ExcludedFromBudget and ReportExclusionOverride stay raw ints so the projection can apply the
    /// rule that the override, when present, decides exclusion.
    /// </summary>
    private sealed class TransactionRow
    {
        public int TransactionId { get; set; }
        public string? Date { get; set; }
        public int AccountId { get; set; }
        public string? AccountName { get; set; }
        public long AmountCents { get; set; }
        public string? Description { get; set; }
        public string? Payee { get; set; }
        public int? CategoryId { get; set; }
        public string? Subcategory { get; set; }
        public string? Tags { get; set; }
        public string? TransferGroupId { get; set; }
        public string? Source { get; set; }
        public string? Notes { get; set; }
        public int ExcludedFromBudget { get; set; }
        public int? ReportExclusionOverride { get; set; }
        public string? CategorySource { get; set; }
        public string? SourceRowIdentity { get; set; }
    }

    /// <summary>
    /// Unlike the other row classes, IsBusiness is already a bool, because the reader loop converts
    /// it.
    /// </summary>
    private sealed class TransactionSplitRow
    {
        public int SplitId { get; set; }
        public int TransactionId { get; set; }
        public int CategoryId { get; set; }
        public long AmountCents { get; set; }
        public string? Notes { get; set; }
        public string? CreatedAt { get; set; }
        public bool IsBusiness { get; set; }
    }

    /// <summary>
    /// Dates and Apr are text, and money is in cents. The escrow amount is nullable to keep NULL
    /// apart from 0.
    /// </summary>
    private sealed class LoanRow
    {
        public int AccountId { get; set; }
        public string? LoanType { get; set; }
        public long OriginalPrincipalCents { get; set; }
        public string? Apr { get; set; }
        public string? OriginationDate { get; set; }
        public string? MaturityDate { get; set; }
        public long MonthlyPaymentCents { get; set; }
        public long? EscrowMonthlyCents { get; set; }
        public string? NextPaymentDate { get; set; }
        public string? Collateral { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Quantity stays as decimal text until DecimalValue parses it, and the cost basis stays in
    /// cents.
    /// </summary>
    private sealed class HoldingRow
    {
        public int HoldingId { get; set; }
        public int AccountId { get; set; }
        public string? Symbol { get; set; }
        public string? Name { get; set; }
        public string? Quantity { get; set; }
        public long CostBasisTotalCents { get; set; }
        public string? AsOfDate { get; set; }
        public string? Notes { get; set; }
        public string? AssetClass { get; set; }
    }

    /// <summary>
    /// Mirrors a holding_lots row, with quantity as text and cost basis in cents.
    /// </summary>
    private sealed class HoldingLotRow
    {
        public int LotId { get; set; }
        public int HoldingId { get; set; }
        public string? Quantity { get; set; }
        public long CostBasisTotalCents { get; set; }
        public string? PurchaseDate { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Every field is text, including Price and LastUpdated, and each is parsed in the projection.
    /// </summary>
    private sealed class PriceRow
    {
        public string? Symbol { get; set; }
        public string? Price { get; set; }
        public string? LastUpdated { get; set; }
        public string? Source { get; set; }
    }

    /// <summary>
    /// AccountId is nullable here, unlike in the other row classes, and becomes 0 in the
    /// projection. GrantType holds the stored member name.
    /// </summary>
    private sealed class EquityGrantRow
    {
        public int GrantId { get; set; }
        public int? AccountId { get; set; }
        public string? Ticker { get; set; }
        public string? GrantType { get; set; }
        public string? GrantDate { get; set; }
        public string? TotalShares { get; set; }
        public string? StrikePrice { get; set; }
        public string? FmvAtGrant { get; set; }
        public string? Employer { get; set; }
        public string? AwardCode { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Share counts and FmvAtVest are decimal text, and only FmvAtVest becomes nullable after
    /// parsing.
    /// </summary>
    private sealed class EquityVestRow
    {
        public int VestId { get; set; }
        public int GrantId { get; set; }
        public string? VestDate { get; set; }
        public string? Shares { get; set; }
        public string? FmvAtVest { get; set; }
        public string? SharesWithheld { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Mirrors an equity_sales row, with shares and price per share as decimal text.
    /// </summary>
    private sealed class EquitySaleRow
    {
        public int SaleId { get; set; }
        public int GrantId { get; set; }
        public string? Ticker { get; set; }
        public string? SaleDate { get; set; }
        public string? Shares { get; set; }
        public string? PricePerShare { get; set; }
        public string? Notes { get; set; }
    }
}
