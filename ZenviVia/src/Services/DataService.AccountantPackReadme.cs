using ZenviVia.Core;
using ZenviVia.FinanceCore;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Static and side-effect free apart from reading the clock when generatedAt is null, so the
    /// same inputs always give the same text apart from that stamp. receiptCheck may be null; every
    /// receipt passage checks for both a non-null value and Ready status before printing. The money
    /// fields use the "C0"/"C2" format with the current culture, so the currency symbol and
    /// separators follow the thread's culture.
    /// </summary>
    private static string BuildReadme(int year, ScheduleCReport sc, AssetDepreciationReport dep,
        HomeOfficeCalculation home, FilingStatus filing, bool filingStatusChosen, SeTaxResult seTax, decimal? marginalProfitRatePct,
        bool marginalIncludesState, ScheduleCIdentity identity, ScheduleCTaxOrganizer organizer,
        ScheduleCReturnHandoff returnHandoff, ScheduleCTaxReadinessReport readiness,
        ReceiptCheckResult? receiptCheck = null, DateTime? generatedAt = null)
    {
        // Three wordings of one fact are kept because each is used in a different sentence: the
        // label goes into the SE-tax notes, the clause into item 6, and the line into KEY NUMBERS.
        // Every FilingStatus value other than Single gets the married-filing-jointly wording. When
        // no status was chosen, the label and line say Single is assumed, whatever value filing
        // holds.
        string filingStatusLabel = !filingStatusChosen
            ? "a single filer (filing status not set in BrimeMex)"
            : filing == FilingStatus.Single
                ? "a single filer"
                : "married filing jointly";
        // Used only in item 6, and only when W-2 wages are confirmed for a named owner. It reuses
        // filingStatusLabel when a status was chosen.
        string filingStatusClause = filingStatusChosen
            ? $"filing status is {filingStatusLabel}"
            : "filing status is not set in BrimeMex, so Single is assumed";
        string filingStatusLine = filingStatusChosen
            ? "  Filing status: " + (filing == FilingStatus.Single ? "single" : "married filing jointly") + " (the household's saved answer in BrimeMex)."
            : "  Filing status not set in BrimeMex — figures calculated as Single.";
        var sb = new System.Text.StringBuilder();
        bool scheduleCPending = IsScheduleCLine31Pending(sc, organizer);

        sb.AppendLine($"BrimeMex Money — Accountant Pack for {year}");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine();
        // Without generatedAt the stamp is local wall-clock time at the moment of the call.
        // Passing a value fixes the output, which makes the text repeatable.
        sb.AppendLine($"Generated:  {(generatedAt ?? DateTime.Now):yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Tax year:   {year}");
        // The authority for the year supplies an optional warning. The form-status and
        // source-status lines appear only when that warning is non-null, so a year with no warning
        // prints neither line.
        var authority = ScheduleCLineCatalog.AuthorityForYear(year);
        var draftWarning = authority.FilingWarning;
        if (draftWarning is not null)
        {
            // Revision is printed only together with the warning, never on its own.
            sb.AppendLine($"Form status: {draftWarning}");
            sb.AppendLine($"Source status: {authority.Revision}.");
        }
        sb.AppendLine();
        sb.AppendLine("PLEASE READ FIRST");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine("  BrimeMex Money built this pack automatically from the data you entered.");
        sb.AppendLine("  It is software — not a CPA or EA, and not tax advice — and it does not");
        sb.AppendLine("  guarantee the figures are accurate or complete. Tax rules change every");
        sb.AppendLine("  year and depend on your full situation. Treat everything here as a");
        sb.AppendLine("  starting point, review it with a qualified tax professional, and confirm");
        sb.AppendLine("  the current-year rules before you file. You are responsible for your return.");
        sb.AppendLine();
        sb.AppendLine("WHAT'S IN THIS PACK");
        sb.AppendLine(new string('-', 60));
        // Each entry is padded by hand to line up the descriptions. Names embed the tax year, so
        // they must match the names the pack writer uses for the same year.
        sb.AppendLine($"  ScheduleC-{year}.html        Form 1040 Schedule C summary (open in browser; print to PDF)");
        sb.AppendLine($"  TaxAuthority-{year}.txt      Official sources, publication status, and verification dates");
        sb.AppendLine($"  ScheduleC-{year}.csv         Same numbers in CSV form (works in Excel)");
        sb.AppendLine($"  OtherExpenses-{year}.csv     Schedule C Part V types and amounts tied to Line {ScheduleCLineCatalog.ForYear(year).Single(item => item.Concept == "other-expenses").Line}");
        // Both the wording here and the extra file entry below depend on the same test of whether
        // any personal accounts contributed business shares. The ledger description and the shares
        // file therefore appear together or not at all.
        sb.AppendLine(sc.PersonalShareSourceAccounts.Count > 0
            ? $"  BusinessLedger-{year}.csv    Every row from the business accounts behind this year, plus the business-share lines below"
            : $"  BusinessLedger-{year}.csv    Every row from the business accounts behind this year");
        if (sc.PersonalShareSourceAccounts.Count > 0)
            sb.AppendLine($"  PersonalAccountBusinessShares-{year}.csv  The part of {sc.PersonalShareTxCount} personal-account charge{(sc.PersonalShareTxCount == 1 ? "" : "s")} the owner recorded as business, with each source account ({string.Join(", ", sc.PersonalShareSourceAccounts)})");
        sb.AppendLine($"  ReviewItems-{year}.csv       Missing inputs and situations that need preparer judgment");
        sb.AppendLine($"  EligibilityScope-{year}.csv  Owner attestations for federal return path and one-business scope");
        sb.AppendLine($"  SensitiveData-{year}.txt     EIN/TIN boundary and secure handoff instructions");
        sb.AppendLine($"  HomeOffice-{year}.txt        Home office deduction worksheet (Line 30)");
        sb.AppendLine($"  HomeOfficeOrganizer-{year}.csv  Actual-method Form 8829 inputs and carryovers");
        sb.AppendLine($"  Assets-Depreciation-{year}.csv  Asset schedule for Line 13 / Form 4562");
        sb.AppendLine($"  AssetOrganizer-{year}.csv    Placed-in-service, basis, bonus, and disposition handoff");
        sb.AppendLine($"  CogsOrganizer-{year}.csv     Schedule C Part III inventory / COGS tie-out");
        sb.AppendLine($"  AccrualHandoff-{year}.csv    Cash-to-accrual adjustments or handoff status");
        sb.AppendLine($"  ReturnHandoff-{year}.csv     W-2, health-insurance, retirement, QBI, other-business, and Form 8300 facts");
        sb.AppendLine($"  SalesTaxHandoff-{year}.csv   Collected/remitted/refunded/payable source totals and book treatment");
        sb.AppendLine($"  Mileage-{year}.csv           Business mileage log + standard rate deduction");
        sb.AppendLine($"  Contractors-1099-{year}.csv  Vendor payments + 1099-NEC threshold flags");
        sb.AppendLine($"  ContractorOrganizer-{year}.csv  W-9, payment channel, and filing-status handoff (no raw TINs)");
        sb.AppendLine($"  VehicleOrganizer-{year}.csv  Schedule C Part IV, mileage tie-out, and method facts");
        sb.AppendLine($"  QuarterlyTaxes-{year}.csv    Estimated tax payments made");
        // The property pattern is false for a null receiptCheck, so the coverage file is listed
        // only when a check ran and reached Ready. This matches the KEY NUMBERS receipt row and
        // the receipt bullet further down.
        if (receiptCheck is { Status: ReceiptCheckStatus.Ready })
            sb.AppendLine($"  ReceiptCoverage-{year}.csv   Which business expenses have a document on file");
        sb.AppendLine();

        // The whole header block is skipped when the helper returns no rows. This keeps an empty
        // heading out of the README when no organizer facts exist.
        var scheduleCHeader = ScheduleCHeaderLines(identity, organizer, year);
        if (scheduleCHeader.Count > 0)
        {
            sb.AppendLine("SCHEDULE C HEADER (LINES A–J)");
            sb.AppendLine(new string('-', 60));
            foreach (var (line, label, value) in scheduleCHeader)
            {
                // The label plus its colon is left-aligned in a 46-character field so the values
                // form one column. A label longer than 45 characters simply pushes its value to
                // the right.
                sb.AppendLine($"  Line {line}  {label + ":",-46}  {value}");
            }
            sb.AppendLine("  (From the Schedule C Tax Ready organizer — confirm these facts with your");
            sb.AppendLine("  preparer. Any EIN must be supplied separately; no raw value is in this ZIP.)");
            sb.AppendLine();
        }

        sb.AppendLine("PACK STATUS");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine($"  {ReadinessLabel(readiness.Status)} — {readiness.MissingCount} missing item(s); {readiness.PreparerReviewCount} preparer-review item(s).");
        sb.AppendLine($"  See ReviewItems-{year}.csv for the exact list. 'Ready' means the organizer is complete");
        sb.AppendLine("  within BrimeMex's supported scope; it does not mean the tax return is ready to file.");
        sb.AppendLine();

        sb.AppendLine("RECONCILIATION NOTE");
        sb.AppendLine(new string('-', 60));
        if (scheduleCPending)
        {
            sb.AppendLine($"  ScheduleC-{year}.csv carries the canonical book-derived summary and preliminary loss.");
            sb.AppendLine("  The filing Line 31 is intentionally blank until the preparer resolves Lines 32 and G,");
            sb.AppendLine("  then applies Form 6198 and/or Form 8582 when required. BusinessLedger is the");
            sb.AppendLine("  transaction-level source trail; reconcile it without treating the preliminary loss as filed.");
        }
        else
        {
            sb.AppendLine($"  ScheduleC-{year}.csv is the canonical calculated summary. BusinessLedger-{year}.csv");
            sb.AppendLine("  is its transaction-level source trail and also retains transfers, owner's-equity rows,");
            sb.AppendLine("  excluded rows, and unmapped activity for review. Do not expect a raw sum of every ledger");
            sb.AppendLine("  row to equal Line 31; use the mapping and review items to reconcile the source trail.");
        }
        sb.AppendLine($"  OtherExpenses-{year}.csv lists each category behind Schedule C Part V Line 48;");
        sb.AppendLine($"  its signed source total reconciles to Line {ScheduleCLineCatalog.ForYear(year).Single(item => item.Concept == "other-expenses").Line} in ScheduleC-{year}.csv.");
        // States the rule for other expenses: a net negative category total is floored at $0 on
        // Schedule C. The support CSV shows that adjustment.
        sb.AppendLine("  If category refunds or credits reduce the deduction below $0, Schedule C remains $0 and the support schedule shows that filing adjustment explicitly.");
        sb.AppendLine();

        sb.AppendLine("KEY NUMBERS");
        sb.AppendLine(new string('-', 60));
        // Each amount is right-aligned in a 12-character field with no decimals. For example,
        // 48210.6 prints as "     $48,211" under en-US, so the figures line up under each other.
        sb.AppendLine($"  Line 1  Gross receipts        {sc.GrossReceipts,12:C0}");
        sb.AppendLine($"  Line 2  Returns               {sc.Returns,12:C0}");
        sb.AppendLine($"  Line 4  Cost of goods sold    {sc.CostOfGoodsSold,12:C0}");
        sb.AppendLine($"  Line 7  Gross income          {sc.GrossIncome,12:C0}");
        sb.AppendLine($"  Line 28 Total expenses        {sc.TotalExpenses,12:C0}");
        sb.AppendLine($"  Line 29 Tentative profit      {sc.TentativeProfit,12:C0}");
        sb.AppendLine($"  Line 30 Home office           {sc.HomeOfficeDeduction,12:C0}");
        if (scheduleCPending)
        {
            sb.AppendLine($"  Preliminary Schedule C loss  {sc.NetProfit,12:C0}");
            sb.AppendLine("  Line 31 Filing loss               PENDING");
        }
        else
        {
            // When standard mileage is left out of Line 9, the Line 31 row drops the "(to 1040)"
            // tag and the exclusion is noted on the next line.
            string line31Label = sc.StandardMileageLeftOut > 0 ? "  Line 31 Net profit            " : "  Line 31 Net profit (to 1040)  ";
            // The two labels are the same width, so the amount column stays aligned whichever one
            // is chosen. "See item 1" points at the car/truck bullet, where the same
            // StandardMileageLeftOut amount is explained.
            sb.AppendLine($"{line31Label}{sc.NetProfit,12:C0}");
            if (sc.StandardMileageLeftOut > 0)
                sb.AppendLine($"     (standard mileage of {sc.StandardMileageLeftOut:C0} is not included on Line 9 — see item 1)");
        }
        if (sc.NetProfit < 0)
            sb.AppendLine($"  Line 32 At-risk treatment      {AtRiskAnswerLabel(organizer.AtRiskStatus)}");
        if (receiptCheck is { Status: ReceiptCheckStatus.Ready })
        {
            // Covered counts documents matched. NonExemptExpenseCount excludes categories where no
            // receipt is expected, so for example "12 of 15" means three non-exempt expenses are
            // uncovered or declared missing.
            sb.AppendLine($"  Receipts on file              {receiptCheck.Covered.Count} of {receiptCheck.NonExemptExpenseCount} business expenses");
            // The parenthetical line is added only when there is something to report in either the
            // declared-missing list or the exempt list.
            if (receiptCheck.DeclaredMissing.Count > 0 || receiptCheck.Exempt.Count > 0)
                sb.AppendLine($"     (+{receiptCheck.DeclaredMissing.Count} declared missing with a note; {receiptCheck.Exempt.Count} in no-receipt-expected categories — see ReceiptCoverage-{year}.csv)");
        }

        // The filing-status line is printed if either of the next two figure rows will appear.
        // Both estimates depend on the filing status. A null or non-positive rate counts as "not
        // shown".
        if (seTax.TotalSeTax > 0 || (marginalProfitRatePct is { } rowShownRate && rowShownRate > 0))
            sb.AppendLine(filingStatusLine);

        if (seTax.TotalSeTax > 0)
        {
            sb.AppendLine($"  Self-employment tax (Sch SE)  {seTax.TotalSeTax,12:C0}");
            sb.AppendLine($"  One-half of that (Sch 1 ded.) {seTax.OneHalfDeduction,12:C0}");
            // The three outcomes follow the handoff answers. "yes" with a taxpayer or spouse owner
            // quotes the wage figures. "no" says none were confirmed. Any other answer, including
            // "yes" without an owner, is treated as no wages. The pattern "is "taxpayer" or
            // "spouse"" binds to the attribution alone before && is applied.
            string w2Note = returnHandoff.HasW2Wages == "yes" && returnHandoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse"
                ? $"uses the Schedule C owner's W-2 Box 3 + Box 7 {returnHandoff.OwnerW2SocialSecurityWages:C0} / return-wide Box 5 {returnHandoff.ReturnW2MedicareWages:C0}"
                : returnHandoff.HasW2Wages == "no" ? "no W-2 wages confirmed" : "W-2 wages not entered; assumes none";
            // "See item 6" matches the numbered SE-tax bullet, which is printed under the same
            // TotalSeTax > 0 condition. The reference therefore never points at a missing item.
            sb.AppendLine($"     (rough estimate — assumes {filingStatusLabel}; {w2Note}; owed ON TOP of income tax — see item 6)");
        }
        // The rate arrives as a percentage, so it is divided by 100 before the "P1" format
        // multiplies it back. For example, 32.5 becomes 0.325 and prints as 32.5%; without the
        // division it would print as 3,250.0%.
        if (marginalProfitRatePct is { } markWas && markWas > 0)
        {
            sb.AppendLine($"  Next $1 of profit, est. rate  {markWas / 100m,12:P1}");
            sb.AppendLine($"     (all-in marginal estimate on profit{(marginalIncludesState ? " incl. state" : ", state not set")}, with the qualified business");
            sb.AppendLine("     income deduction (QBI, §199A): 20% of profit is deductible under its income threshold, and inside");
            sb.AppendLine("     the phase-in band the next dollar shrinks the deduction, figured as if the business pays no W-2");
            sb.AppendLine("     wages and owns no qualified property; the return handoff records the household's W-2 wages");
            sb.AppendLine("     for the filed Schedule SE / Form 8959 review; see WHAT YOUR ACCOUNTANT SHOULD VERIFY)");
            // Box 5 wages count toward the basis only when the household answered "yes" to W-2
            // wages; any other answer uses 0. For example, a Box 5 of $50,000.00 plus net SE
            // earnings of $92,350.00 prints a basis of $142,350.00.
            decimal medicareBasis = returnHandoff.HasW2Wages == "yes" ? returnHandoff.ReturnW2MedicareWages : 0m;
            sb.AppendLine($"     Additional Medicare basis: return-wide W-2 Box 5 {medicareBasis:C2}");
            sb.AppendLine($"     + this Schedule C's net SE earnings {seTax.NetEarningsFromSe:C2} = {medicareBasis + seTax.NetEarningsFromSe:C2}.");
            sb.AppendLine("     Other wage or self-employment income is not included in this planning basis; your preparer finalizes Form 8959.");
        }
        else if (sc.NetProfit > 0 && returnHandoff.HasW2Wages != "no" &&
                 !(returnHandoff.HasW2Wages == "yes" && returnHandoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse"))
        {
            sb.AppendLine("  Next-dollar rate not shown — confirm W-2 wages and the Schedule C owner");
            sb.AppendLine("     in the return handoff (owner Box 3 + Box 7 and return-wide Box 5).");
        }
        // The QBI paragraph is printed only for a positive net profit. The income thresholds come
        // from the year's tax table, so the figures change with the year passed in.
        if (sc.NetProfit > 0)
        {
            sb.AppendLine();
            sb.AppendLine("  A Qualified Business Income (QBI / Section 199A) deduction of up to 20% of business");
            sb.AppendLine("  income may reduce TAXABLE income (it does not reduce self-employment tax). A W-2-wage");
            sb.AppendLine("  limit and a full phaseout for service businesses (health, law, accounting, consulting)");
            sb.AppendLine($"  apply above the income threshold ({TaxYearTables.For(year).Qbi199AThresholdSingle:C0} single / {TaxYearTables.For(year).Qbi199AThresholdMfj:C0} MFJ for {year}). The");
            sb.AppendLine("  app's QBI calculator (Plan -> QBI / Section 199A) estimates it; the filed figure goes on Form 8995 / 8995-A.");
        }

        sb.AppendLine();
        sb.AppendLine("WHAT YOUR ACCOUNTANT SHOULD VERIFY");
        sb.AppendLine(new string('-', 60));

        // Asset disposals this year (recapture isn't modeled).
        var disposingAssets = dep.Lines.Where(l => l.Asset.DisposedDate?.Year == year)
            .Select(l => string.IsNullOrWhiteSpace(l.Asset.Description) ? "(unnamed asset)" : l.Asset.Description.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (disposingAssets.Count > 0)
        {
            // The singular and plural wording follow the distinct-name count.
            bool one = disposingAssets.Count == 1;
            // At most six names are listed. For example, with eight names the first six print in
            // ledger order followed by ", ...". Distinct keeps the first occurrence of each name,
            // so the order is stable.
            string names = string.Join(", ", disposingAssets.Take(6)) + (disposingAssets.Count > 6 ? ", ..." : "");
            sb.AppendLine($"  *  Asset disposal{(one ? "" : "s")} in {year} — recapture / Form 4797 NOT modeled here.");
            sb.AppendLine($"     {disposingAssets.Count} asset{(one ? " shows a" : "s show a")} {year} disposal date ({names}). Selling or");
            sb.AppendLine("     scrapping a depreciated asset can trigger DEPRECIATION RECAPTURE (taxed as ordinary");
            sb.AppendLine("     income) and a gain or loss reported on Form 4797 — this pack computes neither. We");
            sb.AppendLine($"     applied only the half-year disposal-year depreciation (see Assets-Depreciation-{year}.csv);");
            sb.AppendLine("     your preparer computes the recapture and the Form 4797 entries.");
        }
        // Heavy-vehicle Section 179 cap. Basis above the cap is depreciated via MACRS / bonus instead.
        if (dep.Section179VehicleCapExcess > 0)
        {
            // The cap printed comes from the tax table for this year. The excess amount is what
            // the depreciation report moved out of Section 179 and into MACRS or bonus
            // depreciation.
            sb.AppendLine("  *  Heavy-vehicle Section 179 cap — we limited the Section 179 deduction on");
            sb.AppendLine($"     vehicles classed as heavy SUVs to the cap ({TaxYearTables.For(year).HeavySuvSection179Cap:C0}, IRC 179(b)(5)).");
            sb.AppendLine($"     {dep.Section179VehicleCapExcess:C0} of basis was NOT expensed here and is depreciated via");
            sb.AppendLine("     MACRS / bonus instead. Confirm each vehicle's GVWR and business-use %:");
            sb.AppendLine("       - 6,001-14,000 lbs GVWR  -> the cap above applies (what we used);");
            sb.AppendLine("       - over 14,000 lbs, or a qualifying pickup/van (6-ft bed, no rear seating)");
            sb.AppendLine("         -> NOT capped; full Section 179 may be available — restore it if so;");
            sb.AppendLine("       - passenger-auto class  -> the Section 280F luxury-auto limit is LOWER.");
            sb.AppendLine($"     See Assets-Depreciation-{year}.csv. (The class is the one entered for each");
            sb.AppendLine("     asset; the data does not include GVWR.)");
        }
        // Passenger-auto first-year ("luxury auto") limit — passenger autos get NO Section 179.
        // Their first-year depreciation is the Section 280F limit, which depends on the bonus-
        // depreciation election. We can't compute that (bonus), so we take $0 and point at it.
        if (dep.PassengerAutoPreparerBasis > 0)
        {
            sb.AppendLine("  *  Passenger auto (Section 280F) — we took $0 Section 179 on passenger autos");
            // The deferral label is built from the depreciation report for the passenger-auto
            // Section 280F kind. The dollar basis printed at the end of this bullet is the
            // report's PassengerAutoPreparerBasis.
            sb.AppendLine($"     (passenger-auto class, over 50% business use): {VehicleDeferralLabel(dep, Section179VehicleDeferral.PassengerAutoSection280F)}.");
            sb.AppendLine("     Confirm the 6,000-lb threshold: unloaded gross weight for cars, GVWR for trucks/vans.");
            sb.AppendLine("     The Section 280F first-year depreciation limit governs, and it depends on the");
            sb.AppendLine("     bonus-depreciation election, which this pack does not compute. Line 13 here");
            sb.AppendLine("     includes nothing for them; your preparer sets the first-year deduction on");
            sb.AppendLine($"     {dep.PassengerAutoPreparerBasis:C0} of business-use basis. See Assets-Depreciation-{year}.csv.");
        }
        // Vehicles at 50% or less business use get no Section 179 and no accelerated
        // depreciation (IRC 280F(b)(1)).
        if (dep.LowBusinessUseVehicleBasis > 0)
        {
            sb.AppendLine("  *  Vehicle at 50% or less business use — we took $0 Section 179 on:");
            sb.AppendLine($"     {VehicleDeferralLabel(dep, Section179VehicleDeferral.LowBusinessUseAds)}. A vehicle used 50% or less for business cannot");
            sb.AppendLine("     take Section 179 or accelerated MACRS; straight-line ADS applies (IRC 280F(b)(1)).");
            sb.AppendLine("     Passenger autos remain subject to the Section 280F dollar limits under ADS.");
            sb.AppendLine("     Line 13 here includes nothing for them; your preparer computes the ADS deduction");
            sb.AppendLine($"     on {dep.LowBusinessUseVehicleBasis:C0} of business-use basis. See Assets-Depreciation-{year}.csv.");
        }
        // Section 179 can't exceed business income (it carries forward). Flag the cap and carryover.
        if (dep.Section179IncomeLimited)
        {
            sb.AppendLine("  *  Section 179 income limit — we capped this year's Section 179 deduction at this");
            // The carryforward amount is taken from the depreciation report. The text explains
            // that the real limit is the aggregate business income across the return, not this
            // Schedule C alone.
            sb.AppendLine($"     business's Schedule C income, carrying {dep.Section179Carryforward:C0} forward. IRC 179(b)(3)(A)");
            sb.AppendLine("     allows Section 179 against your AGGREGATE active trade-or-business income — W-2");
            sb.AppendLine("     wages, a spouse's active business income on a joint return, or another active");
            sb.AppendLine("     business can raise that limit, so more may be deductible this year than this");
            sb.AppendLine("     Schedule-C-only figure shows. Your preparer sets the final limit.");
        }
        // Accrual basis marked on Schedule C Line F, while this pack is cash-basis.
        if (identity.IsAccrual)
        {
            sb.AppendLine("  *  Accounting method — you marked this business as ACCRUAL (Schedule C Line F),");
            sb.AppendLine("     but this pack totals cash received and cash paid from your accounts — a");
            // The file name is built by concatenation here and not by interpolation. It must still
            // match the AccrualHandoff file listed in the pack contents.
            sb.AppendLine("     cash-basis view. AccrualHandoff-" + year + ".csv carries the adjustment status and");
            sb.AppendLine("     entered bridge amounts; your preparer produces and approves the filing totals.");
        }

        // Business loss limitations (at-risk, passive-activity, Form 461) are left to the preparer.
        if (sc.NetProfit < 0)
        {
            // The Form 6198 sentence is skipped only when the at-risk answer is exactly "all". Any
            // other value, including an unanswered one, asks the preparer to apply Form 6198.
            sb.AppendLine($"  *  Business loss limitations — Schedule C Line 32 is {AtRiskAnswerLabel(organizer.AtRiskStatus)}.");
            if (organizer.AtRiskStatus != "all")
                sb.AppendLine("     Your preparer must use Form 6198 to determine the allowed Schedule C Line 31 loss.");
            // Any participation answer other than exactly "yes" (no, unresolved or empty) triggers
            // the passive-activity and Form 8582 sentence.
            if (organizer.MaterialParticipation != "yes")
            {
                sb.AppendLine("     Line G is no or unresolved, so your preparer must also review the passive-activity");
                sb.AppendLine("     limitation and Form 8582 before finalizing Schedule C Line 31.");
            }
            sb.AppendLine("     Separately, your preparer evaluates the Form 461 excess-business-loss limit across");
            sb.AppendLine("     the full return and determines any qualified business income (QBI) loss carryforward.");
            sb.AppendLine("     BrimeMex records the preliminary loss and handoff answers but does not calculate");
            sb.AppendLine("     these loss limitations or substitute the preliminary amount for a pending Line 31.");
        }

        // Printed only for a Ready check that has at least one gap: expenses with no document,
        // expenses declared missing, or files that share a date with several expenses and so could
        // not be matched.
        if (receiptCheck is not null && receiptCheck.Status == ReceiptCheckStatus.Ready
            && (receiptCheck.Missing.Count > 0 || receiptCheck.DeclaredMissing.Count > 0
                || receiptCheck.NeedsCategoryFiles.Count > 0))
        {
            sb.AppendLine($"  *  Receipt coverage — {receiptCheck.Missing.Count} business expense(s) have no matching document on");
            sb.AppendLine($"     file; {receiptCheck.DeclaredMissing.Count} declared missing with a note; {receiptCheck.NeedsCategoryFiles.Count} file(s) not matched because they");
            sb.AppendLine($"     share a date with several expenses (see ReceiptCoverage-{year}.csv). Matching is by");
            sb.AppendLine("     date-named file names only — receipt contents were not read or verified");
            sb.AppendLine("     (declared-missing notes are the first line of the placeholder file).");
        }

        var mileageExpense = sc.Expenses.FirstOrDefault(item => item.Line == "9");
        if (sc.StandardMileageIncluded && mileageExpense is not null)
        {
            sb.AppendLine($"  1. Car / truck expense method — Line 9 includes {sc.StandardMileageDeduction:C0} of standard mileage");
            sb.AppendLine($"     ({sc.StandardMileageMiles:0.0} logged miles at each trip's rate; see Mileage-{year}.csv), because");
            sb.AppendLine("     Tax Ready records the standard mileage method for every vehicle.");
            if (mileageExpense.TransactionAmount > 0)
            {
                sb.AppendLine($"     It also includes {mileageExpense.TransactionAmount:C0} of car-and-truck transactions. Under the standard");
                sb.AppendLine("     rate only business parking and tolls count on top; gas, repairs, insurance and");
                sb.AppendLine("     depreciation are already in the rate. Confirm the transactions are parking and tolls.");
            }
            sb.AppendLine("     One method per vehicle, and it carries forward — your preparer confirms it.");
        }
        else if (sc.StandardMileageHeldForVehicleDepreciation)
        {
            sb.AppendLine("  1. Car / truck expense method — Line 9 holds car-and-truck transactions only: the");
            sb.AppendLine($"     standard mileage of {sc.StandardMileageLeftOut:C0} is not included (see Mileage-{year}.csv). Tax Ready");
            sb.AppendLine("     records the standard mileage method for every vehicle, but the asset schedule");
            sb.AppendLine($"     also depreciates {string.Join(", ", sc.StandardMileageDepreciatedVehicles)} this year (Line 13 or the preparer's");
            sb.AppendLine("     depreciation schedule). The standard rate already includes depreciation, so one");
            sb.AppendLine("     vehicle cannot take both (IRS Pub. 463). The depreciation is left as entered.");
            sb.AppendLine("     Settle which method each vehicle uses — your preparer confirms it.");
            if (sc.StandardMileageDescriptionNote.Length > 0)
                sb.AppendLine($"     {sc.StandardMileageDescriptionNote}");
        }
        else if (sc.StandardMileageLeftOut > 0)
        {
            sb.AppendLine("  1. Car / truck expense method — Line 9 holds car-and-truck transactions only: the");
            sb.AppendLine($"     standard mileage of {sc.StandardMileageLeftOut:C0} is not included (see Mileage-{year}.csv), because");
            sb.AppendLine("     Tax Ready does not record the standard mileage method for every vehicle. If the");
            sb.AppendLine("     standard rate applies, it replaces actual operating costs on Line 9. One method per");
            sb.AppendLine("     vehicle, and it carries forward — your preparer settles which.");
        }
        else
        {
            // The default wording applies when no standard mileage amount was included or left
            // out.
            sb.AppendLine("  1. Car / truck expense method — we report actual expenses by default. If");
            sb.AppendLine($"     the standard mileage rate (see Mileage-{year}.csv) produces a larger");
            sb.AppendLine("     deduction, that method may give the bigger write-off. One method per");
            sb.AppendLine("     vehicle, and it carries forward — your preparer settles which.");
        }
        // Items 2 and 3 are printed for every pack regardless of data, so the numbered list always
        // has entries 1 to 3 and 5. Item 4 also always prints, but its wording depends on the
        // meals line, and item 6 depends on SE tax.
        sb.AppendLine("  2. Section 179 vs MACRS for new assets — Section 179 front-loads the");
        sb.AppendLine("     deduction into this year; MACRS spreads it across future years. Which");
        sb.AppendLine($"     fits depends on your profit this year vs. later. See Assets-Depreciation-{year}.csv.");
        sb.AppendLine("  3. Home office actual-expense method — the organizer includes direct/indirect");
        sb.AppendLine("     source amounts, basis, and prior carryovers. The preparer still confirms");
        sb.AppendLine("     eligibility, allocation, depreciation, limits, and the final Form 8829 result.");
        // Only the first expense flagged as a meals line is reported. Its treatment label,
        // deductible amount and confirmation flag drive item 4.
        var mealsExpense = sc.Expenses.FirstOrDefault(item => item.IsMealsLine);
        // Maps the three known readiness statuses to capitalised banners. Any other value,
        // including future ones, prints "NOT STARTED".
        string ReadinessLabel(ScheduleCTaxReadinessStatus status) => status switch
        {
            ScheduleCTaxReadinessStatus.Ready => "READY WITHIN SUPPORTED SCOPE",
            ScheduleCTaxReadinessStatus.PreparerReview => "PREPARER REVIEW REQUIRED",
            ScheduleCTaxReadinessStatus.NeedsWork => "OWNER INPUT REQUIRED",
            _ => "NOT STARTED",
        };
        if (mealsExpense is null)
        {
            sb.AppendLine("  4. Meal deductibility — no mapped Line 24b meals are in this packet.");
        }
        else
        {
            // Shows gross and deductible amounts to the cent. The "not confirmed" sentence is
            // appended only when the treatment has not been confirmed in Tax Ready.
            sb.AppendLine($"  4. Meal deductibility — {mealsExpense.GrossAmount:C2} gross uses {mealsExpense.DeductionTreatmentLabel}");
            sb.AppendLine($"     and produces {mealsExpense.DeductibleAmount:C2} on Line 24b.{(mealsExpense.DeductionTreatmentConfirmed ? "" : " The treatment is not confirmed in Tax Ready.")}");
            sb.AppendLine("     In most cases meals use 50%; qualifying DOT hours-of-service meals use 80%.");
            sb.AppendLine("     Mixed or other exceptions require a preparer-reviewed deductible amount.");
        }
        sb.AppendLine($"  5. 1099-NEC issuance — see Contractors-1099-{year}.csv for vendors paid");
        // The reportable threshold comes from the year's tax table. The Jan 31 deadline is fixed
        // text, not computed from the year.
        sb.AppendLine($"     {TaxYearTables.For(year).Reportable1099NecThreshold:C0}+ for services in {year}, due by Jan 31 of next year. That list is a");
        sb.AppendLine("     dollar screen only — exclude corporations and anyone you paid by card/PayPal");
        sb.AppendLine("     (those go on a 1099-K from the processor). Confirm before issuing.");
        // Item 6 appears only when the estimate is positive. A loss or a zero SE tax skips the
        // number entirely, and the list then jumps from 5 to the unmapped warnings.
        if (seTax.TotalSeTax > 0)
        {
            sb.AppendLine($"  6. Self-employment tax (Schedule SE) — we estimate {seTax.TotalSeTax:C0} this year");
            // The text describes the estimate's formula. For example, $10,000 of profit gives
            // $9,235 of net earnings, $1,145 of Social Security tax at 12.4% and $268 of Medicare
            // tax at 2.9%, or about $1,413 before any high-earner surcharge.
            sb.AppendLine("     (net profit x 92.35%, then 12.4% Social Security up to the " + year + " wage base of");
            sb.AppendLine($"     {TaxYearTables.For(year).SsTaxableMax:C0}, 2.9% Medicare uncapped, plus 0.9% over the high-earner");
            sb.AppendLine($"     threshold), with {seTax.OneHalfDeduction:C0} deductible above the line (Schedule 1). This");
            // Uses the same "yes" plus taxpayer-or-spouse test as the key-numbers note. The two
            // passages therefore always agree on whether wage figures were used.
            if (returnHandoff.HasW2Wages == "yes" && returnHandoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse")
                sb.AppendLine($"     uses the Schedule C owner's W-2 Box 3 + Box 7 wages of {returnHandoff.OwnerW2SocialSecurityWages:C0} and return-wide Box 5 wages of {returnHandoff.ReturnW2MedicareWages:C0}; {filingStatusClause}.");
            else
                sb.AppendLine($"     assumes no W-2 wages ({(returnHandoff.HasW2Wages == "no" ? "confirmed" : "owner attribution or wage facts incomplete")}) and {filingStatusLabel}.");
            sb.AppendLine("     Your preparer computes the exact filed figure on Schedule SE / Form 8959.");
        }
        // Unmapped activity is reported after the numbered list, separated by a blank line. It is
        // printed only when at least one unmapped entry exists.
        if (sc.Unmapped.Count > 0)
        {
            sb.AppendLine();
            // The no-category entry is reported apart from categories that lack a Schedule C mapping.
            var noCategory = sc.Unmapped.FirstOrDefault(item => item.IsNoCategory);
            // Subtracts one for the first no-category entry, if there is one. For example, four
            // unmapped entries including a no-category row print "3 categories". A list holding
            // only the no-category row prints no category line at all.
            int mappingGaps = sc.Unmapped.Count - (noCategory is not null ? 1 : 0);
            if (mappingGaps > 0)
                sb.AppendLine($"  ⚠️  {mappingGaps} categor{(mappingGaps == 1 ? "y" : "ies")} had business-account activity but no Schedule C mapping.");
            if (noCategory is not null)
                sb.AppendLine($"  ⚠️  {noCategory.TxCount} business transaction{(noCategory.TxCount == 1 ? "" : "s")} had no category at all " +
                              $"(${noCategory.MoneyIn.ToString("N2", CultureInfo.InvariantCulture)} in, " +
                              $"${noCategory.MoneyOut.ToString("N2", CultureInfo.InvariantCulture)} out).");
            // The "left out" explanation is printed whenever the unmapped list is non-empty. It
            // therefore covers both the mapping gaps and the no-category line above it.
            sb.AppendLine("     They are LEFT OUT of the totals above — unmapped income is not in gross");
            sb.AppendLine("     receipts and unmapped costs are not in expenses. See the app's /Business");
            sb.AppendLine("     page for the list and either remap or recategorize before filing.");
        }
        sb.AppendLine();

        sb.AppendLine("WHAT THIS PACK DOES NOT COVER");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine("  This is cash-basis and covers common sole-proprietor Schedule C situations.");
        sb.AppendLine("  It does NOT handle (among other things):");
        sb.AppendLine("    - Accrual-basis filing calculations or approval of an inventory accounting method");
        sb.AppendLine("      (the pack includes handoff and Part III tie-out worksheets; your preparer finalizes them)");
        sb.AppendLine("    - Bonus depreciation, Section 168(k), and the mid-quarter convention — only Section 179");
        sb.AppendLine("      and half-year MACRS are modeled (see each first-year line in Assets-Depreciation)");
        sb.AppendLine("    - Depreciation recapture on assets you sold (Form 4797)");
        // The SE-tax scope bullet changes wording depending on whether an estimate was shown
        // above. This keeps it consistent with item 6.
        sb.AppendLine(seTax.TotalSeTax > 0
            ? "    - The EXACT self-employment tax — we show a rough Schedule SE estimate above; your CPA finalizes it"
            : "    - The self-employment tax calculation (Schedule SE)");
        sb.AppendLine("    - The filed Qualified Business Income (QBI / Section 199A) deduction — the app's QBI");
        sb.AppendLine("      calculator (Plan) estimates it, but the return figure goes on Form 8995 / 8995-A");
        sb.AppendLine("    - Payroll, employees, or the 1099 filing itself (TINs, e-file)");
        sb.AppendLine("    - Multi-state apportionment, local taxes, or non-sole-prop entity returns");
        sb.AppendLine("  Your tax professional handles these.");
        sb.AppendLine();

        sb.AppendLine("DISCLAIMER");
        sb.AppendLine(new string('-', 60));
        sb.AppendLine("  This pack organizes information from the data you entered. It is software,");
        sb.AppendLine("  not tax advice, and may not catch every deduction or compliance issue.");
        sb.AppendLine("  Figures are not guaranteed accurate or complete. Review with a qualified");
        sb.AppendLine("  tax professional before filing — you are responsible for what you file.");

        // The complete README is returned as one string with the environment's newline after each
        // line, as AppendLine adds. The caller decides where it is written.
        return sb.ToString();
    }
}
