using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>One sale/disposition against a vest lot — the realized-gain
/// source of truth: proceeds = shares × sale price, cost basis = shares ×
/// basis per share, gain = proceeds − basis; the holding period
/// (vest → sale date) decides ST vs LT.</summary>
public class EquityRealizedRow
{
    public string Ticker { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public DateTime VestDate { get; set; }
    public decimal Shares { get; set; }
    /// <summary>Basis per share used for this lot — Merrill's own
    /// cost-basis-per-share for sold Merrill RSU lots when on file; FMV at
    /// vest as the fallback for everything else.</summary>
    public decimal CostBasisPerShare { get; set; }
    public decimal PricePerShare { get; set; }
    public decimal CostBasis { get; set; }
    public decimal Proceeds { get; set; }
    public decimal RealizedGain { get; set; }
    public int HoldingDays { get; set; }
    public bool IsLongTerm { get; set; }
    /// <summary>"ST" or "LT" — one label for the column.</summary>
    public string TermLabel { get; set; } = "ST";
    /// <summary>False when the matched vest lot has no recorded FMV —
    /// estimates using this row are N/A, not a fabricated number.</summary>
    public bool BasisKnown { get; set; } = true;
}

/// <summary>One vest event's tax row: ordinary income at FMV, the
/// withholding on it, the state estimate and the true-up.</summary>
public class EquityVestTaxRow
{
    public string Ticker { get; set; } = "";
    public DateTime VestDate { get; set; }
    public decimal Shares { get; set; }
    public decimal FmvAtVest { get; set; }
    public decimal OrdinaryIncome { get; set; }
    public EquityWithholdingMath.VestWithholding Withholding { get; set; } = new();
    public StateTaxData.Estimate? StateEstimate { get; set; }
    /// <summary>True vest-level true-up when vest falls in the requested tax year.</summary>
    public EquityWithholdingMath.TrueUp? TrueUp { get; set; }
    public bool IsCurrentTaxYear { get; set; }
}

/// <summary>The equity Tax tab's worksheet: realized sales → gain, ST/LT pinned by vest→sale days,
/// taxed at the looked-up effective rate (state + federal — the column label says
/// "Federal + State," not "State," since the federal share is the bulk of the total),
/// plus the vest-tax column and the true-up.</summary>
public class EquityTaxReport
{
    /// <summary>The user's effective state rate — display sync with the
    /// scenario knob, keyed by <see cref="StateCode"/>.</summary>
    public decimal StateRate { get; set; }
    public bool StateApprox { get; set; }

    /// <summary>True once the user has explicitly set the state — gates the
    /// rate display ("Unknown … slide the knob") and the Holding intro so
    /// they never fall back to the knob's arbitrary default.</summary>
    public bool StateSet { get; set; }

    /// <summary>Vintage year (effective date) of the curated data the state was
    /// resolved from — the "as of" provenance shown beside a resolved fact.</summary>
    public int StateAsOfYear { get; set; }

    /// <summary>Authority/citation contract for the resolved state — rendered
    /// (never invented) only when <see cref="StateSet"/> is true.</summary>
    public TaxAuthorityContract? StateAuthority { get; set; }

    /// <summary>The user's OWN comparison years — gain rows across
    /// them with subtotals; empty until incomes are on file.</summary>
    public List<ZenviVia.FinanceCore.EquityGainTaxYears.YearResult> GainTaxYears { get; set; } = new();

    /// <summary>First (lead) year for legacy/single-pin callers and Explain-style pins.</summary>
    public ZenviVia.FinanceCore.EquityGainTaxYears.YearResult? LeadGainTaxYear => GainTaxYears.FirstOrDefault();

    /// <summary>
    /// Lead-year-only layouts apply when there is zero or one year on file.
    /// </summary>
    public bool HasMultipleGainTaxYears => GainTaxYears.Count > 1;

    /// <summary>True when any year's short-term gain is unpriced.</summary>
    public bool HasUnestimatedShortTerm => GainTaxYears.Any(y => y.ShortTermUnpriced);

    /// <summary>True when any year's subtotal includes state tax on the gain.</summary>
    public bool HasStateGainTax => GainTaxYears.Any(y => (y.Tax?.State ?? 0) > 0);

    /// <summary>True when some year's real tables aren't available — where the tax
    /// column would be, a note naming the missing table is shown instead, never a
    /// fabricated $0.</summary>
    public bool HasGainTaxYearWithoutTables => GainTaxYears.Any(y => !y.TablesAvailable);

    public bool Single { get; set; }

    /// <summary>True once the filing status has been explicitly chosen.</summary>
    public bool FilingStatusChosen { get; set; }
    public decimal AnnualHouseholdIncome { get; set; }
    public decimal MarginalRate { get; set; }
    public bool HasIncomeForTrueUp { get; set; }

    /// <summary>True when any lot or vest record is for a non-RSU grant.</summary>
    public bool IncludesNonRsuGrant { get; set; }

    public string StateCode { get; set; } = "";
    public string StateName { get; set; } = "";
    public string StateBasis { get; set; } = "";
    public List<EquityRealizedRow> RealizedRows { get; set; } = new();
    public decimal RealizedShortTerm { get; set; }
    public decimal RealizedLongTerm { get; set; }
    public decimal RealizedTotal { get; set; }
    /// <summary>Proceeds and cost basis ($) summed over sold RSU lots —
    /// the Realized column's stats.</summary>
    public decimal RealizedProceeds { get; set; }
    public decimal RealizedCostBasis { get; set; }
    public decimal UnmatchedShares { get; set; }
    public List<EquityVestTaxRow> VestRows { get; set; } = new();
    public decimal TotalOrdinaryIncome { get; set; }
    public decimal TotalWithheld { get; set; }

    public int TrueUpYear { get; set; }
    public bool TrueUpYearTablesAvailable { get; set; }
    public decimal CurrentYearTrueUpGap { get; set; }
    /// <summary>True when a same-calendar-year vest true-up has a prepayment target (W-2 income present) for the requested tax year — "—" is still possible when no vests fall in that year.</summary>
    public bool HasCurrentYearVestTrueUp { get; set; }
    /// <summary>
    /// Realized and vest sections are gated independently; HasAnything holds when either one has
    /// rows.
    /// </summary>
    public bool HasRealized => RealizedRows.Count > 0;
    public bool HasVestTax => VestRows.Count > 0;
    public bool HasAnything => HasRealized || HasVestTax;

    /// <summary>Diagnostic strings when no equity rows returned. Empty when data is present.</summary>
    public List<string> PlausibilityWarnings { get; set; } = new();
}
