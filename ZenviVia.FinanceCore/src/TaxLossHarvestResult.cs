using System.Collections.Generic;

namespace ZenviVia.FinanceCore;

/// <summary>Result of a tax-loss harvesting scan: the per-lot rows plus the loss totals, the
/// ordinary-income offset and the wash-sale counts.</summary>
public readonly record struct TaxLossHarvestResult(
    IReadOnlyList<TlhLotResult> Lots,
    decimal ShortTermLoss,
    decimal LongTermLoss,
    decimal TotalHarvestableLoss,
    decimal OrdinaryOffset,
    decimal OrdinaryOffsetValue,
    decimal Carryforward,
    decimal OrdinaryRatePct,
    decimal LtcgRatePct,
    int WashSaleLotCount,
    int LossLotCount,
    decimal AnnualOrdinaryCap,
    decimal UnknownDateLoss,
    int UnknownDateLotCount,
    int IraReplacementLotCount = 0,
    int OtherTaxAdvantagedReplacementLotCount = 0,
    int UnconfirmedLotCount = 0,
    decimal UnconfirmedLoss = 0m);
