namespace ZenviVia.Services;

/// <summary>
/// One contribution limit for a tax year: its name, the amount, a note on who it applies to,
/// and what happens when it's exceeded.
/// </summary>
public sealed record ContributionLimitAlert(
    int Year,
    string LimitName,
    decimal Limit,
    string LimitNote,
    string Consequence);
