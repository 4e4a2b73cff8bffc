/*
 * Backs the equity compensation page. A GET loads the summary, concentration, tax report,
 * filing-status notice, provenance badges and the open accounts the viewer may pick. POST handlers
 * save or delete grants, vesting tranches, manual prices, sales and the tax state, then redirect
 * back to the page. Each POST returns a redirect, so outcomes reach the next GET through TempData
 * messages and an Anchor that names the section or grant to scroll to. A partner-scoped request
 * has every POST replaced by a redirect before its handler runs. New grants, new tranches and
 * every sale first pass the ExploreGuards boundary check.
 */
using System.Globalization;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Mvc;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class EquityModel : PageModel
{
	private readonly DataService _data;
	private readonly PriceFetchService _prices;
	// Clock injectable so the tax-year estimate and sale-year grouping are testable
	// against a pinned "today".
	private readonly TimeProvider _clock;

	// Exposed so the page can read Model.Data.IsDemoData().
	public DataService Data => _data;

	/// <summary>
	/// A null clock falls back to the system clock, so callers outside tests need not supply one.
	/// </summary>
	public EquityModel(DataService data, PriceFetchService prices, TimeProvider? clock = null)
	{
		_data = data;
		_prices = prices;
		_clock = clock ?? TimeProvider.System;
	}

	public EquitySummary Summary { get; private set; } = new();
	public EquityConcentration Concentration { get; private set; } = new();
	public EquityTaxReport TaxReport { get; private set; } = new();
	/// <summary>
	/// This is a placeholder until Load replaces it with a notice built from the tax report.
	/// </summary>
	public FilingStatusNotice FilingNotice { get; private set; } = new(false, true, false, "/");

	// "Where this number came from" badges for the equity comp and tax cards.
	public ProvenanceInfo? EquityCompProvenance { get; private set; }
	public ProvenanceInfo? EquityTaxProvenance { get; private set; }

	// Closed accounts are kept for history but excluded here so they don't attract
	// new grants.
	public List<Account> AccountsForPicker { get; private set; } = new();

	// Every state's withholding estimate, for the withholding estimate's selector.
	public IReadOnlyList<StateTaxData.Estimate> States =>
		StateTaxData.States.Select(s => StateTaxData.ForWithholding(s.Code, DateTime.Today)).ToArray();

	/// <summary>
	/// These forms are bound from the posted body on POST requests. OnGet resets Edit to a blank
	/// grant dated today.
	/// </summary>
	[BindProperty]
	public GrantForm Edit { get; set; } = new();

	[BindProperty]
	public ScheduleForm Schedule { get; set; } = new();

	[BindProperty]
	public VestForm Vest { get; set; } = new();

	[BindProperty]
	public PriceForm Price { get; set; } = new();

	[BindProperty]
	public SaleForm Sale { get; set; } = new();

	/// <summary>
	/// TempData values survive the redirect that every POST handler returns, so the following GET
	/// shows them once.
	/// </summary>
	[TempData]
	public string? SuccessMessage { get; set; }

	[TempData]
	public string? ErrorMessage { get; set; }

	[TempData]
	public string? Anchor { get; set; }

	/// <summary>
	/// Only GET calls Load. The POST handlers never do, because each one ends in a redirect that
	/// triggers a fresh GET.
	/// </summary>
	public void OnGet()
	{
		Load();
		Edit = new GrantForm { GrantDate = DateTime.Today };
	}

	private void Load()
	{
		Summary = _data.GetEquitySummary();
		Concentration = _data.GetEquityConcentration();

		// The tax estimate is taken as of the injected clock's local date.
		TaxReport = _data.GetEquityTaxReport(_clock.GetLocalNow().Date);
		// This must come after the tax report, because that report's filing-status fields feed the
		// notice. The null-conditional keeps the request argument null when there is no
		// HttpContext.
		FilingNotice = FilingStatusNotice.For(
			TaxReport.FilingStatusChosen,
			TaxReport.Single,
			!_data.IsRequestScopedToPartner,
			HttpContext?.Request,
			"equitytax");

		// This badge takes DateTime.Today directly, not the injected clock that the tax report
		// above uses.
		EquityCompProvenance = ProvenanceBadge.ForEquityComp(Summary, DateTime.Today, _data.IsDemoData());

		// The rules year is used only when the report has no vest year and no sale year with
		// available tables.
		TaxRulesVersion byLaw = _data.LoadTaxRulesVersion();
		// The tax year(s) the estimate covers: every vest year plus every sale year
		// whose tax tables are available.
		var taxYears = TaxReport.VestRows.Select(r => r.VestDate.Year)
			.Concat(TaxReport.GainTaxYears.Where(y => y.TablesAvailable).Select(y => y.Year))
			.Distinct().OrderBy(y => y).ToList();

		// Years are sorted ascending, so several years print as first-last (for example vest years
		// Y1 and Y3 give "Y1-Y3"), one year prints alone, and none falls back to the rules year.
		string taxYear = taxYears.Count == 0
			? byLaw.Year.ToString(CultureInfo.InvariantCulture)
			: taxYears.Count == 1
				? taxYears[0].ToString(CultureInfo.InvariantCulture)
				: $"{taxYears[0].ToString(CultureInfo.InvariantCulture)}-{taxYears[^1].ToString(CultureInfo.InvariantCulture)}";
		// Duplicates are removed after mapping each year to its law version, so two years under
		// the same law show that version once.
		string law = taxYears.Count == 0
			? CalcResult.LawVersionFor(byLaw.Year)
			: string.Join(" / ", taxYears.Select(CalcResult.LawVersionFor).Distinct());

		EquityTaxProvenance = ProvenanceBadge.ForModeled(
			"Uses recorded equity vests and sales, vest-day prices, FIFO cost basis, the selected state rate, federal supplemental withholding rules, FICA wage-base assumptions, and Plan Inputs income when available.",
			taxYear,
			law,
			_data.IsDemoData(),
			"Review the rows in this panel to confirm the vest, sale, state, and income inputs behind the estimate.",
			"each vest is withheld using that vest year's Social Security wage base and tax tables",
			"the true-up card counts only this tax year's vests; each earlier vest's true-up uses its own year's tables and belongs to that year's return",
			"realized-gain tax is estimated separately for each sale year with that year's tables and the Plan Inputs income",
			"estimated withholding and realized-gain tax are planning context, not tax advice",
			"Social Security withholding may be overstated if other wages already exceed the annual wage base",
			"short-term gains need Plan Inputs income before the ordinary-rate estimate can include them");

		// Only open accounts the current viewer can see.
		HashSet<int>? pickerVisIds = _data.CurrentVisibleAccountIds();
		// A null visible-id set means no restriction, so every open account passes. The list is
		// sorted case-insensitively by account name.
		AccountsForPicker = _data.LoadAccounts()
			.Where(a => !a.Closed && (pickerVisIds is null || pickerVisIds.Contains(a.AccountId)))
			.OrderBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>
	/// Setting Result short-circuits the page handler, so a partner-scoped viewer's POST writes
	/// nothing and just reloads the page. GET requests pass through unchanged.
	/// </summary>
	public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
	{
		if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
		{
			context.Result = RedirectToPage();
		}

		base.OnPageHandlerExecuting(context);
	}

	// ====== GRANTS ======

	public IActionResult OnPostSaveGrant()
	{
		// Only inserts go through the boundary check. Edits to an existing grant skip it.
		if (Edit.GrantId <= 0 && ExploreGuards.ExploreOwnDataBoundary(this, "add-equity-grant") is { } exploreResult)
		{
			return exploreResult;
		}

		// Tickers are trimmed and upper-cased, so " abc " is stored as "ABC". A null ticker
		// becomes empty and is rejected below.
		string ticker = (Edit.Ticker ?? "").Trim().ToUpperInvariant();
		if (string.IsNullOrEmpty(ticker))
		{
			ErrorMessage = "A ticker symbol is required (the stock you're granted).";
			Anchor = "add";
			return RedirectToPage();
		}
		if (Edit.TotalShares <= 0)
		{
			ErrorMessage = "Total shares must be greater than zero.";
			Anchor = "add";
			return RedirectToPage();
		}
		// Option grants are the one type that needs a strike; RSU/ESPP price at
		// vest/purchase instead (FMV at grant is optional there).
		bool isOption = Edit.GrantType is EquityGrantType.Nso or EquityGrantType.Iso;
		// The pattern `is null or <= 0` rejects both a missing strike and a zero or negative one.
		if (isOption && (Edit.StrikePrice is null or <= 0))
		{
			ErrorMessage = "Stock options need a strike price (the price you can buy at).";
			Anchor = "add";
			return RedirectToPage();
		}

		// A GrantId of zero or less marks an insert. The save is built with that GrantId, and any
		// strike posted for a non-option type is dropped to null. After the save, the schedule
		// generation and the anchor below read grant.GrantId.
		bool isNew = Edit.GrantId <= 0;
		EquityGrant grant = new()
		{
			GrantId = Edit.GrantId,
			AccountId = Edit.AccountId,  // 0 = unlinked
			Ticker = ticker,
			GrantType = Edit.GrantType,
			GrantDate = Edit.GrantDate == default ? DateTime.Today : Edit.GrantDate,
			TotalShares = Edit.TotalShares,
			StrikePrice = isOption ? Edit.StrikePrice : null,
			FmvAtGrant = Edit.FmvAtGrant,
			Employer = (Edit.Employer ?? "").Trim(),
			AwardCode = (Edit.AwardCode ?? "").Trim(),
			Notes = (Edit.Notes ?? "").Trim()
		};
		_data.SaveEquityGrant(grant);

		int generatedCount = 0;
		// A schedule is generated only when a grant is created. Editing an existing grant leaves
		// its tranches untouched; OnPostGenerateSchedule is the way to rebuild them.
		if (isNew && Edit.GenerateSchedule)
		{
			generatedCount = GenerateAndSaveSchedule(grant.GrantId, grant.GrantDate, grant.TotalShares,
				Edit.VestingYears, Edit.Frequency, Edit.CliffMonths);
		}

		// The 0.#### format prints up to four decimals and drops trailing zeros, so 100.5000
		// shares shows as 100.5.
		SuccessMessage = isNew
			? generatedCount > 0
				? $"Added {ticker} grant of {grant.TotalShares:0.####} shares with a {generatedCount}-tranche vesting schedule."
				: $"Added {ticker} grant of {grant.TotalShares:0.####} shares."
			: $"Updated {ticker} grant.";
		Anchor = $"g{grant.GrantId}";
		return RedirectToPage();
	}

	public IActionResult OnPostDeleteGrant(int id)
	{
		_data.DeleteEquityGrant(id);
		SuccessMessage = $"Deleted grant #{id} and its vesting schedule.";
		Anchor = "grants";
		return RedirectToPage();
	}

	public IActionResult OnPostGenerateSchedule()
	{
		// The grant is found in the full loaded list, and its Vests collection supplies the
		// tranches to clear.
		EquityGrant? grant = _data.LoadEquityGrants().FirstOrDefault(g => g.GrantId == Schedule.GrantId);
		if (grant is null)
		{
			ErrorMessage = "Couldn't find that grant.";
			Anchor = "grants";
			return RedirectToPage();
		}

		// Regenerate = clear existing tranches for this grant, then re-save fresh ones.
		foreach (EquityVest old in grant.Vests)
		{
			// Old tranches are deleted before the new ones are saved, so regenerating replaces the
			// schedule instead of adding to it. If the new schedule is empty, the grant is left
			// with no tranches.
			_data.DeleteEquityVest(old.VestId);
		}

		int count = GenerateAndSaveSchedule(grant.GrantId, grant.GrantDate, grant.TotalShares,
			Schedule.VestingYears, Schedule.Frequency, Schedule.CliffMonths);

		SuccessMessage = count > 0
			? $"Generated a {count}-tranche vesting schedule for {grant.Ticker}."
			: $"⚠ Nothing was scheduled: the grant has no shares to vest. Check its share count.";
		Anchor = $"g{grant.GrantId}";
		return RedirectToPage();
	}

	// Returns how many tranches were saved so the success copy can say "0" instead of
	// silently claiming a schedule was generated when the grant had zero shares.
	private int GenerateAndSaveSchedule(int grantId, DateTime grantDate, decimal totalShares,
		int vestingYears, VestFrequency frequency, int cliffMonths)
	{
		// vestingYears 4 gives 48 months, while 0 or negative gives 12 and anything above 15 gives
		// 180. The cliff is then held within 0..totalMonths, so a 60-month cliff on a 4-year grant
		// becomes 48.
		int totalMonths = Math.Clamp(vestingYears, 1, 15) * 12;
		cliffMonths = Math.Clamp(cliffMonths, 0, totalMonths);

		// Tranches come back from the generator without a grant id. Each one is stamped with the
		// grant id here before it is saved.
		List<EquityVest> tranches = VestScheduleGenerator.Generate(
			grantDate, totalShares, totalMonths, frequency, cliffMonths);
		foreach (EquityVest tranche in tranches)
		{
			tranche.GrantId = grantId;
			_data.SaveEquityVest(tranche);
		}
		return tranches.Count;
	}

	// ====== VESTS (manual add/edit) ======

	public IActionResult OnPostSaveVest()
	{
		// Only new tranches go through the boundary check. Updates to an existing tranche skip it.
		if (Vest.VestId <= 0
			&& ExploreGuards.ExploreOwnDataBoundary(this, "add-equity-vest") is { } exploreResult)
		{
			return exploreResult;
		}

		// The vest form is a per-grant sub-form, so a missing link has no selection to
		// fall back to — but still say so rather than silently create an orphan vest.
		if (Vest.GrantId <= 0)
		{
			ErrorMessage = "Couldn't save the tranche — no grant selected.";
			Anchor = "grants";
			return RedirectToPage();
		}
		// Tranche shares must be positive. A negative withheld count is not rejected; it is raised
		// to zero in the saved record.
		if (Vest.Shares <= 0)
		{
			ErrorMessage = "Tranche shares must be greater than zero.";
			Anchor = $"g{Vest.GrantId}";
			return RedirectToPage();
		}

		EquityVest vest = new()
		{
			VestId = Vest.VestId,
			GrantId = Vest.GrantId,
			VestDate = Vest.VestDate == default ? DateTime.Today : Vest.VestDate,
			Shares = Vest.Shares,
			FmvAtVest = Vest.FmvAtVest,
			SharesWithheld = Math.Max(0m, Vest.SharesWithheld),
			Notes = (Vest.Notes ?? "").Trim()
		};
		_data.SaveEquityVest(vest);

		// The message is chosen from the posted VestId, so it says "Updated" for an existing
		// tranche and "Added" for a new one.
		SuccessMessage = Vest.VestId > 0 ? "Updated tranche." : "Added tranche.";
		Anchor = $"g{vest.GrantId}";
		return RedirectToPage();
	}

	public IActionResult OnPostDeleteVest(int id, int grantId)
	{
		_data.DeleteEquityVest(id);
		SuccessMessage = "Deleted tranche.";
		// A missing or zero grant id sends the user back to the grants section instead of an
		// anchor such as "g0".
		Anchor = grantId > 0 ? $"g{grantId}" : "grants";
		return RedirectToPage();
	}

	// ====== PRICES ======

	public IActionResult OnPostSavePrice()
	{
		// The symbol is normalized the same way as grant tickers. A price of zero or less is
		// rejected together with an empty symbol.
		string symbol = (Price.Symbol ?? "").Trim().ToUpperInvariant();
		if (string.IsNullOrEmpty(symbol) || Price.Price <= 0m)
		{
			ErrorMessage = "A symbol and a positive price are required.";
			Anchor = "prices";
			return RedirectToPage();
		}

		// Manual prices are stamped in UTC and tagged "manual". The confirmation always uses en-US
		// currency formatting, whatever the server culture is.
		_data.SavePrice(new SecurityPrice { Symbol = symbol, Price = Price.Price, LastUpdated = DateTime.UtcNow, Source = "manual" });
		SuccessMessage = $"Set {symbol} = {Price.Price.ToString("C", CultureInfo.GetCultureInfo("en-US"))}.";
		Anchor = "prices";
		return RedirectToPage();
	}

	public async Task<IActionResult> OnPostRefreshPricesAsync(CancellationToken ct)
	{
		// Refresh every ticker that currently has a grant, in one batched request.
		List<string> tickers = _data.LoadEquityGrants()
			.Select(g => g.Ticker)
			.Where(t => !string.IsNullOrWhiteSpace(t))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		// With no grants there is nothing to fetch, so the request is skipped.
		if (tickers.Count == 0)
		{
			ErrorMessage = "No tickers to refresh — add a grant first.";
			Anchor = "grants";
			return RedirectToPage();
		}

		// The request's cancellation token is passed through, so an aborted request can stop the
		// fetch.
		PriceFetchService.FetchResult result = await _prices.FetchAsync(tickers, ct);
		// When the fetch fails, no prices are saved. The service's error text is shown if it has
		// one, otherwise a generic message.
		if (!result.Ok)
		{
			ErrorMessage = result.Error ?? "Price refresh failed.";
			Anchor = "prices";
			return RedirectToPage();
		}

		// Prices that were fetched are saved even when other symbols failed. Those symbols are
		// listed in the warning below.
		foreach (SecurityPrice price in result.Prices)
		{
			_data.SavePrice(price);
		}

		// Price counts are pluralized, giving "1 price" and "3 prices". When the result names no
		// source, "Yahoo" is shown instead.
		SuccessMessage = result.Missing.Count > 0
			? $"⚠ Couldn't fetch: {string.Join(", ", result.Missing.Select(m => m.Symbol))}. Refreshed {result.Prices.Count} price{(result.Prices.Count == 1 ? "" : "s")}."
			: $"Refreshed {result.Prices.Count} price{(result.Prices.Count == 1 ? "" : "s")} from {result.Source ?? "Yahoo"}.";
		Anchor = "prices";
		return RedirectToPage();
	}

	// ====== SALES ======

	public IActionResult OnPostSaveSale()
	{
		// Every call goes through the boundary check, because this handler only ever adds sales
		// and has no edit path.
		if (ExploreGuards.ExploreOwnDataBoundary(this, "add-equity-sale") is { } exploreResult)
		{
			return exploreResult;
		}

		// The sale form is a per-grant sub-form, so a missing link has no selection to
		// fall back to — but still say so rather than silently create an orphan sale.
		if (Sale.GrantId <= 0)
		{
			ErrorMessage = "Couldn't record the sale — no grant selected.";
			Anchor = "grants";
			return RedirectToPage();
		}
		// Both the share count and the price per share must be positive before anything is saved.
		if (Sale.Shares <= 0m || Sale.PricePerShare <= 0m)
		{
			ErrorMessage = "Sale needs a positive share count and price per share.";
			Anchor = $"g{Sale.GrantId}";
			return RedirectToPage();
		}

		_data.SaveEquitySale(new EquitySale
		{
			GrantId = Sale.GrantId,
			Ticker = (Sale.Ticker ?? "").Trim().ToUpperInvariant(),
			SaleDate = Sale.SaleDate == default ? DateTime.Today : Sale.SaleDate,
			Shares = Sale.Shares,
			PricePerShare = Sale.PricePerShare,
			Notes = (Sale.Notes ?? "").Trim()
		});

		SuccessMessage = $"Recorded sale of {Sale.Shares:0.####} shares.";
		Anchor = $"g{Sale.GrantId}";
		return RedirectToPage();
	}

	public IActionResult OnPostDeleteSale(int id, int grantId)
	{
		_data.DeleteEquitySale(id);
		SuccessMessage = "Deleted sale.";
		Anchor = grantId > 0 ? $"g{grantId}" : "grants";
		return RedirectToPage();
	}

	public IActionResult OnPostSaveState()
	{
		// The code is saved exactly as posted, before any lookup. When Find returns null, the
		// message reports the state as cleared.
		_data.SaveTaxState(StateInput.StateCode);
		StateTaxData.StateRate? found = StateTaxData.Find(StateInput.StateCode);
		SuccessMessage = found is not null
			? $"Set your state to {found.Name} for the withholding estimate."
			: "Cleared your state — state withholding will show as 0% until you pick one.";
		Anchor = "equitytax";
		return RedirectToPage();
	}

	/// <summary>
	/// StateInput is bound on POST like the other forms. Only OnPostSaveState reads it.
	/// </summary>
	[BindProperty]
	public StateForm StateInput { get; set; } = new();

	public class StateForm
	{
		public string StateCode { get; set; } = "";
	}

	public class GrantForm
	{
		public int GrantId { get; set; }
		public int AccountId { get; set; }
		public string Ticker { get; set; } = "";
		public EquityGrantType GrantType { get; set; }
		/// <summary>
		/// Date fields default to today when the form is created. The handlers also replace a
		/// default(DateTime) with today if a bound value comes back unset.
		/// </summary>
		public DateTime GrantDate { get; set; } = DateTime.Today;
		public decimal TotalShares { get; set; }
		public decimal? StrikePrice { get; set; }
		public decimal? FmvAtGrant { get; set; }
		public string Employer { get; set; } = "";
		public string AwardCode { get; set; } = "";
		public string Notes { get; set; } = "";

		// Schedule-at-create fields (only relevant when generating on a new grant) —
		// defaults are a 4-year quarterly schedule with a 1-year cliff.
		public bool GenerateSchedule { get; set; } = true;
		public int VestingYears { get; set; } = 4;
		public VestFrequency Frequency { get; set; } = VestFrequency.Quarterly;
		public int CliffMonths { get; set; } = 12;
	}

	public class ScheduleForm
	{
		public int GrantId { get; set; }
		/// <summary>
		/// These defaults match GrantForm's schedule defaults, so regenerating a schedule without
		/// edits uses the same template as creating a grant.
		/// </summary>
		public int VestingYears { get; set; } = 4;
		public VestFrequency Frequency { get; set; } = VestFrequency.Quarterly;
		public int CliffMonths { get; set; } = 12;
	}

	public class VestForm
	{
		public int VestId { get; set; }
		public int GrantId { get; set; }
		public DateTime VestDate { get; set; } = DateTime.Today;
		public decimal Shares { get; set; }
		public decimal? FmvAtVest { get; set; }
		/// <summary>
		/// SharesWithheld is not required to be positive. OnPostSaveVest raises any negative value
		/// to zero.
		/// </summary>
		public decimal SharesWithheld { get; set; }
		public string Notes { get; set; } = "";
	}

	public class PriceForm
	{
		public string Symbol { get; set; } = "";
		public decimal Price { get; set; }
	}

	public class SaleForm
	{
		public int GrantId { get; set; }
		/// <summary>
		/// The ticker is upper-cased and trimmed on save but not checked against the grant. An
		/// empty value is stored as an empty string.
		/// </summary>
		public string Ticker { get; set; } = "";
		public DateTime SaleDate { get; set; } = DateTime.Today;
		public decimal Shares { get; set; }
		public decimal PricePerShare { get; set; }
		public string Notes { get; set; } = "";
	}
}
