namespace ZenviVia.FinanceCore;

/// <summary>Outcome of a SEP IRA calculation for one business.</summary>
public readonly record struct SepResult(
    decimal EmployerContribution,
    decimal Total,
    string LimitedBy);
