/*
 * Formats already-computed deduction data into export documents: a plain-text home office
 * worksheet, a depreciation CSV, a mileage log, a contractor payment list with a per-vendor
 * 1099-NEC dollar screen, and a contractor organizer. The builders take report objects or read
 * rows through other DataService members. Apart from display figures such as a part-year square
 * footage and an unused amount, they compute no deductions. CSV numbers use invariant culture and
 * fixed decimals, and free text passes through CsvEsc, so a file's layout does not depend on the
 * machine's locale. The worksheet's "C2" currency figures follow the current culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    private static string BuildHomeOfficeText(int year, HomeOfficeCalculation home, ScheduleCReport sc)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Home Office Deduction Worksheet — {year}");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine();

        // Returns only the heading and a skip notice, so none of the figures below are read when
        // the home office is unset.
        if (!home.IsConfigured)
        {
            sb.AppendLine("Home office not configured. Skipping Line 30.");
            return sb.ToString();
        }

        sb.AppendLine($"Office square footage:          {home.OfficeSqft:0.#} sqft");
        // A zero or negative value prints as "(not provided)" instead of a misleading 0 sqft.
        sb.AppendLine($"Total home square footage:      {(home.HomeSqft > 0m ? $"{home.HomeSqft:0.#} sqft" : "(not provided)")}");
        sb.AppendLine($"Eligible-period home expenses:  {(home.AnnualHomeExpenses > 0m ? home.AnnualHomeExpenses.ToString("C2") : "(not provided)")}");
        sb.AppendLine("Expense scope:                  only indirect expenses incurred during eligible business use; exclude costs outside that period. Full-year eligible use may use the annual total.");
        sb.AppendLine($"Simplified qualifying months:   {home.UsedMonths} of 12 months (15+ days of qualified use; simplified method only)");
        // A null SettingsYear means the settings carry no year. A year other than the report year
        // means they were carried forward from that earlier year.
        sb.AppendLine(home.SettingsYear is { } sy
            ? $"Settings:                       saved for {sy}{(sy == year ? "" : " and carried forward")}"
            : "Settings:                       saved before per-year settings; they apply to every year without its own");
        sb.AppendLine();

        // Simplified method.
        sb.AppendLine("METHOD 1: SIMPLIFIED");
        // The 300 sqft cap is applied here for display only; the deduction printed below comes
        // from home.SimplifiedDeduction.
        sb.AppendLine($"  Office sqft (capped at 300):  {Math.Min(home.OfficeSqft, 300m):0.#}");
        if (home.IsPartYear)
        {
            // Shows the capped area scaled by qualifying months. For example, a 400 sqft office
            // used 9 months gives min(400, 300) × 9 / 12 = 225 sqft.
            sb.AppendLine($"  Monthly average (x {home.UsedMonths}/12):  {(Math.Min(home.OfficeSqft, 300m) * home.UsedMonths / 12m):0.##} sqft (Rev. Proc. 2013-13)");
        }
        // The rate is fixed text and is not read from home, so it must be kept in step with the
        // rate SimplifiedDeduction was computed with.
        sb.AppendLine("  IRS rate per sqft:            $5.00");
        sb.AppendLine($"  Deduction:                    {home.SimplifiedDeduction:C2}");
        sb.AppendLine();

        // Actual expense method.
        if (home.HomeSqft > 0m && home.AnnualHomeExpenses > 0m)
        {
            sb.AppendLine("METHOD 2: ACTUAL EXPENSE");
            sb.AppendLine($"  Office percentage:            {home.OfficePercentage:P2}");
            sb.AppendLine($"  × Eligible-period expenses:   {home.AnnualHomeExpenses:C2}");
            sb.AppendLine("  No simplified qualifying-month multiplier applies to these eligible-period expenses (IRS Pub. 587).");
            sb.AppendLine($"  Deduction:                    {home.ActualDeduction:C2}");
            sb.AppendLine();
        }

        sb.AppendLine($"METHOD USED:                    {home.ChosenMethodLabel}");
        sb.AppendLine($"DEDUCTION (Schedule C Line 30): {sc.HomeOfficeDeduction:C2}");

        if (sc.HomeOfficeDeduction < home.RecommendedDeduction)
        {
            var uncapped = home.RecommendedDeduction - sc.HomeOfficeDeduction;
            sb.AppendLine();
            sb.AppendLine($"NOTE: Deduction was capped at tentative profit ({sc.TentativeProfit:C2})");
            sb.AppendLine($"      to avoid creating a Schedule C loss. {uncapped:C2} could not be used this year.");
            // The method is judged by its label. Only labels beginning with "Simplified" (any
            // case) get the no-carryover wording, and every other label gets the Form 8829
            // carryover text.
            if (home.ChosenMethodLabel.StartsWith("Simplified", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("      Under the SIMPLIFIED method this excess is LOST — it does NOT carry over.");
            }
            else
            {
                sb.AppendLine("      Under the ACTUAL-expense method (Form 8829) this excess carries over to next year.");
            }
            sb.AppendLine("      Verify with your CPA.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per depreciation line, then summary rows that put their label in the Method
    /// column, the amount in CurrentYearDeduction and the note in Notes, leaving the other seven
    /// fields empty. The year parameter is not read.
    /// </summary>
    private static string BuildDepreciationCsv(int year, AssetDepreciationReport dep)
    {
        var sb = new StringBuilder();
        // The ten columns here must line up with the appends in the loop and with the comma counts
        // in the summary rows below.
        sb.AppendLine("AssetId,AcquiredDate,Description,Cost,Method,CurrentYearDeduction,AccumulatedDeprec,RemainingBasis,FullyDepreciated,Notes");
        foreach (var line in dep.Lines)
        {
            var a = line.Asset;
            sb.Append(a.AssetId).Append(',');
            sb.Append(a.AcquiredDate.ToString("yyyy-MM-dd")).Append(',');
            sb.Append(CsvEsc(a.Description)).Append(',');
            sb.Append(a.Cost.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEsc(a.Method)).Append(',');
            sb.Append(line.CurrentYearDeduction.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(line.AccumulatedThroughYear.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(line.RemainingBasis.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(line.FullyDepreciated ? "Y" : "N").Append(',');
            sb.Append(CsvEsc(line.ExplanationLine)).AppendLine();
        }
        // The gross total row is always written. Each Section 179, vehicle and 280F row after it
        // appears only when its amount is positive.
        sb.AppendLine($",,,,Total (gross),{dep.TotalDeduction.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Section 179 elected + MACRS");
        if (dep.Section179Carryforward > 0m)
        {
            sb.AppendLine($",,,,Section 179 carryforward,{dep.Section179Carryforward.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Income-limited — carries forward to a future year (Form 4562)");
        }
        if (dep.Section179DollarDisallowed > 0m)
        {
            sb.AppendLine($",,,,Section 179 over dollar cap,{dep.Section179DollarDisallowed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Not a Section 179 carryover — depreciate via MACRS instead");
        }
        if (dep.Section179VehicleCapExcess > 0m)
        {
            sb.AppendLine($",,,,Section 179 heavy-vehicle cap excess,{dep.Section179VehicleCapExcess.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Limited per IRC 179(b)(5) — remaining basis depreciates via MACRS/bonus; confirm GVWR + business-use % with your CPA");
        }
        if (dep.PassengerAutoPreparerBasis > 0m)
        {
            sb.AppendLine($",,,,Passenger auto basis for the preparer (Section 280F),{dep.PassengerAutoPreparerBasis.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Not expensed here — the Section 280F first-year limit governs and depends on the bonus election; your preparer sets the deduction");
        }
        if (dep.LowBusinessUseVehicleBasis > 0m)
        {
            sb.AppendLine($",,,,Vehicle basis at 50% or less business use (straight-line ADS),{dep.LowBusinessUseVehicleBasis.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Section 179 and accelerated MACRS disallowed (IRC 280F(b)(1)); your preparer computes the straight-line ADS deduction; passenger autos still have Section 280F dollar limits");
        }
        sb.AppendLine($",,,,Deductible this year,{dep.DeductibleThisYear.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},,,,Schedule C Line 13");
        return sb.ToString();
    }

    private string BuildMileageCsv(int year, ScheduleCReport sc)
    {
        var summary = GetStandardMileage(year);
        var sb = new StringBuilder();
        sb.AppendLine("Date,StartLocation,EndLocation,Purpose,Miles,Notes,RatePerMile,Deduction");
        foreach (var trip in summary.Trips)
        {
            sb.Append(trip.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEsc(trip.StartLocation)).Append(',');
            sb.Append(CsvEsc(trip.EndLocation)).Append(',');
            sb.Append(CsvEsc(trip.Purpose)).Append(',');
            sb.Append(trip.Miles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEsc(trip.Notes)).Append(',');
            sb.Append(trip.RatePerMile.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            // Each trip's deduction is rounded half away from zero for display. The total row uses
            // summary.Deduction, which is computed before rounding, so the rows can differ from it
            // by a few cents.
            sb.Append(Math.Round(trip.ExactDeduction, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
        }
        var scheduleReason = sc.StandardMileageIncluded
            ? "Included on Schedule C Line 9 because Tax Ready records the standard mileage method for every vehicle"
            : "Not included on Schedule C Line 9 because " + sc.StandardMileageLeftOutReason;
        // The totals rows place their labels in the Purpose column and their amounts under Miles
        // and Deduction, matching the eight header columns.
        sb.AppendLine($",,,Total miles,{summary.Miles.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)},,,");
        sb.AppendLine($",,,Standard mileage deduction,,{CsvEsc(scheduleReason + " — trip-date rates; total calculated before rounding")},,{summary.Deduction.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        return sb.ToString();
    }

    /// <summary>
    /// Lists the year's contractor payments, then a per-vendor summary with a 1099-NEC dollar flag,
    /// and ends with explanatory comment lines.
    /// </summary>
    private string BuildContractorsCsv(int year)
    {
        var sb = new StringBuilder();
        // A row whose Date is missing or fails DateTime.TryParse is dropped, so it appears in no
        // year's export.
        var rows = ReadBusinessContractorPaymentRows()
            .Where(r => DateTime.TryParse(r.GetValueOrDefault("Date"), out var d) && d.Year == year)
            .ToList();
        sb.AppendLine("Date,Vendor,Amount,Purpose,Notes");
        // Rows are ordered by their raw Date text compared ordinally. This matches chronological
        // order only for year-first text such as yyyy-MM-dd.
        foreach (var r in rows.OrderBy(p => p.GetValueOrDefault("Date"), StringComparer.Ordinal))
        {
            sb.Append(CsvEsc(r.GetValueOrDefault("Date"))).Append(',');
            sb.Append(CsvEsc(r.GetValueOrDefault("Vendor", ""))).Append(',');
            // Amount text is parsed through ParseMoney and rewritten with two invariant decimals,
            // so currency symbols or separators in the source do not reach the CSV.
            sb.Append(ParseMoney(r.GetValueOrDefault("Amount")).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEsc(r.GetValueOrDefault("Purpose", ""))).Append(',');
            sb.Append(CsvEsc(r.GetValueOrDefault("Notes", ""))).AppendLine();
        }

        // The threshold comes from the year's tax table and is used only in the header and notes.
        // The Y/N flag itself comes from MeetsDollarScreen as computed by
        // SummarizeContractorVendors.
        var threshold = TaxYearTables.For(year).Reportable1099NecThreshold;
        sb.AppendLine();
        sb.AppendLine($"Vendor,YtdPaid,PaymentCount,MayNeed1099NEC (paid >= {threshold:C0})");
        foreach (var vendor in SummarizeContractorVendors(year))
        {
            sb.Append(CsvEsc(vendor.Vendor)).Append(',');
            sb.Append(vendor.YtdPaid.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            sb.Append(vendor.PaymentCount).Append(',');
            sb.Append(vendor.MeetsDollarScreen ? "Y" : "N").AppendLine();
        }
        sb.AppendLine();
        sb.AppendLine($"# 'MayNeed1099NEC' flags vendors paid {threshold:C0}+ for services in {year}. This is a dollar-amount");
        sb.AppendLine("# screen ONLY. You generally do NOT issue a 1099-NEC to a corporation, or for amounts paid by");
        sb.AppendLine("# credit card / PayPal / other third-party network (the processor reports those on a 1099-K).");
        sb.AppendLine("# Confirm each vendor's entity type and payment method before issuing. Not tax advice.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one organizer row per contractor review for the year. Values are joined in the
    /// header's order, so the 20 header names and the 20 joined values must change together. The
    /// TINHandoffStatus column is filled from TinHandling.
    /// </summary>
    private string BuildContractorOrganizerCsv(int year)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Vendor,PaymentCount,YtdPaid,ReportingThreshold,MeetsDollarScreen,LegalName,BusinessName,AddressLine1,City,State,PostalCode,W9Status,TaxClassification,ExemptPayeeStatus,TINHandoffStatus,PaymentMethod,BackupWithholding,FilingRequirement,FilingStatus,Notes");
        foreach (var review in LoadScheduleCContractorReviews(year))
        {
            var o = review.Organizer;
            sb.AppendLine(string.Join(",",
                CsvEsc(review.VendorName),
                review.PaymentCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                review.YtdPaid.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                review.ReportingThreshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                review.MeetsDollarScreen ? "Y" : "N",
                CsvEsc(o.LegalName),
                CsvEsc(o.BusinessName),
                CsvEsc(o.AddressLine1),
                CsvEsc(o.City),
                CsvEsc(o.State),
                CsvEsc(o.PostalCode),
                CsvEsc(o.W9Status),
                CsvEsc(o.TaxClassification),
                CsvEsc(o.ExemptPayeeStatus),
                CsvEsc(o.TinHandling),
                CsvEsc(o.PaymentMethod),
                o.BackupWithholdingAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(o.FilingRequirement),
                CsvEsc(o.FilingStatus),
                CsvEsc(o.Notes)));
        }
        // Trailing notes are prefixed with "#" and follow a blank line, so they sit apart from the
        // data rows.
        sb.AppendLine();
        sb.AppendLine("# TINHandoffStatus is a workflow status only. This file deliberately contains no raw taxpayer identification numbers.");
        sb.AppendLine("# The reporting threshold is a dollar screen, not a filing determination; classification, exemptions, payment channel, and backup withholding can change the result.");
        return sb.ToString();
    }
}
