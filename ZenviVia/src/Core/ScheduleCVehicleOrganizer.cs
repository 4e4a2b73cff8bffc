/*
 * Stores one vehicle's usage answers, mileage and actual expense amounts as mutable properties,
 * and derives total miles and two expense totals. The first expense total is a subset of the
 * second, which adds lease payments, loan interest and personal property tax to it. The yes/no
 * style answers are free text and are not checked here.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCVehicleOrganizer
{
    public string Id { get; set; } = "";

    public string Description { get; set; } = "";

    public string OwnershipType { get; set; } = "";

    /// <summary>
    /// Nullable, so a missing date stays null rather than defaulting to DateTime.MinValue.
    /// </summary>
    public DateTime? PlacedInServiceDate { get; set; }

    public string DeductionMethod { get; set; } = "";

    public decimal BusinessMiles { get; set; }

    public decimal CommutingMiles { get; set; }

    public decimal OtherMiles { get; set; }

    public string AvailableForPersonalUse { get; set; } = "";

    public string OtherVehicleAvailable { get; set; } = "";

    public string EvidenceAvailable { get; set; } = "";

    public string EvidenceWritten { get; set; } = "";

    public string TripLogReconciled { get; set; } = "";

    public string UsedStandardMileageFirstYear { get; set; } = "";

    public string UsedStandardMileageEveryLeaseYear { get; set; } = "";

    public string FiveOrMoreVehiclesAtOnce { get; set; } = "";

    public string ClaimedDepreciationOrSection179 { get; set; } = "";

    public decimal FuelAndOil { get; set; }

    public decimal Insurance { get; set; }

    public decimal RepairsAndMaintenance { get; set; }

    public decimal RegistrationAndLicenses { get; set; }

    public decimal LeasePayments { get; set; }

    public decimal GarageRent { get; set; }

    public decimal Tires { get; set; }

    public decimal ParkingAndTolls { get; set; }

    public decimal VehicleLoanInterest { get; set; }

    public decimal PersonalPropertyTax { get; set; }

    public decimal OtherActualExpenses { get; set; }

    public string ActualExpensesComplete { get; set; } = "";

    public string DepreciationStatus { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>
    /// Sums all three mileage kinds. Example: 8000 business, 1500 commuting and 500 other give
    /// 10000.
    /// </summary>
    public decimal TotalMiles => BusinessMiles + CommutingMiles + OtherMiles;

    /// <summary>
    /// Excludes lease payments, loan interest and personal property tax. Example: fuel 800,
    /// insurance 600 and tolls 100 give 1500.
    /// </summary>
    public decimal Line9OperatingExpenseSubtotal =>
        FuelAndOil + Insurance + RepairsAndMaintenance + RegistrationAndLicenses
        + GarageRent + Tires + ParkingAndTolls + OtherActualExpenses;

    /// <summary>
    /// Builds on the subtotal, so a new operating expense field belongs there to reach both totals.
    /// Example: a 1500 subtotal plus 2400 lease and 300 interest gives 4200.
    /// </summary>
    public decimal ActualExpenseWorksheetTotal =>
        Line9OperatingExpenseSubtotal + LeasePayments
        + VehicleLoanInterest + PersonalPropertyTax;
}
