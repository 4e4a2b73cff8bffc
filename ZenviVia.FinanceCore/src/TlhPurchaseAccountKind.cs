/*
 * Three purchase account kinds; Taxable, value zero, is the default.
 */
namespace ZenviVia.FinanceCore;

public enum TlhPurchaseAccountKind
{
    Taxable,
    OtherTaxAdvantaged,
    IraOrRothIra
}
