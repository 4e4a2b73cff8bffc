namespace ZenviVia.Services;

/// <summary>
/// One retirement-input setting as personal.sqlite stores it (retirement_inputs: key, value,
/// notes). Read back as stored, so any part may be null.
/// </summary>
public sealed record PersonalKeyValueRow(string? Key, string? Value, string? Notes);
