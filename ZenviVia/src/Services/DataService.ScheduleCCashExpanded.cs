/*
 * Persists saved report definitions and applies the Schedule C rules that decide where each
 * categorized line lands. Saving and deleting reports both load the whole report list, change it
 * in memory, and write the whole list back. Nothing is written when the file cannot be read.
 * ScheduleCDisposition is the single classifier that the business-records and household-share
 * checks build on, using category sets gathered once by BuildScheduleCLineRules. Return handoff
 * answers pass through CleanReturnHandoff on both load and save. Tax organizer answers are read
 * from per-year business settings. Readiness gathers every per-year organizer into one facts
 * object for ScheduleCTaxReadiness.Compose.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Saved Reports persistence and Schedule C accounting mechanics.
/// </summary>
public partial class DataService
{
    /// <summary>
    /// Validates the draft before touching storage, returning the first failure found, then inserts
    /// or replaces the report and writes the list. nowUtc lets a caller fix the timestamp; when it
    /// is null the current UTC clock is used.
    /// </summary>
    private SavedReportSaveResult SaveReportCore(SavedReportDraft draft, DateTime? nowUtc)
    {
        // This check runs on the raw draft, before normalization, so only null, empty, "exact" or
        // "literal" get past it.
        if (draft.CategoryMatch is not (null or "" or "exact" or "literal"))
            return SavedReportSaveResult.Fail("Choose a valid category filter before saving.");
        var normalized = SavedReportDefinition.FromDraft(draft);
        // The length cap applies only when the normalized report still has a category match. For
        // example, a 241-character label with an exact match fails, while the same label with no
        // match set is not checked.
        if (normalized.CategoryMatch is not null && normalized.Category.Length > 240)
            return SavedReportSaveResult.Fail("That category label is too long for a saved report. Nothing was saved.");
        if (string.IsNullOrWhiteSpace(normalized.Name))
            return SavedReportSaveResult.Fail("Name this report before saving it.");
        if (!SavedReportDateRanges.IsValid(normalized.DateRange))
            return SavedReportSaveResult.Fail("Choose a valid date window.");
        // A custom window is open-ended on one side when only one date is given. It fails only
        // when both dates are missing.
        if (normalized.DateRange == "custom" && normalized.CustomFrom == null && normalized.CustomUntil == null)
            return SavedReportSaveResult.Fail("A custom window needs a start date, an end date, or both.");
        // This applies only when both dates are present. Equal dates pass and give a single-day
        // window.
        if (normalized.CustomFrom is { } from && normalized.CustomUntil is { } until && from > until)
            return SavedReportSaveResult.Fail("The report start date must be on or before the end date.");

        List<SavedReportDefinition> reports;
        try
        {
            // An unreadable file surfaces as InvalidDataException. Returning here leaves the file
            // alone instead of replacing it with a list that holds only this report.
            reports = LoadSavedReportsForWrite();
        }
        catch (InvalidDataException error)
        {
            _log?.LogWarning(error, "Saved report not saved: the saved reports file could not be read and was left unchanged");
            return SavedReportSaveResult.Fail(SavedReportsUnreadableMessage);
        }
        // A match on id, or else on name (both case-insensitive), replaces that report, so saving a
        // new draft under an existing report's name overwrites it rather than creating a duplicate.
        // A blank id matches by name only.
        var existingIndex = string.IsNullOrWhiteSpace(normalized.Id) ? -1
            : reports.FindIndex(report => string.Equals(report.Id, normalized.Id, StringComparison.OrdinalIgnoreCase));
        if (existingIndex < 0)
            existingIndex = reports.FindIndex(report => string.Equals(report.Name, normalized.Name, StringComparison.OrdinalIgnoreCase));
        // The cap blocks only additions. Replacing a matched report is allowed even when the list
        // is already full.
        if (existingIndex < 0 && reports.Count >= SavedReportLimit)
            return SavedReportSaveResult.Fail($"You can keep up to {SavedReportLimit} saved reports. Remove one before adding another.");

        // ToUniversalTime converts a local-kind value and treats an unspecified-kind value as
        // local, so every stored stamp is UTC.
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var existing = existingIndex >= 0 ? reports[existingIndex] : null;
        // A match keeps the stored id and creation time and discards the draft's. For example, a
        // draft carrying an unknown id but named like stored report A takes A's id and replaces A.
        normalized.Id = existing?.Id ?? Guid.NewGuid().ToString("N");
        normalized.CreatedAtUtc = existing?.CreatedAtUtc ?? now;
        normalized.UpdatedAtUtc = now;
        if (existingIndex >= 0)
            reports[existingIndex] = normalized;
        else
            reports.Add(normalized);
        // Writing sorts and caps the list, so the order in which reports were added or replaced
        // here does not matter.
        WriteSavedReports(reports);
        return SavedReportSaveResult.Ok(normalized,
            existing is null ? $"Saved “{normalized.Name}”." : $"Updated “{normalized.Name}”.");
    }

    /// <summary>Removes a saved report. False when no report carries the id, or this is a partner's request-scoped session.</summary>
    public bool DeleteSavedReport(string id)
    {
        // A partner's request-scoped session or a blank id returns false before the write lock is
        // taken or any file is read.
        if (IsRequestScopedToPartner || string.IsNullOrWhiteSpace(id)) return false;

        return WithDataWriteLock(() => DeleteSavedReportCore(id));
    }

    private bool DeleteSavedReportCore(string id)
    {
        List<SavedReportDefinition> reports;
        try
        {
            // As with saving, an unreadable file makes the delete report false and leaves the file
            // unchanged.
            reports = LoadSavedReportsForWrite();
        }
        catch (InvalidDataException error)
        {
            _log?.LogWarning(error, "Saved report not removed: the saved reports file could not be read and was left unchanged");
            return false;
        }
        // The id is trimmed and compared case-insensitively, and every entry sharing it is
        // removed. When nothing matched, the file is not rewritten.
        if (reports.RemoveAll(report => string.Equals(report.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
            return false;
        WriteSavedReports(reports);
        return true;
    }

    private void WriteSavedReports(IEnumerable<SavedReportDefinition> reports)
    {
        // Reports are stored newest-updated first, and Take keeps at most SavedReportLimit of
        // them, so any older entries past the cap are dropped on write.
        var store = new SavedReportStore
        {
            SchemaVersion = 1,
            Reports = reports.OrderByDescending(report => report.UpdatedAtUtc).Take(SavedReportLimit).ToList()
        };
        // The whole store is serialized and replaces the file's text each time. There is no
        // per-report update.
        WriteDataText(SavedReportsFile, JsonSerializer.Serialize(store, DataServiceWebIndentedJsonContext.Default.SavedReportStore));
    }

    /// <summary>
    /// One consistent read of the transfer / owner-equity category sets for Schedule C
    /// classification, so every caller resolves from the same sets.
    /// </summary>
    public static ScheduleCLineRules BuildScheduleCLineRules(
        IReadOnlyDictionary<int, string> categoryNames,
        IEnumerable<Account> accounts,
        IReadOnlyList<Dictionary<string, string>> scheduleCMappingRows)
        => new(
            categoryNames
                .Where(kv => IsTransferCategory(kv.Value))
                .Select(kv => kv.Key)
                .ToHashSet(),
            AccountTransferCategoryIds(categoryNames, accounts),
            categoryNames
                .Where(kv => ClassifyOwnerEquityCategory(kv.Value) == OwnerEquityFlow.Draw)
                .Select(kv => kv.Key)
                .ToHashSet(),
            categoryNames
                .Where(kv => ClassifyOwnerEquityCategory(kv.Value) == OwnerEquityFlow.Contribution)
                .Select(kv => kv.Key)
                .ToHashSet(),
            new ScheduleCMappedCategories(scheduleCMappingRows));

    /// <summary>The install's Schedule C line rules, for callers that don't already have them.</summary>
    public ScheduleCLineRules LoadScheduleCLineRules()
    {
        // Several categories with the same id collapse to the first one's name, and a null name
        // becomes "", so every classifier receives a string.
        var names = LoadCategories().GroupBy(c => c.CategoryId).ToDictionary(g => g.Key, g => g.First().Name ?? "");
        return BuildScheduleCLineRules(names, LoadAccounts(), ReadScheduleCMappingRows());
    }

    /// <summary>Resolves one stored Schedule C mapping row to its category and catalog line for the year.</summary>
    public static bool TryResolveScheduleCMappingRow(
        int year, IReadOnlyDictionary<string, string> row,
        out int categoryId, out ScheduleCLineDefinition? resolved)
    {
        resolved = null;
        // A missing or non-numeric CategoryId fails here, leaving categoryId at 0 and resolved
        // null.
        if (!int.TryParse(row.GetValueOrDefault("CategoryId"), out categoryId))
            return false;
        // Line code and label are trimmed, while notes are passed as stored. The catalog decides
        // for the given year whether they name a real line.
        if (!ScheduleCLineCatalog.TryResolveMappedLine(
                year,
                (row.GetValueOrDefault("ScheduleCLine") ?? "").Trim(),
                (row.GetValueOrDefault("LineLabel") ?? "").Trim(),
                row.GetValueOrDefault("Notes") ?? "",
                out var line))
            return false;
        resolved = line;
        return true;
    }

    /// <summary>
    /// Everything one effective category line can mean on Schedule C: its outcome and, when it
    /// is held out, the reason. Shared by the tax report and the exporters so they agree on every line.
    /// </summary>
    public static ScheduleCLineDisposition ScheduleCDisposition(
        ScheduleCLineRules rules, bool onOpenBusinessAccount,
        EffectiveCategoryLine line, bool pairedTransfer, bool excludedFromReports)
    {
        // Lines that never reach Schedule C are classed NotBusiness before any category set is
        // consulted.
        if (!LineReachesScheduleC(onOpenBusinessAccount, line))
            return new(ScheduleCLineOutcome.NotBusiness, null);
        var categoryId = line.CategoryId;
        // An owner-equity line on the household account does not belong to the business.
        var draw = rules.OwnerDrawCategoryIds.Contains(categoryId);
        // Owner equity is tested before the transfer and account-named sets, so a category in both
        // gets an owner-equity outcome. A category in both the draw and contribution sets resolves
        // as a draw.
        if (draw || rules.OwnerContributionCategoryIds.Contains(categoryId))
            return onOpenBusinessAccount
                ? new(draw ? ScheduleCLineOutcome.OwnerDraw : ScheduleCLineOutcome.OwnerContribution, null)
                : new(ScheduleCLineOutcome.HeldOut, ScheduleCHeldOutReason.OwnerEquityOnPersonalAccount);
        // From here on the first matching rule supplies the held-out reason. For example, a paired
        // transfer booked to a transfer category reports TransferCategory, not PairedTransfer.
        if (rules.TransferCategoryIds.Contains(categoryId))
            return new(ScheduleCLineOutcome.HeldOut, ScheduleCHeldOutReason.TransferCategory);
        if (rules.AccountNamedCategoryIds.Contains(categoryId))
            return new(ScheduleCLineOutcome.HeldOut, ScheduleCHeldOutReason.AccountNamedCategory);
        if (pairedTransfer)
            return new(ScheduleCLineOutcome.HeldOut, ScheduleCHeldOutReason.PairedTransfer);
        // Exclusion from reports is checked last, so any category-based or transfer reason above
        // wins over it.
        if (excludedFromReports)
            return new(ScheduleCLineOutcome.HeldOut, ScheduleCHeldOutReason.ExcludedFromReports);
        // Only a line that passes every check counts toward Schedule C.
        return new(ScheduleCLineOutcome.Counts, null);
    }

    /// <summary>Whether the line belongs to the open business account's records (rows, report, exports).</summary>
    public static bool LineBelongsToBusinessRecords(
        ScheduleCLineRules rules, bool onOpenBusinessAccount,
        EffectiveCategoryLine line, bool pairedTransfer, bool excludedFromReports, int taxYear)
        => onOpenBusinessAccount
            ? true
            : ScheduleCDisposition(
                rules, onOpenBusinessAccount, line, pairedTransfer, excludedFromReports).Counts
                && rules.Mapped.IsMapped(taxYear, line.CategoryId);

    /// <summary>Whole-transaction convenience over <see cref="LineBelongsToBusinessRecords(ScheduleCLineRules, bool, EffectiveCategoryLine, bool, bool, int)"/>.</summary>
    public static bool LineBelongsToBusinessRecords(
        ScheduleCLineRules rules, bool onOpenBusinessAccount,
        LedgerTransaction parent, EffectiveCategoryLine line)
        => LineBelongsToBusinessRecords(rules,
            onOpenBusinessAccount, line, !string.IsNullOrWhiteSpace(parent.TransferGroupId), parent.ExcludedFromBudget, parent.Date.Year);

    /// <summary>
    /// Whether the household's own books record this row landing on Schedule C — the same
    /// determination every exporter applies, exposed for the family group's combined return.
    /// </summary>
    public static bool IsRecordedPersonalBusinessShare(
        ScheduleCLineRules rules, LedgerTransaction parent, EffectiveCategoryLine line)
        => ScheduleCDisposition(
                rules, onOpenBusinessAccount: false, line,
                pairedTransfer: !string.IsNullOrWhiteSpace(parent.TransferGroupId),
                excludedFromReports: parent.ExcludedFromBudget is true)
            .Counts
            && rules.Mapped.IsMapped(parent.Date.Year, line.CategoryId);

    public ScheduleCReturnHandoff LoadScheduleCReturnHandoff(int year)
    {
        // The handoff is stored as JSON under the year's "ReturnHandoffJson" organizer field.
        var item = LoadTaxOrganizerObject(
            year, "ReturnHandoffJson",
            DataServiceCaseInsensitiveJsonContext.Default.ScheduleCReturnHandoff);
        // The requested year is written over whatever year the stored JSON carried, before
        // cleaning.
        item.Year = year;
        return CleanReturnHandoff(item);
    }

    public void SaveScheduleCReturnHandoff(int year, ScheduleCReturnHandoff item)
    {
        // Cleaning with the year argument makes the saved Year equal the year it is filed under,
        // whatever the item itself said.
        SaveTaxOrganizerObject(
            year,
            "ReturnHandoffJson",
            CleanReturnHandoff(item, year),
            DataServiceCaseInsensitiveJsonContext.Default.ScheduleCReturnHandoff);
    }

    /// <summary>
    /// Builds a new object, clamping every amount and normalizing every answer, then clears the
    /// fields that a "no" answer makes irrelevant. Only "no" triggers clearing; "unsure" or an
    /// unanswered "" keeps the entered amounts.
    /// </summary>
    private static ScheduleCReturnHandoff CleanReturnHandoff(ScheduleCReturnHandoff item, int? year = null)
    {
        // Amounts have a floor of zero. For example, -50 becomes 0, and 125.40 stays 125.40.
        static decimal Amount(decimal value) => Math.Max(0m, value);
        var cleaned = new ScheduleCReturnHandoff
        {
            Year = year ?? item.Year,
            ScheduleCOwnerAttribution = NormalizeAnswer(
                item.ScheduleCOwnerAttribution, "taxpayer", "spouse", "unsure"),
            HasW2Wages = NormalizeAnswer(item.HasW2Wages, "yes", "no", "unsure"),
            OwnerW2SocialSecurityWages = Amount(item.OwnerW2SocialSecurityWages),
            ReturnW2MedicareWages = Amount(item.ReturnW2MedicareWages),
            HasSelfEmployedHealthInsurance = NormalizeAnswer(item.HasSelfEmployedHealthInsurance, "yes", "no", "unsure"),
            SelfEmployedHealthInsurancePremiums = Amount(item.SelfEmployedHealthInsurancePremiums),
            EligibleForEmployerCoverage = NormalizeAnswer(item.EligibleForEmployerCoverage, "yes", "no", "unsure", "not-applicable"),
            HasMarketplaceForm1095A = NormalizeAnswer(item.HasMarketplaceForm1095A, "yes", "no", "unsure", "not-applicable"),
            HasOwnerRetirementContribution = NormalizeAnswer(item.HasOwnerRetirementContribution, "yes", "no", "unsure"),
            OwnerRetirementPlanType = NormalizeAnswer(
                item.OwnerRetirementPlanType, "solo-401k", "sep-ira", "simple-ira", "other", "unsure", "not-applicable"),
            OwnerRetirementContribution = Amount(item.OwnerRetirementContribution),
            SstbStatus = NormalizeAnswer(item.SstbStatus, "yes", "no", "unsure"),
            HasPriorQbiLossCarryforward = NormalizeAnswer(item.HasPriorQbiLossCarryforward, "yes", "no", "unsure"),
            PriorQbiLossCarryforward = Amount(item.PriorQbiLossCarryforward),
            HasOtherBusinessIncome = NormalizeAnswer(item.HasOtherBusinessIncome, "yes", "no", "unsure"),
            HasReportableCashPayments = NormalizeAnswer(item.HasReportableCashPayments, "yes", "no", "unsure"),
            ReportableCashReceiptAmount = Amount(item.ReportableCashReceiptAmount),
            ReportableCashTriggerDate = item.ReportableCashTriggerDate?.Date,
            Form8300Status = NormalizeAnswer(
                item.Form8300Status, "filed", "will-file", "not-filed", "unsure", "not-applicable"),
            Form8300FiledDate = item.Form8300FiledDate?.Date,
            Form8300CustomerStatementStatus = NormalizeAnswer(
                item.Form8300CustomerStatementStatus, "furnished", "will-furnish", "not-furnished",
                "unsure", "not-applicable"),
            HasSalesTaxObligation = NormalizeAnswer(item.HasSalesTaxObligation, "yes", "no", "unsure"),
            SalesTaxJurisdictions = CleanPlainText(item.SalesTaxJurisdictions, 300),
            SalesTaxRecordsReconciled = NormalizeAnswer(item.SalesTaxRecordsReconciled, "yes", "no", "unsure", "not-applicable"),
            SalesTaxIncludedInReceipts = NormalizeAnswer(item.SalesTaxIncludedInReceipts, "yes", "no", "unsure", "not-applicable"),
            SalesTaxOpeningPayable = Amount(item.SalesTaxOpeningPayable),
            SalesTaxCollected = Amount(item.SalesTaxCollected),
            SalesTaxRemitted = Amount(item.SalesTaxRemitted),
            SalesTaxRefundedToCustomers = Amount(item.SalesTaxRefundedToCustomers),
            SalesTaxYearEndPayable = Amount(item.SalesTaxYearEndPayable),
            Notes = CleanPlainText(item.Notes, 1000)
        };

        // With no W-2 wages, both wage figures are zeroed even if amounts were entered.
        if (cleaned.HasW2Wages == "no")
        {
            cleaned.OwnerW2SocialSecurityWages = 0;
            cleaned.ReturnW2MedicareWages = 0;
        }
        // With no self-employed health insurance, the premium is zeroed and both coverage
        // questions are marked not-applicable rather than left unanswered.
        if (cleaned.HasSelfEmployedHealthInsurance == "no")
        {
            cleaned.SelfEmployedHealthInsurancePremiums = 0;
            cleaned.EligibleForEmployerCoverage = "not-applicable";
            cleaned.HasMarketplaceForm1095A = "not-applicable";
        }
        if (cleaned.HasOwnerRetirementContribution == "no")
        {
            cleaned.OwnerRetirementPlanType = "not-applicable";
            cleaned.OwnerRetirementContribution = 0;
        }
        if (cleaned.HasPriorQbiLossCarryforward == "no") cleaned.PriorQbiLossCarryforward = 0;
        // A "no" on reportable cash clears every Form 8300 field. Otherwise the filed date
        // survives only when the status is "filed", so "will-file" with a date ends up with the
        // date set to null.
        if (cleaned.HasReportableCashPayments == "no")
        {
            cleaned.ReportableCashReceiptAmount = 0;
            cleaned.ReportableCashTriggerDate = null;
            cleaned.Form8300Status = "not-applicable";
            cleaned.Form8300FiledDate = null;
            cleaned.Form8300CustomerStatementStatus = "not-applicable";
        }
        else if (cleaned.Form8300Status != "filed")
        {
            cleaned.Form8300FiledDate = null;
        }
        // A "no" on sales tax empties the jurisdictions, marks both sales-tax questions
        // not-applicable and zeroes all five balances.
        if (cleaned.HasSalesTaxObligation == "no")
        {
            cleaned.SalesTaxJurisdictions = "";
            cleaned.SalesTaxRecordsReconciled = "not-applicable";
            cleaned.SalesTaxIncludedInReceipts = "not-applicable";
            cleaned.SalesTaxOpeningPayable = 0;
            cleaned.SalesTaxCollected = 0;
            cleaned.SalesTaxRemitted = 0;
            cleaned.SalesTaxRefundedToCustomers = 0;
            cleaned.SalesTaxYearEndPayable = 0;
        }
        return cleaned;
    }

    /// <summary>
    /// Each organizer answer is its own setting. For year y and field "City" the key is
    /// "TaxOrganizer:y:City".
    /// </summary>
    private static string TaxOrganizerKey(int year, string field) =>
        $"TaxOrganizer:{year}:{field}";

    public ScheduleCTaxOrganizer LoadScheduleCTaxOrganizer(int year)
    {
        // Missing settings read as "" and stored values are trimmed.
        string Read(string field) => ReadBusinessSettingString(TaxOrganizerKey(year, field), "").Trim();
        // Missing amounts read as 0, and negative stored amounts are raised to 0.
        decimal Amount(string field) => Math.Max(0m, ReadBusinessSetting(TaxOrganizerKey(year, field), 0m));
        var meals = ScheduleCMealsTreatment.Normalize(Read("MealsDeductionMethod"));
        // The preparer figure is parsed from its string with the invariant culture, rather than
        // through Amount, so a missing or unparsable value can be told apart from a real zero.
        var hasPreparerAmount = decimal.TryParse(
            Read("MealsPreparerDeductibleAmount"), NumberStyles.Any,
            CultureInfo.InvariantCulture, out var preparerAmount);
        if (meals == "preparer-amount" && (!hasPreparerAmount || preparerAmount < 0))
        {
            // A preparer amount was chosen, but its figure is missing or corrupt. Readiness
            // must not treat a chosen-but-empty amount as complete, so re-open the question.
            meals = "";
            preparerAmount = 0;
        }
        // Most answers are returned as trimmed stored text without validation. The fingerprint is
        // lowercased so later comparisons ignore case, and AtRiskStatus keeps only "all", "some"
        // or "unsure".
        return new ScheduleCTaxOrganizer
        {
            Year = year,
            EntityTaxTreatment = Read("EntityTaxTreatment"),
            DistinctBusinessScope = Read("DistinctBusinessScope"),
            AddressLine1 = Read("AddressLine1"),
            City = Read("City"),
            State = Read("State"),
            PostalCode = Read("PostalCode"),
            EinHandling = Read("EinHandling"),
            MaterialParticipation = Read("MaterialParticipation"),
            Payments1099Required = Read("Payments1099Required"),
            Payments1099Filed = Read("Payments1099Filed"),
            AllIncomeRecorded = Read("AllIncomeRecorded"),
            ReceivedFormsReconciled = Read("ReceivedFormsReconciled"),
            ProcessorGrossRecorded = Read("ProcessorGrossRecorded"),
            Forms1099NecAmount = Amount("Forms1099NecAmount"),
            Forms1099MiscAmount = Amount("Forms1099MiscAmount"),
            Forms1099KAmount = Amount("Forms1099KAmount"),
            HasInventory = Read("HasInventory"),
            HasEmployees = Read("HasEmployees"),
            HasMultiStateActivity = Read("HasMultiStateActivity"),
            MealsDeductionMethod = meals,
            MealsPreparerDeductibleAmount = preparerAmount,
            MealsReviewedGrossAmount = Amount("MealsReviewedGrossAmount"),
            MealsReviewedSourceFingerprint = Read("MealsReviewedSourceFingerprint").ToLowerInvariant(),
            AtRiskStatus = TaxOrganizerAnswer.Normalize(Read("AtRiskStatus"), "all", "some", "unsure")
        };
    }

    /// <summary>
    /// Whole-book Schedule C tax readiness, reusing the already-computed report when the caller has
    /// one so this never recomputes the full-year report on its own.
    /// </summary>
    public ScheduleCTaxReadinessReport GetScheduleCTaxReadiness(int year, ScheduleCReport? scheduleC = null)
    {
        // Logged miles for Schedule C Part IV readiness.
        var mileageRows = ReadBusinessMileageRows()
            .Where(row => DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var when) && when.Year == year)
            .ToList();

        // Whether this year has an ACTUAL home-office figure: the stored method is actual, or automatic
        // with actual the larger of the two.
        var homeOffice = LoadHomeOffice(year);
        // In automatic mode a tie between actual and simplified does not count as actual, because
        // actual must be strictly larger.
        var hasActualHomeOffice = homeOffice.IsConfigured &&
            (string.Equals(homeOffice.Method, "actual", StringComparison.OrdinalIgnoreCase) ||
             (string.Equals(homeOffice.Method, "auto", StringComparison.OrdinalIgnoreCase) &&
              homeOffice.ActualDeduction > homeOffice.SimplifiedDeduction));

        // Fixed assets reviewed for this year.
        var assetReviews = LoadScheduleCAssetReviews(year);

        // Passing an existing report avoids a second full-year computation. Every other fact is
        // loaded fresh for the year, and the return handoff is marked as required.
        return ScheduleCTaxReadiness.Compose(new ScheduleCTaxReadinessFacts
        {
            ScheduleC = scheduleC ?? GetScheduleCReport(year),
            Identity = LoadScheduleCIdentity(),
            Organizer = LoadScheduleCTaxOrganizer(year),
            HasMileage = mileageRows.Count > 0,
            LoggedBusinessMiles = mileageRows.Sum(row => Math.Max(0m, ParseMoney(row.GetValueOrDefault("Miles")))),
            Vehicles = LoadScheduleCVehicles(year),
            Contractors = LoadScheduleCContractorReviews(year),
            HasAssets = assetReviews.Count > 0,
            HasActualHomeOffice = hasActualHomeOffice,
            HomeOffice = homeOffice,
            HomeOfficeOrganizer = LoadScheduleCHomeOfficeOrganizer(year),
            Assets = assetReviews,
            Cogs = LoadScheduleCCogsOrganizer(year),
            Accrual = LoadScheduleCAccrualOrganizer(year),
            ReturnHandoff = LoadScheduleCReturnHandoff(year),
            RequireReturnHandoff = true
        });
    }

    /// <summary>Total miles driven for the business in the year, as logged (zero when none).</summary>
    public decimal GetScheduleCLoggedBusinessMiles(int year)
    {
        // Uses the same filter as readiness: rows whose Date does not parse with the invariant
        // culture are skipped, and negative or unparsable miles add nothing.
        return ReadBusinessMileageRows()
            .Where(row => DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var when) && when.Year == year)
            .Sum(row => Math.Max(0m, ParseMoney(row.GetValueOrDefault("Miles"))));
    }

    public IReadOnlyList<ScheduleCContractorOrganizer> LoadScheduleCContractors(int year)
    {
        try
        {
            // The strict loader throws TaxOrganizerUnreadableException when the stored data cannot
            // be read.
            return LoadScheduleCContractorsStrict(year);
        }
        catch (TaxOrganizerUnreadableException)
        {
            // An unreadable store yields an empty list here, which looks the same as a year with
            // no contractors.
            return [];
        }
    }

    // A stored answer is kept only when it is one of the allowed values (case and surrounding
    // space ignored); anything else reads as not answered, "".
    private static string NormalizeAnswer(string? answer, params string[] allowed)
    {
        // For example, " Yes " becomes "yes" and is kept when "yes" is allowed. "maybe" or null
        // becomes "". The allowed values are compared exactly, so they must be lowercase.
        var value = (answer ?? "").Trim().ToLowerInvariant();
        return allowed.Contains(value, StringComparer.Ordinal) ? value : "";
    }
}
