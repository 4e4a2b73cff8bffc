/*
 * Builds the CSV text for four Schedule C organizer handoffs for one tax year: vehicles, home
 * office, assets and cost of goods sold. Each builder writes a header row, then the data rows,
 * then a blank line and '#'-prefixed notes. Vehicles and assets get one row per loaded record.
 * Home office and COGS always get exactly one row, mixing organizer facts with a calculation or
 * report passed in by the caller. Numbers and dates use the invariant culture so the decimal
 * separator is always '.', while text fields pass through CsvEsc. Each builder only returns a
 * string and writes nothing itself.
 */
using System.Linq;
using System.Text;
using System.Globalization;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Loads the year's vehicles and the dated trip-log mileage total, and looks up the
        /// vehicle-loan interest destination once. That same Line and Label are repeated in every
        /// row and reused in the footnote, so all rows for a year point interest at one Schedule C
        /// line.
        /// </summary>
        private string BuildVehicleOrganizerCsv(int year)
        {
            var vehicles = LoadScheduleCVehicles(year);
            var loggedMiles = GetScheduleCLoggedBusinessMiles(year);
            var interestDestination = ScheduleCLineCatalog.VehicleLoanInterestDestinationForYear(year);
            var sb = new StringBuilder();
            // Fields are positional, 36 in the header and 36 in each row, and some header names
            // differ from the property names (OwnedOrLeased is OwnershipType,
            // Line20aVehicleLeasePayments is LeasePayments). Any added or removed column must
            // change the header and the Join at the same position.
            sb.AppendLine("VehicleId,Description,PlacedInService,OwnedOrLeased,DeductionMethod,BusinessMiles,CommutingMiles,OtherMiles,TotalMiles,AvailableForPersonalUse,OtherVehicleAvailable,EvidenceAvailable,EvidenceWritten,TripLogReconciled,StandardMileageFirstBusinessYear,StandardMileageEntireLease,FiveOrMoreVehiclesAtOnce,PriorDepreciationOrSection179,ActualExpensesComplete,DepreciationOrLeaseCostHandoff,FuelAndOil,Insurance,RepairsAndMaintenance,RegistrationAndLicenses,Line20aVehicleLeasePayments,GarageRent,Tires,ParkingAndTolls,VehicleLoanInterestScheduleCLine,VehicleLoanInterestScheduleCLabel,VehicleLoanInterest,Line23PersonalPropertyTax,OtherActualExpenses,Line9OperatingExpenseSubtotal,ActualExpenseWorksheetTotal,Notes");
            foreach (var vehicle in vehicles)
            {
                // Miles use one decimal and money uses two, for example 1234.56 miles becomes
                // "1234.6" and 89.5 dollars becomes "89.50". A null PlacedInServiceDate yields an
                // empty field rather than a date.
                sb.AppendLine(string.Join(",",
                    CsvEsc(vehicle.Id),
                    CsvEsc(vehicle.Description),
                    vehicle.PlacedInServiceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    CsvEsc(vehicle.OwnershipType),
                    CsvEsc(vehicle.DeductionMethod),
                    vehicle.BusinessMiles.ToString("0.0", CultureInfo.InvariantCulture),
                    vehicle.CommutingMiles.ToString("0.0", CultureInfo.InvariantCulture),
                    vehicle.OtherMiles.ToString("0.0", CultureInfo.InvariantCulture),
                    vehicle.TotalMiles.ToString("0.0", CultureInfo.InvariantCulture),
                    CsvEsc(vehicle.AvailableForPersonalUse),
                    CsvEsc(vehicle.OtherVehicleAvailable),
                    CsvEsc(vehicle.EvidenceAvailable),
                    CsvEsc(vehicle.EvidenceWritten),
                    CsvEsc(vehicle.TripLogReconciled),
                    CsvEsc(vehicle.UsedStandardMileageFirstYear),
                    CsvEsc(vehicle.UsedStandardMileageEveryLeaseYear),
                    CsvEsc(vehicle.FiveOrMoreVehiclesAtOnce),
                    CsvEsc(vehicle.ClaimedDepreciationOrSection179),
                    CsvEsc(vehicle.ActualExpensesComplete),
                    CsvEsc(vehicle.DepreciationStatus),
                    vehicle.FuelAndOil.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.Insurance.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.RepairsAndMaintenance.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.RegistrationAndLicenses.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.LeasePayments.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.GarageRent.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.Tires.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.ParkingAndTolls.ToString("0.00", CultureInfo.InvariantCulture),
                    CsvEsc(interestDestination.Line),
                    CsvEsc(interestDestination.Label),
                    vehicle.VehicleLoanInterest.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.PersonalPropertyTax.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.OtherActualExpenses.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.Line9OperatingExpenseSubtotal.ToString("0.00", CultureInfo.InvariantCulture),
                    vehicle.ActualExpenseWorksheetTotal.ToString("0.00", CultureInfo.InvariantCulture),
                    CsvEsc(vehicle.Notes)));
            }
            // The blank line separates the data rows from the footnotes, and every footnote line
            // starts with '#'.
            sb.AppendLine();
            // Sums organizer business miles across all vehicles, for example 1200.0 and 350.5 give
            // "1550.5", or 0.0 when there are no vehicles. It is printed beside the trip-log
            // figure for comparison only; no equality check is made here.
            sb.AppendLine($"# Organizer business miles,{vehicles.Sum(item => item.BusinessMiles).ToString("0.0", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"# Dated trip-log business miles,{loggedMiles.ToString("0.0", CultureInfo.InvariantCulture)}");
            // The interest line and label come from the same per-year lookup used in the rows, so
            // the note and the columns cannot disagree.
            sb.AppendLine($"# Vehicle-loan interest is excluded from Line9OperatingExpenseSubtotal and handed off separately to Schedule C Line {interestDestination.Line} ({interestDestination.Label}).");
            sb.AppendLine("# Vehicle lease payments are excluded from Line9OperatingExpenseSubtotal and handed off separately to Schedule C Line 20a.");
            sb.AppendLine("# Business personal-property tax is excluded from Line9OperatingExpenseSubtotal and handed off separately to Schedule C Line 23.");
            // Only the year 2026 adds this caveat line; every other year omits it.
            if (year == 2026) sb.AppendLine("# Based on the current IRS draft—reverify before filing.");
            sb.AppendLine("# Actual-expense amounts are supporting worksheet facts only; the preparer determines eligibility, business-use allocation, depreciation, and final Schedule C treatment.");
            return sb.ToString();
        }

        /// <summary>
        /// The caller's HomeOfficeCalculation supplies the app's method, square footage and annual
        /// expense figure. The loaded organizer supplies the qualification answers and the expense
        /// breakdown. The row always has 37 fields in header order.
        /// </summary>
        private string BuildHomeOfficeOrganizerCsv(int year, Core.HomeOfficeCalculation home)
        {
            var organizer = LoadScheduleCHomeOfficeOrganizer(year);
            var sb = new StringBuilder();
            sb.AppendLine("TaxYear,AppMethod,OfficeSqft,HomeSqft,AppAnnualExpenseSummary,RegularExclusiveUse,QualificationReason,MultipleHomes,OwnedOrRented,PersonalDeductionMethod,BusinessUseStartDate,DirectCasualtyLosses,DirectRealEstateTaxes,DirectInsurance,DirectRent,DirectRepairs,DirectUtilities,DirectOtherExpenses,DirectExpenseTotal,IndirectCasualtyLosses,IndirectMortgageInterest,IndirectRealEstateTaxes,IndirectInsurance,IndirectRent,IndirectRepairs,IndirectUtilities,IndirectOtherExpenses,IndirectExpenseTotal,PriorOperatingExpenseCarryover,PriorCasualtyAndDepreciationCarryover,HomeBasisOrFmv,LandBasisOrFmv,DepreciationRecordsStatus,ExpensesComplete,CarryoversReviewed,SummaryTotalReconciled,Notes");
            // Square footage uses "0.##", so 200 prints as "200" and 150.5 as "150.5", while money
            // keeps two decimals. DirectExpenseTotal and IndirectExpenseTotal are read from the
            // organizer, not summed here, so they may not equal the listed parts. A null
            // BusinessUseStartDate becomes an empty field.
            sb.AppendLine(string.Join(",",
                year.ToString(CultureInfo.InvariantCulture), CsvEsc(home.Method), home.OfficeSqft.ToString("0.##", CultureInfo.InvariantCulture), home.HomeSqft.ToString("0.##", CultureInfo.InvariantCulture), home.AnnualHomeExpenses.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(organizer.RegularExclusiveUse), CsvEsc(organizer.QualificationReason), CsvEsc(organizer.MultipleHomes), CsvEsc(organizer.HomeOwnership), CsvEsc(organizer.PersonalDeductionMethod),
                organizer.BusinessUseStartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                organizer.DirectCasualtyLosses.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectRealEstateTaxes.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectInsurance.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectRent.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectRepairs.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectUtilities.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectOtherExpenses.ToString("0.00", CultureInfo.InvariantCulture), organizer.DirectExpenseTotal.ToString("0.00", CultureInfo.InvariantCulture),
                organizer.IndirectCasualtyLosses.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectMortgageInterest.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectRealEstateTaxes.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectInsurance.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectRent.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectRepairs.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectUtilities.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectOtherExpenses.ToString("0.00", CultureInfo.InvariantCulture), organizer.IndirectExpenseTotal.ToString("0.00", CultureInfo.InvariantCulture),
                organizer.PriorOperatingExpenseCarryover.ToString("0.00", CultureInfo.InvariantCulture), organizer.PriorCasualtyAndDepreciationCarryover.ToString("0.00", CultureInfo.InvariantCulture), organizer.HomeBasisOrFmv.ToString("0.00", CultureInfo.InvariantCulture), organizer.LandBasisOrFmv.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(organizer.DepreciationRecordsStatus), CsvEsc(organizer.ExpensesComplete), CsvEsc(organizer.CarryoversReviewed), CsvEsc(organizer.SummaryTotalReconciled), CsvEsc(organizer.Notes)));
            // A blank line precedes the single footnote, which states that the row holds source
            // facts only and leaves the final amounts to the preparer.
            sb.AppendLine();
            sb.AppendLine("# Source facts only. The preparer determines eligibility, direct/indirect allocation, home depreciation, deduction limits, and the final Form 8829 / Schedule C Line 30 amount.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one row per review returned for the year; with no reviews the output is just the
        /// header and the footnote. In each row the first eight columns come from the recorded
        /// asset and the remaining thirteen come from the review's organizer facts.
        /// </summary>
        private string BuildAssetOrganizerCsv(int year)
        {
            var sb = new StringBuilder();
            sb.AppendLine("AssetId,Description,AcquiredDate,RecordedCost,RecordedMethod,BusinessUsePct,VehicleClass,RecordedDisposedDate,PlacedInServiceDate,PropertyClass,DepreciationMethod,BonusTreatment,BeginningAdjustedBasis,PriorDepreciation,Section179Carryover,PriorAmountsReviewed,RecordsComplete,DispositionStatus,DispositionProceeds,DispositionExpenses,Notes");
            foreach (var review in LoadScheduleCAssetReviews(year))
            {
                var asset = review.Asset;
                var organizer = review.Organizer;
                // AcquiredDate is always written, while a null DisposedDate or PlacedInServiceDate
                // becomes an empty field. BusinessUsePct uses "0.###", so 0.12345 prints as
                // "0.123" and 1 prints as "1".
                sb.AppendLine(string.Join(",",
                    asset.AssetId.ToString(CultureInfo.InvariantCulture), CsvEsc(asset.Description), asset.AcquiredDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    asset.Cost.ToString("0.00", CultureInfo.InvariantCulture), CsvEsc(asset.Method), asset.BusinessUsePct.ToString("0.###", CultureInfo.InvariantCulture),
                    CsvEsc(asset.VehicleClass), asset.DisposedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    organizer.PlacedInServiceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    CsvEsc(organizer.PropertyClass), CsvEsc(organizer.DepreciationMethod), CsvEsc(organizer.BonusTreatment),
                    organizer.BeginningAdjustedBasis.ToString("0.00", CultureInfo.InvariantCulture), organizer.PriorDepreciation.ToString("0.00", CultureInfo.InvariantCulture), organizer.Section179Carryover.ToString("0.00", CultureInfo.InvariantCulture),
                    CsvEsc(organizer.PriorAmountsReviewed), CsvEsc(organizer.RecordsComplete), CsvEsc(organizer.DispositionStatus),
                    organizer.DispositionProceeds.ToString("0.00", CultureInfo.InvariantCulture), organizer.DispositionExpenses.ToString("0.00", CultureInfo.InvariantCulture), CsvEsc(organizer.Notes)));
            }
            sb.AppendLine();
            sb.AppendLine("# The recorded asset schedule remains BrimeMex's Line 13 source. This handoff supplies permanent-record facts for preparer confirmation, including bonus, ADS, passenger-auto limits, low business use, and Form 4797 recapture.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one row that sets the organizer's Part III figures beside the report's
        /// CostOfGoodsSold, which is exported as MappedScheduleCLine4.
        /// </summary>
        private string BuildCogsOrganizerCsv(int year, Core.ScheduleCReport sc)
        {
            var organizer = LoadScheduleCCogsOrganizer(year);
            var sb = new StringBuilder();
            sb.AppendLine("TaxYear,InventoryMethod,ValuationMethod,ChangedMethod,Form3115Status,BeginningInventory,Purchases,PersonalUseWithdrawals,CostOfLabor,MaterialsAndSupplies,OtherCosts,EndingInventory,CalculatedCogs,MappedScheduleCLine4,Difference,PartIIIComplete,BooksLine4Reconciled,Notes");
            // Difference is computed here as CalculatedCogs minus the mapped amount and is not
            // stored. For example, 5200.00 against 5000.00 gives "200.00", and 4800.00 against
            // 5000.00 gives "-200.00". A zero difference prints "0.00".
            sb.AppendLine(string.Join(",",
                year.ToString(CultureInfo.InvariantCulture), CsvEsc(organizer.InventoryMethod), CsvEsc(organizer.ValuationMethod), CsvEsc(organizer.ChangedMethod), CsvEsc(organizer.Form3115Status),
                organizer.BeginningInventory.ToString("0.00", CultureInfo.InvariantCulture), organizer.Purchases.ToString("0.00", CultureInfo.InvariantCulture), organizer.PersonalUseWithdrawals.ToString("0.00", CultureInfo.InvariantCulture), organizer.CostOfLabor.ToString("0.00", CultureInfo.InvariantCulture), organizer.MaterialsAndSupplies.ToString("0.00", CultureInfo.InvariantCulture), organizer.OtherCosts.ToString("0.00", CultureInfo.InvariantCulture), organizer.EndingInventory.ToString("0.00", CultureInfo.InvariantCulture), organizer.CalculatedCogs.ToString("0.00", CultureInfo.InvariantCulture), sc.CostOfGoodsSold.ToString("0.00", CultureInfo.InvariantCulture), (organizer.CalculatedCogs - sc.CostOfGoodsSold).ToString("0.00", CultureInfo.InvariantCulture), CsvEsc(organizer.PartIIIComplete), CsvEsc(organizer.BooksLine4Reconciled), CsvEsc(organizer.Notes)));
            // The footnote marks the mapped ledger total as the authoritative figure and treats
            // any nonzero Difference as something the owner must resolve.
            sb.AppendLine();
            sb.AppendLine("# MappedScheduleCLine4 is the canonical app total. CalculatedCogs is a Part III tie-out; a difference remains an owner-input blocker until the mapped ledger and source amounts agree.");
            return sb.ToString();
        }
    }
}
