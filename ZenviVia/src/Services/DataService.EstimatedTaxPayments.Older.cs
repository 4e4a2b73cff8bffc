/*
 * Builds the comma-separated handoff files for a tax year: an asset organizer, a cost-of-goods
 * organizer, an accrual reconciliation, individual-return and sales-tax fact sheets, and a
 * quarterly estimated-tax summary. Each builder writes a header row, then data rows whose values
 * are positional and must stay in the header's order, then a blank line and a closing line
 * beginning with '#'. Numbers and dates are formatted with the invariant culture, so a comma
 * decimal separator can never split a cell. Estimated payments come from transactions.csv and are
 * matched by category IDs, which are resolved by name from categories.csv on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using Dapper;
using Microsoft.Data.Sqlite;
using QRCoder;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Writes one row per review returned by LoadScheduleCAssetReviews. Each row joins the recorded
    /// asset fields in the first eight columns with the organizer fields that follow them. With no
    /// reviews, the output is just the header and the closing note.
    /// </summary>
    private string BuildAssetOrganizerCsv(int year)
    {
        var sb = new StringBuilder();
        sb.AppendLine("AssetId,Description,AcquiredDate,RecordedCost,RecordedMethod,BusinessUsePct,VehicleClass,RecordedDisposedDate,PlacedInServiceDate,PropertyClass,DepreciationMethod,BonusTreatment,BeginningAdjustedBasis,PriorDepreciation,Section179Carryover,PriorAmountsReviewed,RecordsComplete,DispositionStatus,DispositionProceeds,DispositionExpenses,Notes");
        foreach (var review in LoadScheduleCAssetReviews(year))
        {
            var a = review.Asset;
            var o = review.Organizer;
            // Text goes through CsvEsc. Amounts use fixed 0.00, and business-use percentage uses
            // 0.###, so 50 prints as 50 and 66.6667 as 66.667. A null disposal or
            // placed-in-service date becomes an empty cell rather than a default date.
            sb.AppendLine(string.Join(",",
                a.AssetId.ToString(CultureInfo.InvariantCulture),
                CsvEsc(a.Description),
                a.AcquiredDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                a.Cost.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(a.Method),
                a.BusinessUsePct.ToString("0.###", CultureInfo.InvariantCulture),
                CsvEsc(a.VehicleClass),
                a.DisposedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                o.PlacedInServiceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                CsvEsc(o.PropertyClass),
                CsvEsc(o.DepreciationMethod),
                CsvEsc(o.BonusTreatment),
                o.BeginningAdjustedBasis.ToString("0.00", CultureInfo.InvariantCulture),
                o.PriorDepreciation.ToString("0.00", CultureInfo.InvariantCulture),
                o.Section179Carryover.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(o.PriorAmountsReviewed),
                CsvEsc(o.RecordsComplete),
                CsvEsc(o.DispositionStatus),
                o.DispositionProceeds.ToString("0.00", CultureInfo.InvariantCulture),
                o.DispositionExpenses.ToString("0.00", CultureInfo.InvariantCulture),
                CsvEsc(o.Notes)));
        }

        // The blank line and the '#' line come after every data row, so anything parsing this file
        // has to stop at the blank line or skip lines starting with '#'.
        sb.AppendLine();
        sb.AppendLine("# The recorded asset schedule remains BrimeMex's Line 13 source. This handoff supplies permanent-record facts for preparer confirmation, including bonus, ADS, passenger-auto limits, low business use, and Form 4797 recapture.");
        return sb.ToString();
    }

    /// <summary>
    /// Produces a single data row that puts the organizer's Part III figures beside the mapped
    /// line-4 total from the report. A mismatch therefore shows in the file rather than being
    /// resolved here.
    /// </summary>
    private string BuildCogsOrganizerCsv(int year, ScheduleCReport sc)
    {
        var organizer = LoadScheduleCCogsOrganizer(year);
        var sb = new StringBuilder();
        sb.AppendLine("TaxYear,InventoryMethod,ValuationMethod,ChangedMethod,Form3115Status,BeginningInventory,Purchases,PersonalUseWithdrawals,CostOfLabor,MaterialsAndSupplies,OtherCosts,EndingInventory,CalculatedCogs,MappedScheduleCLine4,Difference,PartIIIComplete,BooksLine4Reconciled,Notes");
        // Difference is CalculatedCogs minus the report's CostOfGoodsSold: 12500.00 against
        // 12000.00 gives 500.00, and a larger mapped total gives a negative value. Neither source
        // figure is changed.
        sb.AppendLine(string.Join(",",
            year.ToString(CultureInfo.InvariantCulture),
            CsvEsc(organizer.InventoryMethod),
            CsvEsc(organizer.ValuationMethod),
            CsvEsc(organizer.ChangedMethod),
            CsvEsc(organizer.Form3115Status),
            organizer.BeginningInventory.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.Purchases.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.PersonalUseWithdrawals.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.CostOfLabor.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.MaterialsAndSupplies.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.OtherCosts.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.EndingInventory.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.CalculatedCogs.ToString("0.00", CultureInfo.InvariantCulture),
            sc.CostOfGoodsSold.ToString("0.00", CultureInfo.InvariantCulture),
            (organizer.CalculatedCogs - sc.CostOfGoodsSold).ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(organizer.PartIIIComplete),
            CsvEsc(organizer.BooksLine4Reconciled),
            CsvEsc(organizer.Notes)));
        sb.AppendLine();
        sb.AppendLine("# MappedScheduleCLine4 is the canonical app total. CalculatedCogs is a Part III tie-out; a difference remains an owner-input blocker until the mapped ledger and source amounts agree.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the report's gross receipts and net profit unchanged, next to the organizer's
    /// adjustment amounts. No adjustment is added into those totals, so the two groups of columns
    /// must be read separately.
    /// </summary>
    private string BuildAccrualHandoffCsv(int year, ScheduleCReport sc, ScheduleCIdentity identity)
    {
        var organizer = LoadScheduleCAccrualOrganizer(year);
        var sb = new StringBuilder();
        sb.AppendLine("TaxYear,DeclaredAccountingMethod,CashBasisGrossReceipts,CashBasisNetProfit,ReconciliationStatus,ReceivablesAdjustment,PayablesAdjustment,InventoryAdjustment,OtherIncomeAdjustment,OtherExpenseAdjustment,Section481Adjustment,MethodChange,Form3115Status,Notes");
        // DeclaredAccountingMethod comes from the identity record, not from the accrual organizer.
        sb.AppendLine(string.Join(",",
            year.ToString(CultureInfo.InvariantCulture),
            CsvEsc(identity.AccountingMethod),
            sc.GrossReceipts.ToString("0.00", CultureInfo.InvariantCulture),
            sc.NetProfit.ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(organizer.ReconciliationStatus),
            organizer.ReceivablesAdjustment.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.PayablesAdjustment.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.InventoryAdjustment.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.OtherIncomeAdjustment.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.OtherExpenseAdjustment.ToString("0.00", CultureInfo.InvariantCulture),
            organizer.Section481Adjustment.ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(organizer.MethodChange),
            CsvEsc(organizer.Form3115Status),
            CsvEsc(organizer.Notes)));
        sb.AppendLine();
        sb.AppendLine("# BrimeMex's Schedule C totals remain cash-basis even when Line F is declared accrual. These adjustments are handoff facts only; the preparer produces and approves the filing totals.");
        return sb.ToString();
    }

    /// <summary>
    /// Static because it reads only the item passed in. Header names differ from property names;
    /// for example, OwnerW2SocialSecurityWages fills the Box 3 and 7 column. Matching is purely by
    /// position, so a new column needs its value inserted at the same index.
    /// </summary>
    private static string BuildReturnHandoffCsv(int year, ScheduleCReturnHandoff item)
    {
        var sb = new StringBuilder();
        sb.AppendLine("TaxYear,ScheduleCOwnerAttribution,HasW2Wages,ScheduleCOwnerW2Box3And7SocialSecurityWages,ReturnWideW2Box5MedicareWages,HasSelfEmployedHealthInsurance,HealthInsurancePremiums,EligibleForEmployerOrSpouseCoverage,HasMarketplaceForm1095A,HasOwnerRetirementContribution,OwnerRetirementPlanType,OwnerRetirementContribution,SstbStatus,HasPriorQbiLossCarryforward,PriorQbiLossCarryforward,HasOtherBusinessIncomeOrLoss,HasReportableCashPayments,ReportableCashReceiptAmount,ReportableCashTriggerDate,Form8300Status,Form8300FiledDate,Form8300CustomerStatementStatus,Notes");
        // Notes goes through CsvSpreadsheetSafe instead of CsvEsc, unlike the other text cells.
        // Unset trigger and filed dates become empty cells.
        sb.AppendLine(string.Join(",",
            year.ToString(CultureInfo.InvariantCulture),
            CsvEsc(item.ScheduleCOwnerAttribution),
            CsvEsc(item.HasW2Wages),
            item.OwnerW2SocialSecurityWages.ToString("0.00", CultureInfo.InvariantCulture),
            item.ReturnW2MedicareWages.ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(item.HasSelfEmployedHealthInsurance),
            item.SelfEmployedHealthInsurancePremiums.ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(item.EligibleForEmployerCoverage),
            CsvEsc(item.HasMarketplaceForm1095A),
            CsvEsc(item.HasOwnerRetirementContribution),
            CsvEsc(item.OwnerRetirementPlanType),
            item.OwnerRetirementContribution.ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(item.SstbStatus),
            CsvEsc(item.HasPriorQbiLossCarryforward),
            item.PriorQbiLossCarryforward.ToString("0.00", CultureInfo.InvariantCulture),
            CsvEsc(item.HasOtherBusinessIncome),
            CsvEsc(item.HasReportableCashPayments),
            item.ReportableCashReceiptAmount.ToString("0.00", CultureInfo.InvariantCulture),
            item.ReportableCashTriggerDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            CsvEsc(item.Form8300Status),
            item.Form8300FiledDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            CsvEsc(item.Form8300CustomerStatementStatus),
            CsvSpreadsheetSafe(item.Notes)));
        sb.AppendLine();
        sb.AppendLine("# These are individual-return handoff facts, not Schedule C deductions or filing calculations. The preparer coordinates Schedule SE/Form 8959, Form 7206/Form 8962, owner retirement, QBI, other activities, and Form 8300.");
        return sb.ToString();
    }

    /// <summary>
    /// Uses the same handoff item as the return sheet. YearEndPayable is written as stored and is
    /// not recomputed from the opening, collected, remitted and refunded amounts.
    /// </summary>
    private static string BuildSalesTaxHandoffCsv(int year, ScheduleCReturnHandoff item)
    {
        var sb = new StringBuilder();
        sb.AppendLine("TaxYear,HasSalesTaxObligation,Jurisdictions,RecordsReconciled,IncludedInMappedGrossReceipts,OpeningPayable,Collected,Remitted,RefundedToCustomers,YearEndPayable,Notes");
        // Jurisdictions and Notes, the free-text cells, go through CsvSpreadsheetSafe; the other
        // text cells use CsvEsc.
        sb.AppendLine(string.Join(",",
            year.ToString(CultureInfo.InvariantCulture),
            CsvEsc(item.HasSalesTaxObligation),
            CsvSpreadsheetSafe(item.SalesTaxJurisdictions),
            CsvEsc(item.SalesTaxRecordsReconciled),
            CsvEsc(item.SalesTaxIncludedInReceipts),
            item.SalesTaxOpeningPayable.ToString("0.00", CultureInfo.InvariantCulture),
            item.SalesTaxCollected.ToString("0.00", CultureInfo.InvariantCulture),
            item.SalesTaxRemitted.ToString("0.00", CultureInfo.InvariantCulture),
            item.SalesTaxRefundedToCustomers.ToString("0.00", CultureInfo.InvariantCulture),
            item.SalesTaxYearEndPayable.ToString("0.00", CultureInfo.InvariantCulture),
            CsvSpreadsheetSafe(item.Notes)));
        sb.AppendLine();
        sb.AppendLine("# Source totals only. BrimeMex does not determine nexus, taxable sales, filing frequency, or the final liability. Buyer-imposed sales tax collected and remitted generally should not be included in gross receipts or deducted as an expense.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per quarter bucket, then two total rows. Each row keeps the five-column shape
    /// by leaving cells empty, which puts the federal total under FederalPaid and the state total
    /// under StatePaid.
    /// </summary>
    private string BuildQuarterlyTaxesCsv(int year)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Quarter,DueDate,FederalPaid,StatePaid,Notes");
        // Payments are fetched once and reused for both the buckets and the totals, so both read
        // the same pass over transactions.csv.
        var payments = GetEstimatedTaxPayments(year);
        foreach (var (label, dueDate, paid, state) in BucketEstimatedTaxByQuarter(year, payments))
            sb.AppendLine(FormattableString.Invariant($"{label},{dueDate:yyyy-MM-dd},{paid:0.00},{state:0.00},"));
        sb.AppendLine();
        // Totals are summed from the full payment list, not from the quarter rows above.
        sb.AppendLine(FormattableString.Invariant($"Total federal,,{payments.Where(p => p.isFederal).Sum(p => p.amount):0.00},,"));
        sb.AppendLine(FormattableString.Invariant($"Total state,,,{payments.Where(p => !p.isFederal).Sum(p => p.amount):0.00},"));
        return sb.ToString();
    }

    /// <summary>
    /// Returns an empty string for any category that is missing or has no CategoryId, and callers
    /// test for that empty value.
    /// </summary>
    private (string federalId, string stateId) ResolveEstimatedTaxCategoryIds(bool strictFederalEstimated = false)
    {
        var allCategories = ReadCsv("categories.csv");
        // When strictFederalEstimated is false, a category named "Taxes:Federal Tax" is also
        // accepted, but only when no estimated-payment category exists, wherever either stands in
        // the file. Name matching ignores case.
        var federalCat = allCategories.FirstOrDefault(c =>
            string.Equals(c.GetValueOrDefault("Name"), "Taxes:Federal Estimated Tax Payment", StringComparison.OrdinalIgnoreCase)) ??
            allCategories.FirstOrDefault(c => (!strictFederalEstimated && string.Equals(c.GetValueOrDefault("Name"), "Taxes:Federal Tax", StringComparison.OrdinalIgnoreCase)));
        var federalCatId = federalCat?.GetValueOrDefault("CategoryId") ?? "";
        // The state lookup has no fallback name and ignores strictFederalEstimated.
        var stateCat = allCategories.FirstOrDefault(c => string.Equals(c.GetValueOrDefault("Name"), "Taxes & Licenses:State Estimated Tax Payment", StringComparison.OrdinalIgnoreCase));
        var stateCatId = stateCat?.GetValueOrDefault("CategoryId") ?? "";
        return (federalCatId, stateCatId);
    }

    /// <summary>
    /// Collects federal and state estimated payments for a tax year from transactions.csv and tags
    /// each with isFederal. Transactions in any other category are dropped.
    /// </summary>
    private List<(DateTime date, decimal amount, bool isFederal)> GetEstimatedTaxPayments(int year, bool strictFederalEstimated = false)
    {
        var (federalCatId, stateCatId) = ResolveEstimatedTaxCategoryIds(strictFederalEstimated);
        var results = new List<(DateTime date, decimal amount, bool isFederal)>();
        // With neither category found, returns an empty list without reading transactions.
        if (string.IsNullOrEmpty(federalCatId) && string.IsNullOrEmpty(stateCatId))
            return results;

        // The window runs from just after the fourth deadline computed for year - 1, up to and
        // including the fourth deadline for year. A payment dated on the prior year's fourth
        // deadline counts toward that prior year; one dated a day later counts here.
        var priorDec31 = GetQuarterlyEstimatedTaxDeadlines(year - 1)[3].dueDate;
        var thisDec31 = GetQuarterlyEstimatedTaxDeadlines(year)[3].dueDate;

        var txns = ReadCsv("transactions.csv");
        foreach (var t in txns)
        {
            // Rows whose Date does not parse are skipped. TryParse reads dates in the current
            // culture's format.
            if (!DateTime.TryParse(t.GetValueOrDefault("Date"), out var date)) continue;
            if (date.Date <= priorDec31.Date || date.Date > thisDec31.Date) continue;

            var catId = t.GetValueOrDefault("CategoryId", "");
            // The sign is discarded, so an amount stored as -250.00 is recorded as 250.00. Zero
            // amounts are skipped.
            var amount = Math.Abs(ParseMoney(t.GetValueOrDefault("Amount")));
            if (amount == 0) continue;

            // The IsNullOrEmpty guards keep a missing category ID from matching transactions whose
            // CategoryId is empty. The federal test runs first, so a transaction lands in at most
            // one bucket.
            if (!string.IsNullOrEmpty(federalCatId) && catId == federalCatId)
                results.Add((date, amount, true));
            else if (!string.IsNullOrEmpty(stateCatId) && catId == stateCatId)
                results.Add((date, amount, false));
        }
        return results;
    }

    /// <summary>
    /// Adds federal and state payments into one total, using the non-strict federal lookup.
    /// </summary>
    public decimal SumEstimatedTaxPayments(int year) => GetEstimatedTaxPayments(year).Sum(p => p.amount);
}
