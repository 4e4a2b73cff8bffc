using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace ZenviVia.Services;

public partial class DataService
{

    public static EquityGrantType NormalizeGrantType(string? s)
    {
        var raw = (s ?? "").Trim();
        // Blank input and any text matching nothing below fall back to Rsu.
        if (raw.Length == 0) return EquityGrantType.Rsu;
        // Exact enum names win before the substring checks. The checks run in order, so text
        // containing both "RSU" and "ISO" maps to Rsu.
        if (Enum.TryParse(raw, ignoreCase: true, out EquityGrantType parsed)) return parsed;
        var u = raw.ToUpperInvariant();
        if (u.Contains("RSU") || u.Contains("RESTRICTED")) return EquityGrantType.Rsu;
        if (u.Contains("ESPP") || u.Contains("PURCHASE")) return EquityGrantType.Espp;
        if (u.Contains("ISO") || u.Contains("INCENTIVE")) return EquityGrantType.Iso;
        if (u.Contains("NSO") || u.Contains("NQSO") || u.Contains("NONQUAL") || u.Contains("NON-QUAL")) return EquityGrantType.Nso;
        return EquityGrantType.Rsu;
    }

    /// <summary>
    /// Finds an existing stored grant matching an incoming one: same ticker plus either
    /// the same award code, or, failing that, the same grant date. Lets the workbooks
    /// carry grants the stock-plan export has not exercised, without duplicating rows.
    /// </summary>
    public int? FindExistingGrantId(string? ticker, DateTime grantDate, string? awardCode)
        => MatchGrantId(LoadEquityGrants(), ticker, grantDate, awardCode);

    /// <summary>
    /// Adds the grants a workbook knows about that are not already present, so plans
    /// with future grants appear in the grant book ahead of the stock-plan export.
    /// Never overwrites an existing grant. Returns how many grants were added and skipped.
    /// </summary>
    public EquityImportResult ImportEquityGrants(IEnumerable<EquityGrant> incoming)
    {
        var existing = LoadEquityGrants();
        int grantsAdded = 0;
        int grantsSkipped = 0;
        foreach (var g in incoming)
        {
            // Rows without a ticker or with no positive share count are counted as skipped and
            // never saved.
            if (string.IsNullOrWhiteSpace(g.Ticker) || g.TotalShares <= 0m) { grantsSkipped++; continue; }
            if (MatchGrantId(existing, g.Ticker, g.GrantDate, g.AwardCode) is not null) { grantsSkipped++; continue; }
            // Saving with ID 0 creates the grant — SaveEquityGrant fills the next ID
            // from the stored book.
            g.GrantId = 0;
            SaveEquityGrant(g);
            // Adding the new grant to the working list makes a repeat of it later in the same
            // batch count as a duplicate.
            existing.Add(g);
            grantsAdded++;
        }
        // This import only creates grants, so the vest and sale counts are always zero.
        return new EquityImportResult(grantsAdded, 0, 0, grantsSkipped);
    }

    /// <summary>
    /// Imports a schedule of planned (still unvested) RSU tranches into the durable
    /// store: grants keyed by their workbook award code, and one vest row per planned
    /// tranche. Vests already present for the same grant + date are left alone, so a
    /// re-import of an updated projection tops up new tranches without duplicating
    /// old ones.
    /// </summary>
    public EquityImportResult ImportEquityVests(IEnumerable<EquityVestImportRow> rows)
    {
        var incoming = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Ticker) && r.Shares > 0m)
            .ToList();
        if (incoming.Count == 0) return new EquityImportResult(0, 0, 0, 0);

        var grants = LoadEquityGrants();
        // The set holds (grant, vest day) pairs. The Add below both checks and records a pair, so
        // a duplicate inside the same batch is skipped as well.
        var existingVests = LoadEquityVests()
            .Select(v => (v.GrantId, Date: v.VestDate.Date))
            .ToHashSet();

        // Rows are grouped by ticker plus award code, or by ticker plus grant date
        // when the row carries no award code.
        string Key(EquityVestImportRow r) => string.IsNullOrWhiteSpace(r.AwardCode) ? $"{r.Ticker.Trim().ToUpperInvariant()}|D|{r.GrantDate:yyyy-MM-dd}" : r.Ticker.Trim().ToUpperInvariant() + "|C|" + r.AwardCode.Trim().ToUpperInvariant();

        int grantsAdded = 0, vestsAdded = 0, skipped = 0;
        foreach (var group in incoming.GroupBy(Key))
        {
            var first = group.First();
            // Without a grant date on the group's first row, the earliest vest date in the group
            // stands in as the grant date.
            var grantDate = first.GrantDate == default ? group.Min(r => r.VestDate) : first.GrantDate;
            var grantId = MatchGrantId(grants, first.Ticker, grantDate, first.AwardCode);
            EquityGrant? created = null;
            if (grantId is null)
            {
                // TotalShares starts at zero and is set from the added vests after the loop.
                created = new EquityGrant
                {
                    Ticker = first.Ticker,
                    GrantType = first.GrantType,
                    GrantDate = grantDate,
                    TotalShares = 0m,
                    AwardCode = first.AwardCode,
                    Notes = "Imported from a vesting-schedule file.",
                };
                // Saving with ID 0 assigns the next ID, which is read back below.
                SaveEquityGrant(created);
                // Later groups in this batch can then match the grant just created.
                grants.Add(created);
                grantId = created.GrantId;
                grantsAdded++;
            }

            var addedSum = 0m;
            foreach (var r in group.OrderBy(r => r.VestDate))
            {
                if (!existingVests.Add((grantId.Value, r.VestDate.Date))) { skipped++; continue; }
                SaveEquityVest(new EquityVest
                {
                    GrantId = grantId.Value,
                    VestDate = r.VestDate,
                    Shares = r.Shares,
                    FmvAtVest = r.FmvAtVest,
                    SharesWithheld = r.SharesWithheld,
                });
                addedSum += r.Shares;
                vestsAdded++;
            }

            // A grant created here covers the schedule's whole universe, so its size is
            // the sum of its vests. An existing grant without a total gets the sum of
            // all its stored vests; one with a total keeps it.
            var grant = created ?? grants.FirstOrDefault(g => g.GrantId == grantId);
            if (grant is not null && grant.TotalShares <= 0m)
            {
                // For an existing grant the total is re-read from the store, because vests from
                // earlier imports count too.
                var total = created is not null
                    ? addedSum
                    : LoadEquityVests().Where(v => v.GrantId == grantId).Sum(v => v.Shares);
                // The grant is rewritten only when its total actually changes.
                if (total > 0m && grant.TotalShares != total)
                {
                    grant.TotalShares = total;
                    SaveEquityGrant(grant);
                }
            }
        }
        return new EquityImportResult(grantsAdded, vestsAdded, 0, skipped);
    }

    /// <summary>
    /// Banks a parsed RSU forecast: forward-looking tranches as vest rows, keyed by
    /// their paper award code. Already-vested tranches belong to the completed-vesting
    /// ledger (ImportVestedLedgerToStore), which can reconstruct cost basis — a
    /// forecast sheet does not carry it.
    /// </summary>
    public EquityImportResult ImportRsuForecastToStore(RsuForecast forecast, string ticker)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(t) || forecast.Events.Count == 0)
            return new EquityImportResult(0, 0, 0, 0);

        var rows = forecast.Events
            .Where(e => e.VestDate.Date > DateTime.Today.Date)
            .Select(e => new EquityVestImportRow
            {
                Ticker = t,
                GrantType = EquityGrantType.Rsu,
                GrantDate = e.AwardDate,
                AwardCode = e.AwardCode ?? "",
                VestDate = e.VestDate,
                Shares = (decimal)e.Quantity,
                FmvAtVest = null,
                SharesWithheld = 0m,
            });
        return ImportEquityVests(rows);
    }

    /// <summary>
    /// Banks a vesting-history ledger: each vesting lot becomes a vest row (with its
    /// FMV at vest, so the cost basis is explainable long after the plan import has
    /// dropped those paper grants), and each sale becomes a sale not tied to a grant.
    /// </summary>
    public EquityImportResult ImportVestedLedgerToStore(VestedRsuLedger ledger, string ticker)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(t)) return new EquityImportResult(0, 0, 0, 0);

        // Ledger lots carry no award code, so they group and match on ticker and grant date.
        var rows = ledger.Lots.Select(l => new EquityVestImportRow
        {
            Ticker = t,
            GrantType = EquityGrantType.Rsu,
            GrantDate = l.GrantDate,
            AwardCode = "",
            VestDate = l.VestDate,
            Shares = (decimal)l.Quantity,
            FmvAtVest = l.CostBasisPerShare,
            SharesWithheld = 0m,
        });
        var grantsAndVests = ImportEquityVests(rows);

        int salesAdded = 0;
        // The skipped count also includes vests and grants skipped by the vest import.
        var skipped = grantsAndVests.Skipped;
        var existingSales = LoadEquitySales()
            .Select(e => Key(e.Ticker, e.SaleDate, e.Shares, e.PricePerShare))
            .ToHashSet();
        foreach (var s in ledger.Sales)
        {
            // A sale with the same ticker, date, share count and price as a stored one, or one
            // earlier in this ledger, is counted as skipped.
            if (!existingSales.Add(Key(t, s.SaleDate, (decimal)s.Quantity, s.PricePerShare))) { skipped++; continue; }
            SaveEquitySale(new EquitySale
            {
                GrantId = 0, // never guessed
                Ticker = t,
                SaleDate = s.SaleDate,
                Shares = (decimal)s.Quantity,
                PricePerShare = s.PricePerShare,
            });
            salesAdded++;
        }
        return new EquityImportResult(
            grantsAndVests.GrantsAdded,
            grantsAndVests.VestsAdded,
            salesAdded,
            skipped);
    }

    /// <summary>
    /// Missing fields and bad data do not throw, values are trimmed, and lines starting with '#'
    /// are ignored.
    /// </summary>
    private static CsvConfiguration EquityCsvConfig() => new(CultureInfo.InvariantCulture)
    {
        HasHeaderRecord = true,
        MissingFieldFound = null,
        BadDataFound = null,
        TrimOptions = TrimOptions.Trim,
        Comment = '#',
        AllowComments = true,
    };

    private decimal? ParseNullableMoney(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return ParseMoney(s);
    }

    /// <summary>
    /// Null is written as an empty field, which ParseNullableMoney reads back as null. Values keep
    /// two to six decimals: 12.5 gives "12.50" and 1.2345678 gives "1.234568".
    /// </summary>
    private static string FmtNullableMoney(decimal? v) => v?.ToString("0.00####", CultureInfo.InvariantCulture) ?? "";

    private static EquityGrantType ParseGrantType(string? s)
        => Enum.TryParse<EquityGrantType>((s ?? "").Trim(), ignoreCase: true, out var t) ? t : EquityGrantType.Rsu;

    public List<EquityGrant> LoadEquityGrants(string fileName = "equity-grants.csv")
    {
        // For the default file the SQLite snapshot is canonical when available;
        // otherwise grants and their vests are read from the flat CSV files.
        if (IsDefaultPersonalSqliteReadFile(fileName, "equity-grants.csv")
            && TryLoadPersonalSqliteReadSnapshot(out var sqliteSnapshot, out _))
            return sqliteSnapshot.EquityGrants.Select(CopyPersonalEquityGrantWithVests).ToList();

        var grants = LoadEquityGrantsRaw(fileName);
        if (grants.Count == 0) return grants;
        // Vests always come from equity-vests.csv, whatever grants file is read. Grants without
        // vests keep their default Vests.
        var vestsByGrant = LoadEquityVestsFromFlatFile("equity-vests.csv")
            .GroupBy(v => v.GrantId)
            .ToDictionary(g => g.Key, g => g.OrderBy(v => v.VestDate).ToList());
        foreach (var g in grants)
            if (vestsByGrant.TryGetValue(g.GrantId, out var vests))
                g.Vests = vests;
        return grants;
    }

    private List<EquityGrant> LoadEquityGrantsRaw(string fileName)
    {
        var result = new List<EquityGrant>();
        if (!DataFileExists(fileName)) return result;
        using var reader = new StringReader(ReadDataText(fileName));
        using var csv = new CsvHelper.CsvReader(reader, EquityCsvConfig());
        // The first record is taken as the header, so field lookups below go by column name.
        csv.Read(); csv.ReadHeader();
        while (csv.Read())
        {
            // Rows without an integer ID are skipped. Other fields that fail to parse fall back to
            // their defaults, such as AccountId 0 and a default grant date.
            if (!int.TryParse(csv.GetField("GrantId"), out var gid)) continue;
            int.TryParse(csv.GetField("AccountId"), out var accId);
            DateTime.TryParse(csv.GetField("GrantDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var gd);
            result.Add(new EquityGrant
            {
                GrantId = gid,
                AccountId = accId,
                Ticker = (csv.GetField("Ticker") ?? "").ToUpperInvariant(),
                GrantType = ParseGrantType(csv.GetField("GrantType")),
                GrantDate = gd,
                TotalShares = ParseMoney(csv.GetField("TotalShares")),
                StrikePrice = ParseNullableMoney(csv.GetField("StrikePrice")),
                FmvAtGrant = ParseNullableMoney(csv.GetField("FmvAtGrant")),
                Employer = csv.GetField("Employer") ?? "",
                AwardCode = csv.GetField("AwardCode") ?? "",
                Notes = csv.GetField("Notes") ?? "",
            });
        }
        return result;
    }

    public void SaveEquityGrant(EquityGrant g, string fileName = "equity-grants.csv") => WithDataWriteLock(() =>
    {
        // The next ID is chosen inside the write lock, so two concurrent saves do not take the
        // same ID.
        if (g.GrantId <= 0) g.GrantId = NextCsvId(fileName, "GrantId");
        SaveCsvRow(fileName, "GrantId", g.GrantId, new[]
        {
            "GrantId", "AccountId", "Ticker", "GrantType", "GrantDate", "TotalShares",
            "StrikePrice", "FmvAtGrant", "Employer", "AwardCode", "Notes",
        }, new[]
        {
            g.GrantId.ToString(), g.AccountId.ToString(), g.Ticker.ToUpperInvariant(),
            g.GrantType.ToString(), g.GrantDate.ToString("yyyy-MM-dd"),
            g.TotalShares.ToString("0.####", CultureInfo.InvariantCulture),
            FmtNullableMoney(g.StrikePrice), FmtNullableMoney(g.FmvAtGrant),
            Esc(g.Employer), Esc(g.AwardCode), Esc(g.Notes),
        });
    });

    public void DeleteEquityGrant(int grantId, string fileName = "equity-grants.csv") => WithDataWriteLock(() =>
    {
        // Deleting a grant also removes its vests and sales under the same write lock.
        DeleteCsvRowById(fileName, "GrantId", grantId);
        DeleteVestsForGrant(grantId, "equity-vests.csv");
        DeleteSalesForGrant(grantId, "equity-sales.csv");
    });

    public List<EquityVest> LoadEquityVests(string fileName = "equity-vests.csv")
    {
        // Same source order as LoadEquityGrants.
        if (IsDefaultPersonalSqliteReadFile(fileName, "equity-vests.csv")
            && TryLoadPersonalSqliteReadSnapshot(out var sqliteSnapshot, out _))
            return sqliteSnapshot.EquityVests.Select(CopyEquityVest).ToList();

        return LoadEquityVestsFromFlatFile(fileName);
    }

    private List<EquityVest> LoadEquityVestsFromFlatFile(string fileName)
    {
        var result = new List<EquityVest>();
        if (!DataFileExists(fileName)) return result;
        using var reader = new StringReader(ReadDataText(fileName));
        using var csv = new CsvHelper.CsvReader(reader, EquityCsvConfig());
        csv.Read(); csv.ReadHeader();
        while (csv.Read())
        {
            if (!int.TryParse(csv.GetField("VestId"), out var vid)) continue;
            int.TryParse(csv.GetField("GrantId"), out var grantId);
            DateTime.TryParse(csv.GetField("VestDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d);
            result.Add(new EquityVest
            {
                VestId = vid,
                GrantId = grantId,
                VestDate = d,
                Shares = ParseMoney(csv.GetField("Shares")),
                FmvAtVest = ParseNullableMoney(csv.GetField("FmvAtVest")),
                SharesWithheld = ParseMoney(csv.GetField("SharesWithheld")),
                Notes = csv.GetField("Notes") ?? "",
            });
        }
        return result;
    }

    public void SaveEquityVest(EquityVest v, string fileName = "equity-vests.csv") => WithDataWriteLock(() =>
    {
        if (v.VestId <= 0) v.VestId = NextCsvId(fileName, "VestId");
        SaveCsvRow(fileName, "VestId", v.VestId, new[]
        {
            "VestId", "GrantId", "VestDate", "Shares", "FmvAtVest", "SharesWithheld", "Notes",
        }, new[]
        {
            v.VestId.ToString(), v.GrantId.ToString(), v.VestDate.ToString("yyyy-MM-dd"),
            v.Shares.ToString("0.####", CultureInfo.InvariantCulture),
            FmtNullableMoney(v.FmvAtVest),
            v.SharesWithheld.ToString("0.####", CultureInfo.InvariantCulture),
            Esc(v.Notes),
        });
    });

    public void DeleteEquityVest(int vestId, string fileName = "equity-vests.csv") => WithDataWriteLock(() =>
    {
        DeleteCsvRowById(fileName, "VestId", vestId);
    });

    private void DeleteVestsForGrant(int grantId, string fileName = "equity-vests.csv")
    {
        if (!DataFileExists(fileName)) return;
        var rows = LoadEquityVests(fileName);
        var kept = rows.Where(v => v.GrantId != grantId).ToList();
        // Nothing is rewritten when no vest belonged to the grant.
        if (kept.Count == rows.Count) return;
        RewriteEquityVests(kept, fileName);
    }
}
