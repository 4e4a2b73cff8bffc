using System.Linq;

namespace ZenviVia.Services;

/// <summary>
/// Lightweight ordered read for the Bad Day first screen. It gives what is
/// known, what got worse, and the one attention pointer.
/// </summary>
public static class BadDayPresentation
{
    /// <summary>
    /// A prior open at least this many calendar days before today counts as a
    /// re-entry. A same-week visit stays in Today.
    /// </summary>
    public const int ReentryGapDays = 14;
    /// <summary>
    /// Builds the steady line from recorded balance data, or from the latest
    /// transaction fact when there is no balance data. Null when there is no
    /// honest read to give.
    /// </summary>
    public static string? BuildSteadyLine(
        IReadOnlyList<AccountDelta> accountDeltas,
        CashAfterExpensesPlan cashAfterExpenses,
        TransactionPulse pulse)
    {
        // Only rows with a real as-of date that is not carried forward count as recorded balances.
        var known = accountDeltas
            .Where(d => d.CurrentAsOf != default && !d.CurrentIsCarryForward)
            .ToList();
        if (known.Count > 0)
        {
            var currentDate = known.Max(d => d.CurrentAsOf).Date;
            var oldestKnownDate = known.Min(d => d.CurrentAsOf).Date;
            var noun = known.Count == 1 ? "balance" : "balances";
            // Dates are compared without time, so two files from the same day show only "latest".
            var briefCurrentSpan = oldestKnownDate == currentDate
                ? $"latest {currentDate:MMM d, yyyy}"
                : $"oldest {oldestKnownDate:MMM d, yyyy}, latest {currentDate:MMM d, yyyy}";
            var balanceFacts = $"{known.Count:N0} recorded account {noun}, {briefCurrentSpan}.";
            return cashAfterExpenses.MonthlyExpenses > 0m
                ? $"{balanceFacts} Known recurring commitments: {cashAfterExpenses.MonthlyExpenses:C0}/mo."
                : balanceFacts;
        }

        // Reached only when no recorded balance exists.
        return pulse.LatestMtdSpendingDate is { } latestDate
            ? $"Transactions are in view through {latestDate:MMM d}."
            : null;
    }

    /// <summary>
    /// Movement context shown when the headline is negative. Account deltas
    /// come first. Without them, the largest recent outflow is used instead.
    /// </summary>
    public static BadDayTrendContext BuildTrendBeforeRed(
        decimal headlineAmount,
        IReadOnlyList<AccountDelta> accountDeltas,
        IReadOnlyList<RecentTransaction> recentActivity)
    {
        // A zero or positive headline has no shortfall to explain.
        if (headlineAmount >= 0m)
        {
            return BadDayTrendContext.None;
        }

        var withPriors = accountDeltas
            .Where(d => d.DeltaAmount.HasValue && d.PriorAsOf.HasValue)
            .ToList();
        if (withPriors.Count > 0)
        {
            // Offsetting movement nets to zero. In that case, the strongest
            // single mover is named instead.
            var netMovement = withPriors.Sum(d => Math.Abs(d.DeltaAmount!.Value) * d.FavorableDirection);
            if (netMovement != 0m)
            {
                var magnitude = Math.Abs(netMovement);
                // The earliest prior date is used, so "since" spans every compared account.
                var sinceDate = withPriors.Min(d => d.PriorAsOf!.Value);
                var noun = withPriors.Count == 1 ? "compared account" : "compared accounts";
                var direction = netMovement > 0m
                    ? $"in your favor by {magnitude:C0}"
                    : $"{magnitude:C0} unfavorable";
                return new BadDayTrendContext(
                    $"Net movement across {withPriors.Count:N0} {noun} was {direction} since {sinceDate:MMM d}; the current gap is still shown below.",
                    HasContext: true);
            }

            // withPriors is non-empty here, so First() cannot throw. On equal magnitudes the sort
            // is stable and the earlier account in the list is named.
            var strongest = withPriors
                .OrderByDescending(d => Math.Abs(d.DeltaAmount!.Value))
                .First();
            var largestMagnitude = Math.Abs(strongest.DeltaAmount!.Value);
            return new BadDayTrendContext(
                $"{strongest.AccountName} changed by {largestMagnitude:C0} since {strongest.PriorAsOf!.Value:MMM d}; the current gap is still shown below.",
                HasContext: true);
        }

        var largestOutflow = recentActivity
            .Where(t => t.Amount < 0m)
            .OrderByDescending(t => Math.Abs(t.Amount))
            .FirstOrDefault();
        if (largestOutflow is not null)
        {
            var name = string.IsNullOrWhiteSpace(largestOutflow.Payee) ? "The largest recent outflow" : largestOutflow.Payee;
            return new BadDayTrendContext(
                $"{name} is the largest recent outflow in the last 7 days; the current gap is still shown below.",
                HasContext: true);
        }

        return BadDayTrendContext.None;
    }

    /// <summary>
    /// Trend context for a liability account's gap. It quotes the delta
    /// against the prior file. It stays silent when there is no prior or the
    /// balance did not move.
    /// </summary>
    public static BadDayTrendContext BuildAccountTrendBeforeRed(AccountDelta delta)
    {
        // Asset accounts, a missing prior, and a missing or zero delta all yield no trend.
        if (!delta.IsLiability || delta.PriorAsOf is null || delta.DeltaAmount is not { } moved || moved == 0m)
        {
            return BadDayTrendContext.None;
        }

        var amount = Math.Abs(moved);
        // A delta of -120 reads "down $120".
        var direction = moved < 0m ? "down" : "up";
        return new BadDayTrendContext($"{direction} {amount:C0} since {delta.PriorAsOf.Value:MMM d}", HasContext: true);
    }

    /// <summary>
    /// Assembles the first-screen read. Eyebrow and title switch on re-entry, and the attention
    /// link and label are filled only when a step is recommended.
    /// </summary>
    public static BadDayOverviewRead BuildOverviewRead(
        DateTime today,
        DateTime? priorOpenedUtc,
        string? steadyLine,
        BadDayTrendContext trendContext,
        NextStepRecommendation nextStep)
    {
        var gapDays = GapDays(today, priorOpenedUtc);
        // A null gap, meaning no prior open, is never a re-entry. Exactly 14 days is one.
        var isReentry = gapDays is { } d && d >= ReentryGapDays;
        var attentionLine = BuildAttentionLine(nextStep);
        return new BadDayOverviewRead
        {
            Eyebrow = isReentry ? "Welcome back" : "Today first",
            Title = isReentry ? "Start with what stayed visible." : "Start with what is known.",
            IsReentry = isReentry,
            GapDays = gapDays,
            AnchorLine = isReentry && priorOpenedUtc is { } p
                ? $"Since {p.ToLocalTime():MMM d}:"
                : "",
            SteadyLine = steadyLine ?? "",
            TrendLine = trendContext.HasContext ? trendContext.Text : "",
            AttentionLine = attentionLine,
            AttentionHref = nextStep.HasRecommendation ? nextStep.Href : "",
            AttentionLabel = nextStep.HasRecommendation ? nextStep.CtaLabel : ""
        };
    }

    private static int? GapDays(DateTime today, DateTime? priorOpenedUtc)
    {
        if (priorOpenedUtc is not { } opened)
        {
            return null;
        }

        // The prior open is stored in UTC, so it is moved to the local date before comparing with
        // today's date. A future prior open clamps to 0 days. For example, opened Mar 1 and today
        // Mar 15 gives 14, which counts as a re-entry.
        var localOpened = opened.ToLocalTime().Date;
        return Math.Max(0, (today.Date - localOpened).Days);
    }

    private static string BuildAttentionLine(NextStepRecommendation nextStep)
    {
        if (!nextStep.HasRecommendation)
        {
            return "";
        }

        // A trailing period is trimmed so exactly one is added. For example, "Review bills."
        // becomes "Worth a look: Review bills."
        var title = nextStep.Title.Trim().TrimEnd('.');
        var body = nextStep.Body.Trim();
        return string.IsNullOrWhiteSpace(body)
            ? "Worth a look: " + title + "."
            : "Worth a look: " + title + ". " + body;
    }

    /// <summary>Guardrail list for tests: banned empathy and staged copy fragments.</summary>
    public static readonly string[] BannedUiTerms =
    [
        "should have",
        "you failed",
        "behind",
        "guilt",
        "calm",
        "safe",
        "gentle",
        "don't worry",
        "relax"
    ];
}

/// <summary>
/// Public summary of the Bad Day continuity strip. Empty optional beats are
/// omitted.
/// </summary>
public sealed class BadDayOverviewRead
{
    public bool IsReentry { get; set; }
    public int? GapDays { get; set; }
    /// <summary>
    /// Eyebrow and title are ignored, so the panel shows only when a content line exists.
    /// </summary>
    public bool HasPanel =>
        !string.IsNullOrWhiteSpace(AnchorLine) ||
        !string.IsNullOrWhiteSpace(SteadyLine) ||
        !string.IsNullOrWhiteSpace(TrendLine) ||
        !string.IsNullOrWhiteSpace(AttentionLine);

    /// <summary>
    /// The order is fixed as anchor, steady, trend, attention. Blank or whitespace lines are
    /// skipped.
    /// </summary>
    public IReadOnlyList<string> OrderedLines
    {
        get
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(AnchorLine))
            {
                lines.Add(AnchorLine);
            }

            if (!string.IsNullOrWhiteSpace(SteadyLine))
            {
                lines.Add(SteadyLine);
            }

            if (!string.IsNullOrWhiteSpace(TrendLine))
            {
                lines.Add(TrendLine);
            }

            if (!string.IsNullOrWhiteSpace(AttentionLine))
            {
                lines.Add(AttentionLine);
            }

            return lines;
        }
    }

    public string Eyebrow { get; set; } = "";
    public string Title { get; set; } = "";
    public string AnchorLine { get; set; } = "";
    public string SteadyLine { get; set; } = "";
    public string TrendLine { get; set; } = "";
    public string AttentionLine { get; set; } = "";
    public string AttentionHref { get; set; } = "";
    public string AttentionLabel { get; set; } = "";
}

/// <summary>
/// Trend text for the Bad Day read. It is empty when there is no measurable
/// movement to show.
/// </summary>
public readonly record struct BadDayTrendContext(string Text, bool HasContext)
{
    /// <summary>
    /// TrendLine checks HasContext, not Text, so None always renders empty.
    /// </summary>
    public static BadDayTrendContext None => new("", false);
}
