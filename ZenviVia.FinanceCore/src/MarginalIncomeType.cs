/*
 * Five marginal income types; OrdinaryEarned, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum MarginalIncomeType
{
    OrdinaryEarned,
    OrdinaryPassive,
    OrdinaryInvestment,
    LtcgQualifiedDividend,
    SelfEmployment
}
