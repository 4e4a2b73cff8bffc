/*
 * Exposes the FinanceCore Social Security, federal tax, ACA and scenario calculations as
 * pass-through members of DataService. It also keeps a CSV store of named retirement plans and a
 * JSON store of saved reports. Plan reads go through LoadRetirementPlans, which parses, clamps,
 * de-duplicates and caps the rows. Each plan change first checks the partner scope and then runs
 * inside WithDataWriteLock. Save, duplicate, rename and delete reload the list, change it in
 * memory, and rewrite the whole file through WriteRetirementPlans. For saved reports,
 * LoadSavedReportsForWrite throws InvalidDataException on an unreadable file, LoadSavedReports
 * turns that into an empty list, and IsSavedReportsStoreUnreadable reports it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    // The scenario and retirement-plan projection + tax analysis live on the embedded
    // ZenviVia.FinanceCore logic surface already; these are thin wrappers kept so
    // callers keep one calling convention.
    public decimal SsPiaFromBenefit(decimal benefit, int claimAge, decimal fra = 67m)
        => SocialSecurityMath.SsPiaFromBenefit(benefit, claimAge, fra);

    /// <summary>
    /// Like the wrappers around it, this only forwards its arguments to SocialSecurityMath and
    /// reads nothing from this instance. A caller that omits fra gets the 67 declared here, not
    /// whatever default SocialSecurityMath declares.
    /// </summary>
    public decimal SsBenefitAt(decimal pia, int claimAge, decimal fra = 67m)
        => SocialSecurityMath.SsBenefitAt(pia, claimAge, fra);

    public decimal SpousalReductionFactor(int claimantClaimAge, decimal claimantFra = 67m)
        => SocialSecurityMath.SpousalReductionFactor(claimantClaimAge, claimantFra);

    public decimal SsSpousalMultiplier(int claimantClaimAge, decimal claimantFra = 67m)
        => SocialSecurityMath.SsSpousalMultiplier(claimantClaimAge, claimantFra);

    public decimal SpousalBenefit(decimal otherPia, int claimantClaimAge, decimal claimantFra = 67m)
        => SocialSecurityMath.SpousalBenefit(otherPia, claimantClaimAge, claimantFra);

    public decimal EffectiveSpousalToppedBenefit(decimal claimantPia, decimal otherPia, int claimantClaimAge, decimal claimantFra = 67m)
        => SocialSecurityMath.EffectiveSpousalToppedBenefit(claimantPia, otherPia, claimantClaimAge, claimantFra);

    public decimal SurvivorAgeReductionFactor(int survivorClaimAge, decimal survivorFra)
        => SocialSecurityMath.SurvivorAgeReductionFactor(survivorClaimAge, survivorFra);

    public decimal SurvivorBenefit(decimal deceasedActualBenefit, decimal deceasedPia)
        => SocialSecurityMath.SurvivorBenefit(deceasedActualBenefit, deceasedPia);

    public decimal SurvivorBenefit(decimal deceasedActualBenefit, decimal deceasedPia, int survivorClaimAge, decimal survivorFra)
        => SocialSecurityMath.SurvivorBenefit(deceasedActualBenefit, deceasedPia, survivorClaimAge, survivorFra);

    /// <summary>
    /// Static because it needs only the four ages, so callers can use it without a DataService
    /// instance.
    /// </summary>
    public static int SurvivorStartAge(int survivorCurrentAge, int survivorClaimAge, int deceasedCurrentAge, int deceasedDeathAge)
        => SocialSecurityMath.SurvivorStartAge(survivorCurrentAge, survivorClaimAge, deceasedCurrentAge, deceasedDeathAge);

    /// <summary>
    /// Works on the RetirementInputs the caller passes in; nothing is loaded from the store here.
    /// </summary>
    public SpousalSurvivorOutlook ComputeSpousalSurvivor(RetirementInputs i)
        => SocialSecurityMath.ComputeSpousalSurvivor(i);

    // Claim-age scenario set.
    public ClaimScenarioSet RunClaimScenarios(RetirementInputs baseInputs, int[] primaryClaimAges)
        => ClaimAndStrategyScenarios.RunClaimScenarios(baseInputs, primaryClaimAges, EmptyRsuMap, DateTime.Today.Year);

    public static int RmdAgeForBirthYear(int birthYear)
        => RmdRules.RmdAgeForBirthYear(birthYear);

    private static decimal[] BracketTops(bool single) => FederalTaxMath.BracketTops(single);

    /// <summary>
    /// The filing status is chosen by the single flag: true selects the single-filer figure, false
    /// the other one.
    /// </summary>
    public static decimal StdDeduction(bool single) => FederalTaxMath.StdDeduction(single);

    public decimal TaxableSs(decimal totalSsAnnual, decimal otherTaxableIncome, bool single = false)
        => FederalTaxMath.TaxableSs(totalSsAnnual, otherTaxableIncome, single);

    public decimal MarginalRateAt(decimal taxableIncome, bool single = false)
        => FederalTaxMath.MarginalRateAt(taxableIncome, single);

    // See FederalTaxMath.ComputeSeniorDeduction.
    public static decimal ComputeSeniorDeduction(bool single, int seniorCount, decimal baselineMagi, int calendarYear)
        => FederalTaxMath.ComputeSeniorDeduction(single, seniorCount, baselineMagi, calendarYear);

    /// <summary>
    /// This overload uses a fixed deduction amount. The neighbouring overload takes a function that
    /// gives the deduction for a given MAGI instead.
    /// </summary>
    public decimal ConversionHeadroom(decimal bracketTop, decimal realSs, decimal otherOrdinary, decimal deduction, bool single)
        => FederalTaxMath.ConversionHeadroom(bracketTop, realSs, otherOrdinary, deduction, single);

    // Overload taking the deduction as a function of MAGI (see FederalTaxMath.ConversionHeadroom's overload docs).
    public decimal ConversionHeadroom(decimal bracketTop, decimal realSs, decimal otherOrdinary, Func<decimal, decimal> deductionAtMagi, bool single)
        => FederalTaxMath.ConversionHeadroom(bracketTop, realSs, otherOrdinary, deductionAtMagi, single);

    public decimal ConversionToReachMagi(decimal targetMagi, decimal realSs, decimal otherOrdinary, bool single)
        => FederalTaxMath.ConversionToReachMagi(targetMagi, realSs, otherOrdinary, single);

    /// <summary>
    /// Like ComputeAca and the confidence assessors, this uses only the inputs passed in, so the
    /// result reflects unsaved edits if the caller supplies them.
    /// </summary>
    public TaxValleyAnalysis ComputeTaxValley(RetirementInputs i)
        => TaxValleyMath.ComputeTaxValley(i);

    public TaxValleyConfidence AssessTaxValleyConfidence(RetirementInputs i)
        => TaxValleyConfidenceAssessor.Assess(i);

    public static decimal AcaApplicablePercent(decimal fplPct, string rule, decimal topRate)
        => AcaMath.AcaApplicablePercent(fplPct, rule, topRate);

    public AcaAnalysis ComputeAca(RetirementInputs i)
        => AcaMath.ComputeAca(i);

    public AcaConfidence AssessAcaConfidence(RetirementInputs i)
        => AcaConfidenceAssessor.Assess(i);

    // User-confidence assessment for the Backtest planner.
    public BtSimConfidence AssessBtSimConfidence(RetirementInputs i, bool isApplicable)
        => BtSimConfidenceAssessor.Assess(i, isApplicable);

    // Strategy scenario set.
    public StrategyScenarioSet RunStrategyScenarios(
        RetirementInputs baseInputs,
        params (string Label, int Fed, int Ssa, int Claim)[] specs)
        => ClaimAndStrategyScenarios.RunStrategyScenarios(baseInputs, EmptyRsuMap, DateTime.Today.Year, specs);

    /// <summary>
    /// Like the other scenario runners, this fixes the RSU map to EmptyRsuMap and the base year to
    /// DateTime.Today.Year, so the same inputs can project differently after a local year change.
    /// </summary>
    public StrategyScenarioSet RunSpendingScenarios(
        RetirementInputs baseInputs,
        params (string Label, decimal AnnualNetSpend)[] specs)
        => ClaimAndStrategyScenarios.RunSpendingScenarios(baseInputs, EmptyRsuMap, DateTime.Today.Year, specs);

    public StrategyScenarioSet RunSavingsScenarios(
        RetirementInputs baseInputs,
        params (string Label, decimal AnnualContribution, decimal StepUpToAnnualContribution)[] specs)
        => ClaimAndStrategyScenarios.RunSavingsScenarios(baseInputs, EmptyRsuMap, DateTime.Today.Year, specs);


    /// <summary>
    /// Builds plans from CSV rows keyed by header name, then collapses duplicates and orders them.
    /// An InvalidDataException propagates to the caller. Any other failure is logged and yields an
    /// empty list.
    /// </summary>
    public IReadOnlyList<RetirementPlan> LoadRetirementPlans()
    {
        try
        {
            var plans = new List<RetirementPlan>();
            foreach (var row in ReadCsv(RetirementPlansFile))
            {
                var id = row.GetValueOrDefault("Id", "").Trim();
                var name = CleanPlanName(row.GetValueOrDefault("Name", ""));
                // The "N" format means exactly 32 hex digits with no hyphens. Rows with any other
                // id, or whose cleaned name is empty, are dropped silently rather than failing the
                // load.
                if (!Guid.TryParseExact(id, "N", out _) || name.Length == 0) continue;
                var plan = new RetirementPlan
                {
                    Id = id.ToLowerInvariant(),
                    Name = name,
                    CreatedAtUtc = ParsePlanUtc(row.GetValueOrDefault("CreatedAtUtc", "")),
                    UpdatedAtUtc = ParsePlanUtc(row.GetValueOrDefault("UpdatedAtUtc", "")),
                };
                foreach (var field in RetirementPlanFields.All)
                {
                    var raw = row.GetValueOrDefault(field.Key, "").Trim();
                    // A blank or unparsable cell leaves the key out of Overrides instead of
                    // storing zero. Parsing uses the invariant culture to match how
                    // WriteRetirementPlans formats values.
                    if (raw.Length > 0 && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                        plan.Overrides[field.Key] = field.Clamp(value);
                }
                plans.Add(plan);
            }
            // For rows sharing an id, the newest UpdatedAtUtc wins. Example: copies updated at
            // 10:00 and 11:00 keep the 11:00 one. OrderByDescending is stable, so on a tie the row
            // earlier in the file wins. Survivors are listed by creation time, then name, then cut
            // to RetirementPlanLimit.
            return plans
                .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(p => p.UpdatedAtUtc).First())
                .OrderBy(p => p.CreatedAtUtc)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Take(RetirementPlanLimit)
                .ToList();
        }
        catch (InvalidDataException)
        {
            // Re-thrown unchanged so callers can tell a malformed store apart from an empty one.
            // The catch below would otherwise log it and return no plans.
            throw;
        }
        catch (Exception ex) { _log?.LogWarning(ex, "Saved retirement plans could not be read; retirement inputs are unchanged"); return Array.Empty<RetirementPlan>(); }
    }

    public RetirementPlanSaveResult SaveRetirementPlanFromCurrentInputs(string name, DateTime? nowUtc = null)
    {
        if (IsRequestScopedToPartner)
            return RetirementPlanSaveResult.Fail("Saved plans are managed from the household holder view.");
        // The snapshot is taken from the current inputs before the lock is acquired. Only the name
        // check, limit check and write happen under the lock, inside AddPlanCore.
        var snapshot = RetirementPlanComparison.Snapshot(LoadRetirementInputs());
        return WithDataWriteLock(() => AddPlanCore(name, snapshot, nowUtc));
    }

    public RetirementPlanSaveResult DuplicateRetirementPlan(string id, DateTime? nowUtc = null)
    {
        if (IsRequestScopedToPartner)
            return RetirementPlanSaveResult.Fail("Saved plans are managed from the household holder view.");
        return WithDataWriteLock(() =>
        {
            var plans = LoadRetirementPlans();
            // The lookup trims the requested id and ignores case; a blank id never matches.
            var source = plans.FirstOrDefault(p => SamePlanId(p.Id, id));
            if (source is null) return RetirementPlanSaveResult.Fail("That plan no longer exists.");
            // The copy name is checked against every current name, because AddPlanCore rejects any
            // case-insensitive name clash.
            var name = UniqueCopyName(source.Name, plans.Select(p => p.Name));
            if (name is null)
                return RetirementPlanSaveResult.Fail("Could not find a free name for the copy. Rename one of the existing copies, then try again.");
            // A fresh case-insensitive dictionary keeps the copy from sharing the source plan's
            // Overrides instance.
            return AddPlanCore(name, new Dictionary<string, decimal>(source.Overrides, StringComparer.OrdinalIgnoreCase), nowUtc);
        });
    }

    public RetirementPlanSaveResult RenameRetirementPlan(string id, string name, DateTime? nowUtc = null)
    {
        if (IsRequestScopedToPartner)
            return RetirementPlanSaveResult.Fail("Saved plans are managed from the household holder view.");
        return WithDataWriteLock(() =>
        {
            var clean = CleanPlanName(name);
            if (clean.Length == 0) return RetirementPlanSaveResult.Fail("Give the plan a name.");
            var plans = LoadRetirementPlans().ToList();
            var plan = plans.FirstOrDefault(p => SamePlanId(p.Id, id));
            if (plan is null) return RetirementPlanSaveResult.Fail("That plan no longer exists.");
            // The clash check skips the plan itself. Renaming "retire early" to "Retire Early" is
            // therefore allowed, while taking another plan's name is refused.
            if (plans.Any(p => p.Id != plan.Id && string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase)))
                return RetirementPlanSaveResult.Fail($"A plan named “{clean}” already exists.");
            plan.Name = clean;
            // Only UpdatedAtUtc changes, so the plan keeps its place in the creation-ordered list.
            // ToUniversalTime leaves a Utc-kind value as is and treats an Unspecified one as local
            // time.
            plan.UpdatedAtUtc = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
            WriteRetirementPlans(plans);
            return RetirementPlanSaveResult.Ok(plan, $"Renamed to “{clean}”.");
        });
    }

    public RetirementPlanSaveResult UpdateRetirementPlanInputs(string id, IReadOnlyDictionary<string, decimal?> values, DateTime? nowUtc = null)
    {
        if (IsRequestScopedToPartner)
            return RetirementPlanSaveResult.Fail("Saved plans are managed from the household holder view.");
        // A past retirement or claim age is refused before anything is written; each value is
        // stored clamped, and every clamp is reported.
        return WithDataWriteLock(() => new RetirementPlanOverrideUpdate { service = this, id = id, values = values, nowUtc = nowUtc }.SaveOverrides());
    }

    /// <summary>
    /// Returns false without writing for a partner-scoped request, a blank id, or an id that
    /// matches nothing. It returns true only after the file has been rewritten.
    /// </summary>
    public bool DeleteRetirementPlan(string id)
    {
        if (IsRequestScopedToPartner || string.IsNullOrWhiteSpace(id)) return false;
        return WithDataWriteLock(() =>
        {
            var plans = LoadRetirementPlans().ToList();
            if (plans.RemoveAll(p => SamePlanId(p.Id, id)) == 0) return false;
            WriteRetirementPlans(plans);
            return true;
        });
    }

    /// <summary>
    /// This only reads, so it runs outside the write lock. It compares the given plans against the
    /// current inputs, using EmptyRsuMap and today's year.
    /// </summary>
    public CalcResult<RetirementPlanComparisonResult> CompareRetirementPlans(IReadOnlyList<RetirementPlan> plans)
        => RetirementPlanComparison.Compare(LoadRetirementInputs(), plans, EmptyRsuMap, DateTime.Today.Year);

    /// <summary>
    /// Runs inside the callers' write lock. Checks run in this order: empty name, duplicate name,
    /// plan limit. So a duplicate name is reported even when the limit is also reached.
    /// </summary>
    private RetirementPlanSaveResult AddPlanCore(string name, Dictionary<string, decimal> overrides, DateTime? nowUtc)
    {
        var clean = CleanPlanName(name);
        if (clean.Length == 0) return RetirementPlanSaveResult.Fail("Give the plan a name.");
        var plans = LoadRetirementPlans().ToList();
        if (plans.Any(p => string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase)))
            return RetirementPlanSaveResult.Fail($"A plan named “{clean}” already exists.");
        if (plans.Count >= RetirementPlanLimit)
            return RetirementPlanSaveResult.Fail($"You can keep up to {RetirementPlanLimit} plans. Delete one before adding another.");
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // Guid.ToString("N") yields lower-case hex, the same form LoadRetirementPlans keeps.
        // Created and updated times start out equal.
        var plan = new RetirementPlan { Id = Guid.NewGuid().ToString("N"), Name = clean, CreatedAtUtc = now, UpdatedAtUtc = now, Overrides = overrides };
        plans.Add(plan);
        WriteRetirementPlans(plans);
        return RetirementPlanSaveResult.Ok(plan, $"Saved “{clean}”.");
    }

    /// <summary>
    /// Rewrites the whole file on every change. Only the name is CSV-escaped; the N-format id and
    /// the "o" timestamps contain no commas.
    /// </summary>
    private void WriteRetirementPlans(IEnumerable<RetirementPlan> plans)
    {
        var sb = new StringBuilder();
        // Rows are read back by these header names, so the fixed columns and field keys here must
        // match the names LoadRetirementPlans looks up.
        sb.AppendLine(string.Join(",", RetirementPlanFixedColumns.Concat(RetirementPlanFields.All.Select(f => f.Key))));
        foreach (var plan in plans.Take(RetirementPlanLimit))
        {
            var fields = new List<string>
            {
                plan.Id,
                CsvEscape(plan.Name),
                plan.CreatedAtUtc.ToString("o", CultureInfo.InvariantCulture),
                plan.UpdatedAtUtc.ToString("o", CultureInfo.InvariantCulture),
            };
            foreach (var field in RetirementPlanFields.All)
                fields.Add(plan.Overrides.TryGetValue(field.Key, out var value) ? value.ToString(CultureInfo.InvariantCulture) : "");
            sb.AppendLine(string.Join(",", fields));
        }
        WriteDataText(RetirementPlansFile, sb.ToString());
    }

    // "Copy of <name>", or "Copy of <name> (n)" on a clash, with the base truncated so the
    // suffix fits the 60-character name cap. MaxCopyNameAttempts bounds the loop; returns
    // null only when every numbered copy is taken.
    public static string? UniqueCopyName(string sourceName, IEnumerable<string> existingNames)
    {
        // Comparison ignores case, matching the duplicate check in AddPlanCore.
        var taken = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        // Cleaning caps the name at 60 characters. Example: for a 55-character source, "Copy of "
        // makes 63 characters, which are cut to 60 with trailing spaces trimmed.
        var baseName = CleanPlanName("Copy of " + sourceName);
        if (!taken.Contains(baseName)) return baseName;
        // Numbering starts at 2, because the unnumbered name counts as the first copy.
        for (var n = 2; n <= MaxCopyNameAttempts; n++)
        {
            var suffix = $" ({n})";
            var maxBase = 60 - suffix.Length;
            // Example: a 60-character base with n = 2 uses a 4-character suffix, so 56 base
            // characters are kept; at n = 10 the suffix is 5 characters, leaving 55. TrimEnd stops
            // a cut from leaving a double space before the suffix.
            var truncated = (baseName.Length <= maxBase ? baseName : baseName[..maxBase].TrimEnd()) + suffix;
            if (!taken.Contains(truncated)) return truncated;
        }
        return null;
    }

    /// <summary>
    /// Only the requested id is trimmed; the stored id is compared as it is, ignoring case.
    /// </summary>
    private static bool SamePlanId(string planId, string id)
        => !string.IsNullOrWhiteSpace(id) && string.Equals(planId, id.Trim(), StringComparison.OrdinalIgnoreCase);
    
    private static string CleanPlanName(string name)
    {
        // A null separator splits on any whitespace, so runs of whitespace collapse to one space
        // and the ends are trimmed. Example: "  My   plan " becomes "My plan"; null becomes an
        // empty string.
        var clean = string.Join(" ", (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // A name cut at 60 characters is trimmed again so it cannot end in a space.
        return clean.Length <= 60 ? clean : clean[..60].TrimEnd();
    }

    private static DateTime ParsePlanUtc(string raw)
    {
        // Text without an offset is read as UTC, and text with an offset is converted to UTC.
        // Missing or unparsable values become DateTime.UnixEpoch, so such plans sort first by
        // creation and lose ties on update time.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : DateTime.UnixEpoch;
    }

    public IReadOnlyList<SavedReportDefinition> LoadSavedReports()
    {
        try
        {
            // Any failure, including the InvalidDataException raised for a corrupt file, is logged
            // and reported as no saved reports.
            return LoadSavedReportsForWrite();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Saved reports could not be read; the transaction ledger is unchanged");
            return Array.Empty<SavedReportDefinition>();
        }
    }

    // Does an existing saved-reports.json exist but fail to parse (which LoadSavedReports
    // would silently treat as empty)? False when the store doesn't exist yet.
    public bool IsSavedReportsStoreUnreadable()
    {
        try
        {
            // Called only to see whether it throws; the loaded list is discarded.
            LoadSavedReportsForWrite();
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
    }

    /// <summary>
    /// A missing file means no reports rather than an error. Inside the try, any failure, including
    /// a normalization error, is rethrown as InvalidDataException.
    /// </summary>
    private List<SavedReportDefinition> LoadSavedReportsForWrite()
    {
        if (!DataFileExists(SavedReportsFile)) return new List<SavedReportDefinition>();
        try
        {
            // A JSON null document deserializes to null and is treated as an empty store.
            var store = JsonSerializer.Deserialize(ReadDataText(SavedReportsFile), DataServiceWebIndentedJsonContext.Default.SavedReportStore)
                        ?? new SavedReportStore();
            // Reports that normalize to null are dropped. Duplicates by id keep the newest
            // UpdatedAtUtc, and the result is ordered newest first, unlike plans, then capped at
            // SavedReportLimit.
            return (store.Reports ?? new List<SavedReportDefinition>())
                .Select(SavedReportDefinition.NormalizeStored)
                .Where(report => report is not null)
                .GroupBy(report => report.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(report => report.UpdatedAtUtc).First())
                .OrderByDescending(report => report.UpdatedAtUtc)
                .Take(SavedReportLimit)
                .ToList();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("saved-reports.json exists but could not be read.", ex);
        }
    }

    public SavedReportSaveResult SaveReport(SavedReportDraft draft, DateTime? nowUtc = null)
    {
        if (IsRequestScopedToPartner)
            return SavedReportSaveResult.Fail("Saved reports are managed from the household holder view.");
        // SaveReportCore runs under the same write lock as the plan changes.
        return WithDataWriteLock(() => SaveReportCore(draft, nowUtc));
    }
}
