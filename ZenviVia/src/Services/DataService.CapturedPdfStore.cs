using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>Reads the record of a captured statement, strictly: strict UTF-8, a JSON object, and no duplicate or
    /// case-twinned property names. Null when the bytes are not such a record.</summary>
    private static JsonObject? ParseCapturedPdfSidecar(byte[] bytes)
    {
        try
        {
            var node = JsonNode.Parse(
                StripBom(StrictUtf8.GetString(bytes)),
                documentOptions: new JsonDocumentOptions { AllowDuplicateProperties = false });
            if (node is not JsonObject meta) return null;
            if (!HasNoCaseVariantNames(meta)) return null;
            // ToJsonString throws InvalidOperationException on a tree it cannot write out; that is
            // caught below and turns the record into null instead of letting it be returned.
            meta.ToJsonString(); // proves the tree serializes
            return meta;
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException
            or InvalidOperationException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>True when no object inside <paramref name="node"/> has two property names that differ only in case (<see cref="StringComparer.OrdinalIgnoreCase"/>).</summary>
    private static bool HasNoCaseVariantNames(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in obj)
            {
                // A repeated name differing only in case fails the whole record, and the check
                // recurses into every nested object and array, so a case twin at any depth counts.
                if (!seen.Add(name) || !HasNoCaseVariantNames(value!)) return false;
            }

            return true;
        }

        // Strings, numbers, booleans and null hold no property names, so only arrays need walking
        // here.
        return node is not JsonArray arr || arr.All(HasNoCaseVariantNames);
    }

    /// <summary>Reads, edits, and rewrites one captured statement's record, holding the data write lease for all
    /// three steps, so two updates running at once cannot each write back a stale value over the other's.
    /// <para>
    /// Returns true when the record was written back. false means nothing was written: the record's path is a link,
    /// there was no readable record and none was to be created, or the edit would have made the record unreadable.
    /// </para>
    /// </summary>
    public bool UpdateCapturedPdfSidecar(
        string fileName, bool createIfMissing, Action<JsonObject> mutate)
    {
        RequireSafeCapturedPdfName(fileName);
        ArgumentNullException.ThrowIfNull(mutate);
        using var lockLease = AcquireDataWriteLease();
        // A linked record path is refused before anything is read or written, so the rewrite can
        // never go through a link.
        if (!IsLinkFreeDataPath(CapturedPdfSidecarRelative(fileName))) return false;

        RefuseCapturedPdfWhileLocked();
        var record = ReadCapturedPdfSidecarCore(fileName, out var linked);
        if (record is null)
        {
            // A record that exists but sits behind a link is never replaced by a fresh empty one,
            // even when createIfMissing is set.
            if (linked || !createIfMissing) return false;
            record = new JsonObject();
        }

        mutate(record);
        var rewritten = SerializeCapturedPdfSidecar(record);
        // The edited record is parsed back with the same strict rules used for reading, so an edit
        // that adds a case-twinned name is refused rather than written as a record no later read
        // would accept.
        if (ParseCapturedPdfSidecar(rewritten) is null)
        {
            _log?.LogWarning(
                "Left the sidecar for {File} as it is: the update would have made it unreadable", fileName);
            return false;
        }

        WriteCapturedPdfSidecarLocked(fileName, rewritten);
        return true;
    }

    /// <summary>Stores a captured statement's bytes and its record under the household folder.
    /// The name is chosen and both files are written under the data write lease, so two captures side by side cannot
    /// pick the same file name; a failed write removes the statement file again.</summary>
    /// <exception cref="CapturedPdfTooLargeException">The statement is larger than the door's ceiling.</exception>
    /// <exception cref="CapturedPdfLockedException">The data file is locked.</exception>
    public string SaveCapturedPdf(byte[] pdf, CapturedPdfCapture capture)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(capture);
        // The lock is checked before the size test, so a locked store reports the lock even for an
        // oversized statement.
        RefuseCapturedPdfWhileLocked();
        if (pdf.Length > CapturedPdfMaxBytes) throw new CapturedPdfTooLargeException();

        // Seals earlier unencrypted captures first; a failure here is logged and does not stop this capture.
        try
        {
            // This runs before the write lease is taken here, so sealing is not nested inside this
            // capture's lease.
            SealLegacyPlaintextStaging();
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            _log?.LogWarning(ex, "Could not seal earlier unencrypted captures yet; will retry");
        }

        using var lockLease = AcquireDataWriteLease();
        // Checked both before and after the folder is created: the second check catches a link put
        // in place between the two calls.
        RefuseALinkedCapturedPdfFolder();
        Directory.CreateDirectory(DataPath(CapturedPdfFolder));
        RefuseALinkedCapturedPdfFolder();
        // The name is picked only after the lease is held; choosing it earlier would let two
        // captures settle on the same free name.
        var name = UniqueCapturedPdfName(capture.OriginalFileName, capture.CapturedAtLocal);
        var meta = new JsonObject
        {
            ["original_filename"] = capture.OriginalFileName ?? "",
            // UTC and round-trip exact, so the sidecar sorts and compares the same in any time zone
            ["captured_at"] = capture.CapturedAtUtc.ToString("o", CultureInfo.InvariantCulture),
            ["source_url"] = capture.SourceUrl ?? "",
            ["bank_hostname"] = capture.BankHostname ?? "",
            ["size_bytes"] = (long)pdf.Length,
            ["parsed"] = false,
            ["captured_via"] = capture.CapturedVia ?? "",
            ["private_refresh_intent_id"] = capture.PrivateRefreshIntentId ?? "",
            ["private_refresh_financial_site_id"] = capture.PrivateRefreshFinancialSiteId,
            ["private_refresh_site_name"] = capture.PrivateRefreshSiteName ?? "",
            ["private_refresh_institution_id"] = capture.PrivateRefreshInstitutionId ?? "",
            ["private_refresh_capture_evidence"] = capture.PrivateRefreshCaptureEvidence ?? ""
        };
        try
        {
            // The statement is written before its record, so a failure at either step leaves at
            // most the statement file, which the handlers below remove.
            WriteCapturedPdfStoreBytes(CapturedPdfRelative(name), pdf);
            WriteCapturedPdfSidecarLocked(name, SerializeCapturedPdfSidecar(meta));
        }
        catch (InvalidOperationException) when (EncryptionLocked)
        {
            // The data was locked while writing: remove the statement file and report the lock.
            TryDeleteCapturedPdfFile(CapturedPdfRelative(name));
            throw new CapturedPdfLockedException();
        }
        catch
        {
            TryDeleteCapturedPdfFile(CapturedPdfRelative(name));
            throw;
        }

        return name;
    }

    /// <summary>A captured statement's folder must be an ordinary folder right where the saving code will then write into
    /// it. Re-checked after it is made, because a link planted between the two calls is exactly what the guard exists to stop.
    /// </summary>
    /// <exception cref="IOException">The statements folder is a link.</exception>
    private void RefuseALinkedCapturedPdfFolder()
    {
        if (!IsLinkFreeDataPath(CapturedPdfFolder))
            throw new IOException("The captured statements folder is a link, so this statement was not saved.");
    }

    private static byte[] SerializeCapturedPdfSidecar(JsonObject meta) =>
        Encoding.UTF8.GetBytes(meta.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Writes <paramref name="bytes"/> as the record for one captured statement, refusing an absurdly large one.
    /// The lock is the caller's, because what it protects is choosing and writing as a single step.</summary>
    private void WriteCapturedPdfSidecarLocked(string fileName, byte[] bytes)
    {
        // A sidecar is a handful of fields; anything near this is not one.
        if (bytes.Length > CapturedPdfSidecarMaxBytes)
            throw new CapturedPdfTooLargeException();
        WriteCapturedPdfStoreBytes(CapturedPdfSidecarRelative(fileName), bytes);
    }

    /// <summary>A name that is free: taken neither by a statement already there nor by its record. A taken name gets a
    /// numbered suffix rather than waiting for the clock to move on.
    /// Called under the data write lease, which is what makes checking and then creating the file one step rather than two.</summary>
    private string UniqueCapturedPdfName(string? originalFileName, DateTime capturedAtLocal)
    {
        // One pass over the folder for the whole decision, not one probe per candidate.
        var folder = CapturedPdfFolderNames();
        // A missing or blank original name falls back to "statement.pdf", so the extension and
        // stem always come from some name.
        var extension = Path.GetExtension(string.IsNullOrWhiteSpace(originalFileName) ? "statement.pdf" : originalFileName!);
        // Any extension other than .pdf, in any case, is replaced, so a stored statement always
        // ends in ".pdf".
        if (string.IsNullOrEmpty(extension) || !extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) extension = ".pdf";
        var stem = new string(Path.GetFileNameWithoutExtension(
            string.IsNullOrWhiteSpace(originalFileName) ? "statement.pdf" : originalFileName!)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        if (string.IsNullOrWhiteSpace(stem)) stem = "statement";
        // Cut to 160 characters first; the byte loop below then trims further for multi-byte
        // characters.
        if (stem.Length > 160) stem = stem[..160];
        var stamp = capturedAtLocal.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // The whole stored name, serial and sidecar suffix included, must fit one path segment's 255 bytes. The
        // stem, not the extension or the serial, is the only part free to shrink.
        while (stem.Length > 1 &&
            Encoding.UTF8.GetByteCount($"{stamp}_{stem}-99999{extension}{CapturedPdfSidecarSuffix}") > 255)
        {
            // Trims one character at a time and stops at one character, so the stem is never
            // emptied even when the other parts alone go over the limit.
            stem = stem[..^1];
        }

        var baseName = $"{stamp}_{stem}";
        for (var n = 1; ; n++)
        {
            // The first candidate has no serial; later ones become "-2", "-3" and so on, with no
            // upper limit to the loop.
            var candidate = n == 1 ? $"{baseName}{extension}" : $"{baseName}-{n.ToString(CultureInfo.InvariantCulture)}{extension}";
            // Both the statement name and its record name must be free, checked in the folder
            // listing and again on disk, which also catches dangling links the listing treats
            // differently.
            if (!folder.Contains(candidate) && !folder.Contains(candidate + CapturedPdfSidecarSuffix) &&
                !CapturedPdfPathTaken(CapturedPdfRelative(candidate)) &&
                !CapturedPdfPathTaken(CapturedPdfSidecarRelative(candidate)))
            {
                return candidate;
            }
        }
    }

    /// <summary>Every name directly inside the captured statements folder. Empty when the folder does not exist yet.</summary>
    private HashSet<string> CapturedPdfFolderNames()
    {
        // Matching ignores case, so a name that differs only in case from an existing one still
        // counts as taken.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folder = DataPath(CapturedPdfFolder);
        if (!Directory.Exists(folder)) return names;
        var enumeration = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            // A folder that cannot be listed would otherwise look EMPTY, and "no taken name" would then pick an
            // existing sidecar's name — silently replacing one statement's record with another's while this lock is held.
            IgnoreInaccessible = false,
            RecurseSubdirectories = false
        };
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder, "*", enumeration))
            names.Add(Path.GetFileName(entry));
        return names;
    }

    /// <summary>True when anything sits at the address — a file, a folder, or a link, even a dangling one.</summary>
    private bool CapturedPdfPathTaken(string relative)
    {
        var path = DataPath(relative);
        var info = new FileInfo(path);
        // Exists is false for a dangling link, so LinkTarget is checked as well; a folder is
        // caught by the Directory.Exists test.
        return info.Exists || info.LinkTarget is not null || Directory.Exists(info.FullName);
    }

    /// <summary>Removes a half-written file. Best effort, because the caller is already reporting a failure; a file that
    /// cannot be removed is logged rather than thrown.</summary>
    private void TryDeleteCapturedPdfFile(string relative)
    {
        try
        {
            File.Delete(DataPath(relative));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Could not remove half-written captured statement {File}", relative);
        }
    }

    /// <summary>Reads one captured item's stored bytes through the household's data reader.</summary>
    private byte[] ReadCapturedPdfStoreBytes(string relative) => ReadDataBytes(relative);

    /// <summary>Writes one captured item's bytes through the household's data writer.</summary>
    private void WriteCapturedPdfStoreBytes(string relative, byte[] bytes) => WriteDataBytes(relative, bytes);

    /// <summary>Seals captured statements and their records that are still stored as plaintext, with the household key
    /// <paramref name="dek"/>, keeping each file's last write time. Runs under the data write lock and first removes
    /// temp files an interrupted write left behind.</summary>
    /// <returns>How many files were sealed.</returns>
    private int SealCapturedPdfFolderLocked(byte[] dek)
    {
        // Orphaned temp files are removed first, so the listing below no longer holds them.
        RemoveCapturedPdfOrphanTempsLocked();
        var sealed_ = 0;
        // Linked paths are skipped: sealing one would write through the link.
        foreach (var relative in EnumerateDataFilesRecursive(CapturedPdfFolder)
                     .Where(IsLinkFreeDataPath).ToList())
        {
            // The bound is per file, not one for the whole folder.
            var maxBytes = CapturedPdfSealBound(relative);
            // A bound of 0 marks a path that is neither a statement nor a record under the
            // expected name rules, so it is never touched.
            if (maxBytes == 0) continue; // not a captured statement or its record
            // The bound used is the larger of the per-file ceiling and the key-proof limit.
            var once = Math.Max(maxBytes, DataKeyProofLimits.Default.MaxFileBytes);
            var path = DataPath(relative);
            DateTime stamp;
            try
            {
                var sourceLength = new FileInfo(path).Length;
                // The length is checked before reading, so an oversized file is never loaded into
                // memory.
                if (sourceLength > once)
                {
                    _log?.LogWarning(
                        "Left {File} unsealed: {Length} bytes is larger than any captured statement, so it is not one", relative, sourceLength);
                    continue;
                }

                var bytes = DurableFile.ReadAllBytesShared(path);
                // The write time is taken now, before the rewrite, so KeepWriteTime can restore it
                // afterwards.
                stamp = File.GetLastWriteTimeUtc(path);
                if (bytes.Length > once) continue; // grew between the two reads: left for the next pass, not cut off at the first
                // A file that already starts with the envelope's version byte is never encrypted a
                // second time, whether or not it opens under this key.
                if (AesGcmEnvelope.BeginsWithVersionByte(bytes))
                {
                    // Already sealed: left as it is, with a warning when it does not open under this key.
                    if (!OpensUnder(dek, bytes))
                        _log?.LogWarning(
                            "Left {File} as it is: it begins like an encrypted file but does not open under this household's key, so it is not read as a statement", relative);
                    continue;
                }
                // Sealing adds 29 bytes; a file that would then outgrow what a key proof reads stays as it is.
                if (bytes.Length + 29L > DataKeyProofLimits.Default.MaxFileBytes)
                {
                    _log?.LogWarning(
                        "Left {File} unsealed: sealed it would be larger than the most any key proof reads", relative);
                    continue;
                }
                // Replaced atomically with its sealed form.
                WriteRawAtomic(
                    relative,
                    AesGcmEnvelope.Encrypt(dek, bytes),
                    false);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // Removed since the listing: nothing to seal.
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log?.LogWarning(ex, "Could not seal captured statement {File} yet; will retry", relative);
                continue;
            }

            // Reached only after a successful write; every skip and caught failure leaves by
            // continue, so the write time is never reset on a file that was not rewritten.
            KeepWriteTime(path, stamp);
            sealed_++;
        }

        return sealed_;
    }

    /// <summary>Removes temp files that an interrupted write left in the captured statements folder.</summary>
    /// <returns>How many files were removed.</returns>
    private int RemoveCapturedPdfOrphanTempsLocked()
    {
        int removed = 0;
        foreach (var relative in EnumerateDataFilesRecursive(CapturedPdfFolder)
                     .Where(IsLinkFreeDataPath).ToList())
        {
            // Entries use forward slashes, so the leaf starts after the last '/', or at index 0
            // when there is none.
            var name = relative[(relative.LastIndexOf('/') + 1) ..];
            if (!CapturedPdfTempName.IsMatch(name)) continue;

            _log?.LogWarning("Removing {File}: an interrupted write left it, and it is never the statement itself", relative);
            TryDeleteCapturedPdfFile(relative);
            // Counted only when the file is really gone, because TryDeleteCapturedPdfFile logs a
            // failure and carries on without throwing.
            if (!File.Exists(DataPath(relative))) removed++;
        }

        return removed;
    }

    /// <summary>What one captured-statement path may occupy, in bytes at most, or 0 when it is not a direct child of the
    /// captured statements folder that holds a statement or its record.</summary>
    /// <param name="enumeratedRelativePath">The forward-slash path relative to the household's data directory, exactly
    /// as <see cref="EnumerateDataFilesRecursive"/> reports it.</param>
    private static long CapturedPdfSealBound(string enumeratedRelativePath)
    {
        var parts = enumeratedRelativePath.Split('/');
        // Exactly three segments means a direct child of the captured folder, taken here as a
        // two-segment folder path; anything deeper or shallower gets 0.
        if (parts.Length != 3) return 0;
        return CapturedPdfLeafBound(parts[2]);
    }

    /// <summary>The per-file ceiling for a statement's name or its record's name, or 0 when the name is neither.</summary>
    private static long CapturedPdfLeafBound(string leaf)
    {
        // The record suffix is tested first so that "x.pdf.meta.json" is judged by its statement
        // name "x.pdf".
        if (leaf.EndsWith(".pdf.meta.json", StringComparison.OrdinalIgnoreCase) &&
            IsSafeCapturedPdfName(leaf[..^CapturedPdfSidecarSuffix.Length]))
            return CapturedPdfDoorFileMaxBytes;
        return IsSafeCapturedPdfName(leaf) ? CapturedPdfDoorFileMaxBytes : 0;
    }

    /// <summary>The per-file ceiling for a backup entry in the captured statements folder, or 0 when the entry is not a
    /// captured statement or its record.</summary>
    public static long CanonicalLegacyCapturedPdfEntryBound(string rawEntryName)
    {
        const string prefix = CapturedPdfFolder + "/";
        // The comparison is ordinal and case-sensitive, so an entry whose folder differs only in
        // case gets 0.
        if (!rawEntryName.StartsWith(prefix, StringComparison.Ordinal)) return 0;
        var leaf = rawEntryName[prefix.Length..];
        return leaf.Length == 0 ? 0 : CapturedPdfLeafBound(leaf);
    }

    /// <summary>True when a backup entry is a captured statement or its record and its stored bytes begin with byte 1.</summary>
    /// <param name="rawEntryName">An entry name EXACTLY as stored, before any trimming or case-folding. <paramref name="open"/>
    /// must open that same entry.</param>
    public static bool LegacyCapturedPdfEntryMustOpen(string rawEntryName, Func<System.IO.Stream> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        if (CanonicalLegacyCapturedPdfEntryBound(rawEntryName) == 0) return false;
        using var document = open();
        // The stream is opened only for an entry the bound accepts, and exactly one byte is read
        // from it.
        return document.ReadByte() == 1;
    }

    public List<CardPerk> LoadCardPerks(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var byId = new Dictionary<int, CardPerk>();
        foreach (var row in ReadCsv(CardPerksFileName))
        {
            // Rows without a positive whole-number id are skipped; when an id repeats, the later
            // row wins.
            if (int.TryParse(row.GetValueOrDefault("PerkId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0)
                byId[id] = MapCardPerk(row, id, today);
        }

        return byId.Values
            .OrderBy(p => p.StatusSort)
            .ThenBy(p => p.Deadline ?? DateTime.MaxValue)
            .ThenBy(p => p.CardName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    public CardPerksSummary GetCardPerksSummary(DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        var all = LoadCardPerks(asOf);
        var active = all.Where(p => p.IsActive).ToList();
        var withDeadline = active.Where(p => p.Deadline.HasValue).OrderBy(p => p.Deadline).ToList();
        // Ignored perks are left out of fee value, but other inactive perks still count, so used
        // and posted perks add to this year's realised value.
        var feeValueByCard = all.Where(p => !p.IsIgnored)
            .GroupBy(p => p.CardKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => new CardPerkFeeValueSummary
            {
                RealizedDollarValuePostedThisYear = g.Where(p => p.Posted.HasValue && p.Posted.Value.Year == today.Year && p.DollarValue > 0m).Sum(p => p.DollarValue),
                OtherRealizedUsedCount = g.Count(p => string.Equals(p.Status, "Used", StringComparison.OrdinalIgnoreCase) && !p.Posted.HasValue)
            }, StringComparer.OrdinalIgnoreCase);
        return new CardPerksSummary
        {
            HasAny = all.Count > 0,
            ActiveCount = active.Count,
            UnusedDollarCredits = active.Where(p => p.DollarValue > 0m).Sum(p => p.DollarValue),
            OtherActiveValueCount = active.Count(p => p.DollarValue <= 0m),
            AwaitingPostCount = active.Count(p => p.AwaitingPost || p.PostOverdue),
            NearestDeadline = withDeadline.FirstOrDefault()?.Deadline,
            NearestDaysRemaining = withDeadline.FirstOrDefault()?.DaysRemaining,
            FeeValueByCard = feeValueByCard
        };
    }

    public int SaveCardPerk(CardPerk perk)
    {
        var assigned = 0;
        WithDataWriteLock(() =>
        {
            EnsureCsv(CardPerksFileName, CardPerksHeader);
            // A caller-supplied positive id is kept as it is; the high-water mark is raised either
            // way so a later new id goes past it.
            assigned = perk.PerkId > 0 ? perk.PerkId : NextCardPerkId();
            RaiseRecordIdHighWater(CardPerkIdStore, [assigned]);
            perk.PerkId = assigned;
            if (perk.Added == default) perk.Added = DateTime.Today;
            if (string.IsNullOrWhiteSpace(perk.Status)) perk.Status = "Active";
            AppendCsvRow(CardPerksFileName, ToCardPerkRow(perk));
        });
        return assigned;
    }

    public bool UpdateCardPerkSpend(int perkId, decimal spendSoFar)
    {
        // Perks are loaded outside any write lock, so the perk could be removed before the row
        // update runs; the update then simply matches nothing.
        if (perkId <= 0 || LoadCardPerks().All(p => p.PerkId != perkId)) return false;
        // A negative spend is stored as 0.
        var safeSpend = Math.Max(0m, spendSoFar);
        UpdateCsvRows(CardPerksFileName, row => MatchesCardPerk(row, perkId), row =>
        {
            row["Spend So Far"] = safeSpend.ToString("0.00", CultureInfo.InvariantCulture);
        });
        return true;
    }

    public bool UpdateCardPerkStatus(int perkId, string status, DateTime? posted = null)
    {
        if (perkId <= 0 || LoadCardPerks().All(p => p.PerkId != perkId)) return false;
        var normalized = NormalizeCardPerkValue(status, CardPerkStatuses, "Active");
        UpdateCsvRows(CardPerksFileName, row => MatchesCardPerk(row, perkId), row =>
        {
            row["Status"] = normalized;
            // The posted date is set only when the status is Posted; other statuses leave any
            // earlier posted date in place.
            if (string.Equals(normalized, "Posted", StringComparison.OrdinalIgnoreCase))
                row["Posted"] = (posted ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        });
        return true;
    }

    public int? RenewCardPerk(int perkId, DateTime nextDeadline)
    {
        // A default deadline counts as no deadline, and nothing is renewed.
        if (perkId <= 0 || nextDeadline == default) return null;
        return WithDataWriteLock<int?>(() =>
        {
            var existing = LoadCardPerks().FirstOrDefault(p => p.PerkId == perkId);
            if (existing is null) return null;
            var nextId = NextCardPerkId();
            // The new id is reserved before the file is rewritten, so an id is used up even when
            // the rewrite below returns null.
            RaiseRecordIdHighWater(CardPerkIdStore, [nextId]);
            var renewed = new CardPerk
            {
                PerkId = nextId,
                CardName = existing.CardName,
                Last4 = existing.Last4,
                Type = existing.Type,
                Title = existing.Title,
                Value = existing.Value,
                SpendRequired = existing.SpendRequired,
                SpendSoFar = 0m,
                Deadline = nextDeadline.Date,
                Frequency = existing.Frequency,
                ExpectedPost = null,
                Posted = null,
                Status = "Active",
                SourceNote = existing.SourceNote,
                Added = DateTime.Today
            };
            var renewedRow = ToCardPerkRow(renewed);
            if (!RewriteCsvRows(CardPerksFileName, rows =>
            {
                var found = false;
                foreach (var row in rows)
                {
                    if (!MatchesCardPerk(row, perkId)) continue;
                    row["Status"] = "Used";
                    found = true;
                }
                // Returning false leaves the file as it was, so a perk that disappeared between
                // load and rewrite is neither marked used nor renewed.
                if (!found) return false;
                rows.Add(renewedRow);
                return true;
            })) return null;
            return nextId;
        });
    }
}
