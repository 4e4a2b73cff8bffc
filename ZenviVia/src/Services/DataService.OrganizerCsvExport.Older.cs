/*
 * Builds four Schedule C organizer exports for a tax year as CSV text held in memory: a dated
 * contractor payment list with a per-vendor dollar screen, a per-vendor contractor organizer, a
 * per-vehicle organizer, and a one-row home-office organizer. Each builder reads its records
 * through DataService loaders, writes a fixed header, then writes one line per record. Text values
 * pass through CsvEsc, and numbers are formatted with the invariant culture. Each result ends with
 * a blank line and '#' note lines, and the caller receives the whole file as a single string.
 */
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Data.Sqlite;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZenviVia.FinanceCore;
namespace ZenviVia.Services;

public partial class DataService
{
    // ---------- exports ----------
    private string BuildContractorsCsv(int year)
    {
        var sb = new StringBuilder();
        // The year filter parses the stored Date text, so rows whose Date does not parse are
        // dropped from both the detail list and the vendor summary. The list is materialized
        // because it is enumerated twice below.
        var payments = ReadBusinessContractorPaymentRows()
            .Where(r => DateTime.TryParse(r.GetValueOrDefault("Date"), out var d) && d.Year == year)
            .ToList();
        sb.AppendLine("Date,Vendor,Amount,Purpose,Notes");
        // Sorts by the Date text as stored, compared as strings rather than as parsed dates, and
        // writes that text unchanged. Amounts go through ParseMoney and invariant "0.00", so
        // 1234.5 is written as "1234.50" with a dot separator that cannot collide with the comma
        // delimiter.
        foreach (var p in payments.OrderBy(p => p.GetValueOrDefault("Date")))
            sb.Append(p.GetValueOrDefault("Date")).Append(',')
              .Append(CsvEsc(p.GetValueOrDefault("Vendor", ""))).Append(',')
              .Append(ParseMoney(p.GetValueOrDefault("Amount")).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(CsvEsc(p.GetValueOrDefault("Purpose", ""))).Append(',')
              .Append(CsvEsc(p.GetValueOrDefault("Notes", ""))).AppendLine();

        // The "may need a 1099-NEC" dollar screen per vendor.
        decimal threshold1099 = TaxYearTables.For(year).Reportable1099NecThreshold;
        // The blank line separates the second table, the vendor summary, from the payment rows in
        // the same file.
        sb.AppendLine();
        // The threshold in this header is formatted with "C0" under the current culture, unlike
        // the invariant numbers in the rows.
        sb.AppendLine($"Vendor,YtdPaid,PaymentCount,MayNeed1099NEC (paid >= {threshold1099:C0})");
        // Groups by trimmed vendor name, with null treated as empty. Blank names are left out of
        // the summary even though their payments appear in the detail list. Grouping is
        // case-sensitive, so "Acme" and "acme" are totalled separately. With a threshold of 600,
        // payments of 250 and 350 total 600.00 and get "Y", while a 599.99 total gets "N".
        foreach (var g in payments.GroupBy(p => (p.GetValueOrDefault("Vendor") ?? "").Trim())
                                  .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                                  .Select(g => new
                                  {
                                      Vendor = g.Key,
                                      Total = g.Sum(p => ParseMoney(p.GetValueOrDefault("Amount"))),
                                      Count = g.Count()
                                  })
                                  .OrderByDescending(v => v.Total))
            sb.Append(CsvEsc(g.Vendor)).Append(',')
              .Append(g.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(g.Count).Append(',')
              .Append(g.Total >= threshold1099 ? "Y" : "N").AppendLine();
        // Note lines start with '#' so a reader can tell them apart from data rows; the first one
        // names the year being exported.
        sb.AppendLine();
        sb.AppendLine($"# 'MayNeed1099NEC' flags vendors paid {threshold1099:C0}+ for services in {year}. This is a dollar-amount");
        sb.AppendLine("# screen ONLY. You generally do NOT issue a 1099-NEC to a corporation, or for amounts paid by");
        sb.AppendLine("# credit card / PayPal / other third-party network (the processor reports those on a 1099-K).");
        sb.AppendLine("# Confirm each vendor's entity type and payment method before issuing. Not tax advice.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per contractor review, in the order LoadScheduleCContractorReviews returns
    /// them. Payment totals and MeetsDollarScreen are taken from each review rather than recomputed
    /// here.
    /// </summary>
    private string BuildContractorOrganizerCsv(int year)
    {
        var sb = new StringBuilder();
        // There are 20 columns, and the values in the Join below must stay in exactly this order.
        // Some names differ from the properties they come from; for example, TINHandoffStatus is
        // filled from TinHandling and BackupWithholding from BackupWithholdingAmount.
        sb.AppendLine("Vendor,PaymentCount,YtdPaid,ReportingThreshold,MeetsDollarScreen,LegalName,BusinessName,AddressLine1,City,State,PostalCode,W9Status,TaxClassification,ExemptPayeeStatus,TINHandoffStatus,PaymentMethod,BackupWithholding,FilingRequirement,FilingStatus,Notes");
        foreach (var review in LoadScheduleCContractorReviews(year))
        {
            var organizer = review.Organizer;
            // Numeric fields are not passed through CsvEsc because invariant formatting such as
            // "0.00" produces no commas or quotes. Every text field is escaped.
            sb.AppendLine(string.Join(",",
                CsvEsc(review.VendorName),
                review.PaymentCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                review.YtdPaid.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                review.ReportingThreshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                review.MeetsDollarScreen ? "Y" : "N",
                CsvEsc(organizer.LegalName),
                CsvEsc(organizer.BusinessName),
                CsvEsc(organizer.AddressLine1),
                CsvEsc(organizer.City),
                CsvEsc(organizer.State),
                CsvEsc(organizer.PostalCode),
                CsvEsc(organizer.W9Status),
                CsvEsc(organizer.TaxClassification),
                CsvEsc(organizer.ExemptPayeeStatus),
                CsvEsc(organizer.TinHandling),
                CsvEsc(organizer.PaymentMethod),
                organizer.BackupWithholdingAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(organizer.FilingRequirement),
                CsvEsc(organizer.FilingStatus),
                CsvEsc(organizer.Notes)));
        }
        sb.AppendLine();
        // The note promises that the file holds no raw TINs, so any column added to this export
        // has to keep that statement true.
        sb.AppendLine("# TINHandoffStatus is a workflow status only. This file deliberately contains no raw taxpayer identification numbers.");
        sb.AppendLine("# The reporting threshold is a dollar screen, not a filing determination; classification, exemptions, payment channel, and backup withholding can change the result.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per vehicle from LoadScheduleCVehicles, with mileage in "0.0" and money in
    /// "0.00". The trip-log mileage is used only in the footer, for comparison against the
    /// organizer's own totals.
    /// </summary>
    private string BuildVehicleOrganizerCsv(int year)
    {
        var vehicles = LoadScheduleCVehicles(year);
        var trippedMiles = GetScheduleCLoggedBusinessMiles(year);
        // The loan-interest line and label depend only on the year, so they are looked up once and
        // the same two values are repeated on every vehicle row.
        var vehicleLoanDestination = ScheduleCLineCatalog.VehicleLoanInterestDestinationForYear(year);
        var sb = new StringBuilder();
        // The values written below must match this header's column order. Several headers differ
        // from their source properties: Line20aVehicleLeasePayments comes from LeasePayments, and
        // DepreciationOrLeaseCostHandoff comes from DepreciationStatus.
        sb.AppendLine("VehicleId,Description,PlacedInService,OwnedOrLeased,DeductionMethod,BusinessMiles,CommutingMiles,OtherMiles,TotalMiles,AvailableForPersonalUse,OtherVehicleAvailable,EvidenceAvailable,EvidenceWritten,TripLogReconciled,StandardMileageFirstBusinessYear,StandardMileageEntireLease,FiveOrMoreVehiclesAtOnce,PriorDepreciationOrSection179,ActualExpensesComplete,DepreciationOrLeaseCostHandoff,FuelAndOil,Insurance,RepairsAndMaintenance,RegistrationAndLicenses,Line20aVehicleLeasePayments,GarageRent,Tires,ParkingAndTolls,VehicleLoanInterestScheduleCLine,VehicleLoanInterestScheduleCLabel,VehicleLoanInterest,Line23PersonalPropertyTax,OtherActualExpenses,Line9OperatingExpenseSubtotal,ActualExpenseWorksheetTotal,Notes");
        // A missing placed-in-service date is written as an empty field. A present date is written
        // as yyyy-MM-dd, which needs no escaping.
        foreach (var vehicle in vehicles)
            sb.AppendLine(string.Join(",",
                CsvEsc(vehicle.Id),
                CsvEsc(vehicle.Description),
                vehicle.PlacedInServiceDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                CsvEsc(vehicle.OwnershipType),
                CsvEsc(vehicle.DeductionMethod),
                vehicle.BusinessMiles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.CommutingMiles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.OtherMiles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.TotalMiles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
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
                vehicle.FuelAndOil.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.Insurance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.RepairsAndMaintenance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.RegistrationAndLicenses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.LeasePayments.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.GarageRent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.Tires.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.ParkingAndTolls.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(vehicleLoanDestination.Line),
                CsvEsc(vehicleLoanDestination.Label),
                vehicle.VehicleLoanInterest.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.PersonalPropertyTax.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.OtherActualExpenses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.Line9OperatingExpenseSubtotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                vehicle.ActualExpenseWorksheetTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(vehicle.Notes)));
        // The footer puts the organizer's business-mile total next to the dated trip-log total so
        // the two can be reconciled; with no vehicles the organizer total is written as "0.0".
        sb.AppendLine();
        // These two note lines contain a comma, so a CSV reader sees each as two fields, for
        // example "# Organizer business miles" and "1234.5".
        sb.AppendLine($"# Organizer business miles,{vehicles.Sum(item => item.BusinessMiles).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($"# Dated trip-log business miles,{trippedMiles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}");
        // The three handoff notes explain why loan interest, lease payments and personal-property
        // tax appear as their own columns instead of inside Line9OperatingExpenseSubtotal.
        sb.AppendLine($"# Vehicle-loan interest is excluded from Line9OperatingExpenseSubtotal and handed off separately to Schedule C Line {vehicleLoanDestination.Line} ({vehicleLoanDestination.Label}).");
        sb.AppendLine("# Vehicle lease payments are excluded from Line9OperatingExpenseSubtotal and handed off separately to Schedule C Line 20a.");
        sb.AppendLine("# Business personal-property tax is excluded from Line9OperatingExpenseSubtotal and handed off separately to Schedule C Line 23.");
        // This draft caution is written only for tax year 2026; every other year gets no such
        // line.
        if (year == 2026) sb.AppendLine("# Based on the current IRS draft—reverify before filing.");
        sb.AppendLine("# Actual-expense amounts are supporting worksheet facts only; the preparer determines eligibility, business-use allocation, depreciation, and final Schedule C treatment.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a single data row that combines the app's HomeOfficeCalculation (method, square
    /// footage and annual expense summary) with the stored organizer facts for the year. The home
    /// argument is dereferenced directly, so the caller must supply one.
    /// </summary>
    private string BuildHomeOfficeOrganizerCsv(int year, HomeOfficeCalculation home)
    {
        var organizer = LoadScheduleCHomeOfficeOrganizer(year);
        var sb = new StringBuilder();
        // There are 37 columns, and the Join values below follow this order exactly. OwnedOrRented
        // is filled from HomeOwnership.
        sb.AppendLine("TaxYear,AppMethod,OfficeSqft,HomeSqft,AppAnnualExpenseSummary,RegularExclusiveUse,QualificationReason,MultipleHomes,OwnedOrRented,PersonalDeductionMethod,BusinessUseStartDate,DirectCasualtyLosses,DirectRealEstateTaxes,DirectInsurance,DirectRent,DirectRepairs,DirectUtilities,DirectOtherExpenses,DirectExpenseTotal,IndirectCasualtyLosses,IndirectMortgageInterest,IndirectRealEstateTaxes,IndirectInsurance,IndirectRent,IndirectRepairs,IndirectUtilities,IndirectOtherExpenses,IndirectExpenseTotal,PriorOperatingExpenseCarryover,PriorCasualtyAndDepreciationCarryover,HomeBasisOrFmv,LandBasisOrFmv,DepreciationRecordsStatus,ExpensesComplete,CarryoversReviewed,SummaryTotalReconciled,Notes");
        // Square footage uses "0.##", which drops trailing zeros, so 200 is written as "200" and
        // 150.5 as "150.5". The Direct and Indirect totals are copied from the organizer rather
        // than summed here, which is why the footer leaves final reconciliation to the preparer.
        sb.AppendLine(string.Join(",",
            year.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CsvEsc(home.Method),
            home.OfficeSqft.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            home.HomeSqft.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            home.AnnualHomeExpenses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            CsvEsc(organizer.RegularExclusiveUse),
            CsvEsc(organizer.QualificationReason),
            CsvEsc(organizer.MultipleHomes),
            CsvEsc(organizer.HomeOwnership),
            CsvEsc(organizer.PersonalDeductionMethod),
            organizer.BusinessUseStartDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            organizer.DirectCasualtyLosses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectRealEstateTaxes.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectInsurance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectRent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectRepairs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectUtilities.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectOtherExpenses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.DirectExpenseTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectCasualtyLosses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectMortgageInterest.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectRealEstateTaxes.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectInsurance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectRent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectRepairs.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectUtilities.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectOtherExpenses.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.IndirectExpenseTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.PriorOperatingExpenseCarryover.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.PriorCasualtyAndDepreciationCarryover.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.HomeBasisOrFmv.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            organizer.LandBasisOrFmv.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            CsvEsc(organizer.DepreciationRecordsStatus),
            CsvEsc(organizer.ExpensesComplete),
            CsvEsc(organizer.CarryoversReviewed),
            CsvEsc(organizer.SummaryTotalReconciled),
            CsvEsc(organizer.Notes)));
        // As in the other exports, a blank line and '#' notes follow the data, marking these
        // values as source facts for the preparer rather than a computed deduction.
        sb.AppendLine();
        sb.AppendLine("# Source facts only. The preparer determines eligibility, direct/indirect allocation, home depreciation, deduction limits, and the final Form 8829 / Schedule C Line 30 amount.");
        return sb.ToString();
    }
}
