using System.Collections.Generic;

namespace ZenviVia.Services;

/// <summary>
/// The stored statement reconciliation registry: every registered statement period, looked up by
/// its period id. A missing file reads as a new, empty registry of schema version 1.
/// </summary>
public sealed class AccountStatementRegistry
{
    public int SchemaVersion { get; set; } = 1;
    public List<AccountStatementPeriodRecord> Periods { get; set; } = [];
}
