/*
 * Builds the Decision Studio page, which compares retirement choices side by side. OnGet loads tax
 * rules and saved inputs, then stops early if the request is partner-scoped, the inputs are
 * incomplete or Social Security cannot be estimated. Otherwise it runs the shared projection,
 * Monte Carlo, Tax Valley and ACA engines once. From those results it builds a base row, adds
 * strategy rows that vary claim ages, and computes deltas against the base. BuildLeverBlocks then
 * adds spending and saving sensitivity tables. Every public property is filled by OnGet, so each
 * stays at its default when OnGet returns early.
 */
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// One sensitivity table: heading text, the column header for the lever, and its rows, one of which
/// is flagged as the base.
/// </summary>
public sealed record DecisionLeverBlock(string Title, string Sub, string LeverHeader, string Intro, List<DecisionStudioRow> Rows);

public class DecisionStudioModel(DataService data, BiggestLeverService lever) : PageModel
{
    public RetirementInputs Inputs { get; private set; } = new();
    public bool HiddenForPartner { get; private set; }
    /// <summary>
    /// Both parts must hold, so a plan with zero spending stops OnGet before any engine runs.
    /// </summary>
    public bool InputsConfigured => Inputs.AnnualSpendingToday > 0m && Inputs.HasRetirementData;
    public IReadOnlyList<PastClaimNotice> PastClaimNotices => SocialSecurityInputValidation.PastClaimNotices(Inputs);
    public List<DecisionStudioRow> Rows { get; private set; } = [];
    public List<DecisionLeverBlock> LeverBlocks { get; private set; } = [];
    public LeverAnalysis Levers { get; private set; } = new();
    public StrategyScenarioSet StrategyScenarioRun { get; private set; } = new();
    public TaxRulesVersion TaxRules { get; private set; } = new();
    public bool NoStrategyFits => StrategyScenarioRun.Scenarios.Count == 0;
    public string? UnavailableReason { get; private set; }
    /// <summary>
    /// Yields null when Rows is empty, which happens whenever OnGet returned before adding the base
    /// row.
    /// </summary>
    public DecisionStudioRow BaseRow => Rows.FirstOrDefault(r => r.IsBase)!;
    public ProvenanceInfo? ScenarioProvenance { get; private set; }
    public ProvenanceInfo? StartingBalanceProvenance { get; private set; }
    public DateTime ModeledAtDate { get; private set; }

    public void OnGet()
    {
        // These are loaded before any early return, so the tax year and date are set even for
        // hidden or unconfigured pages.
        TaxRules = data.LoadTaxRulesVersion();
        ModeledAtDate = DateTime.Today;
        if (data.IsRequestScopedToPartner)
        {
            HiddenForPartner = true;
            return;
        }

        Inputs = data.LoadRetirementInputs();
        if (!InputsConfigured)
            return;

        // When no estimate is possible, the assessment summary becomes the reason shown, and no
        // rows are built.
        var ssAssessment = SocialSecurityInputValidation.Assess(Inputs);
        if (!ssAssessment.CanEstimate)
        {
            UnavailableReason = ssAssessment.Summary;
            return;
        }

        var projection = data.ProjectRetirement(Inputs);
        // The fixed seed and trial count give the same futures on every load. The provenance note
        // below cites both values.
        var monteCarlo = data.RunMonteCarlo(Inputs, trials: 1000, seed: 42);
        var valley = data.ComputeTaxValley(Inputs);
        var aca = data.ComputeAca(Inputs);
        var isDemo = data.IsDemoData();
        ScenarioProvenance = ProvenanceBadge.ForModeled(
            $"Decision Studio reuses the saved retirement inputs, deterministic retirement projection, {1000:N0} seeded Monte Carlo futures, ACA bridge, Tax Valley, and strategy-scenario runner. Scenario rows change only the retire-and-claim ages shown in the row.",
            TaxRules.Year.ToString(),
            CalcResult.LawVersionFor(TaxRules.Year),
            isDemo,
            "The scenario table below is the deeper receipt.",
            "all output is in today's dollars unless labeled otherwise",
            "alternate rows change only retirement and Social Security claim ages",
            "Monte Carlo uses the same random draws for every plan (seed 42), so the comparison repeats exactly");
        // Keeps only account rows whose Type starts with "Retirement" and does not mention
        // "loan-out". Rows without a Type entry are dropped.
        var retirementAccountRows = data.GetAccountsSummary()
            .Rows
            .Where(row => row.TryGetValue("Type", out var type)
                && type.StartsWith("Retirement", StringComparison.OrdinalIgnoreCase)
                && !type.Contains("loan-out", StringComparison.OrdinalIgnoreCase))
            .ToList();
        StartingBalanceProvenance = ProvenanceBadge.ForAccountRows(
            retirementAccountRows,
            DateTime.Today,
            isDemo,
            "the Decision Studio starting balance",
            "Saved Plan Inputs can also include manual pension and other-retirement amounts that do not carry a statement date.");

        // The base row goes in first, and later delta calculations measure every other row against
        // it.
        var baseRow = DecisionStudioRow.FromBase(Inputs, projection, monteCarlo, valley, aca);
        Rows.Add(baseRow);

        // Each tuple is a label plus three ages handed unchanged to the strategy runner.
        var standardMixes = new (string Label, int PrimaryClaim, int SpouseClaim, int Starts)[]
        {
            ("Take it early", 62, 62, 62),
            ("Bridge to 70", 62, 62, 70),
            ("Work until 65, bridge to 70", 65, 65, 70)
        };
        // Keeps the full result on the page, including scenarios later filtered out of Rows, so
        // NoStrategyFits reflects everything the runner returned.
        var strategyScenarioSet = StrategyScenarioRun = data.RunStrategyScenarios(Inputs, standardMixes);
        // Scenarios that match the base plan are skipped so the base is not shown twice.
        Rows.AddRange(strategyScenarioSet.Scenarios.Where(s => !s.SameAsBasePlan).Select(s => DecisionStudioRow.FromStrategy(Inputs, s)));
        // Runs only after every row has been added, so each one gets a delta.
        DecisionStudioRow.ApplyBaseDeltas(Rows, baseRow);

        // The lever analysis starts from the base Monte Carlo success probability rather than
        // rerunning it.
        Levers = lever.Compute(Inputs, monteCarlo.SuccessProbability);
        BuildLeverBlocks();
    }

    /// <summary>Spend and save sensitivity: runs the spending and savings scenarios while holding
    /// the saved retire-and-claim ages fixed at the base plan.</summary>
    private void BuildLeverBlocks()
    {
        // Alternate budgets are rounded to the nearest hundred. For example, 52,340 gives 47,106
        // rounded to 47,100, and 57,574 rounded to 57,600.
        var baseSpending = Inputs.AnnualSpendingToday;
        (string Label, decimal Spending, string Wording, string Intro)[] spendSpecs =
        [
            ("Your plan", baseSpending, "your saved plan", "Your saved annual spending."),
            ("Spend 10% less", RoundToHundred(baseSpending * 0.90m), "leaner", "Live on about 10% less each year."),
            ("Spend 10% more", RoundToHundred(baseSpending * 1.10m), "more comfortable", "Give yourself about 10% more each year.")
        ];
        // Zip pairs results with specs by position, so this assumes scenarios come back in spec
        // order. The base row is picked by its "Your plan" label.
        var spendRows = data.RunSpendingScenarios(Inputs, spendSpecs.Select(s => (s.Label, s.Spending)).ToArray()).Scenarios
            .Zip(spendSpecs, (sc, spec) => DecisionStudioRow.FromLever(sc, spec.Label == "Your plan", $"{spec.Spending:C0}/yr", spec.Wording, spec.Intro, Inputs)).ToList();
        // First throws if no row was flagged as base, for example when the runner returns no
        // scenarios.
        DecisionStudioRow.ApplyBaseDeltas(spendRows, spendRows.First(r => r.IsBase));
        LeverBlocks.Add(new DecisionLeverBlock(
            "If you spend more or less",
            "same engines · retire and claim ages held at your plan · only annual spending changes",
            "Annual spending",
            "Holding your retire and claim ages fixed, here is how the plan responds to a leaner or a more comfortable budget.",
            spendRows));

        // Savers only — a plan with no contribution modeled has no annual contribution to move
        // relative to its own saved level, so the block would be empty, not a sensitivity study.
        var basePrimary = Inputs.PrimaryAnnualContribution;
        var baseSpouse = Inputs.SpouseAnnualContribution;
        // The spending block has already been added, so non-savers still see it.
        if (basePrimary + baseSpouse <= 0) return;

        (string Label, decimal Factor, string Wording, string Intro)[] saveSpecs =
        [
            ("Your plan", 1.00m, "your saved plan", "Your saved annual contributions."),
            ("Save 10% less", 0.90m, "easing off", "Put away about 10% less each year until retirement."),
            ("Save 10% more", 1.10m, "pushing harder", "Put away about 10% more each year until retirement.")
        ];
        // Primary and spouse amounts are rounded separately, and the label shows their sum. For
        // example, 12,350 and 6,050 at 1.10 become 13,600 and 6,700, shown as $20,300/yr.
        var saveRows = data.RunSavingsScenarios(Inputs, saveSpecs.Select(s =>
                (s.Label, RoundToHundred(basePrimary * s.Factor), RoundToHundred(baseSpouse * s.Factor))).ToArray())
            .Scenarios.Zip(saveSpecs, (sc, spec) => DecisionStudioRow.FromLever(sc, spec.Label == "Your plan",
                $"{(RoundToHundred(basePrimary * spec.Factor) + RoundToHundred(baseSpouse * spec.Factor)):C0}/yr", spec.Wording, spec.Intro, Inputs)).ToList();
        DecisionStudioRow.ApplyBaseDeltas(saveRows, saveRows.First(r => r.IsBase));
        LeverBlocks.Add(new DecisionLeverBlock(
            "If you save more or less",
            "same engines · retire and claim ages held at your plan · only annual saving changes",
            "Annual saving",
            "Holding everything else fixed, here is how the plan responds to putting a little more — or less — away each year.",
            saveRows));
    }

    /// <summary>
    /// Midpoints round away from zero: 47,150 becomes 47,200, and -150 becomes -200.
    /// </summary>
    private static decimal RoundToHundred(decimal value)
        => Math.Round(value / 100m, MidpointRounding.AwayFromZero) * 100m;
}
