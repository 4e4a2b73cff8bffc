/*
 * Two self-employed entity kinds; SoleProprietor, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum SelfEmployedEntity
{
    SoleProprietor,
    SCorporation
}
