/*
 * Builds a Schedule C readiness report from one facts bundle by running a fixed sequence of
 * checks. Each finding is recorded as either a Missing item, meaning an answer or record the user
 * must supply, or a PreparerReview item, meaning a situation that needs professional judgment.
 * Compose first covers entity treatment, business scope, category mappings, identity, income,
 * loss, contractor, vehicle and line-level checks. It then runs the home-office, asset,
 * cost-of-goods and accrual organizers, and the return handoff only when the facts request it.
 * Every check appends to one list through two local helpers, so item order follows check order,
 * and the overall status is derived from that list at the end.
 */
using ZenviVia.Services;
using System.Globalization;

namespace ZenviVia.Core;

/// <summary>
/// Organizes, but never substitutes for, the business preparer's judgment. It
/// intentionally does not certify a complete return until the explicit
/// reconciliation slice exists.
/// </summary>
public static class ScheduleCTaxReadiness
{
    /// <summary>
    /// Runs every check in sequence and returns the findings with a rating. Checks never stop one
    /// another, so a bundle with several gaps yields one item per gap, in the order the checks
    /// appear below. The result depends on the facts and, for the Form 8300 date checks, on the
    /// local DateTime.Today.
    /// </summary>
    public static ScheduleCTaxReadinessReport Compose(ScheduleCTaxReadinessFacts facts)
    {
        // Short aliases for the three fact groups read most often. facts itself stays in scope for
        // contractors, vehicles, the handoff and the other groups.
        var sc = facts.ScheduleC;
        var id = facts.Identity;
        var organizer = facts.Organizer;
        // The single accumulator for the whole run. The local Missing and PreparerReview helpers
        // capture it, so the nested organizers append to the same list. The final rating reads it
        // only after all of them have run.
        var items = new List<ScheduleCTaxReadinessItem>();

        // Only the exact empty string counts as unanswered here. A null value is not equal to "",
        // so it falls through to the switch, matches no case and lands in the default
        // preparer-review branch.
        if (organizer.EntityTaxTreatment == "")
            Missing(
                "entity-tax-treatment",
                "Confirm how this business is taxed",
                "This organizer supports a sole proprietor or a disregarded single-member LLC. Choose the return path that describes this activity.",
                "#business-details");
        else
            switch (organizer.EntityTaxTreatment)
            {
                // The two supported paths add nothing. Every other stored value, known or not,
                // produces a PreparerReview item, so an unrecognized code goes to a preparer
                // instead of being treated as supported.
                case "sole-proprietor":
                case "disregarded-single-member-llc":
                    break;
                case "statutory-employee":
                    PreparerReview(
                        "entity-statutory-employee",
                        "Statutory-employee income needs preparer review",
                        "This packet does not set the Schedule C Line 1 statutory-employee box or separate W-2 wages from related expenses.",
                        "#business-details");
                    break;
                case "qualified-joint-venture":
                    PreparerReview(
                        "entity-qualified-joint-venture",
                        "Qualified joint venture needs preparer review",
                        "Each spouse may need a separate Schedule C and Schedule SE; this packet is built for one owner and one distinct business.",
                        "#business-details");
                    break;
                // The three entity types share one key and one message. Only one case runs, so the
                // report carries a single entity item whichever of them is chosen.
                case "partnership":
                case "s-corporation":
                case "c-corporation":
                    PreparerReview(
                        "entity-separate-return",
                        "This entity does not file its activity on Schedule C",
                        "A partnership or corporation generally needs its own entity return. Keep this packet as source records and have a preparer choose the correct return.",
                        "#business-details");
                    break;
                // Rental and farm answers point the user at a different schedule instead of being
                // rejected outright; both still surface only as review items, never as Missing.
                case "rental":
                    PreparerReview(
                        "entity-rental",
                        "Rental activity needs a different return-path review",
                        "Rental real estate and royalties are generally organized for Schedule E, not this Schedule C packet.",
                        "#business-details");
                    break;
                case "farm":
                    PreparerReview(
                        "entity-farm",
                        "Farm activity needs a different return-path review",
                        "Farm income and expenses are generally organized for Schedule F, not this Schedule C packet.",
                        "#business-details");
                    break;
                // Catches "unsure" and any value not listed above, including null.
                default:
                    PreparerReview(
                        "entity-unsure",
                        "Business return path needs preparer review",
                        "The selected or uncertain business type is outside this packet's verified sole-proprietor / disregarded-LLC path.",
                        "#business-details");
                    break;
            }

        // Unlike the entity switch, the empty answer is its own case here. An unrecognized stored
        // value becomes Missing, asking the user to answer again, instead of a preparer review. A
        // null value matches no constant case and reaches the default branch.
        switch (organizer.DistinctBusinessScope)
        {
            case "":
                Missing(
                    "distinct-business-scope",
                    "Confirm that this packet covers exactly one business",
                    "All Business accounts included here must belong to the same distinct trade or business.",
                    "#business-details");
                break;
            case "multiple-businesses":
                PreparerReview(
                    "multiple-distinct-businesses",
                    "More than one business is combined in this packet",
                    "A separate Schedule C is generally required for each distinct trade or business. Ask a preparer how to separate these records before filing.",
                    "#business-details");
                break;
            case "unsure":
                PreparerReview(
                    "distinct-business-scope-unsure",
                    "Business boundaries need preparer review",
                    "Confirm whether the activities in these Business accounts are one business or need separate Schedule C packets.",
                    "#business-details");
                break;
            // Only this answer passes without adding an item.
            case "one-business":
                break;
            default:
                Missing(
                    "distinct-business-scope-unrecognized",
                    "Confirm this packet's business boundary again",
                    "The stored business-scope answer is not recognized. Choose whether every included Business account belongs to exactly one distinct trade or business.",
                    "#business-details");
                break;
        }

        // A zero count here is also one of the three conditions that rate the whole report
        // NotStarted.
        if (sc.SourceAccounts.Count == 0)
            Missing(
                "business-account",
                "No business account is supplying the tax organizer",
                "Mark the account that holds this business's income and expenses as Business first.",
                "/Business?quickStart=true#business-quick-start");

        // Independent of the unmapped check below, so a first-time user can see both items at
        // once.
        if (sc.MappingFileMissing)
            Missing(
                "mapping-file",
                "No Schedule C mappings have been saved",
                "Map the business categories below; the first save creates the local mapping file.",
                "#category-mapping");

        // Builds one combined item for all unmapped work. The entry flagged IsNoCategory is the
        // bucket of transactions with no category at all. Every other entry is a named category
        // still waiting for a Schedule C line.
        if (sc.Unmapped.Count > 0)
        {
            var noCategory = sc.Unmapped.FirstOrDefault(item => item.IsNoCategory);
            // FirstOrDefault takes one no-category entry, so the named count is the total minus at
            // most one. Example: three unmapped entries, one of them the no-category bucket with
            // TxCount 4, give namedCategoryCount 2. The title then reads "2 business categories
            // are unmapped and 4 business transactions have no category".
            var namedCategoryCount = sc.Unmapped.Count - (noCategory is null ? 0 : 1);
            var pieces = new List<string>();
            // The interpolated suffix keeps noun and verb in agreement: a count of 1 gives "1
            // business category is unmapped", and any other count gives the plural.
            if (namedCategoryCount > 0)
                pieces.Add($"{namedCategoryCount} business categor{(namedCategoryCount == 1 ? "y is" : "ies are")} unmapped");
            if (noCategory is not null)
                pieces.Add($"{noCategory.TxCount} business transaction{(noCategory.TxCount == 1 ? " has" : "s have")} no category");

            // The detail is assembled from up to three sentences. With only the no-category
            // bucket, the first sentence drops the clause about each category getting a line. The
            // owner's-draw advice is also left out, since no named category is waiting to be
            // mapped.
            var detail = namedCategoryCount > 0
                ? "Those transactions remain outside the Schedule C total until each category has a line."
                : "Those transactions remain outside the Schedule C total.";
            // Amounts pass through Money, so they read the same under any regional settings. For
            // example, 1234.5 becomes "$1,234.50".
            if (noCategory is not null)
                detail += $" The ones with no category ({Money(noCategory.MoneyIn)} in, {Money(noCategory.MoneyOut)} out)" +
                          " need a category on Transactions first; then map that category here.";
            if (namedCategoryCount > 0)
                detail += " A personal purchase on a business account doesn't get a line: give it a category named \"Owner's Draw\" on Transactions and it stays off Schedule C.";

            // pieces holds at least one entry here. The unmapped list is non-empty, so it contains
            // either a named category or the no-category bucket.
            Missing(
                "unmapped",
                string.Join(" and ", pieces),
                detail,
                "#category-mapping");
        }

        // Only the first expense flagged as the meals line is examined.
        var mealsLine = sc.Expenses.FirstOrDefault(item => item.IsMealsLine);
        // An unconfirmed treatment is Missing and ends the chain, so the DOT and preparer-amount
        // reviews appear only after the user confirms a treatment. No meals line, or any other
        // confirmed treatment, adds nothing.
        if (mealsLine is not null && !mealsLine.DeductionTreatmentConfirmed)
            Missing(
                "meals-treatment",
                "Confirm the Schedule C Line 24b meals treatment",
                "In most cases business meals use 50%. Qualifying meals for people subject to DOT hours-of-service limits use 80%; mixed or other exceptions need a preparer-reviewed deductible amount.",
                "#meals-treatment");
        else if (mealsLine?.DeductionTreatment == "dot-hours-80")
            PreparerReview(
                "meals-dot-treatment",
                "80% DOT meals treatment needs final review",
                "Confirm that the included meals were consumed during or incident to duty subject to DOT hours-of-service limits before filing.",
                "#meals-treatment");
        else if (mealsLine?.DeductionTreatment == "preparer-amount")
            PreparerReview(
                "meals-preparer-treatment",
                "Preparer-reviewed meals amount is in use",
                "The entered Line 24b amount may combine 50%, 80%, or other qualifying treatments. Keep the supporting meal detail with the accountant packet.",
                "#meals-treatment");

        // Identity fields use IsNullOrWhiteSpace, so a value of only spaces counts as missing.
        // Most organizer answers above are instead compared against the empty string.
        if (string.IsNullOrWhiteSpace(id.BusinessDescription))
            Missing("description", "Principal business description is missing",
                "This supplies Schedule C Line A.", "#business-details");
        if (string.IsNullOrWhiteSpace(id.PrincipalBusinessCode))
            Missing("business-code", "Six-digit principal business code is missing",
                "This supplies Schedule C Line B.", "#business-details");
        // Only presence is checked here. Whether the text names cash or accrual is not examined,
        // and the accrual organizer later keys off Identity.IsAccrual instead.
        if (string.IsNullOrWhiteSpace(id.AccountingMethod))
            Missing("accounting-method", "Accounting method is unanswered",
                "Choose cash or accrual for Schedule C Line F.", "#business-details");
        // StartYear is nullable; any recorded value passes this check.
        if (id.StartYear is null)
            Missing("start-year", "Business start year is missing",
                "The year determines whether Schedule C Line H is checked.", "#business-details");
        // All four address parts must be present. A single blank part raises one combined address
        // item, not one item per field.
        if (string.IsNullOrWhiteSpace(organizer.AddressLine1) ||
            string.IsNullOrWhiteSpace(organizer.City) ||
            string.IsNullOrWhiteSpace(organizer.State) ||
            string.IsNullOrWhiteSpace(organizer.PostalCode))
            Missing("address", "Business address is incomplete",
                "Schedule C Line E needs the street, city, state, and postal code used for this tax year.",
                "#business-details");
        // A positive list: any value other than the two accepted answers, including empty or null,
        // raises the item.
        if (organizer.EinHandling is not ("not-needed" or "supplied-separately"))
            Missing("ein", "EIN handling is unanswered",
                "Record whether no EIN applies or it will be supplied securely to the preparer. BrimeMex does not place the number in this ordinary local packet.",
                "#business-details");

        // Only the empty answer is Missing here, and "yes" adds nothing. The detail text depends
        // on the sign of NetProfit: a strictly negative value mentions Form 8582, while zero or a
        // profit gets the short wording.
        if (organizer.MaterialParticipation == "")
            Missing(
                "material-participation",
                "Material participation is unanswered",
                sc.NetProfit < 0m
                    ? "Schedule C Line G requires a yes/no answer. If the answer is no or unsure, your preparer must review the passive-activity rules and Form 8582 before finalizing the loss."
                    : "Schedule C Line G requires a yes/no answer for this tax year.",
                "#business-details");
        else if (organizer.MaterialParticipation is "no" or "unsure")
            PreparerReview(
                "material-participation-review",
                "Material participation needs preparer review",
                sc.NetProfit < 0m
                    ? "Line G is no or unsure for a business with a preliminary loss. After applying the at-risk rules, your preparer should review the passive-activity limitation and Form 8582 before finalizing Schedule C Line 31."
                    : "A no or unsure answer can affect how a business loss is treated.",
                "#business-details");

        if (organizer.Payments1099Required == "")
            Missing(
                "1099-required",
                "1099 requirement is unanswered",
                "Schedule C Line I asks whether this business made payments that require information returns.",
                "#business-details");
        else if (organizer.Payments1099Required == "yes" && organizer.Payments1099Filed != "yes")
            Missing(
                "1099-filed",
                "Required 1099 filing is not confirmed",
                "Schedule C Line J asks whether the required forms were or will be filed.",
                "#business-details");

        // Requires an exact "yes"; empty, "no" and any other value all raise the same item.
        if (organizer.AllIncomeRecorded != "yes")
            Missing(
                "income-recorded",
                "All business income is not confirmed",
                "Confirm that deposits, cash, checks, barter, and other receipts are represented in the business records.",
                "#income-check");

        // "none" passes this check, which is why the next check separately catches a "none" answer
        // sitting beside nonzero form totals.
        if (organizer.ReceivedFormsReconciled is not ("yes" or "none"))
            Missing(
                "forms-reconciled",
                "Received tax forms are not reconciled",
                "Compare 1099-NEC, 1099-MISC, and 1099-K amounts with the books without adding overlapping forms together.",
                "#income-check");
        // This check and the previous one never fire together, because this one needs "none" and
        // the previous one accepts it.
        if (organizer.HasAnyReceivedFormAmount && organizer.ReceivedFormsReconciled == "none")
            Missing(
                "forms-conflict",
                "Received-form totals conflict with “none received”",
                "Change the reconciliation answer or clear the form totals.",
                "#income-check");

        // Accepts "yes" or "not-applicable"; everything else, including empty, raises the item.
        if (organizer.ProcessorGrossRecorded is not ("yes" or "not-applicable"))
            Missing(
                "processor-gross",
                "Payment-processor gross receipts are not confirmed",
                "If processors deposit net of fees or refunds, record gross sales and the separate fees before calling income reconciled.",
                "#income-check");

        // The loss block runs only for a strictly negative preliminary result; a NetProfit of
        // exactly zero is not treated as a loss year.
        if (sc.NetProfit < 0m)
        {
            // Three recognized answers. Any other value, including empty, is Missing. "all" adds
            // nothing, while "some" and "unsure" go to review.
            if (organizer.AtRiskStatus is not ("all" or "some" or "unsure"))
            {
                Missing(
                    "at-risk",
                    "Schedule C Line 32 at-risk status is unanswered",
                    "Choose whether all of your investment is at risk, some is not at risk, or you are unsure before calling this loss-year organizer complete.",
                    "#loss-at-risk");
            }
            else if (organizer.AtRiskStatus is "some" or "unsure")
            {
                PreparerReview(
                    "at-risk-review",
                    "Business loss limitations need preparer review",
                    "Schedule C Line 32 indicates that some investment may not be at risk or the answer is unsure. Your preparer must use Form 6198 to determine the allowed loss before finalizing Schedule C Line 31; BrimeMex does not calculate that limitation.",
                    "#loss-at-risk");
            }

            // Added for every loss year whatever the at-risk answer, so a loss-year report always
            // carries at least this review item.
            PreparerReview(
                "loss-return-level",
                "Return-level business-loss treatment needs preparer review",
                "Your preparer should evaluate the Form 461 excess-business-loss limit across the full return and determine any qualified business income (QBI) loss carryforward. BrimeMex records the preliminary Schedule C result but does not calculate either return-level treatment.",
                "#loss-at-risk");
        }

        // "yes" and "no" add nothing here. A "yes" instead opens the cost-of-goods organizer that
        // runs near the end.
        if (organizer.HasInventory == "")
            Missing("inventory-answer", "Inventory or product costs is unanswered",
                "Answer yes, no, or unsure so BrimeMex can open the Part III organizer only when it applies.",
                "#special-situations");
        else if (organizer.HasInventory == "unsure")
            PreparerReview(
                "inventory-unsure",
                "Inventory or product costs need preparer review",
                "Confirm whether merchandise, production costs, or inventory accounting applies before filing.",
                "#special-situations");

        // Both questions share the three-way handling in PrepareSimpleServiceAnswer, which builds
        // the keys from the second argument: "employees-answer" when unanswered, "employees" for
        // review.
        PrepareSimpleServiceAnswer(
            organizer.HasEmployees, "employees", "Employees or payroll",
            "Employees or payroll need preparer review",
            "Payroll forms and employee withholding are outside this Schedule C organizer.");
        // Same pattern, giving the keys "multi-state-answer" or "multi-state".
        PrepareSimpleServiceAnswer(
            organizer.HasMultiStateActivity, "multi-state",
            "Multi-state activity", "Multi-state activity needs preparer review",
            "State allocation, sales tax, and local filing obligations are not determined by this packet.");

        // Contractors without NeedsOrganizer are skipped entirely in this loop. The index counts
        // only the contractors that pass, so keys run contractor-1, contractor-2 over that
        // filtered sequence, and the review key reuses the same number. Reordering or refiltering
        // the contractors changes which key each vendor gets.
        var contractorIndex = 0;
        foreach (var review in facts.Contractors.Where(item => item.NeedsOrganizer))
        {
            contractorIndex++;
            var contractor = review.Organizer;
            var missingContractor = new List<string>();
            // Each absent fact adds one phrase, and the phrases are joined into a single Missing
            // item per contractor.
            if (string.IsNullOrWhiteSpace(contractor.LegalName)) missingContractor.Add("legal name");
            if (string.IsNullOrWhiteSpace(contractor.AddressLine1) || string.IsNullOrWhiteSpace(contractor.City) ||
                string.IsNullOrWhiteSpace(contractor.State) || string.IsNullOrWhiteSpace(contractor.PostalCode))
                missingContractor.Add("mailing address");
            // An empty W-9 status and an outstanding W-9 add different phrases. Other statuses add
            // nothing here; "not-applicable" becomes a review question below.
            if (contractor.W9Status == "") missingContractor.Add("W-9 status");
            if (contractor.W9Status is "requested" or "missing") missingContractor.Add("completed W-9");
            if (contractor.TaxClassification == "") missingContractor.Add("tax classification");
            if (contractor.ExemptPayeeStatus == "") missingContractor.Add("exempt-payee status");
            // TIN handling is a positive list of three answers, so empty and unknown values are
            // both reported.
            if (contractor.TinHandling is not ("secure-w9" or "supplied-separately" or "not-applicable"))
                missingContractor.Add("secure TIN handoff status");
            if (contractor.PaymentMethod == "") missingContractor.Add("payment method");
            if (contractor.FilingRequirement == "") missingContractor.Add("filing requirement");
            // Filing status is needed only when the filing requirement is "required".
            if (contractor.FilingRequirement == "required" &&
                contractor.FilingStatus is not ("filed" or "will-file"))
                missingContractor.Add("filing status");
            // Distinct drops repeated phrases, ignoring case. YtdPaid and ReportingThreshold use
            // the current culture's C0 currency format, which shows whole units; under en-US,
            // 612.40 reads "$612". The year in the message comes from the Schedule C facts.
            if (missingContractor.Count > 0)
                Missing(
                    $"contractor-{contractorIndex}",
                    review.VendorName + " contractor facts are incomplete",
                    $"Add {string.Join(", ", missingContractor.Distinct(StringComparer.OrdinalIgnoreCase))}. The dollar screen is {review.YtdPaid:C0} against the {review.ReportingThreshold:C0} {facts.ScheduleC.Year} threshold.",
                    "#contractors");

            // Review questions are collected separately from the missing list, so one contractor
            // can produce both a Missing item and a PreparerReview item.
            var questions = new List<string>();
            if (contractor.W9Status == "not-applicable")
                questions.Add("W-9 marked not applicable");
            if (contractor.TaxClassification is "unsure" or "other")
                questions.Add("classification needs judgment");
            if (contractor.ExemptPayeeStatus == "unsure")
                questions.Add("exempt-payee status is unsure");
            if (contractor.PaymentMethod is "mixed" or "other" or "unsure")
                questions.Add("payment channel needs allocation");
            if (contractor.FilingRequirement == "preparer-review")
                questions.Add("filing requirement is unresolved");
            // The or-pattern binds inside the is test, so this reads as a "required" filing
            // requirement combined with a card or third-party payment method.
            if (contractor.FilingRequirement == "required" &&
                contractor.PaymentMethod is "card" or "third-party")
                questions.Add("the vendor is marked for filing even though all payments are marked as processor-reportable");
            // All five conditions must hold. MeetsDollarScreen comes from the contractor review,
            // not from comparing YtdPaid with the threshold here.
            if (contractor.FilingRequirement == "not-required" &&
                review.MeetsDollarScreen &&
                contractor.PaymentMethod == "cash-check-ach" &&
                contractor.ExemptPayeeStatus == "not-exempt" &&
                contractor.TaxClassification is "individual" or "partnership" or "llc-p")
                questions.Add("the direct-payment, non-exempt vendor is above the dollar screen but marked not required");
            // Any positive backup withholding raises this question unless the vendor is already
            // marked required.
            if (contractor.BackupWithholdingAmount > 0m &&
                contractor.FilingRequirement != "required")
                questions.Add("backup withholding generally triggers reporting regardless of the dollar threshold");
            // Questions are joined with "; " and end with a period. For example, two questions
            // give "W-9 marked not applicable; payment channel needs allocation."
            if (questions.Count > 0)
                PreparerReview(
                    $"contractor-review-{contractorIndex}",
                    review.VendorName + " needs preparer review",
                    string.Join("; ", questions) + ".",
                        "#contractors");
        }

        // This cross-check scans every contractor, not only those that passed the NeedsOrganizer
        // filter above.
        if (organizer.Payments1099Required == "no" &&
            facts.Contractors.Any(item => item.Organizer.FilingRequirement == "required"))
            Missing(
                "1099-answer-conflict",
                "Schedule C Line I conflicts with the vendor organizer",
                "At least one vendor is marked as requiring an information return, but Line I is answered No. Reconcile the answer before handoff.",
                "#contractors");

        // The two mileage checks are mirror images: trip-log miles without a vehicle organizer,
        // and organizer miles without trip-log entries. They test HasMileage in opposite
        // directions, so at most one of them fires.
        if (facts.HasMileage && facts.Vehicles.Count == 0)
            Missing(
                "vehicle-organizer",
                "Vehicle annual details are missing",
                "The trip log has business mileage, but no Schedule C Part IV vehicle organizer exists for this tax year.",
                "#vehicles");

        // Only vehicles with positive business miles count, so an organizer showing zero business
        // miles and no trip log raises nothing here.
        if (!facts.HasMileage && facts.Vehicles.Any(vehicle => vehicle.BusinessMiles > 0m))
            Missing(
                "vehicle-trip-log",
                "Vehicle business miles have no trip log",
                "The annual organizer reports business miles, but no dated business-mileage entries exist for this tax year.",
                "#vehicles");

        // The index counts every vehicle from 1. It is used for the keys and, when the description
        // is blank, for the label, for example "Vehicle 2".
        var vehicleIndex = 0;
        foreach (var vehicle in facts.Vehicles)
        {
            vehicleIndex++;
            var vehicleLabel = string.IsNullOrWhiteSpace(vehicle.Description)
                ? $"Vehicle {vehicleIndex}" : vehicle.Description;
            var missingVehicle = new List<string>();
            if (string.IsNullOrWhiteSpace(vehicle.Description)) missingVehicle.Add("vehicle description");
            // A date in a year after the tax year asks for a corrected date instead of reporting
            // the date as absent. A date in or before the tax year passes.
            if (vehicle.PlacedInServiceDate is null) missingVehicle.Add("business placed-in-service date");
            else if (vehicle.PlacedInServiceDate.Value.Year > facts.ScheduleC.Year)
                missingVehicle.Add("a placed-in-service date within or before the tax year");
            if (vehicle.OwnershipType == "") missingVehicle.Add("owned-or-leased answer");
            if (vehicle.DeductionMethod == "") missingVehicle.Add("deduction method");
            // The mileage split is treated as absent when the total is zero or negative.
            if (vehicle.TotalMiles <= 0m) missingVehicle.Add("annual business/commuting/other mileage split");
            if (vehicle.AvailableForPersonalUse == "") missingVehicle.Add("personal-use availability answer");
            if (vehicle.OtherVehicleAvailable == "") missingVehicle.Add("other-vehicle availability answer");
            if (vehicle.EvidenceAvailable == "") missingVehicle.Add("evidence answer");
            // The written-evidence answer is required only after evidence is answered "yes".
            if (vehicle.EvidenceAvailable == "yes" && vehicle.EvidenceWritten == "")
                missingVehicle.Add("written-evidence answer");
            // Needs an exact "yes". This is separate from the fleet-wide mileage tie-out further
            // down.
            if (vehicle.TripLogReconciled != "yes") missingVehicle.Add("trip-log reconciliation");
            // Standard-method questions. The first-year answer applies only to owned vehicles and
            // the whole-lease answer only to leased ones. The five-or-more and prior-depreciation
            // answers are needed for both.
            if (vehicle.DeductionMethod == "standard")
            {
                if (vehicle.OwnershipType == "owned" && vehicle.UsedStandardMileageFirstYear == "")
                    missingVehicle.Add("first-year standard-mileage answer");
                if (vehicle.OwnershipType == "leased" && vehicle.UsedStandardMileageEveryLeaseYear == "")
                    missingVehicle.Add("whole-lease standard-mileage answer");
                if (vehicle.FiveOrMoreVehiclesAtOnce == "") missingVehicle.Add("five-or-more-vehicles answer");
                if (vehicle.ClaimedDepreciationOrSection179 == "") missingVehicle.Add("prior depreciation/Section 179 answer");
            }
            // Actual-method questions. The asset-schedule check only asks whether any asset exists
            // through HasAssets; it does not match this vehicle to a particular asset.
            if (vehicle.DeductionMethod == "actual")
            {
                if (vehicle.ActualExpensesComplete != "yes") missingVehicle.Add("complete actual-expense worksheet");
                if (vehicle.ActualExpenseWorksheetTotal <= 0m) missingVehicle.Add("actual vehicle expense amounts");
                if (vehicle.DepreciationStatus == "") missingVehicle.Add("depreciation or lease-cost handoff");
                if (vehicle.OwnershipType == "owned" && vehicle.DepreciationStatus == "asset-schedule" && !facts.HasAssets)
                    missingVehicle.Add("vehicle entry in the asset schedule");
            }

            // Phrases are de-duplicated ignoring case and joined, for example "Add deduction
            // method, evidence answer."
            if (missingVehicle.Count > 0)
                Missing(
                    $"vehicle-{vehicleIndex}",
                    vehicleLabel + " annual vehicle facts are incomplete",
                    "Add " + string.Join(", ", missingVehicle.Distinct(StringComparer.OrdinalIgnoreCase)) + ".",
                    "#vehicles");

            // Review questions for the same vehicle are kept separate, so one vehicle can yield
            // both a Missing and a PreparerReview item.
            var questions = new List<string>();
            if (vehicle.DeductionMethod == "preparer-review")
                questions.Add("deduction method is unresolved");
            if (vehicle.OwnershipType == "unsure")
                questions.Add("owned-versus-leased status is unresolved");
            // Evidence answered "no" or "unsure" goes to review here, while an empty answer was
            // already reported as missing above.
            if (vehicle.EvidenceAvailable is "no" or "unsure") questions.Add("deduction evidence is not confirmed");
            if (vehicle.EvidenceAvailable == "yes" &&
                vehicle.EvidenceWritten is "no" or "unsure") questions.Add("evidence is not confirmed as written");
            // This first-year question is not limited to owned vehicles, so a leased standard-rate
            // vehicle with a "no" first-year answer also raises it.
            if (vehicle.DeductionMethod == "standard" &&
                vehicle.UsedStandardMileageFirstYear is "no" or "unsure")
                questions.Add("standard mileage was not confirmed in the first business-use year");
            if (vehicle.DeductionMethod == "standard" && vehicle.OwnershipType == "leased" &&
                vehicle.UsedStandardMileageEveryLeaseYear is "no" or "unsure")
                questions.Add("standard mileage was not confirmed for the entire lease period");
            if (vehicle.DeductionMethod == "standard" &&
                vehicle.FiveOrMoreVehiclesAtOnce is "yes" or "unsure")
                questions.Add("five-or-more simultaneous vehicles can disallow the standard rate");
            if (vehicle.DeductionMethod == "standard" &&
                vehicle.ClaimedDepreciationOrSection179 is "yes" or "unsure")
                questions.Add("prior depreciation or Section 179 can disallow the standard rate");
            // Actual-method conflicts compare ownership with the depreciation handoff: an owned
            // vehicle with no handoff, or a leased vehicle pointed at the owned-asset schedule.
            if (vehicle.DeductionMethod == "actual" && vehicle.DepreciationStatus == "preparer-review")
                questions.Add("depreciation treatment is unresolved");
            if (vehicle.DeductionMethod == "actual" && vehicle.OwnershipType == "owned" &&
                vehicle.DepreciationStatus == "not-applicable")
                questions.Add("an owned vehicle using actual costs has no depreciation handoff");
            if (vehicle.DeductionMethod == "actual" && vehicle.OwnershipType == "leased" &&
                vehicle.DepreciationStatus == "asset-schedule")
                questions.Add("a leased vehicle is marked for the owned-asset depreciation schedule");

            if (questions.Count > 0)
                PreparerReview(
                    $"vehicle-review-{vehicleIndex}",
                    vehicleLabel + " needs preparer review",
                    string.Join("; ", questions) + ".",
                    "#vehicles");
        }

        // Ties the vehicle organizers to the dated trip log, allowing a difference of up to 0.1
        // mile. Example: organizers of 1,200.0 and 300.0 against a log of 1,499.95 differ by 0.05
        // and pass, while a log of 1,499.8 differs by 0.2 and raises the item. It runs only when
        // both sides exist; the two checks above cover one side being absent.
        if (facts.HasMileage && facts.Vehicles.Count > 0 &&
            Math.Abs(facts.Vehicles.Sum(vehicle => vehicle.BusinessMiles) - facts.LoggedBusinessMiles) > 0.1m)
            Missing(
                "vehicle-mileage-tieout",
                "Annual vehicle miles do not match the trip log",
                $"Vehicle organizers total {facts.Vehicles.Sum(vehicle => vehicle.BusinessMiles):0.0} business miles; the dated trip log totals {facts.LoggedBusinessMiles:0.0}. Reconcile the difference.",
                "#vehicles");

        var transactionVehicleLine = sc.Expenses.FirstOrDefault(item =>
            item.StandardMileageAmount > 0m);
        // Fires when that line also holds a positive transaction amount. Both figures in the
        // message use the current culture's C2 format.
        if (transactionVehicleLine is not null && transactionVehicleLine.TransactionAmount > 0m)
            PreparerReview(
                "line9-standard-mileage-transactions",
                "Line 9 adds standard mileage to car-and-truck transactions",
                $"Line 9 includes {transactionVehicleLine.StandardMileageAmount:C2} of standard mileage and {transactionVehicleLine.TransactionAmount:C2} of car-and-truck transactions. Under the standard rate only business parking and tolls count on top; gas, oil, repairs, insurance and depreciation are already in the rate. Confirm the {transactionVehicleLine.TransactionAmount:C2} is parking and tolls.",
                "#vehicles");

        // The standard rate and depreciation never apply to the same vehicle in
        // the same year, so Line 9 leaves the standard rate out until this is
        // settled.
        if (sc.StandardMileageHeldForVehicleDepreciation)
        {
            Missing(
                "vehicle-depreciation-standard-mileage",
                "A vehicle on the asset schedule conflicts with the standard mileage method",
                $"Tax Ready records the standard mileage method for every vehicle, and the asset schedule also depreciates {string.Join(", ", sc.StandardMileageDepreciatedVehicles)} in {sc.Year}. The standard rate already includes depreciation, so one vehicle cannot take both. Line 9 leaves out the {sc.StandardMileageLeftOut:C2} of standard mileage until this is settled: record the actual-expense method for that vehicle, or remove it from the asset schedule if the standard rate applies."
                + (sc.StandardMileageDescriptionNote.Length > 0 ? " " + sc.StandardMileageDescriptionNote : ""),
                "#vehicles");
        }

        // Line 20a also carries leases of vehicles, machinery and equipment, so a
        // rent amount sitting beside a standard-mileage vehicle may be part of the
        // same rate rather than an added cost.
        var lineTwentyA = sc.Expenses.FirstOrDefault(item => item.Line == "20a");
        if (sc.StandardMileageIncluded &&
            lineTwentyA is not null && lineTwentyA.DeductibleAmount > 0m &&
            facts.Vehicles.Any(vehicle =>
                vehicle.DeductionMethod == "standard" && vehicle.OwnershipType == "leased"))
            PreparerReview(
                "line20a-standard-mileage-lease",
                "Line 20a rent sits beside a leased vehicle on the standard rate",
                $"Line 9 includes {sc.StandardMileageDeduction:C2} of standard mileage for a leased vehicle, and Line 20a holds {lineTwentyA.DeductibleAmount:C2} of vehicle, machinery and equipment rent. Under the standard rate the vehicle's lease payments are already in the rate. Confirm none of the {lineTwentyA.DeductibleAmount:C2} is that vehicle's lease.",
                "#vehicles");

        // The remaining organizers run after the core checks. Each returns early when its
        // situation does not apply, and their items follow the core items in the list.
        PrepareHomeOfficeOrganizer();
        PrepareAssetOrganizer();
        PrepareCogsOrganizer();
        PrepareAccrualOrganizer();

        // The return-level handoff is checked only on request. Otherwise none of its sales-tax,
        // W-2, insurance, retirement, QBI, other-income or Form 8300 items appear.
        if (facts.RequireReturnHandoff)
            PrepareReturnHandoff();

        // The rating checks in a fixed order: no source accounts, no mapped transactions and no
        // unmapped categories gives NotStarted; otherwise any Missing item gives NeedsWork;
        // otherwise a list holding only preparer reviews gives Ready; and an empty list gives
        // PreparerReview (reconciliation). So a run that finds nothing to flag is never rated Ready, which
        // keeps the class summary's promise not to certify a complete return.
        var status = sc.SourceAccounts.Count == 0 &&
                     sc.MappedTxCount == 0 &&
                     sc.Unmapped.Count == 0
            ? ScheduleCTaxReadinessStatus.NotStarted
            : items.Any(item => item.Kind == ScheduleCTaxReadinessItemKind.Missing)
                ? ScheduleCTaxReadinessStatus.NeedsWork
                : items.Count > 0
                    ? ScheduleCTaxReadinessStatus.Ready
                    : ScheduleCTaxReadinessStatus.PreparerReview;

        // Items is the same list the helpers filled, in the order the checks ran.
        return new ScheduleCTaxReadinessReport
        {
            Status = status,
            Items = items,
        };

        // Missing and PreparerReview are the only writers to items. The Kind they set is what
        // drives the NeedsWork test in the status rating.
        void Missing(string key, string title, string detail, string href)
            => items.Add(new ScheduleCTaxReadinessItem(
                key, ScheduleCTaxReadinessItemKind.Missing, title, detail, href));

        void PreparerReview(string key, string title, string detail, string href)
            => items.Add(new ScheduleCTaxReadinessItem(
                key, ScheduleCTaxReadinessItemKind.PreparerReview, title, detail, href));

        // A three-way answer must be positive. Treating every non-yes answer as “not
        // applicable” would make an unanswered employee or sales-tax question look
        // safe.
        void PrepareSimpleServiceAnswer(
            string answer,
            string key,
            string questionLabel,
            string reviewTitle,
            string detail)
        {
            // Only the exact empty string is unanswered. "no" adds nothing, and so does any value
            // outside empty, yes, no and unsure.
            if (answer == "")
            {
                Missing(
                    key + "-answer",
                    questionLabel + " is unanswered",
                    "Answer yes, no, or unsure so BrimeMex can distinguish a supported simple-service packet from a preparer exception.",
                    "#special-situations");
            }
            else if (answer is "yes" or "unsure")
                PreparerReview(key, reviewTitle, detail, "#special-situations");
        }

        // Captures coordination prompts that decide whether a supported one-state
        // packet still requires return-level treatment.
        void PrepareReturnHandoff()
        {
            // Each block below stands on its own, except that the Form 8300 block ends the method
            // early when its first answer is empty.
            var handoff = facts.ReturnHandoff;

            // Sales tax: empty is Missing, "unsure" is a review, "no" adds nothing, and "yes"
            // opens the detailed checks.
            if (handoff.HasSalesTaxObligation == "")
            {
                Missing(
                    "sales-tax-obligation",
                    "Sales-tax status is unanswered",
                    "Confirm this separately even for a one-state business; multi-state activity is not the only way sales tax can apply.",
                    "#return-handoff");
            }
            else if (handoff.HasSalesTaxObligation == "yes")
            {
                // Jurisdictions use IsNullOrWhiteSpace, so whitespace-only text counts as missing.
                if (string.IsNullOrWhiteSpace(handoff.SalesTaxJurisdictions))
                    Missing(
                        "sales-tax-jurisdictions",
                        "Sales-tax jurisdictions are missing",
                        "List the state and local jurisdictions where this business was registered or filed during the year.",
                        "#return-handoff");
                // Needs an exact "yes".
                if (handoff.SalesTaxRecordsReconciled != "yes")
                    Missing(
                        "sales-tax-reconciliation",
                        "Sales-tax records are not reconciled",
                        "Record opening payable, collected, remitted, refunded, and year-end payable amounts and confirm the sales-tax ledger is reconciled.",
                        "#return-handoff");
                // Anything other than an explicit "no", including empty or "unsure", is treated as
                // possibly mixed and sent to review.
                if (handoff.SalesTaxIncludedInReceipts != "no")
                    PreparerReview(
                        "sales-tax-receipts",
                        "Sales tax may be mixed into gross receipts",
                        "Buyer-imposed sales tax collected and remitted generally is not business income or a deductible expense. Have the preparer reconcile the books.",
                        "#return-handoff");
                // The expected year-end payable is a roll-forward. Example: opening 200 plus
                // collected 5,000, less remitted 4,800 and refunded 50, gives 350. A recorded
                // 350.00 ties, while 349.98 misses by 0.02 and exceeds the one-cent tolerance.
                // With every amount zero, the check passes.
                var expectedPayable = handoff.SalesTaxOpeningPayable + handoff.SalesTaxCollected -
                                      handoff.SalesTaxRemitted - handoff.SalesTaxRefundedToCustomers;
                // Both amounts in the message use the current culture's C format.
                if (Math.Abs(expectedPayable - handoff.SalesTaxYearEndPayable) > 0.01m)
                    Missing(
                        "sales-tax-tieout",
                        "Sales-tax payable does not tie",
                        $"Opening payable plus collected, less remitted and refunded, is {expectedPayable:C}; the recorded year-end payable is {handoff.SalesTaxYearEndPayable:C}.",
                        "#return-handoff");
            }
            else if (handoff.HasSalesTaxObligation == "unsure")
                PreparerReview(
                    "sales-tax-unsure",
                    "Sales-tax obligation needs review",
                    "Confirm state and local registration, collection, remittance, and filing requirements.",
                    "#return-handoff");

            // W-2 coordination follows the same empty, yes or unsure pattern; "no" adds nothing.
            if (handoff.HasW2Wages == "")
                Missing(
                    "w2-wages",
                    "W-2 wage coordination is unanswered",
                    "A side-business owner’s W-2 Box 3 and Box 5 wages can change Schedule SE and Form 8959 calculations.",
                    "#return-handoff");
            else if (handoff.HasW2Wages == "yes")
            {
                // Attribution must be exactly "taxpayer" or "spouse"; anything else, including
                // empty, is Missing.
                if (handoff.ScheduleCOwnerAttribution is not ("taxpayer" or "spouse"))
                    Missing(
                        "w2-owner-attribution",
                        "Schedule C owner attribution is unresolved",
                        "Identify whether this Schedule C belongs to the taxpayer or spouse. Until then, BrimeMex excludes W-2 wages from the Schedule SE estimate.",
                        "#return-handoff");
                // Raised only when both wage figures are zero or less. One positive figure is
                // enough to pass, even if the other is still blank.
                if (handoff.OwnerW2SocialSecurityWages <= 0m && handoff.ReturnW2MedicareWages <= 0m)
                    Missing(
                        "w2-wage-amounts",
                        "W-2 wage amounts are missing",
                        "Enter the Schedule C owner's combined Box 3 plus Box 7 Social Security wages and the return-wide Box 5 Medicare wages from both spouses' W-2s.",
                        "#return-handoff");
            }
            else if (handoff.HasW2Wages == "unsure")
                PreparerReview(
                    "w2-wages-unsure",
                    "W-2 coordination needs preparer review",
                    "Confirm the Schedule C owner, that owner's Box 3 plus Box 7 wages, and return-wide Box 5 wages before Schedule SE and Form 8959 are calculated.",
                    "#return-handoff");

            // A "yes" answer adds the final review item in every case, on top of any Missing items
            // and any eligibility or Marketplace reviews.
            if (handoff.HasSelfEmployedHealthInsurance == "")
                Missing(
                    "health-insurance",
                    "Self-employed health-insurance status is unanswered",
                    "Confirm whether this business established or paid qualifying medical, dental, or long-term-care premiums.",
                    "#return-handoff");
            else if (handoff.HasSelfEmployedHealthInsurance == "yes")
            {
                if (handoff.SelfEmployedHealthInsurancePremiums <= 0m)
                    Missing(
                        "health-insurance-premiums",
                        "Health-insurance premiums are missing",
                        "Enter the business-related premium total for the preparer’s Form 7206 review.",
                        "#return-handoff");
                // The employer-coverage and Form 1095-A answers each follow the same rule: empty
                // is Missing, "yes" or "unsure" is a review, and "no" adds nothing.
                if (handoff.EligibleForEmployerCoverage == "")
                    Missing(
                        "employer-coverage",
                        "Employer or spouse-plan eligibility is unanswered",
                        "Form 7206 eligibility can change for months when subsidized employer coverage was available.",
                        "#return-handoff");
                else if (handoff.EligibleForEmployerCoverage is "yes" or "unsure")
                    PreparerReview(
                        "employer-coverage-review",
                        "Health-insurance eligibility needs review",
                        "Coordinate eligible employer/spouse coverage months before claiming the self-employed health-insurance deduction.",
                        "#return-handoff");
                if (handoff.HasMarketplaceForm1095A == "")
                    Missing(
                        "form-1095a",
                        "Marketplace Form 1095-A status is unanswered",
                        "Confirm whether premium-tax-credit reconciliation is required.",
                        "#return-handoff");
                else if (handoff.HasMarketplaceForm1095A is "yes" or "unsure")
                    PreparerReview(
                        "form-1095a-review",
                        "Marketplace coverage needs return-level coordination",
                        "Coordinate Form 1095-A, Form 8962, and the Form 7206 deduction with the preparer.",
                        "#return-handoff");
                PreparerReview(
                    "health-insurance-final",
                    "Self-employed health-insurance deduction needs final review",
                    "The preparer must verify establishment under the business, month-level employer-plan eligibility, Marketplace coordination, long-term-care limits, and the final Form 7206 deduction.",
                    "#return-handoff");
            }
            else if (handoff.HasSelfEmployedHealthInsurance == "unsure")
                PreparerReview(
                    "health-insurance-unsure",
                    "Self-employed health insurance needs review",
                    "Confirm which premiums were established under this business and whether an employer-plan or Marketplace limitation applies.",
                    "#return-handoff");

            // As with health insurance, a "yes" always ends in a review item, so the handoff never
            // treats an owner contribution as settled.
            if (handoff.HasOwnerRetirementContribution == "")
                Missing(
                    "owner-retirement",
                    "Owner retirement contribution is unanswered",
                    "SEP, SIMPLE, and Solo 401(k) owner contributions are return-level deductions, not Schedule C expenses.",
                    "#return-handoff");
            else if (handoff.HasOwnerRetirementContribution == "yes")
            {
                // "not-applicable" is rejected along with empty, because a plan must be named once
                // a contribution is reported.
                if (handoff.OwnerRetirementPlanType is "" or "not-applicable")
                    Missing(
                        "owner-retirement-plan",
                        "Owner retirement plan type is missing",
                        "Choose the plan receiving the contribution.",
                        "#return-handoff");
                if (handoff.OwnerRetirementContribution <= 0m)
                    Missing(
                        "owner-retirement-amount",
                        "Owner retirement contribution amount is missing",
                        "Enter the year-specific owner contribution for the preparer handoff.",
                        "#return-handoff");
                PreparerReview(
                    "owner-retirement-review",
                    "Owner retirement deduction needs review",
                    "Confirm plan type, shared employee-deferral limits, compensation, contribution timing, and the final deductible contribution.",
                    "#return-handoff");
            }
            else if (handoff.HasOwnerRetirementContribution == "unsure")
                PreparerReview(
                    "owner-retirement-unsure",
                    "Owner retirement contribution needs review",
                    "Confirm whether a business retirement plan received an owner contribution for this tax year.",
                    "#return-handoff");

            // "yes" and "no" both add nothing; only empty and "unsure" are reported.
            if (handoff.SstbStatus == "")
                Missing(
                    "qbi-sstb",
                    "QBI service-business status is unanswered",
                    "Confirm whether the activity is a specified service trade or business for Form 8995/8995-A.",
                    "#return-handoff");
            else if (handoff.SstbStatus == "unsure")
                PreparerReview(
                    "qbi-sstb-review",
                    "QBI service-business status needs review",
                    "SSTB treatment can limit the deduction at higher taxable income.",
                    "#return-handoff");

            // The yes and unsure branches share the key qbi-loss-review but exclude each other, so
            // at most one item with that key is added; only the detail text differs.
            if (handoff.HasPriorQbiLossCarryforward == "")
                Missing(
                    "qbi-loss",
                    "Prior QBI-loss carryforward is unanswered",
                    "Check the prior return for a qualified-business net loss carried into this year.",
                    "#return-handoff");
            else if (handoff.HasPriorQbiLossCarryforward == "yes")
            {
                if (handoff.PriorQbiLossCarryforward <= 0m)
                    Missing(
                        "qbi-loss-amount",
                        "Prior QBI-loss amount is missing",
                        "Enter the carryforward amount shown on the prior-year QBI forms or worksheet.",
                        "#return-handoff");
                PreparerReview(
                    "qbi-loss-review",
                    "Prior QBI loss needs review",
                    "Have the preparer verify the source activity, prior-year Form 8995/8995-A worksheet, and remaining carryforward.",
                    "#return-handoff");
            }
            else if (handoff.HasPriorQbiLossCarryforward == "unsure")
                PreparerReview(
                    "qbi-loss-review",
                    "Prior QBI loss needs review",
                    "Have the preparer check the prior-year Form 8995/8995-A worksheets.",
                    "#return-handoff");

            // "no" adds nothing; "yes" and "unsure" get the same review.
            if (handoff.HasOtherBusinessIncome == "")
                Missing(
                    "other-business-income",
                    "Other business or K-1 income or loss is unanswered",
                    "Confirm whether the return includes income or loss from another Schedule C, Schedule E business, farm, partnership, or S-corporation activity.",
                    "#return-handoff");
            else if (handoff.HasOtherBusinessIncome is "yes" or "unsure")
                PreparerReview(
                    "other-business-review",
                    "Other business income or loss needs return-level coordination",
                    "Schedule SE, QBI, loss limitations, estimated tax, and state treatment may combine across activities.",
                    "#return-handoff");

            // This is the last block of the method, so the early return skips only the rest of the
            // Form 8300 checks. Any check appended after this block would also be skipped whenever
            // this answer is empty.
            if (handoff.HasReportableCashPayments == "")
            {
                Missing(
                    "form-8300",
                    "Large-cash-payment status is unanswered",
                    "Confirm whether the business received more than $10,000 in cash in one transaction or related transactions.",
                    "#return-handoff");
                return;
            }

            if (handoff.HasReportableCashPayments == "yes")
            {
                // The amount must exceed 10,000 to pass. Exactly 10,000.00 or less, including an
                // unentered zero, is reported as missing.
                if (handoff.ReportableCashReceiptAmount <= 10000m)
                    Missing(
                        "form-8300-amount",
                        "Reportable cash receipt amount is missing",
                        "Enter the cash amount from the transaction or related transactions that crossed the $10,000 reporting threshold.",
                        "#return-handoff");
                // The date checks run only when a trigger date exists; without one, the later
                // overdue test and the filed-date comparison also have nothing to compare.
                if (handoff.ReportableCashTriggerDate is null)
                    Missing(
                        "form-8300-trigger-date",
                        "Reportable cash trigger date is missing",
                        "Enter the date the related cash receipts first exceeded $10,000 so the 15-day filing deadline can be checked.",
                        "#return-handoff");
                else
                {
                    // Time of day is dropped so that comparisons are by calendar date.
                    var triggerDate = handoff.ReportableCashTriggerDate.Value.Date;
                    // A Year of zero or less skips the tax-year comparison.
                    if (handoff.Year > 0 && triggerDate.Year != handoff.Year)
                        Missing(
                            "form-8300-trigger-year",
                            "Reportable cash trigger date is outside this tax year",
                            "Record this receipt in the handoff for the year in which the reporting threshold was crossed.",
                            "#return-handoff");
                    // Compared against the local DateTime.Today, so the outcome depends on the day
                    // the report is built.
                    if (triggerDate > DateTime.Today)
                        Missing(
                            "form-8300-trigger-future",
                            "Reportable cash trigger date is in the future",
                            "Enter the actual date the related receipts crossed $10,000. A future receipt cannot support a completed Form 8300 filing.",
                            "#return-handoff");
                }

                // Once a reportable receipt exists, any status other than "filed" ends in review.
                // The message depends on whether the deadline appears to have passed.
                if (handoff.Form8300Status == "")
                    Missing(
                        "form-8300-status",
                        "Form 8300 filing status is unanswered",
                        "Confirm whether the form was filed or still needs filing.",
                        "#return-handoff");
                else if (handoff.Form8300Status != "filed")
                {
                    // Overdue means more than 15 days have passed. A trigger 15 days before today
                    // gives trigger plus 15 equal to today, which is not earlier than today, so it
                    // is not yet overdue; 16 days before today is. Without a trigger date, overdue
                    // is false and the softer title is used.
                    var overdue = handoff.ReportableCashTriggerDate is { } trigger &&
                                  trigger.Date.AddDays(15) < DateTime.Today;
                    PreparerReview(
                        "form-8300-review",
                        overdue ? "Form 8300 appears overdue" : "Form 8300 filing needs immediate review",
                        overdue
                            ? "The 15-day filing window appears to have passed. Escalate filing and penalty-relief questions immediately."
                            : "A will-file answer is not completion. Confirm the 15-day filing deadline and file with a qualified professional.",
                        "#return-handoff");
                }
                else
                {
                    // A filed form needs its own date, which is checked against today and against
                    // the trigger date.
                    if (handoff.Form8300FiledDate is null)
                        Missing(
                            "form-8300-filed-date",
                            "Form 8300 filed date is missing",
                            "Enter the filed date so the accountant can verify the 15-day deadline.",
                            "#return-handoff");
                    else
                    {
                        // Time of day is dropped here as well, so a filing recorded for today
                        // passes the future check.
                        var filedDate = handoff.Form8300FiledDate.Value.Date;
                        if (filedDate > DateTime.Today)
                            Missing(
                                "form-8300-filed-future",
                                "Form 8300 filed date is in the future",
                                "A filing cannot be marked complete before its actual filed date.",
                                "#return-handoff");
                        if (handoff.ReportableCashTriggerDate is { } trigger)
                        {
                            var triggerDate = trigger.Date;
                            // Filing on the trigger day or up to 15 days after adds nothing. A
                            // date before the trigger is Missing as inconsistent, and a date more
                            // than 15 days after is sent to review. Without a trigger date these
                            // comparisons are skipped, and the trigger-date item above reports
                            // that gap.
                            if (filedDate < triggerDate)
                                Missing(
                                    "form-8300-filed-before-trigger",
                                    "Form 8300 filed date precedes the reportable receipt",
                                    "The filed date must be on or after the date related cash receipts first exceeded $10,000.",
                                    "#return-handoff");
                            else if (filedDate > triggerDate.AddDays(15))
                                PreparerReview(
                                    "form-8300-late-filed",
                                    "Form 8300 may have been filed late",
                                    "The recorded filed date is after the 15-day window. Have the preparer confirm the deadline and any corrective action.",
                                    "#return-handoff");
                        }
                    }
                }

                // Checked for every "yes" answer, separately from the filing status above;
                // anything but "furnished" goes to review.
                if (handoff.Form8300CustomerStatementStatus == "")
                    Missing(
                        "form-8300-statement-status",
                        "Customer-statement status is unanswered",
                        "Confirm whether the required written statement was furnished to the customer.",
                        "#return-handoff");
                else if (handoff.Form8300CustomerStatementStatus != "furnished")
                    PreparerReview(
                        "form-8300-statement-review",
                        "Form 8300 customer statement is still open",
                        "Filing Form 8300 does not complete the separate written-statement duty. Confirm delivery by the applicable deadline.",
                        "#return-handoff");
            }
            else if (handoff.HasReportableCashPayments == "unsure")
                PreparerReview(
                    "form-8300-unsure",
                    "Reportable cash receipts need review",
                    "Check cash and cash-equivalent receipt rules and aggregation of related transactions.",
                    "#return-handoff");
        }

        // Builds the actual-method home-office workflow from fields the UI can supply.
        // The final Form 8829 allocation is necessarily a preparer exception path: it
        // requires residence-specific judgment, direct versus indirect allocation, and
        // detailed carryover records that this organizer intentionally does not infer.
        void PrepareHomeOfficeOrganizer()
        {
            // Runs only for an actual-expense home office; in any other case this organizer adds
            // nothing.
            if (!facts.HasActualHomeOffice)
                return;

            var home = facts.HomeOfficeOrganizer;
            var missingHome = new List<string>();
            // Empty answers are missing, while the worksheet, carryover and summary items each
            // need an exact "yes".
            if (home.RegularExclusiveUse == "") missingHome.Add("regular/exclusive-use answer");
            if (home.QualificationReason == "") missingHome.Add("qualification route");
            if (home.MultipleHomes == "") missingHome.Add("multiple-home answer");
            if (home.HomeOwnership == "") missingHome.Add("owned-or-rented answer");
            if (home.PersonalDeductionMethod == "") missingHome.Add("standard-or-itemized deduction answer");
            if (home.BusinessUseStartDate is null) missingHome.Add("business-use start date");
            if (home.ExpensesComplete != "yes") missingHome.Add("complete direct and indirect expense worksheet");
            if (home.CarryoversReviewed != "yes") missingHome.Add("prior carryover review");
            if (home.SummaryTotalReconciled != "yes") missingHome.Add("reconciliation to the home-office summary");
            // The basis and depreciation-record checks apply only to an owned home. The
            // depreciation status must be one of three accepted answers.
            if (home.HomeOwnership == "owned" && home.HomeBasisOrFmv <= 0m) missingHome.Add("home basis or business-use-date FMV");
            if (home.HomeOwnership == "owned" && home.DepreciationRecordsStatus is not ("first-year" or "prior-form-available" or "preparer-will-calculate"))
                missingHome.Add("home depreciation record status");

            // These phrases are joined without Distinct, unlike the vehicle and contractor lists;
            // each check adds a different phrase.
            if (missingHome.Count > 0)
                Missing(
                    "home-office-organizer",
                    "Actual-method home office facts are incomplete",
                    "Add " + string.Join(", ", missingHome) + ".",
                    "#home-office-detail");

            var reviewReasons = new List<string>();
            if (home.RegularExclusiveUse is "no" or "unsure")
                reviewReasons.Add("regular/exclusive use is not confirmed");
            if (home.RegularExclusiveUse == "exception")
                reviewReasons.Add("an inventory-storage or daycare exception is being used");
            if (home.QualificationReason is "storage" or "daycare" or "preparer-review")
                reviewReasons.Add("the qualification route needs judgment");
            if (home.MultipleHomes is "yes" or "unsure")
                reviewReasons.Add("more than one home may require separate Form 8829 treatment");
            if (home.HomeOwnership is "other" or "unsure")
                reviewReasons.Add("ownership/rental treatment is unresolved");
            if (home.PersonalDeductionMethod == "unsure")
                reviewReasons.Add("standard-versus-itemized treatment is unresolved");

            // Exactly one review item is added whenever this organizer runs: the eligibility
            // review when any reason applies, otherwise the final Form 8829 handoff.
            if (reviewReasons.Count > 0)
                PreparerReview(
                    "home-office-review",
                    "Home-office eligibility needs preparer review",
                    string.Join("; ", reviewReasons) + ".",
                    "#home-office-detail");
            else
                PreparerReview(
                    "home-office-final",
                    "Final Form 8829 allocation belongs with the preparer",
                    "BrimeMex captured the actual-method inputs and carryovers; the preparer confirms eligibility, personal-versus-business allocation, depreciation, and the allowed Line 30 amount.",
                    "#home-office-detail");
        }

        void PrepareAssetOrganizer()
        {
            // Adds nothing when there are no assets.
            if (!facts.HasAssets) return;

            var assetIndex = 0;
            foreach (var review in facts.Assets)
            {
                // Inside this loop, organizer is the asset's own organizer and shadows the tax
                // organizer from the outer method. Keys and page anchors use asset.AssetId, while
                // the fallback label uses the loop position, for example "Asset 3".
                assetIndex++;
                var asset = review.Asset;
                var organizer = review.Organizer;
                var label = string.IsNullOrWhiteSpace(asset.Description) ? $"Asset {assetIndex}" : asset.Description;
                var missing = new List<string>();
                // A non-positive AssetId on the organizer means no year-specific handoff record
                // was saved for this asset.
                if (organizer.AssetId <= 0) missing.Add("year-specific handoff record");
                if (organizer.PlacedInServiceDate is null) missing.Add("placed-in-service date");
                else if (organizer.PlacedInServiceDate.Value.Year > facts.ScheduleC.Year)
                    missing.Add("placed-in-service date within or before the tax year");
                if (organizer.PropertyClass == "") missing.Add("property class/recovery period");
                if (organizer.DepreciationMethod == "") missing.Add("depreciation method");
                if (organizer.BonusTreatment == "") missing.Add("bonus-depreciation treatment");
                if (organizer.PriorAmountsReviewed != "yes") missing.Add("prior basis/depreciation/carryover review");
                if (organizer.RecordsComplete != "yes") missing.Add("supporting-record confirmation");
                // A null disposal date does not equal the tax year, so only an asset disposed
                // within the tax year counts as disposed here.
                var disposedThisYear = asset.DisposedDate?.Year == facts.ScheduleC.Year;
                // A disposal in the tax year needs a complete or preparer-review status. Any other
                // asset only needs some disposition answer.
                if (disposedThisYear && organizer.DispositionStatus is not ("complete" or "preparer-review"))
                    missing.Add("disposition proceeds/expense handoff");
                if (!disposedThisYear && organizer.DispositionStatus == "")
                    missing.Add("disposition-status answer");

                if (missing.Count > 0)
                    Missing(
                        $"asset-{asset.AssetId}",
                        label + " asset facts are incomplete",
                        "Add " + string.Join(", ", missing) + ".",
                        $"#asset-{asset.AssetId}");

                var questions = new List<string>();
                if (organizer.PropertyClass is "other" or "preparer-review")
                    questions.Add("property class is unresolved");
                if (organizer.DepreciationMethod is "other" or "preparer-review")
                    questions.Add("depreciation method is unresolved");
                if (organizer.BonusTreatment == "preparer-review")
                    questions.Add("bonus treatment is unresolved");
                if (organizer.BonusTreatment == "claimed")
                    questions.Add("bonus depreciation is not modeled in BrimeMex's Line 13 estimate");
                if (organizer.DepreciationMethod is "ads" or "straight-line")
                    questions.Add("the selected depreciation method is not modeled in BrimeMex's Line 13 estimate");
                // Any class outside the four listed values gets this question. That includes an
                // empty class, which is then both a missing fact above and a review question here.
                if (organizer.PropertyClass is not ("5-year" or "7-year" or "preparer-review" or "other"))
                    questions.Add("the selected recovery class is outside BrimeMex's 5/7-year Line 13 calculator");
                // Compares calendar dates only, ignoring time of day.
                if (organizer.PlacedInServiceDate is { } placed && placed.Date != asset.AcquiredDate.Date)
                    questions.Add("placed-in-service date differs from the acquisition date used by BrimeMex's estimate");
                if (organizer.BeginningAdjustedBasis > 0m || organizer.PriorDepreciation > 0m || organizer.Section179Carryover > 0m)
                    questions.Add("prior basis, depreciation, or carryover amounts are handoff facts and are not applied by BrimeMex's estimate");
                // The boundary is inclusive: exactly 50% business use raises the question.
                if (asset.BusinessUsePct <= 50m)
                    questions.Add("business use is 50% or less and ADS/recapture rules may apply");
                if (asset.VehicleClass == "PassengerAuto")
                    questions.Add("passenger-auto limits must be applied");
                if (disposedThisYear || organizer.DispositionStatus == "preparer-review")
                    questions.Add("disposition gain, loss, and recapture require Form 4797 review");

                if (questions.Count > 0)
                    PreparerReview(
                        $"asset-review-{asset.AssetId}",
                        label + " needs depreciation review",
                        string.Join("; ", questions) + ".",
                        $"#asset-{asset.AssetId}");
            }
        }

        void PrepareCogsOrganizer()
        {
            if (facts.Organizer.HasInventory != "yes" &&
                facts.ScheduleC.CostOfGoodsSold <= 0m)
                return;

            var cogs = facts.Cogs;
            var missingCogs = new List<string>();
            if (cogs.InventoryMethod == "") missingCogs.Add("inventory accounting method");
            if (cogs.ValuationMethod == "") missingCogs.Add("inventory valuation method");
            if (cogs.ChangedMethod == "") missingCogs.Add("method-change answer");
            // Form 3115 status is required only when the method-change answer is "yes".
            if (cogs.ChangedMethod == "yes" &&
                cogs.Form3115Status is not ("filed" or "will-file" or "preparer-review"))
                missingCogs.Add("Form 3115 handoff status");
            if (cogs.PartIIIComplete != "yes") missingCogs.Add("complete Part III amounts");
            if (cogs.BooksLine4Reconciled != "yes") missingCogs.Add("Line 4 reconciliation");
            // The Part III tie-out is tested only after Part III is marked complete, with a
            // one-cent tolerance. Example: a calculated 12,400.00 against a mapped 12,399.50
            // differs by 0.50 and adds the phrase.
            if (cogs.PartIIIComplete == "yes" &&
                Math.Abs(cogs.CalculatedCogs - facts.ScheduleC.CostOfGoodsSold) > 0.01m)
                missingCogs.Add($"tie-out of the {cogs.CalculatedCogs:C2} Part III result to the {facts.ScheduleC.CostOfGoodsSold:C2} mapped Line 4 amount");

            if (missingCogs.Count > 0)
                Missing(
                    "cogs-organizer",
                    "Cost-of-goods-sold facts are incomplete",
                    "Add " + string.Join(", ", missingCogs) + ".",
                    "#cogs-detail");

            var questions = new List<string>();
            if (cogs.InventoryMethod is "other" or "preparer-review")
                questions.Add("inventory accounting method needs judgment");
            if (cogs.ValuationMethod is "other" or "preparer-review")
                questions.Add("valuation method needs judgment");
            // Both "yes" and "unsure" raise the method-change question, while the Form 3115 status
            // above is demanded only for "yes".
            if (cogs.ChangedMethod is "yes" or "unsure")
                questions.Add("an accounting-method change may require Form 3115 and a section 481(a) adjustment");
            if (questions.Count > 0)
                PreparerReview(
                    "cogs-review",
                    "Part III accounting treatment needs preparer review",
                    string.Join("; ", questions) + ".",
                    "#cogs-detail");
        }

        void PrepareAccrualOrganizer()
        {
            // Runs only for accrual-method businesses, judged by Identity.IsAccrual, not by the
            // AccountingMethod text checked earlier.
            if (!facts.Identity.IsAccrual) return;
            var accrual = facts.Accrual;
            // Positive list of three handoff choices; empty and unknown values are both Missing.
            if (accrual.ReconciliationStatus is not ("prepared" or "secure-attachment" or "preparer-will-complete"))
                Missing(
                    "accrual-handoff",
                    "Accrual reconciliation handoff is missing",
                    "Choose whether the cash-to-accrual bridge is entered here, supplied securely, or will be completed by the preparer.",
                    "#accrual-handoff");
            // Method change: empty is Missing, "yes" needs one of three Form 3115 statuses, and
            // any other answer adds nothing further.
            if (accrual.MethodChange == "")
                Missing(
                    "accrual-method-change",
                    "Accounting-method change is unanswered",
                    "Confirm whether this tax year changes the business accounting method.",
                    "#accrual-handoff");
            else if (accrual.MethodChange == "yes" &&
                     accrual.Form3115Status is not ("filed" or "will-file" or "preparer-review"))
                Missing(
                    "accrual-form-3115",
                    "Form 3115 handoff is incomplete",
                    "Record whether Form 3115 was filed, will be filed, or needs preparer review.",
                    "#accrual-handoff");
            // Added for every accrual business, whatever the answers above.
            PreparerReview(
                "accrual-review",
                "Accrual totals require preparer completion",
                "BrimeMex's transaction totals remain cash-basis. The recorded adjustments and status are a handoff only; the preparer must produce and approve the filing totals.",
                "#accrual-handoff");
        }
    }

    /// <summary>
    /// Formats with two decimals and group separators in the invariant culture, then adds a leading
    /// dollar sign. For example, 1234.5 gives "$1,234.50" and -5 gives "$-5.00".
    /// </summary>
    internal static string Money(decimal value)
        => "$" + value.ToString("N2", CultureInfo.InvariantCulture);
}
