namespace ZenviVia.FinanceCore;

/// <summary>
/// A saved plan override that was not applied: the value the plan asked for and the value the
/// plan uses instead.
/// </summary>
public sealed record RetirementPlanHeldOverride(RetirementPlanField Field, decimal Requested, decimal Used);
