/*
 * Backs the holdings page, where a user views and edits investment positions, their purchase lots
 * and security prices. A GET calls Load, which rebuilds the grouped summary, the provenance badge,
 * the ledger tabs and the account picker from DataService. Each POST handler checks its bound form
 * or arguments, writes through DataService, stores a message and a section Anchor in TempData, and
 * redirects back, so the next GET reloads fresh data. OnPageHandlerExecuting runs before every
 * handler and turns any POST into a plain redirect while the request is scoped to a partner. Lot
 * date and basis edits send an expected holding id and lot revision, and a stale form is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class HoldingsModel : PageModel
{
    private readonly DataService _data;
    /// <summary>
    /// Only the refresh handler uses this, to fetch quotes for the held symbols.
    /// </summary>
    private readonly PriceFetchService _prices;
    /// <summary>
    /// Read only to get the saved preference that decides whether the holdings detail starts
    /// expanded.
    /// </summary>
    private readonly PreferencesService _prefs;
    public DataService Data => _data;

    public HoldingsSummary Summary { get; private set; } = new();
    public List<Account> AccountsForPicker { get; private set; } = new();
    /// <summary>
    /// The initial value assumes the "/Holdings" path and no partner scope; Load replaces it with
    /// the real request path and scope flag.
    /// </summary>
    public ZenviVia.Services.LedgerTabsModel LedgerTabs { get; private set; } =
        ZenviVia.Services.LedgerRoomPresentation.TabsFor("accounts", "/Holdings", false);

    public ZenviVia.Services.LedgerRoomRead RoomRead { get; private set; } =
        ZenviVia.Services.LedgerRoomRead.Empty;

    public ZenviVia.Core.OpeningPathViewModel RoomPath { get; private set; } =
        ZenviVia.Core.OpeningPathViewModel.Empty;

    /// <summary>
    /// These forms are bound from posted data only; on a GET, OnGet fills Edit itself.
    /// </summary>
    [BindProperty] public HoldingForm Edit { get; set; } = new();
    [BindProperty] public PriceForm Price { get; set; } = new();
    /// <summary>
    /// One row per symbol in the bulk price table that OnPostUpdatePrices walks.
    /// </summary>
    [BindProperty] public List<PriceRowForm> PriceRows { get; set; } = new();
    [BindProperty] public LotForm Lot { get; set; } = new();

    public HoldingsModel(DataService data, PriceFetchService prices, PreferencesService prefs)
    {
        _data = data;
        _prices = prices;
        _prefs = prefs;
    }

    public bool DetailExpanded { get; private set; }
    public ProvenanceInfo HoldingsProvenance { get; private set; }

    /// <summary>
    /// These TempData values survive the redirect that ends every POST, so the following GET can
    /// show the outcome.
    /// </summary>
    [TempData] public string? SuccessMessage { get; set; }
    [TempData] public string? ErrorMessage { get; set; }
    /// <summary>
    /// Holds the section key chosen by each handler ("add", "positions" or "prices") for the page
    /// after the redirect.
    /// </summary>
    [TempData] public string? Anchor { get; set; }

    public void OnGet(int? edit = null)
    {
        Load();
        // The edit id is searched across every group; if no holding matches (a null or unknown
        // id), a blank form dated today is used. For example, ?edit=7 with no holding 7 gives the
        // blank form.
        Edit = Summary.Groups.SelectMany(g => g.Holdings).FirstOrDefault(h => h.HoldingId == edit) is { } h
            ? new HoldingForm { HoldingId = h.HoldingId, AccountId = h.AccountId, Symbol = h.Symbol, Name = h.Name, Quantity = h.Quantity, CostBasisTotal = h.CostBasisTotal, AsOfDate = h.AsOfDate, Notes = h.Notes, AssetClass = h.AssetClass }
            : new HoldingForm { AsOfDate = DateTime.Today };
    }

    private void Load()
    {
        // This is the saved preference only; the next lines can still force the detail open.
        DetailExpanded = ChoiceLoadPresentation.IsRoomDetailExpanded(_prefs.Get(), "holdings");
        // Uses the actual request path and falls back to "/Holdings" when the path value is null.
        LedgerTabs = ZenviVia.Services.LedgerRoomPresentation.TabsFor(
            "accounts", HttpContext.Request.Path.Value ?? "/Holdings", _data.IsRequestScopedToPartner);
        Summary = _data.GetHoldingsSummary();
        // Any lot flagged for basis confirmation opens the detail, even if the preference has it
        // collapsed, so flagged lots stay visible.
        DetailExpanded = DetailExpanded || Summary.Groups
            .SelectMany(g => g.Holdings)
            .SelectMany(h => h.Lots)
            .Any(l => l.NeedsBasisConfirmation);
        RoomRead = ZenviVia.Services.LedgerRoomPresentation.BuildHoldingsRead(Summary);
        RoomPath = ZenviVia.Services.LedgerRoomPresentation.BuildRecentPath(_data, DateTime.Today);

        // Honest provenance badge.
        var allHoldings = Summary.Groups.SelectMany(g => g.Holdings).ToList();
        var pricedHoldings = allHoldings.Where(h => h.HasPrice).ToList();
        // Only priced holdings that carry a price date count toward the oldest quote. If no such
        // holding exists, the date stays null.
        var asOfDates = pricedHoldings
            .Where(h => h.PriceAsOf.HasValue)
            .Select(h => h.PriceAsOf!.Value)
            .ToList();
        // Min picks the stalest quote. For example, with one price from today and one from a week
        // ago, the badge gets the week-old date.
        DateTime? oldestPrice = asOfDates.Count > 0 ? asOfDates.Min() : null;
        // Passes counts of priced and unpriced holdings. For example, 5 holdings with 3 priced
        // gives 3 and 2.
        HoldingsProvenance = ProvenanceBadge.ForHoldings(
            pricedHoldings.Count,
            allHoldings.Count - pricedHoldings.Count,
            oldestPrice,
            DateTime.Today,
            _data.IsDemoData());

        // A null set means no visibility limit, so every open account is offered.
        var visIds = _data.CurrentVisibleAccountIds();
        // Closed accounts are dropped. Descending on a bool puts investment-like accounts first,
        // then names sort case-insensitively.
        AccountsForPicker = _data.LoadAccounts()
            .Where(a => !a.Closed)
            .Where(a => visIds == null || visIds.Contains(a.AccountId))
            .OrderByDescending(a => IsInvestmentLike(a))
            .ThenBy(a => a.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Case-insensitive substring match on type and subtype, with null treated as empty. For
    /// example, the subtype "Roth IRA" lowercases to "roth ira", which contains "ira", so the
    /// method returns true.
    /// </summary>
    private static bool IsInvestmentLike(Account a)
    {
        var t = (a.AccountType ?? "").ToLowerInvariant();
        var s = (a.AccountSubtype ?? "").ToLowerInvariant();
        return t.Contains("retirement") || t.Contains("brokerage") || t.Contains("investment")
            || s.Contains("brokerage") || s.Contains("ira") || s.Contains("401") || s.Contains("sep");
    }

    /// <summary>
    /// Runs before every handler, but only POSTs are stopped. Setting context.Result keeps the
    /// handler from running, and the user is sent back to the page.
    /// </summary>
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
        {
            // Holdings mutations are blocked while the request is scoped to a partner.
            context.Result = RedirectToPage();
        }
        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostSaveHolding()
    {
        // Only new holdings (id 0 or less) go through the explore boundary. A non-null result is
        // returned as is, while edits of existing holdings skip the check.
        if (Edit.HoldingId <= 0) { var boundary = ZenviVia.Services.ExploreGuards.ExploreOwnDataBoundary(this, "add-holding"); if (boundary != null) return boundary; }
        if (string.IsNullOrWhiteSpace(Edit.Symbol) || Edit.AccountId <= 0)
        {
            ErrorMessage = "Symbol and account are required.";
            Anchor = "add";
            return RedirectToPage();
        }
        if (Edit.Quantity <= 0)
        {
            ErrorMessage = "Quantity must be greater than zero.";
            Anchor = "add";
            return RedirectToPage();
        }
        // Invalid model state, a blank cost basis (bound as null) and a negative basis all fail
        // here; an explicit 0 is accepted.
        if (!ModelState.IsValid || Edit.CostBasisTotal is not decimal costBasis || costBasis < 0)
        {
            ErrorMessage = "Enter the total cost basis. Use 0 only for a confirmed zero basis.";
            Anchor = "add";
            return RedirectToPage();
        }

        // The symbol is trimmed and uppercased. A missing or default as-of date becomes today, and
        // a blank asset class becomes "Other".
        _data.SaveHolding(new ZenviVia.Services.Holding
        {
            HoldingId = Edit.HoldingId,
            AccountId = Edit.AccountId,
            Symbol = (Edit.Symbol ?? "").Trim().ToUpperInvariant(),
            Name = (Edit.Name ?? "").Trim(),
            Quantity = Edit.Quantity,
            CostBasisTotal = costBasis,
            AsOfDate = Edit.AsOfDate is { } asOf && asOf != default ? asOf : DateTime.Today,
            Notes = Edit.Notes ?? "",
            AssetClass = string.IsNullOrWhiteSpace(Edit.AssetClass) ? "Other" : Edit.AssetClass.Trim(),
        });
        // Repeats the same normalization so the message matches the saved symbol.
        var sym = (Edit.Symbol ?? "").Trim().ToUpperInvariant();
        // The "0.####" format keeps up to four decimals and drops trailing zeros, so 12.5000 shows
        // as "12.5".
        SuccessMessage = Edit.HoldingId > 0
            ? $"Updated {sym}."
            : $"Added {Edit.Quantity:0.####} shares of {sym}.";
        Anchor = "positions";
        return RedirectToPage();
    }

    public IActionResult OnPostDeleteHolding(int id)
    {
        // The service's result is not checked, so the success message is shown regardless.
        _data.DeleteHolding(id);
        SuccessMessage = $"Deleted holding #{id}.";
        Anchor = "positions";
        return RedirectToPage();
    }

    // ---------- Aggregate purchase lots ----------

    public IActionResult OnPostAddLot()
    {
        // Every lot add goes through the explore boundary, unlike holdings, where only new ones
        // do.
        if (ZenviVia.Services.ExploreGuards.ExploreOwnDataBoundary(this, "add-holding-lot") is { } boundary)
        {
            return boundary;
        }

        if (Lot.HoldingId <= 0)
        {
            ErrorMessage = "Couldn't add lot — no holding selected.";
            Anchor = "positions";
            return RedirectToPage();
        }
        if (Lot.Quantity <= 0)
        {
            ErrorMessage = "Lot quantity must be greater than zero.";
            Anchor = "positions";
            return RedirectToPage();
        }
        if (!ModelState.IsValid || Lot.CostBasisTotal is not decimal lotCostBasis || lotCostBasis < 0)
        {
            ErrorMessage = "Enter the total cost basis for this lot. Use 0 only for a confirmed zero basis.";
            Anchor = "positions";
            return RedirectToPage();
        }

        // LotId 0 is passed for a new lot, and a default purchase date becomes today.
        _data.SaveHoldingLot(new ZenviVia.Services.HoldingLot
        {
            LotId = 0,
            HoldingId = Lot.HoldingId,
            Quantity = Lot.Quantity,
            CostBasisTotal = lotCostBasis,
            PurchaseDate = Lot.PurchaseDate == default ? DateTime.Today : Lot.PurchaseDate,
            Notes = Lot.Notes ?? "",
        });
        SuccessMessage = $"Added lot: {Lot.Quantity:0.####} shares purchased {Lot.PurchaseDate:MMM d, yyyy}.";
        Anchor = "positions";
        return RedirectToPage();
    }

    public IActionResult OnPostSetLotDate(int lotId, DateTime? purchaseDate,
        int? expectedHoldingId = null, string? expectedLotRevision = null)
    {
        Anchor = "positions";
        // A missing or default date is rejected before any data access.
        if (purchaseDate is not { } d || d == default)
        {
            ErrorMessage = "Pick the date you acquired these shares, then save.";
            return RedirectToPage();
        }
        // Compares dates only, so any time on today's date passes.
        if (d.Date > DateTime.Today)
        {
            ErrorMessage = "The acquisition date can't be in the future. Pick the date you acquired these shares.";
            return RedirectToPage();
        }
        // Both the expected holding id and the revision must be present. Otherwise && skips the
        // service call, and the same stale-lot message is shown as when the service returns false.
        if (expectedHoldingId is > 0
            && !string.IsNullOrWhiteSpace(expectedLotRevision)
            && _data.SetHoldingLotPurchaseDate(lotId, d, expectedHoldingId, expectedLotRevision))
        {
            SuccessMessage = $"Saved the acquisition date: {d:MMM d, yyyy}.";
        }
        else
        {
            ErrorMessage = "This lot changed or is no longer available. Reload Holdings and choose the lot again.";
        }
        return RedirectToPage();
    }

    public IActionResult OnPostDeleteLot(int id)
    {
        // A false result from the service produces the error message below.
        if (_data.DeleteHoldingLot(id))
        {
            SuccessMessage = $"Deleted lot #{id}.";
        }
        else
        {
            ErrorMessage = "That lot is no longer available to delete. Delete the position to remove its final lot.";
        }
        Anchor = "positions";
        return RedirectToPage();
    }

    public IActionResult OnPostConfirmLotBasis(
        int lotId,
        decimal? quantity,
        decimal? costBasisTotal,
        int? expectedHoldingId = null,
        string? expectedLotRevision = null)
    {
        Anchor = "positions";
        // A null quantity fails "is not > 0" and a null basis fails "is not >= 0", so both must be
        // supplied; a zero basis is allowed.
        if (!ModelState.IsValid || quantity is not > 0 || costBasisTotal is not >= 0)
        {
            ErrorMessage = "Enter the broker's share count and total cost basis for this lot. Use 0 only for a confirmed zero basis.";
            return RedirectToPage();
        }
        // Uses the same stale-form guard as the date handler: with either expectation missing,
        // nothing is written.
        if (expectedHoldingId is > 0
            && !string.IsNullOrWhiteSpace(expectedLotRevision)
            && _data.ConfirmHoldingLotBasis(
                lotId, quantity.Value, costBasisTotal.Value, expectedHoldingId, expectedLotRevision))
        {
            SuccessMessage = "Confirmed this lot's shares and cost basis. Its acquisition date is unchanged; confirm any other flagged lots separately.";
        }
        else
        {
            ErrorMessage = "This lot changed or is no longer available. Reload Holdings and choose the lot again.";
        }
        return RedirectToPage();
    }

    public IActionResult OnPostSavePrice()
    {
        var sym = (Price.Symbol ?? "").Trim().ToUpperInvariant();
        // The price must be strictly positive; a blank or whitespace symbol normalizes to empty
        // and is rejected.
        if (string.IsNullOrEmpty(sym) || Price.Price <= 0)
        {
            ErrorMessage = "Symbol and a positive price are required.";
            Anchor = "prices";
            return RedirectToPage();
        }
        _data.SavePrice(new SecurityPrice
        {
            Symbol = sym,
            Price = Price.Price,
            LastUpdated = DateTime.UtcNow,
            Source = "manual",
        });
        // Formats with en-US currency whatever the server culture, so 12.5 shows as "$12.50".
        SuccessMessage = $"Set {sym} = {Price.Price.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-US"))}.";
        Anchor = "prices";
        return RedirectToPage();
    }

    public async System.Threading.Tasks.Task<IActionResult> OnPostRefreshPricesAsync(
        System.Threading.CancellationToken ct)
    {
        // Load does not run on POST, so the summary is read fresh here. Symbols are deduplicated
        // case-insensitively.
        var symbols = _data.GetHoldingsSummary().Groups
            .SelectMany(g => g.Holdings)
            .Select(h => h.Symbol)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (symbols.Count == 0)
        {
            ErrorMessage = "No symbols to refresh — add a holding first.";
            Anchor = "positions";
            return RedirectToPage();
        }

        // Passes the request's cancellation token to the fetch.
        var fetched = await _prices.FetchAsync(symbols, ct);
        // A failed fetch saves nothing and reports the service's error, or a generic one.
        if (!fetched.Ok)
        {
            ErrorMessage = fetched.Error ?? "Price refresh failed.";
            Anchor = "prices";
            return RedirectToPage();
        }

        // Every returned price is saved even when some symbols are missing, so a partial refresh
        // still keeps what it got.
        foreach (var row in fetched.Prices)
        {
            _data.SavePrice(row);
        }

        if (fetched.Missing.Count > 0)
        {
            // For example, missing X and Y with 3 prices fetched gives "⚠ Couldn't fetch: X, Y.
            // Refreshed 3 prices."; a count of 1 drops the plural "s".
            var syms = string.Join(", ", fetched.Missing.Select(m => m.Symbol));
            SuccessMessage = $"⚠ Couldn't fetch: {syms}. " +
                $"Refreshed {fetched.Prices.Count} price{(fetched.Prices.Count == 1 ? "" : "s")}.";
        }
        else
        {
            // Falls back to a fixed source label when the fetch result names none.
            SuccessMessage = $"Refreshed {fetched.Prices.Count} price{(fetched.Prices.Count == 1 ? "" : "s")} " +
                $"from {fetched.Source ?? "Yahoo"}.";
        }
        Anchor = "prices";
        return RedirectToPage();
    }

    public IActionResult OnPostUpdatePrices()
    {
        var saved = 0;
        // A null row list is treated as empty. Rows with a blank symbol or a price of 0 or less
        // are skipped silently and not counted.
        foreach (var row in PriceRows ?? new List<PriceRowForm>())
        {
            var sym = (row.Symbol ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(sym) || row.Price <= 0) continue;
            _data.SavePrice(new SecurityPrice
            {
                Symbol = sym,
                Price = row.Price,
                LastUpdated = DateTime.UtcNow,
                Source = "manual",
            });
            saved++;
        }
        // Zero saved rows is reported as a warning, though it still goes in SuccessMessage.
        SuccessMessage = saved switch
        {
            0 => "⚠ No prices updated.",
            1 => "Updated 1 price.",
            _ => $"Updated {saved} prices.",
        };
        Anchor = "prices";
        return RedirectToPage();
    }

    /// <summary>
    /// CostBasisTotal is nullable so a blank field stays null and is told apart from a deliberate
    /// 0.
    /// </summary>
    public class HoldingForm
    {
        public int HoldingId { get; set; }
        public int AccountId { get; set; }
        public string Symbol { get; set; } = "";
        public string? Name { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal? CostBasisTotal { get; set; }
        public DateTime? AsOfDate { get; set; } = DateTime.Today;
        public string? Notes { get; set; } = "";
        public string? AssetClass { get; set; } = "Other";
    }

    public class PriceForm
    {
        public string Symbol { get; set; } = "";
        public decimal Price { get; set; }
    }

    public class PriceRowForm
    {
        public string Symbol { get; set; } = "";
        public decimal Price { get; set; }
    }

    /// <summary>
    /// PurchaseDate defaults to today; the add handler also replaces a default date with today.
    /// </summary>
    public class LotForm
    {
        public int LotId { get; set; }
        public int HoldingId { get; set; }
        public decimal Quantity { get; set; }
        public DateTime PurchaseDate { get; set; } = DateTime.Today;
        public decimal? CostBasisTotal { get; set; }
        public string? Notes { get; set; } = "";
    }
}
