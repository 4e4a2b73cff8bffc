/*
 * Builds the per-year CSV handoff texts (accrual adjustments, individual-return facts, sales tax,
 * quarterly estimated taxes) and decides which tax year each estimated-tax payment belongs to.
 * Each handoff builder writes one header row, one data row, a blank line and a "#" note, with
 * amounts formatted invariantly to two decimals and text passed through CsvEsc. Estimated payments
 * take this path: ResolveEstimatedTaxCategoryIds finds the category ids and
 * ReadEstimatedTaxPaymentYearAnswers loads stored year answers.
 * AttributeEstimatedTaxPaymentsToTaxYears then reads transactions.csv and assigns every payment
 * and credit a year per jurisdiction, GetEstimatedTaxPayments keeps one year, and
 * BuildQuarterlyTaxesCsv buckets that year by quarter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Core;

namespace ZenviVia.Services
{
    public partial class DataService
    {
        /// <summary>
        /// Writes the cash-basis gross receipts and net profit from sc beside the stored organizer
        /// adjustments for the year; nothing is added to or recomputed from the cash totals, each
        /// adjustment is written as stored.
        /// </summary>
        private string BuildAccrualHandoffCsv(int year, ScheduleCReport sc, ScheduleCIdentity identity)
        {
            var item = LoadScheduleCAccrualOrganizer(year);
            var sb = new System.Text.StringBuilder();
            // Fourteen columns; the values in the Join below must keep exactly this order.
            sb.AppendLine("TaxYear,DeclaredAccountingMethod,CashBasisGrossReceipts,CashBasisNetProfit,ReconciliationStatus,ReceivablesAdjustment,PayablesAdjustment,InventoryAdjustment,OtherIncomeAdjustment,OtherExpenseAdjustment,Section481Adjustment,MethodChange,Form3115Status,Notes");
            // Amounts use "0.00" with the invariant culture, so 1234.5 becomes "1234.50" with a
            // period and no thousands separator, which is why numbers skip CsvEsc while text
            // fields go through it.
            sb.AppendLine(string.Join(",",
                year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(identity.AccountingMethod),
                sc.GrossReceipts.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                sc.NetProfit.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.ReconciliationStatus),
                item.ReceivablesAdjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.PayablesAdjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.InventoryAdjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.OtherIncomeAdjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.OtherExpenseAdjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.Section481Adjustment.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.MethodChange),
                CsvEsc(item.Form3115Status),
                CsvEsc(item.Notes)));
            // The blank line ends the data block before the trailing "#" note row.
            sb.AppendLine();
            sb.AppendLine("# BrimeMex's Schedule C totals remain cash-basis even when Line F is declared accrual. These adjustments are handoff facts only; the preparer produces and approves the filing totals.");

            return sb.ToString();
        }

        /// <summary>
        /// Static: every value comes from the handoff record, so no stored files are read here.
        /// </summary>
        private static string BuildReturnHandoffCsv(int year, ScheduleCReturnHandoff item)
        {
            var sb = new System.Text.StringBuilder();
            // Twenty-three columns, in the same order as the values below; some header names
            // differ from the property names feeding them.
            sb.AppendLine("TaxYear,ScheduleCOwnerAttribution,HasW2Wages,ScheduleCOwnerW2Box3And7SocialSecurityWages,ReturnWideW2Box5MedicareWages,HasSelfEmployedHealthInsurance,HealthInsurancePremiums,EligibleForEmployerOrSpouseCoverage,HasMarketplaceForm1095A,HasOwnerRetirementContribution,OwnerRetirementPlanType,OwnerRetirementContribution,SstbStatus,HasPriorQbiLossCarryforward,PriorQbiLossCarryforward,HasOtherBusinessIncomeOrLoss,HasReportableCashPayments,ReportableCashReceiptAmount,ReportableCashTriggerDate,Form8300Status,Form8300FiledDate,Form8300CustomerStatementStatus,Notes");
            // Yes/no answers such as HasW2Wages are text and are escaped like other strings; only
            // the money fields are formatted as numbers.
            sb.AppendLine(string.Join(",",
                year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.ScheduleCOwnerAttribution),
                CsvEsc(item.HasW2Wages),
                item.OwnerW2SocialSecurityWages.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.ReturnW2MedicareWages.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.HasSelfEmployedHealthInsurance),
                item.SelfEmployedHealthInsurancePremiums.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.EligibleForEmployerCoverage),
                CsvEsc(item.HasMarketplaceForm1095A),
                CsvEsc(item.HasOwnerRetirementContribution),
                CsvEsc(item.OwnerRetirementPlanType),
                item.OwnerRetirementContribution.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.SstbStatus),
                CsvEsc(item.HasPriorQbiLossCarryforward),
                item.PriorQbiLossCarryforward.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.HasOtherBusinessIncome),
                CsvEsc(item.HasReportableCashPayments),
                item.ReportableCashReceiptAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                (item.ReportableCashTriggerDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? ""),
                CsvEsc(item.Form8300Status),
                (item.Form8300FiledDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? ""),
                CsvEsc(item.Form8300CustomerStatementStatus),
                CsvEsc(item.Notes)));
            sb.AppendLine();
            sb.AppendLine("# These are individual-return handoff facts, not Schedule C deductions or filing calculations. The preparer coordinates Schedule SE/Form 8959, Form 7206/Form 8962, owner retirement, QBI, other activities, and Form 8300.");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same handoff record as the return handoff, so the same Notes text appears in
        /// both files.
        /// </summary>
        private static string BuildSalesTaxHandoffCsv(int year, ScheduleCReturnHandoff item)
        {
            var sb = new System.Text.StringBuilder();
            // Eleven columns, matched one for one by the values below.
            sb.AppendLine("TaxYear,HasSalesTaxObligation,Jurisdictions,RecordsReconciled,IncludedInMappedGrossReceipts,OpeningPayable,Collected,Remitted,RefundedToCustomers,YearEndPayable,Notes");
            sb.AppendLine(string.Join(",",
                year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.HasSalesTaxObligation),
                CsvEsc(item.SalesTaxJurisdictions),
                CsvEsc(item.SalesTaxRecordsReconciled),
                CsvEsc(item.SalesTaxIncludedInReceipts),
                item.SalesTaxOpeningPayable.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.SalesTaxCollected.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.SalesTaxRemitted.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.SalesTaxRefundedToCustomers.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                item.SalesTaxYearEndPayable.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CsvEsc(item.Notes)));
            sb.AppendLine();
            sb.AppendLine("# Source totals only. BrimeMex does not determine nexus, taxable sales, filing frequency, or the final liability. Buyer-imposed sales tax collected and remitted generally should not be included in gross receipts or deducted as an expense.");
            return sb.ToString();
        }


        /// <summary>
        /// Uses the non-strict category lookup, so when the estimated-payment category is missing,
        /// payments in the general federal tax category are counted as federal.
        /// </summary>
        private string BuildQuarterlyTaxesCsv(int year)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Quarter,DueDate,FederalPaid,StatePaid,Notes");

            // Only the year's quarter buckets are used; the extra output of the bucketing call is
            // discarded.
            var payments = BucketEstimatedTaxByQuarter(year, GetEstimatedTaxPayments(year, false), out _);
            foreach (var p in payments)
            {
                // The trailing comma leaves the Notes column empty so each row keeps five fields.
                sb.AppendLine($"{p.Quarter},{p.Due:yyyy-MM-dd},{p.Federal:0.00},{p.State:0.00},");
            }
            sb.AppendLine();
            // The totals are summed from the buckets and placed under the FederalPaid and
            // StatePaid columns respectively.
            sb.AppendLine($"Total federal,,{payments.Sum(p => p.Federal):0.00},,");
            sb.AppendLine($"Total state,,,{payments.Sum(p => p.State):0.00},");

            return sb.ToString();
        }

        /// <summary>
        /// Resolves the two estimated-tax categories. A missing category yields an
        /// empty id; an empty id must never be matched against transactions, since
        /// "" would match every transaction that has no category at all.
        /// </summary>
        /// <param name="strictFederalEstimated">
        /// Refuse to fall back to the category that also holds non-estimated federal
        /// tax.
        /// </param>
        private (string FedId, string StateId) ResolveEstimatedTaxCategoryIds(bool strictFederalEstimated = false)
        {
            // Rows are dictionaries keyed by column name; names are compared whole and
            // case-insensitively.
            var categories = ReadCsv("categories.csv");
            // The estimated-payment category wins wherever it stands in categories.csv; the general
            // federal tax category is only the fallback when it is missing.
            var fed = categories.FirstOrDefault(c =>
                (c.GetValueOrDefault("Name", "").Equals("Taxes:Federal Estimated Tax Payment", System.StringComparison.OrdinalIgnoreCase)))
                ?? categories.FirstOrDefault(c => (!strictFederalEstimated && c.GetValueOrDefault("Name", "").Equals("Taxes:Federal Tax", System.StringComparison.OrdinalIgnoreCase)));
            var fedId = fed?.GetValueOrDefault("CategoryId", "") ?? "";
            // The state category has no fallback.
            var state = categories.FirstOrDefault(c =>
                c.GetValueOrDefault("Name", "").Equals("Taxes & Licenses:State Estimated Tax Payment", System.StringComparison.OrdinalIgnoreCase));
            // A matched row with no CategoryId yields "", which callers treat the same as a
            // missing category.
            var stateId = state?.GetValueOrDefault("CategoryId", "") ?? "";
            return (fedId, stateId);
        }

        /// <summary>
        /// Reads every stored tax-year answer for an estimated payment, keyed by
        /// TransactionId.
        /// </summary>
        private Dictionary<string, int> ReadEstimatedTaxPaymentYearAnswers()
        {
            // Ids are compared case-insensitively, and when the same id appears in several rows
            // the last row read wins.
            var answers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in ReadBusinessSettingsRows())
            {
                // StartsWith, not Contains: a registration number or any other setting
                // that happens to contain the phrase must not be misread as an answer.
                var key = r.GetValueOrDefault("Key") ?? "";
                if (!key.StartsWith(EstimatedTaxPaymentYearKeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The transaction id is whatever follows the prefix, trimmed of surrounding
                // spaces.
                var txId = key[EstimatedTaxPaymentYearKeyPrefix.Length..].Trim();
                // Empty ids, non-integer values, zero and negative years are skipped, so such rows
                // fall back to calendar attribution.
                if (txId.Length > 0 && int.TryParse(r.GetValueOrDefault("Value"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var year) &&
                    year > 0)
                {
                    answers[txId] = year;
                }
            }
            return answers;
        }

        /// <summary>
        /// Runs the full attribution over all years and then filters, because a credit's year
        /// depends on earlier payments; a credit split across years can appear here as several
        /// negative rows sharing one TransactionId.
        /// </summary>
        private List<(string TransactionId, DateTime Date, decimal Amount, bool IsFederal)> GetEstimatedTaxPayments(int year, bool strictFederalEstimated = false)
            => AttributeEstimatedTaxPaymentsToTaxYears(strictFederalEstimated, out _).Where(p => p.TaxYear == year).Select(p => (p.TransactionId, p.Date, p.Amount, p.IsFederal)).ToList();

        /// <summary>
        /// Assigns every estimated payment to the tax year it estimates.
        ///
        /// A stored answer for the payment decides the year; otherwise the calendar
        /// does: a payment made on or before the fourth-quarter deadline of the prior
        /// year estimates that prior year, every later payment the current year.
        ///
        /// A voiding credit offsets the newest still-open payments of the same
        /// jurisdiction and is attributed to their years; any remainder it cannot
        /// offset is attributed to its own year. The payments still open at the end
        /// are returned in <paramref name="standingPayments"/>.
        /// </summary>
        /// <param name="asOf">Payments after this date are ignored; left null, every payment counts.</param>
        private List<(string TransactionId, DateTime Date, decimal Amount, bool IsFederal, int TaxYear)> AttributeEstimatedTaxPaymentsToTaxYears(bool strictFederalEstimated, out List<(string TransactionId, DateTime Date, bool IsFederal, int YearIndex, bool GuaranteedApplication, decimal Amount)> standingPayments, DateTime? asOf = null)
        {
            // Assigned before the early return so the out list is always set, empty when no
            // category resolves.
            standingPayments = new List<(string TransactionId, DateTime Date, bool IsFederal, int YearIndex, bool GuaranteedApplication, decimal Amount)>();
            var (fedId, stateId) = ResolveEstimatedTaxCategoryIds(strictFederalEstimated);
            var attributed = new List<(string TransactionId, DateTime Date, decimal Amount, bool IsFederal, int TaxYear)>();
            // With only one id missing, that jurisdiction is simply never matched in the loop
            // below.
            if (string.IsNullOrEmpty(fedId) && string.IsNullOrEmpty(stateId))
            {
                return attributed;
            }
            var answers = ReadEstimatedTaxPaymentYearAnswers();

            // Memoized: this is consulted once per estimated payment per jurisdiction.
            var q4DueByYear = new Dictionary<int, DateTime>();
            // Takes the second value of the fourth entry returned for year dl, with the time
            // stripped, and caches it per year.
            DateTime Q4Due(int dl)
                => q4DueByYear.TryGetValue(dl, out var d)
                    ? d
                    : q4DueByYear[dl] = GetQuarterlyEstimatedTaxDeadlines(dl)[3].Item2.Date;

            // If Q4Due(2023) were 2024-01-16, a payment on 2024-01-16 goes to 2023 and one on
            // 2024-01-17 to 2024; a payment in, say, June always lands on its own year.
            int DateYear(DateTime fd)
            {
                // A payment at or before Q4(D-1) falls only in year D-1: every later
                // payment estimates the current year.
                return fd.Date <= Q4Due(fd.Year - 1) ? fd.Year - 1 : fd.Year;
            }

            // Collect every estimated payment and every voiding credit first.
            var payments = new List<(string TransactionId, DateTime Date, decimal Amount, bool IsFederal)>();
            foreach (var t in ReadCsv("transactions.csv"))
            {
                // A row whose override reads true, or whose date does not parse, is skipped; a
                // null override counts as not excluded.
                if (ReadReportExclusionOverride(t.GetValueOrDefault("ReportExclusionOverride")).GetValueOrDefault()
                    || !DateTime.TryParse(t.GetValueOrDefault("Date"), out var paymentDate))
                {
                    continue;
                }

                // Compared by date only, so any time of day on asOf still counts.
                if (asOf is not null && paymentDate.Date > asOf.Value.Date)
                {
                    continue;
                }
                var catId = t.GetValueOrDefault("CategoryId", "");
                // A row matching both ids counts as federal only, because the state test requires
                // !isFederal.
                var isFederal = !string.IsNullOrEmpty(fedId) && catId == fedId;
                var isState = !isFederal && !string.IsNullOrEmpty(stateId) && catId == stateId;
                if (!(isFederal || isState))
                {
                    continue;
                }
                // The sign is flipped: an outflow of -500.00 becomes a payment of 500, while an
                // inflow of 200.00 becomes a credit of -200; zero amounts are dropped.
                var amount = -ParseMoney(t.GetValueOrDefault("Amount"));
                if (amount != 0)
                {
                    // A credit stays in the sequence so the attribution pass can offset
                    // the still-open payments it voids.
                    payments.Add((t.GetValueOrDefault("TransactionId", "") ?? "", paymentDate, amount, isFederal));
                }
            }

            // Federal first, then state, each with its own queue, so a credit only offsets
            // payments of its own jurisdiction.
            foreach (var leg in new[] { true, false })
            {
                var queue = new List<(string TransactionId, DateTime Date, int PayYear, bool Guaranteed, decimal Amount)>();
                // On the same date larger amounts come first, so payments precede credits and a
                // same-day refund can offset that day's payment.
                foreach (var p in payments.Where(p => p.IsFederal == leg).OrderBy(p => p.Date.Date).ThenByDescending(p => p.Amount))
                {
                    // A payment with an empty TransactionId can never use a stored answer.
                    var guaranteedApplication = p.TransactionId.Length > 0 && answers.ContainsKey(p.TransactionId);
                    // For a credit this year is used only for any remainder it cannot offset.
                    var year = guaranteedApplication ? answers[p.TransactionId] : DateYear(p.Date);
                    if (p.Amount > 0)
                    {
                        queue.Add((p.TransactionId, p.Date, year, guaranteedApplication, p.Amount));
                        attributed.Add((p.TransactionId, p.Date, p.Amount, p.IsFederal, year));
                        continue;
                    }
                    var debit = -p.Amount;
                    // Walks the queue newest first: with open payments 300 (2023) then 400 (2024),
                    // a credit of 500 writes -400 to 2024 and -100 to 2023, leaving 0 and 200
                    // open.
                    for (int j = queue.Count - 1; j >= 0 && debit > 0; j--)
                    {
                        var absorbed = Math.Min(queue[j].Amount, debit);
                        // Entries already drained to zero stay in the queue and are passed over
                        // here.
                        if (absorbed <= 0)
                        {
                            continue;
                        }
                        attributed.Add((p.TransactionId, p.Date, -absorbed, p.IsFederal, queue[j].PayYear));
                        // Queue entries are value tuples, so the reduced amount must be written
                        // back as a whole new tuple.
                        queue[j] = (queue[j].TransactionId, queue[j].Date, queue[j].PayYear, queue[j].Guaranteed, queue[j].Amount - absorbed);
                        debit -= absorbed;
                    }
                    // Whatever the credit could not offset is attributed to its own year.
                    if (debit > 0)
                    {
                        attributed.Add((p.TransactionId, p.Date, -debit, p.IsFederal, year));
                    }
                }
                // Includes entries drained to zero, since the queue never removes them; each
                // entry's year goes into YearIndex.
                standingPayments.AddRange(queue.Select(s => (s.TransactionId, s.Date, leg, s.PayYear, s.Guaranteed, s.Amount)));
            }
            return attributed;
        }
    }
}
