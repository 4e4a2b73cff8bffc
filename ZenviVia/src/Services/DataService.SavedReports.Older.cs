/*
 * Gives the household service its retirement, Social Security, tax, ACA and scenario entry points,
 * its saved-report storage and its Schedule C tax-season data. The planning members are thin
 * pass-throughs to the FinanceCore engines; the ones that need a base year pass
 * DateTime.Today.Year, and most pass EmptyRsuMap unless RSU upside is requested. Saved reports
 * live in one JSON file. Loading drops entries that normalize to null, keeps one entry per id,
 * sorts newest first and caps the list. Save and delete run inside WithDataWriteLock, check that
 * the file can be read, then rewrite the whole file. Return-handoff answers are cleaned both
 * before storage and after loading.
 */
namespace ZenviVia.Services;

using System.Globalization;
using System.Text.Json;
using ZenviVia.FinanceCore;
using Microsoft.Extensions.Logging;

public partial class DataService
{
    /// <summary>
    /// The base year comes from DateTime.Today, so the same inputs give a projection anchored one
    /// year later once the calendar year turns.
    /// </summary>
    public RetirementProjection ProjectRetirement(RetirementInputs i, bool includeRsuUpside = false)
    {
        // Projection should show the plan, not accidentally own correlated downside.
        // RSU stays available, but it has to be opted into in scenario planning instead
        // of being added to every projection by default.
        return RetirementProjectionEngine.ProjectRetirement(i, includeRsuUpside ? BuildRsuYearMap() : EmptyRsuMap, DateTime.Today.Year);
    }

    // Confidence band for the retirement plan; delegates to the shared assessor.
    public RetirementConfidence AssessRetirementConfidence(RetirementInputs i)
    {
        return RetirementConfidenceAssessor.Assess(i);
    }

    /// <summary>
    /// Trials and seed go to the engine unchanged as named arguments, and the RSU map is picked the
    /// same way as in ProjectRetirement, so both agree when includeRsuUpside matches.
    /// </summary>
    public MonteCarloResult RunMonteCarlo(RetirementInputs i, int trials = 1000, int? seed = null, bool includeRsuUpside = false)
    {
        // Same stance: RSU upside only when it is opted into.
        return RetirementProjectionEngine.RunMonteCarlo(i, includeRsuUpside ? BuildRsuYearMap() : EmptyRsuMap, DateTime.Today.Year, trials: trials, seed: seed);
    }

    // ─── Social Security claim-time ─────────────────────────────────────────

    public static decimal FraForBirthYear(int birthYear) => SocialSecurityMath.FraForBirthYear(birthYear);

    // The claim-time engine: claim age <-> benefit. Thin wrappers over the
    // shared core in SocialSecurityMath. They delegate, so behavior is unchanged.
    public static decimal FraFor(DateTime? birthDate) => SocialSecurityMath.FraFor(birthDate);
    /// <summary>
    /// If a caller leaves out fra, 67 is used rather than the value FraForBirthYear or FraFor would
    /// give, so pass the claimant's own FRA when it is known.
    /// </summary>
    public decimal SsBenefitMultiplier(int claimAge, decimal fra = 67m) => SocialSecurityMath.SsBenefitMultiplier(claimAge, fra);
    /// <summary>
    /// This and SsBenefitAt run the same claim-age conversion in opposite directions, from a
    /// benefit at claimAge back to PIA and from PIA forward to a benefit, and both default fra to
    /// 67.
    /// </summary>
    public decimal SsPiaFromBenefit(decimal benefit, int claimAge, decimal fra = 67m) => SocialSecurityMath.SsPiaFromBenefit(benefit, claimAge, fra);
    public decimal SsBenefitAt(decimal pia, int claimAge, decimal fra = 67m) => SocialSecurityMath.SsBenefitAt(pia, claimAge, fra);

    // ─── Spousal benefit ─────────────────────────────────────────────────────
    // A spouse may receive a spousal benefit based on the OTHER spouse's
    // primary insurance amount (PIA). Delegates to the shared core; behavior unchanged.
    public decimal SpousalReductionFactor(int claimantClaimAge, decimal claimantFra = 67m) => SocialSecurityMath.SpousalReductionFactor(claimantClaimAge, claimantFra);
    /// <summary>
    /// Like SpousalReductionFactor, this depends only on the claimant's claim age and FRA.
    /// SpousalBenefit then applies the result to the other spouse's PIA.
    /// </summary>
    public decimal SsSpousalMultiplier(int claimantClaimAge, decimal claimantFra = 67m) => SocialSecurityMath.SsSpousalMultiplier(claimantClaimAge, claimantFra);
    /// <summary>
    /// The base is the other spouse's PIA, not the claimant's, and claimant FRA defaults to 67 when
    /// omitted.
    /// </summary>
    public decimal SpousalBenefit(decimal otherPia, int claimantClaimAge, decimal claimantFra = 67m) => SocialSecurityMath.SpousalBenefit(otherPia, claimantClaimAge, claimantFra);
    /// <summary>
    /// Takes both PIAs because the result combines the claimant's own benefit with the spousal
    /// amount based on the other spouse's PIA.
    /// </summary>
    public decimal EffectiveSpousalToppedBenefit(decimal claimantPia, decimal otherPia, int claimantClaimAge, decimal claimantFra = 67m)
        => SocialSecurityMath.EffectiveSpousalToppedBenefit(claimantPia, otherPia, claimantClaimAge, claimantFra);

    // ─── Survivor benefit ────────────────────────────────────────────────────
    // When one spouse dies, the survivor may receive a survivor benefit based
    // on the decedent's benefit and PIA, adjusted for the survivor's claim age.
    // Delegates to the shared core; unchanged.
    public decimal SurvivorAgeReductionFactor(int survivorClaimAge, decimal survivorFra)
        => SocialSecurityMath.SurvivorAgeReductionFactor(survivorClaimAge, survivorFra);

    /// <summary>
    /// This overload takes no survivor claim age or FRA, so any survivor age adjustment is only
    /// available through the four-argument overload below.
    /// </summary>
    public decimal SurvivorBenefit(decimal deceasedActualBenefit, decimal deceasedPia)
        => SocialSecurityMath.SurvivorBenefit(deceasedActualBenefit, deceasedPia);

    /// <summary>
    /// Adds the survivor's claim age and FRA, which SurvivorAgeReductionFactor also takes, to the
    /// decedent's actual benefit and PIA.
    /// </summary>
    public decimal SurvivorBenefit(decimal deceasedActualBenefit, decimal deceasedPia, int survivorClaimAge, decimal survivorFra)
        => SocialSecurityMath.SurvivorBenefit(deceasedActualBenefit, deceasedPia, survivorClaimAge, survivorFra);

    // The survivor's age when the survivor benefit starts. Delegates to the shared
    // core; behavior unchanged.
    public static int SurvivorStartAge(int survivorCurrentAge, int survivorClaimAge, int deceasedCurrentAge, int deceasedDeathAge)
        => SocialSecurityMath.SurvivorStartAge(survivorCurrentAge, survivorClaimAge, deceasedCurrentAge, deceasedDeathAge);

    /// <summary>
    /// Works from the whole RetirementInputs, not from separate PIAs and ages, so the household's
    /// own claim settings drive the outlook.
    /// </summary>
    public SpousalSurvivorOutlook ComputeSpousalSurvivor(RetirementInputs i) => SocialSecurityMath.ComputeSpousalSurvivor(i);

    // Claim-age sweep over the primary claimant's ages; RSU upside stays out.
    public ClaimScenarioSet RunClaimScenarios(RetirementInputs baseInputs, int[] primaryClaimAges)
        => ClaimAndStrategyScenarios.RunClaimScenarios(baseInputs, primaryClaimAges, EmptyRsuMap, DateTime.Today.Year);

    // RMD age by birth year (delegates to the shared core, which owns the law).
    public static int RmdAgeForBirthYear(int birthYear) => RmdRules.RmdAgeForBirthYear(birthYear);

    // ── Federal ordinary-income bracket math ───────────────────────────────
    // Standard deduction + senior deduction + federal brackets is
    // what makes the Tax-Bracket Valley computable.
    // The math below delegates to the shared FinanceCore cores
    // (FederalTaxMath, TaxValleyMath); behavior is unchanged.

    private static decimal[] BracketTops(bool single) => FederalTaxMath.BracketTops(single);
    /// <summary>
    /// Public, unlike BracketTops above it. Both choose their figures only from the single flag.
    /// </summary>
    public static decimal StdDeduction(bool single) => FederalTaxMath.StdDeduction(single);

    /// <summary>
    /// Omitting single selects the non-single figures, so callers for a single filer must pass true
    /// explicitly.
    /// </summary>
    public decimal TaxableSs(decimal totalSsAnnual, decimal otherTaxableIncome, bool single = false)
        => FederalTaxMath.TaxableSs(totalSsAnnual, otherTaxableIncome, single);

    /// <summary>
    /// Same default as TaxableSs: taxable income is read against the non-single brackets unless
    /// single is true.
    /// </summary>
    public decimal MarginalRateAt(decimal taxableIncome, bool single = false)
        => FederalTaxMath.MarginalRateAt(taxableIncome, single);

    /// <summary>
    /// The year and the baseline MAGI are explicit, so the result depends on the year the caller
    /// passes and not on today's date.
    /// </summary>
    public static decimal ComputeSeniorDeduction(bool single, int seniorCount, decimal baselineMagi, int calendarYear)
        => FederalTaxMath.ComputeSeniorDeduction(single, seniorCount, baselineMagi, calendarYear);

    /// <summary>
    /// This overload takes a fixed deduction. Use the Func overload below when the deduction itself
    /// depends on MAGI, as the senior deduction does through baselineMagi.
    /// </summary>
    public decimal ConversionHeadroom(decimal bracketTop, decimal realSs, decimal otherOrdinary, decimal deduction, bool single)
        => FederalTaxMath.ConversionHeadroom(bracketTop, realSs, otherOrdinary, deduction, single);

    /// <summary>
    /// The deduction is given as a function of MAGI, so the engine can evaluate it at the MAGI a
    /// candidate conversion produces rather than at one fixed amount.
    /// </summary>
    public decimal ConversionHeadroom(decimal bracketTop, decimal realSs, decimal otherOrdinary, Func<decimal, decimal> deductionAtMagi, bool single)
        => FederalTaxMath.ConversionHeadroom(bracketTop, realSs, otherOrdinary, deductionAtMagi, single);

    /// <summary>
    /// Aims at a target MAGI rather than a bracket top, with the same SS and ordinary-income inputs
    /// as ConversionHeadroom but no deduction argument.
    /// </summary>
    public decimal ConversionToReachMagi(decimal targetMagi, decimal realSs, decimal otherOrdinary, bool single)
        => FederalTaxMath.ConversionToReachMagi(targetMagi, realSs, otherOrdinary, single);

    public TaxValleyAnalysis ComputeTaxValley(RetirementInputs i) => TaxValleyMath.ComputeTaxValley(i);

    // ─────────────────────────────────────────────────────────────────────
    // Tax-Bracket Valley confidence score, by delegation to the shared
    // TaxValleyConfidenceAssessor.
    // ─────────────────────────────────────────────────────────────────────

    public TaxValleyConfidence AssessTaxValleyConfidence(RetirementInputs i)
        => TaxValleyConfidenceAssessor.Assess(i);

    // ─────────────────────────────────────────────────────────────────────
    // ACA premium tax credit math. The applicable-percentage rule and the
    // subsidy analysis are owned by the shared AcaMath core.
    // ─────────────────────────────────────────────────────────────────────
    public static decimal AcaApplicablePercent(decimal fplPct, string rule, decimal topRate)
        => AcaMath.AcaApplicablePercent(fplPct, rule, topRate);

    /// <summary>
    /// Takes the whole RetirementInputs. AcaApplicablePercent above is the lower-level piece with
    /// the rule and top rate given explicitly.
    /// </summary>
    public AcaAnalysis ComputeAca(RetirementInputs i) => AcaMath.ComputeAca(i);

    public AcaConfidence AssessAcaConfidence(RetirementInputs i)
        => AcaConfidenceAssessor.Assess(i);

    /// <summary>
    /// isApplicable is passed through unchanged, so the caller decides whether the scenario applies
    /// before the assessor scores it.
    /// </summary>
    public BtSimConfidence AssessBtSimConfidence(RetirementInputs i, bool isApplicable)
        => BtSimConfidenceAssessor.Assess(i, isApplicable);

    // ─── Strategy comparison spine ─────────────────────────────────────────────
    // RunStrategyScenarios runs one named case per spec through the shared engine,
    // so every comparison agrees with what the simulator draws down.
    // Spending and savings scenarios ride the same spine. RSU upside stays out of all of them.
    public StrategyScenarioSet RunStrategyScenarios(RetirementInputs baseInputs, params (string, int, int, int)[] specs)
        => ClaimAndStrategyScenarios.RunStrategyScenarios(baseInputs, EmptyRsuMap, DateTime.Today.Year, specs);

    /// <summary>
    /// Each spec is one named case with a single decimal, run through the same engine and base year
    /// as RunStrategyScenarios.
    /// </summary>
    public StrategyScenarioSet RunSpendingScenarios(RetirementInputs baseInputs, params (string, decimal)[] specs)
        => ClaimAndStrategyScenarios.RunSpendingScenarios(baseInputs, EmptyRsuMap, DateTime.Today.Year, specs);

    /// <summary>
    /// Each spec is one named case with two decimals, and the same empty RSU map and current base
    /// year apply.
    /// </summary>
    public StrategyScenarioSet RunSavingsScenarios(RetirementInputs baseInputs, params (string, decimal, decimal)[] specs)
        => ClaimAndStrategyScenarios.RunSavingsScenarios(baseInputs, EmptyRsuMap, DateTime.Today.Year, specs);

    // ─── Saved reports ──────────────────────────────────────────────────────

    public IReadOnlyList<SavedReportDefinition> LoadSavedReports()
    {
        // Any read, parse or normalization failure is caught and turned into an empty list.
        // Callers therefore cannot tell "no reports" from "unreadable file" by the result alone,
        // which is why the write paths call SavedReportsReadable first.
        try
        {
            // A missing file is the normal first-run state and gives an empty list without
            // logging.
            if (!DataFileExists(SavedReportsFile))
            {
                return Array.Empty<SavedReportDefinition>();
            }

            // A JSON document that is literally null deserializes to null and becomes an empty
            // store. In the chain that follows, entries NormalizeStored turns into null are
            // dropped, and ids "abc" and "ABC" are grouped as one because grouping ignores case;
            // of those, only the entry with the later UpdatedAtUtc survives.
            var store = JsonSerializer.Deserialize<SavedReportStore>(ReadDataText(SavedReportsFile), SavedReportJson) ?? new SavedReportStore();
            // One entry per id (the most recently updated), newest first, capped at the limit.
            return store.Reports
                .Select(SavedReportDefinition.NormalizeStored)
                .Where(report => report != null)
                .Cast<SavedReportDefinition>()
                .GroupBy(report => report.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(report => report.UpdatedAtUtc).First())
                .OrderByDescending(report => report.UpdatedAtUtc)
                .Take(SavedReportLimit)
                .ToList();
        }
        catch (Exception ex)
        {
            // The logger may be absent, in which case the failure is swallowed silently and the
            // empty list is still returned.
            _log?.LogWarning(ex, "Saved reports could not be read; the transaction ledger is unchanged");
            return Array.Empty<SavedReportDefinition>();
        }
    }

    /// <summary>
    /// The partner-scoped refusal happens before the write lock is taken, so a partner request
    /// never touches the file.
    /// </summary>
    public SavedReportSaveResult SaveReport(SavedReportDraft draft, DateTime? nowUtc = null)
    {
        if (IsRequestScopedToPartner)
        {
            return SavedReportSaveResult.Fail("Saved reports are managed from the household holder view.");
        }

        // Validation, load, merge and write all happen inside the one WithDataWriteLock call, so
        // the list SaveReportCore modifies is the one it read within that same call.
        return WithDataWriteLock(() => SaveReportCore(draft, nowUtc));
    }

    private SavedReportSaveResult SaveReportCore(SavedReportDraft draft, DateTime? nowUtc)
    {
        // Every check below runs on the normalized report, not on the raw draft, so the draft's
        // own values are never validated directly.
        var normalized = SavedReportDefinition.FromDraft(draft);
        if (string.IsNullOrWhiteSpace(normalized.Name))
        {
            return SavedReportSaveResult.Fail("Name this report before saving it.");
        }
        if (!SavedReportDateRanges.IsValid(normalized.DateRange))
        {
            return SavedReportSaveResult.Fail("Choose a valid date window.");
        }
        // Only "custom" needs a bound, and one bound is enough. Neither bound present fails here.
        if (normalized.DateRange == "custom" && !normalized.CustomFrom.HasValue && !normalized.CustomUntil.HasValue)
        {
            return SavedReportSaveResult.Fail("A custom window needs a start date, an end date, or both.");
        }
        // This order check runs whenever both bounds are set, even when the range is not "custom".
        // A start one day after the end fails; equal start and end pass.
        if (normalized.CustomFrom.HasValue && normalized.CustomUntil.HasValue && normalized.CustomFrom.Value > normalized.CustomUntil.Value)
        {
            return SavedReportSaveResult.Fail("The report start date must be on or before the end date.");
        }

        // Without this check, an unreadable file would load as an empty list, and the write below
        // would replace every stored report with just this one.
        if (!SavedReportsReadable())
        {
            return SavedReportSaveResult.Fail("Saved reports could not be read. Try again in a moment.");
        }
        // Matching by id comes first. A blank id, or an id not found, falls back to a
        // case-insensitive name match. A draft with no id named "Monthly" therefore overwrites a
        // stored "monthly" and keeps that report's id and creation time.
        var reports = LoadSavedReports().ToList();
        // An existing report is matched by id, or else by name.
        var index = !string.IsNullOrWhiteSpace(normalized.Id)
            ? reports.FindIndex(report => string.Equals(report.Id, normalized.Id, StringComparison.OrdinalIgnoreCase))
            : -1;
        if (index < 0)
        {
            index = reports.FindIndex(report => string.Equals(report.Name, normalized.Name, StringComparison.OrdinalIgnoreCase));
        }
        // The cap applies only to new reports, so an existing one can still be updated when the
        // list is full.
        if (index < 0 && reports.Count >= SavedReportLimit)
        {
            return SavedReportSaveResult.Fail($"You can keep up to {SavedReportLimit} saved reports. Remove one before adding another.");
        }

        // A supplied nowUtc makes timestamps predictable. ToUniversalTime treats a value of kind
        // Unspecified as local time and shifts it.
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        var existing = index >= 0 ? reports[index] : null;
        // New reports get a GUID in the "N" format, 32 hex digits with no hyphens. Updates keep
        // the stored id even when they were matched by name.
        normalized.Id = existing?.Id ?? Guid.NewGuid().ToString("N");
        // Creation time survives updates; only UpdatedAtUtc moves forward.
        normalized.CreatedAtUtc = existing?.CreatedAtUtc ?? now;
        normalized.UpdatedAtUtc = now;
        if (index >= 0)
        {
            // Replacing or appending leaves list order unimportant, because WriteSavedReports
            // re-sorts by UpdatedAtUtc.
            reports[index] = normalized;
        }
        else
        {
            reports.Add(normalized);
        }

        // The whole file is rewritten from the merged list; nothing is appended in place.
        WriteSavedReports(reports);
        // The message wording depends on whether an existing report was matched, by id or by name.
        return SavedReportSaveResult.Ok(normalized, existing == null ? $"Saved “{normalized.Name}”." : $"Updated “{normalized.Name}”.");
    }

    /// <summary>
    /// Returns false without taking the lock for partner scope or a blank id. It returns true only
    /// when at least one entry was removed and the file was rewritten.
    /// </summary>
    public bool DeleteSavedReport(string id)
    {
        if (IsRequestScopedToPartner || string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        return WithDataWriteLock(() => DeleteSavedReportCore(id));
    }

    private bool DeleteSavedReportCore(string id)
    {
        // Same guard as in SaveReportCore: an unreadable file would otherwise load as empty and be
        // overwritten.
        if (!SavedReportsReadable())
        {
            return false;
        }
        var reports = LoadSavedReports().ToList();
        // The given id is trimmed and compared without regard to case. No match means no write, so
        // the file is left untouched.
        if (reports.RemoveAll(report => string.Equals(report.Id, id.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return false;
        }

        WriteSavedReports(reports);
        return true;
    }

    /// <summary>
    /// Repeats the deserialize and normalize steps of LoadSavedReports, without grouping, to find
    /// out whether they would throw. A missing file counts as readable.
    /// </summary>
    private bool SavedReportsReadable()
    {
        try
        {
            if (DataFileExists(SavedReportsFile))
            {
                var store = JsonSerializer.Deserialize<SavedReportStore>(ReadDataText(SavedReportsFile), SavedReportJson) ?? new SavedReportStore();
                // ToList forces the lazy Select, so an exception inside NormalizeStored for any
                // entry surfaces here and makes the method return false.
                _ = store.Reports.Select(SavedReportDefinition.NormalizeStored).ToList();
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sorts newest first and trims to SavedReportLimit before writing, so the stored file never
    /// holds more than the limit. SchemaVersion is always written as 1.
    /// </summary>
    private void WriteSavedReports(IEnumerable<SavedReportDefinition> reports)
    {
        var store = new SavedReportStore
        {
            SchemaVersion = 1,
            Reports = reports
                .OrderByDescending(report => report.UpdatedAtUtc)
                .Take(SavedReportLimit)
                .ToList()
        };
        // Serialized with SavedReportJson, the same options LoadSavedReports and
        // SavedReportsReadable read with.
        WriteDataText(SavedReportsFile, JsonSerializer.Serialize(store, SavedReportJson));
    }

    // ─── Schedule C return handoff and tax organizer ────────────────────────

    public ScheduleCReturnHandoff LoadScheduleCReturnHandoff(int year)
    {
        // The stored Year is overwritten with the requested year before cleaning, so a mismatched
        // stored value never reaches callers.
        var handoff = LoadTaxOrganizerObject<ScheduleCReturnHandoff>(year, "ReturnHandoffJson");
        handoff.Year = year;
        return CleanReturnHandoff(handoff);
    }

    public void SaveScheduleCReturnHandoff(int year, ScheduleCReturnHandoff item)
    {
        // Cleaning with an explicit year makes the stored Year the argument, not item.Year.
        SaveTaxOrganizerObject(year, "ReturnHandoffJson", CleanReturnHandoff(item, year));
    }

    /// <summary>
    /// Builds a new object rather than changing item. Amounts are floored at zero, for example -250
    /// becomes 0. Choices go through NormalizeChoice with each field's allowed list, free text is
    /// capped at 300 or 1000 characters by CleanText, and dates lose their time of day. An "unsure"
    /// answer keeps its dependent details; only "no" clears them.
    /// </summary>
    private static ScheduleCReturnHandoff CleanReturnHandoff(ScheduleCReturnHandoff item, int? year = null)
    {
        // Floors a negative amount at zero and passes any other amount through.
        static decimal Amount(decimal value) => Math.Max(0m, value);

        var clean = new ScheduleCReturnHandoff
        {
            Year = year ?? item.Year,
            ScheduleCOwnerAttribution = NormalizeChoice(item.ScheduleCOwnerAttribution, new[] { "taxpayer", "spouse", "unsure" }),
            HasW2Wages = NormalizeChoice(item.HasW2Wages, new[] { "yes", "no", "unsure" }),
            OwnerW2SocialSecurityWages = Amount(item.OwnerW2SocialSecurityWages),
            ReturnW2MedicareWages = Amount(item.ReturnW2MedicareWages),
            HasSelfEmployedHealthInsurance = NormalizeChoice(item.HasSelfEmployedHealthInsurance, new[] { "yes", "no", "unsure" }),
            SelfEmployedHealthInsurancePremiums = Amount(item.SelfEmployedHealthInsurancePremiums),
            EligibleForEmployerCoverage = NormalizeChoice(item.EligibleForEmployerCoverage, new[] { "yes", "no", "unsure", "not-applicable" }),
            HasMarketplaceForm1095A = NormalizeChoice(item.HasMarketplaceForm1095A, new[] { "yes", "no", "unsure", "not-applicable" }),
            HasOwnerRetirementContribution = NormalizeChoice(item.HasOwnerRetirementContribution, new[] { "yes", "no", "unsure" }),
            OwnerRetirementPlanType = NormalizeChoice(item.OwnerRetirementPlanType, new[] { "solo-401k", "sep-ira", "simple-ira", "other", "unsure", "not-applicable" }),
            OwnerRetirementContribution = Amount(item.OwnerRetirementContribution),
            SstbStatus = NormalizeChoice(item.SstbStatus, new[] { "yes", "no", "unsure" }),
            HasPriorQbiLossCarryforward = NormalizeChoice(item.HasPriorQbiLossCarryforward, new[] { "yes", "no", "unsure" }),
            PriorQbiLossCarryforward = Amount(item.PriorQbiLossCarryforward),
            HasOtherBusinessIncome = NormalizeChoice(item.HasOtherBusinessIncome, new[] { "yes", "no", "unsure" }),
            HasReportableCashPayments = NormalizeChoice(item.HasReportableCashPayments, new[] { "yes", "no", "unsure" }),
            ReportableCashReceiptAmount = Amount(item.ReportableCashReceiptAmount),
            ReportableCashTriggerDate = item.ReportableCashTriggerDate?.Date,
            Form8300Status = NormalizeChoice(item.Form8300Status, new[] { "filed", "will-file", "not-filed", "unsure", "not-applicable" }),
            Form8300FiledDate = item.Form8300FiledDate?.Date,
            Form8300CustomerStatementStatus = NormalizeChoice(item.Form8300CustomerStatementStatus, new[] { "furnished", "will-furnish", "not-furnished", "unsure", "not-applicable" }),
            HasSalesTaxObligation = NormalizeChoice(item.HasSalesTaxObligation, new[] { "yes", "no", "unsure" }),
            SalesTaxJurisdictions = CleanText(item.SalesTaxJurisdictions, 300),
            SalesTaxRecordsReconciled = NormalizeChoice(item.SalesTaxRecordsReconciled, new[] { "yes", "no", "unsure", "not-applicable" }),
            SalesTaxIncludedInReceipts = NormalizeChoice(item.SalesTaxIncludedInReceipts, new[] { "yes", "no", "unsure", "not-applicable" }),
            SalesTaxOpeningPayable = Amount(item.SalesTaxOpeningPayable),
            SalesTaxCollected = Amount(item.SalesTaxCollected),
            SalesTaxRemitted = Amount(item.SalesTaxRemitted),
            SalesTaxRefundedToCustomers = Amount(item.SalesTaxRefundedToCustomers),
            SalesTaxYearEndPayable = Amount(item.SalesTaxYearEndPayable),
            Notes = CleanText(item.Notes, 1000)
        };

        // A "no" answer clears the details that depend on it.
        if (clean.HasW2Wages == "no")
        {
            // Both wage amounts reset when there are no W-2 wages.
            clean.OwnerW2SocialSecurityWages = 0m;
            clean.ReturnW2MedicareWages = 0m;
        }
        if (clean.HasSelfEmployedHealthInsurance == "no")
        {
            clean.SelfEmployedHealthInsurancePremiums = 0m;
            // With no self-employed health insurance, the two coverage questions become
            // "not-applicable" instead of keeping earlier answers.
            clean.EligibleForEmployerCoverage = "not-applicable";
            clean.HasMarketplaceForm1095A = "not-applicable";
        }
        if (clean.HasOwnerRetirementContribution == "no")
        {
            // With no owner retirement contribution, the plan type becomes "not-applicable" and
            // the amount resets to zero.
            clean.OwnerRetirementPlanType = "not-applicable";
            clean.OwnerRetirementContribution = 0m;
        }
        if (clean.HasPriorQbiLossCarryforward == "no")
        {
            // The carryforward amount resets when there is no prior QBI loss carryforward.
            clean.PriorQbiLossCarryforward = 0m;
        }
        if (clean.HasReportableCashPayments == "no")
        {
            clean.ReportableCashReceiptAmount = 0m;
            clean.ReportableCashTriggerDate = null;
            // With no reportable cash payments, the amount, both dates and both Form 8300 statuses
            // are reset together.
            clean.Form8300Status = "not-applicable";
            clean.Form8300FiledDate = null;
            clean.Form8300CustomerStatementStatus = "not-applicable";
        }
        else if (clean.Form8300Status != "filed")
        {
            // For "yes" or "unsure" cash answers, a filed date is kept only when the status is
            // "filed". A date stored with "will-file" is cleared.
            clean.Form8300FiledDate = null;
        }
        if (clean.HasSalesTaxObligation == "no")
        {
            // With no sales tax obligation, every sales-tax field is cleared: the jurisdictions
            // text empties, both status questions become "not-applicable" and all five amounts
            // reset to zero.
            clean.SalesTaxJurisdictions = "";
            clean.SalesTaxRecordsReconciled = "not-applicable";
            clean.SalesTaxIncludedInReceipts = "not-applicable";
            clean.SalesTaxOpeningPayable = 0m;
            clean.SalesTaxCollected = 0m;
            clean.SalesTaxRemitted = 0m;
            clean.SalesTaxRefundedToCustomers = 0m;
            clean.SalesTaxYearEndPayable = 0m;
        }

        return clean;
    }

    /// <summary>
    /// Each organizer field is its own business setting, keyed by year and field name. For year Y
    /// and field City the key is TaxOrganizer:Y:City.
    /// </summary>
    private static string TaxOrganizerKey(int year, string field) => $"TaxOrganizer:{year}:{field}";

    /// <summary>
    /// Reads each field as a separate setting. Missing strings come back as "" and missing amounts
    /// as 0, and only AtRiskStatus is checked against an allowed list; the other answers are
    /// returned as stored, just trimmed.
    /// </summary>
    public ScheduleCTaxOrganizer LoadScheduleCTaxOrganizer(int year)
    {
        string Read(string field) => ReadBusinessSettingString(TaxOrganizerKey(year, field), "").Trim();
        // Negative stored amounts are floored at zero, as in CleanReturnHandoff.
        decimal Amount(string field) => Math.Max(0m, ReadBusinessSetting(TaxOrganizerKey(year, field), 0m));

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
            AtRiskStatus = TaxOrganizerAnswer.Normalize(Read("AtRiskStatus"), new[] { "all", "some", "unsure" })
        };
    }

    /// <summary>
    /// A caller that already has the Schedule C report can pass it in to avoid recomputing it; null
    /// makes this method build it for the year.
    /// </summary>
    public ScheduleCTaxReadinessReport GetScheduleCTaxReadiness(int year, ScheduleCReport scheduleC = null)
    {
        // Rows whose Date does not parse with the invariant culture are dropped, as are rows from
        // other years.
        var mileageRows = ReadBusinessMileageRows()
            .Where(row => DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Year == year)
            .ToList();
        var homeOffice = LoadHomeOffice();
        // "auto" counts as actual only when the actual deduction is strictly larger. With actual
        // 1,500 and simplified 1,500 it stays false.
        var hasActualHomeOffice = homeOffice.IsConfigured
            && (string.Equals(homeOffice.Method, "actual", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(homeOffice.Method, "auto", StringComparison.OrdinalIgnoreCase) && homeOffice.ActualDeduction > homeOffice.SimplifiedDeduction));
        // Loaded once and used twice, for HasAssets and for Assets.
        var assets = LoadScheduleCAssetReviews(year);

        // The return handoff comes through LoadScheduleCReturnHandoff, so the composer sees
        // cleaned answers, and RequireReturnHandoff is always set here.
        return ScheduleCTaxReadiness.Compose(new ScheduleCTaxReadinessFacts
        {
            ScheduleC = scheduleC ?? GetScheduleCReport(year),
            Identity = LoadScheduleCIdentity(),
            Organizer = LoadScheduleCTaxOrganizer(year),
            HasMileage = mileageRows.Count > 0,
            LoggedBusinessMiles = mileageRows.Sum(row => Math.Max(0m, ParseMoney(row.GetValueOrDefault("Miles")))),
            Vehicles = LoadScheduleCVehicles(year),
            Contractors = LoadScheduleCContractorReviews(year),
            HasAssets = assets.Count > 0,
            HasActualHomeOffice = hasActualHomeOffice,
            HomeOffice = homeOffice,
            HomeOfficeOrganizer = LoadScheduleCHomeOfficeOrganizer(year),
            Assets = assets,
            Cogs = LoadScheduleCCogsOrganizer(year),
            Accrual = LoadScheduleCAccrualOrganizer(year),
            ReturnHandoff = LoadScheduleCReturnHandoff(year),
            RequireReturnHandoff = true
        });
    }

    /// <summary>
    /// Uses the same year filter and sum as GetScheduleCTaxReadiness, so the two totals agree; keep
    /// them in step. Rows of 12.5 and -3 miles sum to 12.5, because negatives are floored at zero.
    /// </summary>
    public decimal GetScheduleCLoggedBusinessMiles(int year)
    {
        return ReadBusinessMileageRows()
            .Where(row => DateTime.TryParse(row.GetValueOrDefault("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Year == year)
            .Sum(row => Math.Max(0m, ParseMoney(row.GetValueOrDefault("Miles"))));
    }
}
