/*
 * Nested records and a JSON-mapped class that DataService uses as result, cache and marker shapes;
 * none holds logic, and the records compare by value, which the snapshot cache key relies on.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using HouseholdApp.Core.Repositories;
using Microsoft.Data.Sqlite;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using HouseholdApp.Core.Services;
using HouseholdApp.FinanceCore.Encryption;
using HouseholdApp.FinanceCore.Models;
using HouseholdApp.FinanceCore.Services;

namespace ZenviVia.Services;

public partial class DataService
{
    public partial record SeedCategory;

    public record CategorySeedResult(int Added, int AlreadyExisted, List<string> AddedNames);

    /// <summary>
    /// Both dates are nullable, so consumers must handle a result where neither an anchor nor an
    /// end date is set.
    /// </summary>
    private sealed record DemoChronologyAlignment(
        DateTime? AnchorDate,
        DateTime? AlignedThrough,
        int ShiftDays,
        int ValuesShifted,
        List<string> Errors);

    /// <summary>
    /// As a record it compares by value, so two keys match only when both stamp strings are equal.
    /// </summary>
    private sealed record PersonalSqliteReadSnapshotCacheKey(
        string SqliteStamp,
        string FlatStamp);

    private sealed partial record PersonalSqliteReadSnapshotCache(
        PersonalSqliteReadSnapshotCacheKey Key,
        PersonalSqliteSnapshot Snapshot,
        PersonalSqliteReadSourceStatus Status);

    public record HeuristicCoverageRow(string Pattern, string CategoryHint, int Matches);

    public record HeuristicCoverage(
        int LibrarySize,
        int Active,
        int TotalMatches,
        List<HeuristicCoverageRow> TopPatterns);

    /// <summary>
    /// Encryption marker, serialized as JSON.
    /// </summary>
    private class EncMarker
    {
        /// <summary>
        /// These attributes fix the stored JSON keys, so renaming properties keeps existing markers
        /// readable, but changing the strings would not.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// When a key is missing from the JSON, the initializer value stays: Mode is "os", both
        /// base64 strings are empty, and Enabled is false.
        /// </summary>
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "os";
        [JsonPropertyName("wrapped_dek_b64")]
        public string WrappedDek { get; set; } = "";
        [JsonPropertyName("salt_b64")]
        public string SaltB64 { get; set; } = "";
    }
}
