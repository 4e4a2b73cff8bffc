using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// How big the employer-stock position is relative to everything else:
/// held equity value (vested minus sold) over investable assets, where
/// investable assets = investable account balances + the held equity itself.
/// </summary>
public class EquityConcentration
{
    public decimal HeldEquityValue { get; set; }
    public decimal UnvestedValue { get; set; }
    public decimal AccountsInvestable { get; set; }
    public Dictionary<string, decimal> HeldByTicker { get; set; } = new();

    /// <summary>
    /// Held equity sits in both numerator and denominator, so the percentage stays below 100 while
    /// account balances are positive: $50k held + $150k accounts = 25.0%.
    /// </summary>
    public decimal InvestableAssets => AccountsInvestable + HeldEquityValue;

    /// <summary>True when there's anything to judge — need BOTH held equity
    /// (the number) and investable assets (the anchor). No prices / no
    /// grants = None: nothing to say about concentration vs. nothing known.</summary>
    public bool HasData => HeldEquityValue > 0 && InvestableAssets > 0;

    /// <summary>Unvested is computed for the card's "if fully vested" line
    /// only; not part of the concentration %.</summary>
    public bool HasUnvested => UnvestedValue > 0;

    /// <summary>
    /// Rounded to one decimal place; gives 0 instead of dividing when there are no investable
    /// assets.
    /// </summary>
    public decimal PercentOfInvestable => InvestableAssets > 0
        ? Math.Round(HeldEquityValue / InvestableAssets * 100m, 1) : 0m;

    /// <summary>
    /// Unvested value is added to both top and bottom: held $50k, unvested $50k, investable $200k
    /// gives 100/250 = 40.0%.
    /// </summary>
    public decimal PercentIfFullyVested => InvestableAssets + UnvestedValue > 0
        ? Math.Round((HeldEquityValue + UnvestedValue) / (InvestableAssets + UnvestedValue) * 100m, 1) : 0m;

    /// <summary>Per-ticker held concentration — a ticker's held value as a
    /// percentage of investable assets.</summary>
    public decimal PercentForTicker(decimal heldValue) =>
        InvestableAssets > 0 ? Math.Round(heldValue / InvestableAssets * 100m, 1) : 0m;
}
