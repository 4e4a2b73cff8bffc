/*
 * Checks that personal data read back from SQLite matches an expected snapshot, and builds the
 * accountant pack exported to a phone. Copy helpers make detached instances with null strings
 * turned into empty ones, and grant reconstruction reattaches vests to their grants. For parity,
 * both snapshots are first normalized so that representation differences vanish. Each store is
 * then reduced to a row count, a cents total and a hash of its JSON, and the two sets of metrics
 * are compared store by store. The pack methods hold the data write lease and compare a revision
 * string before and after writing, so an export is tied to one unchanged state.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Field-by-field copy, so the caller can change the result without touching the source lot. A
    /// null Notes becomes an empty string; every other value carries over as it is.
    /// </summary>
    private static HoldingLot CopyHoldingLot(HoldingLot lot) => new()
    {
        LotId = lot.LotId,
        HoldingId = lot.HoldingId,
        Quantity = lot.Quantity,
        CostBasisTotal = lot.CostBasisTotal,
        PurchaseDate = lot.PurchaseDate,
        Notes = lot.Notes ?? "",
        CurrentPrice = lot.CurrentPrice,
    };

    /// <summary>
    /// Returns fresh grant copies in input grant order, each holding copies of its own vests sorted
    /// by VestDate, then VestId. Vests are matched by GrantId through a dictionary built once, so
    /// the cost is one pass over the vests plus one lookup per grant. Vests whose GrantId matches
    /// no grant are dropped. A grant with no vests gets a new empty list rather than null. Example:
    /// vests for grant 7 dated March and January come back with January first, and vests on the
    /// same date fall into VestId order.
    /// </summary>
    private static List<EquityGrant> ReconstructPersonalEquityGrantsForRead(
        IReadOnlyList<EquityGrant> grants,
        IReadOnlyList<EquityVest> vests)
    {
        // Sorting and copying happen here, once per group, so each grant receives a ready list and
        // none of the caller's vest objects end up in the result.
        var vestsByGrant = vests
            .GroupBy(v => v.GrantId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(v => v.VestDate).ThenBy(v => v.VestId).Select(CopyEquityVest).ToList());
        return grants.Select(g =>
        {
            var copy = CopyEquityGrantWithoutVests(g);
            copy.Vests = vestsByGrant.TryGetValue(copy.GrantId, out var matched)
                ? matched
                : new List<EquityVest>();
            return copy;
        }).ToList();
    }

    /// <summary>
    /// Copies the grant's scalars and blanks its null strings, but starts Vests as a new empty list
    /// so no vest collection is shared with the source. Callers that need vests attach them
    /// afterwards, as ReconstructPersonalEquityGrantsForRead does.
    /// </summary>
    private static EquityGrant CopyEquityGrantWithoutVests(EquityGrant grant) => new()
    {
        GrantId = grant.GrantId,
        AccountId = grant.AccountId,
        Ticker = grant.Ticker ?? "",
        GrantType = grant.GrantType,
        GrantDate = grant.GrantDate,
        TotalShares = grant.TotalShares,
        StrikePrice = grant.StrikePrice,
        FmvAtGrant = grant.FmvAtGrant,
        Employer = grant.Employer ?? "",
        AwardCode = grant.AwardCode ?? "",
        Notes = grant.Notes ?? "",
        Vests = new List<EquityVest>(),
    };

    /// <summary>
    /// Detached copy of one vest, with a null Notes turned into an empty string. It is used when
    /// vests are regrouped under grant copies.
    /// </summary>
    private static EquityVest CopyEquityVest(EquityVest vest) => new()
    {
        VestId = vest.VestId,
        GrantId = vest.GrantId,
        VestDate = vest.VestDate,
        Shares = vest.Shares,
        FmvAtVest = vest.FmvAtVest,
        SharesWithheld = vest.SharesWithheld,
        Notes = vest.Notes ?? "",
    };

    /// <summary>
    /// Detached copy of a sale. Null Ticker and Notes become empty strings, and numbers and dates
    /// are copied unchanged.
    /// </summary>
    private static EquitySale CopyEquitySale(EquitySale sale) => new()
    {
        SaleId = sale.SaleId,
        GrantId = sale.GrantId,
        Ticker = sale.Ticker ?? "",
        SaleDate = sale.SaleDate,
        Shares = sale.Shares,
        PricePerShare = sale.PricePerShare,
        Notes = sale.Notes ?? "",
    };

    /// <summary>
    /// Deduplicates rows by key, keeping the last row seen for each key, because every row
    /// overwrites any earlier dictionary entry with the same key. With keys A, B, A the result has
    /// two rows: the B row and the second A row. An optional comparer decides which keys count as
    /// equal. keySelector must not return null, because dictionary keys cannot be null.
    /// </summary>
    private static List<T> LastWinsBy<T, TKey>(
        IEnumerable<T> rows,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey>? comparer = null)
        where TKey : notnull
    {
        var map = comparer is null
            ? new Dictionary<TKey, T>()
            : new Dictionary<TKey, T>(comparer);
        foreach (var row in rows) map[keySelector(row)] = row;
        return map.Values.ToList();
    }

    /// <summary>
    /// Normalizes both snapshots the same way, reduces each to per-store metrics, and adds a
    /// message for every mismatch in row count, cents total or DTO hash. Expected values are
    /// labelled flat and actual values sqlite. Only stores in the expected metrics are checked. A
    /// match needs all three values to agree for every store, and the report carries the actual
    /// metrics in both outcomes.
    /// </summary>
    private static PersonalSqliteParityReport ComparePersonalSqliteSnapshots(
        string reason,
        PersonalSqliteSnapshot expected,
        PersonalSqliteSnapshot actual)
    {
        // Both sides must be normalized before hashing. Otherwise 1.50 on one side and 1.5 on the
        // other, or rows returned in a different order, would change the hash even though the data
        // agree.
        var normalizedExpected = NormalizeForPersonalSqliteParity(expected);
        var normalizedActual = NormalizeForPersonalSqliteParity(actual);
        var expectedMetrics = BuildPersonalParityMetrics(normalizedExpected);
        var actualMetrics = BuildPersonalParityMetrics(normalizedActual);
        var divergences = new List<string>();

        foreach (var expectedMetric in expectedMetrics)
        {
            // Stores are paired by name, not by their position in the list.
            var actualMetric = actualMetrics.FirstOrDefault(m => m.Store == expectedMetric.Store);
            if (actualMetric is null)
            {
                divergences.Add($"{expectedMetric.Store}: missing from SQLite parity metrics.");
                continue;
            }
            if (actualMetric.RowCount != expectedMetric.RowCount)
                divergences.Add($"{expectedMetric.Store}: row count flat={expectedMetric.RowCount} sqlite={actualMetric.RowCount}.");
            if (actualMetric.AmountCentsSum != expectedMetric.AmountCentsSum)
                divergences.Add($"{expectedMetric.Store}: amount cents flat={expectedMetric.AmountCentsSum} sqlite={actualMetric.AmountCentsSum}.");
            // Ordinal comparison, so the hash text must match exactly, including case.
            if (!string.Equals(actualMetric.DtoHash, expectedMetric.DtoHash, StringComparison.Ordinal))
                divergences.Add($"{expectedMetric.Store}: DTO hash flat={expectedMetric.DtoHash} sqlite={actualMetric.DtoHash}.");
        }

        return divergences.Count == 0
            ? PersonalSqliteParityReport.Match(reason, actualMetrics)
            : PersonalSqliteParityReport.Diverged(reason, divergences, actualMetrics);
    }

    /// <summary>
    /// Produces one metric per store, fourteen in all, in a fixed order. Stores with money columns
    /// get a cents total as a second check beside the hash. The other stores pass zero, so only
    /// their count and hash matter. Absent nullable amounts count as zero, so a balance with no
    /// vested amount and no loan outstanding contributes only its Balance.
    /// </summary>
    private static IReadOnlyList<PersonalSqliteParityMetric> BuildPersonalParityMetrics(
        PersonalSqliteSnapshot snapshot)
    {
        // The source-generated JSON context gives each collection a fixed serialization contract
        // for hashing.
        var json = DataServiceDefaultJsonContext.Default;
        return new[]
        {
            PersonalMetric("accounts", snapshot.Accounts, 0L, json.IReadOnlyCollectionAccount),
            PersonalMetric(
                "account_balances",
                snapshot.AccountBalances,
                snapshot.AccountBalances.Sum(b =>
                    ToCents(b.Balance)
                    + ToCents(b.VestedBalance ?? 0m)
                    + ToCents(b.LoanOutstanding ?? 0m)),
                json.IReadOnlyCollectionAccountBalance),
            PersonalMetric("categories", snapshot.Categories, 0L, json.IReadOnlyCollectionCategory),
            PersonalMetric(
                "ledger_transactions",
                snapshot.Transactions,
                snapshot.Transactions.Sum(t => ToCents(t.Amount)),
                json.IReadOnlyCollectionLedgerTransaction),
            PersonalMetric(
                "transaction_splits",
                snapshot.TransactionSplits,
                snapshot.TransactionSplits.Sum(s => ToCents(s.Amount)),
                json.IReadOnlyCollectionTransactionSplit),
            PersonalMetric("transaction_overrides", snapshot.TransactionOverrides, 0L, json.IReadOnlyCollectionTransactionOverride),
            PersonalMetric(
                "loans",
                snapshot.Loans,
                snapshot.Loans.Sum(l => ToCents(l.OriginalPrincipal)
                    + ToCents(l.MonthlyPayment)
                    + ToCents(l.EscrowMonthly ?? 0m)),
                json.IReadOnlyCollectionLoan),
            PersonalMetric(
                "holdings",
                snapshot.Holdings,
                snapshot.Holdings.Sum(h => ToCents(h.CostBasisTotal)),
                json.IReadOnlyCollectionHolding),
            PersonalMetric(
                "holding_lots",
                snapshot.HoldingLots,
                snapshot.HoldingLots.Sum(l => ToCents(l.CostBasisTotal)),
                json.IReadOnlyCollectionHoldingLot),
            PersonalMetric("prices", snapshot.Prices, 0L, json.IReadOnlyCollectionSecurityPrice),
            PersonalMetric("retirement_inputs", snapshot.RetirementInputs, 0L, json.IReadOnlyCollectionPersonalKeyValueRow),
            PersonalMetric("equity_grants", snapshot.EquityGrants, 0L, json.IReadOnlyCollectionEquityGrant),
            PersonalMetric("equity_vests", snapshot.EquityVests, 0L, json.IReadOnlyCollectionEquityVest),
            PersonalMetric("equity_sales", snapshot.EquitySales, 0L, json.IReadOnlyCollectionEquitySale),
        };
    }

    /// <summary>
    /// Bundles the store name, the row count, the supplied cents total and a hash of the whole
    /// collection serialized with the given type info. Rows are serialized in list order, which is
    /// why normalization sorts every store first.
    /// </summary>
    private static PersonalSqliteParityMetric PersonalMetric<T>(
        string store,
        IReadOnlyCollection<T> rows,
        long amountCentsSum,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<IReadOnlyCollection<T>> typeInfo)
        => new(store, rows.Count, amountCentsSum, HashJson(rows, typeInfo));

    /// <summary>
    /// Removes insignificant trailing zeros by formatting with up to 28 optional fraction digits
    /// under the invariant culture and parsing the text back. A decimal keeps its scale, so 1.500m
    /// and 1.5m are equal yet serialize differently; after this step both become 1.5, and 2.000m
    /// becomes 2. Twenty-eight places covers decimal's largest scale, so no digits are lost.
    /// </summary>
    private static decimal CanonicalDecimal(decimal value)
        => decimal.Parse(
            value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a comparable copy of a snapshot. Null strings become empty, and names, symbols and
    /// keys pass through CleanParityString, with symbols and tickers upper-cased. Money goes
    /// through RoundMoney, quantities and prices through CanonicalDecimal, and dates through
    /// NormalizeDateOnly or NormalizeInstant. Each store is sorted by its id fields. Rows with a
    /// blank PayeeContains, Symbol or Key are dropped, and those stores sort case-insensitively.
    /// Holdings and grants get empty Lots and Vests, so nested rows count only in their own stores.
    /// Lot CurrentPrice is not carried over. The constructor arguments are positional, so their
    /// order must match the snapshot's store order.
    /// </summary>
    private static PersonalSqliteSnapshot NormalizeForPersonalSqliteParity(PersonalSqliteSnapshot snapshot)
        => new(
            snapshot.Accounts
                .Select(a => new Account
                {
                    AccountId = a.AccountId,
                    AccountName = CleanParityString(a.AccountName),
                    Institution = a.Institution ?? "",
                    AccountType = a.AccountType ?? "",
                    AccountSubtype = a.AccountSubtype ?? "",
                    Owner = a.Owner ?? "",
                    Last4 = a.Last4 ?? "",
                    Apy = a.Apy ?? "",
                    OpenedDate = NormalizeDateOnly(a.OpenedDate),
                    Notes = a.Notes ?? "",
                    Closed = a.Closed,
                    LinkedPartnerId = a.LinkedPartnerId,
                })
                .OrderBy(a => a.AccountId)
                .ToList(),
            snapshot.AccountBalances
                .Select(b => new AccountBalance
                {
                    BalanceId = b.BalanceId,
                    AccountId = b.AccountId,
                    AsOfDate = NormalizeDateOnly(b.AsOfDate),
                    Balance = RoundMoney(b.Balance),
                    VestedBalance = b.VestedBalance is null ? null : RoundMoney(b.VestedBalance.Value),
                    LoanOutstanding = b.LoanOutstanding is null ? null : RoundMoney(b.LoanOutstanding.Value),
                    Source = b.Source ?? "",
                    Notes = b.Notes ?? "",
                })
                .OrderBy(b => b.BalanceId)
                .ThenBy(b => b.AccountId)
                .ThenBy(b => b.AsOfDate)
                .ToList(),
            snapshot.Categories
                .Select(c => new Category
                {
                    CategoryId = c.CategoryId,
                    Name = CleanParityString(c.Name),
                    ParentCategoryId = c.ParentCategoryId,
                    IsIncome = c.IsIncome,
                    Color = c.Color ?? "",
                    Icon = c.Icon ?? "",
                    Notes = c.Notes ?? "",
                })
                .OrderBy(c => c.CategoryId)
                .ToList(),
            snapshot.Transactions
                .Select(t => new LedgerTransaction
                {
                    TransactionId = t.TransactionId,
                    Date = NormalizeDateOnly(t.Date),
                    AccountId = t.AccountId,
                    AccountName = t.AccountName ?? "",
                    Amount = RoundMoney(t.Amount),
                    Description = t.Description ?? "",
                    Payee = t.Payee ?? "",
                    CategoryId = t.CategoryId,
                    Subcategory = t.Subcategory ?? "",
                    Tags = t.Tags ?? "",
                    TransferGroupId = t.TransferGroupId ?? "",
                    Source = t.Source ?? "",
                    Notes = t.Notes ?? "",
                    ExcludedFromBudget = t.ExcludedFromBudget,
                    ReportExclusionOverride = t.ReportExclusionOverride,
                    CategorySource = t.CategorySource ?? "",
                    SourceRowIdentity = t.SourceRowIdentity,
                })
                .OrderBy(t => t.TransactionId)
                .ToList(),
            snapshot.TransactionSplits
                .Select(s => new TransactionSplit
                {
                    SplitId = s.SplitId,
                    TransactionId = s.TransactionId,
                    CategoryId = s.CategoryId,
                    Amount = RoundMoney(s.Amount),
                    Notes = s.Notes ?? "",
                    CreatedAt = NormalizeDateOnly(s.CreatedAt),
                    IsBusiness = s.IsBusiness,
                })
                .OrderBy(s => s.TransactionId)
                .ThenBy(s => s.SplitId)
                .ToList(),
            snapshot.TransactionOverrides
                .Where(o => !string.IsNullOrWhiteSpace(o.PayeeContains))
                .Select(o => new TransactionOverride
                {
                    PayeeContains = CleanParityString(o.PayeeContains),
                    OverrideUsage = o.OverrideUsage ?? "",
                    Notes = o.Notes ?? "",
                })
                .OrderBy(o => o.PayeeContains, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            snapshot.Loans
                .Select(l => new Loan
                {
                    AccountId = l.AccountId,
                    LoanType = l.LoanType ?? "",
                    OriginalPrincipal = RoundMoney(l.OriginalPrincipal),
                    Apr = CanonicalDecimal(l.Apr),
                    OriginationDate = NormalizeDateOnly(l.OriginationDate),
                    MaturityDate = NormalizeDateOnly(l.MaturityDate),
                    MonthlyPayment = RoundMoney(l.MonthlyPayment),
                    EscrowMonthly = l.EscrowMonthly is null ? null : RoundMoney(l.EscrowMonthly.Value),
                    NextPaymentDate = NormalizeDateOnly(l.NextPaymentDate),
                    Collateral = l.Collateral ?? "",
                    Notes = l.Notes ?? "",
                })
                .OrderBy(l => l.AccountId)
                .ToList(),
            snapshot.Holdings
                .Select(h => new Holding
                {
                    HoldingId = h.HoldingId,
                    AccountId = h.AccountId,
                    Symbol = CleanParityString(h.Symbol).ToUpperInvariant(),
                    Name = h.Name ?? "",
                    Quantity = CanonicalDecimal(h.Quantity),
                    CostBasisTotal = RoundMoney(h.CostBasisTotal),
                    AsOfDate = NormalizeDateOnly(h.AsOfDate),
                    Notes = h.Notes ?? "",
                    AssetClass = h.AssetClass ?? "",
                    Lots = new List<HoldingLot>(),
                })
                .OrderBy(h => h.HoldingId)
                .ToList(),
            snapshot.HoldingLots
                .Select(l => new HoldingLot
                {
                    LotId = l.LotId,
                    HoldingId = l.HoldingId,
                    Quantity = CanonicalDecimal(l.Quantity),
                    CostBasisTotal = RoundMoney(l.CostBasisTotal),
                    PurchaseDate = NormalizeDateOnly(l.PurchaseDate),
                    Notes = l.Notes ?? "",
                })
                .OrderBy(l => l.HoldingId)
                .ThenBy(l => l.LotId)
                .ToList(),
            snapshot.Prices
                .Where(p => !string.IsNullOrWhiteSpace(p.Symbol))
                .Select(p => new SecurityPrice
                {
                    Symbol = CleanParityString(p.Symbol).ToUpperInvariant(),
                    Price = CanonicalDecimal(p.Price),
                    LastUpdated = NormalizeInstant(p.LastUpdated),
                    Source = p.Source ?? "",
                })
                .OrderBy(p => p.Symbol, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            snapshot.RetirementInputs
                .Where(r => !string.IsNullOrWhiteSpace(r.Key))
                .Select(r => new PersonalKeyValueRow(CleanParityString(r.Key), r.Value ?? "", r.Notes ?? ""))
                .OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            snapshot.EquityGrants
                .Select(g => new EquityGrant
                {
                    GrantId = g.GrantId,
                    AccountId = g.AccountId,
                    Ticker = CleanParityString(g.Ticker).ToUpperInvariant(),
                    GrantType = g.GrantType,
                    GrantDate = NormalizeDateOnly(g.GrantDate),
                    TotalShares = CanonicalDecimal(g.TotalShares),
                    StrikePrice = g.StrikePrice is null ? null : CanonicalDecimal(g.StrikePrice.Value),
                    FmvAtGrant = g.FmvAtGrant is null ? null : CanonicalDecimal(g.FmvAtGrant.Value),
                    Employer = g.Employer ?? "",
                    AwardCode = g.AwardCode ?? "",
                    Notes = g.Notes ?? "",
                    Vests = new List<EquityVest>(),
                })
                .OrderBy(g => g.GrantId)
                .ToList(),
            snapshot.EquityVests
                .Select(v => new EquityVest
                {
                    VestId = v.VestId,
                    GrantId = v.GrantId,
                    VestDate = NormalizeDateOnly(v.VestDate),
                    Shares = CanonicalDecimal(v.Shares),
                    FmvAtVest = v.FmvAtVest is null ? null : CanonicalDecimal(v.FmvAtVest.Value),
                    SharesWithheld = CanonicalDecimal(v.SharesWithheld),
                    Notes = v.Notes ?? "",
                })
                .OrderBy(v => v.GrantId)
                .ThenBy(v => v.VestDate)
                .ThenBy(v => v.VestId)
                .ToList(),
            snapshot.EquitySales
                .Select(s => new EquitySale
                {
                    SaleId = s.SaleId,
                    GrantId = s.GrantId,
                    Ticker = CleanParityString(s.Ticker).ToUpperInvariant(),
                    SaleDate = NormalizeDateOnly(s.SaleDate),
                    Shares = CanonicalDecimal(s.Shares),
                    PricePerShare = CanonicalDecimal(s.PricePerShare),
                    Notes = s.Notes ?? "",
                })
                .OrderBy(s => s.SaleId)
                .ToList());

    /// <summary>
    /// Returns the current revision for the household and year while holding the data write lease,
    /// so the read is serialized with other lease holders. A caller later passes this value to
    /// ConstructPhoneAccountantPack as expectedRevision.
    /// </summary>
    public string ReadPhoneAccountantPackRevision(Guid householdId, int year)
    {
        using var lease = AcquireDataWriteLease();
        return RequirePhoneAccountantPackSnapshot(householdId, year);
    }

    public PhoneAccountantPackSnapshot ConstructPhoneAccountantPack(
        Guid householdId,
        int year,
        string expectedRevision,
        DateTimeOffset generatedAt)
    {
        // The format check runs before the lease is taken, so a malformed revision fails at once
        // with ArgumentException instead of waiting for the lock.
        if (!IsLocalHash(expectedRevision))
            throw new ArgumentException("Invalid source revision.");
        using var lease = AcquireDataWriteLease();
        // Recomputed under the lease. If the data changed since the caller read the revision, the
        // export stops and the caller must reload.
        var revision = RequirePhoneAccountantPackSnapshot(householdId, year);
        if (revision != expectedRevision)
            throw new InvalidOperationException("Preparation changed. Reload before exporting.");
        // The pack is written into memory first, and its bytes are taken only after the post-write
        // check below passes.
        using var stream = new BoundedAccountantPackStream();
        // The checked revision is passed in so the pack records the state it was built from.
        // generatedAt is passed as a UTC DateTime.
        WriteAccountantPack(year, stream, null, generatedAt.UtcDateTime, revision);
        // Checks again after writing, still under the same lease, so a pack whose source changed
        // during construction is thrown away instead of returned.
        var finalRevision = RequirePhoneAccountantPackSnapshot(householdId, year);
        if (finalRevision != revision)
            throw new InvalidOperationException("Preparation changed during construction.");
        var bytes = stream.ToArray();
        // The info repeats the household, year and revision, names the zip file after the year,
        // and reports the archive's byte length. The tax context is loaded only after both
        // revision checks pass, the fixed "not-assessed" value is passed as is, and generatedAt is
        // converted to universal time.
        return new PhoneAccountantPackSnapshot(
            bytes,
            new PhoneAccountantPackInfo(
                householdId,
                year,
                revision,
                $"BrimeMex-AccountantPack-{year}.zip",
                "application/zip",
                bytes.LongLength,
                LoadAccountantTaxContext(),
                "not-assessed",
                generatedAt.ToUniversalTime()));
    }
}
