namespace ZenviVia.Services;

/// <summary>
/// One pending transaction in a categorize-suggest request, as CategorizeAi.cshtml posts it:
/// the transaction id as text, payee, signed amount, yyyy-MM-dd date and the account type.
/// </summary>
public sealed record CategorizeTx(string? Id, string? Payee, decimal Amount, string? Date, string? AccountType);
