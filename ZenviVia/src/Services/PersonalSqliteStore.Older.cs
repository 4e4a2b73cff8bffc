/*
 * Saves a whole personal-finance snapshot to SQLite and reads it back, running each statement
 * through Dapper. Each public operation opens its own connection through the injected delegate and
 * runs PersonalSqliteSchema.Create on it first. It then either reads every table, or clears every
 * table and re-inserts the snapshot's rows inside one transaction. The insert methods turn null
 * strings into empty text, money into whole cents and decimals into invariant text. The load
 * methods read through private row classes and matching helpers that undo those conversions. The
 * only state is the connection delegate, so the public methods need no particular call order.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public sealed class PersonalSqliteStore
{
    /// <summary>
    /// Called once per public operation; each caller disposes the connection it gets back, so
    /// connections never outlive a single call.
    /// </summary>
    private readonly Func<SqliteConnection> _openConnection;

    /// <summary>
    /// Binds the factory's Open method as the connection delegate, so every operation asks the
    /// factory for a new connection.
    /// </summary>
    public PersonalSqliteStore(PersonalSqliteConnectionFactory connectionFactory)
        : this(connectionFactory.Open)
    {
    }

    /// <summary>
    /// Overload for callers that supply the connection source directly. A null delegate is rejected
    /// here rather than failing later on first use.
    /// </summary>
    public PersonalSqliteStore(Func<SqliteConnection> openConnection) =>
        _openConnection = openConnection ?? throw new ArgumentNullException(nameof(openConnection));

    /// <summary>
    /// Only creates the schema. The other public operations call PersonalSqliteSchema.Create
    /// themselves, so they do not depend on this running first.
    /// </summary>
    public void Initialize()
    {
        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);
    }

    /// <summary>
    /// Replaces all stored personal data with the snapshot as one unit. Every delete and insert
    /// runs on the same transaction. If any statement throws, Commit is never reached, and
    /// disposing the uncommitted SqliteTransaction rolls everything back, leaving the previous data
    /// in place.
    /// </summary>
    public void ReplaceSnapshot(PersonalSqliteSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);
        using var tx = connection.BeginTransaction();
        // Clearing must come before inserting: the tables are emptied, not merged, so rows absent
        // from the snapshot disappear.
        DeletePersonalRows(connection, tx);
        // Parents are inserted before the rows that point at them: accounts before balances,
        // categories before transactions, transactions before splits, holdings before lots, and
        // grants before vests and sales. Keep this order when adding tables.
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
        tx.Commit();
    }

    /// <summary>
    /// Reads the current contents of every table on a fresh connection, after making sure the
    /// schema exists, so an empty database yields a snapshot of empty lists.
    /// </summary>
    public PersonalSqliteSnapshot LoadSnapshot()
    {
        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);
        return LoadSnapshot(connection);
    }

    /// <summary>
    /// Same replace as ReplaceSnapshot, then reads everything back on the same connection after the
    /// commit. The returned snapshot therefore shows the values as stored: symbols trimmed and
    /// upper-cased, blank override keys, prices and retirement keys dropped, amounts rounded to
    /// cents, and dates cut to the day.
    /// </summary>
    public PersonalSqliteSnapshot ReplaceSnapshotAndReload(PersonalSqliteSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using var connection = _openConnection();
        PersonalSqliteSchema.Create(connection);
        // The transaction is scoped to this block so it is committed and disposed before the
        // reload; the read then sees committed data and runs outside any transaction.
        using (var tx = connection.BeginTransaction())
        {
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
            tx.Commit();
        }

        return LoadSnapshot(connection);
    }

    /// <summary>
    /// Runs one query per table and bundles the lists in constructor order. Holdings come back with
    /// empty Lots lists and grants with empty Vests lists. Lots and vests are returned as separate
    /// flat lists, keyed by HoldingId and GrantId, and are not attached here.
    /// </summary>
    private static PersonalSqliteSnapshot LoadSnapshot(SqliteConnection connection)
    {
        var accounts = LoadAccounts(connection);
        var accountBalances = LoadAccountBalances(connection);
        var categories = LoadCategories(connection);
        var transactions = LoadTransactions(connection);
        var splits = LoadTransactionSplits(connection);
        var overrides = LoadTransactionOverrides(connection);
        var loans = LoadLoans(connection);
        var holdings = LoadHoldings(connection);
        var lots = LoadHoldingLots(connection);
        var prices = LoadPrices(connection);
        var retirementInputs = LoadRetirementInputs(connection);
        var grants = LoadEquityGrants(connection);
        var vests = LoadEquityVests(connection);
        var sales = LoadEquitySales(connection);

        return new PersonalSqliteSnapshot(
            accounts,
            accountBalances,
            categories,
            transactions,
            splits,
            overrides,
            loans,
            holdings,
            lots,
            prices,
            retirementInputs,
            grants,
            vests,
            sales);
    }

    /// <summary>
    /// Clears every personal table in a single batch on the caller's transaction. Dependent tables
    /// go before the tables they refer to: sales and vests before grants, lots before holdings,
    /// splits and overrides before ledger_transactions, balances before accounts.
    /// </summary>
    private static void DeletePersonalRows(SqliteConnection connection, SqliteTransaction tx)
    {
        connection.Execute("""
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
            """, transaction: tx);
    }

    /// <summary>
    /// Issues one parameterized INSERT per account, with Dapper matching the anonymous object's
    /// property names to the @ placeholders. Null text becomes "", and Closed is stored as 1 or 0.
    /// A missing or default OpenedDate is written as NULL through ToIsoDate. LinkedPartnerId passes
    /// through unchanged, so a null stays NULL.
    /// </summary>
    private static void InsertAccounts(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Account> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO accounts (
                    account_id, account_name, institution, account_type, account_subtype, owner, last4,
                    apy, opened_date, notes, closed, linked_partner_id)
                VALUES (
                    @AccountId, @AccountName, @Institution, @AccountType, @AccountSubtype, @Owner, @Last4,
                    @Apy, @OpenedDate, @Notes, @Closed, @LinkedPartnerId);
                """,
                new
                {
                    row.AccountId,
                    AccountName = row.AccountName ?? "",
                    Institution = row.Institution ?? "",
                    AccountType = row.AccountType ?? "",
                    AccountSubtype = row.AccountSubtype ?? "",
                    Owner = row.Owner ?? "",
                    Last4 = row.Last4 ?? "",
                    Apy = row.Apy ?? "",
                    OpenedDate = ToIsoDate(row.OpenedDate),
                    Notes = row.Notes ?? "",
                    Closed = row.Closed ? 1 : 0,
                    row.LinkedPartnerId
                },
                transaction: tx);
    }

    /// <summary>
    /// AsOfDate falls back to "" rather than NULL when the date is default. On load, DateValue maps
    /// "" back to DateTime.MinValue, which equals default(DateTime), so the value survives the
    /// round trip. Optional balances stay NULL through ToNullableCents.
    /// </summary>
    private static void InsertAccountBalances(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<AccountBalance> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO account_balances (
                    balance_id, account_id, as_of_date, balance_cents, vested_balance_cents,
                    loan_outstanding_cents, source, notes)
                VALUES (
                    @BalanceId, @AccountId, @AsOfDate, @BalanceCents, @VestedBalanceCents,
                    @LoanOutstandingCents, @Source, @Notes);
                """,
                new
                {
                    row.BalanceId,
                    row.AccountId,
                    AsOfDate = ToIsoDate(row.AsOfDate) ?? "",
                    BalanceCents = ToCents(row.Balance),
                    VestedBalanceCents = ToNullableCents(row.VestedBalance),
                    LoanOutstandingCents = ToNullableCents(row.LoanOutstanding),
                    Source = row.Source ?? "",
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// ParentCategoryId is passed as is, so top-level categories keep a NULL parent. IsIncome
    /// becomes 1 or 0 and is read back with != 0.
    /// </summary>
    private static void InsertCategories(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Category> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO categories (category_id, name, parent_category_id, is_income, color, icon, notes)
                VALUES (@CategoryId, @Name, @ParentCategoryId, @IsIncome, @Color, @Icon, @Notes);
                """,
                new
                {
                    row.CategoryId,
                    Name = row.Name ?? "",
                    row.ParentCategoryId,
                    IsIncome = row.IsIncome ? 1 : 0,
                    Color = row.Color ?? "",
                    Icon = row.Icon ?? "",
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// Amounts are stored as integer cents. For example, 12.345 becomes 1234.5 and then 1235 under
    /// away-from-zero rounding, and reloads as 12.35. CategoryId passes through, so uncategorized
    /// rows keep NULL, while text fields such as TransferGroupId become "" when null.
    /// </summary>
    private static void InsertTransactions(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<LedgerTransaction> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO ledger_transactions (
                    transaction_id, tx_date, account_id, account_name, amount_cents, description, payee,
                    category_id, subcategory, tags, transfer_group_id, source, notes, excluded_from_budget, category_source)
                VALUES (
                    @TransactionId, @Date, @AccountId, @AccountName, @AmountCents, @Description, @Payee,
                    @CategoryId, @Subcategory, @Tags, @TransferGroupId, @Source, @Notes, @ExcludedFromBudget, @CategorySource);
                """,
                new
                {
                    row.TransactionId,
                    Date = ToIsoDate(row.Date) ?? "",
                    row.AccountId,
                    AccountName = row.AccountName ?? "",
                    AmountCents = ToCents(row.Amount),
                    Description = row.Description ?? "",
                    Payee = row.Payee ?? "",
                    row.CategoryId,
                    Subcategory = row.Subcategory ?? "",
                    Tags = row.Tags ?? "",
                    TransferGroupId = row.TransferGroupId ?? "",
                    Source = row.Source ?? "",
                    Notes = row.Notes ?? "",
                    ExcludedFromBudget = row.ExcludedFromBudget ? 1 : 0,
                    CategorySource = row.CategorySource ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// CreatedAt goes through the date-only ToIsoDate, so any time of day is dropped and a default
    /// value is stored as NULL.
    /// </summary>
    private static void InsertTransactionSplits(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<TransactionSplit> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO transaction_splits (split_id, transaction_id, category_id, amount_cents, notes, created_at)
                VALUES (@SplitId, @TransactionId, @CategoryId, @AmountCents, @Notes, @CreatedAt);
                """,
                new
                {
                    row.SplitId,
                    row.TransactionId,
                    row.CategoryId,
                    AmountCents = ToCents(row.Amount),
                    Notes = row.Notes ?? "",
                    CreatedAt = ToIsoDate(row.CreatedAt)
                },
                transaction: tx);
    }

    /// <summary>
    /// Overrides are keyed only by their payee text.
    /// </summary>
    private static void InsertTransactionOverrides(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<TransactionOverride> rows)
    {
        foreach (var row in rows)
        {
            // A null, empty or whitespace-only PayeeContains has nothing to match on, so the row
            // is skipped entirely rather than stored.
            if (string.IsNullOrWhiteSpace(row.PayeeContains))
                continue;
            // The pattern is trimmed before storing, so "  Shop " is saved as "Shop". The other
            // fields fall back to "".
            connection.Execute("""
                INSERT INTO transaction_overrides (payee_contains, override_usage, notes)
                VALUES (@PayeeContains, @OverrideUsage, @Notes);
                """,
                new
                {
                    PayeeContains = row.PayeeContains.Trim(),
                    OverrideUsage = row.OverrideUsage ?? "",
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
        }
    }

    /// <summary>
    /// Loans carry no id of their own and are written against their AccountId. Apr is written as
    /// invariant decimal text, while principal, payment and escrow become cents; escrow stays NULL
    /// when absent. Each of the three dates is NULL when missing or default.
    /// </summary>
    private static void InsertLoans(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Loan> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO loans (
                    account_id, loan_type, original_principal_cents, apr, origination_date, maturity_date,
                    monthly_payment_cents, escrow_monthly_cents, next_payment_date, collateral, notes)
                VALUES (
                    @AccountId, @LoanType, @OriginalPrincipalCents, @Apr, @OriginationDate, @MaturityDate,
                    @MonthlyPaymentCents, @EscrowMonthlyCents, @NextPaymentDate, @Collateral, @Notes);
                """,
                new
                {
                    row.AccountId,
                    LoanType = row.LoanType ?? "",
                    OriginalPrincipalCents = ToCents(row.OriginalPrincipal),
                    Apr = DecimalText(row.Apr),
                    OriginationDate = ToIsoDate(row.OriginationDate),
                    MaturityDate = ToIsoDate(row.MaturityDate),
                    MonthlyPaymentCents = ToCents(row.MonthlyPayment),
                    EscrowMonthlyCents = ToNullableCents(row.EscrowMonthly),
                    NextPaymentDate = ToIsoDate(row.NextPaymentDate),
                    Collateral = row.Collateral ?? "",
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// Symbols are trimmed and upper-cased, so " vti " is stored as "VTI", and a null symbol
    /// becomes "". Quantity is written as decimal text so fractional shares keep their exact
    /// digits, and the cost basis total becomes cents.
    /// </summary>
    private static void InsertHoldings(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<Holding> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO holdings (
                    holding_id, account_id, symbol, name, quantity, cost_basis_total_cents,
                    as_of_date, notes, asset_class)
                VALUES (
                    @HoldingId, @AccountId, @Symbol, @Name, @Quantity, @CostBasisTotalCents,
                    @AsOfDate, @Notes, @AssetClass);
                """,
                new
                {
                    row.HoldingId,
                    row.AccountId,
                    Symbol = (row.Symbol ?? "").Trim().ToUpperInvariant(),
                    Name = row.Name ?? "",
                    Quantity = DecimalText(row.Quantity),
                    CostBasisTotalCents = ToCents(row.CostBasisTotal),
                    AsOfDate = ToIsoDate(row.AsOfDate),
                    Notes = row.Notes ?? "",
                    AssetClass = row.AssetClass ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// Lots reference their holding by HoldingId; this runs after InsertHoldings in the replace
    /// sequence. Quantity uses the same exact decimal text as holdings.
    /// </summary>
    private static void InsertHoldingLots(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<HoldingLot> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO holding_lots (lot_id, holding_id, quantity, cost_basis_total_cents, purchase_date, notes)
                VALUES (@LotId, @HoldingId, @Quantity, @CostBasisTotalCents, @PurchaseDate, @Notes);
                """,
                new
                {
                    row.LotId,
                    row.HoldingId,
                    Quantity = DecimalText(row.Quantity),
                    CostBasisTotalCents = ToCents(row.CostBasisTotal),
                    PurchaseDate = ToIsoDate(row.PurchaseDate),
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// Prices are keyed by symbol text only.
    /// </summary>
    private static void InsertPrices(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<SecurityPrice> rows)
    {
        foreach (var row in rows)
        {
            // A price without a symbol cannot be matched to anything, so it is skipped.
            if (string.IsNullOrWhiteSpace(row.Symbol))
                continue;
            // Symbols get the same trim and upper-case as holdings so the two line up. LastUpdated
            // keeps its time of day via the "o" round-trip format and is NULL when default.
            connection.Execute("""
                INSERT INTO prices (symbol, price, last_updated, source)
                VALUES (@Symbol, @Price, @LastUpdated, @Source);
                """,
                new
                {
                    Symbol = row.Symbol.Trim().ToUpperInvariant(),
                    Price = DecimalText(row.Price),
                    LastUpdated = ToIsoDateTime(row.LastUpdated),
                    Source = row.Source ?? ""
                },
                transaction: tx);
        }
    }

    /// <summary>
    /// Stores free-form key/value settings. The key column is bracket-quoted so SQLite reads it as
    /// a column name.
    /// </summary>
    private static void InsertRetirementInputs(
        SqliteConnection connection,
        SqliteTransaction tx,
        IReadOnlyList<PersonalKeyValueRow> rows)
    {
        foreach (var row in rows)
        {
            // Rows with a blank key are skipped, and kept keys are trimmed. The value and notes
            // are stored as given, or "" when null.
            if (string.IsNullOrWhiteSpace(row.Key))
                continue;
            connection.Execute("""
                INSERT INTO retirement_inputs ([key], value, notes)
                VALUES (@Key, @Value, @Notes);
                """,
                new
                {
                    Key = row.Key.Trim(),
                    Value = row.Value ?? "",
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
        }
    }

    /// <summary>
    /// GrantType is stored as the enum member's name and read back through GrantTypeValue. Nullable
    /// strike and grant-date prices go through NullableDecimalText, so a missing price stays NULL
    /// rather than becoming "0".
    /// </summary>
    private static void InsertEquityGrants(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<EquityGrant> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO equity_grants (
                    grant_id, account_id, ticker, grant_type, grant_date, total_shares,
                    strike_price, fmv_at_grant, employer, award_code, notes)
                VALUES (
                    @GrantId, @AccountId, @Ticker, @GrantType, @GrantDate, @TotalShares,
                    @StrikePrice, @FmvAtGrant, @Employer, @AwardCode, @Notes);
                """,
                new
                {
                    row.GrantId,
                    row.AccountId,
                    Ticker = (row.Ticker ?? "").Trim().ToUpperInvariant(),
                    GrantType = row.GrantType.ToString(),
                    GrantDate = ToIsoDate(row.GrantDate),
                    TotalShares = DecimalText(row.TotalShares),
                    StrikePrice = NullableDecimalText(row.StrikePrice),
                    FmvAtGrant = NullableDecimalText(row.FmvAtGrant),
                    Employer = row.Employer ?? "",
                    AwardCode = row.AwardCode ?? "",
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// SharesWithheld is not nullable here and is always written as decimal text, so a vest with
    /// none withheld stores "0". FmvAtVest can be NULL.
    /// </summary>
    private static void InsertEquityVests(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<EquityVest> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO equity_vests (
                    vest_id, grant_id, vest_date, shares, fmv_at_vest, shares_withheld, notes)
                VALUES (
                    @VestId, @GrantId, @VestDate, @Shares, @FmvAtVest, @SharesWithheld, @Notes);
                """,
                new
                {
                    row.VestId,
                    row.GrantId,
                    VestDate = ToIsoDate(row.VestDate),
                    Shares = DecimalText(row.Shares),
                    FmvAtVest = NullableDecimalText(row.FmvAtVest),
                    SharesWithheld = DecimalText(row.SharesWithheld),
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// The ticker is normalized like holdings and grants. Shares and price per share are stored as
    /// exact decimal text.
    /// </summary>
    private static void InsertEquitySales(SqliteConnection connection, SqliteTransaction tx, IReadOnlyList<EquitySale> rows)
    {
        foreach (var row in rows)
            connection.Execute("""
                INSERT INTO equity_sales (
                    sale_id, grant_id, ticker, sale_date, shares, price_per_share, notes)
                VALUES (
                    @SaleId, @GrantId, @Ticker, @SaleDate, @Shares, @PricePerShare, @Notes);
                """,
                new
                {
                    row.SaleId,
                    row.GrantId,
                    Ticker = (row.Ticker ?? "").Trim().ToUpperInvariant(),
                    SaleDate = ToIsoDate(row.SaleDate),
                    Shares = DecimalText(row.Shares),
                    PricePerShare = DecimalText(row.PricePerShare),
                    Notes = row.Notes ?? ""
                },
                transaction: tx);
    }

    /// <summary>
    /// Dapper fills AccountRow by matching each column alias to a property name. The lambda then
    /// restores "" for NULL text, turns the 0/1 Closed flag back into a bool, and keeps a missing
    /// OpenedDate as null. Rows are ordered by id so repeated loads return the same order.
    /// </summary>
    private static IReadOnlyList<Account> LoadAccounts(SqliteConnection connection) =>
        connection.Query<AccountRow>("""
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
            """)
            .Select(r => new Account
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
            })
            .ToList();

    /// <summary>
    /// Sorting starts with balance_id, so account_id and as_of_date only decide the order among
    /// rows that share a balance id. Cents become decimals by dividing by 100, and NULL optional
    /// cents stay null.
    /// </summary>
    private static IReadOnlyList<AccountBalance> LoadAccountBalances(SqliteConnection connection) =>
        connection.Query<AccountBalanceRow>("""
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
            """)
            .Select(r => new AccountBalance
            {
                BalanceId = r.BalanceId,
                AccountId = r.AccountId,
                AsOfDate = DateValue(r.AsOfDate),
                Balance = FromCents(r.BalanceCents),
                VestedBalance = FromNullableCents(r.VestedBalanceCents),
                LoanOutstanding = FromNullableCents(r.LoanOutstandingCents),
                Source = r.Source ?? "",
                Notes = r.Notes ?? ""
            })
            .ToList();

    /// <summary>
    /// Category rows come back in id order with NULL parents kept as null.
    /// </summary>
    private static IReadOnlyList<Category> LoadCategories(SqliteConnection connection) =>
        connection.Query<CategoryRow>("""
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
            """)
            .Select(r => new Category
            {
                CategoryId = r.CategoryId,
                Name = r.Name ?? "",
                ParentCategoryId = r.ParentCategoryId,
                IsIncome = r.IsIncome != 0,
                Color = r.Color ?? "",
                Icon = r.Icon ?? "",
                Notes = r.Notes ?? ""
            })
            .ToList();

    /// <summary>
    /// tx_date is aliased to Date to match TransactionRow. An empty or unparseable stored date
    /// loads as DateTime.MinValue, which the next save writes back as "".
    /// </summary>
    private static IReadOnlyList<LedgerTransaction> LoadTransactions(SqliteConnection connection) =>
        connection.Query<TransactionRow>("""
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
                category_source AS CategorySource
            FROM ledger_transactions
            ORDER BY transaction_id;
            """)
            .Select(r => new LedgerTransaction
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
                ExcludedFromBudget = r.ExcludedFromBudget != 0,
                CategorySource = r.CategorySource ?? ""
            })
            .ToList();

    /// <summary>
    /// Splits are grouped by transaction and then by split id, so each transaction's splits come
    /// back next to each other.
    /// </summary>
    private static IReadOnlyList<TransactionSplit> LoadTransactionSplits(SqliteConnection connection) =>
        connection.Query<TransactionSplitRow>("""
            SELECT
                split_id AS SplitId,
                transaction_id AS TransactionId,
                category_id AS CategoryId,
                amount_cents AS AmountCents,
                notes AS Notes,
                created_at AS CreatedAt
            FROM transaction_splits
            ORDER BY transaction_id, split_id;
            """)
            .Select(r => new TransactionSplit
            {
                SplitId = r.SplitId,
                TransactionId = r.TransactionId,
                CategoryId = r.CategoryId,
                Amount = FromCents(r.AmountCents),
                Notes = r.Notes ?? "",
                CreatedAt = DateValue(r.CreatedAt)
            })
            .ToList();

    /// <summary>
    /// Maps straight onto TransactionOverride without a row class, so NULL columns are not replaced
    /// with "" the way other loaders do. The sort ignores letter case.
    /// </summary>
    private static IReadOnlyList<TransactionOverride> LoadTransactionOverrides(SqliteConnection connection) =>
        connection.Query<TransactionOverride>("""
            SELECT
                payee_contains AS PayeeContains,
                override_usage AS OverrideUsage,
                notes AS Notes
            FROM transaction_overrides
            ORDER BY payee_contains COLLATE NOCASE;
            """)
            .ToList();

    /// <summary>
    /// Apr text is parsed by DecimalValue, so missing or unreadable text loads as 0. Each optional
    /// date is null only when the stored text is blank.
    /// </summary>
    private static IReadOnlyList<Loan> LoadLoans(SqliteConnection connection) =>
        connection.Query<LoanRow>("""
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
            """)
            .Select(r => new Loan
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
            })
            .ToList();

    /// <summary>
    /// The symbol is upper-cased again on load but not trimmed. Lots is always an empty new list
    /// here; lots are loaded separately by LoadHoldingLots.
    /// </summary>
    private static IReadOnlyList<Holding> LoadHoldings(SqliteConnection connection) =>
        connection.Query<HoldingRow>("""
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
            """)
            .Select(r => new Holding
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
                Lots = new List<HoldingLot>()
            })
            .ToList();

    /// <summary>
    /// Lots are ordered by holding and then lot id, so each holding's lots arrive grouped together.
    /// </summary>
    private static IReadOnlyList<HoldingLot> LoadHoldingLots(SqliteConnection connection) =>
        connection.Query<HoldingLotRow>("""
            SELECT
                lot_id AS LotId,
                holding_id AS HoldingId,
                quantity AS Quantity,
                cost_basis_total_cents AS CostBasisTotalCents,
                purchase_date AS PurchaseDate,
                notes AS Notes
            FROM holding_lots
            ORDER BY holding_id, lot_id;
            """)
            .Select(r => new HoldingLot
            {
                LotId = r.LotId,
                HoldingId = r.HoldingId,
                Quantity = DecimalValue(r.Quantity),
                CostBasisTotal = FromCents(r.CostBasisTotalCents),
                PurchaseDate = DateValue(r.PurchaseDate),
                Notes = r.Notes ?? ""
            })
            .ToList();

    /// <summary>
    /// Prices load with their full timestamp through DateTimeValue rather than the date-only
    /// parser. The sort ignores case, although stored symbols were upper-cased on insert.
    /// </summary>
    private static IReadOnlyList<SecurityPrice> LoadPrices(SqliteConnection connection) =>
        connection.Query<PriceRow>("""
            SELECT
                symbol AS Symbol,
                price AS Price,
                last_updated AS LastUpdated,
                source AS Source
            FROM prices
            ORDER BY symbol COLLATE NOCASE;
            """)
            .Select(r => new SecurityPrice
            {
                Symbol = (r.Symbol ?? "").ToUpperInvariant(),
                Price = DecimalValue(r.Price),
                LastUpdated = DateTimeValue(r.LastUpdated),
                Source = r.Source ?? ""
            })
            .ToList();

    /// <summary>
    /// Maps onto the same PersonalKeyValueRow type the insert takes, with no row class, so NULL
    /// values stay null.
    /// </summary>
    private static IReadOnlyList<PersonalKeyValueRow> LoadRetirementInputs(SqliteConnection connection) =>
        connection.Query<PersonalKeyValueRow>("""
            SELECT [key] AS Key, value AS Value, notes AS Notes
            FROM retirement_inputs
            ORDER BY [key] COLLATE NOCASE;
            """)
            .ToList();

    /// <summary>
    /// A NULL account_id becomes 0, because EquityGrantRow.AccountId is nullable while
    /// EquityGrant.AccountId is filled with a plain value. GrantType text goes through
    /// GrantTypeValue. Vests is always an empty new list here; vests are loaded separately by
    /// LoadEquityVests.
    /// </summary>
    private static IReadOnlyList<EquityGrant> LoadEquityGrants(SqliteConnection connection) =>
        connection.Query<EquityGrantRow>("""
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
            """)
            .Select(r => new EquityGrant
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
                Vests = new List<EquityVest>()
            })
            .ToList();

    /// <summary>
    /// Ordered by grant, then date, then id, so each grant's vests arrive in date order.
    /// </summary>
    private static IReadOnlyList<EquityVest> LoadEquityVests(SqliteConnection connection) =>
        connection.Query<EquityVestRow>("""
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
            """)
            .Select(r => new EquityVest
            {
                VestId = r.VestId,
                GrantId = r.GrantId,
                VestDate = DateValue(r.VestDate),
                Shares = DecimalValue(r.Shares),
                FmvAtVest = NullableDecimalValue(r.FmvAtVest),
                SharesWithheld = DecimalValue(r.SharesWithheld),
                Notes = r.Notes ?? ""
            })
            .ToList();

    /// <summary>
    /// Sales are ordered only by sale id, not grouped by grant.
    /// </summary>
    private static IReadOnlyList<EquitySale> LoadEquitySales(SqliteConnection connection) =>
        connection.Query<EquitySaleRow>("""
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
            """)
            .Select(r => new EquitySale
            {
                SaleId = r.SaleId,
                GrantId = r.GrantId,
                Ticker = (r.Ticker ?? "").ToUpperInvariant(),
                SaleDate = DateValue(r.SaleDate),
                Shares = DecimalValue(r.Shares),
                PricePerShare = DecimalValue(r.PricePerShare),
                Notes = r.Notes ?? ""
            })
            .ToList();

    /// <summary>
    /// Formats with invariant culture, no group separators, and up to 28 decimal places with
    /// trailing zeros dropped. For example, 1.50m gives "1.5", 100m gives "100" and -0.25m gives
    /// "-0.25".
    /// </summary>
    private static string DecimalText(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    private static string? NullableDecimalText(decimal? value) =>
        value.HasValue ? DecimalText(value.Value) : null;

    /// <summary>
    /// Accepts any number style under invariant culture, so "1,234.5" parses as 1234.5 and "1E3" as
    /// 1000. Null, empty or unparseable text quietly becomes 0 rather than throwing.
    /// </summary>
    private static decimal DecimalValue(string? value) =>
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Only blank text maps to null. Non-blank text that fails to parse becomes 0, not null.
    /// </summary>
    private static decimal? NullableDecimalValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : DecimalValue(value);

    /// <summary>
    /// Trims the text and matches member names ignoring case. Enum.TryParse also accepts numeric
    /// text, and any text that matches nothing, including null, falls back to EquityGrantType.Rsu.
    /// </summary>
    private static EquityGrantType GrantTypeValue(string? value) =>
        Enum.TryParse<EquityGrantType>((value ?? "").Trim(), true, out var grantType) ? grantType : EquityGrantType.Rsu;

    /// <summary>
    /// Rounds to the nearest cent with halves pushed away from zero: 2.005 gives 201 and -2.005
    /// gives -201. The decimal-to-long cast throws OverflowException for amounts beyond the long
    /// range.
    /// </summary>
    private static long ToCents(decimal value) =>
        (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);

    private static long? ToNullableCents(decimal? value) =>
        value.HasValue ? ToCents(value.Value) : null;

    /// <summary>
    /// Decimal division is exact, so 1235 cents becomes 12.35m.
    /// </summary>
    private static decimal FromCents(long cents) =>
        cents / 100m;

    private static decimal? FromNullableCents(long? cents) =>
        cents.HasValue ? FromCents(cents.Value) : null;

    /// <summary>
    /// Null and default dates both end up as null, via the DateTime overload below.
    /// </summary>
    private static string? ToIsoDate(DateTime? value) =>
        value.HasValue ? ToIsoDate(value.Value) : null;

    /// <summary>
    /// Treats default(DateTime) as "no date" and returns null. Otherwise it keeps only the day, in
    /// yyyy-MM-dd form, so a time of day is discarded.
    /// </summary>
    private static string? ToIsoDate(DateTime value) =>
        value == default ? null : value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The "o" round-trip format keeps the full time and its DateTimeKind marker, which
    /// DateTimeValue restores through RoundtripKind. Default values become null.
    /// </summary>
    private static string? ToIsoDateTime(DateTime value) =>
        value == default ? null : value.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses with invariant culture and RoundtripKind, then drops the time of day. Blank or
    /// unparseable text gives DateTime.MinValue, which equals default(DateTime), so ToIsoDate turns
    /// it back into null on the next save.
    /// </summary>
    private static DateTime DateValue(string? value) =>
        string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result)
            ? DateTime.MinValue
            : result.Date;

    /// <summary>
    /// Only blank text gives null. Non-blank but unparseable text yields DateTime.MinValue through
    /// DateValue.
    /// </summary>
    private static DateTime? NullableDateValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : DateValue(value);

    /// <summary>
    /// Same parse as DateValue but keeps the time of day, so price timestamps survive the round
    /// trip. Failure gives DateTime.MinValue.
    /// </summary>
    private static DateTime DateTimeValue(string? value) =>
        string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result)
            ? DateTime.MinValue
            : result;

    /// <summary>
    /// Column-shaped target for the accounts query, filled by Dapper through the aliases in
    /// LoadAccounts. It exists only to carry raw column types before conversion into Account.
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
        /// <summary>
        /// Stored as 1 or 0 by InsertAccounts; any nonzero value reads as closed.
        /// </summary>
        public int Closed { get; set; }
        /// <summary>
        /// Nullable so that accounts without a linked partner keep NULL instead of 0.
        /// </summary>
        public int? LinkedPartnerId { get; set; }
    }

    /// <summary>
    /// Raw account_balances columns, with money as integer cents. The two optional amounts are
    /// nullable so that NULL survives separately from zero.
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
    /// Raw categories columns. IsIncome is the stored 0/1 flag.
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
    /// Raw ledger_transactions columns. Date is the tx_date text and AmountCents the integer
    /// amount, both converted in LoadTransactions.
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
        /// <summary>
        /// Nullable because uncategorized transactions store NULL.
        /// </summary>
        public int? CategoryId { get; set; }
        public string? Subcategory { get; set; }
        public string? Tags { get; set; }
        public string? TransferGroupId { get; set; }
        public string? Source { get; set; }
        public string? Notes { get; set; }
        public int ExcludedFromBudget { get; set; }
        public string? CategorySource { get; set; }
    }

    /// <summary>
    /// Raw transaction_splits columns. CreatedAt is date text parsed by DateValue.
    /// </summary>
    private sealed class TransactionSplitRow
    {
        public int SplitId { get; set; }
        public int TransactionId { get; set; }
        public int CategoryId { get; set; }
        public long AmountCents { get; set; }
        public string? Notes { get; set; }
        public string? CreatedAt { get; set; }
    }

    /// <summary>
    /// Raw loans columns. Apr is kept as text because it was written with DecimalText.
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
        /// <summary>
        /// Nullable so a loan without escrow reloads as null rather than zero.
        /// </summary>
        public long? EscrowMonthlyCents { get; set; }
        public string? NextPaymentDate { get; set; }
        public string? Collateral { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Raw holdings columns. Quantity is text so DecimalValue can parse the exact stored digits.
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
    /// Raw holding_lots columns, linked to HoldingRow by HoldingId.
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
    /// Raw prices columns. Price and LastUpdated stay text until DecimalValue and DateTimeValue
    /// convert them.
    /// </summary>
    private sealed class PriceRow
    {
        public string? Symbol { get; set; }
        public string? Price { get; set; }
        public string? LastUpdated { get; set; }
        public string? Source { get; set; }
    }

    /// <summary>
    /// Raw equity_grants columns. Every decimal and the grant type are text here, and the nullable
    /// AccountId becomes 0 during mapping.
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
    /// Raw equity_vests columns. FmvAtVest may be NULL, while Shares and SharesWithheld are
    /// expected to hold decimal text.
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
    /// Raw equity_sales columns, linked to grants by GrantId, with shares and price as decimal
    /// text.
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
