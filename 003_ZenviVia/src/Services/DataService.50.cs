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

    private sealed record DemoChronologyAlignment(
        DateTime? AnchorDate,
        DateTime? AlignedThrough,
        int ShiftDays,
        int ValuesShifted,
        List<string> Errors);

    /// <summary>
    /// Record equality compares both stamps by value, so a key differs as soon as either stamp
    /// changes.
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

    public record EquityImportResult(int GrantsAdded, int VestsAdded, int SalesAdded, int Skipped)
    {
        /// <summary>
        /// Skipped rows are left out of the total; for example, 2 grants, 3 vests, 1 sale and 4
        /// skipped give TotalAdded 6.
        /// </summary>
        public int TotalAdded => GrantsAdded + VestsAdded + SalesAdded;
    }

    /// <summary>
    /// Vest/grant event imported from a per-vest CSV. This format has one row per VEST EVENT
    /// and carries grant context (award code, grant date) alongside the vest-event fields.
    /// </summary>
    public class EquityVestImportRow
    {
        public string Ticker { get; set; } = "";
        public string AwardCode { get; set; } = "";
        public EquityGrantType GrantType { get; set; }
        public DateTime GrantDate { get; set; }
        public DateTime VestDate { get; set; }
        public decimal Shares { get; set; }
        /// <summary>FMV at vest event.</summary>
        public decimal? FmvAtVest { get; set; }
        /// <summary>Shares the broker sold at vest to cover taxes (or 0 if none).</summary>
        public decimal SharesWithheld { get; set; }
    }

    /// <summary>
    /// Encryption marker, serialized as JSON.
    /// </summary>
    private class EncMarker
    {
        /// <summary>
        /// These attributes fix the JSON keys, so renaming a property keeps stored markers
        /// readable, but changing a key string stops existing markers from binding.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// When stored JSON lacks "mode", the initializer leaves it as "os".
        /// </summary>
        [JsonPropertyName("mode")]
        public string Mode { get; set; } = "os";
        /// <summary>
        /// Per its key name, this value holds base64 text, as does the salt below.
        /// </summary>
        [JsonPropertyName("wrapped_dek_b64")]
        public string WrappedDek { get; set; } = "";
        [JsonPropertyName("salt_b64")]
        public string SaltB64 { get; set; } = "";
    }
}
