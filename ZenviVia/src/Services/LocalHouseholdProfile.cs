using System;
using System.Text.Json;
using System.Text.Unicode;
using Microsoft.Data.Sqlite;

namespace ZenviVia.Services;

/// <summary>Local household-profile state.</summary>
public sealed record LocalHouseholdProfile(
    int SchemaVersion, Guid HouseholdId, string DisplayName,
    DateTimeOffset CreatedAtUtc, long Revision);
