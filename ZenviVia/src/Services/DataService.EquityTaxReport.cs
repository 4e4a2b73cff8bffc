using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVia.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using SQLitePCL;

namespace ZenviVia.Services;

public partial class DataService
{
    private void DeleteCsvRowById(string fileName, string idColumn, int id)
    {
        WithDataWriteLock(() =>
        {
            if (!DataFileExists(fileName))
            {
                return;
            }
            var lines = ReadDataLines(fileName).ToList();
            var kept = new List<string>();
            var skippedHeader = false;
            foreach (var line in lines)
            {
                // Comment and blank lines are kept wherever they appear, so they never count as
                // the header.
                if (line.StartsWith("#", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
                {
                    kept.Add(line);
                    continue;
                }
                // The first non-comment, non-blank line is treated as the header and always kept,
                // even if its first cell equals the id.
                if (!skippedHeader)
                {
                    kept.Add(line);
                    skippedHeader = true;
                    continue;
                }
                // Only the first cell is compared, with surrounding spaces and quotes removed. For
                // id 42, the rows "42,..." and "\"42\",..." are both dropped, but "042,..." is
                // kept.
                var firstCell = line.Split(',', 2)[0].Trim().Trim('"');
                if (firstCell != id.ToString(CultureInfo.InvariantCulture))
                {
                    kept.Add(line);
                }
            }
            WriteDataLines(fileName, kept);
        });
    }

    // MARK: - Taxes (Equity)

    // US taxes on the statement of sales, for the equity grants visible to this owner
    // (open portfolio → full account pool, by design). /Equity's withholding shortfall
    // already prices Ordinary Income; this page applies the rest of the tax span: the
    // capital-gain tax is an ESTIMATE OF THE CURRENT INCOME YEAR'S FORM 1040 only.
    // Each realized sale lands in the calendar year it sold in; that year's long-term
    // gain is stacked atop that year's ordinary income. Net Investment Income Tax by
    // that year's thresholds, the federal-state deduction, and that year's bracket
    // table — all year tables in FinanceCore.

    /// Capital-gains tax on everything sold: realized lots (current-year short- and
    /// long-term), derived vest income, and withholding — for this year's estimate
    /// and a display-only year-by-year forward projection (no carryforwards modeled).
    public EquityTaxReport GetEquityTaxReport(DateTime? asOf = null, string? partnerShortName = null)
    {
        partnerShortName = EffectivePartner(partnerShortName);
        DateTime when = (asOf ?? DateTime.Today).Date;
        var grants = LoadEquityGrants("equity-grants.csv");
        var sales = LoadEquitySales("equity-sales.csv");

        // Same scoping as every other equity view: open discovery pools the
        // account's owners; a managed owner's pool is only their visible accounts'
        // grants/sales.
        var visibleEquity = VisibleAccountIdsForOwner(partnerShortName);
        // A null set means no scoping, so every grant and sale is kept. Sales are filtered through
        // their grants, so a sale whose grant is out of scope drops out even when it names a
        // ticker.
        if (visibleEquity != null)
        {
            grants = grants.Where(g => visibleEquity.Contains(g.AccountId)).ToList();
            var keepGrantIds = grants.Select(g => g.GrantId).ToHashSet();
            sales = sales.Where(s => keepGrantIds.Contains(s.GrantId)).ToList();
        }

        var inputs = LoadRetirementInputs();
        var accountant = LoadAccountantTaxContext();
        var single = accountant.IsSingle;
        var state = ZenviVia.FinanceCore.StateTaxData.ForWithholding(inputs.StateCode, when);
        decimal stateRate = state?.Rate ?? 0m;
        var stateApprox = state?.Approx ?? false;

        var report = new EquityTaxReport
        {
            StateCode = inputs.StateCode ?? "",
            StateName = state?.Name ?? "",
            StateRate = stateRate,
            StateApprox = stateApprox,
            StateSet = state != null,
            StateAsOfYear = state?.RateYear ?? 2026,
            StateBasis = state?.Basis ?? "",
            StateAuthority = ZenviVia.FinanceCore.StateTaxData.AuthorityFor(inputs.StateCode),
            Single = single,
            FilingStatusChosen = accountant.FilingStatusChosen,
            AnnualHouseholdIncome = inputs.AnnualHouseholdIncome,
            HasIncomeForTrueUp = inputs.AnnualHouseholdIncome > 0,
            IncludesNonRsuGrant = grants.Any(g => g.GrantType != EquityGrantType.Rsu),
        };
        // The capital-gains forecast is an estimate OF THE CURRENT INCOME YEAR'S
        // tax only. Every realized sale lands in the year it sold in, with that
        // year's long-term gain stacked atop that year's ordinary income. Single
        // match pool per ticker — no sale-date cutoff; each year stacks only its
        // own sales against the pool.
        report.TrueUpYear = when.Year;
        report.TrueUpYearTablesAvailable = ZenviVia.FinanceCore.TaxYearTables.IsSupportedYear(when.Year);
        // Marginal federal rate on the next dollar of ordinary income in a given year; none without household income.
        decimal? TaxMarginalRate(int year) => report.HasIncomeForTrueUp ? FinanceCore.FederalTaxMath.MarginalRateAt(Math.Max(0m, inputs.AnnualHouseholdIncome - FinanceCore.FederalTaxMath.StdDeduction(single)), single, year) : null;
        report.MarginalRate = TaxMarginalRate(when.Year) ?? 0m;

        // Index grants by id for lot data and by portfolio ticker for matching.
        var grantById = grants.ToDictionary(g => g.GrantId, g => g);
        var lotsByTicker = grants.GroupBy(g => (g.Ticker ?? "").ToUpperInvariant())
            .ToDictionary(grp => grp.Key, grp => grp.SelectMany(g => g.Vests.Select(v => new FinanceCore.EquityRealizedGainMath.EquityTaxLot(
                v.VestDate, v.Shares, v.FmvAtVest ?? 0m, v.FmvAtVest.HasValue))).ToList());

        // Match per ticker — the account pool is shared by every grant of that ticker.
        // No sale-date filter: every sale draws the pool the same way.
        foreach (var tickerGroup in sales.GroupBy(s =>
            s.Ticker is { Length: > 0 } t ? t.ToUpperInvariant()
            : grantById.TryGetValue(s.GrantId, out var g) ? (g.Ticker ?? "").ToUpperInvariant()
            : ""))
        {
            var ticker = tickerGroup.Key;
            if (string.IsNullOrEmpty(ticker))
            {
                var orphan = tickerGroup.Sum(s => s.Shares);
                if (orphan > 0)
                {
                    report.UnmatchedShares += orphan;
                    report.PlausibilityWarnings.Add($"{orphan:0.####} sold share(s) couldn't be tied to a ticker or grant, so they're left out of the realized-gain figures. Set the ticker on the sale (or its grant) on /Equity.");
                }
                continue;
            }
            // A ticker with sales but no grants is still matched against an empty lot list, so its
            // shares reach the result's unmatched count.
            var lots = lotsByTicker.TryGetValue(ticker, out var list) ? list : new();
            var saleInputs = tickerGroup.Select(s => new FinanceCore.EquityRealizedGainMath.SaleInput(s.SaleId, s.SaleDate, s.Shares, s.PricePerShare)).ToList();
            var result = FinanceCore.EquityRealizedGainMath.Match(lots, saleInputs);
            foreach (var l in result.Lots)
                report.RealizedRows.Add(new EquityRealizedRow
                {
                    Ticker = ticker, SaleDate = l.SaleDate, VestDate = l.VestDate, Shares = l.Shares,
                    CostBasisPerShare = l.CostBasisPerShare, PricePerShare = l.PricePerShare,
                    CostBasis = l.CostBasis, Proceeds = l.Proceeds, RealizedGain = l.RealizedGain,
                    HoldingDays = l.HoldingDays, IsLongTerm = l.IsLongTerm, TermLabel = l.TermLabel,
                    BasisKnown = l.BasisKnown,
                });
            report.RealizedShortTerm += result.ShortTermGain;
            report.RealizedLongTerm += result.LongTermGain;
            report.RealizedProceeds += result.TotalProceeds;
            report.RealizedCostBasis += result.TotalCostBasis;
            report.UnmatchedShares += result.UnmatchedShares;
            report.PlausibilityWarnings.AddRange(result.PlausibilityWarnings);
        }
        report.RealizedTotal = report.RealizedShortTerm + report.RealizedLongTerm;
        // Rows are sorted after all tickers are merged, so the order does not depend on the order
        // in which ticker groups were processed.
        report.RealizedRows = report.RealizedRows
            .OrderByDescending(r => r.SaleDate).ThenBy(r => r.Ticker, StringComparer.Ordinal).ThenBy(r => r.VestDate).ToList();

        // Year-scoped tax — display-only forward view. Every sale row is the year it
        // sold in; each year's tax is computed with that year's brackets/deduction
        // over that year's own income. No carryforwards modeled.
        report.GainTaxYears = FinanceCore.EquityGainTaxYears.Estimate(new FinanceCore.EquityGainTaxYears.Inputs
        {
            Sales = report.RealizedRows
                .GroupBy(r => r.SaleDate.Year)
                .Select(g => new FinanceCore.EquityGainTaxYears.SaleYear(
                    g.Key,
                    g.Where(r => !r.IsLongTerm).Sum(r => r.RealizedGain),
                    g.Where(r => r.IsLongTerm).Sum(r => r.RealizedGain)))
                .ToList(),
            HouseholdIncome = inputs.AnnualHouseholdIncome,
            HasIncome = report.HasIncomeForTrueUp,
            Single = single,
            StateCode = state?.Code,
            CurrentYear = when.Year,
        }).ToList();

        // Vest report: ordinary income + withholding only. Multiple RSU grants
        // on one ticker each report their own vests (never aggregated across grants).
        var rsuVests = grants.Where(g => g.GrantType == EquityGrantType.Rsu)
            .SelectMany(g => g.Vests.Where(v => v.IsVested && v.Shares > 0)
                .Select(v => (g.Ticker, v)))
            .OrderBy(x => x.v.VestDate).ToList();

        int vestsMissingFmv = grants.Where(g => g.GrantType == EquityGrantType.Rsu)
            .Sum(g => g.Vests.Count(v => v.IsVested && v.Shares > 0 && v.FmvAtVest == null));
        if (vestsMissingFmv > 0)
            report.PlausibilityWarnings.Add($"{vestsMissingFmv} vested tranche(s) have no recorded fair-market-value at vest, so they're left out of the 'Ordinary income (all RSU vests)' and withholding figures. Add the vest-day price on the grant to include them.");

        // This is running ordinary income per vest year, in vest-date order. Each vest's
        // withholding sees only the earlier vests of its own year; for example, vests of 10,000
        // then 5,000 in one year see 0 and then 10,000.
        var yearPrefixHouseholdIncome = new Dictionary<int, decimal>();
        foreach (var (ticker, v) in rsuVests)
        {
            // A vest with no FMV contributes zero income but still gets a row and still advances
            // the running total by zero; the warning above reports these.
            var income = v.OrdinaryIncome ?? 0m;
            int taxYear = v.VestDate.Year;
            var priorYearIncome = yearPrefixHouseholdIncome.GetValueOrDefault(taxYear);
            // The state rate is looked up at each vest date, not at the report date, so older
            // vests use the rate for their own date.
            var estimate = ZenviVia.FinanceCore.StateTaxData.ForWithholding(inputs.StateCode, v.VestDate);
            var withholding = FinanceCore.EquityWithholdingMath.EstimateVestWithholding(
                ordinaryIncome: income,
                single: single,
                stateRate: estimate?.Rate ?? 0m,
                stateApprox: estimate?.Approx ?? false,
                taxYear: taxYear,
                ytdSupplementalWages: priorYearIncome);
            var gaugeRate = TaxMarginalRate(taxYear);
            var trueUp = gaugeRate is decimal rate
                ? FinanceCore.EquityWithholdingMath.ComputeTrueUp(income, rate, withholding.FederalSupplementalRate)
                : null;
            var isCurrentTaxYear = taxYear == report.TrueUpYear;
            // The running total is advanced only after this vest's estimate, so a vest never
            // counts its own income.
            yearPrefixHouseholdIncome[taxYear] = priorYearIncome + income;
            report.VestRows.Add(new EquityVestTaxRow
            {
                Ticker = ticker, VestDate = v.VestDate, Shares = v.Shares,
                FmvAtVest = v.FmvAtVest ?? 0m, OrdinaryIncome = income,
                Withholding = withholding,
                StateEstimate = estimate,
                TrueUp = trueUp,
                IsCurrentTaxYear = isCurrentTaxYear,
            });
            report.TotalOrdinaryIncome += income;
            report.TotalWithheld += withholding.TotalWithheld;
            if (isCurrentTaxYear && trueUp is not null)
            {
                // Only THIS year's vests can be measured against THIS year's
                // projection.
                report.CurrentYearTrueUpGap += trueUp.EstimatedFederalGap;
                report.HasCurrentYearVestTrueUp = true;
            }
        }
        report.VestRows = report.VestRows.OrderByDescending(r => r.VestDate).ThenBy(r => r.Ticker, StringComparer.Ordinal).ToList();

        // Dedupe the accumulated plausibility lines.
        report.PlausibilityWarnings = report.PlausibilityWarnings.Distinct().ToList();

        return report;
    }

    /// Save the state code used for the tax estimate.
    public void SaveTaxState(string? stateCode) => UpdateRetirementSettingRow("State", _ => (stateCode ?? "").Trim().ToUpperInvariant());

    public IReadOnlyList<ExpenseReceiptBinding> LoadExpenseReceiptBindings()
    {
        using var _ = AcquireDataWriteLease();
        string text = ReadDataText(ExpenseReceiptBindingFile);
        // A missing file reads as an empty register. Empty text from a file that exists falls
        // through to parsing, which rejects it.
        if (text.Length == 0 && !DataFileExists(ExpenseReceiptBindingFile))
            return [];
        return ParseExpenseReceiptBindings(text);
    }

    public static IReadOnlyList<ExpenseReceiptBinding> ParseExpenseReceiptBindings(string text)
    {
        var rows = StripBom(text)
            .Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(line => line.Length > 0)
            .Select(line => line.Split(','))
            .ToArray();
        // The header must match exactly and in order. An empty text with an existing file also
        // lands here, because an empty register still carries its header.
        if (rows.Length == 0 || !rows[0].SequenceEqual(["ReceiptId", "TransactionId", "TransactionRevision"]))
            throw new System.IO.InvalidDataException("The receipt identity register is unreadable. Keep a Take Your Data copy and restore it from a matching backup.");
        List<ExpenseReceiptBinding> bindings = [];
        // Lines made only of commas count as blank and are skipped; fully empty lines were already
        // dropped above.
        foreach (var row in rows.Skip(1).Where(row => row.Any(cell => cell.Length > 0)))
        {
            // A row is rejected unless it has exactly three cells, a non-empty GUID in lowercase
            // "N" form (the round-trip check refuses other casings and formats), a positive
            // transaction id with no sign, spaces or separators, a hex revision of Sha256HexLength
            // characters, and a receipt id not already seen. One bad row fails the whole register
            // instead of being skipped.
            if (row.Length != 3 || !Guid.TryParseExact(row[0], "N", out var receiptId) || receiptId == Guid.Empty || row[0] != receiptId.ToString("N") || !int.TryParse(row[1], NumberStyles.None, CultureInfo.InvariantCulture, out var transactionId) || transactionId <= 0 || row[2].Length != Sha256HexLength || row[2].Any(c => !Uri.IsHexDigit(c)) || bindings.Any(binding => binding.ReceiptId == row[0]))
                throw new System.IO.InvalidDataException("The receipt identity register contains invalid or duplicate identities.");
            bindings.Add(new ExpenseReceiptBinding(row[0], transactionId, row[2]));
        }
        return bindings;
    }

    private void WriteExpenseReceiptBindings(IEnumerable<ExpenseReceiptBinding> bindings)
    {
        var writer = new StringWriter(CultureInfo.InvariantCulture);
        writer.WriteLine(ExpenseReceiptBindingHeader);
        foreach (var binding in bindings.OrderBy(binding => binding.ReceiptId, StringComparer.Ordinal))
            WriteCsvRow(writer, [binding.ReceiptId, binding.TransactionId.ToString(CultureInfo.InvariantCulture), binding.TransactionRevision]);
        WriteDataText(ExpenseReceiptBindingFile, writer.ToString());
    }

    private void AddExpenseReceiptBinding(ExpenseReceiptIntent intent)
    {
        var bindings = LoadExpenseReceiptBindings().ToList();
        var added = new ExpenseReceiptBinding(intent.RequestId.ToString("N"), intent.TransactionId, intent.TransactionRevision);
        var existing = bindings.SingleOrDefault(binding => binding.ReceiptId == added.ReceiptId);
        // The same receipt id bound to a different transaction or revision is refused. An
        // identical binding is a no-op, so repeating the same intent writes nothing.
        if (existing != null && existing != added)
            throw new InvalidOperationException("The receipt identity changed. Reload before attaching a file.");
        if (existing == null)
        {
            bindings.Add(added);
            WriteExpenseReceiptBindings(bindings);
        }
    }

    public bool ExpenseReceiptBelongsToCurrentLedger(ExpenseReceipt receipt)
    {
        using var _ = AcquireDataWriteLease();
        var binding = LoadExpenseReceiptBindings().SingleOrDefault(binding => binding.ReceiptId == receipt.Id);
        // A receipt counts only while its binding names the same transaction and that
        // transaction's current edit revision; any later ledger edit not routed through
        // WriteKnownLedgerMutation detaches it.
        return binding != null
            && binding.TransactionId == receipt.TransactionId
            && binding.TransactionRevision == GetTransactionEditRevision(receipt.TransactionId);
    }

    /// <summary>Write a known transaction or split mutation under the active
    /// data lease, advancing only the revisions changed by that mutation.</summary>
    private void WriteKnownLedgerMutation(string file, string content)
    {
        // Only these two files carry the revisions that bindings track; any other file name is
        // rejected before anything is written.
        if (file is not ("transactions.csv" or "transaction-splits.csv"))
            throw new ArgumentException("Only a known ledger or split edit preserves receipt identities.", nameof(file));
        // With no register file there is nothing to repair, so the ledger text is written directly
        // without the exclusive financial write.
        if (_transactionFloorInPhoneJournal || !DataFileExists(ExpenseReceiptBindingFile))
        {
            WriteDataText(file, content);
            return;
        }

        // Hold one exclusive write across the entire read→write→publish
        // sequence, so the bindings cannot change between reading the
        // revisions and writing the new bindings.
        this.RunFinancialWrite(() =>
        {
            IReadOnlyList<ExpenseReceiptBinding> bindings;
            try
            {
                bindings = LoadExpenseReceiptBindings();
            }
            catch (System.IO.InvalidDataException)
            {
                // An unreadable register protects receipt bytes, but the ledger
                // write itself must still be able to proceed.
                WriteDataText(file, content);
                return 0;
            }
            // Revisions are read before the write, one per distinct transaction, so the comparison
            // in the repair step sees the state the bindings were checked against.
            var revisions = bindings
                .Select(binding => binding.TransactionId)
                .Distinct()
                .ToDictionary(id => id, GetTransactionEditRevision);
            WriteDataText(file, content);
            // Caches are dropped before reading revisions again; otherwise
            // GetTransactionEditRevision could return the pre-write value and no binding would
            // advance.
            InvalidateFinancialReadCaches();
            // Each binding whose stored revision matched the pre-write revision is moved to the
            // revision after this write. A binding already stale before the write keeps its old
            // revision, so this edit never re-validates a receipt that had already lost its ledger
            // match.
            var repaired = bindings.Select(binding =>
                revisions[binding.TransactionId] != binding.TransactionRevision ? binding :
                GetTransactionEditRevision(binding.TransactionId) is { } revision ? binding with { TransactionRevision = revision } : binding).ToArray();
            // The register is rewritten only when some binding changed, so a ledger edit that
            // touches no bound transaction leaves the register file untouched.
            if (!repaired.SequenceEqual(bindings))
                WriteExpenseReceiptBindings(repaired);
            return 0;
        });
    }

    /// <summary>Read current direct-import receipt coverage through one owner
    /// boundary, using one transaction snapshot and one read barrier.</summary>
    public IReadOnlyList<ExpenseReceiptCoverage> LoadDirectReceiptCoverage(ZenviVia.Core.BusinessReportPeriod period)
    {
        using var _ = AcquireDataWriteLease();
        RequireExpenseReceiptOwner();
        // Receipts are filtered to the current ledger once, under the lease, so every expense row
        // is checked against the same snapshot.
        var receipts = ReadExpenseReceiptStore().Receipts.Where(ExpenseReceiptBelongsToCurrentLedger).ToArray();
        return LoadReceiptCheckExpenses(period).Item1.Select(expense =>
        {
            var rows = receipts.Where(receipt => receipt.TransactionId == expense.TransactionId && receipt.State == "attached").ToArray();
            // The count covers attached receipts only; the missing-file count is the part of those
            // whose stored file is gone.
            return new ExpenseReceiptCoverage(expense, rows.Length, rows.Count(receipt => !ExpenseReceiptFileExists(receipt)),
                receipts.Any(receipt => receipt.TransactionId == expense.TransactionId && receipt.State == "missing"));
        }).ToArray();
    }
}
