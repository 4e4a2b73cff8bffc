/*
 * Turns one tax year's precomputed results into the plain-text readme for the accountant pack. The
 * inputs are Schedule C figures, depreciation, self-employment tax, organizer and handoff answers,
 * readiness, and an optional receipt check. A single method appends fixed sections to a
 * StringBuilder in order. Nothing here is computed from transactions: each section prints a figure
 * it was given, or picks wording from flags and string answers on those inputs. One
 * pending-Line-31 flag, worked out at the start, steers both the reconciliation note and the key
 * numbers. The receipt result adds lines only when it is present and its status is Ready.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>
    /// Returns the whole readme as one string, with sections always in the same order. A null
    /// receiptCheck has the same effect as one whose status is not Ready: every receipt line and
    /// the ReceiptCoverage file entry are left out. Organizer and handoff answers are compared as
    /// exact lowercase strings such as "yes", "no" and "all", so any other spelling falls into the
    /// fallback wording.
    /// </summary>
    private static string BuildReadme(
        int year,
        ScheduleCReport sc,
        AssetDepreciationReport dep,
        HomeOfficeCalculation home,
        FilingStatus filing,
        SeTaxResult seTax,
        decimal? marginalProfitRatePct,
        bool marginalIncludesState,
        ScheduleCIdentity identity,
        ScheduleCTaxOrganizer organizer,
        ScheduleCReturnHandoff returnHandoff,
        ScheduleCTaxReadinessReport readiness,
        ReceiptCheckResult? receiptCheck = null)
    {
        // Any status other than Single gets the joint wording, including any further enum value.
        // This label is reused in both self-employment tax notes.
        string filingLabel = filing == FilingStatus.Single ? "a single filer" : "married filing jointly";
        var sb = new StringBuilder();
        bool line31Pending = IsScheduleCLine31Pending(sc, organizer);
        sb.AppendLine($"BrimeMex Money — Accountant Pack for {year}");
        sb.AppendLine(new string('=', 60));
        sb.AppendLine();
        // Uses the local machine clock, to the minute, not UTC.
        sb.AppendLine($"Generated:  {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Tax year:   {year}");
        // The year's authority entry may carry a filing warning. When the warning is null, both
        // the form-status and source-status lines are dropped, so Revision is printed only
        // together with a warning.
        var yearAuthority = ZenviVia.FinanceCore.ScheduleCLineCatalog.AuthorityForYear(year);
        string? yearWarning = yearAuthority.FilingWarning;
        if (yearWarning != null)
        {
            sb.AppendLine($"Form status: {yearWarning}");
            sb.AppendLine($"Source status: {yearAuthority.Revision}.");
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
        sb.AppendLine($"  ScheduleC-{year}.html        Form 1040 Schedule C summary (open in browser; print to PDF)");
        sb.AppendLine($"  TaxAuthority-{year}.txt      Official sources, publication status, and verification dates");
        sb.AppendLine($"  ScheduleC-{year}.csv         Same numbers in CSV form (works in Excel)");
        // Finds the catalog entry whose concept is "other-expenses" to print its line number.
        // Single throws unless the year's catalog holds exactly one such entry, so the readme
        // cannot be built without it. The same lookup is repeated in the reconciliation note.
        sb.AppendLine($"  OtherExpenses-{year}.csv     Schedule C Part V types and amounts tied to Line {ZenviVia.FinanceCore.ScheduleCLineCatalog.ForYear(year).Single(item => item.Concept == "other-expenses").Line}");
        sb.AppendLine($"  BusinessLedger-{year}.csv    Every row from the business accounts behind this year");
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
        // Same condition as the receipt lines in KEY NUMBERS and WHAT YOUR ACCOUNTANT SHOULD
        // VERIFY, so the file is listed only when those lines can appear.
        if (receiptCheck != null && receiptCheck.Status == ReceiptCheckStatus.Ready)
            sb.AppendLine($"  ReceiptCoverage-{year}.csv   Which business expenses have a document on file");
        sb.AppendLine();

        // Each entry is a (line, label, display) tuple. An empty list drops the whole header
        // section, including its EIN note.
        var scheduleHeader = ScheduleCHeaderLines(identity, organizer, year);
        if (scheduleHeader.Count > 0)
        {
            sb.AppendLine("SCHEDULE C HEADER (LINES A–J)");
            sb.AppendLine(new string('-', 60));
            foreach (var (line, label, display) in scheduleHeader)
                sb.AppendLine($"  Line {line}  {label + ":",-46}  {display}");
            sb.AppendLine("  (From the Schedule C Tax Ready organizer — confirm these facts with your");
            sb.AppendLine("  preparer. Any EIN must be supplied separately; no raw value is in this ZIP.)");
            sb.AppendLine();
        }

        sb.AppendLine("PACK STATUS");
        sb.AppendLine(new string('-', 60));
        // The status wording comes from the local ReadinessLabel function declared further down.
        // The two counts are printed as given, with "(s)" instead of real plural handling.
        sb.AppendLine($"  {ReadinessLabel(readiness.Status)} — {readiness.MissingCount} missing item(s); {readiness.PreparerReviewCount} preparer-review item(s).");
        sb.AppendLine($"  See ReviewItems-{year}.csv for the exact list. 'Ready' means the organizer is complete");
        sb.AppendLine("  within BrimeMex's supported scope; it does not mean the tax return is ready to file.");
        sb.AppendLine();

        sb.AppendLine("RECONCILIATION NOTE");
        sb.AppendLine(new string('-', 60));
        if (line31Pending)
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
        sb.AppendLine($"  its signed source total reconciles to Line {ZenviVia.FinanceCore.ScheduleCLineCatalog.ForYear(year).Single(item => item.Concept == "other-expenses").Line} in ScheduleC-{year}.csv.");
        // Printed for every year, whether or not the other-expenses total actually went below
        // zero.
        sb.AppendLine("  If category refunds or credits reduce the deduction below $0, Schedule C remains $0 and the support schedule shows that filing adjustment explicitly.");
        sb.AppendLine();
        sb.AppendLine("KEY NUMBERS");
        sb.AppendLine(new string('-', 60));
        // "C0" formats as currency with no decimals in the current culture, right-aligned in 12
        // characters. Under a US culture, 12345.67 shows as "   $12,346", so cents are rounded
        // away in every key number.
        sb.AppendLine($"  Line 1  Gross receipts        {sc.GrossReceipts,12:C0}");
        sb.AppendLine($"  Line 2  Returns               {sc.Returns,12:C0}");
        sb.AppendLine($"  Line 4  Cost of goods sold    {sc.CostOfGoodsSold,12:C0}");
        sb.AppendLine($"  Line 7  Gross income          {sc.GrossIncome,12:C0}");
        sb.AppendLine($"  Line 28 Total expenses        {sc.TotalExpenses,12:C0}");
        sb.AppendLine($"  Line 29 Tentative profit      {sc.TentativeProfit,12:C0}");
        sb.AppendLine($"  Line 30 Home office           {sc.HomeOfficeDeduction,12:C0}");
        if (line31Pending)
        {
            sb.AppendLine($"  Preliminary Schedule C loss  {sc.NetProfit,12:C0}");
            sb.AppendLine("  Line 31 Filing loss               PENDING");
        }
        else
        {
            sb.AppendLine($"  Line 31 Net profit (to 1040)  {sc.NetProfit,12:C0}");
        }
        // Keyed to NetProfit alone, not to the pending flag, so any loss gets the at-risk answer
        // line.
        if (sc.NetProfit < 0)
            sb.AppendLine($"  Line 32 At-risk treatment      {AtRiskAnswerLabel(organizer.AtRiskStatus)}");
        if (receiptCheck != null && receiptCheck.Status == ReceiptCheckStatus.Ready)
        {
            // Covered counts against NonExemptExpenseCount. For example, 40 covered of 45
            // non-exempt reads "40 of 45 business expenses". Declared-missing and exempt items are
            // reported on the next line instead.
            sb.AppendLine($"  Receipts on file              {receiptCheck.Covered.Count} of {receiptCheck.NonExemptExpenseCount} business expenses");
            if (receiptCheck.DeclaredMissing.Count > 0 || receiptCheck.Exempt.Count > 0)
                sb.AppendLine($"     (+{receiptCheck.DeclaredMissing.Count} declared missing with a note; {receiptCheck.Exempt.Count} in no-receipt-expected categories — see ReceiptCoverage-{year}.csv)");
        }
        if (seTax.TotalSeTax > 0)
        {
            sb.AppendLine($"  Self-employment tax (Sch SE)  {seTax.TotalSeTax,12:C0}");
            sb.AppendLine($"  One-half of that (Sch 1 ded.) {seTax.OneHalfDeduction,12:C0}");
            // Three outcomes. If wages are "yes" and the owner is taxpayer or spouse, the W-2
            // figures are quoted. If wages are "no", no wages are confirmed. Every other
            // combination, including "yes" with any other owner attribution, reads as not entered
            // and assumes none. The `or` combines the two string patterns, so it binds to the
            // attribution check only.
            string seWages = returnHandoff.HasW2Wages == "yes" && returnHandoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse"
                ? $"uses the Schedule C owner's W-2 Box 3 + Box 7 {returnHandoff.OwnerW2SocialSecurityWages:C0} / return-wide Box 5 {returnHandoff.ReturnW2MedicareWages:C0}"
                : returnHandoff.HasW2Wages == "no" ? "no W-2 wages confirmed"
                : "W-2 wages not entered; assumes none";
            sb.AppendLine($"     (rough estimate — assumes {filingLabel}; {seWages}; owed ON TOP of income tax — see item 6)");
        }
        // The rate arrives as a percent, and "P1" multiplies by 100, so it is divided first. For
        // example, 32.5 becomes 0.325 and prints as 32.5%. A null, zero or negative rate skips the
        // block.
        if (marginalProfitRatePct is decimal m && m > 0)
        {
            sb.AppendLine($"  Next $1 of profit, est. rate  {m / 100m,12:P1}");
            sb.AppendLine($"     (all-in marginal estimate on profit{(marginalIncludesState ? " incl. state" : ", state not set")}; the return handoff records W-2 wages");
            sb.AppendLine("     for the filed Schedule SE / Form 8959 review; see WHAT YOUR ACCOUNTANT SHOULD VERIFY)");
        }
        // The QBI paragraph appears only for a positive net profit. Both thresholds come from the
        // year's tax table, so a year missing from that table affects this text.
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
        // Gathers assets whose disposal date falls in this tax year. A blank description becomes
        // "(unnamed asset)". Names are trimmed before the case-insensitive Distinct, so "Laptop"
        // and "laptop " count as one. The count below is therefore distinct names, not assets.
        var disposalVerificationNames = dep.Lines
            .Where(l => l.Asset.DisposedDate is { Year: var disposalYear } && disposalYear == year)
            .Select(l => string.IsNullOrWhiteSpace(l.Asset.Description) ? "(unnamed asset)" : l.Asset.Description.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A local function, usable anywhere in the method. The discard arm maps every other status
        // to "NOT STARTED".
        static string ReadinessLabel(ScheduleCTaxReadinessStatus status) => status switch
        {
            ScheduleCTaxReadinessStatus.Ready => "READY WITHIN SUPPORTED SCOPE",
            ScheduleCTaxReadinessStatus.PreparerReview => "PREPARER REVIEW REQUIRED",
            ScheduleCTaxReadinessStatus.NeedsWork => "OWNER INPUT REQUIRED",
            _ => "NOT STARTED"
        };
        if (disposalVerificationNames.Count > 0)
        {
            // Lists at most six names. With eight distinct names, the first six are joined by
            // commas and ", ..." follows; with six or fewer, nothing is added.
            var disposedAssetNames = string.Join(", ", disposalVerificationNames.Take(6)) + (disposalVerificationNames.Count > 6 ? ", ..." : "");
            // The singular or plural wording is chosen from the same distinct-name count used in
            // the sentence below.
            sb.AppendLine($"  *  Asset disposal{(disposalVerificationNames.Count == 1 ? "" : "s")} in {year} — recapture / Form 4797 NOT modeled here.");
            sb.AppendLine($"     {disposalVerificationNames.Count} asset{(disposalVerificationNames.Count == 1 ? " shows a" : "s show a")} {year} disposal date ({disposedAssetNames}). Selling or");
            sb.AppendLine("     scrapping a depreciated asset can trigger DEPRECIATION RECAPTURE (taxed as ordinary");
            sb.AppendLine("     income) and a gain or loss reported on Form 4797 — this pack computes neither. We");
            sb.AppendLine($"     applied only the half-year disposal-year depreciation (see Assets-Depreciation-{year}.csv);");
            sb.AppendLine("     your preparer computes the recapture and the Form 4797 entries.");
        }
        // Printed only when the depreciation report says some vehicle basis went over the
        // heavy-SUV cap. The cap amount shown comes from the year table.
        if (dep.Section179VehicleCapExcess > 0m)
        {
            sb.AppendLine("  *  Heavy-vehicle Section 179 cap — we limited the Section 179 deduction on");
            sb.AppendLine($"     vehicle-type assets to the heavy-SUV cap ({TaxYearTables.For(year).HeavySuvSection179Cap:C0}, IRC 179(b)(5)).");
            sb.AppendLine($"     {dep.Section179VehicleCapExcess:C0} of basis was NOT expensed here and is depreciated via");
            sb.AppendLine("     MACRS / bonus instead. Confirm each vehicle's GVWR and business-use %:");
            sb.AppendLine("       - 6,001-14,000 lbs GVWR  -> the cap above applies (what we used);");
            sb.AppendLine("       - over 14,000 lbs, or a qualifying pickup/van (6-ft bed, no rear seating)");
            sb.AppendLine("         -> NOT capped; full Section 179 may be available — restore it if so;");
            sb.AppendLine("       - under 6,000 lbs GVWR   -> the Section 280F luxury-auto limit is LOWER.");
            sb.AppendLine($"     See Assets-Depreciation-{year}.csv. (We cap conservatively because the data");
            sb.AppendLine("     does not include GVWR.)");
        }
        // Driven by the report's own flag, not by comparing amounts here. The carryforward is
        // printed as given.
        if (dep.Section179IncomeLimited)
        {
            sb.AppendLine("  *  Section 179 income limit — we capped this year's Section 179 deduction at this");
            sb.AppendLine($"     business's Schedule C income, carrying {dep.Section179Carryforward:C0} forward. IRC 179(b)(3)(A)");
            sb.AppendLine("     allows Section 179 against your AGGREGATE active trade-or-business income — W-2");
            sb.AppendLine("     wages, a spouse's active business income on a joint return, or another active");
            sb.AppendLine("     business can raise that limit, so more may be deductible this year than this");
            sb.AppendLine("     Schedule-C-only figure shows. Your preparer sets the final limit.");
        }
        // Only the Line F answer from identity decides this item; the accrual handoff contents are
        // not inspected.
        if (identity.IsAccrual)
        {
            sb.AppendLine("  *  Accounting method — you marked this business as ACCRUAL (Schedule C Line F),");
            sb.AppendLine("     but this pack totals cash received and cash paid from your accounts — a");
            sb.AppendLine($"     cash-basis view. AccrualHandoff-{year}.csv carries the adjustment status and");
            sb.AppendLine("     entered bridge amounts; your preparer produces and approves the filing totals.");
        }
        // Each loss gets this item. The follow-up lines depend on the organizer answers below.
        if (sc.NetProfit < 0)
        {
            sb.AppendLine($"  *  Business loss limitations — Schedule C Line 32 is {AtRiskAnswerLabel(organizer.AtRiskStatus)}.");
            // Only the exact answer "all" skips the Form 6198 sentence. Any other value, including
            // an unanswered one, keeps it.
            if (organizer.AtRiskStatus != "all")
                sb.AppendLine("     Your preparer must use Form 6198 to determine the allowed Schedule C Line 31 loss.");
            // Likewise, anything but "yes" for material participation adds the passive-activity
            // and Form 8582 sentence.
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
        // Appears only for a Ready check with at least one gap: unmatched expenses,
        // declared-missing items, or files needing a category. A Ready check with full coverage
        // adds nothing here.
        if (receiptCheck != null && receiptCheck.Status == ReceiptCheckStatus.Ready
            && (receiptCheck.Missing.Count > 0 || receiptCheck.DeclaredMissing.Count > 0 || receiptCheck.NeedsCategoryFiles.Count > 0))
        {
            sb.AppendLine($"  *  Receipt coverage — {receiptCheck.Missing.Count} business expense(s) have no matching document on");
            sb.AppendLine($"     file; {receiptCheck.DeclaredMissing.Count} declared missing with a note; {receiptCheck.NeedsCategoryFiles.Count} file(s) not matched because they");
            sb.AppendLine($"     share a date with several expenses (see ReceiptCoverage-{year}.csv). Matching is by");
            sb.AppendLine("     date-named file names only — receipt contents were not read or verified");
            sb.AppendLine("     (declared-missing notes are the first line of the placeholder file).");
        }
        // Items 1 to 5 are always printed. Item 6 is added only when self-employment tax is
        // positive, which is the same condition under which the key numbers refer to "item 6".
        sb.AppendLine("  1. Car / truck expense method — we report actual expenses by default. If");
        sb.AppendLine($"     the standard mileage rate (see Mileage-{year}.csv) produces a larger");
        sb.AppendLine("     deduction, that method may give the bigger write-off. One method per");
        sb.AppendLine("     vehicle, and it carries forward — your preparer settles which.");
        sb.AppendLine("  2. Section 179 vs MACRS for new assets — Section 179 front-loads the");
        sb.AppendLine("     deduction into this year; MACRS spreads it across future years. Which");
        sb.AppendLine($"     fits depends on your profit this year vs. later. See Assets-Depreciation-{year}.csv.");
        sb.AppendLine("  3. Home office actual-expense method — the organizer includes direct/indirect");
        sb.AppendLine("     source amounts, basis, and prior carryovers. The preparer still confirms");
        sb.AppendLine("     eligibility, allocation, depreciation, limits, and the final Form 8829 result.");
        sb.AppendLine("  4. Meal deductibility — Line 24b is auto-halved per IRS rules, but some");
        sb.AppendLine("     meals (e.g., employee-only events) qualify for 100% deduction and would");
        sb.AppendLine("     need to be moved.");
        sb.AppendLine($"  5. 1099-NEC issuance — see Contractors-1099-{year}.csv for vendors paid");
        sb.AppendLine($"     {TaxYearTables.For(year).Reportable1099NecThreshold:C0}+ for services in {year}, due by Jan 31 of next year. That list is a");
        sb.AppendLine("     dollar screen only — exclude corporations and anyone you paid by card/PayPal");
        sb.AppendLine("     (those go on a 1099-K from the processor). Confirm before issuing.");
        // Uses the same wage and attribution test as the key-numbers line, so both places describe
        // the same wage assumption.
        if (seTax.TotalSeTax > 0)
        {
            sb.AppendLine($"  6. Self-employment tax (Schedule SE) — we estimate {seTax.TotalSeTax:C0} this year");
            sb.AppendLine($"     (net profit x 92.35%, then 12.4% Social Security up to the {year} wage base of");
            sb.AppendLine($"     {TaxYearTables.For(year).SsTaxableMax:C0}, 2.9% Medicare uncapped, plus 0.9% over the high-earner");
            sb.AppendLine($"     threshold), with {seTax.OneHalfDeduction:C0} deductible above the line (Schedule 1). This");
            if (returnHandoff.HasW2Wages == "yes" && returnHandoff.ScheduleCOwnerAttribution is "taxpayer" or "spouse")
                sb.AppendLine($"     uses the Schedule C owner's W-2 Box 3 + Box 7 wages of {returnHandoff.OwnerW2SocialSecurityWages:C0} and return-wide Box 5 wages of {returnHandoff.ReturnW2MedicareWages:C0}; filing status is {filingLabel}.");
            else
                sb.AppendLine($"     assumes no W-2 wages ({(returnHandoff.HasW2Wages == "no" ? "confirmed" : "owner attribution or wage facts incomplete")}) and {filingLabel}.");
            sb.AppendLine("     Your preparer computes the exact filed figure on Schedule SE / Form 8959.");
        }
        // Unmapped categories are reported only by count. "categor" plus "y" or "ies" gives the
        // singular or plural.
        if (sc.Unmapped.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"  ⚠️  {sc.Unmapped.Count} categor{(sc.Unmapped.Count == 1 ? "y" : "ies")} had business-account activity but no Schedule C mapping.");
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
        sb.AppendLine("    - Bonus depreciation, Section 168(k) — only Section 179 + MACRS are modeled");
        sb.AppendLine("    - Depreciation recapture on assets you sold (Form 4797)");
        // One bullet, with wording chosen by whether an SE estimate was shown above.
        sb.AppendLine(seTax.TotalSeTax > 0 ? "    - The EXACT self-employment tax — we show a rough Schedule SE estimate above; your CPA finalizes it" : "    - The self-employment tax calculation (Schedule SE)");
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
        // The builder's contents are returned as is. Lines end with the platform newline that
        // AppendLine uses.
        return sb.ToString();
    }
}
