/*
 * Builds the rows of a retirement-plan comparison table and groups a household's personal spending
 * into buckets for two Razor pages. Each DecisionStudioRow comes from FromBase, FromStrategy or
 * FromLever. ApplyBaseDeltas then fills in its differences from the base row, and the computed
 * properties turn those numbers into display labels and CSS class names. DiscretionaryModel.OnGet
 * clamps the requested window and reads a transaction summary and the monthly budget plan from
 * DataService. It then places each personal category in a bucket and fills the sorted per-bucket
 * lists, the monthly discretionary totals and the averages that the page reads.
 */
namespace ZenviVia.Pages {
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ApplicationParts;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using ZenviVia;
    using ZenviVia.FinanceCore;
    using ZenviVia.Services;

    /// <summary>
    /// One row of the Decision Studio results table: the base plan alone, or
    /// base + one strategy lever, with its success rate, median final balance,
    /// and tax-valley headroom side by side.
    /// </summary>
    public sealed class DecisionStudioRow {
        public string Label { get; private init; } = "";
        public string Description { get; private init; } = "";
        public string LeverText { get; private init; } = "";
        public string LeverSub { get; private init; } = "";
        public string RetireText { get; private init; } = "";
        public bool IsBase { get; private init; }

        public int PrimaryClaimAge { get; private init; }
        public int BridgeYears { get; private init; }

        public decimal SuccessProbability { get; private init; }
        // Computed, not assigned: the success rate as whole percentage points,
        // derived from SuccessProbability so the two can never drift apart.
        public int SuccessPoints => (int)Math.Round(SuccessProbability * 100m, MidpointRounding.AwayFromZero);
        public decimal MedianFinalBalance { get; private init; }

        public int? AgeFundsDeplete { get; private init; }
        // What "funds last" renders as with this household's age labels — null
        // when no inputs were supplied, in which case FundsLastText falls back
        // to the plain age text.
        private string? FundsLastNamed { get; init; }
        /// <summary>
        /// With no household-specific text, a depletion age of 88 renders as "to 88", and a null
        /// depletion age, meaning the money never runs out, renders as "surplus".
        /// </summary>
        public string FundsLastText => FundsLastNamed ?? (AgeFundsDeplete is int age ? "to " + age : "surplus");
        /// <summary>
        /// Any depletion age at all marks the row "neg", however late it falls.
        /// </summary>
        public string FundsLastClass => AgeFundsDeplete is null ? "pos" : "neg";

        /// <summary>
        /// These two flags let the page tell a real zero balance from a missing one, because
        /// BalanceAt returns 0 when no percentile row matches the age.
        /// </summary>
        public bool RetirementBalanceAvailable { get; private init; }
        public bool ClaimBalanceAvailable { get; private init; }
        public decimal MedianBalanceAtRetire { get; private init; }
        public decimal MedianBalanceAtClaim { get; private init; }
        /// <summary>
        /// If the median balance is 900,000 at retirement and 700,000 at claiming, the bridge
        /// drawdown is 200,000; it can go negative if the balance grows in between.
        /// </summary>
        public decimal BridgeDrawdown => MedianBalanceAtRetire - MedianBalanceAtClaim;

        public int ValleyYears { get; private init; }
        public decimal Cumulative12Headroom { get; private init; }

        public int AcaYearsCount { get; private init; }
        public decimal AcaTotalOutOfPocket { get; private init; }
        public int AcaCliffYears { get; private init; }
        public int AcaUnestimatedYears { get; private init; }
        /// <summary>
        /// The delta fields below use private set rather than init because ApplyBaseDeltas writes
        /// them after every row exists; until it runs they stay at zero.
        /// </summary>
        public bool AcaDeltaUnavailable { get; private set; }

        // Deltas versus the base plan. Success points, median final balance,
        // and ACA cost are three different scales, so they're compared with
        // separate formatters rather than one "A vs. B" phrasing.
        public int SuccessDeltaPoints { get; private set; }
        public decimal MedianFinalDelta { get; private set; }
        public decimal AcaOutOfPocketDelta { get; private set; }

        /// <summary>
        /// The base row always shows "base", whatever delta values are stored on it.
        /// </summary>
        public string SuccessDeltaLabel => IsBase ? "base" : FormatPointDelta(SuccessDeltaPoints);
        public string MedianFinalDeltaLabel => IsBase ? "base" : FormatMoneyDelta(MedianFinalDelta);
        public string AcaDeltaLabel => IsBase
            ? "base"
            : (AcaDeltaUnavailable ? "not comparable" : FormatMoneyDelta(AcaOutOfPocketDelta, lowerIsBetter: true));

        /// <summary>
        /// The caveat wording replaces the amount whenever either side has unestimated bridge
        /// years.
        /// </summary>
        public string AcaDeltaPhrase => AcaDeltaUnavailable
            ? "ACA bridge cost not comparable (some bridge years are not estimated)"
            : $"{AcaDeltaLabel} ACA bridge cost";
        public string AcaDeltaNote => AcaDeltaUnavailable ? "not comparable to base" : $"{AcaDeltaLabel} vs. base";

        public string SuccessDeltaClass => DeltaClass(SuccessDeltaPoints);
        public string MedianDeltaClass => DeltaClass(MedianFinalDelta);
        /// <summary>
        /// The delta is negated because a lower ACA cost is good: a change of -1,200 becomes
        /// DeltaClass(1200), which gives "pos".
        /// </summary>
        public string AcaDeltaClass => AcaDeltaUnavailable ? "" : DeltaClass(-AcaOutOfPocketDelta);

        /// <summary>
        /// With 5 ACA years of which 2 are unestimated, this reads "5 yr / $X for 3 of 5
        /// estimated". With all 5 unestimated it reads "cost unavailable (0 of 5 estimated)".
        /// </summary>
        public string AcaText => AcaYearsCount == 0
            ? "No ACA bridge"
            : (AcaUnestimatedYears >= AcaYearsCount
                ? $"{AcaYearsCount} yr / cost unavailable (0 of {AcaYearsCount} estimated)"
                : (AcaUnestimatedYears > 0
                    ? $"{AcaYearsCount} yr / {AcaTotalOutOfPocket:C0} for {AcaYearsCount - AcaUnestimatedYears} of {AcaYearsCount} estimated"
                    : $"{AcaYearsCount} yr / {AcaTotalOutOfPocket:C0}"));

        /// <summary>
        /// The headroom amount is shown only when at least one valley year exists.
        /// </summary>
        public string ValleyText => ValleyYears == 0 ? "No valley" : $"{ValleyYears} yr / {Cumulative12Headroom:C0}";

        /// <summary>
        /// Combines the saved inputs with the deterministic projection, the Monte Carlo run and the
        /// tax-valley and ACA analyses into the row that every other row is compared against.
        /// </summary>
        public static DecisionStudioRow FromBase(RetirementInputs inputs, RetirementProjection projection, MonteCarloResult monteCarlo, TaxValleyAnalysis taxValley, AcaAnalysis aca) {
            int retireAge = inputs.PrimaryRetirementAge;
            // Bridge years count from the later of retirement age and current age up to claiming
            // age, floored at zero. With retirement at 62, a current age of 64 and claiming at 67,
            // that gives 3; with a current age of 70 it gives 0. The median final balance is the
            // last percentile's P50, or the projection's final real balance when there are no
            // percentiles.
            return new DecisionStudioRow {
                Label = "Base plan",
                Description = "Your saved retirement inputs.",
                IsBase = true,
                RetireText = BuildRetireText(inputs, inputs.PrimaryRetirementAge, inputs.SpouseRetirementAge),
                PrimaryClaimAge = inputs.PrimarySsClaimAge,
                BridgeYears = Math.Max(0, inputs.PrimarySsClaimAge - Math.Max(retireAge, inputs.PrimaryCurrentAge)),
                SuccessProbability = monteCarlo.SuccessProbability,
                MedianFinalBalance = monteCarlo.Percentiles.LastOrDefault()?.P50 ?? projection.FinalRealBalance,
                AgeFundsDeplete = projection.AgeFundsDeplete,
                FundsLastNamed = HouseholdAgeText.FundsLast(inputs, projection.AgeFundsDeplete, projection.YearFundsDeplete),
                MedianBalanceAtRetire = BalanceAt(monteCarlo, retireAge),
                RetirementBalanceAvailable = monteCarlo.Percentiles.Any(p => p.PrimaryAge == retireAge),
                MedianBalanceAtClaim = BalanceAt(monteCarlo, inputs.PrimarySsClaimAge),
                ClaimBalanceAvailable = monteCarlo.Percentiles.Any(p => p.PrimaryAge == inputs.PrimarySsClaimAge),
                ValleyYears = taxValley.ValleyYearsCount,
                Cumulative12Headroom = taxValley.CumulativeHeadroom12,
                AcaYearsCount = aca.Years.Count,
                AcaTotalOutOfPocket = aca.TotalOutOfPocket,
                AcaCliffYears = aca.Years.Count(y => y.OverCliff),
                AcaUnestimatedYears = aca.UnestimatedYears,
            };
        }

        /// <summary>
        /// Copies a precomputed scenario into a row; IsBase stays false and the lever texts stay
        /// empty. The description reuses the retire text in lowercase, for example "Retire age 62
        /// and claim Social Security at 67."
        /// </summary>
        public static DecisionStudioRow FromStrategy(RetirementInputs inputs, StrategyScenario scenario) =>
            new DecisionStudioRow {
                Label = scenario.Label,
                Description = $"Retire {BuildRetireText(inputs, scenario.PrimaryRetireAge, scenario.SpouseRetireAge).ToLowerInvariant()} and claim Social Security at {scenario.PrimaryClaimAge}.",
                RetireText = BuildRetireText(inputs, scenario.PrimaryRetireAge, scenario.SpouseRetireAge),
                PrimaryClaimAge = scenario.PrimaryClaimAge,
                BridgeYears = scenario.BridgeYears,
                SuccessProbability = scenario.SuccessProbability,
                MedianFinalBalance = scenario.MedianFinalBalance,
                AgeFundsDeplete = scenario.AgeFundsDeplete,
                FundsLastNamed = inputs is null ? null : HouseholdAgeText.FundsLast(inputs, scenario.AgeFundsDeplete, scenario.YearFundsDeplete),
                MedianBalanceAtRetire = scenario.MedianBalanceAtRetire,
                RetirementBalanceAvailable = scenario.RetirementBalanceAvailable,
                MedianBalanceAtClaim = scenario.MedianBalanceAtClaim,
                ClaimBalanceAvailable = scenario.ClaimBalanceAvailable,
                ValleyYears = scenario.ValleyYears,
                Cumulative12Headroom = scenario.Cumulative12Headroom,
                AcaYearsCount = scenario.AcaYearsCount,
                AcaTotalOutOfPocket = scenario.AcaTotalOutOfPocket,
                AcaCliffYears = scenario.AcaCliffYears,
                AcaUnestimatedYears = scenario.AcaUnestimatedYears,
            };

        // A lever row: the caller supplies its change text, sub-line and description.
        public static DecisionStudioRow FromLever(StrategyScenario scenario, bool isBase, string leverText, string leverSub, string description, RetirementInputs? inputs = null) {
            // Unlike FromStrategy, this takes isBase from the caller, so a lever scenario can act
            // as the base row. Without inputs, FundsLastText falls back to the plain age text.
            return new DecisionStudioRow {
                Label = scenario.Label,
                Description = description,
                LeverText = leverText,
                LeverSub = leverSub,
                IsBase = isBase,
                PrimaryClaimAge = scenario.PrimaryClaimAge,
                BridgeYears = scenario.BridgeYears,
                SuccessProbability = scenario.SuccessProbability,
                MedianFinalBalance = scenario.MedianFinalBalance,
                AgeFundsDeplete = scenario.AgeFundsDeplete,
                FundsLastNamed = inputs is null ? null : HouseholdAgeText.FundsLast(inputs, scenario.AgeFundsDeplete, scenario.YearFundsDeplete),
                MedianBalanceAtRetire = scenario.MedianBalanceAtRetire,
                RetirementBalanceAvailable = scenario.RetirementBalanceAvailable,
                MedianBalanceAtClaim = scenario.MedianBalanceAtClaim,
                ClaimBalanceAvailable = scenario.ClaimBalanceAvailable,
                ValleyYears = scenario.ValleyYears,
                Cumulative12Headroom = scenario.Cumulative12Headroom,
                AcaYearsCount = scenario.AcaYearsCount,
                AcaTotalOutOfPocket = scenario.AcaTotalOutOfPocket,
                AcaCliffYears = scenario.AcaCliffYears,
                AcaUnestimatedYears = scenario.AcaUnestimatedYears,
            };
        }

        /// <summary>
        /// Run this once after all rows are built, with the same baseRow that is among them; every
        /// delta and the not-comparable flag is set only here.
        /// </summary>
        public static void ApplyBaseDeltas(IEnumerable<DecisionStudioRow> rows, DecisionStudioRow baseRow) {
            foreach (var row in rows) {
                // Rounding is applied to the raw difference, not to the two SuccessPoints values.
                // For 0.824 against 0.786 the difference is 0.038, which gives 4 points, even
                // though the displayed 82 and 79 differ by 3.
                row.SuccessDeltaPoints = row.IsBase ? 0 : (int)Math.Round((row.SuccessProbability - baseRow.SuccessProbability) * 100m, MidpointRounding.AwayFromZero);
                row.MedianFinalDelta = row.IsBase ? 0m : row.MedianFinalBalance - baseRow.MedianFinalBalance;
                row.AcaOutOfPocketDelta = row.IsBase ? 0m : row.AcaTotalOutOfPocket - baseRow.AcaTotalOutOfPocket;
                // ACA totals are compared only when both rows estimated every bridge year;
                // otherwise a partial total would look falsely cheap.
                row.AcaDeltaUnavailable = !row.IsBase && (row.AcaUnestimatedYears > 0 || baseRow.AcaUnestimatedYears > 0);
            }
        }

        /// <summary>
        /// Uses the median (P50) of the first percentile row whose primary age matches, or 0 when
        /// no row matches.
        /// </summary>
        private static decimal BalanceAt(MonteCarloResult monteCarlo, int age) =>
            monteCarlo.Percentiles.FirstOrDefault(y => y.PrimaryAge == age)?.P50 ?? 0m;

        /// <summary>
        /// Single households, and couples retiring at the same age, get "Age 62". A couple retiring
        /// at different ages gets "Primary 62 / spouse 60".
        /// </summary>
        private static string BuildRetireText(RetirementInputs inputs, int primaryRetireAge, int spouseRetireAge) =>
            !inputs.IsSingle && spouseRetireAge != primaryRetireAge ? $"Primary {primaryRetireAge} / spouse {spouseRetireAge}" : $"Age {primaryRetireAge}";

        /// <summary>
        /// A negative count already carries its minus sign, so -3 renders as "-3 pts" and 0 renders
        /// as "flat".
        /// </summary>
        private static string FormatPointDelta(int points) => points > 0 ? $"+{points} pts" : (points < 0 ? $"{points} pts" : "flat");

        /// <summary>
        /// Amounts are formatted with the C0 currency format of the current culture, so the symbol
        /// and grouping depend on that culture.
        /// </summary>
        private static string FormatMoneyDelta(decimal amount, bool lowerIsBetter = false) {
            // Anything under half a unit either way rounds to nothing at C0, so it is shown as
            // "flat" rather than "+$0".
            if (Math.Abs(amount) < 0.5m) return "flat";
            var formatted = Math.Abs(amount).ToString("C0");
            var sign = amount > 0 ? "+" : "-";
            var label = sign + formatted;
            // With lowerIsBetter, a saving of 1,200 becomes "-$1,200 cost", and an increase stays
            // "+$1,200".
            return lowerIsBetter && amount < 0 ? label + " cost" : label;
        }

        /// <summary>
        /// The ±0.5 threshold matches the "flat" cutoff in FormatMoneyDelta, so a row labelled
        /// "flat" gets no colour class. For whole success points, any nonzero change gets a class.
        /// </summary>
        private static string DeltaClass(decimal value) => value > 0.5m ? "pos" : (value < -0.5m ? "neg" : "");
    }

    /// <summary>
    /// Backs the discretionary-spending page. OnGet fills all of the public state below from one
    /// expense summary, so each property is empty or zero until OnGet has run.
    /// </summary>
    public class DiscretionaryModel : PageModel {
        private readonly DataService _data;

        /// <summary>
        /// The window length in months, bound from the query string. OnGet forces it into 1 to 120
        /// and resets values below 1 to 24.
        /// </summary>
        [BindProperty(SupportsGet = true)] public int Months { get; set; } = 24;

        // Whole months only - never a partial month. Shared with every
        // other spending screen through CategorySummaryWholeMonths.
        public List<DateTime> WindowMonths { get; private set; } = new();
        public List<DateTime> AverageMonths { get; private set; } = new();
        public string PartMonthsNote { get; private set; } = "";
        public List<CategoryBudget> AllCategories { get; private set; } = new();
        public List<CategoryBudget> Discretionary { get; private set; } = new();
        public List<CategoryBudget> Variable { get; private set; } = new();
        public List<CategoryBudget> Fixed { get; private set; } = new();
        public Dictionary<DateTime, decimal> MonthlyDiscretionary { get; private set; } = new();
        public List<CategoryBudget> Other { get; private set; } = new();

        public DiscretionaryModel(DataService data) => _data = data;

        // "Per month" only means something once there's at least one whole
        // month, and a comparison once there's more than one.
        public bool HasWholeMonth => AverageMonths.Count > 0;
        public bool HasMonthOverMonth => AverageMonths.Count > 1;
        public decimal AvgDiscretionary { get; private set; }
        public decimal AvgFixed { get; private set; }
        public decimal AvgVariable { get; private set; }
        public decimal AvgOther { get; private set; }
        // Total outflow across all four buckets (discretionary + fixed +
        // variable + other), the common denominator for the bucket shares.
        public decimal AvgTotalSpend { get; private set; }

        public decimal LatestDiscretionary { get; private set; }
        public decimal PriorDiscretionary { get; private set; }

        public ProvenanceInfo? DiscretionaryProvenance { get; private set; }

        public DataService Data => _data;

        // Name-based grouping, used when the budget plan assigns no group to a category.
        public string ClassifyCategory(string category) {
            // The first matching rule wins, so the order of these checks decides the bucket.
            // "Charity & Donations:Family" matches the Fixed rule before the general charity rule,
            // which would make it Discretionary. Matching is on the lowercased name, by substring,
            // so any name containing "dining" is Discretionary.
            var cat = category.ToLowerInvariant();
            if (cat.Contains("transfer") || cat.Contains("credit card payment")) return "Excluded";
            if (cat.Contains("mortgage") || cat.Contains("property tax")) return "Fixed";
            if (cat.Contains("insurance") && !cat.Contains("(not health)")) return "Fixed";
            if (cat.StartsWith("utilities")) return "Fixed";
            if (cat.Contains("taxes") || cat.Contains("tax payment")) return "Fixed";
            if (cat.Contains("debt") || cat.Contains("finance charge") || cat.Contains("balance transfer")) return "Fixed";
            if (cat.Contains("fees & charges")) return "Fixed";
            if (cat.Contains("charity & donations:family")) return "Fixed";
            if (cat.Contains("dining") || cat.Contains("bar") || cat.Contains("coffee")) return "Discretionary";
            if (cat.Contains("entertainment") || cat.Contains("hobbies")) return "Discretionary";
            if (cat.Contains("shopping")) return "Discretionary";
            if (cat.Contains("gift")) return "Discretionary";
            if (cat.Contains("travel")) return "Discretionary";
            if (cat.Contains("cash & atm")) return "Discretionary";
            if (cat.Contains("personal care") || cat.Contains("pets")) return "Discretionary";
            if (cat.Contains("alcohol")) return "Discretionary";
            if (cat.Contains("subscription") || cat.Contains("digital services")) return "Discretionary";
            if (cat.Contains("charity")) return "Discretionary";
            if (cat.Contains("groceries")) return "Variable";
            if (cat.Contains("gas & fuel")) return "Variable";
            if (cat.Contains("health")) return "Variable";
            if (cat.StartsWith("home:") || cat == "home") return "Variable";
            if (cat.Contains("auto & transport")) return "Variable";
            if (cat.Contains("education")) return "Variable";
            return "Other";
        }

        public void OnGet() {
            // For example, Months=0 becomes 24 and Months=500 becomes 120.
            if (Months < 1) Months = 24;
            if (Months > 120) Months = 120;
            var summary = _data.BuildSummaryFromTransactions("Expense", Months);
            WindowMonths = summary.MonthsFor("Personal");
            var basis = _data.GetAverageMonthBasis(DateTime.Today);
            AverageMonths = CategorySummaryWholeMonths.WholeMonthsFor(summary, "Personal", basis);
            // The footer note says which partial month, if any, is left out of the average.
            PartMonthsNote = basis.LeftOutSentence(WindowMonths, "Personal");

            // One page-level provenance badge for the whole screen.
            DiscretionaryProvenance = ProvenanceBadge.ForDerived(
                "Your discretionary categories — dining, entertainment, shopping, travel and the like — averaged over the window. Freshness is the latest expense feeding it; excluded and uncategorized transactions don't count.",
                summary.LatestContributingDate,
                DateTime.Today,
                _data.IsDemoData());
            // The provenance badge is set before this return, so an empty window still shows it
            // while every list and average stays empty or zero.
            if (WindowMonths.Count == 0) return;

            // Target numbers and groups come from the shared monthly budget plan.
            var plan = _data.BuildMonthlyBudgetPlan(DateTime.Today);
            // Plan lines must have distinct category names, ignoring case, or ToDictionary throws
            // on the duplicate key.
            var budgetByCategory = plan.Lines.ToDictionary(line => line.Category, line => line, StringComparer.OrdinalIgnoreCase);

            // Categories the user has explicitly excluded from the budget model — not part
            // of the standard Excluded grouping (transfers/card payments), so they need
            // their own lookup.
            var explicitlyExcluded = _data.ReadCsv("category-budgets.csv")
                .Where(row => string.Equals(row.GetValueOrDefault("BucketOverride", "").Trim(), "Excluded", StringComparison.OrdinalIgnoreCase))
                .Select(row => DataService.NormalizeBudgetCategory(row.GetValueOrDefault("Category", "")))
                .Where(category => category.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Personal expense categories only, as straight whole-month sums.
            foreach (var stats in CategorySummaryWholeMonths.WholeMonthSpendingStats(summary, basis).Where(c => string.Equals(c.BusinessPersonal, "Personal", StringComparison.OrdinalIgnoreCase)).ToList()) {
                // The budget lookup and the exclusion check use the normalized name, while the
                // name-based grouping and the displayed category use the raw name.
                var normalizedCategory = DataService.NormalizeBudgetCategory(stats.Category);
                var grouping = ClassifyCategory(stats.Category);
                // Explicit exclusions win over both the plan group and the name-based grouping.
                if (explicitlyExcluded.Contains(normalizedCategory)) continue;
                // The bucket comes from the budget plan's group for this category;
                // categories without one fall back to the name-based grouping.
                budgetByCategory.TryGetValue(normalizedCategory, out var line);
                // A plan group of "Flexible" is shown as the Discretionary bucket. A missing line,
                // or a group not listed here, falls back to the name-based grouping.
                var bucket = line?.Group switch {
                    "Flexible" => "Discretionary",
                    "Variable" => "Variable",
                    "Fixed" => "Fixed",
                    "Other" => "Other",
                    _ => grouping,
                };
                // Through the name-based grouping, transfers and card payments end up here and are
                // dropped from every list and total.
                if (bucket is "Excluded" or "Income") continue;

                // Categories with no plan line have a budget target of 0.
                var monthlyBudget = line?.Target ?? 0m;
                var avg = stats.CountMonths > 0 ? stats.Mean : 0m;
                // Latest and prior come from the last two whole months, never from a partial
                // month. With only one whole month, prior stays 0, which is why HasMonthOverMonth
                // needs two.
                var latest = AverageMonths.Count > 0 ? stats.AtMonth(AverageMonths[^1]) : 0m;
                var prior = AverageMonths.Count > 1 ? stats.AtMonth(AverageMonths[^2]) : 0m;

                var row = new CategoryBudget {
                    Category = stats.Category,
                    Bucket = bucket,
                    Stats = stats,
                    Avg = avg,
                    Latest = latest,
                    Prior = prior,
                    MonthlyBudget = monthlyBudget,
                    BucketOverride = ""
                };
                // Each row goes into AllCategories in summary order and also into exactly one
                // bucket list; unknown buckets land in Other.
                AllCategories.Add(row);
                if (bucket == "Discretionary") Discretionary.Add(row);
                else if (bucket == "Variable") Variable.Add(row);
                else if (bucket == "Fixed") Fixed.Add(row);
                else Other.Add(row);
            }

            // Each bucket list is then re-sorted by average, highest first. The FormIndex
            // numbering below depends on this order.
            Discretionary = Discretionary.OrderByDescending(c => c.Avg).ToList();
            Variable = Variable.OrderByDescending(c => c.Avg).ToList();
            Fixed = Fixed.OrderByDescending(c => c.Avg).ToList();
            Other = Other.OrderByDescending(c => c.Avg).ToList();

            // Discretionary total for every month in the window, as a straight
            // sum of the per-category month totals.
            foreach (var m in WindowMonths)
                MonthlyDiscretionary[m] = Discretionary.Sum(c => c.Stats.AtMonth(m));

            // The monthly totals above cover every month in the window, while these averages add
            // up the per-category means over whole months only.
            AvgDiscretionary = Discretionary.Sum(c => c.Avg);
            AvgFixed = Fixed.Sum(c => c.Avg);
            AvgVariable = Variable.Sum(c => c.Avg);
            AvgOther = Other.Sum(c => c.Avg);
            // The four bucket averages add up to AvgTotalSpend, so the bucket shares computed from
            // it sum to the whole.
            AvgTotalSpend = AvgDiscretionary + AvgFixed + AvgVariable + AvgOther;
            var allOrdered = Discretionary.Concat(Variable).Concat(Fixed).Concat(Other).ToList();
            // Form indices run across the buckets in display order (Discretionary, Variable,
            // Fixed, Other) after sorting, so index 0 is the largest discretionary category.
            for (int i = 0; i < allOrdered.Count; i++) allOrdered[i].FormIndex = i;

            // These read back the monthly totals for the last two whole months; a month missing
            // from the window reads as 0.
            LatestDiscretionary = AverageMonths.Count > 0 ? MonthlyDiscretionary.GetValueOrDefault(AverageMonths[^1]) : 0m;
            PriorDiscretionary = AverageMonths.Count > 1 ? MonthlyDiscretionary.GetValueOrDefault(AverageMonths[^2]) : 0m;
        }
    }
}
