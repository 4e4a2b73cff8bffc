using System.Globalization;

namespace ZenviVia.Services;

public class CardPerk
{
    public int PerkId { get; set; }
    public string CardName { get; set; } = "";
    public string Last4 { get; set; } = "";
    public string Type { get; set; } = "Benefit";
    public string Title { get; set; } = "";
    public string Value { get; set; } = "";

    public decimal DollarValue { get; set; }

    /// <summary>OneTime | Monthly | Quarterly | Annual.</summary>
    public string Frequency { get; set; } = "OneTime";

    public decimal SpendRequired { get; set; }
    public decimal SpendSoFar { get; set; }

    public DateTime? Deadline { get; set; }

    public DateTime? ExpectedPost { get; set; }

    public DateTime? Posted { get; set; }

    /// <summary>Active | Used | Expired | Posted | Ignored.</summary>
    public string Status { get; set; } = "Active";
    public string SourceNote { get; set; } = "";
    public DateTime Added { get; set; }

    public DateTime AsOf { get; set; } = DateTime.Today;

    public string CardKey => MakeCardKey(CardName, Last4);

    public bool IsActive => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);
    public bool IsBenefit => string.Equals(Type, "Benefit", StringComparison.OrdinalIgnoreCase);

    public bool IsIgnored => string.Equals(Status, "Ignored", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A Posted date counts as posted even when Status still says Active. That hides AwaitingPost
    /// and PostOverdue.
    /// </summary>
    public bool IsPosted => string.Equals(Status, "Posted", StringComparison.OrdinalIgnoreCase) || Posted.HasValue;
    public decimal SpendRemaining => Math.Max(0m, SpendRequired - SpendSoFar);
    /// <summary>
    /// Returns 0 when SpendRequired is 0 or less, which avoids dividing by zero. The result is
    /// clamped to 0–100 and rounded to one decimal: 333 of 1000 gives 33.3, and 1500 of 1000 gives
    /// 100.
    /// </summary>
    public decimal SpendProgressPct => SpendRequired <= 0 ? 0m : Math.Round(Math.Min(100m, Math.Max(0m, SpendSoFar / SpendRequired * 100m)), 1);
    /// <summary>
    /// Only dates are compared, so the time of day is ignored. A deadline of Mar 10 with AsOf Mar 1
    /// gives 9. The value is negative once the deadline has passed.
    /// </summary>
    public int? DaysRemaining => Deadline.HasValue ? (int?)(Deadline.Value.Date - AsOf.Date).TotalDays : null;

    /// <summary>Spend requirement met but the credit itself hasn't shown up yet.</summary>
    public bool AwaitingPost => IsActive && !IsPosted && SpendRequired > 0m && SpendRemaining <= 0m;

    /// <summary>Past the expected-post date with no Posted transaction yet. A display hint only -
    /// never changes the perk's Status or SpendSoFar.</summary>
    public bool PostOverdue => IsActive && !IsPosted && ExpectedPost.HasValue && ExpectedPost.Value.Date < AsOf.Date;

    /// <summary>Where a recurring perk's deadline <i>rolls to</i> once it fires,
    /// for display only — nothing is ever written back. <c>null</c> for non-recurring perks.</summary>
    public DateTime? SuggestedNextDeadline => Frequency switch
    {
        "Monthly" => Deadline?.AddMonths(1),
        "Quarterly" => Deadline?.AddMonths(3),
        "Annual" => Deadline?.AddYears(1),
        _ => null
    };

    /// <summary>Ordering used when grouping perks under a card: Active first, then Posted, Used,
    /// Expired and Ignored. Unknown/blank sort last.</summary>
    public int StatusSort => Status switch
    {
        "Active" => 0,
        "Posted" => 1,
        "Used" => 2,
        "Expired" => 3,
        "Ignored" => 4,
        _ => 5
    };

    /// <summary>120/60/0-day banding of the days remaining.</summary>
    public string Urgency
    {
        get
        {
            // A deadline of today gives 0, which is "danger", not "expired". 59 gives danger, 60
            // gives warn, and 120 gives ok.
            var d = DaysRemaining;
            if (!d.HasValue) return "none";
            if (d.Value < 0) return "expired";
            if (d.Value < 60) return "danger";
            if (d.Value < 120) return "warn";
            return "ok";
        }
    }

    /// <summary>A Benefit carries no deadline, expected-post date, spend numbers or recurrence,
    /// so these are cleared and the frequency reset to OneTime.</summary>
    public void NormalizeForType()
    {
        // Only Benefits are cleared. Other types keep their dates and spend values unchanged.
        if (!IsBenefit) return;
        Deadline = null;
        ExpectedPost = null;
        SpendRequired = 0m;
        SpendSoFar = 0m;
        Frequency = "OneTime";
    }

    /// <summary>Exact-match key of the trimmed card name and last-4.</summary>
    public static string MakeCardKey(string? cardName, string? last4)
        => (cardName ?? "").Trim() + "|" + (last4 ?? "").Trim();
}

public class CardPerksSummary
{
    public bool HasAny { get; set; }
    public int ActiveCount { get; set; }
    public decimal UnusedDollarCredits { get; set; }
    public int OtherActiveValueCount { get; set; }
    public int AwaitingPostCount { get; set; }
    public DateTime? NearestDeadline { get; set; }
    public int? NearestDaysRemaining { get; set; }

    /// <summary>Per-card annual-fee value rollup, keyed by <c>CardName|Last4</c>
    /// (<see cref="CardPerk.MakeCardKey"/>), compared case-insensitively.</summary>
    public Dictionary<string, CardPerkFeeValueSummary> FeeValueByCard { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Per-card credit this year vs. annual fee - display only, never persisted.</summary>
public class CardPerkFeeValueSummary
{
    /// <summary>Sum of Posted credits this calendar year.</summary>
    public decimal RealizedDollarValuePostedThisYear { get; set; }

    /// <summary>Used perks with no posted dollar credit this year.</summary>
    public int OtherRealizedUsedCount { get; set; }

    /// <summary>Composes the fee-value detail line. Empty string when there's nothing to say
    /// (no fee, nothing realized).</summary>
    public string BuildDisplayLine(decimal annualFee)
    {
        var parts = new List<string>();
        // C0 rounds to whole currency units in the current culture, so 95.50 may show as $96.
        if (annualFee > 0m) parts.Add($"Annual fee {annualFee.ToString("C0", CultureInfo.CurrentCulture)}");
        if (RealizedDollarValuePostedThisYear > 0m)
            parts.Add($"{RealizedDollarValuePostedThisYear.ToString("C0", CultureInfo.CurrentCulture)} in credits posted this year");
        if (OtherRealizedUsedCount > 0)
            parts.Add($"{OtherRealizedUsedCount} more perk{(OtherRealizedUsedCount == 1 ? "" : "s")} marked used");
        return string.Join(" · ", parts);
    }
}
