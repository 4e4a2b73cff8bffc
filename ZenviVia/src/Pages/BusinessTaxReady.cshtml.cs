/*
 * Collects and reviews one tax year's Schedule C preparation answers. OnGet clamps the year and
 * calls LoadPage, which fills the read-only report properties and prefills every bound form from
 * saved data. Each POST handler clamps the year the same way, validates only its own bound input,
 * and writes through DataService. It then puts the outcome in the TempData StatusMessage and
 * redirects back to this page with the year and a fragment that scrolls to the edited section.
 * Partner-scoped requests are sent to /Index before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public sealed class BusinessTaxReadyModel : PageModel
{
    /// <summary>
    /// Every read and write on this page goes through this service, which the constructor receives.
    /// </summary>
    private readonly DataService _data;
    /// <summary>
    /// Starts as the 2026 authority; LoadPage replaces it with the authority for the requested
    /// year.
    /// </summary>
    public TaxAuthorityContract ScheduleCAuthority { get; private set; } = TaxAuthorityCatalog.ScheduleCFor(2026);
    public IReadOnlyList<int> AvailableYears { get; private set; } = [];
    /// <summary>
    /// These display properties are filled only by LoadPage. Every POST ends in a redirect, so they
    /// matter only on GET.
    /// </summary>
    public ScheduleCReport ScheduleC { get; private set; } = new();
    public ScheduleCTaxReadinessReport Readiness { get; private set; } = new();
    public IReadOnlyList<ScheduleCLineDefinition> MappableLines { get; private set; } = [];
    public IReadOnlyList<ScheduleCMappingReviewRow> ExistingMappings { get; private set; } = [];
    public IReadOnlyList<ScheduleCContractorReview> ContractorReviews { get; private set; } = [];
    public IReadOnlyList<ScheduleCVehicleOrganizer> Vehicles { get; private set; } = [];
    public HomeOfficeCalculation HomeOffice { get; private set; } = new();
    public IReadOnlyList<ScheduleCAssetReview> AssetReviews { get; private set; } = [];
    public ScheduleCCogsOrganizer Cogs { get; private set; } = new();
    public ScheduleCAccrualOrganizer Accrual { get; private set; } = new();
    public IReadOnlyList<UnreadableTaxOrganizer> UnreadableOrganizers { get; private set; } = [];
    /// <summary>
    /// On POST, model binding fills all of the bound inputs, but each handler reads only its own.
    /// On GET, LoadPage overwrites them with saved values so the forms show current answers.
    /// </summary>
    [BindProperty] public BusinessTaxDetailsInput Details { get; set; } = new();
    [BindProperty] public BusinessTaxIncomeInput Income { get; set; } = new();
    [BindProperty] public BusinessTaxScopeInput Scope { get; set; } = new();
    [BindProperty] public BusinessTaxAtRiskInput Loss { get; set; } = new();
    [BindProperty] public BusinessTaxMealsInput Meals { get; set; } = new();
    [BindProperty] public ScheduleCContractorOrganizer Contractor { get; set; } = new();
    [BindProperty] public ScheduleCVehicleOrganizer Vehicle { get; set; } = new();
    [BindProperty] public ScheduleCHomeOfficeOrganizer HomeOfficeOrganizer { get; set; } = new();
    [BindProperty] public ScheduleCAssetOrganizer AssetOrganizer { get; set; } = new();
    [BindProperty] public ScheduleCCogsOrganizer CogsOrganizer { get; set; } = new();
    [BindProperty] public ScheduleCAccrualOrganizer AccrualOrganizer { get; set; } = new();
    [BindProperty] public ScheduleCReturnHandoff ReturnHandoff { get; set; } = new();

    public BusinessTaxReadyModel(DataService data) => _data = data;
    public int Year { get; private set; }
    public bool UsesActualHomeOffice { get; private set; }
    public bool ShowCogsOrganizer { get; private set; }
    public bool ShowAccrualOrganizer { get; private set; }
    public decimal LoggedBusinessMiles { get; private set; }
    public ScheduleCExpenseLine? MealsLine { get; private set; }
    /// <summary>
    /// Because it is TempData, a message set before a redirect survives exactly one following
    /// request, so it shows up on the reloaded page.
    /// </summary>
    [TempData] public string? StatusMessage { get; set; }

    /// <summary>
    /// Runs before every handler. Setting context.Result short-circuits the handler, so a
    /// partner-scoped request neither saves nor loads anything.
    /// </summary>
    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        if (_data.IsRequestScopedToPartner)
            context.Result = RedirectToPage("/Index");
        base.OnPageHandlerExecuting(context);
    }

    /// <summary>
    /// A missing year falls back to today's year, then goes through the same clamping as the POST
    /// handlers.
    /// </summary>
    public void OnGet(int? year = null) => LoadPage(NormalizeYear(year));

    /// <summary>
    /// Identity fields go to business-wide settings that do not depend on the year. The filing
    /// answers go to the organizer for the chosen year.
    /// </summary>
    public IActionResult OnPostSaveDetails(int year)
    {
        year = NormalizeYear(year);
        string businessName = Clip(Details.BusinessName, 120);
        string businessDescription = Clip(Details.BusinessDescription, 120);
        // Keeps only the digits, so "54-1234" becomes "541234". A null code becomes an empty
        // string.
        string principalCode = new(Details.PrincipalBusinessCode?.Where(char.IsDigit).ToArray() ?? []);
        // An empty code is accepted and clears the stored value. Any other length, such as five
        // digits, is rejected before anything is saved.
        if (principalCode.Length is not 0 and not 6)
        {
            StatusMessage = "⚠ Principal business code must contain exactly six digits.";
            return RedirectToYear(year, "business-details");
        }
        string accountingMethod = TaxOrganizerAnswer.Normalize(Details.AccountingMethod, ["cash", "accrual"]);
        // A start year is optional. When given, it must fall from 1900 up to one year past the
        // current calendar year.
        if (Details.BusinessStartYear is { } businessStartYear
            && (businessStartYear < 1900 || businessStartYear > DateTime.Today.Year + 1))
        {
            StatusMessage = $"⚠ Start year must be between 1900 and {DateTime.Today.Year + 1}.";
            return RedirectToYear(year, "business-details");
        }
        // The business settings are written before the organizer is loaded, so they are already
        // stored when the organizer step runs.
        _data.UpsertBusinessSetting("BusinessName", businessName);
        _data.UpsertBusinessSetting("BusinessDescription", businessDescription);
        _data.UpsertBusinessSetting("PrincipalBusinessCode", principalCode);
        _data.UpsertBusinessSetting("AccountingMethod", accountingMethod);
        // An empty start year is stored as an empty string. The invariant culture keeps the digits
        // free of locale formatting.
        _data.UpsertBusinessSetting("BusinessStartYear",
            Details.BusinessStartYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
        // Everything else belongs to the form this is filing.
        ScheduleCTaxOrganizer organizer = _data.LoadScheduleCTaxOrganizer(year);
        // These organizer answers are copied exactly as bound, with no checks on this path.
        organizer.EntityTaxTreatment = Details.EntityTaxTreatment;
        organizer.DistinctBusinessScope = Details.DistinctBusinessScope;
        organizer.AddressLine1 = Details.AddressLine1;
        organizer.City = Details.City;
        organizer.State = Details.State;
        organizer.PostalCode = Details.PostalCode;
        organizer.EinHandling = Details.EinHandling;
        organizer.MaterialParticipation = Details.MaterialParticipation;
        organizer.Payments1099Required = Details.Payments1099Required;
        organizer.Payments1099Filed = Details.Payments1099Filed;
        _data.SaveScheduleCTaxOrganizer(organizer);
        StatusMessage = "✓ Business and Schedule C filing details saved locally.";
        return RedirectToYear(year, "business-details");
    }

    /// <summary>
    /// The yes/no answers are stored as given. The three form totals are clamped so that a negative
    /// entry such as -250 is stored as 0.
    /// </summary>
    public IActionResult OnPostSaveIncome(int year)
    {
        year = NormalizeYear(year);
        ScheduleCTaxOrganizer organizer = _data.LoadScheduleCTaxOrganizer(year);
        organizer.AllIncomeRecorded = Income.AllIncomeRecorded;
        organizer.ReceivedFormsReconciled = Income.ReceivedFormsReconciled;
        organizer.ProcessorGrossRecorded = Income.ProcessorGrossRecorded;
        organizer.Forms1099NecAmount = Math.Max(0m, Income.Forms1099NecAmount);
        organizer.Forms1099MiscAmount = Math.Max(0m, Income.Forms1099MiscAmount);
        organizer.Forms1099KAmount = Math.Max(0m, Income.Forms1099KAmount);
        _data.SaveScheduleCTaxOrganizer(organizer);
        StatusMessage = "✓ Income-review answers saved. Form totals are reference amounts, not added together.";
        return RedirectToYear(year, "income-check");
    }

    /// <summary>
    /// Stores the three scope answers unchanged. Later, LoadPage treats an inventory answer of
    /// exactly "yes" as a reason to show the COGS organizer.
    /// </summary>
    public IActionResult OnPostSaveScope(int year)
    {
        year = NormalizeYear(year);
        ScheduleCTaxOrganizer organizer = _data.LoadScheduleCTaxOrganizer(year);
        organizer.HasInventory = Scope.HasInventory;
        organizer.HasEmployees = Scope.HasEmployees;
        organizer.HasMultiStateActivity = Scope.HasMultiStateActivity;
        _data.SaveScheduleCTaxOrganizer(organizer);
        StatusMessage = "✓ Special-situation answers saved. Yes and unsure answers stay visible for preparer review.";
        return RedirectToYear(year, "special-situations");
    }

    /// <summary>
    /// Recomputes the report from stored data instead of trusting the form. A net profit of exactly
    /// 0 counts as no loss, so the status is not saved.
    /// </summary>
    public IActionResult OnPostSaveAtRisk(int year)
    {
        year = NormalizeYear(year);
        ScheduleCReport review = _data.GetScheduleCReport(year);
        if (review.NetProfit >= 0m)
        {
            StatusMessage = "The at-risk question applies only when Schedule C Line 31 is a loss.";
            return RedirectToYear(year, "special-situations");
        }
        ScheduleCTaxOrganizer organizer = _data.LoadScheduleCTaxOrganizer(year);
        organizer.AtRiskStatus = Loss.AtRiskStatus;
        _data.SaveScheduleCTaxOrganizer(organizer);
        StatusMessage = "✓ Schedule C Line 32 at-risk status saved for the accountant handoff.";
        return RedirectToYear(year, "loss-at-risk");
    }

    /// <summary>
    /// The upsert reports failure through its return value and message. After it succeeds, the
    /// report is rebuilt so the message can say how much of the category stays off Schedule C.
    /// </summary>
    public IActionResult OnPostMapCategory(int year, int categoryId, string scheduleCLine)
    {
        year = NormalizeYear(year);
        if (!_data.UpsertScheduleCMappingForYear(categoryId, year, scheduleCLine ?? "", out string message))
        {
            StatusMessage = "⚠ " + message;
            return RedirectToYear(year, "category-mapping");
        }

        // The held-out items come from the recomputed report, so they reflect the mapping just
        // saved.
        ScheduleCReport review = _data.GetScheduleCReport(year);
        IReadOnlyList<ScheduleCHeldOut> heldOut = review.HeldOutFor(categoryId);
        if (heldOut.Count == 0)
        {
            StatusMessage = "✓ Category mapping saved. Schedule C and the detailed ledger "
                          + "were recalculated from the same rule.";
        }
        else
        {
            // The category name comes from the first held-out item. For example, two held-out
            // amounts of 40 and 60 give a total of $100.00 in the server culture's currency
            // format, and the distinct lower-cased reasons are joined with "; ".
            string name = heldOut[0].CategoryName;
            string outTotal = heldOut.Sum(item => item.Amount).ToString("C2");
            string reasons = string.Join("; ", heldOut
                .Select(item => item.ReasonLabel.ToLowerInvariant()).Distinct());
            string detail = string.Join(" ",
                ScheduleCHeldOutCopy.SentencesFor(heldOut.Select(item => item.Reason)));
            // When every transaction in the category is held out, the message says the chosen line
            // stays empty. Otherwise it says only the held-out total is excluded.
            StatusMessage = review.IsWhollyHeldOut(categoryId)
                ? $"✓ Mapping saved, but every {name} transaction this year is held out of "
                  + $"Schedule C ({outTotal} — {reasons}), so this line stays empty. {detail}"
                : $"✓ Mapping saved. {outTotal} of {name} stays out of the Schedule C total "
                  + $"({reasons}); the rest is on the line you chose. {detail}";
        }
        return RedirectToYear(year, "category-mapping");
    }

    /// <summary>
    /// Meals treatment needs a mapped meals line in the freshly computed report. A preparer amount
    /// is checked against that line's gross amount.
    /// </summary>
    public IActionResult OnPostSaveMealsTreatment(int year)
    {
        year = NormalizeYear(year);
        // Any model-binding error in this request stops the save.
        if (!ModelState.IsValid) { StatusMessage = "⚠ Enter a valid meals treatment and dollar amount."; return RedirectToYear(year, "meals-treatment"); }
        ScheduleCExpenseLine? meals = _data.GetScheduleCReport(year).Expenses.FirstOrDefault(item => item.IsMealsLine);
        if (meals is null) { StatusMessage = "No mapped Schedule C Line 24b meals are available to review."; return RedirectToYear(year, "category-mapping"); }
        // An unrecognised or blank choice normalises to an empty string, and that is rejected.
        string method = ScheduleCMealsTreatment.Normalize(Meals.DeductionMethod);
        if (method == "") { StatusMessage = "⚠ Choose the meals treatment that applies to this tax year."; return RedirectToYear(year, "meals-treatment"); }
        // The range check applies only to the preparer-amount method and is inclusive. With a
        // gross of 300, an entry of 300 passes and 350 fails. Other methods store 0.
        decimal reviewed = Math.Max(0m, Meals.PreparerDeductibleAmount);
        if (method == "preparer-amount" && (Meals.PreparerDeductibleAmount < 0m || Meals.PreparerDeductibleAmount > meals.GrossAmount)) { StatusMessage = $"⚠ The preparer-reviewed amount must be between $0.00 and {meals.GrossAmount:C2}."; return RedirectToYear(year, "meals-treatment"); }
        ScheduleCTaxOrganizer organizer = _data.LoadScheduleCTaxOrganizer(year);
        organizer.MealsDeductionMethod = method;
        organizer.MealsPreparerDeductibleAmount = method == "preparer-amount" ? reviewed : 0m;
        // The gross amount and source fingerprint of the meals line are saved with the choice,
        // tying the answer to the figures it was made against.
        organizer.MealsReviewedGrossAmount = meals.GrossAmount;
        organizer.MealsReviewedSourceFingerprint = meals.SourceFingerprint;
        _data.SaveScheduleCTaxOrganizer(organizer);
        // Any method other than the first two can only be "preparer-amount" here, so the default
        // branch covers it.
        StatusMessage = method switch
        {
            "common-50" => "✓ The common 50% meals treatment is confirmed for this year's mapped meals.",
            "dot-hours-80" => "✓ The qualifying DOT hours-of-service 80% treatment is recorded for final preparer review.",
            _ => "✓ The preparer-reviewed Line 24b amount is recorded for final review."
        };
        return RedirectToYear(year, "meals-treatment");
    }

    /// <summary>
    /// A vendor name is required. The trimmed name is used only in the success message.
    /// </summary>
    public IActionResult OnPostSaveContractor(int year)
    {
        year = NormalizeYear(year);
        if (string.IsNullOrWhiteSpace(Contractor.VendorName))
        {
            StatusMessage = "⚠ Choose a vendor from the payment log first.";
            return RedirectToYear(year, "contractors");
        }
        return SaveOrganizer(year, "contractors",
            () => _data.SaveScheduleCContractor(year, Contractor),
            $"✓ Contractor handoff facts saved for {Contractor.VendorName.Trim()}.");
    }

    /// <summary>
    /// Removes only the organizer entry for the vendor name, passed as given. The success message
    /// states that payment history is left unchanged.
    /// </summary>
    public IActionResult OnPostDeleteContractor(int year, string vendorName)
    {
        year = NormalizeYear(year);
        return SaveOrganizer(year, "contractors",
            () => _data.DeleteScheduleCContractor(year, vendorName),
            "✓ Contractor organizer entry removed; payment history is unchanged.");
    }

    /// <summary>
    /// Needs a description. An optional placed-in-service year must fall between 1900 and the
    /// filing year, so a later year is rejected.
    /// </summary>
    public IActionResult OnPostSaveVehicle(int year)
    {
        year = NormalizeYear(year);
        if (string.IsNullOrWhiteSpace(Vehicle.Description))
        {
            StatusMessage = "⚠ Give the vehicle a recognizable description.";
            return RedirectToYear(year, "vehicles");
        }
        if (Vehicle.PlacedInServiceDate is { } placedInService
            && (placedInService.Year < 1900 || placedInService.Year > year))
        {
            StatusMessage = $"⚠ Business use must have started between 1900 and {year}.";
            return RedirectToYear(year, "vehicles");
        }
        return SaveOrganizer(year, "vehicles",
            () => _data.SaveScheduleCVehicle(year, Vehicle),
            $"✓ Annual vehicle facts saved for {Vehicle.Description.Trim()}.");
    }

    public IActionResult OnPostDeleteVehicle(int year, string vehicleId)
    {
        year = NormalizeYear(year);
        return SaveOrganizer(year, "vehicles",
            () => _data.DeleteScheduleCVehicle(year, vehicleId),
            "✓ Vehicle organizer entry removed; mileage trips are unchanged.");
    }

    /// <summary>
    /// Needs an optional start year from 1900 to the filing year. Land basis may not exceed home
    /// basis: land of 50,000 against a home basis of 40,000 is rejected.
    /// </summary>
    public IActionResult OnPostSaveHomeOfficeDetail(int year)
    {
        year = NormalizeYear(year);
        if (HomeOfficeOrganizer.BusinessUseStartDate is { } startDate
            && (startDate.Year < 1900 || startDate.Year > year))
        {
            StatusMessage = $"⚠ Business use must have started between 1900 and {year}.";
            return RedirectToYear(year, "home-office-detail");
        }
        // A home basis of zero or less skips the land comparison, so any land amount is accepted
        // then.
        if (HomeOfficeOrganizer.LandBasisOrFmv > HomeOfficeOrganizer.HomeBasisOrFmv
            && HomeOfficeOrganizer.HomeBasisOrFmv > 0m)
        {
            StatusMessage = "⚠ Land basis cannot exceed the home basis or fair-market value.";
            return RedirectToYear(year, "home-office-detail");
        }
        return SaveOrganizer(year, "home-office-detail",
            () => _data.SaveScheduleCHomeOfficeOrganizer(year, HomeOfficeOrganizer),
            "✓ Actual-method home-office facts saved for the preparer handoff.");
    }

    /// <summary>
    /// An AssetId of zero or less means no asset was picked. In that case the redirect goes to the
    /// special-situations section, because there is no asset-specific anchor.
    /// </summary>
    public IActionResult OnPostSaveAssetDetail(int year)
    {
        year = NormalizeYear(year);
        if (AssetOrganizer.AssetId <= 0)
        {
            StatusMessage = "⚠ Choose a recorded business asset first.";
            return RedirectToYear(year, "special-situations");
        }
        if (AssetOrganizer.PlacedInServiceDate is { } placedInService
            && (placedInService.Year < 1900 || placedInService.Year > year))
        {
            StatusMessage = $"⚠ Placed-in-service date must be between 1900 and {year}.";
            // The fragment asset-{id} scrolls back to the row of the asset being edited.
            return RedirectToYear(year, $"asset-{AssetOrganizer.AssetId}");
        }
        return SaveOrganizer(year, $"asset-{AssetOrganizer.AssetId}",
            () => _data.SaveScheduleCAssetOrganizer(year, AssetOrganizer),
            "✓ Asset basis, method, and disposition facts saved for the preparer handoff.");
    }

    public IActionResult OnPostSaveCogsDetail(int year)
    {
        year = NormalizeYear(year);
        return SaveOrganizer(year, "cogs-detail",
            () => _data.SaveScheduleCCogsOrganizer(year, CogsOrganizer),
            "✓ Schedule C Part III facts saved. Line 4 still comes from the mapped business ledger.");
    }

    public IActionResult OnPostSaveAccrualHandoff(int year)
    {
        year = NormalizeYear(year);
        return SaveOrganizer(year, "accrual-handoff",
            () => _data.SaveScheduleCAccrualOrganizer(year, AccrualOrganizer),
            "✓ Cash-to-accrual handoff saved. The preparer still approves the filing totals.");
    }

    public IActionResult OnPostSaveReturnHandoff(int year)
    {
        year = NormalizeYear(year);
        return SaveOrganizer(year, "return-handoff",
            () => _data.SaveScheduleCReturnHandoff(year, ReturnHandoff),
            "✓ Return-level and sales-tax handoff facts saved for your preparer.");
    }

    /// <summary>
    /// Runs the save delegate. Only TaxOrganizerUnreadableException becomes a warning message; any
    /// other exception propagates. The redirect happens whether the save succeeded or failed with
    /// that exception.
    /// </summary>
    private IActionResult SaveOrganizer(int year, string fragment, Action save, string success)
    {
        try { save(); StatusMessage = success; }
        catch (TaxOrganizerUnreadableException exception) { StatusMessage = "⚠ " + exception.Message; }
        return RedirectToYear(year, fragment);
    }

    /// <summary>
    /// The order of steps matters. The report is loaded before MealsLine and Readiness, the
    /// organizer before the form prefills, and the vehicle and contractor lists before their edit
    /// forms are chosen.
    /// </summary>
    private void LoadPage(int year)
    {
        Year = year;
        ScheduleCAuthority = ScheduleCLineCatalog.AuthorityForYear(year);
        AvailableYears = TaxYearTables.AllYears().Select(item => item.Year).OrderByDescending(value => value).ToList();
        ScheduleC = _data.GetScheduleCReport(year);
        MealsLine = ScheduleC.Expenses.FirstOrDefault(item => item.IsMealsLine);
        ScheduleCIdentity identity = _data.LoadScheduleCIdentity();
        ScheduleCTaxOrganizer organizer = _data.LoadScheduleCTaxOrganizer(year);
        ExistingMappings = _data.LoadScheduleCMappingReview(year);
        ContractorReviews = _data.LoadScheduleCContractorReviews(year);
        Vehicles = _data.LoadScheduleCVehicles(year);
        HomeOffice = _data.LoadHomeOffice(year);
        // Uses the actual method when it is configured and either chosen outright, or "auto" with
        // the actual amount strictly greater. An actual 1,200 against a simplified 1,500, or a
        // tie, gives false.
        UsesActualHomeOffice = HomeOffice.IsConfigured
            && (string.Equals(HomeOffice.Method, "actual", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(HomeOffice.Method, "auto", StringComparison.OrdinalIgnoreCase)
                    && HomeOffice.ActualDeduction > HomeOffice.SimplifiedDeduction));
        HomeOfficeOrganizer = _data.LoadScheduleCHomeOfficeOrganizer(year);
        AssetReviews = _data.LoadScheduleCAssetReviews(year);
        Cogs = _data.LoadScheduleCCogsOrganizer(year);
        // The display property and the bound form refer to the same loaded instance.
        CogsOrganizer = Cogs;
        Accrual = _data.LoadScheduleCAccrualOrganizer(year);
        AccrualOrganizer = Accrual;
        ReturnHandoff = _data.LoadScheduleCReturnHandoff(year);
        // A row's edit link (?editVehicle=<id>, ?editContractor=<vendor>) fills its form with the saved answers.
        Vehicle = Vehicles.FirstOrDefault(item => Request.Query["editVehicle"] == item.Id) ?? new();
        Contractor = ContractorReviews.FirstOrDefault(item => Request.Query["editContractor"] == item.VendorName)?.Organizer ?? new();
        // Shows the COGS form when the inventory answer is exactly "yes" or the report already has
        // a positive cost of goods sold.
        ShowCogsOrganizer = organizer.HasInventory == "yes" || ScheduleC.CostOfGoodsSold > 0m;
        ShowAccrualOrganizer = identity.IsAccrual;
        LoggedBusinessMiles = _data.GetScheduleCLoggedBusinessMiles(year);
        MappableLines = ScheduleCLineCatalog.ForYear(year).Where(line => line.Line != "13").ToList();
        // Business identity values come from the business-wide settings, and filing answers come
        // from the year's organizer, mirroring how OnPostSaveDetails stores them.
        Details = new BusinessTaxDetailsInput
        {
            BusinessName = identity.BusinessName,
            BusinessDescription = identity.BusinessDescription,
            PrincipalBusinessCode = identity.PrincipalBusinessCode,
            AccountingMethod = identity.AccountingMethod,
            BusinessStartYear = identity.StartYear,
            EntityTaxTreatment = organizer.EntityTaxTreatment,
            DistinctBusinessScope = organizer.DistinctBusinessScope,
            AddressLine1 = organizer.AddressLine1,
            City = organizer.City,
            State = organizer.State,
            PostalCode = organizer.PostalCode,
            EinHandling = organizer.EinHandling,
            MaterialParticipation = organizer.MaterialParticipation,
            Payments1099Required = organizer.Payments1099Required,
            Payments1099Filed = organizer.Payments1099Filed
        };
        Income = new BusinessTaxIncomeInput
        {
            AllIncomeRecorded = organizer.AllIncomeRecorded,
            ReceivedFormsReconciled = organizer.ReceivedFormsReconciled,
            ProcessorGrossRecorded = organizer.ProcessorGrossRecorded,
            Forms1099NecAmount = organizer.Forms1099NecAmount,
            Forms1099MiscAmount = organizer.Forms1099MiscAmount,
            Forms1099KAmount = organizer.Forms1099KAmount
        };
        Scope = new BusinessTaxScopeInput
        {
            HasInventory = organizer.HasInventory,
            HasEmployees = organizer.HasEmployees,
            HasMultiStateActivity = organizer.HasMultiStateActivity
        };
        Loss = new BusinessTaxAtRiskInput { AtRiskStatus = organizer.AtRiskStatus };
        Meals = new BusinessTaxMealsInput { DeductionMethod = organizer.MealsDeductionMethod, PreparerDeductibleAmount = organizer.MealsPreparerDeductibleAmount };
        // Passes in the report already loaded above instead of building a second one.
        Readiness = _data.GetScheduleCTaxReadiness(year, ScheduleC);
        UnreadableOrganizers = _data.FindUnreadableTaxOrganizers(year);
    }

    /// <summary>
    /// Clamps to a supported year. An exact match is kept and a year below the earliest becomes the
    /// earliest. Any other value, including a gap inside the range, becomes the latest.
    /// </summary>
    private int NormalizeYear(int? year)
    {
        int[] supported = TaxYearTables.AllYears().Select(item => item.Year).OrderBy(value => value).ToArray();
        int value = year ?? DateTime.Today.Year;
        if (supported.Contains(value)) return value;
        return value < supported[0] ? supported[0] : supported[^1];
    }

    /// <summary>
    /// Passing a null page name redirects to this same page, carrying the year as a route value and
    /// the fragment as the anchor.
    /// </summary>
    private IActionResult RedirectToYear(int year, string fragment) => RedirectToPage(null, null, new { year }, fragment);
    /// <summary>
    /// Treats null as empty, trims the value, then cuts it to the given length, so a 130-character
    /// name keeps its first 120 characters.
    /// </summary>
    private static string Clip(string? value, int length) { string trimmed = (value ?? "").Trim(); return trimmed.Length <= length ? trimmed : trimmed[..length]; }
}
