using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.FinanceCore;

/// <summary>Tax-Loss Harvesting (TLH) lot scanner.
///
/// Realizing a capital loss offsets capital gains, and up to $3,000 a year against ordinary income,
/// with the remainder carried forward. This engine answers three narrow questions:
///   1. Which lots show a loss right now?
///   2. Could selling one of those losing lots be a wash sale, because the same security was also
///      bought inside the 30-day window around the valuation date, either in another of the scanned
///      lots or in a purchase from another account supplied by the caller?
///   3. Is each losing lot short-term (held one year or less) or long-term (held more than a year)?
/// This is a scanner, not an auto-harvester. Lots without a real per-share mark show no gain or loss.
/// Invariants:
///   - total harvestable = ST loss + LT loss, counting only loss lots with a known holding period
///     and no wash-sale signal;
///   - ordinary offset = min(total harvestable, $3,000/yr); the excess carries forward;
///   - offset value = ordinary offset × ordinary rate, with a negative rate treated as zero;
///   - wash-sale windows are an inclusive 30-calendar-day span either side of the valuation date,
///     matched by case-insensitive ticker.</summary>
public static class TaxLossHarvestMath
{
    /// <summary>The wash-sale window in calendar days, inclusive, on either side of the valuation date.</summary>
    public const int WashSaleWindowDays = 30;

    /// <summary>The annual cap on ordinary income a net capital loss can offset.</summary>
    public const decimal AnnualOrdinaryLossCap = 3000m;

    /// <summary>
    /// Rates are percentages, so 24 means 24%. An empty lot list gives zero totals and counts. Only
    /// the ordinary rate feeds the offset value.
    /// </summary>
    public static TaxLossHarvestResult Scan(
        IReadOnlyList<TlhLot> lots,
        DateTime asOfDate,
        decimal ordinaryRatePct = 0m,
        decimal ltcgRatePct = 0m,
        IReadOnlyList<TlhPurchase>? otherAccountPurchases = null)
    {
        var rows = new List<TlhLotResult>();
        // Times are dropped from the valuation date so the time of day can't shift the wash-sale
        // window or the one-year holding test.
        var asOf = asOfDate.Date;

        // The span is inclusive and counts both directions: a purchase 30 days before or after
        // matches, and one 31 days away does not.
        bool InWindow(DateTime age) => Math.Abs((age.Date - asOf).TotalDays) <= WashSaleWindowDays;
        // A purchase with only a stand-in date can't be placed exactly, so any stand-in on or after
        // the window's start is treated as possibly inside it.
        bool CouldBeInWindow(DateTime standIn) => standIn.Date >= asOf.AddDays(-WashSaleWindowDays);

        // Index every purchase — the scanned lots themselves plus any purchases in other accounts
        // supplied by the caller — by normalized symbol for the per-lot wash-sale check below.
        var indexEntries = new List<(int LotIndex, string Sym, DateTime PurchaseDate, bool AcquisitionDateKnown, TlhPurchaseAccountKind AccountKind)>();
        for (var pi = 0; pi < lots.Count; pi++)
        {
            // Blank symbols are left out so they can never match each other.
            if (string.IsNullOrWhiteSpace(lots[pi].Symbol)) continue;
            // The scanned lots are indexed as taxable purchases.
            indexEntries.Add((pi, Normalize(lots[pi].Symbol), lots[pi].PurchaseDate, lots[pi].AcquisitionDateKnown, TlhPurchaseAccountKind.Taxable));
        }
        foreach (var op in otherAccountPurchases ?? Array.Empty<TlhPurchase>())
        {
            if (string.IsNullOrWhiteSpace(op.Symbol)) continue;
            // An index of -1 never equals a lot position, so other-account purchases are never
            // skipped by the self check.
            indexEntries.Add((-1, Normalize(op.Symbol), op.PurchaseDate, op.AcquisitionDateKnown, op.AccountKind));
        }
        // Looking up a symbol with no entries yields an empty sequence, not an error.
        var otherByTinyPosition = indexEntries.ToLookup(e => e.Sym);

        for (var i = 0; i < lots.Count; i++)
        {
            var lot = lots[i];
            var symbol = (lot.Symbol ?? "").Trim();
            var acquisitionKnown = lot.AcquisitionDateKnown;
            // A zero or negative price means the lot has no mark.
            var noMark = lot.CurrentPrice <= 0m;
            // With no real mark the lot's gain or loss is unknown, so it stays at zero rather than
            // showing a fabricated loss.
            var marketValue = Math.Max(0m, lot.Quantity) * Math.Max(0m, lot.CurrentPrice);
            // For example, 100 shares × $40 = $4,000 against a $5,000 cost gives -1,000, which
            // makes a harvestable loss of 1,000. A negative quantity counts as zero shares.
            var rawBasis = noMark ? 0m : marketValue - lot.CostBasisTotal;
            // The holding period must be strictly more than one year. A lot bought exactly one
            // year before the valuation date is still short-term.
            bool isLongTerm = acquisitionKnown && asOf > lot.PurchaseDate.Date.AddYears(1);
            decimal harvestable = (!noMark && rawBasis < 0m) ? Round(-rawBasis) : 0m;

            bool washSaleRisk = false;
            bool washSaleUnconfirmed = false;
            TlhPurchaseAccountKind? replacementAccountKind = null;
            // Only loss lots with a known date and a symbol are checked. All other lots keep both
            // wash-sale flags false.
            if (acquisitionKnown && harvestable > 0m && symbol.Length > 0)
            {
                foreach (var p in otherByTinyPosition[Normalize(symbol)])
                {
                    // Matching is by position, so two separate lots of the same symbol still flag
                    // each other.
                    if (p.LotIndex == i) continue; // itself
                    if (p.AcquisitionDateKnown)
                    {
                        if (InWindow(p.PurchaseDate))
                        {
                            washSaleRisk = true;
                            // When several replacements fall in the window, keep the highest
                            // account kind seen; a lower one never replaces it.
                            if (replacementAccountKind is not null && p.AccountKind <= replacementAccountKind.Value) continue;
                            replacementAccountKind = p.AccountKind;
                        }
                    }
                    else if (CouldBeInWindow(p.PurchaseDate))
                    {
                        // Only a stand-in date: the purchase may fall inside the window, so the lot
                        // is flagged as unconfirmed unless a confirmed match is found.
                        washSaleUnconfirmed = true;
                    }
                }
                // A confirmed match overrides the unconfirmed flag, so a lot lands in only one of
                // the two wash-sale groups.
                if (washSaleRisk) washSaleUnconfirmed = false;
            }

            rows.Add(new TlhLotResult(
                symbol,
                Round(marketValue),
                Round(rawBasis),
                isLongTerm,
                harvestable,
                washSaleRisk,
                noMark,
                acquisitionKnown,
                replacementAccountKind,
                washSaleUnconfirmed));
        }

        decimal shortLoss = rows.Where(r => TlhAtRisk(r) && !r.IsLongTerm).Sum(r => r.HarvestableLoss);
        decimal longLoss = rows.Where(r => TlhAtRisk(r) && r.IsLongTerm).Sum(r => r.HarvestableLoss);
        decimal total = shortLoss + longLoss;
        // Losses with no holding period at all can't even be classified short- vs long-term, so they
        // count toward neither bucket — surfaced separately instead.
        decimal unknownDateLoss = rows.Where(r => r.HarvestableLoss > 0m && !r.HoldingPeriodKnown).Sum(r => r.HarvestableLoss);
        int unknownDateLots = rows.Count(r => r.HarvestableLoss > 0m && !r.HoldingPeriodKnown);

        // For example, a total of 5,000 gives an offset of 3,000 and a carryforward of 2,000. At
        // 24% the offset is worth 720.
        var ordinaryOffset = Math.Min(total, AnnualOrdinaryLossCap);
        var offsetValue = Round(ordinaryOffset * Math.Max(0m, ordinaryRatePct) / 100m);
        var carryforward = Math.Max(0m, total - ordinaryOffset);

        return new TaxLossHarvestResult(
            Lots: rows.OrderByDescending(r => r.HarvestableLoss).ThenBy(r => r.Symbol, StringComparer.OrdinalIgnoreCase).ToList(),
            ShortTermLoss: shortLoss,
            LongTermLoss: longLoss,
            TotalHarvestableLoss: total,
            OrdinaryOffset: ordinaryOffset,
            OrdinaryOffsetValue: offsetValue,
            Carryforward: carryforward,
            OrdinaryRatePct: Math.Max(0m, ordinaryRatePct),
            LtcgRatePct: Math.Max(0m, ltcgRatePct),
            WashSaleLotCount: rows.Count(r => r.WashSaleRisk),
            LossLotCount: rows.Count(TlhAtRisk),
            AnnualOrdinaryCap: AnnualOrdinaryLossCap,
            UnknownDateLoss: unknownDateLoss,
            UnknownDateLotCount: unknownDateLots,
            // Breakdown of confirmed replacements by account kind, plus the lots flagged only on a
            // stand-in purchase date.
            IraReplacementLotCount: rows.Count(r => r.WashSaleRisk && r.ReplacementAccountKind == TlhPurchaseAccountKind.IraOrRothIra),
            OtherTaxAdvantagedReplacementLotCount: rows.Count(r => r.WashSaleRisk && r.ReplacementAccountKind == TlhPurchaseAccountKind.OtherTaxAdvantaged),
            UnconfirmedLotCount: rows.Count(r => r.WashSaleUnconfirmed),
            UnconfirmedLoss: rows.Where(r => r.WashSaleUnconfirmed).Sum(r => r.HarvestableLoss));
    }

    /// <summary>
    /// Amounts are rounded to whole dollars, with halves going away from zero, so 12.5 becomes 13.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    internal static string Normalize(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>A lot counts toward the harvestable totals only when it shows a loss, has a known
    /// holding period and carries no confirmed or unconfirmed wash-sale signal.</summary>
    internal static bool TlhAtRisk(TlhLotResult r) =>
        r.HarvestableLoss > 0m && !r.WashSaleRisk && !r.WashSaleUnconfirmed && r.HoldingPeriodKnown;
}
