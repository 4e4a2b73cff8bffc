/*
 * Three units for retirement-plan fields; Age, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum RetirementPlanFieldUnit
{
    Age,
    Dollars,
    Pct
}
