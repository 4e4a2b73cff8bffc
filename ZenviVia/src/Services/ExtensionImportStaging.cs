using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Holds a capture exported by the browser extension until the user has made it safe to
/// import, and carries it to the Imports page to be reviewed.
///
/// <para>
/// The mechanism is a staging FOLDER under the data folder. Each capture is a pair of files:
/// the raw CSV and a small metadata file, both encrypted at rest. Nothing is imported here;
/// the Imports page reads a staged capture for review and retires it once imported.
/// </para>
///
/// <para>
/// PRIVACY ORDER: a capture is staged only once data is unlocked, so it never becomes a
/// second plaintext copy while staged. While locked, staging is refused with
/// <see cref="ExtensionStagingLockedException"/> and staged captures stay pending.
/// </para>
/// </summary>
public class ExtensionImportStaging
{
    /// <summary>Under the data folder; every file in it is written sealed.</summary>
    public const string StagingSubfolder = "extension-pending";
    // Staged captures older than this are removed by the drain.
    public static readonly TimeSpan StagedTtl = TimeSpan.FromDays(30);

    /// <summary>Bounds the <c>captureId</c> the endpoint hands back to the browser.</summary>
    private static readonly Regex ValidId =
        new("^[0-9]+-[0-9a-f]{8}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>Crash debris of a re-seal: <c>&lt;id&gt;.csv|json[.&lt;32 hex&gt;].tmp</c>.</summary>
    private static readonly Regex CaptureTempName =
        new("^[0-9]+-[0-9a-f]{8}\\.(?:csv|json)(?:\\.[0-9a-f]{32})?\\.tmp$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private const int MaxUrlChars = 8192;
    private const int MaxTextChars = 1024;
    private const int MaxShortChars = 64;

    /// <summary>Largest staged file on disk: the 10 MiB content cap plus the sealing header.</summary>
    private const long CaptureFileCap = 10 * 1024 * 1024 + 29;

    /// <summary>Largest capture content once decrypted.</summary>
    private const long MaxCsvBytes = 10 * 1024 * 1024;

    private readonly DataService _data;
    private readonly LegalAcceptanceService _acceptance;
    private readonly ILogger<ExtensionImportStaging> _log;

    public ExtensionImportStaging(
        DataService data,
        LegalAcceptanceService acceptance,
        ILogger<ExtensionImportStaging>? log = null)
    {
        _data = data;
        _acceptance = acceptance;
        // The logger may be null. Every use is null-conditional, so logging is simply skipped.
        _log = log!;
    }

    /// <summary>Full path on disk of the staging folder, for housekeeping and tests.</summary>
    public string StagingDirectory => Path.Combine(_data.DataFolder, StagingSubfolder);

    /// <summary>
    /// True while the signed-in user has not accepted the current legal documents. A
    /// staged capture still contains financial history, so the user must still accept the
    /// terms onscreen before it is shown.
    /// </summary>
    public bool IsAcceptancePending => !_acceptance.IsCurrentlyAccepted;

    /// <summary>True when the loaded household is already marked as demonstration data.</summary>
    public bool IsDemoHousehold => _data.IsMarkedDemoData();

    /// <summary>
    /// Staging is unconditional: extension captures never import directly.
    /// </summary>
    public bool MustStage => true;

    /// <summary>
    /// Write an accepted capture and its metadata, then return its ID for Imports review.
    /// Encrypted at rest via <see cref="DataService.WriteDataBytes"/>, so a CSV full of account
    /// numbers never sits on disk in plaintext, and the write is
    /// <see cref="DataService.AcquireDataWriteLease"/>-fenced like every other data file.
    /// </summary>
    public Task<string> WriteAsync(
        byte[] csvBytes,
        StagedMetadata meta,
        CancellationToken ct = default)
    {
        // Work runs synchronously. Exceptions are returned inside the task, so callers observe
        // them on await rather than at the call.
        try { return Task.FromResult(Write(csvBytes, meta, ct)); }
        catch (Exception ex) { return Task.FromException<string>(ex); }
    }

    private string Write(byte[] csvBytes, StagedMetadata meta, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The one hard gate this class owns. Nothing above it is allowed to be the only check.
        if (_data.EncryptionLocked)
        {
            // A distinct type, so the website can tell "key is unavailable right now" (retryable,
            // and must not worry the user with raw cryptographic text) from a serialization
            // failure.
            throw new ExtensionStagingLockedException();
        }

        // Re-seal BEFORE writing anything new — never after.
        SealLegacyPlaintextCaptures();

        // The ID's seconds and StagedAtUtc come from two clock reads moments apart. That is well
        // inside the five-minute window StagedTimeMatchesId allows.
        string id = MakeId();
        meta.StagedAtUtc = DateTime.UtcNow;

        // Writer-side caps on the free-text fields, so a huge source_url cannot grow the
        // metadata file without bound.
        CapMetadataFields(meta);
        byte[] metaBytes = SerializeMetadata(meta);

        // Size caps are enforced BEFORE the write fences.
        const int CsvCap = 10 * 1024 * 1024;
        const int JsonCap = 10 * 1024 * 1024;
        // These caps are checked before the lease is taken and before the folder is created, so an
        // oversized capture never touches disk.
        if (csvBytes.Length > CsvCap || metaBytes.Length > JsonCap)
        {
            throw new ExtensionCaptureTooLargeException();
        }

        using var _ = _data.AcquireDataWriteLease();

        // Created lazily, on the first write.
        Directory.CreateDirectory(StagingDirectory);

        // The CSV first, the small metadata file last. The small file is what the drain enumerates,
        // so its presence means the data is already there.
        try
        {
            // The CSV is written first. A crash between the two writes leaves only a CSV, which
            // the drain treats as an orphan.
            _data.WriteDataBytes(StagedFile(id, ".csv"), csvBytes);
            _data.WriteDataBytes(StagedFile(id, ".json"), metaBytes);
        }
        catch (InvalidOperationException) when (_data.EncryptionLocked)
        {
            // When the key disappears mid-write, the CSV is removed so no half-written pair stays
            // staged, and the caller gets the locked type instead of the raw error.
            TryDelete(Path.Combine(StagingDirectory, id + ".csv"));
            throw new ExtensionStagingLockedException();
        }
        catch
        {
            // Roll back exactly the file we were writing. Never delete the folder: a concurrent
            // stager is allowed to be using it, and its files are not ours to remove.
            TryDelete(Path.Combine(StagingDirectory, id + ".csv"));
            throw;
        }

        _log?.LogInformation(
            "ExtensionImportStaging: staged capture {Id} ({Bytes} bytes, source={SourceUrl})",
            id, csvBytes.Length, meta.SourceUrl);
        return id;
    }

    /// <summary>
    /// Seal any staged file an earlier build left unencrypted. Called before each staging
    /// write and each drain pass. Idempotent; returns how many files were sealed. A non-fatal
    /// failure is logged and reported as zero, never thrown.
    /// </summary>
    public int SealLegacyPlaintextCaptures()
    {
        try
        {
            int sealed_ = _data.SealLegacyPlaintextStaging();
            if (sealed_ > 0)
            {
                _log?.LogInformation(
                    "ExtensionImportStaging: sealed {Count} capture file(s) an earlier build left unencrypted",
                    sealed_);
            }
            return sealed_;
        }
        catch (Exception ex) when (IsNonFatal(ex))
        {
            _log?.LogWarning(ex,
                "ExtensionImportStaging: could not seal earlier unencrypted captures yet; will retry");
            // Zero on failure lets the staging write or drain continue; the re-seal is tried again
            // on the next call.
            return 0;
        }
    }

    /// <summary>False for exceptions the process cannot recover from.</summary>
    public static bool IsNonFatal(Exception ex) =>
        !(ex is OutOfMemoryException || ex is StackOverflowException || ex is AccessViolationException);

    /// <summary>
    /// Test seam: fires once at the start of <see cref="Drain"/>, before its lease is taken and
    /// before any file work, so a test can change the data state deterministically. Null in
    /// production.
    /// </summary>
    public Action? BeforeDrainLease { get; set; }

    /// <summary>
    /// Mark every readable accepted capture as ready for the user's review, expire captures
    /// older than <see cref="StagedTtl"/>, quarantine unreadable ones and clean up orphans.
    /// Nothing is imported here.
    ///
    /// <para>
    /// Each capture is independent: one file that fails to read is logged and left for a
    /// later pass without stopping the others.
    /// </para>
    ///
    /// <para>
    /// The whole pass runs under one data-write lease.
    /// </para>
    /// </summary>
    public Task<DrainSummary> DrainAsync(
        ExtensionImportService importer,
        CancellationToken ct = default)
    {
        try { return Task.FromResult(Drain(ct)); }
        catch (Exception ex) { return Task.FromException<DrainSummary>(ex); }
    }

    private DrainSummary Drain(CancellationToken ct)
    {
        var summary = new DrainSummary();

        // Test seam: fires before the lease and before the locked guard.
        BeforeDrainLease?.Invoke();

        // Lease FIRST, then the lock check under it. Checking before the lease is a TOCTOU: a
        // concurrent Lock() landing between them would let this pass run a re-seal and then
        // promote captures from a locked, key-cleared session.
        using var lease = _data.AcquireDataWriteLease();

        // Locked data file = BrimeMex closed/locked, not an empty household: leave pending
        // captures staged.
        if (DataIsLocked())
        {
            _log?.LogInformation("ExtensionImportStaging: review promotion skipped — data encryption is locked; staged captures remain pending");
            return summary;
        }
        SealLegacyPlaintextCaptures();
        // The staging folder is created lazily on first write, so its absence simply means nothing
        // was ever staged.
        if (!Directory.Exists(StagingDirectory)) return summary;

        DateTime now = DateTime.UtcNow;

        // Enumerate the small metadata files in ordinal order.
        foreach (string path in Directory.GetFiles(StagingDirectory, "*.json").OrderBy(p => p, StringComparer.Ordinal).ToList())
        {
            ct.ThrowIfCancellationRequested();

            string id = Path.GetFileNameWithoutExtension(path);
            // IsValidId also keeps any file this store did not name from ever being deleted or
            // quarantined below.
            if (!IsValidId(id)) continue; // not one of ours

            string csvPath = Path.Combine(StagingDirectory, id + ".csv");
            if (!File.Exists(csvPath))
            {
                // The CSV never arrived, so the metadata is useless. Remove it unless the pair
                // is held in quarantine.
                if (!_data.HasQuarantinedMember(id))
                {
                    // The metadata of a quarantined pair is kept even with no CSV beside it, so
                    // quarantine keeps both halves together.
                    TryDelete(path);
                    summary.OrphansCleaned++;
                }
                continue;
            }

            // SIZE CAP BEFORE decryption: cheap FileInfo length checks keep an oversized
            // pair from forcing an unbounded decryption.
            bool captureSized;
            try { captureSized = IsCaptureSized(id); }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                // Pulled between the existence check and the size read: the next pass re-reads
                // the still-present metadata and takes its real branch.
                continue;
            }
            if (!captureSized)
            {
                // An oversized pair is removed only when both files are past the TTL. Until then
                // it is left in place and logged on every pass.
                if (now - File.GetLastWriteTimeUtc(path) > StagedTtl
                    && now - File.GetLastWriteTimeUtc(csvPath) > StagedTtl)
                {
                    TryDelete(path);
                    TryDelete(csvPath);
                    summary.Expired++;
                }
                else
                {
                    _log?.LogWarning(
                        "ExtensionImportStaging: {Id} is larger than any capture, so it is not one; left in place",
                        id);
                }
                continue;
            }

            StagedMetadata? meta = null;
            try
            {
                meta = ReadMetadata(id);
            }
            catch (InvalidDataException ex)
            {
                // Sealed under a different key: left in place, and removed only once its file
                // is past the TTL.
                if (now - File.GetLastWriteTimeUtc(path) > StagedTtl)
                {
                    TryDelete(path);
                    TryDelete(csvPath);
                    summary.Expired++;
                }
                else
                {
                    _log?.LogWarning(ex,
                        "ExtensionImportStaging: metadata for {Id} does not open with this household's key; left in place",
                        id);
                }
                continue;
            }
            catch (Exception ex) when (DataIsLocked())
            {
                // A concurrent Lock() landed BETWEEN the entry locked-guard and this read.
                // Never dispose or mark a capture failed under a lock — the captures stay
                // untouched and retry next pass.
                _log?.LogInformation(ex, "ExtensionImportStaging: data encryption locked during the drain; staged captures remain pending");
                return summary;
            }
            catch (JsonException ex)
            {
                // A parse JsonException means "not capture metadata", not a read failure.
                // A quarantine failure leaves the pair in place for a retry.
                _log?.LogWarning(ex,
                    "ExtensionImportStaging: metadata for {Id} is not capture metadata; quarantining the pair", id);
                if (QuarantineUnreadable(id)) summary.Failed++;
                continue;
            }
            catch (Exception ex)
            {
                // Open/lock failures (sharing violation, a brief AV scan) are transient: leave
                // the file for a later pass.
                _log?.LogWarning(ex, "ExtensionImportStaging: could not read metadata for {Id}; left in place", id);
                continue;
            }

            // Deserialize can return null. The lock is re-checked so a pass that raced with Lock()
            // leaves the pair alone.
            if (meta is null)
            {
                // Under a lock, leave the pair alone. Otherwise treat it as the unreadable shape.
                if (DataIsLocked()) return summary;
                if (QuarantineUnreadable(id)) summary.Failed++;
                continue;
            }

            // A capture older than the TTL expires.
            if (now - meta.StagedAtUtc > StagedTtl)
            {
                // A staged time that contradicts the time in the capture's own ID was
                // forged or corrupted: quarantine rather than delete.
                if (!StagedTimeMatchesId(id, meta.StagedAtUtc))
                {
                    _log?.LogWarning(
                        "ExtensionImportStaging: {Id} has a staged time inconsistent with its ID; quarantining instead of expiring", id);
                    if (QuarantineUnreadable(id)) summary.Failed++;
                    continue;
                }
                TryDelete(path);
                TryDelete(csvPath);
                summary.Expired++;
                _log?.LogInformation("ExtensionImportStaging: expired {Id} ({Age} > {Ttl})",
                    id, now - meta.StagedAtUtc, StagedTtl);
                continue;
            }

            // Ready: mark it for the user to review. It is NOT imported here.
            if (!meta.ReviewRequired)
            {
                meta.ReviewRequired = true;
                // The flag is written back only once, under the pass's lease. Later passes see it
                // already set and skip the rewrite, but still count the capture.
                _data.WriteDataBytes(StagedFile(id, ".json"), SerializeMetadata(meta));
            }
            summary.NeedsReview++;
        }

        // Clean up the other orphan direction: a CSV with no metadata. Then sweep the
        // folder's OWN re-seal crash debris, by name only: anything else a user dropped in
        // the folder is not ours to delete.
        if (Directory.Exists(StagingDirectory))
        {
            foreach (string csv in Directory.GetFiles(StagingDirectory, "*.csv"))
            {
                string id = Path.GetFileNameWithoutExtension(csv);
                if (!IsValidId(id)) continue;
                // This is the mirror of the metadata-orphan check above: a CSV is removed only
                // when it has neither metadata nor a quarantined member.
                if (!File.Exists(Path.Combine(StagingDirectory, id + ".json"))
                    && !_data.HasQuarantinedMember(id))
                {
                    TryDelete(csv);
                    summary.OrphansCleaned++;
                }
            }

            // Re-seal crash debris, by name only (<id>.csv|json[.<32 hex>].tmp).
            foreach (string tmp in Directory.GetFiles(StagingDirectory, "*.tmp"))
            {
                string name = Path.GetFileName(tmp);
                // Only names matching the capture temp pattern are deleted; any other .tmp file in
                // the folder stays.
                if (CaptureTempName.IsMatch(name)) TryDelete(tmp);
            }
        }

        // Quarantined members expire past the same TTL as valid captures.
        foreach (string qrel in _data.EnumerateDataFilesRecursive(StagingSubfolder + "/quarantine"))
        {
            // When the path has no '/', LastIndexOf returns -1 and the slice starts at 0, giving
            // the whole string.
            string qname = qrel[(qrel.LastIndexOf('/') + 1)..];
            // Only direct children of the quarantine folder pass this check. Files in deeper
            // subfolders never match the rebuilt path and are left untouched.
            if (qrel != StagingSubfolder + "/quarantine/" + qname) continue;
            if (!DataService.IsQuarantineFileName(qname)) continue;
            string qpath = Path.Combine(_data.DataFolder, qrel);
            if (now - File.GetLastWriteTimeUtc(qpath) > StagedTtl)
            {
                TryDelete(qpath);
                summary.QuarantineExpired++;
            }
        }

        return summary;
    }

    private bool DataIsLocked() => _data.EncryptionLocked;

    /// <summary>
    /// Quarantine a pair the drain can no longer read. A quarantine failure is logged and
    /// leaves the pair in place for a retry.
    /// </summary>
    private bool QuarantineUnreadable(string id)
    {
        try
        {
            // A false result without an exception also leaves the pair in place and is not counted
            // as failed.
            if (_data.QuarantineUnreadableCapture(id)) return true;

            _log?.LogWarning(
                "ExtensionImportStaging: {Id} could not be quarantined now; left in place", id);
        }
        catch (Exception ex) when (IsNonFatal(ex))
        {
            _log?.LogWarning(ex,
                "ExtensionImportStaging: quarantining {Id} failed; left in place", id);
        }
        return false;
    }

    /// <summary>
    /// The captures currently ready for the user's review, oldest first.
    ///
    /// <para>
    /// Read-only: this does not touch the files and does not import anything. It reads only
    /// the small metadata files, which are sealed like every other data file.
    /// </para>
    /// </summary>
    public IReadOnlyList<ExtensionPendingReview> PendingReviews()
    {
        // While locked, the list is empty rather than failing, and nothing on disk is touched.
        if (_data.EncryptionLocked) return Array.Empty<ExtensionPendingReview>();
        if (!Directory.Exists(StagingDirectory)) return Array.Empty<ExtensionPendingReview>();

        var list = new List<ExtensionPendingReview>();
        foreach (string path in Directory.GetFiles(StagingDirectory, "*.json")
                                         .OrderBy(path => path, StringComparer.Ordinal))
        {
            try
            {
                string id = Path.GetFileNameWithoutExtension(path);
                // An invalid ID is skipped here, so the caller never sees an ID that ReadForReview
                // would refuse.
                if (!IsValidId(id)) continue;
                // A metadata file with no CSV is not ready: the drain will clean it up.
                if (!File.Exists(Path.Combine(StagingDirectory, id + ".csv"))) continue;

                // Size caps apply on the READ side too, so an oversized pair is never
                // decrypted here.
                if (!IsCaptureSized(id)) continue;

                StagedMetadata? meta = ReadMetadata(id);
                if (meta is null) continue;
                list.Add(new ExtensionPendingReview(
                    id,
                    meta.FileName,
                    meta.StagedAtUtc,
                    meta.PrivateRefreshSiteName ?? "",
                    meta.PrivateRefreshCaptureEvidence ?? ""));
            }
            catch (Exception ex)
            {
                _log?.LogWarning(ex, "ExtensionImportStaging: could not list review metadata {Path}", path);
            }
        }
        return list;
    }

    /// <summary>
    /// Read one pending capture's bundled files for the Imports page to import. Never modifies
    /// anything. Returns a failure result when the capture is gone, oversized or unreadable.
    /// </summary>
    public ExtensionPendingReviewRead ReadForReview(string id)
    {
        if (_data.EncryptionLocked)
        {
            return ExtensionPendingReviewRead.Fail(
                "data_locked",
                "Unlock your BrimeMex data before reviewing this captured export.");
        }

        if (!IsValidId(id))
        {
            return ExtensionPendingReviewRead.Fail(
                "not_pending",
                "That captured export is no longer pending.");
        }

        string csvPath = Path.Combine(StagingDirectory, id + ".csv");
        string jsonPath = Path.Combine(StagingDirectory, id + ".json");
        if (!File.Exists(csvPath) || !File.Exists(jsonPath))
        {
            return ExtensionPendingReviewRead.Fail(
                "not_pending",
                "That captured export is no longer pending.");
        }

        try
        {
            // Both files are bounded BEFORE being loaded, and the CSV is re-checked after
            // decryption.
            if (!IsCaptureSized(id))
            {
                return ExtensionPendingReviewRead.Fail(
                    "size_changed",
                    "That captured export is empty or larger than the 10 MB review limit.");
            }

            StagedMetadata? meta = ReadMetadata(id);
            if (meta is null)
            {
                return ExtensionPendingReviewRead.Fail(
                    "not_pending",
                    "That captured export is not waiting for review.");
            }

            (CaptureReadStatus status, byte[] csv) = ReadCaptureBytes(id);
            if (status == CaptureReadStatus.WrongSize)
            {
                return ExtensionPendingReviewRead.Fail(
                    "size_changed",
                    "That captured export is empty or larger than the 10 MB review limit.");
            }
            // Failed statuses and empty content both report as a read failure, not a size problem.
            if (status != CaptureReadStatus.Ok || csv.Length == 0)
            {
                return ExtensionPendingReviewRead.Fail(
                    "read_failed",
                    "We couldn't read that captured export just now.");
            }

            return ExtensionPendingReviewRead.Success(
                meta.FileName,
                csv,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(csv)),
                meta.PrivateRefreshIntentId ?? "",
                meta.PrivateRefreshFinancialSiteId,
                meta.PrivateRefreshSiteName ?? "",
                meta.PrivateRefreshInstitutionId ?? "",
                meta.PrivateRefreshCaptureEvidence ?? "",
                meta.SourceUrl ?? "",
                meta.RequestUrl ?? "");
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "ExtensionImportStaging: could not read review {Id}", id);
            return ExtensionPendingReviewRead.Fail(
                "read_failed",
                "We couldn't read that captured export just now.");
        }
    }

    /// <summary>
    /// Retire a reviewed item's staged copy after its import succeeded, only while the staged
    /// bytes still match the fingerprint of what was imported.
    /// </summary>
    public bool CompleteReviewStaging(string id, string stagedContentFingerprint)
    {
        // A caller-supplied ID is checked before any path is built from it.
        if (!IsValidId(id)) return false;

        // This must also stop the import from reporting a success it did not achieve: while
        // locked nothing was retired, so the captures are still staged.
        if (_data.EncryptionLocked) return false;

        string csvPath = Path.Combine(StagingDirectory, id + ".csv");
        string jsonPath = Path.Combine(StagingDirectory, id + ".json");
        try
        {
            if (!File.Exists(csvPath)) return false;
            (var status, byte[] csv) = ReadCaptureBytes(id);
            if (status != CaptureReadStatus.Ok)
            {
                return false;
            }
            // This must use the same uppercase hex SHA-256 form produced in ReadForReview, because
            // the comparison is ordinal.
            string stagedNow = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(csv));
            if (!string.Equals(stagedNow, stagedContentFingerprint, StringComparison.Ordinal))
            {
                // The identifier now names content different from what was imported. Keep that
                // newer content; it was not imported.
                return false;
            }

            // The metadata goes first, so the pair stops being listed for review and drained
            // before its CSV disappears. A CSV left behind by a failure here is cleaned as an
            // orphan by the next drain.
            File.Delete(jsonPath);
            File.Delete(csvPath);
            return true;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "ExtensionImportStaging: could not retire reviewed capture {Id}", id);
            return false;
        }
    }

    private (CaptureReadStatus Status, byte[] Bytes) ReadCaptureBytes(string id)
    {
        long raw = new FileInfo(Path.Combine(StagingDirectory, id + ".csv")).Length;
        // An empty or oversized sealed file is refused before any decryption is attempted.
        if (raw == 0 || raw > CaptureFileCap)
        {
            return (CaptureReadStatus.WrongSize, Array.Empty<byte>());
        }

        byte[] csv;
        try
        {
            csv = _data.ReadDataBytes(StagedFile(id, ".csv"));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
        {
            _log?.LogWarning(ex, "ExtensionImportStaging: could not open capture {Id}", id);
            return (CaptureReadStatus.Failed, Array.Empty<byte>());
        }

        // The decrypted content is bounded again, since the sealed length only approximates it.
        return csv.Length == 0 || csv.Length > MaxCsvBytes
            ? (CaptureReadStatus.WrongSize, Array.Empty<byte>())
            : (CaptureReadStatus.Ok, csv);
    }

    /// <summary>
    /// Pre-read cap checks over BOTH capture files. The lengths on disk are sealed sizes, so
    /// the cap allows the sealing header on top of the 10 MiB content limit.
    /// </summary>
    private bool IsCaptureSized(string id)
    {
        FileInfo csvInfo = new(Path.Combine(StagingDirectory, id + ".csv"));
        FileInfo jsonInfo = new(Path.Combine(StagingDirectory, id + ".json"));

        // The metadata file shares the CSV's cap, so a bloated metadata file cannot force a large
        // decryption either.
        return csvInfo.Length <= CaptureFileCap && jsonInfo.Length <= CaptureFileCap;
    }

    /// <summary>
    /// Load and check the metadata. Metadata is always sealed at rest; a file that does not
    /// read as capture metadata throws <see cref="JsonException"/>.
    /// </summary>
    private StagedMetadata? ReadMetadata(string id)
    {
        byte[] json = _data.ReadDataBytes(StagedFile(id, ".json"));
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Capture metadata is not an object.");
        }

        // System.Text.Json does not reject duplicate properties when deserializing. Counting each
        // writer field makes a file like {"file_name":"a","file_name":"b"} fail instead of letting
        // one value silently win.
        int fileNameCount = 0;
        int stagedAtCount = 0;
        foreach (JsonProperty property in document.RootElement.EnumerateObject())
        {
            if (property.NameEquals("file_name")) fileNameCount++;
            if (property.NameEquals("staged_at_utc")) stagedAtCount++;
        }
        if (fileNameCount != 1 || stagedAtCount != 1)
        {
            throw new JsonException("Capture metadata has duplicate or missing writer fields.");
        }

        var metadata = JsonSerializer.Deserialize<StagedMetadata>(json);
        // JsonRequired only proves the property was present. An explicit 0001-01-01 staged time
        // would still deserialize, so a default value is rejected here as well.
        if (metadata is not null && (metadata.FileName is null || metadata.StagedAtUtc == default))
        {
            throw new JsonException("Capture metadata has no file name or staged time.");
        }
        return metadata;
    }

    /// <summary>
    /// True when the time in the capture's ID agrees, within five minutes, with the staged time
    /// the metadata carries. The two are written together, so a mismatch means one of them
    /// was forged or corrupted.
    /// </summary>
    private static bool StagedTimeMatchesId(string id, DateTime stagedAtUtc)
    {
        int dash = id.IndexOf('-');
        const System.Globalization.NumberStyles UnsignedDecimalOnly = System.Globalization.NumberStyles.None;
        // NumberStyles.None rejects a sign, whitespace and separators, so only plain decimal
        // digits parse. A dash at index 0 means an empty time part, which fails too.
        if (dash <= 0 || !long.TryParse(
            id.AsSpan(0, dash),
            UnsignedDecimalOnly,
            System.Globalization.CultureInfo.InvariantCulture,
            out long seconds)) return false;
        try
        {
            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for seconds outside its
            // range. The catch turns that into "does not match" rather than failing the drain.
            var fromId = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            // The check allows a five-minute difference either way. An ID of 1700000000-… with a
            // staged time four minutes after that second passes; one six minutes off does not.
            return Math.Abs((stagedAtUtc.ToUniversalTime() - fromId).TotalMinutes) <= 5;
        }
        catch (ArgumentOutOfRangeException) { return false; }
    }

    private static byte[] SerializeMetadata(StagedMetadata meta) =>
        JsonSerializer.SerializeToUtf8Bytes(meta, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Truncate free-text metadata to its write-side cap.</summary>
    /// <remarks>
    /// Truncate to a UTF-16 code-unit cap without leaving a LONE SURROGATE at the cut.
    /// </remarks>
    private static string? Cap(string? value, int max)
    {
        if (value is null || value.Length <= max) return value;
        // Cutting before a high surrogate keeps its pair whole. With max 4 and "abc😀x", index 3 is
        // the high half of the emoji, so the cut is at 3 and "abc" is kept, never "abc" plus half
        // a character.
        int cut = char.IsHighSurrogate(value[max - 1]) ? max - 1 : max;
        return value[..cut];
    }

    private static void CapMetadataFields(StagedMetadata meta)
    {
        // FileName stays non-null after capping, because the drain and the review reader reject
        // metadata without a file name.
        meta.FileName = Cap(meta.FileName, MaxTextChars) ?? "";
        meta.SourceUrl = Cap(meta.SourceUrl, MaxUrlChars);
        meta.RequestUrl = Cap(meta.RequestUrl, MaxUrlChars);
        meta.PageTitle = Cap(meta.PageTitle, MaxTextChars);
        meta.AccountLast4 = Cap(meta.AccountLast4, MaxShortChars);
        meta.DetectedFormat = Cap(meta.DetectedFormat, MaxShortChars);
        meta.PrivateRefreshIntentId = Cap(meta.PrivateRefreshIntentId, MaxTextChars);
        meta.PrivateRefreshSiteName = Cap(meta.PrivateRefreshSiteName, MaxTextChars);
        meta.PrivateRefreshInstitutionId = Cap(meta.PrivateRefreshInstitutionId, MaxTextChars);
        meta.PrivateRefreshCaptureEvidence = Cap(meta.PrivateRefreshCaptureEvidence, MaxTextChars);
    }

    /// <summary>
    /// This is a path relative to the data folder with a forward slash, in the form DataService's
    /// read and write calls take.
    /// </summary>
    private static string StagedFile(string id, string extension) =>
        StagingSubfolder + "/" + id + extension;

    /// <summary>
    /// Rejects anything that is not one of this store's own IDs, so a stray file in the folder is
    /// left alone and a caller-supplied ID can never name a file outside the folder.
    /// </summary>
    private static bool IsValidId(string id) =>
        !string.IsNullOrWhiteSpace(id)
        && string.Equals(Path.GetFileName(id), id, StringComparison.Ordinal) // no path separators
        && ValidId.IsMatch(id);

    /// <summary>
    /// Unix seconds first (so a listing sorts roughly by time and a leftover file can be found by
    /// age), then 4 random bytes. The random part is what keeps two captures from ever colliding.
    /// </summary>
    private static string MakeId()
    {
        // As an example, second 1700000000 with random bytes 9f3a01bc gives "1700000000-9f3a01bc".
        long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Convert.ToHexString returns uppercase. ValidId accepts only lowercase hex, so without
        // this the ID would fail its own check.
        string rand = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        return $"{seconds}-{rand}";
    }

    private void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "ExtensionImportStaging: failed to delete {Path}", path);
        }
    }

    /// <summary>
    /// Metadata written beside each staged capture. The required-property guard rejects a
    /// metadata file missing its file name or staged time.
    /// </summary>
    public class StagedMetadata
    {
        [JsonPropertyName("file_name")]
        [JsonRequired]
        public string FileName { get; set; } = "";

        /// <summary>The page the export came from.</summary>
        [JsonPropertyName("source_url")]
        public string? SourceUrl { get; set; }

        [JsonPropertyName("account_last4")]
        public string? AccountLast4 { get; set; }

        [JsonPropertyName("detected_format")]
        public string? DetectedFormat { get; set; }

        [JsonPropertyName("request_url")]
        public string? RequestUrl { get; set; }

        [JsonPropertyName("page_title")]
        public string? PageTitle { get; set; }

        [JsonPropertyName("staged_at_utc")]
        [JsonRequired]
        public DateTime StagedAtUtc { get; set; }

        /// <summary>
        /// Set when the drain has seen this capture and marked it ready for the user's review.
        /// </summary>
        [JsonPropertyName("review_required")]
        public bool ReviewRequired { get; set; }

        [JsonPropertyName("private_refresh_intent_id")]
        public string? PrivateRefreshIntentId { get; set; }

        [JsonPropertyName("private_refresh_financial_site_id")]
        public int PrivateRefreshFinancialSiteId { get; set; }

        [JsonPropertyName("private_refresh_site_name")]
        public string? PrivateRefreshSiteName { get; set; }

        [JsonPropertyName("private_refresh_institution_id")]
        public string? PrivateRefreshInstitutionId { get; set; }

        [JsonPropertyName("private_refresh_capture_evidence")]
        public string? PrivateRefreshCaptureEvidence { get; set; }
    }

    /// <summary>What one drain pass did, for the Imports page and the logs.</summary>
    public class DrainSummary
    {
        /// <summary>Captures drained this pass.</summary>
        public int Drained { get; set; }

        /// <summary>Rows imported.</summary>
        public int TotalImported { get; set; }

        /// <summary>Rows skipped.</summary>
        public int TotalSkipped { get; set; }

        /// <summary>Captures that could not be read or parsed this pass and were quarantined.</summary>
        public int Failed { get; set; }

        /// <summary>Captures removed for being older than <see cref="StagedTtl"/>.</summary>
        public int Expired { get; set; }

        /// <summary>Readable accepted captures still waiting for the user's review.</summary>
        public int NeedsReview { get; set; }

        /// <summary>Files whose partner was lost, removed rather than left to age forever.</summary>
        public int OrphansCleaned { get; set; }

        /// <summary>Quarantined members past the same TTL, removed.</summary>
        public int QuarantineExpired { get; set; }
    }

    private enum CaptureReadStatus
    {
        Ok,
        WrongSize,
        Failed,
    }
}

/// <summary>
/// A staged extension capture could not be written because the data is currently locked. A
/// distinct type so the website speaks about a locked data file plainly instead of echoing
/// the cryptographic text.
/// </summary>
public sealed class ExtensionStagingLockedException : InvalidOperationException
{
    /// <summary>
    /// This message is the one the website can show while data is locked, in place of the
    /// cryptographic error text.
    /// </summary>
    public ExtensionStagingLockedException()
        : base("BrimeMex's data is locked, so this capture was not saved.") { }
}

/// <summary>
/// A capture (or its metadata) is over the 10 MB staging cap, so it was refused before anything was
/// written.
/// </summary>
public sealed class ExtensionCaptureTooLargeException : InvalidOperationException
{
    public ExtensionCaptureTooLargeException()
        : base("This capture is larger than the 10 MB BrimeMex accepts from the browser extension, so it was not saved.") { }
}
