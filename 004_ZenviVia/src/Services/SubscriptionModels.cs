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
