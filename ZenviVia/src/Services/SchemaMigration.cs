using System.Globalization;
using System.Text;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Migrates a legacy data folder into the canonical BrimeMex Money schema:
/// accounts-snapshot.csv, credit-card-tracker.csv and business-accounts.csv -> accounts.csv,
/// accounts-snapshot.csv + snapshots.csv -> account_balances.csv,
/// imports/Simplifi - Transactions.csv -> categories.csv + transactions.csv. The original files are
/// left untouched. After a successful run it writes a marker (schema-v1-migration.json) and never re-runs.
///
/// A marker whose State is still "InProgress" records an attempt that was interrupted before it reached
/// "Completed". Such a folder is never considered migrated: it is held rather than finished with whatever
/// half-written files were left behind.
/// </summary>
public partial class SchemaMigration
{
    private readonly string _dataFolder;

    /// <summary>The record of a conversion attempt and whether it finished.</summary>
    public const string MarkerFileName = "schema-v1-migration.json";

    /// <summary>An attempt that has started and is not known to have finished, and one that did.</summary>
    private const string MarkerStateInProgress = "InProgress";
    private const string MarkerStateCompleted = "Completed";

    /// <summary>Marks a folder whose data is held encrypted.</summary>
    internal const string EncryptionMarkerFileName = "data-encryption.json";

    private List<(int Id, string Name)>? _tier3Snapshot;
    private readonly Dictionary<string, StringWriter> _outputs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, int> _snapshotRowAccountId = new();
    private int _stubNextId = 10000;

    public SchemaMigration(string dataFolder) => _dataFolder = dataFolder;

    /// <summary>
    /// A household's place in the conversion. Converted is the only state in which the folder can be
    /// opened, and ReadyToConvert the only one in which it is converted.
    /// </summary>
    internal enum FolderState
    {
        /// <summary>No original files and no converted household: the outputs are created on first boot.</summary>
        NoOriginals,
        /// <summary>The conversion finished, or the folder already holds the accounts list.</summary>
        Converted,
        /// <summary>The original files can be read and the four outputs can be rebuilt from them.</summary>
        ReadyToConvert,
        /// <summary>The folder is left as it is; Evaluate gives the reason and the kind of hold.</summary>
        Held,
        /// <summary>A restore was left unfinished in this folder.</summary>
        RestoreUnfinished,
    }

    /// <summary>Whether the folder is a household BrimeMex Money can open.</summary>
    public bool HasRun => IsComplete(_dataFolder);

    private static FolderState Evaluate(string dataFolder, out string heldReason)
        => Evaluate(dataFolder, out heldReason, out _);

    /// <summary>
    /// As EvaluateConversion, except that a folder with an unfinished keyed restore reads as
    /// RestoreUnfinished unless it is converted or an interrupted set-aside holds it.
    /// </summary>
    internal static FolderState Evaluate(string dataFolder, out string heldReason, out MigrationHoldKind kind)
    {
        var conversionState = EvaluateConversion(dataFolder, out heldReason, out kind);
        // A converted folder opens regardless of any restore left behind, and an interrupted
        // set-aside keeps its own hold. Only the remaining states give way to RestoreUnfinished,
        // which clears the reason and kind.
        if (conversionState != FolderState.Converted && kind != MigrationHoldKind.SetAsideInterrupted
            && BackupService.HasUnfinishedKeyedRestoreIn(dataFolder))
        {
            heldReason = "";
            kind = MigrationHoldKind.None;
            return FolderState.RestoreUnfinished;
        }
        return conversionState;
    }

    /// <summary>The conversion's own reading of the folder: converted, interrupted, unreadable, ready or
    /// not.</summary>
    private static FolderState EvaluateConversion(string dataFolder, out string heldReason, out MigrationHoldKind kind)
    {
        heldReason = "";
        kind = MigrationHoldKind.None;
        bool accountsPresent = File.Exists(Path.Combine(dataFolder, "accounts.csv"));
        // This is checked before the marker is read, so an interrupted set-aside outranks every
        // other reading of the folder, including a completed conversion.
        if (PathProbe.MayBeOccupied(Path.Combine(dataFolder, "migration-hold-set-aside.json")))
        {
            heldReason = "BrimeMex was setting this household's files aside and stopped before it finished.";
            kind = MigrationHoldKind.SetAsideInterrupted;
            return FolderState.Held;
        }
        V1MigrationMarker? marker = ReadMarker(dataFolder, out var unreadableMarker);
        if (unreadableMarker)
        {
            heldReason = "The record of the conversion can't be read, so BrimeMex can't tell whether it finished.";
            kind = MigrationHoldKind.RecordUnreadable;
            return FolderState.Held;
        }
        if (marker != null && marker.State == MarkerStateCompleted)
        {
            // A completed marker is still not enough on its own. Money files with data rows but no
            // accounts.csv would leave those rows with nothing to belong to, so the folder is
            // held.
            if (!accountsPresent && LedgerMoneyFiles.Any(f => HasDataRows(Path.Combine(dataFolder, f))))
            {
                heldReason = "Money records are here, but the accounts list (accounts.csv) they belong to isn't.";
                kind = MigrationHoldKind.AccountsMissing;
                return FolderState.Held;
            }
            return FolderState.Converted;
        }
        // An unfinished attempt: the folder is held rather than read as finished.
        if (marker != null)
        {
            heldReason = "A previous conversion did not finish.";
            kind = MigrationHoldKind.ConversionInterrupted;
            return FolderState.Held;
        }
        // With no originals, an accounts list alone marks a household that was never converted by
        // this code. Money files without one are held, and an empty folder gets its first-boot
        // files.
        if (!LegacyOriginalsPresent(dataFolder))
        {
            if (accountsPresent)
                return FolderState.Converted;
            if (LedgerMoneyFiles.Any(f => HasDataRows(Path.Combine(dataFolder, f))))
            {
                heldReason = "Money records are here, but the accounts list (accounts.csv) they belong to isn't.";
                kind = MigrationHoldKind.AccountsMissing;
                return FolderState.Held;
            }
            return FolderState.NoOriginals;
        }
        // An accounts list beside the originals is taken as a finished household, so the originals
        // are never converted over it.
        if (accountsPresent)
            return FolderState.Converted;

        // Money files other than the conversion's own outputs, with no accounts list beside them.
        if (LedgerMoneyFiles.Any(f => !OutputFiles.Contains(f, StringComparer.OrdinalIgnoreCase)
            && HasDataRows(Path.Combine(dataFolder, f))))
        {
            heldReason = "Money records are here, but the accounts list (accounts.csv) they belong to isn't.";
            kind = MigrationHoldKind.AccountsMissing;
            return FolderState.Held;
        }

        // Outputs with content but no accounts list and no marker.
        if (OutputFiles.Any(f =>
            {
                var info = new FileInfo(Path.Combine(dataFolder, f));
                return info.Exists && info.Length > 0;
            }))
        {
            heldReason = "Converted files are here, but the accounts list (accounts.csv) isn't, and there's no record of a conversion that would explain it.";
            kind = MigrationHoldKind.AccountsMissing;
            return FolderState.Held;
        }

        // The trial build runs before the encryption check, so an unreadable or money-losing
        // original is the reason given even in an encrypted folder. The detail can be empty when
        // an original is rejected without an exception.
        if (!OriginalsConvertibleIgnoringEncryption(dataFolder, out var why))
        {
            heldReason =
                (why.StartsWith("InvalidDataException:", StringComparison.Ordinal)
                    ? "A file from your older BrimeMex data has rows BrimeMex can't convert without losing money, so BrimeMex can't convert it."
                    : "A file from your older BrimeMex data is encrypted, empty, or can't be read, so BrimeMex can't convert it.")
                + " Nothing was changed."
                + (why.Length > 0 ? " Technical detail: " + why : "");
            kind = MigrationHoldKind.OriginalsUnusable;
            return FolderState.Held;
        }

        // The originals can be converted at this point, so encryption is the only thing still
        // holding the folder.
        if (EncryptionInformationInPlace(dataFolder))
        {
            heldReason =
                "Your older BrimeMex data can be converted, but encryption is turned on for this folder, " +
                "and the conversion writes plain files that would sit beside your encrypted ones. Nothing was changed.";
            kind = MigrationHoldKind.OriginalsUnusable;
            return FolderState.Held;
        }
        return FolderState.ReadyToConvert;
    }

    /// <summary>Whether the file holds data rather than just a header.</summary>
    private static bool HasDataRows(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            var bytes = DurableFile.ReadAllBytesShared(path);
            if (bytes.Length == 0) return false;
            // An encrypted file counts as data.
            if (AesGcmEnvelope.MayBeEnvelope(bytes)) return true;
            // The first line is the header. A file holding only a header, or only blank lines
            // after it, reads as having no data.
            return Encoding.UTF8.GetString(bytes).Split('\n').Skip(1).Any(line => !string.IsNullOrWhiteSpace(line));
        }
        catch (Exception)
        {
            // Reporting data makes the caller hold the folder instead of treating it as empty.
            return true; // unreadable is not a header line, and the hold it causes is the right answer
        }
    }

    /// <summary>Whether the folder evaluates as a converted household.</summary>
    public static bool IsComplete(string dataFolder)
        => Evaluate(dataFolder, out _) == FolderState.Converted;

    /// <summary>Whether any of the conversion's original files are present in the folder.</summary>
    public static bool LegacyOriginalsPresent(string dataFolder)
        => LegacySourceFiles.Any(f => File.Exists(Path.Combine(dataFolder, f)));

    /// <summary>Evaluates the folder without changing anything, reporting a hold if there is one.</summary>
    public static MigrationResult InspectOnly(string dataFolder)
    {
        // SkippedAlreadyMigrated marks that nothing was converted by this call. It is not a claim
        // that the folder was migrated.
        var result = new MigrationResult { SkippedAlreadyMigrated = true };
        var fold = Evaluate(dataFolder, out var why, out var kind);
        return fold == FolderState.Held ? result.Hold(dataFolder, why, kind) : result;
    }

    /// <summary>Runs the conversion when the folder is ready for it: builds the outputs in memory, records
    /// an in-progress marker, writes and verifies the outputs, and then marks the attempt completed.</summary>
    public MigrationResult RunIfNeeded()
    {
        var fold = Evaluate(_dataFolder, out var why, out var kind);
        switch (fold)
        {
            // RestoreUnfinished is left to the restore, and the conversion never touches it.
            case FolderState.Converted:
            case FolderState.RestoreUnfinished:
                return new MigrationResult { SkippedAlreadyMigrated = true };
            case FolderState.Held:
                return new MigrationResult().Hold(_dataFolder, why, kind);
            case FolderState.NoOriginals:
                return CreateFirstBootFiles(new MigrationResult());
        }
        var result = new MigrationResult();
        // Building happens entirely in memory before anything is written, so a failure here leaves
        // the folder exactly as it was.
        Dictionary<string, byte[]> built;
        try
        {
            built = BuildOutputs(result);
            Checkpoint("build");
        }
        catch (Exception ex)
        {
            return result.Hold(_dataFolder, Describe(ex), MigrationHoldKind.ConversionFailed);
        }
        try
        {
            // The InProgress marker is written before any output. An interruption after this point
            // then reads as ConversionInterrupted rather than as a finished folder.
            V1MigrationMarker marker = new V1MigrationMarker
            {
                StartedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Attempts = 1,
                State = MarkerStateInProgress,
                Outputs = OutputFiles.Select(f => new V1MigrationOutput
                {
                    File = f,
                    PreExistingSha256 = Sha256OrNull(Path.Combine(_dataFolder, f)),
                    MigrationSha256 = new List<string> { Sha256Hex(built[f]) },
                }).ToList(),
            };
            WriteMarker(marker);
            foreach (var f in OutputFiles)
            {
                Checkpoint("write:" + f);
                DurableFile.WriteAllBytesAtomic(Path.Combine(_dataFolder, f), built[f]);
            }
            Checkpoint("complete");
            // Completion is not claimed until every output reads back with the hash that was written.
            foreach (var f in OutputFiles)
            {
                if (!string.Equals(Sha256OrNull(Path.Combine(_dataFolder, f)), Sha256Hex(built[f]),
                        StringComparison.OrdinalIgnoreCase))
                    throw new IOException(f + " does not hold the bytes the conversion wrote.");
            }
            // The marker flips to Completed only after every output has been verified. It is
            // rewritten atomically, so it reads as either InProgress or Completed.
            marker.State = MarkerStateCompleted;
            marker.CompletedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            WriteMarker(marker);
            return result;
        }
        catch (Exception ex)
        {
            // If the marker itself never got written, nothing on disk records an attempt, so the
            // hold is reported as FirstBootFailed.
            return result.Hold(
                _dataFolder,
                Describe(ex),
                File.Exists(Path.Combine(_dataFolder, MarkerFileName))
                    ? MigrationHoldKind.ConversionInterrupted : MigrationHoldKind.FirstBootFailed);
        }
    }

    /// <summary>
    /// Creates the outputs of a folder with no originals, only ever making a missing file.
    /// </summary>
    private MigrationResult CreateFirstBootFiles(MigrationResult result)
    {
        try
        {
            var built = BuildOutputs(result);
            Checkpoint("build");
            foreach (var f in OutputFiles)
            {
                Checkpoint("write:" + f);
                CreateIfAbsent(Path.Combine(_dataFolder, f), built[f]);
            }
            Checkpoint("complete");
            return result;
        }
        catch (Exception ex)
        {
            return result.Hold(_dataFolder, Describe(ex), MigrationHoldKind.FirstBootFailed);
        }
    }

    /// <summary>
    /// The bytes go into a uniquely named temp file first, created with CreateNew and flushed to
    /// disk. The move without overwrite then leaves either the old state or the complete file.
    /// </summary>
    private static void CreateIfAbsent(string path, byte[] bytes)
    {
        // Existing wins: the file is moved into place only if it is absent, never overwritten.
        if (File.Exists(path)) return;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes, 0, bytes.Length);
                file.Flush(flushToDisk: true);
            }
            try
            {
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another writer landed the same bytes in the gap; theirs stand.
            }
        }
        finally
        {
            // Cleanup is best effort. A leftover temp file must not turn a successful create into
            // a failure.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>Called with the name of each checkpoint an attempt passes; used by tests to fault an attempt partway.</summary>
    internal Action<string>? FaultInjection { get; init; }

    /// <summary>
    /// With no injection set, a checkpoint does nothing.
    /// </summary>
    private void Checkpoint(string name) => FaultInjection?.Invoke(name);

    /// <summary>Describes <paramref name="ex"/> for migration's user-facing messages, keeping the type
    /// name and message visible as technical detail behind the plain-language line.</summary>
    private static string Describe(Exception ex) => "Technical detail: " + ex.GetType().Name + ": " + ex.Message;

    private static readonly string[] LegacySourceFiles = new[]
    {
        "accounts-snapshot.csv",
        "snapshots.csv",
        "credit-card-tracker.csv",
        "business-accounts.csv",
        Path.Combine("imports", "Simplifi - Transactions.csv"),
    };

    public static readonly IReadOnlyList<string> OutputFiles = new[]
    {
        "account_balances.csv", "categories.csv", "transactions.csv", "accounts.csv",
    };

    /// <summary>
    /// This has to list the same names, in the same order, that RunIfNeeded and
    /// CreateFirstBootFiles pass: build, one write per output, then complete, which makes six
    /// entries.
    /// </summary>
    internal static readonly IReadOnlyList<string> Checkpoints = new[] { "build" }
        .Concat(OutputFiles.Select(f => "write:" + f))
        .Concat(new[] { "complete" }).ToArray();

    /// <summary>The folder's money files under the names they always had.</summary>
    public static readonly IReadOnlyList<string> LedgerMoneyFiles = new[]
    {
        "account_balances.csv", "transactions.csv", "transaction-splits.csv",
        "transaction-overrides.csv", "loans.csv", "holdings.csv", "holding_lots.csv",
    };

    private static readonly JsonSerializerOptions MarkerJson = new() { WriteIndented = true };

    // accounts-snapshot.csv amount columns.
    private static readonly string[] AccountSnapshotAmountColumns =
        { "Balance", "Vested Amount", "Loan Outstanding" };

    // snapshots.csv amount columns.
    private static readonly string[] SnapshotAmountColumns = { "Balance" };

    // Transaction amount columns.
    private static readonly string[] TransactionAmountColumns = { "Amount" };

    // ---------- marker read/write ----------

    /// <summary>
    /// Reads the marker and says whether there was one that could not be read. An unreadable or
    /// ill-formed marker returns null with <paramref name="unreadable"/> set; no marker at all returns
    /// null with it clear.
    /// </summary>
    internal static V1MigrationMarker? ReadMarker(string dataFolder, out bool unreadable)
    {
        unreadable = false;
        var path = Path.Combine(dataFolder, MarkerFileName);
        if (!File.Exists(path)) return null;
        try
        {
            // Unknown or missing JSON fields deserialize to defaults, and IsWellFormed then
            // rejects them.
            var marker = JsonSerializer.Deserialize<V1MigrationMarker>(File.ReadAllBytes(path));
            if (marker != null && IsWellFormed(marker)) return marker;
        }
        catch (Exception) { /* an unreadable marker counts like a corrupt one */ }
        // A marker that fails to parse or is ill-formed both land here. The folder is then held as
        // RecordUnreadable rather than read as unmarked.
        unreadable = true;
        return null;
    }

    /// <summary>
    /// The shape this build's own attempts are written to have: format version 1, a known state, a start
    /// time, at least one attempt, and exactly one entry per output file with well-formed hashes.
    /// </summary>
    private static bool IsWellFormed(V1MigrationMarker marker)
    {
        if (marker.FormatVersion != 1) return false;
        if (marker.State is not (MarkerStateInProgress or MarkerStateCompleted)) return false;
        if (string.IsNullOrWhiteSpace(marker.StartedAtUtc) || marker.Attempts < 1) return false;
        // There must be exactly four outputs. Duplicates and unknown names are rejected below, and
        // together these checks require each output exactly once.
        if (marker.Outputs == null || marker.Outputs.Count != OutputFiles.Count) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in marker.Outputs)
        {
            // File names are compared by ordinal here, unlike the case-insensitive lookups
            // elsewhere, so a marker must name outputs exactly as OutputFiles does.
            if (o?.File == null || !OutputFiles.Contains(o.File, StringComparer.Ordinal)) return false;
            if (!seen.Add(o.File)) return false;
            if (o.PreExistingSha256 != null && !IsSha256Hex(o.PreExistingSha256)) return false;
            if (o.MigrationSha256 == null || o.MigrationSha256.Count == 0) return false;
            if (!o.MigrationSha256.All(IsSha256Hex)) return false;
        }
        return seen.Count == OutputFiles.Count;
    }

    /// <summary>
    /// SHA-256 hex is 64 digits in either case.
    /// </summary>
    private static bool IsSha256Hex(string value)
        => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);

    private void WriteMarker(V1MigrationMarker marker)
    {
        var path = Path.Combine(_dataFolder, MarkerFileName);
        DurableFile.WriteAllBytesAtomic(path, JsonSerializer.SerializeToUtf8Bytes(marker, MarkerJson));
    }

    private static string? Sha256OrNull(string path)
    {
        if (!File.Exists(path)) return null;
        return DurableFile.ComputeSha256HexShared(path);
    }

    private static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    /// <summary>
    /// Whether the originals are safe to convert: the conversion can read them, and the folder is not
    /// encrypted.
    /// </summary>
    internal static bool OriginalsConvertible(string dataFolder)
        => OriginalsConvertible(dataFolder, out _);

    /// <summary>Whether the folder carries the encryption marker.</summary>
    internal static bool EncryptionInformationInPlace(string dataFolder)
    {
        // Any sign of the encryption marker counts, even one that cannot be read.
        return PathProbe.MayBeOccupied(Path.Combine(dataFolder, EncryptionMarkerFileName));
    }

    internal static bool OriginalsConvertible(string dataFolder, out string detail)
    {
        if (!OriginalsConvertibleIgnoringEncryption(dataFolder, out detail))
            return false;
        if (!EncryptionInformationInPlace(dataFolder))
            return true;
        detail = "Encryption is turned on for this folder, and the conversion writes plain files.";
        return false;
    }

    /// <summary>
    /// Whether the conversion could read these originals, ignoring encryption: every present original
    /// must be a readable plain CSV, and a trial build of the outputs in memory must succeed.
    /// </summary>
    internal static bool OriginalsConvertibleIgnoringEncryption(string dataFolder, out string detail)
    {
        detail = "";
        bool any = false;
        foreach (var f in LegacySourceFiles)
        {
            string src = Path.Combine(dataFolder, f);
            try
            {
                if (!File.Exists(src)) continue;
                any = true;
                byte[] bytes = DurableFile.ReadAllBytesShared(src);
                // Returns without a detail, so the caller falls back to its generic message.
                if (IsUnusableLegacyOriginal(bytes))
                    return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }
        // A folder with no originals at all counts as not convertible, with an empty detail.
        if (!any) return false;
        try
        {
            // The trial build uses a fresh instance, so this instance's output buffers and id
            // counters stay untouched. The result is thrown away.
            new SchemaMigration(dataFolder).BuildOutputs(new MigrationResult());
            return true;
        }
        catch (Exception ex)
        {
            detail = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>An original that is encrypted or cannot be parsed as CSV.</summary>
    internal static bool IsUnusableLegacyOriginal(ReadOnlySpan<byte> bytes)
    {
        // Envelope bytes are rejected before any CSV parsing is attempted.
        if (AesGcmEnvelope.MayBeEnvelope(bytes)) return true;
        try
        {
            // The span is copied because a stream cannot hold onto a span.
            using var stream = new MemoryStream(bytes.ToArray(), writable: false);
            ReadCsv(stream);
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }
}
