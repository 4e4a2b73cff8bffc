namespace ZenviVia.Services;

/// <summary>A tracked subscription, one row of subscriptions.csv.</summary>
public class Subscription
{
    public int SubscriptionId { get; set; }
    public string Merchant { get; set; } = "";
    public string Category { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime? PromoEndDate { get; set; }
    public decimal? PromoPrice { get; set; }
    public decimal PostPromoPrice { get; set; }
    public string BillingCycle { get; set; } = "Monthly";
    public DateTime? CancelByDate { get; set; }
    public string Status { get; set; } = "Active";
    public string Notes { get; set; } = "";
    public DateTime? LastReviewedDate { get; set; }

    /// <summary>Days from today until the promo price rolls over to the post-promo price; null with no promo end.</summary>
    public int? DaysUntilRollover => PromoEndDate is { } end ? (end.Date - DateTime.Today).Days : null;

    /// <summary>The billing cycle in lower case, for "the annual renewal".</summary>
    public string RenewalCycleLabel => (RecurrenceFrequency.Normalize(BillingCycle) ?? BillingCycle).ToLowerInvariant();

    /// <summary>The billing cycle as a title, for "Annual renewal".</summary>
    public string RenewalCycleTitle => RecurrenceFrequency.Normalize(BillingCycle) ?? BillingCycle;

    /// <summary>The price billed at a renewal on that day: the promo price (null when it wasn't recorded) before the
    /// promo ends, else the post-promo price.</summary>
    public decimal? RenewalPriceOn(DateTime date) =>
        PromoEndDate is { } end && date.Date < end.Date ? PromoPrice : PostPromoPrice;

    /// <summary>Renewal dates from the start date, one billing cycle apart, inside the inclusive range; Cycle keys
    /// each renewal by its date.</summary>
    public IEnumerable<(string Cycle, DateTime Date)> RenewalsBetween(DateTime from, DateTime to)
    {
        for (int n = 1; n <= 5000; n++)
        {
            var date = RenewalAfter(n);
            if (date is null || date.Value > to.Date) yield break;
            if (date.Value >= from.Date) yield return (date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), date.Value);
        }
    }

    // The n-th renewal after the start date; null for a cycle that can't be stepped.
    private DateTime? RenewalAfter(int n) => RecurrenceFrequency.Normalize(BillingCycle) switch
    {
        RecurrenceFrequency.Weekly => StartDate.Date.AddDays(7 * n),
        RecurrenceFrequency.Biweekly => StartDate.Date.AddDays(14 * n),
        RecurrenceFrequency.Monthly => StartDate.Date.AddMonths(n),
        RecurrenceFrequency.Bimonthly => StartDate.Date.AddMonths(2 * n),
        RecurrenceFrequency.Quarterly => StartDate.Date.AddMonths(3 * n),
        RecurrenceFrequency.Semiannual => StartDate.Date.AddMonths(6 * n),
        RecurrenceFrequency.Annual => StartDate.Date.AddYears(n),
        _ => null
    };

    /// <summary>What needs the user's attention on this day, if anything: a cancel-by date 0-30 days out, a promo end
    /// from 3 days past to 30 days out, or a renewal 0-30 days out on a cycle longer than a month (monthly and shorter
    /// renewals are the ordinary bill, not a decision). The earliest wins; cancel-by, then promo, then renewal on a tie.</summary>
    public SubscriptionAttentionKind? AttentionKindAsOf(DateTime today) => Attention(today)?.Kind;

    /// <summary>The date of the event AttentionKindAsOf names.</summary>
    public DateTime? AttentionReferenceDateAsOf(DateTime today) => Attention(today)?.Date;

    /// <summary>True when the subscription was reviewed within 35 days before its attention date.</summary>
    public bool ReviewAcknowledgedAsOf(DateTime today) =>
        Attention(today) is { } a && LastReviewedDate is { } reviewed && reviewed.Date >= a.Date.AddDays(-35);

    private (SubscriptionAttentionKind Kind, DateTime Date)? Attention(DateTime today)
    {
        today = today.Date;
        var events = new List<(SubscriptionAttentionKind Kind, DateTime Date)>();
        if (CancelByDate is { } cancelBy && (cancelBy.Date - today).Days is >= 0 and <= 30)
            events.Add((SubscriptionAttentionKind.CancelBy, cancelBy.Date));
        if (PromoEndDate is { } promoEnd && (promoEnd.Date - today).Days is >= -3 and <= 30)
            events.Add((SubscriptionAttentionKind.PromoEnd, promoEnd.Date));
        if (RecurrenceFrequency.Normalize(BillingCycle) is RecurrenceFrequency.Bimonthly or RecurrenceFrequency.Quarterly
                or RecurrenceFrequency.Semiannual or RecurrenceFrequency.Annual
            && RenewalsBetween(today, today.AddDays(30)).Select(r => r.Date).FirstOrDefault() is { } renewal && renewal != default)
            events.Add((SubscriptionAttentionKind.Renewal, renewal));
        return events.Count == 0 ? null : events.OrderBy(e => e.Date).ThenBy(e => e.Kind).First();
    }
}

/// <summary>Which subscription date needs attention, in tie order.</summary>
public enum SubscriptionAttentionKind
{
    CancelBy,
    PromoEnd,
    Renewal
}

/// <summary>The tracked subscriptions and the recurring charges found in the ledger that none of them covers.</summary>
public class SubscriptionSummary
{
    public List<Subscription> All { get; set; } = new();
    public List<DetectedSubscription> Detected { get; set; } = new();
    public List<Subscription> Active => All.Where(s => s.Status == "Active").ToList();
}

/// <summary>A merchant charged on a recognizable cadence that no tracked subscription covers.</summary>
public class DetectedSubscription
{
    public string Payee { get; set; } = "";
    public decimal TypicalAmount { get; set; }
    public string Cadence { get; set; } = "";
    public int TxCount { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
}

/// <summary>Money out this month and in the last 7 days against the household's recent whole months.</summary>
public class TransactionPulse
{
    public DateTime AsOf { get; set; }
    public int MtdLedgerRowCount { get; set; }
    public decimal MtdSpending { get; set; }
    /// <summary>The part of MtdSpending in the lump-sum group, counted at face value by the month-end pace.</summary>
    public decimal MtdLumpSumSpending { get; set; }
    public DateTime? LatestMtdSpendingDate { get; set; }
    public int RecentTxCount { get; set; }
    public decimal RecentTxDebits { get; set; }
    public int TypicalMonths { get; set; }
    public decimal AvgMonthlySpending { get; set; }
    public List<string> RecentNewPayees { get; set; } = new();
    public List<TransactionAnomaly> Anomalies { get; set; } = new();

    public bool CanProjectMonthEnd => MonthEndPace.CanProject(AsOf);
    public decimal MtdPace => MonthEndPace.Project(MtdLumpSumSpending, MtdSpending - MtdLumpSumSpending, AsOf);
    public string TypicalBasis => $"average of {TypicalMonths} whole month{(TypicalMonths == 1 ? "" : "s")}";
}

/// <summary>A recent charge well above what the payee usually costs.</summary>
public class TransactionAnomaly
{
    public DateTime Date { get; set; }
    public string Payee { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Typical { get; set; }
    public decimal RatioVsTypical => Typical > 0m ? Amount / Typical : 0m;
}
