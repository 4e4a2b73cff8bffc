namespace ZenviVia.FinanceCore;

/// <summary>
/// State-level qualified-business-income (QBI) deduction result.
/// </summary>
public readonly record struct StateQbiBenefit(
    decimal Share,
    bool Known,
    bool Approx,
    string StateName,
    string Note,
    StateQbiRule Rule);
