using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    /// <summary>
    /// Finds the single input change that has the biggest impact on the user's
    /// retirement success probability — turns "here's your success rate" into
    /// "and here's the one lever that moves it most."
    ///
    /// IMPORTANT — paired measurement. Each candidate is a <i>paired</i> lever: the
    /// impact is (candidate success − unchanged-plan success), with both Monte Carlo
    /// runs on the same fixed seed. At 500 iterations, independent draws carry noise
    /// (SE ≈ 2.2pp at 50% success) comparable to the real lever deltas; sharing
    /// draws makes those deltas visible above the noise and reproducible.
    /// </summary>
    public class BiggestLeverService
    {
        private readonly DataService _data;

        public BiggestLeverService(DataService data)
        {
            _data = data;
        }

        /// <summary>
        /// Computes all candidate levers, returning them ranked by impact (descending).
        /// Each candidate's <see cref="LeverRecommendation.NewSuccess"/> is the
        /// displayed success passed in, plus the paired Monte Carlo delta.
        /// </summary>
        public LeverAnalysis Compute(RetirementInputs inputs, decimal baseSuccess)
        {
            // The Social Security estimate must be present before any simulation runs. The check
            // comes first so no work is done on incomplete inputs.
            SocialSecurityInputValidation.RequireEstimate(inputs);

            var results = new List<LeverRecommendation>();
            // This unchanged-plan run must use the same iteration count, seed and flag as the call
            // in TryLever. If either changes alone, the deltas stop being paired and reflect seed
            // noise.
            decimal baseCrnSuccess = _data.RunMonteCarlo(inputs, 500, 42, false).SuccessProbability;

            // Lever 1: extra $2,000/year of pre-retirement contributions.
            if (inputs.PrimaryCurrentAge < inputs.PrimaryRetirementAge)
            {
                // Only offered while working years remain. Past retirement age, extra
                // contributions would not enter the plan.
                var (newSuccess, delta) = TryLever(inputs, baseSuccess, baseCrnSuccess,
                    alt => alt.PrimaryAnnualContribution += 2000m);

                results.Add(new LeverRecommendation
                {
                    Key = "contrib",
                    Label = "an extra $2,000/year in 401(k) contributions",
                    Detail = $"Bumps your annual contribution from {inputs.PrimaryAnnualContribution:C0} " +
                             $"to {inputs.PrimaryAnnualContribution + 2000m:C0}. For " +
                             $"{inputs.PrimaryRetirementAge - inputs.PrimaryCurrentAge} more working years, " +
                             $"that's {2000m * (inputs.PrimaryRetirementAge - inputs.PrimaryCurrentAge):C0} " +
                             $"of additional principal plus the compounding it earns.",
                    BaseSuccess = baseSuccess,
                    NewSuccess = newSuccess,
                    Delta = delta
                });
            }

            // Lever 2: retire one year later. Also bumps the spouse's retirement age
            //          (when not single), both capped below 75.
            if (inputs.PrimaryCurrentAge < inputs.PrimaryRetirementAge
                && inputs.PrimaryRetirementAge < 75)
            {
                // Offered only below 75. The spouse's age is bumped separately and only when it is
                // also below 75.
                var (newSuccess, delta) = TryLever(inputs, baseSuccess, baseCrnSuccess,
                    alt =>
                    {
                        alt.PrimaryRetirementAge += 1;
                        if (!alt.IsSingle && alt.SpouseRetirementAge < 75)
                            alt.SpouseRetirementAge += 1;
                    });

                results.Add(new LeverRecommendation
                {
                    Key = "retire-later",
                    Label = "Retiring 1 year later",
                    Detail = $"Retire at {inputs.PrimaryRetirementAge + 1} instead of " +
                             $"{inputs.PrimaryRetirementAge}. One more year of contributing, one less " +
                             $"year of withdrawing, and one more year of portfolio growth — the three " +
                             $"compound effects together usually dwarf any other lever.",
                    BaseSuccess = baseSuccess,
                    NewSuccess = newSuccess,
                    Delta = delta
                });
            }

            // Lever 3: trim spending 5%.
            if (inputs.AnnualSpendingToday > 0)
            {
                // The candidate spending is rounded to whole dollars. The text below uses the
                // unrounded 5%, so the two can differ by under a dollar.
                var (newSuccess, delta) = TryLever(inputs, baseSuccess, baseCrnSuccess,
                    alt => alt.AnnualSpendingToday = Math.Round(
                        alt.AnnualSpendingToday * 0.95m, 0));

                // For example, 60,000 of spending gives 3,000 a year, or 250 a month.
                decimal dollarImpact = inputs.AnnualSpendingToday * 0.05m;
                results.Add(new LeverRecommendation
                {
                    Key = "spend-less",
                    Label = "5% lower planned retirement spending",
                    Detail = $"Drops target spending from {inputs.AnnualSpendingToday:C0}/yr to " +
                             $"{inputs.AnnualSpendingToday * 0.95m:C0}/yr — about " +
                             $"{dollarImpact:C0} less per year, or {dollarImpact / 12m:C0} less per month. " +
                             $"Trims a long compounding drag on the portfolio across the entire retirement.",
                    BaseSuccess = baseSuccess,
                    NewSuccess = newSuccess,
                    Delta = delta
                });
            }

            // Lever 4: delay SS claims 2 years (capped at 70) — only when the plan lets
            // the primary's claim age change. The spouse's claim age moves by the same
            // number of years when it too may change.
            if (RetirementClaimOptions.CanChangePrimary(inputs) && inputs.PrimarySsClaimAge < 70)
            {
                // For example, a claim at 69 only moves to 70, so yearsDelayed is 1 and the spouse
                // is moved by 1 as well.
                int newClaimAge = Math.Min(70, inputs.PrimarySsClaimAge + 2);
                int yearsDelayed = newClaimAge - inputs.PrimarySsClaimAge;

                var (newSuccess, delta) = TryLever(inputs, baseSuccess, baseCrnSuccess,
                    alt =>
                    {
                        alt.PrimarySsClaimAge = newClaimAge;
                        // This is checked against the already-mutated copy, with the spouse also
                        // capped at 70.
                        if (RetirementClaimOptions.CanChangeSpouse(alt) && alt.SpouseSsClaimAge < 70)
                        {
                            // Keep the spousal age gap consistent.
                            alt.SpouseSsClaimAge = Math.Min(70, alt.SpouseSsClaimAge + yearsDelayed);
                        }
                    });

                results.Add(new LeverRecommendation
                {
                    Key = "delay-ss",
                    Label = $"Claiming Social Security at {newClaimAge} instead of {inputs.PrimarySsClaimAge}",
                    Detail = $"Each year of delay past Full Retirement Age boosts your check ~8%. " +
                             $"Going from {inputs.PrimarySsClaimAge} to {newClaimAge} means a permanently " +
                             $"larger monthly benefit, more inflation-protected income for life — at the " +
                             $"cost of drawing harder from the portfolio in the bridge years.",
                    BaseSuccess = baseSuccess,
                    NewSuccess = newSuccess,
                    Delta = delta
                });
            }

            // A lever with exactly zero or negative delta goes to Neutral, never to
            // Recommendations. Both lists are sorted by delta, largest first.
            var actionable = results.Where(l => l.Delta > 0m).OrderByDescending(l => l.Delta).ToList();
            var neutral = results.Where(l => l.Delta <= 0m).OrderByDescending(l => l.Delta).ToList();

            return new LeverAnalysis
            {
                BaseSuccess = baseSuccess,
                Recommendations = actionable,
                Neutral = neutral
            };
        }

        /// <summary>
        /// Applies a candidate mutation, runs a same-seed Monte Carlo against the
        /// already-computed base, and returns (new displayed success, delta).
        ///
        /// The displayed value is the caller's displayed base success plus the paired
        /// Monte Carlo delta, so the lever surface stays consistent with the rest of
        /// the report while benefiting from the paired noise cancellation.
        /// New success is clamped to [0, 1].
        /// </summary>
        private (decimal NewSuccess, decimal Delta) TryLever(
            RetirementInputs baseInputs,
            decimal displayedBase,
            decimal crnBase,
            Action<RetirementInputs> bump)
        {
            // The lever is applied to a clone so the caller's inputs stay unchanged. The label and
            // detail text in Compute read the original values.
            var alt = baseInputs.Clone();
            bump(alt);
            // The seed and iteration count must match the base run in Compute for the delta to be
            // paired.
            decimal crnAlt = _data.RunMonteCarlo(alt, 500, 42, false).SuccessProbability;
            decimal delta = crnAlt - crnBase;

            // NewSuccess = displayed_base + delta, clamped to [0, 1] so a noisy
            // delta can't push the displayed probability outside 0–100%. The delta
            // itself is preserved as the paired-seed signal.
            decimal newSuccess = Math.Clamp(displayedBase + delta, 0m, 1m);
            return (newSuccess, delta);
        }
    }

    public class LeverAnalysis
    {
        public decimal BaseSuccess { get; set; }

        /// <summary>Levers with positive delta (the user's plan would improve), descending.</summary>
        public List<LeverRecommendation> Recommendations { get; set; } = new();

        /// <summary>Levers that don't move the needle — useful for "these won't help" context.</summary>
        public List<LeverRecommendation> Neutral { get; set; } = new();

        /// <summary>True when the top lever has a meaningful positive delta (2 percentage points or more).</summary>
        public bool HasMeaningfulLever => Recommendations.Count > 0 && Recommendations[0].Delta >= 0.02m;

        public LeverRecommendation? Top => Recommendations.FirstOrDefault();
    }

    public class LeverRecommendation
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public string Detail { get; set; } = "";
        public decimal BaseSuccess { get; set; }
        public decimal NewSuccess { get; set; }
        public decimal Delta { get; set; }

        /// <summary>Delta in percentage points, e.g. 5 = "+5 percentage points".</summary>
        public int DeltaPoints => (int)Math.Round(Delta * 100m);
    }
}
