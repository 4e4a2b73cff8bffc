namespace ZenviVia.FinanceCore;

/// <summary>Outcome of a solo 401(k) calculation for one business.</summary>
public readonly record struct SoloKResult(
    decimal EmployeeDeferral,
    decimal EmployerContribution,
    decimal CatchUp,
    decimal Total,
    string LimitedBy,
    decimal AfterTaxRoom);
