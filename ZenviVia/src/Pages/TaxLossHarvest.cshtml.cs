using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;
using ZenviVia.FinanceCore;

namespace ZenviVia.Pages;

/// <summary>
/// Tax-Loss Harvest, the multi-lot pass. Every holding carries a cost basis,
/// so we can find individual lots sitting below todays price in the taxable
/// account and total what selling them would book, as a loss you carry to
/// next year. The per-lot math lives in <see cref="TaxLossHarvestMath"/>.
/// </summary>
public class TaxLossHarvestModel : PageModel
{
    private readonly DataService _data;

    public int TaxYear { get; private set; }
    public TaxLossHarvestResult? Result { get; private set; }
    public bool HasLots { get; private set; }
    // how many holdings were examined and how many had a price, so the
    // no-losses state can say what was looked at rather than assert a clean bill
    public int HoldingCount { get; private set; }
    public int PricedHoldingCount { get; private set; }
    public int UnpricedHoldingCount { get; private set; }
    public int UnconfirmedBasisLotCount { get; private set; }

    /// <summary>
    /// Lots that were actually scanned for a loss: taxable lots with a
    /// current price. The "nothing to harvest, pass" confirmation must say
    /// this, because holdings without a price are not checked.
    /// </summary>
    public int ScannedPricedLotCount { get; private set; }
    // tax-advantaged accounts are excluded from the loss math but their
    // purchase dates still feed the wash-sale replacement check
    public int TaxAdvantagedHoldingCount { get; private set; }
    public int TaxAdvantagedAccountCount { get; private set; }

    public bool IncomeKnown { get; private set; }
    public decimal? OrdinaryRatePct { get; private set; }
    public decimal? LtcgRatePct { get; private set; }
    public StateTaxData.Estimate StateEstimate { get; private set; }

    /// <summary>
    /// The "from your holdings" anchor: counts of priced and unpriced
    /// taxable holdings and the earliest price date among the priced ones.
    /// </summary>
    public ProvenanceInfo? HoldingsProvenance { get; private set; }

    /// <summary>The year's federal rules, versioned, with the outlook's values.</summary>
    public TaxRulesVersion TaxRules { get; private set; } = new();

    public IReadOnlyList<string> SymbolsMissingPrices { get; private set; } = new List<string>();

    /// <summary>
    /// One notice for the screen and the export: the year's threshold and the
    /// marginal-rate basis are household-return numbers.
    /// </summary>
    public FilingStatusNotice FilingNotice { get; private set; } =
        new(false, true, false, "/");

    public TaxLossHarvestModel(DataService data)
    {
        _data = data;
    }

    public void OnGet()
    {
        // The tax year and "today" come from the server's local clock, read more than once. A scan
        // that runs across midnight on New Year's Eve can mix two years.
        TaxYear = DateTime.Today.Year;
        TaxRules = _data.LoadTaxRulesVersion();

        var summary = _data.GetHoldingsSummary();
        var lots = new List<TlhLot>();
        // Every purchase in the portfolio, every account: a buy in the taxable
        // account, the IRA, or the Roth all buy the same shares the lot it
        // replaces would be.
        var purchases = new List<TlhPurchase>();
        // distinct symbols first so a position held in five taxable lots surfaces
        // once rather than five times in the nudge
        var symbolsMissingPrice = new List<string>();
        int totalHoldings = 0, pricedHoldings = 0, unpricedHoldings = 0, taxAdvantaged = 0, taxAdvantagedAccounts = 0;
        // the earliest as-of date across holdings we did score
        DateTime? scoredAsOf = null;
        foreach (var group in summary.Groups)
        {
            // Tax-advantaged accounts: excluded from the loss math, because a
            // TLH sell there is not how TLH works and a priced-IRA lot reads as
            // a stale taxable lot. Their purchase dates still go to the engine.
            if (DataService.IsTaxAdvantagedForHarvest(group.Account))
            {
                taxAdvantagedAccounts++;
                taxAdvantaged += group.Holdings.Count;
                var replacementKind = ReplacementKindFor(group.Account);
                foreach (var holding in group.Holdings)
                    foreach (var lot in holding.Lots)
                        if (lot.Quantity > 0)
                            purchases.Add(new TlhPurchase(
                                holding.Symbol, lot.PurchaseDate,
                                !DataService.IsStandInLotDate(lot.Notes),
                                replacementKind));
                // Holdings in these accounts are not added to HoldingCount, the priced and
                // unpriced counts, or the missing-price list.
                continue;
            }

            foreach (var holding in group.Holdings)
            {
                totalHoldings++;
                if (holding.HasPrice)
                {
                    pricedHoldings++;
                    // Only priced holdings with an as-of date move this value, and it keeps the
                    // oldest calendar date. One stale price therefore dates the whole provenance
                    // badge.
                    if (holding.PriceAsOf is { } pa)
                        scoredAsOf = scoredAsOf is null || pa.Date < scoredAsOf.Value.Date
                            ? pa.Date
                            : scoredAsOf;
                }
                else
                {
                    unpricedHoldings++;
                    symbolsMissingPrice.Add(holding.Symbol);
                }

                foreach (var lot in holding.Lots)
                {
                    // A stand-in open lot's real buy date is unknown, so its
                    // open date is not treated as real. The notes are the
                    // durable signal.
                    bool realOpenDate = !DataService.IsStandInLotDate(lot.Notes);

                    // An unconfirmed lot is counted and, if it holds shares, kept as a replacement
                    // purchase of unknown account kind. The continue keeps it out of the lots the
                    // loss math scans.
                    if (lot.NeedsBasisConfirmation)
                    {
                        UnconfirmedBasisLotCount++;
                        // An unconfirmed lot may still carry a purchase date
                        // worth seeing as a replacement candidate; only its
                        // missing cost basis keeps it out of the loss math.
                        if (lot.Quantity > 0)
                            purchases.Add(new TlhPurchase(holding.Symbol, lot.PurchaseDate, realOpenDate, TlhPurchaseAccountKind.Taxable));
                        continue;
                    }
                    lots.Add(new TlhLot(holding.Symbol, lot.Quantity, lot.CostBasisTotal,
                        holding.CurrentPrice, lot.PurchaseDate, realOpenDate));
                }
            }
        }
        HoldingCount = totalHoldings;
        PricedHoldingCount = pricedHoldings;
        UnpricedHoldingCount = unpricedHoldings;
        TaxAdvantagedHoldingCount = taxAdvantaged;
        TaxAdvantagedAccountCount = taxAdvantagedAccounts;
        // Case-insensitive, so "vti" and "VTI" appear once. The list is sorted for a stable
        // display order.
        SymbolsMissingPrices = symbolsMissingPrice
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // include unconfirmed-basis lots in the empty-state check so a page that
        // has only stale-basis lots does not claim "you dont hold any taxable stock"
        HasLots = lots.Count > 0 || UnconfirmedBasisLotCount > 0;

        // stamp how many lots were priced so the no-losses state can say what it
        // actually scanned rather than asserting "no TLH opportunities" on a
        // portfolio it never priced
        ScannedPricedLotCount = lots.Count(l => l.CurrentPrice > 0m);
        HoldingsProvenance = ProvenanceBadge.ForHoldings(pricedHoldings,
            unpricedHoldings, scoredAsOf, DateTime.Today, _data.IsDemoData()) with
        {
            Assumptions = new[]
            {
                "only taxable-account holdings are scanned for losses",
                "tax-advantaged accounts are excluded from loss math",
                "purchases in every account, IRA and Roth IRA included, are checked as wash-sale replacements",
                "unpriced taxable holdings are excluded until prices are added",
                "lots with unconfirmed basis or share allocation are excluded from loss math; their purchases remain replacement evidence",
            },
        };

        // Today's lot values move the numbers; the year's brackets from
        // /Settings are what the two rates mean.
        var accountant = _data.LoadAccountantTaxContext();
        StateEstimate = StateTaxData.ForIncomePlanning(accountant.StateCode, TaxYear);
        var filing = accountant.Filing;
        // The export flag is the inverse of partner scoping, and HttpContext may be null, for
        // example when the model is built outside a request.
        FilingNotice = FilingStatusNotice.For(accountant, !_data.IsRequestScopedToPartner, HttpContext?.Request, "results");

        IncomeKnown = accountant.AnnualHouseholdIncome > 0m;
        decimal r = 0m, g = 0m;
        if (IncomeKnown)
        {
            // Both rate calls pass household income as both of the first two amounts and zero for
            // the next three, so each asks the rate on the next dollar at the current income.
            r = MarginalStackMath.RateForNextDollar(MarginalIncomeType.OrdinaryPassive, accountant.AnnualHouseholdIncome, accountant.AnnualHouseholdIncome, 0m, 0m, 0m, filing, accountant.StateCode, TaxYear).TotalRatePct;
            g = MarginalStackMath.RateForNextDollar(MarginalIncomeType.LtcgQualifiedDividend, accountant.AnnualHouseholdIncome, accountant.AnnualHouseholdIncome, 0m, 0m, 0m, filing, accountant.StateCode, TaxYear).TotalRatePct;
            OrdinaryRatePct = r;
            LtcgRatePct = g;
        }

        // When income is unknown, both rates passed here are zero, while OrdinaryRatePct and
        // LtcgRatePct stay null for the page.
        Result = TaxLossHarvestMath.Scan(lots, DateTime.Today, r, g, purchases);
    }

    /// <summary>
    /// What kind of account holder bought a lot, read from the account's own
    /// label. The IRA test excludes 401(k), 403(b), 457, and TSP explicitly:
    /// a 401(k) buy must never read as an IRA replacement. Deliberately
    /// dependency-light (word boundaries over lower-cased letters) rather than
    /// a regex.
    /// </summary>
    internal static TlhPurchaseAccountKind ReplacementKindFor(Account? a)
    {
        // With no account to read, the purchase is treated as taxable, so it still counts as
        // replacement evidence.
        if (a is null)
            return TlhPurchaseAccountKind.Taxable;

        var joined = $"{a.AccountType} {a.AccountSubtype} {a.AccountName} {a.Institution}";
        var normalized = new string(joined.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray());
        // Letters and digits are lower-cased and everything else becomes a space, then runs of
        // spaces collapse and both ends are padded. Every token then sits between single spaces,
        // so " ira " cannot match inside a longer word. For example, "Roth IRA (Brokerage)"
        // becomes " roth ira brokerage ".
        var padded = " " + string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";

        // Both spellings are tested because punctuation splits "401(k)" into " 401 k " while
        // "401k" survives as a single token.
        bool employerPlan = padded.Contains(" 401 k ") || padded.Contains("401k")
            || padded.Contains(" 403 b ") || padded.Contains("403b")
            || padded.Contains(" 457 ") || padded.Contains(" tsp ");
        // An IRA label only counts when no employer-plan marker appears anywhere in the joined
        // label. A "401k IRA rollover" label therefore falls through to Taxable.
        if (padded.Contains(" ira ") && !employerPlan)
            return TlhPurchaseAccountKind.IraOrRothIra;

        // a brokerage, an unmarked account, or an employer plan: its buys are
        // still purchases that can anchor a sold lot's window
        return TlhPurchaseAccountKind.Taxable;
    }
}
