/*
 * Keeps the equity sales ledger as a CSV mirror, builds per-grant holdings and concentration
 * figures, and produces the equity tax report, plus small data-folder file helpers. Loads use the
 * SQLite snapshot when the default file name is asked for and a snapshot loads; otherwise they
 * parse the CSV. Writes rebuild the whole file sorted by id, mostly inside WithDataWriteLock. The
 * summary and tax report first drop grants outside the owner's visible accounts, so hidden grants
 * never reach any total. The tax report chains FIFO matching of sales onto vest tranches, a
 * realized-gain tax estimate, and per-vest withholding and true-up estimates, collecting warnings
 * as it goes.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    // ── Equity file CSV I/O.
    // Source of truth is SQLite; CSV is an editable mirror. Ascending sort on
    // rewrite is intentional.
    private void RewriteEquityVests(List<EquityVest> vests, string fileName)
    {
        // The file is rebuilt in memory and replaced as a whole, with no merge against what is on
        // disk. "0.######" keeps up to six decimals and drops trailing zeros, so 12.5 shares is
        // written as "12.5" and 10 as "10". Notes go through CsvEscape so a comma in a note cannot
        // split the row into extra columns.
        var sb = new StringBuilder();
        sb.AppendLine(EquityVestsHeader);
        foreach (var v in vests.OrderBy(v => v.VestId))
            sb.AppendLine(string.Join(",",
                v.VestId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                v.GrantId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                v.VestDate.ToString("yyyy-MM-dd"),
                v.Shares.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
                FmtNullableMoney(v.FmvAtVest),
                v.SharesWithheld.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
                CsvEscape(v.Notes ?? "")));
        WriteDataText(fileName, sb.ToString());
    }

    // ---------------- Equity sales ledger (CSV) ----------------

    public List<EquitySale> LoadEquitySales(string fileName = "equity-sales.csv")
    {
        // Both conditions must hold: a non-default file name always reads the CSV, even when a
        // snapshot exists.
        if (IsDefaultPersonalSqliteReadFile(fileName, "equity-sales.csv")
            && TryLoadPersonalSqliteReadSnapshot(out var snap, out _))
        {
            // Each snapshot sale goes through CopyEquitySale before it is returned in a new list.
            return snap.EquitySales.Select(CopyEquitySale).ToList();
        }

        return LoadEquitySalesFromFlatFile(fileName);
    }

    private List<EquitySale> LoadEquitySalesFromFlatFile(string fileName)
    {
        var list = new List<EquitySale>();
        // A missing file gives an empty list rather than an error.
        if (!DataFileExists(fileName)) return list;
        using var sr = new StringReader(ReadDataText(fileName));
        using var csv = new CsvReader(sr, EquityCsvConfig());
        // The first row is taken as the header, and fields are then read by column name, so column
        // order in the file does not matter.
        csv.Read(); csv.ReadHeader();
        while (csv.Read())
        {
            // A row whose SaleId is not an integer is skipped silently, while a bad GrantId leaves
            // 0 and keeps the row.
            if (!int.TryParse(csv.GetField<string>("SaleId"), out var id)) continue;
            int.TryParse(csv.GetField<string>("GrantId"), out var gid);
            // The ticker is upper-cased below because the tax report groups sales by ticker with a
            // case-sensitive comparer.
            var t = csv.GetField<string>("Ticker") ?? "";
            // An unparsable date becomes DateTime.MinValue rather than dropping the row.
            var sd = DateTime.TryParse(csv.GetField<string>("SaleDate"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d : default;
            list.Add(new EquitySale
            {
                SaleId = id,
                GrantId = gid,
                Ticker = t.ToUpperInvariant(),
                SaleDate = sd,
                Shares = ParseMoney(csv.GetField<string>("Shares")),
                PricePerShare = ParseMoney(csv.GetField<string>("PricePerShare")),
                Notes = csv.GetField<string>("Notes") ?? ""
            });
        }
        return list;
    }

    /// <summary>
    /// Load, change and rewrite all happen under the write lock so two saves cannot interleave. The
    /// load may come from the snapshot, but the result is always written to the CSV file.
    /// </summary>
    public void SaveEquitySale(EquitySale s, string fileName = "equity-sales.csv") => WithDataWriteLock(() =>
    {
        var list = LoadEquitySales(fileName);
        // Id 0 means a new sale and gets the highest id plus one, so ids 1, 2, 5 give 6 and an
        // empty ledger gives 1. The id is set on the caller's object.
        if (s.SaleId == 0)
            s.SaleId = list.Count == 0 ? 1 : list.Max(x => x.SaleId) + 1;
        var existing = list.FindIndex(x => x.SaleId == s.SaleId);
        // A known id is replaced wholesale; a non-zero id not in the list is appended with that
        // id.
        if (existing >= 0) list[existing] = s; else list.Add(s);

        // PricePerShare is fixed at four decimals, so 12.5 is written as "12.5000", while shares
        // keep the trimmed six-decimal form.
        var sb = new StringBuilder();
        sb.AppendLine(EquitySalesHeader);
        foreach (var x in list.OrderBy(x => x.SaleId))
            sb.AppendLine(string.Join(",",
                x.SaleId.ToString(CultureInfo.InvariantCulture),
                x.GrantId.ToString(CultureInfo.InvariantCulture),
                (x.Ticker ?? "").ToUpperInvariant(),
                x.SaleDate.ToString("yyyy-MM-dd"),
                x.Shares.ToString("0.######", CultureInfo.InvariantCulture),
                x.PricePerShare.ToString("0.0000", CultureInfo.InvariantCulture),
                CsvEscape(x.Notes ?? "")));
        WriteDataText(fileName, sb.ToString());
    });

    /// <summary>
    /// The delete matches on the first CSV field, which is SaleId in the layout this class writes.
    /// </summary>
    public void DeleteEquitySale(int saleId, string fileName = "equity-sales.csv")
        => WithDataWriteLock(() => DeleteCsvRowById(fileName, "SaleId", saleId));

    private void DeleteSalesForGrant(int grantId, string fileName = "equity-sales.csv")
    {
        // This returns when the CSV file is absent, without consulting the snapshot.
        if (!DataFileExists(fileName)) return;
        var rows = LoadEquitySales(fileName);
        var kept = rows.Where(s => s.GrantId != grantId).ToList();
        // When no sale belongs to the grant, the file is left untouched instead of being
        // rewritten.
        if (kept.Count == rows.Count) return;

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

    public EquitySummary GetEquitySummary(DateTime? asOf = null, string? partnerShortName = null,
        bool wholeHousehold = false)
    {
        // With wholeHousehold the owner filter gets null instead of the effective partner.
        partnerShortName = wholeHousehold ? null : EffectivePartner(partnerShortName);
        var when = (asOf ?? DateTime.Today).Date;
        var grantsAll = LoadEquityGrants();
        // private-data: restricted RSUs are private — when an owner filter applies, only
        // grants whose account belongs to the visible accounts are shown.
        var visibleEquityIds = VisibleAccountIdsForOwner(partnerShortName);
        List<EquityGrant> grants = grantsAll;
        // A null set means no filtering. Otherwise a grant needs a positive AccountId that is in
        // the set, so grants with AccountId 0 are hidden.
        if (visibleEquityIds != null)
            grants = grantsAll.Where(g => g.AccountId > 0 && visibleEquityIds.Contains(g.AccountId)).ToList();
        // Prices are flat-file (prices.csv) — keep that path.
        var prices = LoadPrices("prices.csv");
        // Symbols are matched case-insensitively, and when a symbol appears more than once only
        // its first price row is used.
        var priceByTicker = prices.GroupBy(p => p.Symbol, StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var allSales = LoadEquitySales("equity-sales.csv");

        var views = new List<EquityGrantView>();
        foreach (var g in grants)
        {
            // A ticker with no price leaves px null, so CurrentPrice and PriceAsOf come out null
            // rather than zero.
            priceByTicker.TryGetValue(g.Ticker ?? "", out var px);
            // Vested tranches count NetShares, after withholding, while unvested ones count gross
            // Shares.
            var vestedRows = g.Vests.Where(v => v.HasVested(when)).ToList();
            var futureRows = g.Vests.Where(v => !v.HasVested(when)).OrderBy(v => v.VestDate).ToList();
            // futureRows is sorted by date, so the first row is the earliest upcoming vest.
            var next = futureRows.FirstOrDefault();

            // Sales in this grant, oldest first
            var salesForGrant = allSales.Where(s => s.GrantId == g.GrantId).OrderBy(s => s.SaleDate).ToList();

            // SoldShares sums every sale tied to the grant id, whatever its date relative to asOf.
            views.Add(new EquityGrantView
            {
                Grant = g,
                CurrentPrice = px?.Price,
                PriceAsOf = px?.LastUpdated,
                VestedShares = vestedRows.Sum(v => v.NetShares),
                UnvestedShares = futureRows.Sum(v => v.Shares),
                ScheduledShares = g.ScheduledShares,
                SoldShares = salesForGrant.Sum(s => s.Shares),
                Sales = salesForGrant,
                NextVestDate = next?.VestDate,
                NextVestShares = next?.Shares ?? 0m
            });
        }
        // Grants sort by ticker ignoring case, then by grant date.
        return new EquitySummary
        {
            Grants = views.OrderBy(v => v.Grant.Ticker, StringComparer.OrdinalIgnoreCase)
                          .ThenBy(v => v.Grant.GrantDate).ToList(),
            Prices = prices,
            AsOf = when
        };
    }

    /// <summary>Equity values for the Priorities concentration check: the held value,
    /// the per-ticker held total, the vesting-pipeline total, and the
    /// investable-account denominator.</summary>
    public EquityConcentration GetEquityConcentration(DateTime? asOf = null, string? partnerShortName = null)
    {
        // Resolves the partner once here; the same name then drives both the equity summary and
        // the accounts summary, so the numerator and the denominator share one owner scope.
        partnerShortName = EffectivePartner(partnerShortName);
        var summary = GetEquitySummary(asOf, partnerShortName);
        var accts = GetAccountsSummary(partnerShortName);
        // Only grants with positive held value count, and tickers merge ignoring case: "abc" at
        // 100 and "ABC" at 50 give one key worth 150, keyed by the first spelling seen.
        var byTicker = summary.Grants
            .Where(g => g.HeldValue > 0)
            .GroupBy(g => g.Grant.Ticker, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.HeldValue), StringComparer.OrdinalIgnoreCase);
        // The denominator is liquid plus retirement totals from the same owner-scoped accounts
        // summary.
        return new EquityConcentration
        {
            HeldEquityValue = summary.TotalHeldValue,
            UnvestedValue = summary.TotalUnvestedValue,
            AccountsInvestable = accts.LiquidTotal + accts.RetirementTotal,
            HeldByTicker = byTicker,
        };
    }

    // ---------------- Equity tax report (/Equity/Tax) ----------------
    /// <summary>The CSV delete primitive: under the data write lock, removes the data row
    /// whose first field equals the id, keeping comment lines, blank lines and the
    /// header line.</summary>
    private void DeleteCsvRowById(string fileName, string idColumn, int id) => WithDataWriteLock(() =>
    {
        if (!DataFileExists(fileName)) return;
        var lines = ReadDataLines(fileName).ToList();
        var kept = new List<string>();
        bool headerWritten = false;
        foreach (var line in lines)
        {
            // Comment and blank lines are kept before header detection, so a leading comment is
            // never taken for the header.
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) { kept.Add(line); continue; }
            // The first remaining line is treated as the header and always kept.
            if (!headerWritten) { kept.Add(line); headerWritten = true; continue; }
            // Split with a limit of 2 yields the text before the first comma, with spaces and
            // quotes trimmed. The compare is exact, so deleting id 7 removes "7,3,ABC,…" but keeps
            // "17,…".
            var firstField = line.Split(',', 2)[0].Trim().Trim('"');
            if (firstField != id.ToString(CultureInfo.InvariantCulture)) kept.Add(line);
        }
        WriteDataLines(fileName, kept);
    });

    /// <summary>Realized capital gains (FIFO from tranches) + ordinary income at vest +
    /// the withholding true-up. Tax awareness / PLANNING only — never advice; reuses
    /// EquityWithholdingMath + FederalTaxMath.
    /// Private-data: owner-filtered like the holdings view.</summary>
    public EquityTaxReport GetEquityTaxReport(DateTime? asOf = null, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        var when = (asOf ?? DateTime.Today).Date;
        var grants = LoadEquityGrants();
        var sales = LoadEquitySales();
        var visibleEquityIds = VisibleAccountIdsForOwner(partnerShortName);
        // Sales are filtered through the kept grant ids, so when a filter applies, sales with
        // GrantId 0 or a hidden grant drop out too.
        if (visibleEquityIds != null)
        {
            grants = grants.Where(g => g.AccountId > 0 && visibleEquityIds.Contains(g.AccountId)).ToList();
            var keepGrantIds = grants.Select(g => g.GrantId).ToHashSet();
            sales = sales.Where(s => keepGrantIds.Contains(s.GrantId)).ToList();
        }

        var inputs = LoadRetirementInputs();
        bool single = inputs.IsSingle;
        var state = StateTaxData.Find(inputs.StateCode);
        // Without a known state the state rate is 0, and StateSet records that no state was found.
        decimal stateRate = state?.Rate ?? 0m;
        bool stateApprox = state?.Approx ?? false;

        var report = new EquityTaxReport
        {
            StateCode = inputs.StateCode ?? "",
            StateName = state?.Name ?? "",
            StateRate = stateRate,
            StateApprox = stateApprox,
            StateSet = state is not null,
            StateAsOfYear = 2025,
            StateAuthority = StateTaxData.AuthorityFor(inputs.StateCode),
            Single = single,
            AnnualHouseholdIncome = inputs.AnnualHouseholdIncome,
            HasIncomeForTrueUp = inputs.AnnualHouseholdIncome > 0m,
            IncludesNonRsuGrant = grants.Any(g => g.IsNonRsuIncome),
        };

        // Marginal rate on additional ordinary income for THIS year — what an RSU
        // vest or a short-term gain would be taxed at for this household.
        decimal ordinaryBase = Math.Max(0m, inputs.AnnualHouseholdIncome - FederalTaxMath.StdDeduction(single));
        // The base is income minus the standard deduction, floored at 0; with no income entered
        // the marginal rate stays 0 and every true-up is skipped.
        report.MarginalRate = report.HasIncomeForTrueUp ? FederalTaxMath.MarginalRateAt(ordinaryBase, single) : 0m;

        // ToDictionary throws if two grants share a GrantId.
        var grantById = grants.ToDictionary(g => g.GrantId, g => g);

        // ---- Realized gain / loss: FIFO each ticker's sales onto its own tranches ----
        var lotsByTicker = grants
            .GroupBy(g => g.Ticker ?? "")
            .ToDictionary(g => g.Key, grp => grp.SelectMany(gg => gg.Vests.Select(v =>
                new EquityRealizedGainMath.EquityTaxLot(v.VestDate, v.TotalShares, v.FmvAtVest))).ToList());

        // Sales group by their stored ticker with exact, case-sensitive matching against the grant
        // tickers used for lotsByTicker. Each ticker's lots include every tranche of its grants,
        // built from TotalShares and FmvAtVest.
        foreach (var grp in sales.GroupBy(s => s.Ticker ?? ""))
        {
            string ticker = grp.Key;
            // Sales with no ticker cannot be matched to lots; their shares are added to
            // UnmatchedShares and a warning is raised instead.
            if (string.IsNullOrEmpty(ticker))
            {
                var orphanShares = grp.Sum(s => s.Shares);
                if (orphanShares > 0m)
                {
                    report.UnmatchedShares += orphanShares;
                    report.PlausibilityWarnings.Add(
                        $"{orphanShares:0.####} sold share(s) couldn't be tied to a ticker or grant, so they're left out of the realized-gain figures. Set the ticker on the sale (or its grant) on /Equity.");
                }
                continue;
            }
            // A ticker with no grant gets an empty lot list, and Match decides how those shares
            // are reported.
            var lots = lotsByTicker.TryGetValue(ticker, out var found) ? found
                : new List<EquityRealizedGainMath.EquityTaxLot>();
            var saleInputs = grp.Select(s =>
                new EquityRealizedGainMath.SaleInput(s.SaleDate, s.Shares, s.PricePerShare));
            // Match returns the matched lot rows along with term totals, unmatched shares and its
            // own warnings, all folded into the report below.
            var fifo = EquityRealizedGainMath.Match(lots, saleInputs);

            foreach (var lot in fifo.Lots)
            {
                report.RealizedRows.Add(new EquityRealizedRow
                {
                    Ticker = ticker,
                    SaleDate = lot.SaleDate,
                    VestDate = lot.VestDate,
                    Shares = lot.Shares,
                    CostBasisPerShare = lot.CostBasisPerShare,
                    PricePerShare = lot.PricePerShare,
                    CostBasis = lot.CostBasis,
                    Proceeds = lot.Proceeds,
                    RealizedGain = lot.RealizedGain,
                    HoldingDays = lot.HoldingDays,
                    IsLongTerm = lot.IsLongTerm,
                    TermLabel = lot.TermLabel,
                    BasisKnown = lot.BasisKnown,
                });
            }
            // Totals add up across tickers, since each loop pass handles one ticker.
            report.RealizedShortTerm += fifo.ShortTermGain;
            report.RealizedLongTerm += fifo.LongTermGain;
            report.RealizedProceeds += fifo.TotalProceeds;
            report.RealizedCostBasis += fifo.TotalCostBasis;
            report.UnmatchedShares += fifo.UnmatchedShares;
            report.PlausibilityWarnings.AddRange(fifo.PlausibilityWarnings);
        }
        report.RealizedTotal = report.RealizedShortTerm + report.RealizedLongTerm;
        // Rows are shown newest sale first, then by ticker and vest date.
        report.RealizedRows = report.RealizedRows
            .OrderByDescending(r => r.SaleDate).ThenBy(r => r.Ticker).ThenBy(r => r.VestDate).ToList();

        // Realized-gain tax estimate via the shared EquityWithholdingMath.EstimateRealizedGainTax,
        // including the state rate.
        var realizedTax = EquityWithholdingMath.EstimateRealizedGainTax(new EquityWithholdingMath.RealizedGainTaxInputs
        {
            ShortTermGain = report.RealizedShortTerm,
            LongTermGain = report.RealizedLongTerm,
            MarginalRate = report.MarginalRate,
            OrdinaryTaxableIncome = ordinaryBase,
            HasIncome = report.HasIncomeForTrueUp,
            HouseholdIncomeExGains = inputs.AnnualHouseholdIncome,
            Single = single,
            TaxYear = when.Year,
            StateRate = stateRate,
        });
        // Only these four results of the estimate are copied onto the report.
        report.EstimatedRealizedGainTax = realizedTax.Total;
        report.EstimatedRealizedGainStateTax = realizedTax.State;
        report.EstimatedRealizedGainTaxableShortTerm = realizedTax.TaxableShortTerm;
        report.RealizedIsNetCapitalLoss = realizedTax.IsNetCapitalLoss;

        // ---- Ordinary income at vest + withholding vs the true-up ----
        var vestRows = grants.SelectMany(g => g.Vests.Select(v => (Ticker: g.Ticker ?? "", Vest: v)))
            .OrderBy(x => x.Vest.VestDate).ToList();
        // This counts every tranche without FMV in non-RSU-income-excluded grants, whether or not
        // it has vested yet.
        int unknownFmv = grants.Where(g => !g.IsNonRsuIncome).Sum(g => g.Vests.Count(v => !v.FmvAtVest.HasValue));
        if (unknownFmv > 0)
            report.PlausibilityWarnings.Add(
                $"{unknownFmv} vested tranche(s) have no recorded fair-market-value at vest, so they're left out of the 'Ordinary income (all vests)' and withholding figures. Add the vest-day price on the grant to include them.");
        // Holds income already vested per calendar year. vestRows is sorted ascending so each vest
        // sees earlier same-year income: Jan 10,000 then Jun 5,000 gives the June vest a prior of
        // 10,000.
        var priorIncomeByYear = new Dictionary<int, decimal>();
        foreach (var (ticker, v) in vestRows)
        {
            // A vest with no ordinary income value counts as 0 but still gets a row.
            decimal income = v.OrdinaryIncome ?? 0m;
            int vestYear = v.VestDate.Year;
            decimal priorInYear = priorIncomeByYear.GetValueOrDefault(vestYear);

            var tax = EquityWithholdingMath.EstimateVestWithholding(income, single, stateRate, stateApprox,
                vestYear, priorInYear, 0m, 0m);
            var trueUp = EquityWithholdingMath.ComputeTrueUp(income, report.MarginalRate, tax.FederalSupplementalRate);

            // The running total is updated after the estimate, so a vest is never counted in its
            // own prior income.
            priorIncomeByYear[vestYear] = priorInYear + income;
            report.VestRows.Add(new EquityVestTaxRow
            {
                Ticker = ticker,
                VestDate = v.VestDate,
                Shares = v.Shares,
                FmvAtVest = v.FmvAtVest ?? 0m,
                OrdinaryIncome = income,
                Withholding = tax,
                TrueUp = trueUp,
            });
            report.TotalOrdinaryIncome += income;
            report.TotalWithheld += tax.TotalWithheld;
            // The federal gap is summed only when household income is known; the per-row TrueUp is
            // still stored.
            if (report.HasIncomeForTrueUp) report.TotalTrueUpGap += trueUp.EstimatedFederalGap;
        }
        // Sorted newest first for display only after the ascending pass is done.
        report.VestRows = report.VestRows
            .OrderByDescending(r => r.VestDate).ThenBy(r => r.Ticker).ToList();
        // Distinct removes repeated warnings, for example the same warning from several tickers,
        // keeping first-seen order.
        report.PlausibilityWarnings = report.PlausibilityWarnings.Distinct().ToList();
        return report;
    }

    /// <summary>Save the optional US state — the shared per-household setting
    /// (read/written through the same RetirementInputs the retirement planner uses).</summary>
    public void SaveTaxState(string? stateCode)
    {
        // Load the full inputs, then overwrite just StateCode so the other
        // settings are kept.
        var inputs = LoadRetirementInputs();
        // Null becomes empty, and " ca " becomes "CA".
        inputs.StateCode = (stateCode ?? "").Trim().ToUpperInvariant();
        SaveRetirementInputs(inputs);
    }

    // DataPath / DataFileExists / DataFileLastWrite / DeleteDataFile — the file-existence + metadata
    // helpers.
    private string DataPath(string fileName) => Path.Combine(_dataFolder, fileName);

    // ---- Metadata, delete & enumerate helpers ----

    /// <summary>Whether a data file exists in the data folder.</summary>
    public bool DataFileExists(string fileName) => File.Exists(DataPath(fileName));

    /// <summary>Last-write time of a data file, or DateTime.MinValue when absent.</summary>
    public DateTime DataFileLastWrite(string fileName)
    {
        var path = DataPath(fileName);
        // DateTime.MinValue stands for an absent file, so callers compare against it rather than
        // catch an error.
        return File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue;
    }

    /// <summary>Deletes a data file from the data folder (no-op if absent) and marks the
    /// SQLite shadow dirty.</summary>
    public void DeleteDataFile(string fileName) => WithDataWriteLock(() =>
    {
        var p = DataPath(fileName);
        // An absent file is a no-op, and the shadow is marked dirty only when a file was actually
        // removed.
        if (!File.Exists(p)) return;
        File.Delete(p);
        MarkPersonalSqliteShadowDirty(fileName);
    });

    /// <summary>Enumerates file names in the data folder matching a search pattern
    /// (names only, not full paths).</summary>
    public IEnumerable<string> EnumerateDataFiles(string searchPattern)
        => Directory.Exists(_dataFolder)
            ? (IEnumerable<string>)Directory.EnumerateFiles(_dataFolder, searchPattern)
                                            .Select(Path.GetFileName)!
            : Array.Empty<string>();

    /// <summary>Enumerates relative paths (forward-slash style) recursively
    /// under a subfolder of the data root (e.g. "data-export", "data-import").</summary>
    public IEnumerable<string> EnumerateDataFilesRecursive(string subfolder)
    {
        // The subfolder is joined under the data root, and a missing subfolder yields an empty
        // sequence.
        var root = Path.Combine(_dataFolder, subfolder);
        if (!Directory.Exists(root)) return Array.Empty<string>();
        // Paths are relative to the data root, not the subfolder, with backslashes turned into
        // forward slashes, e.g. "data-export/x.csv".
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                        .Select(p => Path.GetRelativePath(_dataFolder, p).Replace('\\', '/'))!;
    }

    /// <summary>
    /// Reads a whole data-folder text file as a string, decrypting it when encryption is on
    /// and stripping a leading BOM. Returns empty string if the file doesn't exist.
    /// </summary>
    public string ReadDataText(string fileName)
    {
        // Encryption state is set up before reading so MaybeDecrypt can act on the bytes.
        EnsureEncryptionInit();
        var path = DataPath(fileName);
        if (!File.Exists(path)) return string.Empty;
        var bytes = DurableFile.ReadAllBytesShared(path);
        bytes = MaybeDecrypt(bytes);
        // The bytes are decoded as UTF-8 first; a BOM survives decoding as a U+FEFF character, so
        // it is stripped afterwards.
        return StripBom(Encoding.UTF8.GetString(bytes));
    }

    // StripBom — drop a leading U+FEFF byte-order mark so csv/yaml parsing stays strict.
    internal static string StripBom(string text) => text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
}
