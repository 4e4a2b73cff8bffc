using System.Globalization;
using System.Text;
using System.Text.Json;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>Saves new grants. A grant is keyed by (ticker, grant date, optional award code);
    /// if a match already exists the incoming grant is skipped and the stored row is left exactly as-is.</summary>
    public EquityImportResult ImportEquityGrants(IEnumerable<EquityGrant> incoming)
    {
        // Each saved grant is added to this list so a later duplicate in the same batch is skipped.
        var grants = LoadEquityGrants();
        int added = 0, skipped = 0;
        foreach (var g in incoming)
        {
            // Rows with a blank ticker or a share total of zero or less count as skipped and are
            // not saved.
            if (string.IsNullOrWhiteSpace(g.Ticker) || g.TotalShares <= 0) { skipped++; continue; }
            var matchId = MatchGrantId(grants, g.Ticker, g.GrantDate, g.AwardCode);
            if (matchId.HasValue) { skipped++; continue; }                 // already have this grant; keep existing row untouched
            // Clearing the id makes SaveEquityGrant take its assign-next path. It never replaces
            // whatever row holds the incoming id.
            g.GrantId = 0;                                                 // always a fresh row; never reuse an incoming GrantId
            SaveEquityGrant(g, "equity-grants.csv");
            // The grant goes into the in-memory list so a later grant in the same batch with the
            // same key counts as a match.
            grants.Add(g);                                                 // pick up the assigned id so a co-grant in the batch dedupes
            added++;
        }
        return new EquityImportResult(added, 0, 0, skipped);
    }

    /// <summary>Saves vests from vesting-schedule rows, keyed by (grant id, vest date); rows that don't fit an existing grant
    /// create a new one automatically.</summary>
    public EquityImportResult ImportEquityVests(IEnumerable<EquityVestImportRow> rows)
    {
        // Rows with a blank ticker or zero or negative shares are dropped before grouping and are
        // not counted in Skipped.
        var eligible = rows.Where(r => !string.IsNullOrWhiteSpace(r.Ticker) && r.Shares > 0).ToList();
        if (eligible.Count == 0) return new EquityImportResult(0, 0, 0, 0);

        // Load grants once before the group loop; each grant created below is added to this list
        // so later groups can match it instead of creating a duplicate.
        var grants = LoadEquityGrants();
        // Vest keys use the date part only, so two rows on one day with different times count as
        // the same vest.
        var existingVestKeys = LoadEquityVests().Select(v => (v.GrantId, v.VestDate.Date)).ToHashSet();

        // Group by the grant-resolution key so each new grant gets one totals update covering all its rows.
        // The key uses the award code when present, because a grant can carry more than one code, each
        // with its own vest set; without a code it falls back to the grant date.
        static string Key(EquityVestImportRow r) => string.IsNullOrWhiteSpace(r.AwardCode)
            ? $"{r.Ticker.Trim().ToUpperInvariant()}|D|{r.GrantDate:yyyy-MM-dd}"
            : r.Ticker.Trim().ToUpperInvariant() + "|C|" + r.AwardCode.Trim().ToUpperInvariant();

        int grantsAdded = 0, vestsAdded = 0, skipped = 0;
        foreach (var group in eligible.GroupBy(Key))
        {
            var first = group.First();
            // Without a grant date, the group's earliest vest date stands in for it.
            var grantDate = first.GrantDate != default ? first.GrantDate : group.Min(r => r.VestDate);
            int grantId;
            var matchId = MatchGrantId(grants, first.Ticker, grantDate, first.AwardCode);
            EquityGrant? newGrant = null;
            if (matchId.HasValue)
                grantId = matchId.Value;
            else
            {
                newGrant = new EquityGrant
                {
                    Ticker = first.Ticker, GrantType = first.GrantType, GrantDate = grantDate, TotalShares = 0m,   // accumulates below
                    AwardCode = first.AwardCode, Notes = "Imported from a vesting-schedule file.",
                };
                SaveEquityGrant(newGrant);
                // Adding the new grant to the list lets later groups and later rows match it
                // instead of creating a second grant.
                grants.Add(newGrant);                                                                  // later groups' incoming duplicates dedupe
                // SaveEquityGrant is expected to fill GrantId when it assigns the next id from 0.
                // The vests saved below rely on that id.
                grantId = newGrant.GrantId;
                grantsAdded++;
            }

            decimal addedShares = 0m;
            // Rows are saved in vest-date order, so new VestIds rise with vest date within a
            // group.
            foreach (var r in group.OrderBy(r => r.VestDate))
            {
                // HashSet.Add returns false when the (grant, day) pair is already present. The
                // check therefore skips both stored vests and repeats within this batch, and a
                // second row for the same grant on the same day is dropped even when its share
                // count differs.
                if (!existingVestKeys.Add((grantId, r.VestDate.Date))) { skipped++; continue; }
                SaveEquityVest(new EquityVest { GrantId = grantId, VestDate = r.VestDate, Shares = r.Shares, FmvAtVest = r.FmvAtVest, SharesWithheld = r.SharesWithheld });
                addedShares += r.Shares;
                vestsAdded++;
            }

            // A grant without a share total takes it from its vests: a new grant from the shares
            // added here, an existing one from all of its stored vests.
            var grantNow = newGrant ?? grants.FirstOrDefault(g => g.GrantId == grantId);
            // Only a grant whose total is zero or negative takes its total from its vests, so a
            // stored positive total is never overwritten by an import. A new grant always lands
            // here, since it was created with a total of 0.
            if (grantNow != null && grantNow.TotalShares <= 0)
            {
                // For a new grant only this batch's added shares count, because it has no earlier
                // vests. For an existing grant every stored vest is summed, so rows skipped as
                // duplicates still count toward the total. For example, stored vests of 25 and 25
                // plus a new 50 give 100.
                var allVestShares = newGrant != null
                    ? addedShares
                    : LoadEquityVests().Where(v => v.GrantId == grantId).Sum(v => v.Shares);
                if (allVestShares > 0 && grantNow.TotalShares != allVestShares)
                {
                    grantNow.TotalShares = allVestShares;
                    SaveEquityGrant(grantNow);
                }
            }
        }
        return new EquityImportResult(grantsAdded, vestsAdded, 0, skipped);
    }

    /// <summary>Saves the not-yet-past vests from a parsed RSU forecast; a vest whose grant is unknown
    /// becomes a new grant.</summary>
    public EquityImportResult ImportRsuForecastToStore(RsuForecast forecast, string ticker)
    {
        // The ticker is trimmed and upper-cased once here, so every row and the early return use
        // the same form.
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(t) || forecast.Events.Count == 0) return new EquityImportResult(0, 0, 0, 0);
        // Only vests strictly after today are kept, so a vest dated today is left out. An event
        // without an award code gets an empty code, which makes it group by grant date instead.
        var rows = forecast.Events
            .Where(e => e.VestDate.Date > DateTime.Today.Date)
            .Select(e => new EquityVestImportRow
            {
                Ticker = t, GrantType = EquityGrantType.Rsu, GrantDate = e.AwardDate, AwardCode = e.AwardCode ?? "",
                VestDate = e.VestDate, Shares = (decimal)e.Quantity, FmvAtVest = null, SharesWithheld = 0m,
            });
        return ImportEquityVests(rows);
    }

    /// <summary>Saves the already-vested lots plus any suspected sales from a parsed
    /// Equity-Gain report. Vest-date duplicates are skipped via the existing grant+date upsert;
    /// detected sales are skipped if an identical (ticker, date, shares, price) row already
    /// exists, so re-importing the same gain report is a safe no-op.</summary>
    public EquityImportResult ImportVestedLedgerToStore(VestedRsuLedger ledger, string ticker)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(t)) return new EquityImportResult(0, 0, 0, 0);

        // Ledger lots carry no award code, so they group by ticker and grant date. The per-share
        // cost basis is recorded as the vest-date fair market value.
        var vestRows = ledger.Lots.Select(l => new EquityVestImportRow
        {
            Ticker = t, GrantType = EquityGrantType.Rsu, GrantDate = l.GrantDate, AwardCode = "",
            VestDate = l.VestDate, Shares = (decimal)l.Quantity, FmvAtVest = l.CostBasisPerShare, SharesWithheld = 0m,
        });
        var vestResult = ImportEquityVests(vestRows);

        // The returned Skipped count covers both duplicate vests and duplicate sales.
        int salesAdded = 0, skipped = vestResult.Skipped;
        // The sale key is built from ticker, date, shares and price. An identical sale already
        // stored, or repeated in the same ledger, is skipped, so two genuine sales with the same
        // four values are recorded once.
        var existingKeys = LoadEquitySales().Select(s => SaleKey(s.Ticker, s.SaleDate, s.Shares, s.PricePerShare))
            .ToHashSet();
        foreach (var s in ledger.Sales)
        {
            var key = SaleKey(t, s.SaleDate, (decimal)s.Quantity, s.PricePerShare);
            if (!existingKeys.Add(key)) { skipped++; continue; }
            // GrantId 0 leaves the sale unlinked to any grant, so it is not picked up by
            // grant-scoped sale lookups or by deleting a grant.
            SaveEquitySale(new EquitySale { GrantId = 0, Ticker = t, SaleDate = s.SaleDate, Shares = (decimal)s.Quantity, PricePerShare = s.PricePerShare });
            salesAdded++;
        }

        return new EquityImportResult(vestResult.GrantsAdded, vestResult.VestsAdded, salesAdded, skipped);
    }

    private decimal? ParseNullableMoney(string s) => string.IsNullOrWhiteSpace(s) ? null : ParseMoney(s);

    private static string FmtNullableMoney(decimal? v) => v.HasValue ? v.Value.ToString("0.00####", CultureInfo.InvariantCulture) : "";

    // Unknown/garbage grant state falls back to RSU rather than refusing the whole row load.
    private static EquityGrantType ParseGrantType(string s) => Enum.TryParse<EquityGrantType>((s ?? "").Trim(), ignoreCase: true, out var t) ? t : EquityGrantType.Rsu;

    public List<EquityGrant> LoadEquityGrants(string fileName = "equity-grants.csv")
    {
        if (IsDefaultPersonalSqliteReadFile(fileName, "equity-grants.csv") &&
            TryLoadPersonalSqliteReadSnapshot(out var sqliteSnapshot, out _))
        {
            // When the SQLite snapshot applies, each grant is copied together with its vests, and
            // the flat-file vest join below is skipped.
            return sqliteSnapshot.EquityGrants.Select(CopyPersonalEquityGrantWithVests).ToList();
        }

        var grants = LoadEquityGrantsRaw(fileName);
        if (grants.Count == 0) return grants;

        // The flat-file vests are read directly instead of through LoadEquityVests, so this path
        // never mixes in snapshot data.
        var allVests = LoadEquityVestsFromFlatFile("equity-vests.csv");    // raw flat-file vests — avoids re-entering SQLite-aware reads
        var vestsByGrant = allVests.GroupBy(v => v.GrantId).ToDictionary(g => g.Key, g => g.OrderBy(v => v.VestDate).ToList());
        foreach (var g in grants)
            if (vestsByGrant.TryGetValue(g.GrantId, out var vests)) g.Vests = vests;
        return grants;
    }

    private List<EquityGrant> LoadEquityGrantsRaw(string fileName)
    {
        var grants = new List<EquityGrant>();
        if (!DataFileExists(fileName)) return grants;
        foreach (var r in OwnedCsvReader.Parse(ReadDataText(fileName), true).Rows)
        {
            // A row whose GrantId does not parse is dropped. Other fields that fail to parse fall
            // back to 0 or the default date instead.
            if (!int.TryParse(r.GetField("GrantId"), out var id)) continue;
            int.TryParse(r.GetField("AccountId"), out var acctId);
            DateTime.TryParse(r.GetField("GrantDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var gDate);
            grants.Add(new EquityGrant
            {
                GrantId = id,
                AccountId = acctId,
                Ticker = (r.GetField("Ticker") ?? "").ToUpperInvariant(),
                GrantType = ParseGrantType(r.GetField("GrantType")),
                GrantDate = gDate,
                TotalShares = ParseMoney(r.GetField("TotalShares")),
                StrikePrice = ParseNullableMoney(r.GetField("StrikePrice")),
                FmvAtGrant = ParseNullableMoney(r.GetField("FmvAtGrant")),
                Employer = r.GetField("Employer") ?? "",
                AwardCode = r.GetField("AwardCode") ?? "",
                Notes = r.GetField("Notes") ?? "",
            });
        }
        return grants;
    }

    /// <summary>Upserts on GrantId: 0 -> assign next; existing id -> replace its row.</summary>
    public void SaveEquityGrant(EquityGrant g, string fileName = "equity-grants.csv")
    {
        WithDataWriteLock(() =>
        {
            g.GrantId = SaveCsvRowById(fileName, GrantGrantsHeader, "GrantId", new object?[]
            {
                g.GrantId, g.AccountId, g.Ticker.ToUpperInvariant(), g.GrantType,          // GrantType written as its enum-name string
                g.GrantDate.ToString("yyyy-MM-dd"), g.TotalShares.ToString("0.######", CultureInfo.InvariantCulture),
                FmtNullableMoney(g.StrikePrice), FmtNullableMoney(g.FmvAtGrant),
                CsvEscape(g.Employer), CsvEscape(g.AwardCode), CsvEscape(g.Notes),
            });
        });
    }

    /// <summary>Deleting a grant also drops any vests and sales under it.</summary>
    public void DeleteEquityGrant(int grantId, string fileName = "equity-grants.csv")
    {
        WithDataWriteLock(() =>
        {
            // The grant row goes first, then its vests and sales, all inside one write lock, so
            // readers holding that lock never see orphaned children.
            DeleteCsvRowById(fileName, "GrantId", grantId);
            DeleteVestsForGrant(grantId);
            DeleteSalesForGrant(grantId);
        });
    }

    // ---- Equity vests (child of an equity grant) ----
    public List<EquityVest> LoadEquityVests(string fileName = "equity-vests.csv")
    {
        if (IsDefaultPersonalSqliteReadFile(fileName, "equity-vests.csv") &&
            TryLoadPersonalSqliteReadSnapshot(out var sqliteSnapshot, out _))
        {
            return sqliteSnapshot.EquityVests.Select(CopyEquityVest).ToList();
        }

        return LoadEquityVestsFromFlatFile(fileName);
    }

    private List<EquityVest> LoadEquityVestsFromFlatFile(string fileName)
    {
        var vests = new List<EquityVest>();
        if (!DataFileExists(fileName)) return vests;
        foreach (var r in OwnedCsvReader.Parse(ReadDataText(fileName), true).Rows)
        {
            if (!int.TryParse(r.GetField("VestId"), out var id)) continue;
            int.TryParse(r.GetField("GrantId"), out var grantId);
            DateTime.TryParse(r.GetField("VestDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var vDate);
            vests.Add(new EquityVest
            {
                VestId = id,
                GrantId = grantId,
                VestDate = vDate,
                Shares = ParseMoney(r.GetField("Shares")),
                FmvAtVest = ParseNullableMoney(r.GetField("FmvAtVest")),
                SharesWithheld = ParseMoney(r.GetField("SharesWithheld")),
                Notes = r.GetField("Notes") ?? "",
            });
        }
        return vests;
    }

    /// <summary>Upserts on VestId: 0 -> assign next; existing id -> replace its row in place.</summary>
    public void SaveEquityVest(EquityVest v, string fileName = "equity-vests.csv")
    {
        WithDataWriteLock(() =>
        {
            SaveCsvRowById(fileName, EquityVestsHeader, "VestId", new object?[]
            {
                v.VestId, v.GrantId, v.VestDate.ToString("yyyy-MM-dd"),
                v.Shares.ToString("0.######", CultureInfo.InvariantCulture),
                FmtNullableMoney(v.FmvAtVest),
                v.SharesWithheld.ToString("0.######", CultureInfo.InvariantCulture),
                CsvEscape(v.Notes),
            });
        });
    }

    public void DeleteEquityVest(int vestId, string fileName = "equity-vests.csv")
    {
        WithDataWriteLock(() => DeleteCsvRowById(fileName, "VestId", vestId));
    }

    /// <summary>Removes every vest for a grant (used when that grant is itself deleted) — one full-file rewrite.</summary>
    private void DeleteVestsForGrant(int grantId, string fileName = "equity-vests.csv")
    {
        if (!DataFileExists(fileName)) return;
        var all = LoadEquityVests(fileName);
        var kept = all.Where(v => v.GrantId != grantId).ToList();
        // Nothing changed, so the file is not rewritten.
        if (kept.Count == all.Count) return;    // nothing to drop — no rewrite
        RewriteEquityVests(kept, fileName);
    }

    private void RewriteEquityVests(List<EquityVest> vests, string fileName)
    {
        var sb = new StringBuilder();
        sb.AppendLine(EquityVestsHeader);
        // The file is rewritten sorted by VestId, so its row order is not preserved.
        foreach (var v in vests.OrderBy(v => v.VestId))
        {
            sb.AppendLine(string.Join(",",
                v.VestId.ToString(CultureInfo.InvariantCulture),
                v.GrantId.ToString(CultureInfo.InvariantCulture),
                v.VestDate.ToString("yyyy-MM-dd"),
                v.Shares.ToString("0.######", CultureInfo.InvariantCulture),
                FmtNullableMoney(v.FmvAtVest),
                v.SharesWithheld.ToString("0.######", CultureInfo.InvariantCulture),
                CsvEscape(v.Notes ?? "")));
        }
        WriteDataText(fileName, sb.ToString());
    }

    // ---- Equity sales (child of an equity grant) ----
    public List<EquitySale> LoadEquitySales(string fileName = "equity-sales.csv")
    {
        if (IsDefaultPersonalSqliteReadFile(fileName, "equity-sales.csv") &&
            TryLoadPersonalSqliteReadSnapshot(out var sqliteSnapshot, out _))
        {
            return sqliteSnapshot.EquitySales.Select(CopyEquitySale).ToList();
        }

        return LoadEquitySalesFromFlatFile(fileName);
    }

    private List<EquitySale> LoadEquitySalesFromFlatFile(string fileName)
    {
        var sales = new List<EquitySale>();
        if (!DataFileExists(fileName)) return sales;
        foreach (var r in OwnedCsvReader.Parse(ReadDataText(fileName), true).Rows)
        {
            if (!int.TryParse(r.GetField("SaleId"), out var id)) continue;
            int.TryParse(r.GetField("GrantId"), out var grantId);
            DateTime.TryParse(r.GetField("SaleDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var sDate);
            sales.Add(new EquitySale
            {
                SaleId = id,
                GrantId = grantId,
                Ticker = (r.GetField("Ticker") ?? "").ToUpperInvariant(),
                SaleDate = sDate,
                Shares = ParseMoney(r.GetField("Shares")),
                PricePerShare = ParseMoney(r.GetField("PricePerShare")),
                Notes = r.GetField("Notes") ?? "",
            });
        }
        return sales;
    }

    /// <summary>Upserts on SaleId: 0 -> assign next; existing id -> replace its row in place.</summary>
    public void SaveEquitySale(EquitySale s, string fileName = "equity-sales.csv")
    {
        WithDataWriteLock(() =>
        {
            SaveCsvRowById(fileName, EquitySalesHeader, "SaleId", new object?[]
            {
                s.SaleId, s.GrantId, (s.Ticker ?? "").ToUpperInvariant(), s.SaleDate.ToString("yyyy-MM-dd"),
                s.Shares.ToString("0.######", CultureInfo.InvariantCulture),
                s.PricePerShare.ToString("0.0000", CultureInfo.InvariantCulture),
                CsvEscape(s.Notes ?? ""),
            });
        });
    }

    public void DeleteEquitySale(int saleId, string fileName = "equity-sales.csv")
    {
        WithDataWriteLock(() => DeleteCsvRowById(fileName, "SaleId", saleId));
    }

    /// <summary>Removes every sale for a grant (used when that grant is itself deleted) — one full-file rewrite.</summary>
    private void DeleteSalesForGrant(int grantId, string fileName = "equity-sales.csv")
    {
        if (!DataFileExists(fileName)) return;
        var all = LoadEquitySales(fileName);
        var kept = all.Where(s => s.GrantId != grantId).ToList();
        if (kept.Count == all.Count) return;    // nothing to drop — no rewrite
        var sb = new StringBuilder();
        sb.AppendLine(EquitySalesHeader);
        foreach (var s in kept.OrderBy(s => s.SaleId))
            sb.AppendLine(string.Join(",",
                s.SaleId.ToString(CultureInfo.InvariantCulture),
                s.GrantId.ToString(CultureInfo.InvariantCulture),
                (s.Ticker ?? "").ToUpperInvariant(),
                s.SaleDate.ToString("yyyy-MM-dd"),
                s.Shares.ToString("0.######", CultureInfo.InvariantCulture),
                s.PricePerShare.ToString("0.0000", CultureInfo.InvariantCulture),
                CsvEscape(s.Notes ?? "")));
        WriteDataText(fileName, sb.ToString());
    }

    /// <summary>Household equity-comp view: every grant joined with its vests and sales, with
    /// current/vest-date prices. All computing stays here — views only display this result.</summary>
    public EquitySummary GetEquitySummary(DateTime? asOf = null, string? partnerShortName = null, bool wholeHousehold = false)
    {
        // With wholeHousehold set, the partner is cleared and the visible-account filter below is
        // not applied.
        partnerShortName = wholeHousehold ? null : EffectivePartner(partnerShortName);
        var when = (asOf ?? DateTime.Today).Date;
        var grants = LoadEquityGrants("equity-grants.csv");
        // Equity grants carry an optional AccountId link; when partner-filtering, keep only grants
        // linked into the owner's own accounts (mirrors security-linkage scoping).
        var visibleEquityIds = VisibleAccountIdsForOwner(partnerShortName);
        if (visibleEquityIds != null)
        {
            // When filtering, a grant with no AccountId link (0 or less) is hidden.
            grants = grants.Where(g => g.AccountId > 0 && visibleEquityIds.Contains(g.AccountId)).ToList();
        }
        var prices = LoadPrices("prices.csv");
        // Symbols are matched without regard to case. When a symbol appears more than once, the
        // first price row wins.
        var priceByTicker = prices.GroupBy(p => p.Symbol, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var sales = LoadEquitySales("equity-sales.csv");

        var views = new List<EquityGrantView>();
        foreach (var g in grants)
        {
            priceByTicker.TryGetValue(g.Ticker ?? "", out var price);
            // Vested vs unvested split against asOf (a future date previews ownership as of then).
            var vestedSet = g.Vests.Where(v => v.HasVested(when)).ToList();
            var unvestedSet = g.Vests.Where(v => !v.HasVested(when)).OrderBy(v => v.VestDate).ToList();
            var nextVest = unvestedSet.FirstOrDefault();
            var grantSales = sales.Where(s => s.GrantId == g.GrantId).OrderBy(s => s.SaleDate).ToList();
            views.Add(new EquityGrantView
            {
                Grant = g,
                CurrentPrice = price?.Price,
                PriceAsOf = price?.LastUpdated,
                VestedShares = vestedSet.Sum(v => v.NetShares),
                UnvestedShares = unvestedSet.Sum(v => v.Shares),
                ScheduledShares = g.ScheduledShares,
                SoldShares = grantSales.Sum(s => s.Shares),
                Sales = grantSales,
                NextVestDate = nextVest?.VestDate,
                NextVestShares = nextVest?.Shares ?? 0m,
            });
        }
        return new EquitySummary
        {
            Grants = views.OrderBy(v => v.Grant.Ticker, StringComparer.OrdinalIgnoreCase).ThenBy(v => v.Grant.GrantDate).ToList(),
            Prices = prices,
            AsOf = when,
        };
    }

    /// <summary>Read-only concentration snapshot: what share of investable wealth (taxable +
    /// retirement registered accounts) is currently sitting in equity comp.</summary>
    public EquityConcentration GetEquityConcentration(DateTime? asOf = null, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        // The equity side is always partner-scoped here, never whole-household, so it lines up
        // with the partner's account totals.
        var eq = GetEquitySummary(asOf, partnerShortName);
        var summary = GetAccountsSummary(partnerShortName);
        var heldByTicker = eq.Grants.Where(g => g.HeldValue > 0)
            .GroupBy(g => g.Grant.Ticker, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.HeldValue), StringComparer.OrdinalIgnoreCase);
        return new EquityConcentration
        {
            HeldEquityValue = eq.TotalHeldValue,
            UnvestedValue = eq.TotalUnvestedValue,
            AccountsInvestable = summary.LiquidTotal + summary.RetirementTotal,
            HeldByTicker = heldByTicker,
        };
    }
}
