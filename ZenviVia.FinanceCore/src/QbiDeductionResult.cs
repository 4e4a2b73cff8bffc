namespace ZenviVia.FinanceCore;

/// <summary>
/// The outcome of the Sec. 199A qualified business income deduction computation.
/// </summary>
public readonly record struct QbiDeductionResult(
    decimal Deduction,
    decimal TwentyPercentOfQbi,
    decimal W2UbiaLimit,
    bool W2UbiaLimitApplies,
    bool W2ProngWon,
    decimal OverallLimit,
    bool OverallLimitBinds,
    QbiPhase Phase,
    decimal PhaseInPercent,
    bool IsSstb,
    bool SstbFullyPhasedOut,
    decimal MinimumApplied,
    bool QbiZeroOrLoss,
    decimal Threshold,
    decimal PhaseInTop,
    int TaxYear,
    string LimitedBy,
    decimal DeductionBeforeMinimum,
    bool MateriallyParticipates,
    bool MinimumWithheldForParticipation);
