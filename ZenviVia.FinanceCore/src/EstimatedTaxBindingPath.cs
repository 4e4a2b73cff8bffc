/*
 * Three estimated-tax binding paths; None, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum EstimatedTaxBindingPath
{
    None,
    PriorYear,
    CurrentYear
}
