/*
 * Serves fixed per-state income tax percentages and turns them into labelled estimates for two
 * uses: withholding on a vest date and ordinary-income planning for a tax year. Both entry points
 * resolve the code through a case-insensitive lookup built from the static table and clamp the
 * year into the 2025–2026 span their overrides cover. Each then picks a per-state rate, an
 * approximation flag and explanatory text, and passes them to MakeEstimate, which flags and
 * annotates any year mismatch. The tables are built once at type initialization and no shown code
 * changes them afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenviVia.FinanceCore;

/// <summary>
/// Approximate state income tax rates for planning estimates, keyed by
/// two-letter state code. <see cref="StateRate.Approx"/> is true where the state's
/// tax structure makes a single flat rate misleading — graduated
/// brackets, a local surcharge, or an optional flat-tax election — and
/// the rate shown should be read as a rough planning figure, not a return.
/// </summary>
public static class StateTaxData
{
	/// <summary>Year the rates in this table are current as of.</summary>
	public const int AsOfYear = 2026;
	/// <summary>Current tax-estimate year for state withholding and ordinary-income rates.</summary>
	public const int LatestEstimateYear = 2026;
	/// <summary>
	/// Both members delegate to TaxAuthorityCatalog and do not consult the rate table below.
	/// </summary>
	public static IReadOnlyCollection<TaxAuthorityContract> Authorities => TaxAuthorityCatalog.StateContracts;
	public static TaxAuthorityContract AuthorityFor(string code) => TaxAuthorityCatalog.StateFor(code);

	/// <summary>A state's representative rate plus whether the rate is only
	/// approximate. Not a promise that every resident sees exactly this
	/// marginal rate; real liability depends on deductions and credits not
	/// modeled here.</summary>
	public sealed record StateRate(string Code, string Name, decimal Rate, bool Approx);

	/// <summary>Result of rate lookup, carrying the explanatory note.</summary>
	public sealed record Estimate(string Code, string Name, decimal Rate, bool Approx, int RateYear, bool UsesFallbackYear, string Basis);

	/// <summary>
	/// Each code must appear once, because the dictionary built from this array rejects duplicates,
	/// compared ignoring case. The Approx flag and Rate here are the defaults that the withholding
	/// and planning switches fall back to when a state has no arm of its own.
	/// </summary>
	private static readonly StateRate[] All =
	{
		// code, name, rate, approx
		new("AL", "Alabama", 0.0500m, false),
		new("AK", "Alaska", 0.0000m, false),
		new("AZ", "Arizona", 0.0250m, false),
		new("AR", "Arkansas", 0.0390m, true),
		new("CA", "California", 0.1023m, false),
		new("CO", "Colorado", 0.0440m, false),
		new("CT", "Connecticut", 0.0699m, true),
		new("DE", "Delaware", 0.0660m, true),
		new("DC", "District of Columbia", 0.1075m, true),
		new("FL", "Florida", 0.0000m, false),
		new("GA", "Georgia", 0.0519m, false),
		new("HI", "Hawaii", 0.1100m, true),
		new("ID", "Idaho", 0.0530m, false),
		new("IL", "Illinois", 0.0495m, false),
		new("IN", "Indiana", 0.0300m, false),
		new("IA", "Iowa", 0.0380m, false),
		new("KS", "Kansas", 0.0500m, true),
		new("KY", "Kentucky", 0.0400m, false),
		new("LA", "Louisiana", 0.0300m, false),
		new("ME", "Maine", 0.0500m, true),
		new("MD", "Maryland", 0.0650m, true),
		new("MA", "Massachusetts", 0.0500m, false),
		new("MI", "Michigan", 0.0425m, false),
		new("MN", "Minnesota", 0.0625m, false),
		new("MS", "Mississippi", 0.0440m, false),
		new("MO", "Missouri", 0.0470m, true),
		new("MT", "Montana", 0.0590m, true),
		new("NE", "Nebraska", 0.0500m, true),
		new("NV", "Nevada", 0.0000m, false),
		new("NH", "New Hampshire", 0.0000m, false),
		new("NJ", "New Jersey", 0.0662m, true),
		new("NM", "New Mexico", 0.0590m, true),
		new("NY", "New York", 0.1170m, false),
		new("NC", "North Carolina", 0.0435m, false),
		new("ND", "North Dakota", 0.0250m, true),
		new("OH", "Ohio", 0.0350m, false),
		new("OK", "Oklahoma", 0.0475m, false),
		new("OR", "Oregon", 0.0800m, false),
		new("PA", "Pennsylvania", 0.0307m, false),
		new("RI", "Rhode Island", 0.0599m, false),
		new("SC", "South Carolina", 0.0620m, true),
		new("SD", "South Dakota", 0.0000m, false),
		new("TN", "Tennessee", 0.0000m, false),
		new("TX", "Texas", 0.0000m, false),
		new("UT", "Utah", 0.0450m, false),
		new("VT", "Vermont", 0.0875m, true),
		new("VA", "Virginia", 0.0575m, true),
		new("WA", "Washington", 0.0000m, false),
		new("WV", "West Virginia", 0.0482m, true),
		new("WI", "Wisconsin", 0.0765m, true),
		new("WY", "Wyoming", 0.0000m, false),
	};

	/// <summary>
	/// ToDictionary throws on a duplicate key, so a repeated code (even "al" next to "AL") makes
	/// the whole class fail to initialize rather than silently keeping one entry.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, StateRate> ByCode =
		All.ToDictionary(s => s.Code, s => s, StringComparer.OrdinalIgnoreCase);

	/// <summary>All states sorted by full name for UI pickers.</summary>
	public static IReadOnlyList<StateRate> States { get; } =
		All.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>Look up a state by code; null if the code is unknown.</summary>
	public static StateRate? Find(string? code)
		=> string.IsNullOrWhiteSpace(code) || !ByCode.TryGetValue(code.Trim(), out var s) ? null : s;

	/// <summary>Approximate rate for a code; 0 if unknown.</summary>
	public static decimal RateFor(string? code) => Find(code)?.Rate ?? 0m;

	/// <summary>Estimate for payroll withholding by vest date and state.</summary>
	public static Estimate? ForWithholding(string? code, DateTime vestDate)
	{
		// Find trims the input and ignores case, but the returned record carries the stored
		// upper-case code, so the switches below match even for input like " ga ".
		var state = Find(code);
		if (state is null) return null;
		// Clamping keeps year-specific arms inside the covered span. For a vest in 2024, year
		// becomes 2025; for a vest in 2027, it becomes 2026. The difference from the requested
		// year later marks the estimate as a fallback.
		var year = Math.Clamp(vestDate.Year, 2025, 2026);
		// Georgia and Utah change rates partway through a year, so they compare against this
		// day-level date. It is pinned to the first day of 2025 or the last day of 2026 when the
		// vest year is out of range. For example, a Georgia vest in 2027 uses the last day of 2026
		// and gets 0.0499.
		var formulaDate = vestDate.Year < 2025 ? new DateTime(2025, 1, 1)
			: vestDate.Year > 2026 ? new DateTime(2026, 12, 31) : vestDate.Date;
		// Only the listed states override the table rate. Every other state uses state.Rate
		// unchanged, so a withholding estimate can differ from the planning rate for the same
		// state. New Jersey, for example, uses 0.1180 here but 0.1075 in ForIncomePlanning.
		var rate = state.Code switch
		{
			"GA" => formulaDate < new DateTime(2025, 7, 1) ? 0.0539m
				: formulaDate < new DateTime(2026, 5, 11) ? 0.0519m : 0.0499m,
			"IN" => year == 2025 ? 0.0300m : 0.0295m,
			"KY" => year == 2025 ? 0.0400m : 0.0350m,
			"LA" => 0.0309m,
			"MS" => year == 2025 ? 0.0440m : 0.0400m,
			"MT" => 0.0500m,
			"NE" => year == 2025 ? 0.0500m : 0.0350m,
			"NJ" => 0.1180m, "NC" => year == 2025 ? 0.0435m : 0.0409m,
			"ND" => 0.0150m,
			"OH" => year == 2025 ? 0.0350m : 0.0275m,
			"OK" => year == 2025 ? 0.0475m : 0.0450m,
			"SC" => year == 2025 ? 0.0620m : 0.0600m, // highest withholding-table percentage
			"UT" => formulaDate < new DateTime(2026, 6, 1) ? 0.0450m : 0.0445m,
			"WV" => year == 2025 ? 0.0482m : 0.0458m,
			_ => state.Rate,
		};
		// The explicit arms override the table's Approx flag. Montana is approximate in the table
		// but false here, and Arkansas is approximate only for 2025.
		var rateApprox = state.Code switch
		{
			"AZ" or "LA" or "MA" or "UT" => true,
			"AR" => year == 2025, // became supplemental flat 3.9% in 2026
			"VA" or "MT" or "KS" or "ME" or "NE" or "MO" or "NM" or "ND" => false, // official flat withholding rates
			_ => state.Approx,
		};
		// The default arm reads rate and rateApprox, so both switches above must run first. A zero
		// rate always gets the no-income-tax text, whatever its approximation flag.
		var basis = state.Code switch
		{
			"AZ" => "Assumes a 2.5% A-4 election. The no-election default is 2%; your elected percentage can differ.",
			"AR" => "Uses the 3.9% supplemental rate in the 2026 withholding instructions. Arkansas cut its top income-tax rate to 3.7% in May 2026, retroactive to January 1, and may revise its withholding tables; actual withholding can differ.",
			"CO" => "Uses the 4.40% rate from the DR 1098 withholding formula. Colorado prescribes no separate supplemental-wage method, and the formula's filing-status deduction is not modeled.",
			"DC" => "Uses the 10.75% top rate as a planning stand-in. The District publishes no current supplemental-wage method, so the employer's method and amount can differ.",
			"GA" => "Uses the published optional rate changes on July 1, 2025 and May 11, 2026. Your employer may have adopted the change later.",
			"LA" => "Uses the 3.09% withholding formula coefficient before payroll deductions. This is not a flat supplemental election or the 3% income-tax rate.",
			"MA" => "Uses the 5% base rate only. The additional 4% surtax and its annual wage threshold are not modeled; actual withholding can be higher.",
			"MD" => "State component only; employer method and local withholding can change the amount.",
			"NJ" => "Uses the highest withholding-table percentage (11.8%) as a planning assumption, not a flat supplemental or income-tax rate.",
			"SC" => "Uses the highest percentage in the year's withholding table. The annual income-tax rate is different.",
			"UT" => "Uses vest date as a proxy for payroll-period start. The 4.45% table applies to periods beginning June 1, 2026; a period beginning earlier uses the prior table. Payroll allowances are not modeled.",
			"VT" => "Uses the 8.75% ordinary-income top rate as a planning assumption. Payroll may instead use 30% of federal withholding, which can be higher.",
			"WV" => "Uses the year's top-rate planning assumption. The 2026 reduction and payroll tables were published during the year; earlier pay stubs can differ.",
			"WI" => "Uses the highest supplemental tier. The employer's salary-dependent tier may be lower.",
			_ => rate == 0m ? "No state wage income tax; other payroll deductions are outside this estimate."
				: rateApprox ? "Planning percentage only; the employer's aggregate calculation may be higher or lower."
				: "Uses a published supplemental or state flat percentage. Employer method, allowances and local taxes can change actual withholding.",
		};
		// The clamped year is passed as rateYear and the raw vest year as requestedYear. When they
		// differ, MakeEstimate appends a note and forces the estimate to approximate.
		return MakeEstimate(state, rate, rateApprox, year, vestDate.Year, basis);
	}

	/// <summary>Estimate for ordinary compensation by tax year and state.</summary>
	public static Estimate? ForIncomePlanning(string? code, int taxYear)
	{
		var state = Find(code);
		if (state is null) return null;
		// As in ForWithholding, this clamp decides which arm of each year-dependent rate applies.
		// A request for 2030 gets the 2026 figures.
		var year = Math.Clamp(taxYear, 2025, 2026);
		// A null result means "no current-year figure". States with a zero table rate get 0m, so
		// they never reach the legacy path below.
		decimal? currentYearRate = state.Code switch
		{
			"AZ" => 0.0250m,
			"CA" => 0.1230m,
			"GA" => year == 2025 ? 0.0519m : 0.0499m,
			"IN" => year == 2025 ? 0.0300m : 0.0295m,
			"KS" => 0.0558m,
			"KY" => year == 2025 ? 0.0400m : 0.0350m,
			"LA" => 0.0300m,
			"MA" => 0.0500m,
			"ME" => 0.0715m,
			"MN" => 0.0985m,
			"MS" => year == 2025 ? 0.0440m : 0.0400m,
			"MT" => year == 2025 ? 0.0590m : 0.0565m,
			"NE" => year == 2025 ? 0.0520m : 0.0455m,
			"NJ" => 0.1075m, // highest bracket rate
			"NY" => 0.1090m,
			"NC" => year == 2025 ? 0.0425m : 0.0399m,
			"ND" => 0.0250m,
			"OH" => year == 2025 ? 0.03125m : 0.0275m,
			"OK" => year == 2025 ? 0.0475m : 0.0450m,
			"OR" => 0.0990m,
			"SC" => year == 2025 ? 0.0600m : 0.0521m,
			"UT" => year == 2025 ? 0.0450m : 0.0445m,
			"WV" => year == 2025 ? 0.0482m : 0.0458m,
			"AL" => 0.0500m,
			"AR" => year == 2025 ? 0.0390m : 0.0370m, // enacted May 2026
			"CO" => 0.0440m,
			"CT" => 0.0699m,
			"DE" => 0.0660m,
			"DC" => 0.1075m,
			"HI" => 0.1100m,
			"ID" => 0.0530m,
			"IL" => 0.0495m,
			"IA" => 0.0380m,
			"MD" => 0.0650m,
			"MI" => 0.0425m,
			"MO" => 0.0470m,
			"NM" => 0.0590m,
			"PA" => 0.0307m,
			"RI" => 0.0599m,
			"VT" => 0.0875m,
			"VA" => 0.0575m,
			"WI" => 0.0765m,
			_ => state.Rate == 0m ? 0m : null,
		};
		// This falls back to the table rate only when the switch produced null.
		var tableRate = currentYearRate ?? state.Rate;
		// Each note starts with a space so it can be appended directly after the fixed sentence in
		// the basis string. The Maine arm tests the unclamped taxYear, so a 2030 request still
		// gets the surcharge note.
		var taxCase = state.Code switch
		{
			"CA" => " The additional 1% tax above $1 million is not included.",
			"MA" => " The additional 4% surtax and the separate 8.5% short-term capital-gain rate are not included.",
			"ME" when taxYear >= 2026 => " The 2026 high-income surcharge is not included.",
			"MN" => " The separate 1% tax on net investment income above $1 million is not included.",
			"MT" => " Montana's preferential 3%/4.1% long-term capital-gain rates are not modeled.",
			"NY" => " Bracket-benefit recapture and local taxes are not included.",
			"WA" => " Washington's separate capital-gains excise tax is not included.",
			_ => "",
		};
		// This is a second switch rather than more arms above, so a state could receive a note
		// from both. Arkansas again tests the raw taxYear.
		taxCase += state.Code switch
		{
			"AR" when taxYear >= 2026 => " Reflects the 3.7% top rate enacted in May 2026, retroactive to January 1, 2026.",
			"CT" => " Connecticut's 3% bracket phase-out and benefit recapture for higher incomes are not included.",
			"MD" => " The 6.25% and 6.5% brackets apply only above $500,000 and $1,000,000; county income tax and the 2% capital-gain addition above $350,000 of federal AGI (2025–2028) are not included.",
			_ => "",
		};
		if (currentYearRate is null)
		{
			// Forcing the rate year to the latest estimate year makes MakeEstimate compare it with
			// the requested year. For example, a request for 2025 becomes a 2026 fallback with the
			// extra note.
			year = LatestEstimateYear;
			taxCase += " The legacy ordinary-income assumption has not received a separate current-year audit.";
		}
			// Approximation is set only by whether the rate is nonzero, ignoring the table's
			// Approx flag. Zero-tax states are therefore the only non-approximate planning
			// estimates, unless the year falls back.
			return MakeEstimate(state, tableRate, tableRate != 0, year, taxYear,
				$"Ordinary income-tax planning percentage, not a state return calculation. State deductions, local taxes and special capital-gain treatment are not modeled. This is not an upper bound.{taxCase}");
	}

	private static Estimate MakeEstimate(
		StateRate state,
		decimal rate,
		bool approx,
		int rateYear,
		int requestedYear,
		string basis)
	{
		// A fallback is any mismatch between the year whose rates were used and the year the
		// caller asked for. For a 2024 request answered with 2025 rates, the note reads "No 2024
		// estimate is available; this uses the 2025 assumption."
		var fallback = rateYear != requestedYear;
		if (fallback) basis += $" No {requestedYear} estimate is available; this uses the {rateYear} assumption.";
		// A fallback always makes the estimate approximate, even when the caller passed approx as
		// false.
		return new Estimate(state.Code, state.Name, rate, approx || fallback, rateYear, fallback, basis);
	}
}
