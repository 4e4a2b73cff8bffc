using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// One card's row in the utilization view. Balance counts as debt whatever Closure says, while
/// Limit and Pct count only when the card is usable.
/// </summary>
public class CreditCardUtil
{
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public decimal Balance { get; set; }
    public decimal Limit { get; set; }
    public decimal Pct { get; set; }        // only trustworthy when UtilizationAvailable
    public CardClosureState Closure { get; set; }
    // Only a current OPEN card with a recorded limit is usable.
    public bool UtilizationAvailable => Limit > 0
                                        && Closure == CardClosureState.NotRecordedClosed;
    /// <summary>
    /// Meant to be read when UtilizationAvailable is false. Closed and Unresolved each get their
    /// own wording, and every other case falls through to the missing-limit text.
    /// </summary>
    public string UtilizationNote =>
        !UtilizationAvailable && Closure == CardClosureState.Closed ? "Closed on Accounts — limit excluded; outstanding balance still counts as debt."
        : !UtilizationAvailable && Closure == CardClosureState.Unresolved ? "Closure match unresolved — utilization unavailable; outstanding balance still counts as debt."
        : "No credit limit recorded — utilization unavailable.";
    /// <summary>
    /// Pct is a whole percentage, checked from the top down: 50.01 is high, exactly 50 and 30 are
    /// warn, 29.99 and 10 are ok, and below 10 is great. An unusable card returns "unknown" before
    /// Pct is looked at.
    /// </summary>
    public string Band
    {
        get
        {
            if (!UtilizationAvailable) return "unknown";
            if (Pct > 50) return "high";
            if (Pct >= 30) return "warn";
            if (Pct >= 10) return "ok";
            return "great";
        }
    }
}

/// <summary>
/// Due is the date shown to the user, and StoredDue keeps the date as recorded so both can be
/// compared.
/// </summary>
public class CreditDueDate
{
    public string Card { get; set; } = "";
    public DateTime Due { get; set; }
    public DateTime StoredDue { get; set; }
    public AutopayState Autopay { get; set; }
    /// <summary>
    /// Only On counts. Every other AutopayState, including not recorded, reads as false.
    /// </summary>
    public bool OnAutopay => Autopay == AutopayState.On;
    public int DaysAway { get; set; }
}

public class CreditScoreEntry
{
    public DateTime Date { get; set; }
    public int Score { get; set; }
    public string Model { get; set; } = "";
    public string Source { get; set; } = "";
    public string Notes { get; set; } = "";
    // Color bands and labels follow the FICO ranges: 800+ exceptional,
    // 740-799 very good, 670-739 good, 580-669 fair, below that poor.
    public string Band => Score >= 800 ? "great" : Score >= 740 ? "great" : Score >= 670 ? "ok" : Score >= 580 ? "warn" : "high";
    /// <summary>
    /// Uses the same cut-offs as Band, so the label and colour agree: 739 is Good and 740 is Very
    /// good.
    /// </summary>
    public string Label => Score >= 800 ? "Exceptional" : Score >= 740 ? "Very good" : Score >= 670 ? "Good" : Score >= 580 ? "Fair" : "Poor";
}

/// <summary>
/// Credit review: a read-only view over the existing credit-card balances,
/// limits, due dates and score readings. Utilization is only reported for
/// current, open cards with a recorded limit; the debt of every card still
/// counts toward TotalBalance.
/// </summary>
public class CreditHealthReport
{
    public decimal TotalBalance { get; set; }       // EVERY credit card's current balance, open/closed/unresolved
    public decimal TotalCreditLimit { get; set; }   // CURRENT, known-open cards with a recorded limit only
    public decimal OverallUtilizationPct { get; set; }
    public bool UtilizationAvailable { get; set; }
    /// <summary>
    /// Null when no earlier month has a utilization to compare against.
    /// </summary>
    public decimal? PrevUtilizationPct { get; set; }
    public decimal PayDownToUnder30 { get; set; }
    public decimal PayDownToUnder10 { get; set; }

    public List<CreditCardUtil> CardUtils { get; set; } = new();
    // (month, pct) per month with an evaluable utilization.
    public List<(DateTime Month, decimal Pct)> UtilizationTrend { get; set; } = new();

    // Credit mix: CreditTypes = distinct account types; HasCards decides
    // whether to show a mix at all.
    public bool HasCards => TotalCreditLimit > 0 || CardUtils.Count > 0;
    public List<string> CreditTypes { get; set; } = new();
    public int CreditTypeCount => CreditTypes.Count;
    public int TotalCards { get; set; }
    public int CardsOnAutopay { get; set; }
    public int CardsManual { get; set; }
    public int CardsAutopayNotRecorded { get; set; }

    // Account age. HasOpenDates stays false where no account has an opened
    // date yet, so missing data is shown as missing instead of zero.
    public bool HasOpenDates { get; set; }
    public decimal? AvgAccountAgeYears { get; set; }
    public decimal? OldestAccountAgeYears { get; set; }
    public string? OldestAccountName { get; set; }
    public string? NewestAccountName { get; set; }
    public int AccountsOpenedLast12Mo { get; set; }

    public List<CreditDueDate> DueDates { get; set; } = new();
    public string UtilizationNote { get; set; } = "";

    // Manually entered credit score readings.
    public List<CreditScoreEntry> Scores { get; set; } = new();
    public CreditScoreEntry? LatestScore { get; set; }   // most recent of the above
    public CreditScoreEntry? FirstScore { get; set; }    // earliest, for the delta
    /// <summary>
    /// Latest score minus first score, so it is negative when the score fell. For example, 700 then
    /// 725 gives 25.
    /// </summary>
    public int ScoreDeltaPts { get; set; }
    public bool HasScores => Scores.Count > 0;
}
