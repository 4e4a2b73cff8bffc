namespace ZenviVia.FinanceCore;

/// <summary>
/// Pure calculators for the equity-comp tax surface. No I/O — the calling
/// service loads plan data, passes inputs here, and persists results. Every method is a pure function
/// that returns an immutable report object.
///
/// Methodology:
///   - Withholding: 22% federal supplemental on the year's first $1M of supplemental wages and
///     37% above it; social security at 6.2% up to the year's taxable maximum; Medicare at 1.45% plus
///     0.9% above $200K; state at a flat rate.
///   - Annual true-up gap: (marginal − supplemental rate) × ordinary income.
///   - Realized gains: federal by overlay — short-term is the tax on (taxable income + short-term
///     gain) minus the tax on the income alone, long-term is the extra tax from stacking the long-term gain
///     on top at capital-gain rates; a net capital loss leaves nothing taxable. Without an income profile,
///     short-term = marginal rate and long-term = 15%. NIIT 3.8% on the smaller of net gains and MAGI excess.
///
/// All money is decimal. Methods never throw on missing/zero inputs — degenerate cases produce
/// zero-valued reports.
/// </summary>
public static class EquityWithholdingMath
{
	/// <summary>
	/// Projected RSU/ESPP-income withholding for one vest slice: the year's
	/// $1M supplemental stack at 22% then 37% above it, social security for the remaining
	/// taxable-SS base room (<c>SsTaxableMax</c> − YTD) at 6.2%, Medicare at 1.45% plus 0.9% above
	/// $200K, and state at a flat rate. YTD figures are the same-year totals prior to this slice.
	/// </summary>
	public static VestWithholding EstimateVestWithholding(decimal ordinaryIncome, bool single, decimal stateRate, bool stateApprox, int taxYear, decimal ytdSupplementalWages = 0m, decimal ytdSocialSecurityWages = 0m, decimal ytdMedicareWages = 0m)
	{
		if (ordinaryIncome <= 0m)
		{
			// For zero or negative income every tax part stays zero, while the state rate and the
			// approx flag still pass through for display.
			return new VestWithholding { OrdinaryIncome = 0m, StateRate = stateRate, StateApprox = stateApprox };
		}
		// The $1M supplemental base is per-year: what's left of it after this year's YTD supplemental
		// wages is taxed at 22%, the rest at 37%.
		decimal capBase = Math.Max(0m, 1_000_000m);
		// Example: $900K supplemental so far this year leaves $100K of room, so a $150K vest is
		// $100K at 22% and $50K at 37%, which is $40,500.
		decimal room = Math.Max(0m, capBase - Math.Max(0m, ytdSupplementalWages));
		decimal atCapSlice = Math.Min(ordinaryIncome, room);
		decimal overCapSlice = ordinaryIncome - atCapSlice;
		decimal federal = atCapSlice * 0.22m + overCapSlice * 0.37m;
		// SS base is per-year from Jan 1: only this year's YTD wages count against the year's taxable-SS max.
		decimal ssBase = TaxYearTables.For(taxYear).SsTaxableMax;
		// Negative YTD figures are treated as zero so they cannot enlarge the remaining base.
		decimal ssRoom = Math.Max(0m, ssBase - Math.Max(0m, ytdSocialSecurityWages));
		decimal ssTaxed = Math.Min(ordinaryIncome, ssRoom);
		decimal socialSecurity = ssTaxed * 0.062m;
		decimal threshold = 200_000m;
		decimal medicareRoom = Math.Max(0m, threshold - Math.Max(0m, ytdMedicareWages));
		decimal medicareExempt = Math.Min(ordinaryIncome, medicareRoom);
		decimal medicareLiable = Math.Max(0m, ordinaryIncome - medicareExempt);
		// The 1.45% applies to the whole slice; the extra 0.9% applies only above the $200K
		// threshold, with no change for filing status.
		decimal medicare = ordinaryIncome * 0.0145m + medicareLiable * 0.009m;
		decimal stateComponent = ordinaryIncome * Math.Max(0m, stateRate);
		return new VestWithholding
		{
			OrdinaryIncome = ordinaryIncome,
			FederalSupplemental = federal,
			SocialSecurity = socialSecurity,
			Medicare = medicare,
			State = stateComponent,
			StateRate = stateRate,
			StateApprox = stateApprox
		};
	}

	/// <summary>
	/// Annual true-up: reports the year-end estimate of under-withholding on RSU/ESPP income:
	/// gap rate = (marginal federal rate − supplemental rate) and est. federal gap = gap rate × ordinary
	/// income. A negative gap rate is normal for a high earner (over-withholding) — surfaced, not treated
	/// as an error.
	/// </summary>
	public static TrueUp ComputeTrueUp(decimal ordinaryIncome, decimal marginalFederalRate, decimal supplementalRate)
	{
		// Only the income is clamped; the rates pass through unchanged, so a negative gap rate
		// shows over-withholding.
		return new TrueUp
		{
			OrdinaryIncome = Math.Max(0m, ordinaryIncome),
			MarginalFederalRate = marginalFederalRate,
			SupplementalRate = supplementalRate
		};
	}

	/// <summary>
	/// Realized-gain tax for equity sales. Short- and long-term gains are netted against each
	/// other first; a net capital loss leaves nothing taxable. With an income profile, federal tax is taken
	/// by overlay on <see cref="FederalTaxMath"/>; without one, short-term uses the marginal rate and
	/// long-term a flat 15%. NIIT 3.8% on the smaller of net gains and MAGI excess over $200K / $250K.
	/// State = taxable gains × flat rate.
	/// </summary>
	public static RealizedGainTax EstimateRealizedGainTax(RealizedGainTaxInputs inp)
	{
		decimal stIn = inp.ShortTermGain;
		decimal ltIn = inp.LongTermGain;
		decimal netCapital = stIn + ltIn;
		// A loss on one side offsets a gain on the other; a net loss leaves no taxable gain.
		decimal effectiveStGain;
		decimal effectiveLtGain;
		// Example: short-term −$10K and long-term +$30K nets to $20K taxed entirely as long-term;
		// the reverse signs give $20K short-term.
		if (stIn >= 0m && ltIn >= 0m)
		{
			effectiveStGain = stIn;
			effectiveLtGain = ltIn;
		}
		else if (netCapital <= 0m)
		{
			effectiveStGain = 0m;
			effectiveLtGain = 0m;
		}
		else if (stIn < 0m)
		{
			effectiveStGain = 0m;
			effectiveLtGain = netCapital;
		}
		else
		{
			effectiveStGain = netCapital;
			effectiveLtGain = 0m;
		}
		decimal federalShortTerm;
		decimal federalLongTerm;
		if (!inp.HasIncome)
		{
			// Without the ordinary profile there's no bracket anchor for the capital stack,
			// so flat rates are applied.
			federalShortTerm = effectiveStGain * inp.MarginalRate;
			federalLongTerm = effectiveLtGain * 0.15m;
		}
		else
		{
			decimal taxableOrdinary = inp.OrdinaryTaxableIncome;
			// Long-term gain stacks on top of ordinary income plus short-term gain.
			decimal capital = Math.Max(0m, taxableOrdinary + effectiveStGain + effectiveLtGain);
			// Long-term gain only counts up to the size of the stack; whatever remains is taxed at
			// ordinary rates.
			decimal ltCap = Math.Min(effectiveLtGain, capital);
			decimal ordCap = capital - ltCap;
			// The short-term tax is the rise in ordinary-rate tax from adding it on top of the
			// income, so it picks up every bracket it crosses.
			federalShortTerm = FederalTaxMath.IncomeTaxOn(ordCap, inp.Single, inp.TaxYear) - FederalTaxMath.IncomeTaxOn(Math.Max(0m, taxableOrdinary), inp.Single, inp.TaxYear);
			decimal taxAll = FederalTaxMath.IncomeTaxOn(ordCap, inp.Single, inp.TaxYear);
			// The long-term tax is the extra over ordinary tax on the part below it, so the two
			// components together give the tax on the full stack.
			federalLongTerm = FederalTaxMath.TaxOnTaxableIncomeWithGains(capital, ltCap, inp.Single, inp.TaxYear) - taxAll;
		}
		decimal netPositive = Math.Max(0m, netCapital);
		// Only a positive net gain raises MAGI; a net loss adds nothing here.
		decimal household = inp.HouseholdIncomeExGains + netPositive;
		decimal threshold = inp.Single ? 200_000m : 250_000m;
		decimal magiExcess = Math.Max(0m, household - threshold);
		// Example: single, $180K household income and $50K of gains gives an excess of $30K, so
		// NIIT is 3.8% of $30K, which is $1,140.
		decimal niit = Math.Min(netPositive, magiExcess) * 0.038m;
		decimal federal = federalShortTerm + federalLongTerm + niit;
		// State tax applies to the gains after netting, so a net loss gives zero state tax.
		decimal state = (effectiveStGain + effectiveLtGain) * Math.Max(0m, inp.StateRate);
		return new RealizedGainTax
		{
			Federal = federal,
			FederalShortTerm = federalShortTerm,
			FederalLongTerm = federalLongTerm,
			Niit = niit,
			State = state,
			TaxableShortTerm = effectiveStGain,
			IsNetCapitalLoss = netCapital < 0m
		};
	}

	public sealed class VestWithholding
	{
		public decimal OrdinaryIncome { get; init; }
		public decimal FederalSupplemental { get; init; }
		public decimal SocialSecurity { get; init; }
		public decimal Medicare { get; init; }
		public decimal State { get; init; }
		public decimal StateRate { get; init; }
		public bool StateApprox { get; init; }
		public decimal TotalWithheld => FederalSupplemental + SocialSecurity + Medicare + State;
		public decimal EffectiveRate => OrdinaryIncome > 0m ? TotalWithheld / OrdinaryIncome : 0m;

		/// <summary>Federal supplemental rate the estimate assumed (22% when there is no income).</summary>
		public decimal FederalSupplementalRate => OrdinaryIncome > 0m ? FederalSupplemental / OrdinaryIncome : 0.22m;
	}

	public sealed class TrueUp
	{
		public decimal OrdinaryIncome { get; init; }
		public decimal MarginalFederalRate { get; init; }
		public decimal SupplementalRate { get; init; }
		public decimal GapRate => MarginalFederalRate - SupplementalRate;
		public decimal EstimatedFederalGap => OrdinaryIncome * GapRate;
		/// <summary>
		/// The ±0.00005 band treats nearly equal rates as neither under- nor over-withheld, so both
		/// flags can be false.
		/// </summary>
		public bool UnderWithheld => GapRate > 0.00005m;
		public bool OverWithheld => GapRate < -0.00005m;
	}

	/// <summary>
	/// Realized-gain tax estimate. Federal = short-term + long-term + NIIT (3.8% on
	/// min(net gains, MAGI excess)). State = taxable gains × flat rate.
	/// </summary>
	public sealed class RealizedGainTax
	{
		/// <summary>Federal total = ST + LT + NIIT.</summary>
		public decimal Federal { get; init; }

		/// <summary>Short-term (ordinary-rate) component of the federal total.</summary>
		public decimal FederalShortTerm { get; init; }

		/// <summary>Long-term component of the federal total.</summary>
		public decimal FederalLongTerm { get; init; }

		/// <summary>3.8% net investment income tax component of the federal total.</summary>
		public decimal Niit { get; init; }

		public decimal State { get; init; }

		/// <summary>Short-term gain left taxable after netting.</summary>
		public decimal TaxableShortTerm { get; init; }

		/// <summary>
		/// This is true only when the gains net below zero; the taxable amounts are then zero, and
		/// no carryover is tracked.
		/// </summary>
		public bool IsNetCapitalLoss { get; init; }
		public decimal Total => Federal + State;
	}

	public sealed class RealizedGainTaxInputs
	{
		public decimal ShortTermGain { get; init; }
		public decimal LongTermGain { get; init; }
		public decimal MarginalRate { get; init; }
		public decimal OrdinaryTaxableIncome { get; init; }
		public bool HasIncome { get; init; }
		public decimal HouseholdIncomeExGains { get; init; }
		public bool Single { get; init; }
		/// <summary>Which year's federal tax tables to compute against.</summary>
		public int TaxYear { get; init; }
		public decimal StateRate { get; init; }
	}
}
