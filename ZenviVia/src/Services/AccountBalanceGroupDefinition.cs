
/*
 * Holds a balance group's key, title, detail text and liability flag immutably.
 */
namespace ZenviVia.Services;

/// <summary>
/// Record equality compares all four values.
/// </summary>
internal sealed record AccountBalanceGroupDefinition(string Key, string Title, string Detail, bool IsLiability);
