namespace ZenviVia.Core;

/// <summary>Why a business amount is kept off Schedule C (see <see cref="ScheduleCHeldOut"/>).</summary>
public enum ScheduleCHeldOutReason
{
    TransferCategory,
    AccountNamedCategory,
    PairedTransfer,
    ExcludedFromReports,
    OwnerEquityOnPersonalAccount,
}

/// <summary>Why part of a vehicle's basis is not taken as Section 179 in its first year.</summary>
public enum Section179VehicleDeferral
{
    None,
    /// <summary>Passenger auto over 50% business use: the §280F first-year limit applies.</summary>
    PassengerAutoSection280F,
    /// <summary>Heavy SUV: basis above the §179(b)(5) cap.</summary>
    HeavySuvCapExcess,
    /// <summary>50% or less business use: straight-line ADS only.</summary>
    LowBusinessUseAds,
}

/// <summary>
/// One year's Schedule C worksheet built from the books (DataService.GetScheduleCReport): income
/// lines, mapped expense lines, what stayed off the form and why, standard mileage, depreciation
/// and the home-office deduction. The form's subtotals are derived from the stored lines.
/// </summary>
public class ScheduleCReport
{
    public int Year { get; set; }
    /// <summary>True when no category-to-line mapping rows exist, so nothing could be placed on a line.</summary>
    public bool MappingFileMissing { get; set; }

    public List<string> SourceAccounts { get; set; } = new();
    public List<int> SourceAccountIds { get; set; } = new();
    public List<string> PersonalShareSourceAccounts { get; set; } = new();
    public int PersonalShareTxCount { get; set; }
    public bool HasPersonalShareActivity { get; set; }
    public int MappedTxCount { get; set; }
    public int MappedLineCount { get; set; }
    public HashSet<int> MappedCategoryIds { get; set; } = new();
    /// <summary>January first; a month with any business transaction.</summary>
    public bool[] MonthHasBusinessActivity { get; set; } = new bool[12];
    /// <summary>January first; the signed net of mapped business amounts in each month.</summary>
    public decimal[] MonthlyMappedNet { get; set; } = new decimal[12];

    // Part I
    public decimal GrossReceipts { get; set; }
    public decimal Returns { get; set; }
    public decimal CostOfGoodsSold { get; set; }
    public decimal OtherIncome { get; set; }

    // Part II
    public List<ScheduleCExpenseLine> Expenses { get; set; } = new();
    /// <summary>Part V detail behind the other-expenses line, one item per category.</summary>
    public List<ScheduleCOtherExpenseItem> OtherExpenses { get; set; } = new();
    public List<ScheduleCUnmapped> Unmapped { get; set; } = new();
    public List<ScheduleCHeldOut> HeldOut { get; set; } = new();
    public AssetDepreciationReport Depreciation { get; set; } = new();
    public decimal HomeOfficeDeduction { get; set; }

    public decimal OwnerDrawsTotal { get; set; }
    public decimal OwnerContributionsTotal { get; set; }

    public decimal StandardMileageDeduction { get; set; }
    public decimal StandardMileageMiles { get; set; }
    /// <summary>True when the standard mileage deduction is on Line 9.</summary>
    public bool StandardMileageIncluded { get; set; }
    /// <summary>Vehicles the asset schedule depreciates this year while standard mileage is recorded.</summary>
    public List<string> StandardMileageDepreciatedVehicles { get; set; } = new();
    /// <summary>Of those, the ones taken as vehicles only from their description.</summary>
    public List<string> StandardMileageVehiclesReadFromDescription { get; set; } = new();

    /// <summary>Line 3: gross receipts less returns and allowances.</summary>
    public decimal NetReceipts => GrossReceipts - Returns;
    /// <summary>Line 5: net receipts less cost of goods sold.</summary>
    public decimal GrossProfit => NetReceipts - CostOfGoodsSold;
    /// <summary>Line 7: gross profit plus other income.</summary>
    public decimal GrossIncome => GrossProfit + OtherIncome;
    /// <summary>Line 28: the deductible amounts of the expense lines.</summary>
    public decimal TotalExpenses => Expenses.Sum(e => e.DeductibleAmount);
    /// <summary>Line 29: gross income less total expenses.</summary>
    public decimal TentativeProfit => GrossIncome - TotalExpenses;
    /// <summary>Line 31: tentative profit less the home-office deduction (Line 30).</summary>
    public decimal NetProfit => TentativeProfit - HomeOfficeDeduction;
    /// <summary>The signed total of the Part V category items.</summary>
    public decimal OtherExpensesTotal => OtherExpenses.Sum(o => o.Amount);

    /// <summary>Logged standard mileage that is not on Line 9; zero when it is included.</summary>
    public decimal StandardMileageLeftOut => StandardMileageIncluded ? 0m : StandardMileageDeduction;
    /// <summary>Standard mileage is recorded, but a vehicle on the asset schedule is depreciated this year.</summary>
    public bool StandardMileageHeldForVehicleDepreciation => StandardMileageDepreciatedVehicles.Count > 0;

    /// <summary>Completes "Line 9 leaves out the standard mileage because …".</summary>
    public string StandardMileageLeftOutReason => StandardMileageHeldForVehicleDepreciation
        ? $"the asset schedule also depreciates {string.Join(", ", StandardMileageDepreciatedVehicles)} in {Year}, and the standard rate already includes depreciation"
        : $"Tax Ready does not record the standard mileage method for every vehicle in {Year}";

    /// <summary>The held-out amounts of one category, one per reason.</summary>
    public IReadOnlyList<ScheduleCHeldOut> HeldOutFor(int categoryId) =>
        HeldOut.Where(h => h.CategoryId == categoryId).ToList();

    /// <summary>True when the category has held-out amounts and none of its transactions reached a line.</summary>
    public bool IsWhollyHeldOut(int categoryId) =>
        !MappedCategoryIds.Contains(categoryId) && HeldOut.Any(h => h.CategoryId == categoryId);

    /// <summary>Names the vehicles found only by their description; empty when there are none.</summary>
    public string StandardMileageDescriptionNote => StandardMileageVehiclesReadFromDescription.Count == 0
        ? ""
        : $"{string.Join(", ", StandardMileageVehiclesReadFromDescription)} counted as a vehicle from its description; if it is not a vehicle, edit the asset and set its vehicle class to None.";
}
