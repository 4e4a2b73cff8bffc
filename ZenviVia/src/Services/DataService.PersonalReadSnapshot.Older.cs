/*
 * Loads personal equity grants, vests and sales from flat CSV files, keeping the last row for each
 * id. It also reshapes snapshots in two directions: a flattened form for SQLite, where holdings
 * carry no lots and grants carry no vests, and a nested form for reads, where lots and vests are
 * regrouped under their parents. Every row passes through a copy helper that turns null strings
 * into "". Snapshots are compared store by store using row count, a cents total and a JSON hash,
 * and the result is a parity report listing each divergence as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.FinanceCore;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Each grant is copied with an empty Vests list, so any nesting in the file is dropped, and
    /// vests are attached only by the read reconstruction. Duplicate GrantIds collapse to one row.
    /// </summary>
    private IReadOnlyList<EquityGrant> LoadPersonalEquityGrantsFromFlatFile()
    {
        IReadOnlyList<EquityGrant> grants = LoadEquityGrantsRaw("equity-grants.csv")
            .Select(CopyEquityGrantWithoutVests)
            .ToList();

        // If two rows share GrantId 7, the row read later replaces the earlier one.
        return LastWinsBy(grants, g => g.GrantId);
    }

    /// <summary>
    /// Vests are deduplicated on VestId rather than grouped by grant; grouping under grants happens
    /// in ReconstructPersonalEquityGrantsForRead.
    /// </summary>
    private IReadOnlyList<EquityVest> LoadPersonalEquityVestsFromFlatFile()
    {
        IReadOnlyList<EquityVest> vests = LoadEquityVestsFromFlatFile("equity-vests.csv")
            .Select(CopyEquityVest)
            .ToList();

        return LastWinsBy(vests, v => v.VestId);
    }

    /// <summary>
    /// Sales are keyed by SaleId, so several sales of the same grant survive as separate rows.
    /// </summary>
    private IReadOnlyList<EquitySale> LoadPersonalEquitySalesFromFlatFile()
    {
        IReadOnlyList<EquitySale> sales = LoadEquitySalesFromFlatFile("equity-sales.csv")
            .Select(CopyEquitySale)
            .ToList();

        return LastWinsBy(sales, s => s.SaleId);
    }

    /// <summary>
    /// Holdings lose their Lots and grants lose their Vests, so child rows exist only in the
    /// HoldingLots and EquityVests lists. The other lists are passed through as the same list
    /// instances, not copied.
    /// </summary>
    private static PersonalSqliteSnapshot StripPersonalReadSnapshotForSqlite(PersonalSqliteSnapshot snapshot)
    {
        return new PersonalSqliteSnapshot(
            snapshot.Accounts,
            snapshot.AccountBalances,
            snapshot.Categories,
            snapshot.Transactions,
            snapshot.TransactionSplits,
            snapshot.TransactionOverrides,
            snapshot.Loans,
            snapshot.Holdings.Select(CopyHoldingWithoutLots).ToList(),
            snapshot.HoldingLots,
            snapshot.Prices,
            snapshot.RetirementInputs,
            snapshot.EquityGrants.Select(CopyEquityGrantWithoutVests).ToList(),
            snapshot.EquityVests.Select(CopyEquityVest).ToList(),
            snapshot.EquitySales.Select(CopyEquitySale).ToList());
    }

    /// <summary>
    /// Every list is rebuilt with ToList or a copy helper, so the returned snapshot shares no list
    /// instance with the input. Retirement rows have null Key, Value or Notes replaced with "".
    /// </summary>
    private static PersonalSqliteSnapshot ReconstructPersonalSqliteSnapshotForRead(PersonalSqliteSnapshot snapshot)
    {
        return new PersonalSqliteSnapshot(
            snapshot.Accounts.ToList(),
            snapshot.AccountBalances.ToList(),
            snapshot.Categories.ToList(),
            snapshot.Transactions.ToList(),
            snapshot.TransactionSplits.ToList(),
            snapshot.TransactionOverrides.ToList(),
            snapshot.Loans.ToList(),
            ReconstructPersonalHoldingsForRead(snapshot.Holdings, snapshot.HoldingLots),
            snapshot.HoldingLots.Select(CopyHoldingLot).ToList(),
            snapshot.Prices.ToList(),
            snapshot.RetirementInputs.Select(r => new PersonalKeyValueRow(r.Key ?? "", r.Value ?? "", r.Notes ?? "")).ToList(),
            ReconstructPersonalEquityGrantsForRead(snapshot.EquityGrants, snapshot.EquityVests),
            snapshot.EquityVests.Select(CopyEquityVest).ToList(),
            snapshot.EquitySales.Select(CopyEquitySale).ToList());
    }

    /// <summary>
    /// Lots are grouped by HoldingId and ordered by PurchaseDate, then LotId, so ties on date still
    /// give a fixed order.
    /// </summary>
    private static List<Holding> ReconstructPersonalHoldingsForRead(
        IReadOnlyList<Holding> holdings,
        IReadOnlyList<HoldingLot> lots)
    {
        var lotsByHolding = lots
            .GroupBy(l => l.HoldingId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(l => l.PurchaseDate).ThenBy(l => l.LotId).Select(CopyHoldingLot).ToList());

        return holdings.Select(h =>
        {
            var copy = CopyHoldingWithoutLots(h);
            // Only holdings that have lots get their Quantity and CostBasisTotal replaced by lot
            // sums; holdings without lots keep their stored values and an empty Lots list. For
            // example, lots of 10 shares costing 100 and 5 shares costing 60 give Quantity 15 and
            // CostBasisTotal 160.
            if (lotsByHolding.TryGetValue(copy.HoldingId, out var holdingLots) && holdingLots.Count > 0)
            {
                copy.Lots = holdingLots;
                copy.Quantity = holdingLots.Sum(l => l.Quantity);
                copy.CostBasisTotal = holdingLots.Sum(l => l.CostBasisTotal);
            }
            return copy;
        }).ToList();
    }

    /// <summary>
    /// Numbers and dates are copied as they are, null strings become "", and Lots starts as a new
    /// empty list rather than the source's list.
    /// </summary>
    private static Holding CopyHoldingWithoutLots(Holding h)
    {
        return new Holding
        {
            HoldingId = h.HoldingId,
            AccountId = h.AccountId,
            Symbol = h.Symbol ?? "",
            Name = h.Name ?? "",
            Quantity = h.Quantity,
            CostBasisTotal = h.CostBasisTotal,
            AsOfDate = h.AsOfDate,
            Notes = h.Notes ?? "",
            AssetClass = h.AssetClass ?? "",
            Lots = new List<HoldingLot>()
        };
    }

    /// <summary>
    /// Lots carry no child list, so this is a field copy with only Notes normalised from null to
    /// "".
    /// </summary>
    private static HoldingLot CopyHoldingLot(HoldingLot l)
    {
        return new HoldingLot
        {
            LotId = l.LotId,
            HoldingId = l.HoldingId,
            Quantity = l.Quantity,
            CostBasisTotal = l.CostBasisTotal,
            PurchaseDate = l.PurchaseDate,
            Notes = l.Notes ?? "",
            CurrentPrice = l.CurrentPrice
        };
    }

    /// <summary>
    /// Unlike holdings, a grant's TotalShares and other values are not recomputed from its vests.
    /// Only the Vests list is attached, ordered by VestDate, then VestId.
    /// </summary>
    private static List<EquityGrant> ReconstructPersonalEquityGrantsForRead(
        IReadOnlyList<EquityGrant> grants,
        IReadOnlyList<EquityVest> vests)
    {
        var vestsByGrant = vests
            .GroupBy(v => v.GrantId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(v => v.VestDate).ThenBy(v => v.VestId).Select(CopyEquityVest).ToList());

        return grants.Select(g =>
        {
            var copy = CopyEquityGrantWithoutVests(g);
            // A grant with no matching vests keeps the empty list created by
            // CopyEquityGrantWithoutVests.
            if (vestsByGrant.TryGetValue(copy.GrantId, out var grantVests))
                copy.Vests = grantVests;
            return copy;
        }).ToList();
    }

    /// <summary>
    /// Ticker, Employer, AwardCode and Notes are normalised from null to "". Vests is always a new
    /// empty list.
    /// </summary>
    private static EquityGrant CopyEquityGrantWithoutVests(EquityGrant g)
    {
        return new EquityGrant
        {
            GrantId = g.GrantId,
            AccountId = g.AccountId,
            Ticker = g.Ticker ?? "",
            GrantType = g.GrantType,
            GrantDate = g.GrantDate,
            TotalShares = g.TotalShares,
            StrikePrice = g.StrikePrice,
            FmvAtGrant = g.FmvAtGrant,
            Employer = g.Employer ?? "",
            AwardCode = g.AwardCode ?? "",
            Notes = g.Notes ?? "",
            Vests = new List<EquityVest>()
        };
    }

    /// <summary>
    /// Every field is copied, and Notes is normalised from null to "".
    /// </summary>
    private static EquityVest CopyEquityVest(EquityVest v)
    {
        return new EquityVest
        {
            VestId = v.VestId,
            GrantId = v.GrantId,
            VestDate = v.VestDate,
            Shares = v.Shares,
            FmvAtVest = v.FmvAtVest,
            SharesWithheld = v.SharesWithheld,
            Notes = v.Notes ?? ""
        };
    }

    /// <summary>
    /// The copy keeps GrantId, so a sale stays linked to its grant.
    /// </summary>
    private static EquitySale CopyEquitySale(EquitySale s)
    {
        return new EquitySale
        {
            SaleId = s.SaleId,
            GrantId = s.GrantId,
            Ticker = s.Ticker ?? "",
            SaleDate = s.SaleDate,
            Shares = s.Shares,
            PricePerShare = s.PricePerShare,
            Notes = s.Notes ?? ""
        };
    }

    /// <summary>
    /// Assigning through the dictionary indexer overwrites the earlier value, so the last row for
    /// each key wins. A key selector that returns null throws, because Dictionary rejects null
    /// keys. A comparer such as StringComparer.OrdinalIgnoreCase can merge keys that differ only in
    /// case.
    /// </summary>
    private static List<T> LastWinsBy<T, TKey>(
        IEnumerable<T> rows,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey>? comparer = null)
        where TKey : notnull
    {
        // Without a comparer, the dictionary uses the key type's default equality.
        var deduped = comparer is null
            ? new Dictionary<TKey, T>()
            : new Dictionary<TKey, T>(comparer);
        foreach (var row in rows)
            deduped[keySelector(row)] = row;
        return deduped.Values.ToList();
    }

    /// <summary>
    /// Both snapshots are normalised before metrics are built, so both sides are measured the same
    /// way. Metrics are matched by store name, so a store that appears only in the actual metrics
    /// produces no divergence.
    /// </summary>
    private static PersonalSqliteParityReport ComparePersonalSqliteSnapshots(
        string reason,
        PersonalSqliteSnapshot expected,
        PersonalSqliteSnapshot actual)
    {
        PersonalSqliteSnapshot normalizedExpected = NormalizeForPersonalSqliteParity(expected);
        PersonalSqliteSnapshot normalizedActual = NormalizeForPersonalSqliteParity(actual);
        IReadOnlyList<PersonalSqliteParityMetric> expectedMetrics = BuildPersonalParityMetrics(normalizedExpected);
        IReadOnlyList<PersonalSqliteParityMetric> actualMetrics = BuildPersonalParityMetrics(normalizedActual);
        var divergences = new List<string>();

        foreach (PersonalSqliteParityMetric expectedMetric in expectedMetrics)
        {
            // The lookup is a linear search by Store name over the actual metrics list.
            PersonalSqliteParityMetric? actualMetric = actualMetrics.FirstOrDefault(m => m.Store == expectedMetric.Store);
            if (actualMetric is null)
            {
                divergences.Add($"{expectedMetric.Store}: missing from SQLite parity metrics.");
                continue;
            }

            // Each metric that differs adds its own message, so one store can produce up to three
            // divergence lines.
            if (actualMetric.RowCount != expectedMetric.RowCount)
                divergences.Add($"{expectedMetric.Store}: row count flat={expectedMetric.RowCount} sqlite={actualMetric.RowCount}.");
            if (actualMetric.AmountCentsSum != expectedMetric.AmountCentsSum)
                divergences.Add($"{expectedMetric.Store}: amount cents flat={expectedMetric.AmountCentsSum} sqlite={actualMetric.AmountCentsSum}.");
            // Hashes must match exactly, including case, because the comparison is ordinal.
            if (!string.Equals(actualMetric.DtoHash, expectedMetric.DtoHash, StringComparison.Ordinal))
                divergences.Add($"{expectedMetric.Store}: DTO hash flat={expectedMetric.DtoHash} sqlite={actualMetric.DtoHash}.");
        }

        // Both outcomes carry the actual metrics, so callers can inspect the SQLite side even when
        // the snapshots match.
        return divergences.Count == 0
            ? PersonalSqliteParityReport.Match(reason, actualMetrics)
            : PersonalSqliteParityReport.Diverged(reason, divergences, actualMetrics);
    }

    /// <summary>
    /// Builds one metric per store, 14 entries in a fixed order. Stores without a money column pass
    /// 0, so for them only the row count and hash can differ.
    /// </summary>
    private static IReadOnlyList<PersonalSqliteParityMetric> BuildPersonalParityMetrics(PersonalSqliteSnapshot snapshot)
    {
        return new[]
        {
            PersonalMetric("accounts", snapshot.Accounts, 0),
            PersonalMetric("account_balances", snapshot.AccountBalances, snapshot.AccountBalances.Sum(b =>
                ToCents(b.Balance) + ToCents(b.VestedBalance ?? 0m) + ToCents(b.LoanOutstanding ?? 0m))),
            PersonalMetric("categories", snapshot.Categories, 0),
            PersonalMetric("ledger_transactions", snapshot.Transactions, snapshot.Transactions.Sum(t => ToCents(t.Amount))),
            PersonalMetric("transaction_splits", snapshot.TransactionSplits, snapshot.TransactionSplits.Sum(s => ToCents(s.Amount))),
            PersonalMetric("transaction_overrides", snapshot.TransactionOverrides, 0),
            PersonalMetric("loans", snapshot.Loans, snapshot.Loans.Sum(l => ToCents(l.OriginalPrincipal) + ToCents(l.MonthlyPayment) + ToCents(l.EscrowMonthly ?? 0m))),
            PersonalMetric("holdings", snapshot.Holdings, snapshot.Holdings.Sum(h => ToCents(h.CostBasisTotal))),
            PersonalMetric("holding_lots", snapshot.HoldingLots, snapshot.HoldingLots.Sum(l => ToCents(l.CostBasisTotal))),
            PersonalMetric("prices", snapshot.Prices, 0),
            PersonalMetric("retirement_inputs", snapshot.RetirementInputs, 0),
            PersonalMetric("equity_grants", snapshot.EquityGrants, 0),
            PersonalMetric("equity_vests", snapshot.EquityVests, 0),
            PersonalMetric("equity_sales", snapshot.EquitySales, 0)
        };
    }

    /// <summary>
    /// Row count and cents total show the kind of mismatch, while the hash of the whole serialised
    /// row list also catches changes in fields that are not counted or summed.
    /// </summary>
    private static PersonalSqliteParityMetric PersonalMetric<T>(string store, IReadOnlyCollection<T> rows, long amountCentsSum)
    {
        return new PersonalSqliteParityMetric(
            store,
            rows.Count,
            amountCentsSum,
            HashJson(rows));
    }

    /// <summary>
    /// Formats the value without trailing zeros and parses it back with the invariant culture,
    /// which removes excess scale. For example, 1.500m becomes 1.5m, so two values that are
    /// numerically equal end up with the same decimal representation.
    /// </summary>
    private static decimal CanonicalDecimal(decimal value)
    {
        return decimal.Parse(value.ToString("0.############################", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }
}
