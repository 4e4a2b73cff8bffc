using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>Zips the data folder into a portable backup and restores the data folder from one.</summary>
public partial class BackupService
{
    public static string NewestBackupIncompleteSentence(IReadOnlyList<string>? skipped, bool fullyNamed)
    {
        // When the skipped list holds entries of the lost kind, the wording explains what the
        // backup lacks and shows at most five names, followed by " and N more". For example, 8
        // names give five names and " and 3 more".
        if (fullyNamed && skipped != null && skipped.Count > 0 && SplitByKind(skipped).Item2.Count > 0)
        {
            return "The newest backup is incomplete: " + WhyTheBackupLacks(skipped, n =>
                n.Count <= 5 ? string.Join(", ", n) : string.Concat(string.Join(", ", n.Take(5)), $" and {n.Count - 5} more"))
                + "; Backups marks it." + FolderRemedySentence(skipped);
        }
        if (fullyNamed && skipped != null && skipped.Count > 0)
        {
            var listed = skipped.Count <= 5 ? string.Join(", ", skipped) : string.Concat(string.Join(", ", skipped.Take(5)), $" and {skipped.Count - 5} more");
            var (read, stale) = SplitByCause(skipped);
            // If nothing was left out for being unreadable, the cause must be the by-name
            // exclusion, and if nothing was stale it must be unreadability. Any mix gets the
            // combined wording.
            var tail = read != null && read.Count == 0
                ? ", which BrimeMex couldn't read when it made it; Backups marks it."
                : stale != null && stale.Count == 0
                    ? ", which BrimeMex leaves out of every backup by name; Backups marks it."
                    : ", which BrimeMex couldn't read or left out of every backup by name; Backups marks it.";
            return "The newest backup is incomplete: it doesn't hold " + listed + tail;
        }
        // Used when the list of skipped files is missing, cut short or unreadable, so no names are
        // given.
        return "The newest backup is incomplete, and its list of the files it lacks names only some of them or can't be read in full; Backups marks it.";
    }

    /// <summary>A digest that binds a backup's file name to the list of files it omits.</summary>
    public static string OmissionAcknowledgementToken(string backupFileName, IReadOnlyList<string> omitted)
    {
        using var buf = new MemoryStream();
        // BinaryWriter writes each string with a length prefix and the list with its count first.
        // Because of that, different file names or lists can't run together into the same bytes.
        // The "v3" tag keeps these digests apart from any other format.
        using (var w = new BinaryWriter(buf, StrictUtf8, leaveOpen: true))
        { w.Write("brimemex-omissions-v3"); w.Write(backupFileName); w.Write(omitted.Count); foreach (var s in omitted) w.Write(s); }
        return Convert.ToHexString(SHA256.HashData(buf.ToArray()));
    }

    /// <summary>The posted acknowledgement that applies to the chosen backup: its own digest when that was posted, otherwise the first posted token no other listed backup holds.</summary>
    public static string? AcknowledgementFor(BackupInfo chosen, IEnumerable<BackupInfo> listed, IReadOnlyList<string>? posted)
    {
        if (posted == null) return null;
        var own = chosen.OmissionToken;
        // A posted token equal to the chosen backup's own digest wins. Otherwise, tokens that
        // belong to another listed backup are ignored, so consent given for one backup can't be
        // spent on another.
        if (own != null && posted.Contains(own, StringComparer.Ordinal)) return own;
        var otherRows = listed
            .Where(b => !string.Equals(b.FileName, chosen.FileName, StringComparison.Ordinal))
            .Select(b => b.OmissionToken)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        return posted.FirstOrDefault(token => !otherRows.Contains(token));
    }

    /// <summary>What a restore that needed consent reports once the consent is given.</summary>
    public static string OmittedFilesReceiptSentence(IReadOnlyList<string> omitted)
    {
        // An empty omission list needs no receipt and yields "". Callers append the result, which
        // is why each sentence begins with a space.
        if (omitted.Count == 0) return "";
        var single = omitted.Count == 1;
        if (AllUnreadableFiles(omitted))
            return " You chose to restore this backup without the files it couldn't read when it was made: "
                + OmittedFilesNamed(omitted) + ". " + (single ? "That file was" : "Those files were")
                + " not restored from this backup; restore " + (single ? "it" : "them") + " from another backup or add "
                + (single ? "it" : "them") + " again.";
        var (kept, stale) = SplitByCause(omitted);
        var (_, lost, leftOut) = SplitByKind(omitted);
        if (lost.Count > 0)
        {
            var lostNamed = $" You chose to restore this backup without what it doesn't hold: "
                + $"{OmittedFilesNamed(omitted)} ({WhyTheBackupLacks(omitted, null)})." +
                $" This restore didn't put back {LostItems(leftOut, lost)}; restore them from another backup or add them again.";
            // Files kept out by name are never removed or written by a restore, so whatever copy
            // of them the data folder already has survives.
            var folderTail = kept.Count == 0 ? "" :
                $" A restore never removes or writes back {OmittedFilesNamed(kept)}, so {(kept.Count == 1 ? "it is" : "they are")} still in your " +
                $"data folder if {(kept.Count == 1 ? "it was" : "they were")} there before; otherwise use a copy you kept.";
            return lostNamed + folderTail + FolderRemedySentence(omitted);
        }
        var singleKept = kept.Count == 1;
        var singleStale = stale.Count == 1;
        return $" You chose to restore this backup without the files it doesn't hold: {OmittedFilesNamed(omitted)} ({WhyTheBackupLacks(omitted, null)})."
            + (stale.Count == 0 ? ""
                : $" {OmittedFilesNamed(stale)} {(singleStale ? "was" : "were")} not restored from this backup; restore {OmittedFilesNamed(stale)} from another backup or add {(singleStale ? "it" : "them")} again.")
            + $" A restore never removes or writes back {OmittedFilesNamed(kept)}, so {(singleKept ? "it is" : "they are")} still in your "
            + $"data folder if {(singleKept ? "it was" : "they were")} there before; otherwise use a copy you kept.";
    }

    private BackupResult CreateBackupLocked(string prefix, bool requireComplete = false, bool prune = true)
        => CreateBackupLocked(prefix, requireComplete, prune, hash: false, out _);

    /// <summary>Opens a data file for reading into the archive.</summary>
    internal static Stream OpenArchiveSourceFile(string path)
        => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: false);

    /// <summary>
    /// Builds the archive under a unique ".tmp" name and moves it into place only after it is
    /// written and checked, so a crash or failure never leaves a half-written zip under a backup
    /// name. When hash is true, sha256 is the hex SHA-256 of the exact bytes moved into place;
    /// otherwise it stays "".
    /// </summary>
    private BackupResult CreateBackupLocked(string prefix, bool requireComplete, bool prune, bool hash, out string sha256)
    {
        sha256 = "";
        var createdAt = _clock.GetLocalNow().DateTime;
        Directory.CreateDirectory(BackupDirectory);
        var fileName = $"{prefix}{createdAt:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip";
        var path = Path.Combine(BackupDirectory, fileName);
        var dataFolder = _data.DataFolder;

        // A top-level entry spelled like a managed folder in another case, that is not that folder, can't be backed up faithfully.
        foreach (var entry in Directory.EnumerateFileSystemEntries(dataFolder))
        {
            var name = Path.GetFileName(entry);
            foreach (var managed in new[] { "backups", "exports", "decrypted-export", "extension-pending" })
            {
                if (!name.Equals(managed, StringComparison.Ordinal)
                    && name.Equals(managed, StringComparison.OrdinalIgnoreCase)
                    && !IsTheSingleManagedFolderOnDisk(dataFolder, managed, name))
                {
                    throw new BackupPathNotRepresentableException(DisplayName(name));
                }
            }
        }

        var linksLeftOut = new List<string>();
        var notStoredExactly = new List<string>();
        var linksNotNamed = 0;
        var unlistableFolders = new List<string>();
        var leftOutByName = new List<string>();
        var sources = ArchiveSources(
            new Action<string>(linksLeftOut.Add),
            new Action<string>(unlistableFolders.Add),
            requireComplete ? null : new Action<string>(leftOutByName.Add),
            (name, isLink) =>
            {
                if (isLink) linksNotNamed++;
                else notStoredExactly.Add(name);
            }).ToList();

        if (requireComplete && notStoredExactly.Count > 0)
            throw new BackupPathNotRepresentableException(notStoredExactly[0]);

        // On systems where '\' is not a separator it can appear inside a file name. Zip entry
        // names treat '\' as a separator, so such a name could not come back unchanged and the
        // backup is refused.
        if (Path.DirectorySeparatorChar != '\\')
        {
            foreach (var source in sources)
            {
                var relative = Path.GetRelativePath(dataFolder, source);
                if (relative.Contains('\\'))
                    throw new BackupPathNotRepresentableException(relative);
            }
        }

        // Named links are sorted first and unnamed ones appended after them as placeholders, so
        // the count in the log and the archive comment covers every link, even those that couldn't
        // be named.
        linksLeftOut.Sort(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < linksNotNamed; i++)
            linksLeftOut.Add(UnnamedLinkLeftOut);
        if (linksLeftOut.Count > 0)
            _log.LogWarning("Backup left out {Count} link(s) in the data folder, which it does not follow: {Links}", linksLeftOut.Count, string.Join(", ", linksLeftOut));
        var comment = LinksLeftOutComment(linksLeftOut);

        if (requireComplete && unlistableFolders.Count > 0)
            throw new UnauthorizedAccessException("BrimeMex couldn't list the folder " + unlistableFolders[0] + " in your data folder.");

        var failedPartWay = new HashSet<string>(StringComparer.Ordinal);
        long uncompressed;
        int stored;
        List<string> skipped;
        bool fullyNamed;
        // Each pass writes a fresh archive. A source whose read fails part-way can't be taken back
        // out of a zip already being written, so the pass is thrown away and the loop runs again
        // with that entry listed as skipped. Every pass adds at least one name to failedPartWay,
        // so the loop ends once no source fails mid-read.
        while (true)
        {
            uncompressed = 0;
            stored = 0;
            // The skipped list restarts from the folders that couldn't be listed and the files
            // left out by name, so entries skipped in a thrown-away pass are never counted twice.
            skipped = new List<string>(unlistableFolders.Concat(leftOutByName));
            fullyNamed = true;
            var storedNames = new List<string>(sources.Count);
            var complete = false;
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var zip = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    zip.Comment = comment;
                    foreach (var source in sources)
                    {
                        var relative = Path.GetRelativePath(dataFolder, source).Replace(Path.DirectorySeparatorChar, '/');
                        var slash = relative.IndexOf('/');
                        if (slash > 0)
                        {
                            var top = relative.Substring(0, slash);
                            // A subfolder spelled like "extension-pending" in another case is
                            // stored under the exact managed spelling only when it is the one
                            // managed folder on disk; any other such folder is left out, or
                            // refused when the backup must be complete.
                            if (!top.Equals("extension-pending", StringComparison.Ordinal) && top.Equals("extension-pending", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!IsTheSingleManagedFolderOnDisk(dataFolder, "extension-pending", top))
                                {
                                    if (requireComplete)
                                        throw new BackupPathNotRepresentableException(DisplayName(relative));
                                    _log.LogWarning("Backup left out {File}: a folder spelled like the capture folder that is not it", relative);
                                    skipped.Add(relative);
                                    continue;
                                }
                                relative = "extension-pending" + relative.Substring(slash);
                            }
                        }

                        // A file whose read failed part-way in an earlier pass is recorded as
                        // skipped and not opened again, so the same failure can't restart the loop
                        // forever.
                        if (failedPartWay.Contains(relative))
                        {
                            skipped.Add(relative);
                            continue;
                        }

                        if (!StoresUnderItsOwnName(relative, OperatingSystem.IsWindows()))
                        {
                            if (requireComplete)
                                throw new BackupPathNotRepresentableException(DisplayName(relative));
                            if (!notStoredExactly.Contains(relative))
                                notStoredExactly.Add(relative);
                            continue;
                        }

                        Stream? input = null;
                        DateTime modified;
                        var unixMode = 0;
                        try
                        {
                            input = OpenArchiveSource(source);
                            modified = File.GetLastWriteTime(source);
                            // Zip timestamps can only hold the years 1980 to 2107, so a time
                            // outside that range is stored as 1 January 1980 rather than failing
                            // the entry.
                            if (modified.Year < 1980 || modified.Year > 2107)
                                modified = new DateTime(1980, 1, 1, 0, 0, 0);
                            if (!OperatingSystem.IsWindows())
                                unixMode = (int)File.GetUnixFileMode(source) | 0x8000;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            input?.Dispose();
                            if (requireComplete)
                                throw;
                            _log.LogWarning("BackupService skipped unreadable file {File}: {Msg}", source, ex.Message);
                            skipped.Add(relative);
                            continue;
                        }

                        using (input)
                        {
                            var zipEntry = zip.CreateEntry(relative, CompressionLevel.Fastest);
                            zipEntry.LastWriteTime = modified;
                            if (unixMode != 0)
                                zipEntry.ExternalAttributes = unixMode << 16;
                            using var output = zipEntry.Open();
                            uncompressed += CopyArchiveSource(input, output, relative, requireComplete);
                            stored++;
                            storedNames.Add(relative);
                        }
                    }

                    // The list of skipped files is written inside the archive, so listing and
                    // restoring can later tell what this backup lacks without any outside record.
                    if (skipped.Count > 0 || notStoredExactly.Count > 0)
                    {
                        using var writer = new StreamWriter(zip.CreateEntry(SkippedFilesListEntry, CompressionLevel.Fastest).Open(), StrictUtf8);
                        fullyNamed = WriteSkippedFilesList(writer, skipped, notStoredExactly.Count);
                    }

                    // A completeness record is written only when every source was stored and
                    // nothing was skipped or held back for its name. A backup without the record
                    // is treated as incomplete.
                    if (stored == sources.Count && skipped.Count == 0 && notStoredExactly.Count == 0)
                    {
                        WriteCompletenessRecord(zip, storedNames);
                        complete = true;
                    }
                }

                // Both records are read back from the finished temporary file before it takes its
                // backup name, so a zip that can't be read back as intended is never published.
                VerifyLinksLeftOutRecord(temp, linksLeftOut);
                if (complete)
                    VerifyCompletenessRecord(temp);

                if (hash)
                {
                    // The snapshot is flushed to disk before it is hashed, so the digest describes
                    // bytes that are durable. FileShare.Delete lets the move below go ahead while
                    // this stream is still open.
                    using var snapshot = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete);
                    FlushSafetySnapshotToDisk(snapshot);
                    snapshot.Position = 0;
                    sha256 = Convert.ToHexString(SHA256.HashData(snapshot));
                    // With overwrite: false, an existing backup is never replaced; the GUID in the
                    // file name makes a collision unlikely.
                    File.Move(temp, path, overwrite: false);
                }
                else
                {
                    File.Move(temp, path, overwrite: false);
                }
            }
            catch (ArchiveSourceReadFailedPartWayException partWay)
            {
                _log.LogWarning(partWay.InnerException, "BackupService skipped {File}: its read failed part-way, so the backup is made again without it", partWay.EntryName);
                failedPartWay.Add(partWay.EntryName);
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(ex, "Failed to delete incomplete backup archive {File}", temp);
                }
                continue;
            }
            catch
            {
                // On any other failure the temporary file is removed as far as possible and the
                // original exception is thrown again. A failed delete is only logged, so it never
                // hides the real cause.
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Failed to delete incomplete backup archive {File}", temp);
                }
                throw;
            }
            break;
        }

        var size = new FileInfo(path).Length;
        var pruned = 0;
        if (prune)
        {
            try
            {
                // Pruning runs only after the new backup is in place, and a pruning failure is
                // only logged, because the backup itself already succeeded.
                pruned = PruneOldBackups(MaxKept);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                _log.LogWarning(ex, "The backup was made; older backups could not be pruned");
            }
        }

        var elapsed = DateTime.Now - createdAt;
        _log.LogInformation("Backup wrote {File} ({Size}, {Files}/{Total} files, {Pruned} old pruned) in {Ms}ms",
            fileName, FormatBytes(size), stored, sources.Count, pruned, (int)elapsed.TotalMilliseconds);

        return new BackupResult
        {
            Path = path,
            FileName = fileName,
            CreatedAt = createdAt,
            SizeBytes = size,
            UncompressedBytes = uncompressed,
            FileCount = stored,
            FilesSkipped = sources.Count - stored + unlistableFolders.Count + leftOutByName.Count + notStoredExactly.Count,
            SkippedFiles = skipped,
            NotStoredExactly = notStoredExactly,
            LeftOutByName = leftOutByName,
            SkippedFilesFullyNamed = fullyNamed,
            LinksLeftOut = linksLeftOut,
            DurationMs = (int)elapsed.TotalMilliseconds,
            OldBackupsPruned = pruned,
        };
    }

    /// <summary>Whether a name is one of BrimeMex's own backup file names, safety copies included.</summary>
    public static bool IsBackupFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (!IsPlainFileName(name)) return false;
        // Blocks separators and ".." again even after IsPlainFileName, so a listed or posted name
        // can never reach outside the backup folder.
        if (name.Contains('/') || name.Contains('\\') || name.Contains("..")) return false;
        if (HasCharacterNoBackupNameHolds(name)) return false;
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return false;
        return name.StartsWith("brimemex-backup-", StringComparison.Ordinal)
            || name.StartsWith("auto-backup-", StringComparison.Ordinal)
            || name.StartsWith("pre-restore-", StringComparison.Ordinal)
            || name.StartsWith("pre-migration-", StringComparison.Ordinal)
            || name.StartsWith("pre-import-", StringComparison.Ordinal)
            || name.StartsWith("pre-demo-", StringComparison.Ordinal)
            || name.StartsWith("pre-clear-", StringComparison.Ordinal)
            || name.StartsWith(SetAsideSnapshotPrefix, StringComparison.Ordinal);
    }

    internal static bool HasControlCharacter(string name) => name.Any(char.IsControl);

    internal static bool HasCharacterNoBackupNameHolds(string name) => HasControlCharacter(name) || !NamesExactly(name);

    /// <summary>Whether the name encodes to UTF-8 without loss.</summary>
    internal static bool IsLosslessName(string name)
    {
        try
        {
            StrictUtf8.GetByteCount(name);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// U+FFFD is refused as well, because it usually stands in for a name that couldn't be decoded,
    /// and such a name couldn't be written back to the same file.
    /// </summary>
    internal static bool NamesExactly(string name) => IsLosslessName(name) && !name.Contains('\uFFFD');

    internal static bool StoresExactly(string relative) => StoresExactly(relative, OperatingSystem.IsWindows());

    /// <summary>
    /// On Windows a real U+FFFD in a name still round-trips, so only lone surrogates, which strict
    /// UTF-8 can't encode, make a path unstorable there.
    /// </summary>
    internal static bool StoresExactly(string relative, bool onWindows)
        => IsLosslessName(relative) && (onWindows || !relative.Contains('\uFFFD'));

    /// <summary>The name with lone surrogates and replacement characters shown as code points.</summary>
    internal static string DisplayName(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A valid surrogate pair is copied as it is. A lone surrogate or U+FFFD is shown as,
            // for example, "[U+D800]", so logs and messages stay readable.
            if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
                sb.Append(c).Append(name[++i]);
            else if (char.IsSurrogate(c) || c == '\uFFFD')
                sb.Append($"[U+{(int)c:X4}]");
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    public static bool IsSafetyBackupFileName(string name)
        => IsBackupFileName(name) && name.StartsWith("pre-", StringComparison.Ordinal);

    /// <summary>Whether the name is a single file name that every supported filesystem can hold.</summary>
    internal static bool IsPlainFileName(string name)
    {
        if (string.IsNullOrEmpty(name) || name is "." or "..") return false;
        if (name.EndsWith('.') || name.EndsWith(' ')) return false;
        foreach (var c in name)
        {
            if (char.IsControl(c) || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
                return false;
        }
        return !Path.IsPathRooted(name) && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);
    }

    /// <summary>The full path of a backup, refused unless it lies directly in the backup folder.</summary>
    internal string ContainedBackupPath(string fileName)
    {
        var path = Path.Combine(BackupDirectory, fileName);
        var root = Path.GetFullPath(BackupDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The parent directories are compared after full-path resolution, which rejects names like
        // "..\x.zip" or rooted paths that Path.Combine would otherwise follow.
        if (!string.Equals(parent, root, StringComparison.Ordinal))
            throw new ArgumentException("Invalid filename", nameof(fileName));
        return path;
    }

    /// <summary>The backups in the backup folder, newest first, each with what it left out.</summary>
    public IReadOnlyList<BackupInfo> ListBackups()
    {
        if (!Directory.Exists(BackupDirectory))
            return Array.Empty<BackupInfo>();
        var names = DataFolderNameComparison;
        return Directory.EnumerateFiles(BackupDirectory, "*.zip")
            .Where(f => IsBackupFileName(Path.GetFileName(f)))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f =>
            {
                // Safety backups are not inspected for skipped files; in their case
                // SkippedFilesFullyNamed falls back to true.
                var skipped = IsSafetyBackupFileName(f.Name) ? null : SkippedFilesInBackup(f.FullName, names);
                return new BackupInfo
                {
                    FileName = f.Name,
                    CreatedAt = f.LastWriteTime,
                    SizeBytes = f.Length,
                    FullPath = f.FullName,
                    IsSafetyBackup = IsSafetyBackupFileName(f.Name),
                    IsAutoBackup = f.Name.StartsWith("auto-backup-"),
                    SkippedFiles = skipped?.Names,
                    SkippedFilesFullyNamed = skipped?.FullyNamed ?? true,
                };
            })
            .ToList();
    }

    public RestoreResult RestoreFromBackup(string fileName, RestoreMode mode = RestoreMode.Overlay, bool createSafetyBackup = true, bool recordRestoreWitness = false, string? backupPassphrase = null, string? acknowledgedOmissions = null)
    {
        IDisposable? exitLease = null;
        // Only a clean restore takes the recovery-exit lease. An IOException means another window
        // holds it, and the restore stops before it touches any data.
        if (mode == RestoreMode.Clean)
        {
            try
            {
                exitLease = _data.AcquireAccountSourceRecoveryExitLease(null);
            }
            catch (IOException ex)
            {
                throw new RestoreExitBusyException("The clean restore did not start: another window holds the recovery exit.", ex);
            }
        }
        using (exitLease)
        {
            return RunWithDataFolderTransition(() =>
                RestoreFromBackupLocked(fileName, mode, createSafetyBackup, recordRestoreWitness, null, backupPassphrase, acknowledgedOmissions));
        }
    }

    /// <summary>Runs a change of the whole data folder while mobile sync is held off and the data write lease is held.</summary>
    private T RunWithDataFolderTransition<T>(Func<T> transition)
    {
        // The mobile-sync gate is taken before the data write lease, and in
        // CleanRestoreOverDataThatDoesNotOpen the exit lease comes before both. Taking them in the
        // same order everywhere avoids a wait between callers that each hold one of them.
        _mobileSyncMutationGate.Wait();
        try
        {
            WaitingForDataFolderLease?.Invoke();
            using var lease = _data.AcquireDataWriteLease(null);
            AcquiredDataFolderLease?.Invoke();
            return transition();
        }
        finally
        {
            _mobileSyncMutationGate.Release();
        }
    }

    /// <summary>Records that an account-source restore did not finish, writing the marker directly when the data service can't.</summary>
    private void WriteRestoreWitness(string reason, bool cleanRestore)
    {
        // A clean restore over locked data can't go through the data service's marker writer. In
        // that case, or when that writer can't inspect another store, the marker JSON is written
        // atomically here instead.
        if (!cleanRestore || !_data.EncryptionLocked)
        {
            try
            {
                _data.WriteAccountSourceRestoreIncompleteMarker(reason);
                return;
            }
            catch (MarkerSafetyInspectionUnavailableException ex) when (cleanRestore)
            {
                _log.LogWarning(ex, "Recording the clean-restore witness directly because another store could not be inspected");
            }
        }

        // Both values pass through JsonEncodedText, so quotes or control characters in the reason
        // can't break the hand-built JSON.
        var recordedAt = JsonEncodedText.Encode(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        var why = JsonEncodedText.Encode(reason.Trim());
        DurableFile.WriteAllTextAtomic(
            Path.Combine(_data.DataFolder, "account-source-restore-incomplete.json"),
            $"{{\"recordedAtUtc\":\"{recordedAt}\",\"reason\":\"{why}\"}}");
    }

    /// <summary>Replaces locked data that doesn't open on this computer with a clean restore of a backup.</summary>
    public RestoreResult CleanRestoreOverDataThatDoesNotOpen(string fileName, string? backupPassphrase = null, string? acknowledgedOmissions = null)
    {
        IDisposable exitLease;
        try
        {
            exitLease = _data.AcquireAccountSourceRecoveryExitLease(null);
        }
        catch (IOException ex)
        {
            throw new RestoreExitBusyException("The clean restore did not start: another window holds the recovery exit.", ex);
        }
        using (exitLease)
        {
            return RunWithDataFolderTransition(() =>
            {
                // Each check refuses the clean restore unless the data really doesn't open here.
                // It must be locked by DPAPI or the OS key store, with its state known and no
                // keyed restore still unfinished. Data that opens, including passphrase data, is
                // never replaced.
                if (HasUnfinishedKeyedRestore)
                    throw new InvalidOperationException("A restore with a recovery key is unfinished; its own exits come first.");
                if (!_data.EncryptionLocked)
                    throw new InvalidOperationException("This data opens on this computer, so BrimeMex didn't replace it.");
                var encMode = _data.EncryptionModeValue;
                if (encMode == DataService.EncMode.Passphrase)
                    throw new InvalidOperationException("This data is locked with a passphrase and opens with it, so BrimeMex didn't replace it.");
                // Locked by this computer's key store: Os while the store is away, Error while it lacks the data's key.
                if (encMode is not (DataService.EncMode.Os or DataService.EncMode.Error))
                    throw new InvalidOperationException("This data is not locked in a way this restore is for, so BrimeMex didn't replace it.");
                if (_data.UndeterminedEncryptionInformation is not null)
                    throw new InvalidOperationException("BrimeMex can't tell yet whether this data is encrypted, so it didn't replace it.");
                return RestoreFromBackupLocked(fileName, RestoreMode.Clean, true, false, null, backupPassphrase, acknowledgedOmissions);
            });
        }
    }

    /// <summary>Runs an operation while the data write lease is held.</summary>
    private T RunWithDataFolderLease<T>(Func<T> operation)
    {
        WaitingForDataFolderLease?.Invoke();
        using var lease = _data.AcquireDataWriteLease(null);
        AcquiredDataFolderLease?.Invoke();
        return operation();
    }
}
