using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>The performance table plus the lifetime totals row, as one unit.</summary>
public class MerrillAccountPerformance
{
    public string AccountLabel { get; set; } = "";
    public decimal TotalDollarChange { get; set; }
    public string SourceFile { get; set; } = "";

    /// <summary>The cumulative figure quoted under the table ("Ending Cumulative
    /// Value for ... Account = 7.44%" in the sample report) — normally
    /// identical to the totals row's ITD column; surfaced separately in case
    /// a file ever quotes a different number there.</summary>
    public string CumulativeReturnLabel { get; set; } = "";

    /// <summary>Every row of the table, the totals row included — see
    /// <see cref="YearRows"/> and <see cref="TotalRow"/>.</summary>
    public List<MerrillPerformanceRow> Rows { get; set; } = new();

    /// <summary>
    /// Every row whose IsTotal is false, in stored order; with no rows at all both this and
    /// TotalRow come back empty or null rather than throwing.
    /// </summary>
    public IEnumerable<MerrillPerformanceRow> YearRows => Rows.Where(r => !r.IsTotal);
    /// <summary>
    /// The first row flagged IsTotal wins; a second totals row is never reached, and null means the
    /// file carried no totals row.
    /// </summary>
    public MerrillPerformanceRow? TotalRow => Rows.FirstOrDefault(r => r.IsTotal);
}

// ---------------------------------------------------------------------------
// RSUs
// ---------------------------------------------------------------------------

/// <summary>One RSU lot that vested into cash during the year: Merrill
/// records it as "NONQUAL. PLAN ... TAX WITHHELD AT VEST" in "Dividend and
/// Other Money Market Activity". Held by default; if Merrill also shows a
/// sale of these shares later in the same year (matched by share count),
/// the lot becomes "sold" with realized gain/loss = proceeds − cost basis.</summary>
public class VestedRsuLot
{
    public DateTime VestDate { get; set; }
    public DateTime GrantDate { get; set; }     // Merrill's own "RS REG <code> <grant date>" text
    public string GrantCode { get; set; } = ""; // e.g. "EJ2", "O13", "MK2" — blank if unparseable
    public int Quantity { get; set; }

    /// <summary>Merrill's own cost-basis-per-share for this vest lot
    /// (e.g. $55.3900, $79.7600...) — not total.</summary>
    public decimal CostBasisPerShare { get; set; }
    /// <summary>
    /// Derived on every read, so editing Quantity or CostBasisPerShare never leaves a stale total:
    /// 40 shares × $55.39 = $2,215.60.
    /// </summary>
    public decimal CostBasisTotal => Quantity * CostBasisPerShare;

    /// <summary>Cash dividend that came with the same vesting lot, if any.</summary>
    public decimal CashDividend { get; set; }

    /// <summary>Held = no matching "Sold ... Rs" lot, yet within this import;
    /// Sold = the share count sold during the year matched this lot.</summary>
    public string Disposition { get; set; } = "Held";
    /// <summary>
    /// The four sale fields stay null while Disposition is "Held"; they only carry values once a
    /// sale has been matched to the lot.
    /// </summary>
    public DateTime? SoldDate { get; set; }
    public decimal? SoldPricePerShare { get; set; }
    public decimal? SoldProceeds { get; set; }
    public decimal? RealizedGainLoss { get; set; }
}

/// <summary>One "Sold" row from Merrill's Transactions → Equity — kept
/// separate from a specific lot whenever Merrill sold a bigger block than
/// this import's parseable vesting history happens to cover (e.g. a pre-2021
/// grant that predates the consolidated "Dividend and Other Money Market
/// Activity" vesting record); unmatched sales are totalled, not fabricated
/// into a fake lot.</summary>
public class RsuSaleEvent
{
    public DateTime SaleDate { get; set; }
    public int Quantity { get; set; }
    public decimal PricePerShare { get; set; }
    public decimal Proceeds { get; set; }
}

/// <summary>All RSU vesting lots + sale events, overlaid by year and
/// summarised, for the "Income→RSUs" tab — Merrill's own full RSU
/// history, carried into ZenviVia at import.</summary>
public class VestedRsuLedger
{
    public List<VestedRsuLot> Lots { get; set; } = new();
    public List<RsuSaleEvent> Sales { get; set; } = new();

    public int TotalHeldShares { get; set; }
    public int TotalSoldShares { get; set; }
    public decimal TotalRealizedProceeds { get; set; }

    /// <summary>Sum of matched lots' own realized gain/loss + unmatched
    /// sale events' gain.</summary>
    public decimal TotalRealizedGainLoss { get; set; }
    public decimal TotalCashDividends { get; set; }

    /// <summary>
    /// Looks at Lots only, so a ledger holding sale events but no vest lots still counts as empty.
    /// </summary>
    public bool HasData => Lots.Count > 0;

    /// <summary>
    /// Groups by calendar year of vest and sorts ascending, so the tab reads oldest year first; a
    /// year with no vests produces no group.
    /// </summary>
    public IEnumerable<IGrouping<int, VestedRsuLot>> ByYear =>
        Lots.GroupBy(l => l.VestDate.Year).OrderBy(g => g.Key);
}

/// <summary>One grant/award from <c>Config/grants.md</c>, resolved to a
/// database row — the deterministic input to the equity reconciliation.</summary>
public class EquityGrant
{
    public int GrantId { get; set; }
    public int AccountId { get; set; }
    /// <summary><c>"grants.md"</c> for rows both defined and snapshotted at
    /// import time; <c>"statement"</c> for rows discovered live (no
    /// <c>grants.md</c> entry) — editable later on the Portfolio page.</summary>
    public string Source { get; set; } = "";

    public string Ticker { get; set; } = "";
    public string AwardCode { get; set; } = "";
    public string Employer { get; set; } = "";
    public EquityGrantType GrantType { get; set; }
    public DateTime GrantDate { get; set; }

    /// <summary>Supplied by the import/entry path — either copied from the
    /// statement (<c>grants.md</c> form) or counted live
    /// (statement-discovered form). The sum of this grant's
    /// <see cref="EquityVest"/> quantities is never trusted as this number.</summary>
    public decimal TotalShares { get; set; }
    public decimal? StrikePrice { get; set; }
    public decimal? FmvAtGrant { get; set; }
    /// <summary>Free-text emphasis policy note, e.g.
    /// "Preferred sell-out — concentration unsellable".</summary>
    public string Notes { get; set; } = "";

    public List<EquityVest> Vests { get; set; } = new();

    public bool IsOption => GrantType is EquityGrantType.Iso or EquityGrantType.Nso;

    /// <summary>
    /// Sum of this grant's scheduled tranches, gross of withholding; it can fall short of
    /// TotalShares, which is never replaced by this sum.
    /// </summary>
    public decimal ScheduledShares => Vests.Sum(v => v.Shares);
}

/// <summary>One scheduled vest event. <see cref="VestDate"/> is the
/// <b>earliest</b> date this tranche becomes vested — edit it forward and
/// the row knows "not yet vested" without losing its shares.
/// <see cref="Shares"/> is this tranche's gross quantity as issued;
/// <see cref="SharesWithheld"/> is shares the employer already netted for
/// taxes at vest — <see cref="NetShares"/> is what actually lands.</summary>
public class EquityVest
{
    public int VestId { get; set; }
    public int GrantId { get; set; }
    public DateTime VestDate { get; set; }
    // A scheduled vest dated after today has not vested yet.
    public bool IsVested => VestDate.Date <= DateTime.Today;
    public decimal Shares { get; set; }
    /// <summary>RSU: FMV at vest = ordinary income (shares × this). Options:
    /// FMV at exercise = AMT preference. Null = unknown/not on file.</summary>
    public decimal? FmvAtVest { get; set; }
    public decimal SharesWithheld { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>
    /// Compares dates only, so a tranche vesting today counts as vested whatever time of day asOf
    /// carries.
    /// </summary>
    public bool HasVested(DateTime asOf) => VestDate.Date <= asOf.Date;

    /// <summary>
    /// Floored at zero so a withheld count larger than the gross never turns into negative shares:
    /// 100 gross − 37 withheld = 63 net.
    /// </summary>
    public decimal NetShares => Math.Max(0, Shares - SharesWithheld);

    /// <summary>
    /// Uses gross Shares, not NetShares, because income is recognised on the whole tranche
    /// including withheld shares; null FMV gives null rather than $0.
    /// </summary>
    public decimal? OrdinaryIncome => FmvAtVest is { } fmv ? Shares * fmv : (decimal?)null;
}

/// <summary>One real sale event: proceeds = shares × <see cref="PricePerShare"/>.</summary>
public class EquitySale
{
    public int SaleId { get; set; }
    public int GrantId { get; set; }
    public DateTime SaleDate { get; set; }
    public decimal Shares { get; set; }
    public decimal PricePerShare { get; set; }
    public decimal Proceeds => Shares * PricePerShare;
    public string Ticker { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>A grant + its associated current price — display/compute
/// target for Portfolio cards, Dashboard card, Debt input, and
/// <c>ScenarioEngineService</c>'s "held equity" resolution.</summary>
public class EquityGrantView
{
    public EquityGrant Grant { get; set; } = new();
    /// <summary>Null when no price row at/on-or-before the ticker exists —
    /// the spec's "⚠ $— · add prices…" condition: show unpriced, flag
    /// the entry, never silently value at $0.</summary>
    public decimal? CurrentPrice { get; set; }
    public DateTime? PriceAsOf { get; set; }

    public List<EquitySale> Sales { get; set; } = new();

    public decimal VestedShares { get; set; }
    public decimal UnvestedShares { get; set; }
    /// <summary><see cref="VestedShares"/> + <see cref="UnvestedShares"/> — shares
    /// accounted for by this grant's current schedule. Equals
    /// <see cref="Grant"/>'s TotalShares only when the schedule covers the
    /// whole grant; otherwise it is LESS than TotalShares — see
    /// <see cref="ScheduleIncomplete"/>.</summary>
    public decimal ScheduledShares { get; set; }
    public decimal SoldShares { get; set; }

    /// <summary>True when the grant's total is known and the schedule
    /// covers fewer shares than that total.</summary>
    public bool ScheduleIncomplete => Grant.TotalShares > 0 && ScheduledShares < Grant.TotalShares;

    /// <summary>Shares of the grant's total that no schedule row accounts for.</summary>
    public decimal UnscheduledShares => Math.Max(0, Grant.TotalShares - ScheduledShares);

    /// <summary>Next vest event strictly after today — null when nothing
    /// remains scheduled.</summary>
    public DateTime? NextVestDate { get; set; }
    public decimal NextVestShares { get; set; }

    /// <summary>Held = vested − sold. Shares HELD = the value that counts.</summary>
    public decimal HeldShares => Math.Max(0, VestedShares - SoldShares);
    public decimal VestedValue => VestedShares * PerShareValue;
    public decimal HeldValue => HeldShares * PerShareValue;
    public decimal UnvestedValue => UnvestedShares * PerShareValue;
    /// <summary>
    /// Uses held rather than vested shares, so shares already sold are never counted twice: 50 held
    /// + 30 unvested at $10 = $800.
    /// </summary>
    public decimal TotalValue => HeldValue + UnvestedValue;

    /// <summary>True when a positive current price exists for the grant's
    /// ticker.</summary>
    public bool HasPrice => CurrentPrice is > 0;

    // --- option mechanics -----------------------------------------------
    public bool IsOption => Grant.IsOption;

    /// <summary>Per-share value: RSU = price; option = ORDINARY-INCOME
    /// SPREAD only (price − strike, floored at 0). Deliberately not the
    /// raw market price for options — "worth exercising" is the spread.</summary>
    public decimal PerShareValue
    {
        get
        {
            if (!HasPrice) return 0;
            // Safe to dereference here because HasPrice has already ruled out null.
            if (!IsOption) return CurrentPrice!.Value;
            var strike = Grant.StrikePrice;
            if (strike is null) return 0; // unknown strike: don't invent a value
            // Example: price $12, strike $15 gives 0, not −$3; price $20, strike $15 gives $5 a
            // share.
            return Math.Max(0, CurrentPrice!.Value - strike.Value);
        }
    }

    /// <summary>Option at or below strike — nothing to exercise yet; the
    /// UI says so instead of inventing gain.</summary>
    public bool IsUnderwater => IsOption && HasPrice && Grant.StrikePrice is { } s && CurrentPrice!.Value <= s;

    /// <summary>Option with strike not on file — value unknown until it is.</summary>
    public bool StrikeUnknown => IsOption && Grant.StrikePrice is null;
}

/// <summary>Snapshot passed to the Dashboard card / "Your Money" lands /
/// scenario "held equity" input — shares held (vested minus sold) and
/// current value.</summary>
public class EquitySummary
{
    public List<EquityGrantView> Grants { get; set; } = new();
    public DateTime AsOf { get; set; }

    public decimal TotalVestedShares => Grants.Sum(g => g.VestedShares);
    public decimal TotalHeldShares => Grants.Sum(g => g.HeldShares);
    public decimal TotalUnvestedShares => Grants.Sum(g => g.UnvestedShares);
    public decimal TotalVestedValue => Grants.Sum(g => g.VestedValue);
    public decimal TotalHeldValue => Grants.Sum(g => g.HeldValue);
    public decimal TotalUnvestedValue => Grants.Sum(g => g.UnvestedValue);
    public decimal TotalValue => Grants.Sum(g => g.TotalValue);
    public decimal TotalSoldShares => Grants.Sum(g => g.SoldShares);

    /// <summary>Grants with a future vest event, ordered by that vest date —
    /// the "upcoming vesting" view's source.</summary>
    public List<EquityGrantView> WithNextVest => Grants
        .Where(g => g.NextVestDate is not null)
        .OrderBy(g => g.NextVestDate)
        .ToList();

    /// <summary>Tickers of grants showing "—" — the add-prices prompt
    /// lists its names from here.</summary>
    public List<string> SymbolsMissingPrices => Grants
        .Where(g => !g.HasPrice && g.ScheduledShares > 0)
        .Select(g => g.Grant.Ticker)
        .Where(t => !string.IsNullOrWhiteSpace(t))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
        .ToList();

    public List<SecurityPrice> Prices { get; set; } = new();
    public bool IsEmpty => Grants.Count == 0;
}
