/*
 * Two Schedule C line sections; Income, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum ScheduleCLineSection
{
    Income,
    Expense
}
