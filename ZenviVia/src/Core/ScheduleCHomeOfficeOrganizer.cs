/*
 * Gathers home office answers and expense amounts as mutable properties, split into direct and
 * indirect groups. The two computed totals sum only their own group's amounts. Carryovers, home
 * and land basis, and the status strings are stored but enter neither total.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCHomeOfficeOrganizer
{
    public string RegularExclusiveUse { get; set; } = "";

    public string QualificationReason { get; set; } = "";

    public string MultipleHomes { get; set; } = "";

    /// <summary>
    /// Nullable, so an unanswered start date stays null instead of defaulting to DateTime.MinValue.
    /// </summary>
    public DateTime? BusinessUseStartDate { get; set; }

    public string HomeOwnership { get; set; } = "";

    public string PersonalDeductionMethod { get; set; } = "";

    public decimal DirectCasualtyLosses { get; set; }

    public decimal DirectRealEstateTaxes { get; set; }

    public decimal DirectInsurance { get; set; }

    public decimal DirectRent { get; set; }

    public decimal DirectRepairs { get; set; }

    public decimal DirectUtilities { get; set; }

    public decimal DirectOtherExpenses { get; set; }

    public decimal IndirectCasualtyLosses { get; set; }

    public decimal IndirectMortgageInterest { get; set; }

    public decimal IndirectRealEstateTaxes { get; set; }

    public decimal IndirectInsurance { get; set; }

    public decimal IndirectRent { get; set; }

    public decimal IndirectRepairs { get; set; }

    public decimal IndirectUtilities { get; set; }

    public decimal IndirectOtherExpenses { get; set; }

    /// <summary>
    /// Carryovers are held for reference only; neither total below adds them.
    /// </summary>
    public decimal PriorOperatingExpenseCarryover { get; set; }

    public decimal PriorCasualtyAndDepreciationCarryover { get; set; }

    public decimal HomeBasisOrFmv { get; set; }

    public decimal LandBasisOrFmv { get; set; }

    public string DepreciationRecordsStatus { get; set; } = "";

    public string ExpensesComplete { get; set; } = "";

    public string CarryoversReviewed { get; set; } = "";

    public string SummaryTotalReconciled { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>
    /// Seven direct categories; there is no direct mortgage interest field. Example: rent 300 plus
    /// utilities 100 gives 400.
    /// </summary>
    public decimal DirectExpenseTotal =>
        DirectCasualtyLosses + DirectRealEstateTaxes + DirectInsurance
        + DirectRent + DirectRepairs + DirectUtilities + DirectOtherExpenses;

    /// <summary>
    /// Eight indirect categories, the extra one being mortgage interest. Example: mortgage interest
    /// 1200, utilities 600 and insurance 200 give 2000.
    /// </summary>
    public decimal IndirectExpenseTotal =>
        IndirectCasualtyLosses + IndirectMortgageInterest + IndirectRealEstateTaxes
        + IndirectInsurance + IndirectRent + IndirectRepairs
        + IndirectUtilities + IndirectOtherExpenses;
}
