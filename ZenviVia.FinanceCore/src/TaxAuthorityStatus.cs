/*
 * Three tax authority statuses; Draft, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum TaxAuthorityStatus
{
    Draft,
    Unverified,
    Final
}
