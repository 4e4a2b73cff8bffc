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
    public Retirement401kActivity Load401kActivity(string? fileName = null)
    {
        // Quotes only toggle whether a comma splits the field and are never kept in the value, so
        // a doubled quote inside a quoted field adds nothing to it.
        string[] Split(string line)
        {
            var parts = new List<string>();
            var buf = new StringBuilder();
            bool q = false;
            foreach (var ch in line)
            {
                if (ch == '"') { q = !q; continue; }
                if (ch == ',' && !q) { parts.Add(buf.ToString()); buf.Clear(); continue; }
                buf.Append(ch);
            }
            parts.Add(buf.ToString());
            return parts.ToArray();
        }

        var result = new Retirement401kActivity();
        fileName ??= FirstImportMatching("401k_*.csv");
        if (fileName == null || !DataFileExists(fileName)) return result;

        var path = ReadDataLines(fileName);
        // Lines before the header row are skipped; without a header starting with
        // "Date,Transaction" the result stays empty.
        var headerIdx = -1;
        for (int i = 0; i < path.Length; i++)
            if (path[i].StartsWith("Date,Transaction", StringComparison.OrdinalIgnoreCase)) { headerIdx = i; break; }
        if (headerIdx < 0) return result; // malformed — soft no-op

        for (int i = headerIdx + 1; i < path.Length; i++)
        {
            var line = path[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            var p = Split(line);
            if (p.Length < 3) continue;
            // Rows whose first field is not an MM/dd/yyyy date, such as trailing totals, are
            // skipped rather than failing the load.
            if (!DateTime.TryParseExact(p[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) continue;
            var type = (p[1] ?? "").Trim();
            var amt = ParseMoney(p[2]);
            // Zero amounts are dropped, so they never create a month or count toward a median.
            if (amt == 0) continue;
            result.Transactions.Add(new Retirement401kTxn { Date = date, Transaction = type, Amount = amt });
        }

        // Median employee contribution as a salary-scale anchor.
        var contribAmts = result.Transactions
            .Where(t => t.Transaction.Equals("Contribution", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Amount)
            .OrderBy(a => a)
            .ToList();
        // For an even count this takes the upper middle value: with contributions 100, 200, 300
        // and 400, index 2 gives 300, so the threshold becomes 600.
        var contribMedian = contribAmts.Count > 0 ? contribAmts[contribAmts.Count / 2] : 0m;
        var trueUpThreshold = contribMedian * 2m;

        // Months are keyed by their first day and added in ascending order, so the last entry of
        // MonthlyTotals is the latest month with data.
        foreach (var g in result.Transactions.GroupBy(t => new DateTime(t.Date.Year, t.Date.Month, 1)).OrderBy(g => g.Key))
        {
            var m = new Retirement401kMonth { Month = g.Key };
            foreach (var t in g)
            {
                var ttrim = t.Transaction;
                if (ttrim.Equals("Contribution", StringComparison.OrdinalIgnoreCase))
                {
                    // A contribution at least twice the median counts as an employer true-up. When
                    // the threshold is zero or negative, every contribution stays an own
                    // contribution.
                    if (trueUpThreshold > 0m && t.Amount >= trueUpThreshold)
                        m.EmployerTrueUp += t.Amount;
                    else
                        m.OwnContribution += t.Amount;
                }
                else if (ttrim.Equals("Loan Repayment", StringComparison.OrdinalIgnoreCase)) m.LoanRepayment += t.Amount;
                else if (ttrim.Equals("Dividend", StringComparison.OrdinalIgnoreCase)) m.Dividend += t.Amount;
                else if (ttrim.Equals("Additional Credits", StringComparison.OrdinalIgnoreCase)) m.AdditionalCredits += t.Amount;
                else if (ttrim.Equals("Fund Transfer", StringComparison.OrdinalIgnoreCase)) m.FundTransfer += t.Amount;
                else m.Other += t.Amount;
            }
            result.MonthlyTotals.Add(m);
        }

        // Median loan repayment per period.
        var loanAmts = result.Transactions
            .Where(t => t.Transaction.Equals("Loan Repayment", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Amount)
            .OrderBy(a => a)
            .ToList();
        result.MedianLoanRepaymentPerPeriod = loanAmts.Count > 0 ? loanAmts[loanAmts.Count / 2] : 0m;

        if (result.MonthlyTotals.Count > 0)
        {
            // The window ends at the latest month in the export, not at today: a last month of
            // June gives a cut of the previous July, so July through June is 12 months. Months
            // with no rows have no entry, so fewer than 12 may be summed.
            var last12Cut = result.MonthlyTotals[^1].Month.AddMonths(-11);
            var trailing = result.MonthlyTotals.Where(m => m.Month >= last12Cut).ToList();
            result.Trailing12OwnContribution = trailing.Sum(m => m.OwnContribution);
            result.Trailing12EmployerTrueUp = trailing.Sum(m => m.EmployerTrueUp);
            result.Trailing12LoanRepayment = trailing.Sum(m => m.LoanRepayment);
            // Additional Credits are reported together with dividends here and in the year-to-date
            // total.
            result.Trailing12Dividend = trailing.Sum(m => m.Dividend) + trailing.Sum(m => m.AdditionalCredits);
        }

        // Year-to-date uses the current calendar year, so an export with no rows this year gives
        // zeros.
        var yStart = new DateTime(DateTime.Today.Year, 1, 1);
        var ytd = result.MonthlyTotals.Where(m => m.Month >= yStart).ToList();
        result.YtdOwnContribution = ytd.Sum(m => m.OwnContribution);
        result.YtdEmployerTrueUp = ytd.Sum(m => m.EmployerTrueUp);
        result.YtdLoanRepayment = ytd.Sum(m => m.LoanRepayment);
        result.YtdDividend = ytd.Sum(m => m.Dividend) + ytd.Sum(m => m.AdditionalCredits);

        result.TrueUpThreshold = trueUpThreshold;

        return result;
    }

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

    private static int? MatchGrantId(List<EquityGrant> existing, string? ticker, DateTime grantDate, string? awardCode)
    {
        var t = (ticker ?? "").Trim();
        var code = (awardCode ?? "").Trim();
        // A matching award code takes precedence. The grant date is tried when the code is blank
        // or matches nothing, and a stored grant with a blank code never matches by code.
        if (code.Length > 0)
        {
            var byCode = existing.FirstOrDefault(g =>
                string.Equals((g.Ticker ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(g.AwardCode)
                && string.Equals(g.AwardCode.Trim(), code, StringComparison.OrdinalIgnoreCase));
            if (byCode is not null) return byCode.GrantId;
        }
        // A default grant date disables the date fallback, so a row with neither code nor date
        // never matches.
        if (grantDate != default)
        {
            var byDate = existing.FirstOrDefault(g =>
                string.Equals((g.Ticker ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)
                && g.GrantDate.Date == grantDate.Date);
            if (byDate is not null) return byDate.GrantId;
        }
        return null;
    }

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
