using ZenviVia.FinanceCore;

namespace ZenviVia.Services
{
    /// <summary>
    /// Compares a user's savings against the two most-cited "how am I doing
    /// for my age?" benchmarks in personal-finance media:
    ///
    ///   1. Fidelity's age-based "multiple of salary" rule.
    ///   2. Stanley &amp; Danko's "expected net worth" formula from
    ///      <i>The Millionaire Next Door</i>.
    ///
    /// They're directional, not diagnostic.
    /// </summary>
    public static class BenchmarkService
    {
        /// <summary>
        /// Fidelity's age-based savings benchmarks, expressed as a multiple of gross
        /// annual salary. Linear interpolation between anchor ages.
        /// </summary>
        public static FidelityBenchmark? FidelityForAge(int age, decimal annualIncome, decimal retirementSavings)
        {
            // A non-positive income returns null rather than a result, since every ratio below
            // divides by income.
            if (annualIncome <= 0) return null;

            // Interpolated between anchors. For example, age 45 sits halfway between 40 (3×) and
            // 50 (6×), giving 4.5×; with a 100,000 income the target is 450,000.
            decimal benchmarkMultiple = FidelityMultipleAt(age);
            decimal targetBalance = benchmarkMultiple * annualIncome;
            decimal actualMultiple = retirementSavings / annualIncome;
            // Target is positive whenever income is, because the smallest anchor multiple is 0.5.
            // The guard only keeps a zero target from dividing.
            decimal percentOfTarget = targetBalance > 0 ? retirementSavings / targetBalance : 0;

            string status;
            string statusClass;
            // Bands are checked from the highest down, so each test only sees values the earlier
            // ones rejected. For example, 1.00 of target is "on track" and 0.75 is "approaching".
            if (percentOfTarget >= 1.20m)
            {
                status = "ahead";
                statusClass = "pos";
            }
            else if (percentOfTarget >= 0.90m)
            {
                status = "on track";
                statusClass = "pos";
            }
            else if (percentOfTarget >= 0.70m)
            {
                status = "approaching the anchor";
                statusClass = "";
            }
            else
            {
                status = "below the age anchor";
                statusClass = "";
            }

            return new FidelityBenchmark
            {
                Age = age,
                AnnualIncome = annualIncome,
                RetirementSavings = retirementSavings,
                BenchmarkMultiple = benchmarkMultiple,
                TargetBalance = targetBalance,
                ActualMultiple = actualMultiple,
                PercentOfTarget = percentOfTarget,
                Status = status,
                StatusClass = statusClass
            };
        }

        private static decimal FidelityMultipleAt(int age)
        {
            // Anchor (age, multiple) points. Linear interpolation between adjacent
            // anchors; clamps below the first anchor and above the last.
            var points = new (int Age, decimal Mult)[]
            {
                (25,  0.5m),
                (30,  1m),
                (40,  3m),
                (50,  6m),
                (60,  8m),
                (67, 10m),
            };

            // Clamps keep the interpolation from extrapolating. Ages at or below 25 get 0.5×, and
            // ages at or above 67 get 10×.
            if (age <= points[0].Age) return points[0].Mult;
            if (age >= points[^1].Age) return points[^1].Mult;

            // Anchors must stay sorted by age with no duplicate ages. A duplicate would make the
            // divisor on the t line zero.
            for (int i = 0; i < points.Length - 1; i++)
            {
                if (age >= points[i].Age && age <= points[i + 1].Age)
                {
                    // The cast makes this decimal division. Integer division would make t 0 for
                    // every age between anchors.
                    decimal t = (decimal)(age - points[i].Age) / (points[i + 1].Age - points[i].Age);
                    return points[i].Mult + t * (points[i + 1].Mult - points[i].Mult);
                }
            }
            // Only reachable if no adjacent pair brackets the age, which the clamps above rule out
            // for sorted anchors.
            return points[^1].Mult;
        }

        /// <summary>
        /// The Stanley &amp; Danko formula from <i>The Millionaire Next Door</i>:
        ///
        ///     Expected net worth = age × realized annual income / 10
        ///
        /// The ratio (actual / expected) buckets the user into three tiers:
        ///
        ///   PAW (Prodigious Accumulator)  — ≥ 2.0× expected.
        ///   AAW (Average Accumulator)     — 0.5× to 2.0× expected.
        ///   UAW (Under Accumulator)       — below 0.5× expected.
        /// </summary>
        public static StanleyDankoBenchmark? StanleyDankoForAge(int age, decimal annualIncome, decimal netWorth)
        {
            // Age is also required to be positive, because a zero or negative age would make the
            // expectation zero or negative and the tiers meaningless.
            if (annualIncome <= 0 || age <= 0) return null;

            // For example, age 40 and income 100,000 give an expected 400,000, a PAW cutoff of
            // 800,000 and a UAW cutoff of 200,000.
            decimal expectedNetWorth = age * annualIncome / 10m;
            decimal pawThreshold = 2m * expectedNetWorth;
            decimal uawThreshold = 0.5m * expectedNetWorth;

            string tier, tierShortLabel, tierStatus, tierClass, tierDescription;
            // Tiers are tested from the top down. A negative net worth always falls to UAW because
            // both thresholds are positive here.
            if (netWorth >= pawThreshold)
            {
                tier = "PAW";
                tierShortLabel = "Prodigious Accumulator";
                tierStatus = "Excellent";
                tierClass = "pos";
                tierDescription = "Prodigious Accumulator — net worth is 2× or more of the formula's expectation for your age and income.";
            }
            else if (netWorth >= uawThreshold)
            {
                // At or above 90% of the expectation counts as the upper part of the
                // AAW band; below that, the lower part.
                bool upperHalf = netWorth >= expectedNetWorth * 0.9m;
                tier = "AAW";
                tierShortLabel = "Average Accumulator";
                tierStatus = upperHalf ? "Good" : "On track";
                tierClass = upperHalf ? "pos" : "";
                tierDescription = upperHalf
                    ? "Average Accumulator — net worth is within reach of the formula's expectation. Solid territory; PAW status (2× expected) is the stretch goal."
                    : "Average Accumulator — net worth sits in the lower part of the broad average band (between half the formula's expectation and the expectation itself). Solid, with room to grow toward the expectation and the 2× PAW stretch goal.";
            }
            else
            {
                tier = "UAW";
                tierShortLabel = "Under Accumulator";
                tierStatus = "Building";
                tierClass = "";
                tierDescription = "Under Accumulator — net worth is below half of what the formula expects for your age and income. That's a common starting point, and it's the past; from here, the two levers that move this number fastest are your saving rate and clearing high-interest debt — both modeled on your plan.";
            }

            // Expected net worth is positive whenever the guard above passes, so this fallback to
            // 0 only protects the division.
            decimal percentOfExpected = expectedNetWorth > 0 ? netWorth / expectedNetWorth : 0;

            return new StanleyDankoBenchmark
            {
                Age = age,
                AnnualIncome = annualIncome,
                NetWorth = netWorth,
                ExpectedNetWorth = expectedNetWorth,
                PawThreshold = pawThreshold,
                UawThreshold = uawThreshold,
                PercentOfExpected = percentOfExpected,
                Tier = tier,
                TierShortLabel = tierShortLabel,
                TierStatus = tierStatus,
                TierClass = tierClass,
                TierDescription = tierDescription
            };
        }
    }

    /// <summary>
    /// Result of benchmarking the user's retirement savings against Fidelity's age-based
    /// "X × salary" guideline. <see cref="PercentOfTarget"/> is the user-friendly summary
    /// — &gt;1.0 = ahead of the benchmark, &lt;1.0 = below.
    /// </summary>
    public class FidelityBenchmark
    {
        public int Age { get; init; }
        public decimal AnnualIncome { get; init; }
        public decimal RetirementSavings { get; init; }
        public decimal BenchmarkMultiple { get; init; }   // e.g. 6 means "6 × salary is the Fidelity guide at your age"
        public decimal TargetBalance { get; init; }       // BenchmarkMultiple × AnnualIncome
        public decimal ActualMultiple { get; init; }      // RetirementSavings / AnnualIncome
        public decimal PercentOfTarget { get; init; }     // ActualMultiple / BenchmarkMultiple
        public string Status { get; init; } = "";
        public string StatusClass { get; init; } = "";
    }

    /// <summary>
    /// Result of benchmarking the user's net worth against the Stanley &amp; Danko
    /// formula. <see cref="Tier"/> is the wealth-cohort classification
    /// (PAW / AAW / UAW), <see cref="PercentOfExpected"/> is the
    /// user-friendly comparison.
    /// </summary>
    public class StanleyDankoBenchmark
    {
        public int Age { get; init; }
        public decimal AnnualIncome { get; init; }
        /// <summary>
        /// A negative value carries through to a negative PercentOfExpected.
        /// </summary>
        public decimal NetWorth { get; init; }                // can be negative; we don't clamp for the UAW display
        public decimal ExpectedNetWorth { get; init; }        // age × income / 10
        public decimal PawThreshold { get; init; }            // 2× expected — "Prodigious Accumulator" cutoff
        public decimal UawThreshold { get; init; }            // 0.5× expected — "Under Accumulator" cutoff
        public decimal PercentOfExpected { get; init; }       // NetWorth / ExpectedNetWorth
        public string Tier { get; init; } = "";               // "PAW" / "AAW" / "UAW"
        public string TierShortLabel { get; init; } = "";     // "Prodigious Accumulator" / etc.
        public string TierStatus { get; init; } = "";         // "Excellent" / "Good" / "On track" / "Building" — short qualitative status
        public string TierClass { get; init; } = "";          // CSS class for tone (pos / "")
        public string TierDescription { get; init; } = "";    // Detail blurb about where the user sits in the cohort
    }
}
