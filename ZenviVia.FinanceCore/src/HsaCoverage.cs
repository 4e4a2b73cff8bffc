/*
 * Two HSA coverage kinds; SelfOnly, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum HsaCoverage
{
    SelfOnly,
    Family
}
