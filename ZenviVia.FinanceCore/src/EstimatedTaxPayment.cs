namespace ZenviVia.FinanceCore;

/// <summary>
/// A single estimated-tax payment (IRS Form 1040-ES). Pure value type — no behavior.
/// <paramref name="AmountDollars"/> is the amount paid; <paramref name="Date"/> is the payment date.
/// </summary>
public readonly record struct EstimatedTaxPayment(DateTime Date, decimal AmountDollars);
