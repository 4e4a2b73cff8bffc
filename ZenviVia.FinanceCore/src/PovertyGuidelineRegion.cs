/*
 * Three poverty-guideline regions; Contiguous48, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum PovertyGuidelineRegion
{
    Contiguous48,
    Alaska,
    Hawaii
}
