namespace ZenviVia.FinanceCore;

/// <summary>
/// Pure realized-gain matching for equity sales: each
/// sale's shares are laid against the user's vested lots in acquisition-date order (FIFO), and
/// each piece becomes a <see cref="RealizedLot"/> carrying its proceeds, cost basis (the lot's
/// FMV at vest) and holding period (→ short- vs long-term). Pooled across the lifetime record,
/// because gains aren't tax-year-scoped the way withholding estimates are. No I/O — the server
/// loads the lots and sales.
/// </summary>
public static class EquityRealizedGainMath
{
	/// <summary>A vest tranche as the gain math sees it (vest date + shares + FMV at vest).</summary>
	/// <param name="BasisKnown">False when the recorded FMV-at-vest is absent, so the cost basis had to be
	/// treated as $0 — overstating the gain. Surfaced as a plausibility warning.</param>
	public sealed record EquityTaxLot(DateTime VestDate, decimal Shares, decimal CostBasisPerShare, bool BasisKnown = true);

	/// <summary>A recorded sale as the gain math sees it.</summary>
	public sealed record SaleInput(int SaleId, DateTime SaleDate, decimal Shares, decimal PricePerShare);

	/// <summary>One slice of a sale, matched against one vest lot.</summary>
	public sealed class RealizedLot
	{
		public int SaleId { get; init; }
		public DateTime SaleDate { get; init; }
		public DateTime VestDate { get; init; }
		public decimal Shares { get; init; }
		public decimal CostBasisPerShare { get; init; }
		public decimal PricePerShare { get; init; }
		public decimal CostBasis => Shares * CostBasisPerShare;
		public decimal Proceeds => Shares * PricePerShare;
		public decimal RealizedGain => Proceeds - CostBasis;

		/// <summary>Day count from vest to sale.</summary>
		public int HoldingDays => Math.Max(0, (SaleDate.Date - VestDate.Date).Days);

		/// <summary>Long-term only when held &gt;1 year from acquisition (vest) to sale.
		/// Computed on the DATES, not <c>HoldingDays</c> (a fixed day count would misclassify leap years):
		/// an anniversary-date sale is still short-term.</summary>
		public bool IsLongTerm => SaleDate.Date > VestDate.Date.AddYears(1);

		public string TermLabel => IsLongTerm ? "LT" : "ST";
		/// <summary>False when the source lot's cost basis was unknown (missing FMV at vest) → gain overstated.</summary>
		public bool BasisKnown { get; init; } = true;
	}

	public sealed class RealizedGainResult
	{
		public List<RealizedLot> Lots { get; init; } = [];
		/// <summary>Sale shares that had no remaining lot to match against (over-sold / no vests recorded).</summary>
		public decimal UnmatchedShares { get; init; }

		/// <summary>
		/// The split follows each slice's own holding period, so one sale can add to both short-
		/// and long-term totals.
		/// </summary>
		public decimal ShortTermGain => Lots.Where(l => !l.IsLongTerm).Sum(l => l.RealizedGain);
		public decimal LongTermGain => Lots.Where(l => l.IsLongTerm).Sum(l => l.RealizedGain);
		public decimal TotalGain => Lots.Sum(l => l.RealizedGain);
		public decimal TotalProceeds => Lots.Sum(l => l.Proceeds);
		public decimal TotalCostBasis => Lots.Sum(l => l.CostBasis);
		public bool HasAny => Lots.Count > 0;

		/// <summary>
		/// Human-readable warnings for inconsistent inputs — the math is right but the DATA is off:
		/// unmatched shares (recorded sales exceed vested), unknown basis (missing FMV at vest
		/// silently overstates the gain), and implausible sale prices. Empty when everything checks out.
		/// </summary>
		public List<string> PlausibilityWarnings
		{
			get
			{
				List<string> w = [];
				// A small tolerance keeps decimal dust from fractional share records from raising
				// a warning.
				if (UnmatchedShares > 0.0001m)
				{
					w.Add($"Recorded sales exceed the vested shares available to match (FIFO) by {UnmatchedShares:0.####} — those shares are left out of the realized-gain figures. Check your vest and sale records on /Equity.");
				}
				if (Lots.Any(l => !l.BasisKnown))
				{
					w.Add("Some sold shares came from a vest with no recorded fair-market-value at vest, so their cost basis is treated as $0 and the gain is overstated. Add the FMV-at-vest on /Equity to fix it.");
				}
				// Only the first price outside 10x or 0.1x of basis is reported; lots with unknown
				// or zero basis are skipped because no ratio applies.
				RealizedLot? odd = Lots.FirstOrDefault(l => l.BasisKnown && l.CostBasisPerShare > 0 && (l.PricePerShare > l.CostBasisPerShare * 10m || l.PricePerShare < l.CostBasisPerShare * 0.1m));
				if (odd is not null)
				{
					w.Add($"A sale price (${odd.PricePerShare:0.##}) is far from its cost basis (${odd.CostBasisPerShare:0.##}) — verify the numbers before relying on the gain/loss.");
				}
				return w;
			}
		}
	}

	/// <summary>
	/// Match sales (FIFO by vest tranche's acquisition date) against vested lots. Both inputs are
	/// the user's complete lifetime records, pooled.
	/// </summary>
	public static RealizedGainResult Match(IEnumerable<EquityTaxLot> lots, IEnumerable<SaleInput> sales)
	{
		// Zero and negative lots are dropped so the cursor never stalls on an empty tranche; the
		// sort is stable, so same-date vests keep their input order.
		List<MutableLot> pool = lots
			.Where(l => l.Shares > 0m)
			.OrderBy(l => l.VestDate)
			.Select(l => new MutableLot(l))
			.ToList();
		// The cursor only moves forward, so each lot is consumed once across all sales; this
		// depends on sales being processed in date order.
		int cursor = 0; // first lot not yet fully consumed
		List<RealizedLot> realized = [];
		decimal unmatched = 0m;

		// Sales go oldest first so earlier sales consume earlier lots; SaleId breaks ties between
		// same-day sales so the matching is repeatable.
		foreach (SaleInput sale in sales.OrderBy(s => s.SaleDate).ThenBy(s => s.SaleId))
		{
			decimal need = sale.Shares;
			while (need > 0m && cursor < pool.Count)
			{
				MutableLot lot = pool[cursor];
				// Lots are never zero on entry, but this keeps a drained lot from producing a
				// zero-share slice.
				if (lot.Remaining <= 0m) { cursor++; continue; }
				// FIFO: a tranche vesting AFTER this sale cannot cover it, and pool is vest-sorted — so the
				// sale is over-sold past here.
				if (lot.Src.VestDate > sale.SaleDate) { break; }
				// A sale can span several lots, e.g. selling 150 against lots of 100 and 80 gives
				// slices of 100 and 50, leaving 30 in the second lot.
				decimal take = Math.Min(need, lot.Remaining);
				realized.Add(new RealizedLot
				{
					SaleId = sale.SaleId,
					SaleDate = sale.SaleDate,
					VestDate = lot.Src.VestDate,
					Shares = take,
					CostBasisPerShare = lot.Src.BasisKnown ? lot.Src.CostBasisPerShare : 0m,
					PricePerShare = sale.PricePerShare,
					// Basis 0 here means "FMV at vest wasn't recorded" (BasisKnown false), NOT a $0-cost grant.
					BasisKnown = lot.Src.BasisKnown
				});
				lot.Remaining -= take;
				need -= take;
				// The cursor moves only when a lot is used up, so the next sale continues from a
				// partly used lot.
				if (lot.Remaining <= 0m) { cursor++; }
			}
			// Shares left over from the vest-date break or from an empty pool are counted here and
			// are not in any gain total.
			if (need > 0m) { unmatched += need; }
		}

		return new RealizedGainResult { Lots = realized, UnmatchedShares = unmatched };
	}

	private sealed class MutableLot(EquityTaxLot src)
	{
		public EquityTaxLot Src { get; } = src;
		public decimal Remaining { get; set; } = src.Shares;
	}
}
