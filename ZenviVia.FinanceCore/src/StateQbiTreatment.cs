/*
 * Four state QBI treatments; NoIncomeTax, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum StateQbiTreatment
{
    NoIncomeTax,
    NotAllowed,
    FullDeduction,
    AddBackAboveAgi
}
