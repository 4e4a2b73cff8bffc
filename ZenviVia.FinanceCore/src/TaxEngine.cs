/*
 * Declares three readonly record structs for lots, purchases and per-lot results, each immutable
 * and compared by value over all its positional fields.
 */
using System;

namespace ZenviVia.FinanceCore;

public readonly record struct TlhLot(string Symbol, decimal Quantity, decimal CostBasisTotal, decimal CurrentPrice, DateTime PurchaseDate, bool AcquisitionDateKnown = true);

public readonly record struct TlhPurchase(string Symbol, DateTime PurchaseDate, bool AcquisitionDateKnown, TlhPurchaseAccountKind AccountKind);

/// <summary>
/// ReplacementAccountKind and WashSaleUnconfirmed default to null and false, so callers may omit
/// them.
/// </summary>
public readonly record struct TlhLotResult(
    string Symbol,
    decimal MarketValue,
    decimal UnrealizedGainLoss,
    bool IsLongTerm,
    decimal HarvestableLoss,
    bool WashSaleRisk,
    bool Unpriced,
    bool HoldingPeriodKnown,
    TlhPurchaseAccountKind? ReplacementAccountKind = null,
    bool WashSaleUnconfirmed = false);
