/*
 * Two filing statuses, Single and Mfj; Single, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum FilingStatus
{
    Single,
    Mfj
}
