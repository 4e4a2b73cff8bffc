/*
 * Three payoff strategies; Avalanche, value zero, is the default value.
 */
namespace ZenviVia.FinanceCore;

public enum PayoffStrategy
{
    Avalanche,
    Snowball,
    PromoAware
}
