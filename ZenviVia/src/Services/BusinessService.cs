/*
 * Declares close-decision status strings and small enums that classify tax readiness, business
 * health, owner equity flow, confidence, fragility, momentum, readiness, opening-path options and
 * tie-out groups, with no behaviour of their own.
 */
using Microsoft.Data.Sqlite;
using Dapper;

namespace ZenviVia.Services;

public static class MoneyStateCloseDecisionStatus
{
    /// <summary>
    /// nameof sets each constant's value to its own name, so Recorded holds "Recorded".
    /// </summary>
    public const string Recorded = nameof(Recorded);
    public const string Skipped = nameof(Skipped);
}

public enum ScheduleCTaxReadinessStatus
{
    NotStarted,
    NeedsWork,
    PreparerReview,
    Ready,
}

public enum ScheduleCTaxReadinessItemKind
{
    Missing,
    PreparerReview,
}

public enum BusinessHealthTone
{
    Calm,
    HeadsUp,
}

public enum OwnerEquityFlow
{
    None,
    Draw,
    Contribution
}

public enum DiagnosisConfidence
{
    Low,
    Medium,
    High
}

public enum FragilitySeverity
{
    /// <summary>
    /// High is declared first, so ordering by underlying value puts High before Medium and Low, the
    /// reverse of DiagnosisConfidence.
    /// </summary>
    High,
    Medium,
    Low
}

public enum MomentumRegister
{
    GettingStarted,
    Strained,
    Mixed,
    Steady,
    Thriving
}

public enum FireDrillFactKind
{
    Money,
    Months
}

public enum ReadinessStatus
{
    Strong,
    Partial,
    NeedsData,
    Optional
}

public enum OpeningPathDetail
{
    Full,
    Compact
}

public enum OpeningPathWindow
{
    Full,
    Recent
}

public enum TieOutGroup
{
    Liquid,
    Retirement,
    RealEstate,
    Loan,
    CreditCard
}
