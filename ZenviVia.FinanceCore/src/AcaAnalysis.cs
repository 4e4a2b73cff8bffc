namespace ZenviVia.FinanceCore;

/// <summary>One year of ACA (Affordable Care Act marketplace) health‑insurance math
/// before reaching Medicare at 65 — premium‑tax‑credit eligibility and the subsidy cliff.</summary>
public class AcaYear
{
    /// <summary>
    /// Zero-based year offset from the start of the projection.
    /// </summary>
    public int Year { get; set; }
    public int PrimaryAge { get; set; }
    /// <summary>
    /// Filled in for single households too, where it takes no part in eligibility.
    /// </summary>
    public int SpouseAge { get; set; }
    /// <summary>Modified Adjusted Gross Income (MAGI) this year — the figure that determines subsidy eligibility.</summary>
    public decimal Magi { get; set; }
    /// <summary>
    /// Left at 0 for years whose FPL line is unavailable.
    /// </summary>
    public decimal FplBase { get; set; }
    /// <summary>Tax-filing family size for this year. Always two while both spouses are still on the
    /// policy; collapses to one when a survivor remains. This picks the FPL guideline line and
    /// overrides the 1‑/2‑person toggle.</summary>
    public int TaxFamilySize { get; set; }
    /// <summary>
    /// MAGI as a percentage of FplBase; 0 for unestimated years.
    /// </summary>
    public decimal FplPercent { get; set; }
    /// <summary>Applicable percentage interpolated from the rule's anchor points. Drives the
    /// household's benchmark-premium contribution: contribution = min(Benchmark, MAGI × AppliedPercent).</summary>
    public decimal AppliedPercent { get; set; }
    /// <summary>
    /// Benchmark premium already scaled to the number of under-65 enrollees.
    /// </summary>
    public decimal Benchmark { get; set; }
    /// <summary>Dollar amount the household itself owes this year: <c>min(Benchmark, MAGI × AppliedPercent)</c>.
    /// Never negative and bounded by the benchmark premium.</summary>
    public decimal HouseholdContribution { get; set; }
    /// <summary>Tax subsidy = <c>Benchmark − HouseholdContribution</c> where the cliff doesn't touch.
    /// Above the cliff the cliff rule forces this to $0.</summary>
    public decimal Subsidy { get; set; }
    /// <summary>
    /// Set equal to HouseholdContribution for each estimated year.
    /// </summary>
    public decimal OutOfPocket { get; set; }
    /// <summary>
    /// Set only under the cliff rule, when MAGI exceeds CliffMagi.
    /// </summary>
    public bool OverCliff { get; set; }
    /// <summary>
    /// Set when MAGI is below the FPL base; contribution and subsidy are then both 0.
    /// </summary>
    public bool BelowPtcFloor { get; set; }
    /// <summary>
    /// FplBase times the cliff multiple; filled in for both rules, but it only takes effect under
    /// the cliff rule.
    /// </summary>
    public decimal CliffMagi { get; set; }
    /// <summary>No federal poverty guideline line could be found for this year's household size,
    /// because the entered line matches no published HHS figure. The year isn't estimated: no FPL
    /// base is invented from the one- and two-person guidelines.</summary>
    public bool FplUnavailable { get; set; }
    /// <summary>No benchmark premium quote is available. ACA must not imply zero premium or free
    /// coverage.</summary>
    public bool PremiumUnavailable { get; set; }
    /// <summary>True when FPL or premium inputs are missing and the year cannot be estimated.</summary>
    public bool EstimateUnavailable => FplUnavailable || PremiumUnavailable;
}

/// <summary>Per‑year ACA bridge math from now through Medicare eligibility (age 65).
/// <see cref="RuleUsed"/> holds the ruleset (“cap or cliff”), not the subsidy‑cap assumption.
/// <see cref="PlausibilityWarnings"/> exposes any internal contradiction — a negative
/// subsidy/out‑of‑pocket, a contribution exceeding its own benchmark, or an applicable
/// percentage off the legal sliding scale — rather than letting a broken figure ship.</summary>
public class AcaAnalysis
{
    /// <summary>
    /// Holds every bridge year, estimated or not; the totals cover only estimated years.
    /// </summary>
    public List<AcaYear> Years { get; set; } = new();
    public decimal TotalOutOfPocket { get; set; }
    public decimal TotalSubsidy { get; set; }
    /// <summary>
    /// Counts only estimated years, since unestimated years never reach the floor test.
    /// </summary>
    public int BelowFloorYears { get; set; }
    /// <summary>
    /// Copied from the inputs as entered; case is not normalized.
    /// </summary>
    public string RuleUsed { get; set; } = "";
    /// <summary>Years where the FPL base couldn't be matched to a published HHS guideline line
    /// (see <see cref="PovertyGuidelines.MatchLine"/>). Those years are surfaced for estimate
    /// review and excluded from the totals — no guideline is invented.</summary>
    public int FplUnavailableYears { get; set; }

    /// <summary>Years with no benchmark quote. Missing premiums are never zero-cost coverage.</summary>
    public int PremiumUnavailableYears => Years.Count(y => y.PremiumUnavailable);

    /// <summary>Total years left out because FPL or premium data was unavailable.</summary>
    public int UnestimatedYears => Years.Count(y => y.EstimateUnavailable);

    /// <summary>Years that still produced estimated outputs.</summary>
    public int EstimatedYears => Years.Count - UnestimatedYears;

    /// <summary>
    /// Built again on every read from the current Years, so warnings follow any later edits.
    /// </summary>
    public List<string> PlausibilityWarnings
    {
        get
        {
            var warnings = new List<string>();
            if (PremiumUnavailableYears > 0)
                warnings.Add("Health-insurance bridge costs need a benchmark premium quote. " +
                              "Missing premiums are not zero-cost coverage and are left out of the totals.");
            if (FplUnavailableYears > 0)
                warnings.Add($"{FplUnavailableYears} survivor bridge year{(FplUnavailableYears == 1 ? "" : "s")} not estimated: the poverty " +
                              "line entered doesn't match a published HHS figure, so the one-person line after a " +
                              "death can't be found without guessing. The totals leave out " +
                              $"{(FplUnavailableYears == 1 ? "that year" : "those years")}.");
            foreach (var y in Years)
            {
                // A one-cent tolerance keeps decimal rounding from raising false warnings.
                if (y.Subsidy < -0.01m)
                    warnings.Add($"ACA year (ages {y.PrimaryAge}/{y.SpouseAge}): subsidy is {y.Subsidy:C0} — a negative credit means a math bug.");
                if (y.OutOfPocket < -0.01m)
                    warnings.Add($"ACA year (ages {y.PrimaryAge}/{y.SpouseAge}): out-of-pocket is {y.OutOfPocket:C0} — should never be negative.");
                // Unestimated years pass this test because their OutOfPocket stays 0 and their
                // benchmark is 0 or more.
                if (y.OutOfPocket > y.Benchmark + 0.01m)
                    warnings.Add($"ACA year (ages {y.PrimaryAge}/{y.SpouseAge}): out-of-pocket {y.OutOfPocket:C0} exceeds the benchmark {y.Benchmark:C0} — the contribution should cap at the benchmark.");
                // Over-cliff and below-floor years are skipped because AppliedPercent stays 0 in
                // them. The 15% bound is looser than the 0 to about 10% given in the message, so a
                // caller's top rate up to 15% raises no warning.
                if (!y.OverCliff && !y.BelowPtcFloor
                    && (y.AppliedPercent < 0m || y.AppliedPercent > 15m))
                    warnings.Add($"ACA year (ages {y.PrimaryAge}/{y.SpouseAge}): applicable percentage {y.AppliedPercent:0.##}% is off the legal sliding scale (expected 0–~10%).");
            }
            return warnings;
        }
    }
}
