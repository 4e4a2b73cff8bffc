/*
 * Keeps one vehicle's mileage split, answers stored as nullable strings, and itemized actual
 * expenses, and computes the mileage and expense totals from them on every read rather than
 * storing them.
 */
using ZenviVia.FinanceCore;

namespace ZenviVia.Core;

public sealed class ScheduleCVehicleOrganizer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Description { get; set; } = string.Empty;
    public DateTime? PlacedInServiceDate { get; set; }
    public string? OwnershipType { get; set; }
    public string? DeductionMethod { get; set; }
    public decimal BusinessMiles { get; set; }
    public decimal CommutingMiles { get; set; }
    public decimal OtherMiles { get; set; }
    public string? AvailableForPersonalUse { get; set; }
    public string? OtherVehicleAvailable { get; set; }
    public string? EvidenceAvailable { get; set; }
    public string? EvidenceWritten { get; set; }
    public string? TripLogReconciled { get; set; }
    public string? UsedStandardMileageFirstYear { get; set; }
    public string? UsedStandardMileageEveryLeaseYear { get; set; }
    public string? FiveOrMoreVehiclesAtOnce { get; set; }
    public string? ClaimedDepreciationOrSection179 { get; set; }
    public string? ActualExpensesComplete { get; set; }
    public string? DepreciationStatus { get; set; }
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
    public string? Notes { get; set; }
    /// <summary>
    /// Recomputed on each read, so it always matches the three inputs; 12,000 business + 3,000
    /// commuting + 500 other miles gives 15,500.
    /// </summary>
    public decimal TotalMiles => BusinessMiles + CommutingMiles + OtherMiles;
    /// <summary>
    /// Adds ten of the eleven expense fields; PersonalPropertyTax is left out here and added only
    /// in the worksheet total below.
    /// </summary>
    public decimal Line9OperatingExpenseSubtotal =>
        FuelAndOil + Insurance + RepairsAndMaintenance + RegistrationAndLicenses +
        LeasePayments + GarageRent + Tires + ParkingAndTolls + VehicleLoanInterest + OtherActualExpenses;
    /// <summary>
    /// Example: fuel 1,200 and insurance 800 with all else zero give a subtotal of 2,000; adding
    /// 150 of property tax makes 2,150.
    /// </summary>
    public decimal ActualExpenseWorksheetTotal => Line9OperatingExpenseSubtotal + PersonalPropertyTax;
}
