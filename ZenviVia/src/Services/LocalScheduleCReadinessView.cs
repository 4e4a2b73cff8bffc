/*
 * Carries one household's Schedule C readiness presentation together with a schema version and a
 * revision string.
 */
using ZenviVia.Core;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVia.Services;

/// <summary>
/// As a record, two views compare equal only when all four values match.
/// </summary>
public sealed record LocalScheduleCReadinessView(
    int SchemaVersion,
    Guid HouseholdId,
    string Revision,
    PhoneScheduleCReadinessPresentation Readiness);
