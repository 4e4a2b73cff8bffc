using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class BackupService
{
    /// <summary>What the archive a journal names proves about the files it left out: nothing when it is missing, changed, or unhashable; a readable or unreadable listing otherwise.</summary>
    private HeldArchiveEvidence ReadHeldArchiveEvidence(KeyedRestoreJournal journal)
    {
        // Without both a file name and a recorded hash there is nothing to match the held file
        // against, so the journal proves nothing about omissions.
        if (journal.Archive.Length == 0 || journal.ArchiveSha256.Length == 0)
        {
            return NoArchiveEvidence;
        }

        string archivePath = Path.Combine(BackupDirectory, journal.Archive);
        try
        {
            using FileStream? held = OpenHeldBackup(archivePath, UnreadableBackup);
            // The file under the journal's name only counts as evidence when its hash equals the
            // one recorded; a different backup saved under the same name proves nothing. Hex case
            // is ignored.
            if (held == null || !string.Equals(Sha256(held, UnreadableBackup), journal.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
            {
                return NoArchiveEvidence;
            }

            // Raised only after the hash matched, so a listener sees only archives that are the
            // restore's own source.
            ArchiveEvidenceHashed?.Invoke(archivePath);
            try
            {
                // Hashing read the stream to its end; it has to be rewound before the zip reader
                // can find the central directory.
                held.Position = 0;
                // leaveOpen keeps the outer using in charge of closing the held stream, so it is
                // closed once, in one place.
                using var zip = new ZipArchive(held, ZipArchiveMode.Read, leaveOpen: true);
                return new HeldArchiveEvidence(true, true, SkippedFilesIn(zip, DataFolderNameComparison));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // The archive is the right one but its listing can't be read: this counts as proof
                // with no list, which is different from having no evidence at all.
                return new HeldArchiveEvidence(true, false, null);
            }
        }
        catch (Exception ex) when (ex is RestoreBackupValidationException or IOException or UnauthorizedAccessException)
        {
            return NoArchiveEvidence;
        }
    }

    /// <summary>
    /// Before Installing, the folder still holds the earlier data, so the backup's omissions don't
    /// apply yet. After Complete, they apply unless the journal proved the folder holds the
    /// snapshot.
    /// </summary>
    private static bool OmissionsEvidenceApplies(KeyedRestoreJournal journal) => journal.Phase switch
    {
        KeyedRestorePhase.Installing or KeyedRestorePhase.Installed => true,
        KeyedRestorePhase.Complete => journal.Proven != KeyedRestoreFolderProof.Snapshot,
        _ => false,
    };

    private static bool ReportsArchiveOmissions(KeyedRestoreJournal journal)
    {
        // Abandoning also reports omissions, even though it takes no part in the evidence rule
        // above, so the user still learns what the kept folder may lack.
        return OmissionsEvidenceApplies(journal) || journal.Phase == KeyedRestorePhase.Abandoning;
    }

    private static bool OmissionsMakeKeepAcknowledged(KeyedRestoreJournal journal, string? omissionsRefusal)
    {
        // Only a finished restore with an outstanding omissions refusal makes keeping the folder
        // need the user's acknowledgement.
        return journal.Phase == KeyedRestorePhase.Complete && omissionsRefusal != null;
    }

    private static string? OmissionsRefusalFrom(KeyedRestoreJournal journal, HeldArchiveEvidence evidence)
    {
        bool finalized = journal.Phase == KeyedRestorePhase.Complete;
        // This can only be true once the restore is finalized; an earlier phase can't have been
        // finished or rolled back elsewhere.
        bool mayHoldSnapshot = finalized && MayHoldTheSnapshot(journal);
        if (!evidence.Proves)
        {
            // With no proof from the archive, the refusal says the backup couldn't be confirmed;
            // it names no files.
            return UnconfirmedOmissionsRefusal(journal.Archive, finalized, mayHoldSnapshot);
        }

        SkippedFilesList? listed = evidence.Listed;
        if (listed is null)
        {
            // The archive matched but its listing couldn't be read; this path raises no refusal.
            return null;
        }

        // An acknowledgement counts only when every omitted file is named and the stored token
        // matches the one made from this archive and these exact names, compared ordinally. A
        // changed list therefore needs a fresh acknowledgement.
        if (listed.FullyNamed
            && string.Equals(journal.OmissionsAcknowledged, OmissionAcknowledgementToken(journal.Archive, listed.Names), StringComparison.Ordinal))
        {
            return null;
        }

        // Names are passed only when the list is complete; a partial list is reported as
        // unreadable rather than shown as if it were everything.
        return UnfinishedRestoreOmissionsRefusal(listed.FullyNamed ? listed.Names : null, finalized, mayHoldSnapshot);
    }

    internal static string UnconfirmedOmissionsRefusal(string archive, bool finalized = false, bool mayHoldSnapshot = false)
    {
        string opening = mayHoldSnapshot
            ? "BrimeMex can't find or read the backup this unfinished restore came from (" + archive + "), or the file under that name now "
            : "BrimeMex can't find or read the backup this unfinished restore installed (" + archive + "), or the file under that name now ";
        const string unconfirmed = "isn't that same backup, so it can't confirm that backup held every file you had (a backup that left some files out lists them inside itself), and it didn't mark the restore complete. Nothing more was changed. ";
        string remedy = mayHoldSnapshot
            ? "An earlier version of BrimeMex finished this restore or rolled it back, so BrimeMex can't tell from here whether your folder holds that backup's files or the ones it had before. Keep the folder as it is, then check that it has every file you expect."
            : (finalized ? "Keep the folder as it is" : "Roll back to put back what was there before, or keep the folder as it is")
              + ": it holds what the restore installed, which may be missing files.";
        return opening + unconfirmed + remedy;
    }

    internal static string UnfinishedRestoreOmissionsRefusal(IReadOnlyList<string>? omitted, bool finalized = false, bool mayHoldSnapshot = false)
    {
        // A null list and an empty list both mean there are no names to show; the pronoun falls
        // back to "them" for both.
        bool anyOmitted = omitted != null && omitted.Count > 0;
        string pronoun = omitted != null && omitted.Count == 1 ? "it" : "them";
        string toCheck = anyOmitted ? WhatToCheckFor(omitted!, pronoun) : pronoun;

        // If the folder may hold the snapshot, what it contains is unknown, so only keeping the
        // folder and checking it is offered; rolling back is never suggested here.
        if (mayHoldSnapshot)
        {
            string lacking = !anyOmitted
                ? ", and its list of what it lacks can't be read in full"
                : AllUnreadableFiles(omitted!)
                    ? ": it doesn't hold " + OmittedFilesNamed(omitted!) + ", which BrimeMex couldn't read when it made that backup"
                    : ": it doesn't hold " + OmittedFilesNamed(omitted!) + ": " + WhyTheBackupLacks(omitted!, null);
            return "This unfinished restore came from a backup that is incomplete"
                + lacking
                + ". An earlier version of BrimeMex finished this restore or rolled it back, so BrimeMex can't tell from here whether "
                + $"your folder has {toCheck}, and it has no record that you chose to go ahead without {pronoun}. BrimeMex didn't finish it, and "
                + "nothing more was changed. Keep the folder as it is, then check that it has "
                + toCheck
                + " before you rely on it."
                + FolderRemedySentence(omitted ?? Array.Empty<string>());
        }

        IReadOnlyList<string> notPut = Array.Empty<string>();
        IReadOnlyList<string> without = Array.Empty<string>();
        IReadOnlyList<string> lostByKind = Array.Empty<string>();
        IReadOnlyList<string> lostRest = Array.Empty<string>();
        // The split into causes and kinds only happens when names exist; otherwise all four lists
        // stay empty, and every branch below treats them as empty.
        if (anyOmitted)
        {
            (notPut, without) = SplitByCause(omitted!);
            (_, lostByKind, lostRest) = SplitByKind(omitted!);
        }

        string opening = finalized
            ? "This unfinished restore installed a backup that is incomplete"
            : "This unfinished restore is installing a backup that is incomplete";
        string lacks = anyOmitted
            ? ": it doesn't hold " + OmittedFilesNamed(omitted!)
              + (notPut.Count > 0 || lostByKind.Count > 0 ? ": " + WhyTheBackupLacks(omitted!, null) : "")
            : ", and its list of what it lacks can't be read in full";
        string noRecord = ". This restore has no record that you chose to go ahead without " + pronoun
            + " (an earlier version of BrimeMex started it), so BrimeMex didn't finish it, and nothing more was changed. ";
        string leftWhereItWas = notPut.Count == 1
            ? "one that was already there was left where it was."
            : "any that were already there were left where they were.";

        string remedy;
        // Before finalizing, the earlier data is still available, so rolling back is offered along
        // with keeping the folder.
        if (!finalized)
        {
            remedy = "Roll back to put back what was there before, or keep the folder as it is." + FolderRemedySentence(omitted ?? Array.Empty<string>());
        }
        else if (lostByKind.Count > 0)
        {
            remedy = "Keep the folder as it is: it holds what the restore installed, without " + LostItems(lostRest, lostByKind)
                + (notPut.Count == 0 ? "." : ", and the restore didn't put " + OmittedFilesNamed(notPut) + " there; " + leftWhereItWas)
                + FolderRemedySentence(omitted!);
        }
        else if (notPut.Count == 0)
        {
            remedy = "Keep the folder as it is: it holds what the restore installed, without "
                + (omitted != null && omitted.Count == 1 ? "that file." : "those files.");
        }
        else
        {
            remedy = "Keep the folder as it is: it holds what the restore installed"
                + (without.Count > 0 ? ", without " + OmittedFilesNamed(without) : "")
                + ", and the restore didn't put " + (notPut.Count == 1 && without.Count == 0 ? "it" : OmittedFilesNamed(notPut))
                + " there; " + leftWhereItWas;
        }

        return opening + lacks + noRecord + remedy;
    }

    private void RefuseUnlessReplacingMayResume(KeyedRestoreJournal journal)
    {
        // A restore that is Complete or Abandoning, or whose phase is Unreadable, is never
        // restarted.
        if (!MayResume(journal.Phase))
        {
            throw new InvalidOperationException("This restore is already being finished or kept as it is, so BrimeMex didn't start it again.");
        }

        // Without the incomplete-marker, later saves can't be ruled out, so resuming could
        // overwrite newer data; only keeping the folder is left.
        if (!_data.HasAccountSourceRestoreIncompleteMarker)
        {
            throw new InvalidOperationException("BrimeMex can't tell whether anything was saved since this restore stopped, so it didn't roll back or finish it. Keeping the folder as it is is still available.");
        }
    }

    private static bool MayResume(KeyedRestorePhase phase) =>
        phase is KeyedRestorePhase.Prepared or KeyedRestorePhase.Replacing or KeyedRestorePhase.Installing or KeyedRestorePhase.Installed;

    /// <summary>
    /// In these phases the earlier data has already been moved out of the folder.
    /// </summary>
    private static bool HoldsNoEarlierData(KeyedRestorePhase phase) =>
        phase is KeyedRestorePhase.Installing or KeyedRestorePhase.Installed;

    private bool MayCompleteInPlace(KeyedRestoreJournal journal, bool notVerified, string? omissionsRefusal)
    {
        // Completing in place needs verification and no omissions refusal. From Installed, the
        // encryption marker also has to be readable; any earlier phase can't complete in place.
        return !notVerified && omissionsRefusal == null && journal.Phase switch
        {
            KeyedRestorePhase.Installed => InstalledMarkerIsReadable(),
            KeyedRestorePhase.Complete => true,
            _ => false,
        };
    }

    /// <summary>
    /// In each phase the folder counts as verified if the journal already proved the content
    /// expected at that point, or if the folder meets the ready rule now.
    /// </summary>
    private bool FolderNotVerified(KeyedRestoreJournal journal) => journal.Phase switch
    {
        KeyedRestorePhase.Replacing =>
            journal.Proven != KeyedRestoreFolderProof.Household && !_data.InstalledKeyedRestoreMeetsTheReadyRule(),
        KeyedRestorePhase.Installing =>
            journal.Proven != KeyedRestoreFolderProof.Backup && !_data.InstalledKeyedRestoreMeetsTheReadyRule(),
        KeyedRestorePhase.Installed =>
            InstalledMarkerIsReadable() && journal.Proven != KeyedRestoreFolderProof.Backup && !_data.InstalledKeyedRestoreMeetsTheReadyRule(),
        KeyedRestorePhase.Complete =>
            journal.Proven == KeyedRestoreFolderProof.None && !_data.InstalledKeyedRestoreMeetsTheReadyRule(),
        KeyedRestorePhase.Abandoning =>
            !journal.KeepConfirmed && !_data.InstalledKeyedRestoreMeetsTheReadyRule(),
        _ => false,
    };

    /// <summary>Whether the data folder's encryption marker is present, small, enabled and carries a wrapped key.</summary>
    private bool InstalledMarkerIsReadable()
    {
        try
        {
            string markerPath = Path.Combine(_data.DataFolder, "data-encryption.json");
            // The 16 KiB cap keeps an oversized or replaced marker from being read into memory.
            if (!File.Exists(markerPath) || new FileInfo(markerPath).Length > 16 * 1024)
            {
                return false;
            }

            // A non-boolean "enabled" or a non-string key makes GetValue throw
            // InvalidOperationException, which is caught below and treated as unreadable.
            return JsonNode.Parse(File.ReadAllText(markerPath)) is JsonObject marker
                && marker["enabled"]?.GetValue<bool>() == true
                && !string.IsNullOrEmpty(marker["wrapped_dek_b64"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    public KeyedRestoreAbandonOutcome AbandonKeyedRestore(bool acceptFolderAsItIs = false)
    {
        // The whole abandon runs as a single keyed transition, so the journal is read and changed
        // under that transition.
        return RunKeyedTransition(() =>
        {
            if (!HasUnfinishedKeyedRestore)
            {
                return KeyedRestoreAbandonOutcome.NothingToAbandon;
            }

            KeyedRestoreJournal? journal;
            KeyedRestorePhase phase;
            try
            {
                journal = ReadKeyedRestoreJournal();
                if (journal is null)
                {
                    return KeyedRestoreAbandonOutcome.NothingToAbandon;
                }
                phase = journal.Phase;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                journal = null;
                phase = KeyedRestorePhase.Unreadable;
            }

            // With no journal there is no recorded proof, so only the ready rule can verify the
            // folder.
            bool notVerified = journal is null ? !_data.InstalledKeyedRestoreMeetsTheReadyRule() : FolderNotVerified(journal);
            bool omissionsNeedKeep = journal != null
                && journal.Phase == KeyedRestorePhase.Complete
                && OmissionsEvidenceApplies(journal)
                && OmissionsMakeKeepAcknowledged(journal, OmissionsRefusalFrom(journal, ReadHeldArchiveEvidence(journal)));

            // Nothing has been written yet, so asking for acknowledgement leaves everything
            // untouched.
            if ((AbandonNeedsAcknowledgment(phase, journal != null && notVerified) || omissionsNeedKeep) && !acceptFolderAsItIs)
            {
                return KeyedRestoreAbandonOutcome.NeedsAcknowledgment;
            }

            if (phase != KeyedRestorePhase.Abandoning)
            {
                // The exit line is appended before the journal changes, so a crash after this
                // point still leaves a record of the attempt.
                RecordKeyedRestoreExit("abandon", phase, journal);
                // A Complete, verified restore skips the Abandoning write; removing its journal is
                // enough.
                if (phase != KeyedRestorePhase.Complete || notVerified)
                {
                    // A placeholder journal with empty names stands in when the real one couldn't
                    // be read, so the Abandoning phase is still recorded.
                    WriteKeyedRestorePhase(
                        journal ?? new KeyedRestoreJournal("", "", "", "", "", "", KeyedRestorePhase.Abandoning, KeyedRestoreFolderProof.None, false, false, null, null, null, false),
                        KeyedRestorePhase.Abandoning, KeyedRestoreFolderProof.None, true, notVerified,
                        journal != null && MayHoldTheSnapshot(journal));
                }
            }
            else if (!journal!.KeepConfirmed)
            {
                WriteKeyedRestorePhase(journal, KeyedRestorePhase.Abandoning, KeyedRestoreFolderProof.None, true, notVerified, journal.KeptMayHoldSnapshot);
            }

            KeyedRestoreStep?.Invoke("abandoning");
            RemoveStaleRestoreStaging();
            // A Prepared restore never touched the data folder, so its shadows and replacement
            // record stay as they are.
            if (phase != KeyedRestorePhase.Prepared)
            {
                _data.DeleteBusinessSqliteShadowIfExists();
                _data.DeletePersonalSqliteShadowIfExists();
                _data.RecordDataFolderReplacement();
            }
            // The witness goes before the journal, and legacy captures are sealed only after the
            // witness is gone. Each step is announced so tests can stop between them.
            DeleteRestoreWitnessRaw();
            KeyedRestoreStep?.Invoke("witness-removed");
            RemoveKeyedRestoreJournal();
            SealLegacyCapturesAfterTheWitness();
            _log.LogWarning("Unfinished keyed restore abandoned at phase {Phase}; the data folder was kept as it was", phase);
            return KeyedRestoreAbandonOutcome.Abandoned;
        });
    }

    private static bool AbandonNeedsAcknowledgment(KeyedRestorePhase phase, bool notVerified)
    {
        // Prepared, Complete and Abandoning are settled; every other phase, Unreadable included,
        // needs acknowledgement, and so does any folder that wasn't verified.
        bool settled = phase is KeyedRestorePhase.Prepared or KeyedRestorePhase.Complete or KeyedRestorePhase.Abandoning;
        return !settled || notVerified;
    }

    private void MarkKeyedRestoreReplacing()
    {
        KeyedRestoreJournal? journal = ReadKeyedRestoreJournal();
        // The write is skipped only when the journal is already Replacing with no proof, so a
        // repeat call doesn't rewrite it; any earlier proof is cleared.
        if (journal != null && MayResume(journal.Phase)
            && (journal.Phase != KeyedRestorePhase.Replacing || journal.Proven != KeyedRestoreFolderProof.None))
        {
            WriteKeyedRestorePhase(journal, KeyedRestorePhase.Replacing, KeyedRestoreFolderProof.None, false, false, false);
        }
    }

    private bool FileMatches(string name, string sha256)
    {
        try
        {
            using FileStream? held = OpenHeldBackup(Path.Combine(BackupDirectory, name), UnreadableBackup);
            return held != null && string.Equals(Sha256(held, UnreadableBackup), sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is RestoreBackupValidationException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal bool SourceArchiveStillMatches(KeyedRestoreExits exits)
    {
        // ArchiveMatches must already be true, and an empty name or hash never matches.
        return exits.ArchiveMatches && exits.Archive.Length > 0 && exits.ArchiveSha256.Length > 0 && FileMatches(exits.Archive, exits.ArchiveSha256);
    }

    private void RecordKeyedRestoreExit(string exit, KeyedRestorePhase phase, KeyedRestoreJournal? journal)
    {
        RecordKeyedRestoreExit(exit, phase.ToString(), journal?.Archive ?? "", journal?.Snapshot ?? "");
    }

    private void RecordKeyedRestoreExit(string exit, string phase, string archive, string snapshot)
    {
        string line = new JsonObject
        {
            ["utc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["exit"] = exit,
            ["phase"] = phase,
            ["archive"] = archive,
            ["snapshot"] = snapshot,
        }.ToJsonString() + "\n";

        Directory.CreateDirectory(BackupDirectory);
        // Lines are appended with a flush to disk, so the exit log survives a crash. Readers may
        // share the file.
        using var stream = new FileStream(KeyedRestoreExitLogPath, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(Encoding.UTF8.GetBytes(line));
        stream.Flush(true);
    }

    internal static string LinksLeftOutComment(IReadOnlyList<string> linksLeftOut)
    {
        // Above the maximum even the count can't be recorded, so the backup is refused rather than
        // understating what it left out.
        if (linksLeftOut.Count > MaxLinksLeftOutCounted)
        {
            throw new LinksLeftOutNotRecordableException(linksLeftOut.Count);
        }

        var named = new List<string>();
        // The 64 bytes are kept back for the JSON wrapper and count. Each name costs its quoted
        // JSON form plus a comma; names past the budget are dropped while the full count is still
        // stored.
        int bytes = Encoding.UTF8.GetByteCount(LinksLeftOutCommentPrefix) + 64;
        foreach (string link in linksLeftOut)
        {
            bytes += Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(link)) + 1;
            if (bytes > LinksLeftOutCommentBudgetBytes)
            {
                break;
            }
            named.Add(link);
        }

        return LinksLeftOutCommentPrefix + JsonSerializer.Serialize(new LinksLeftOutComment(linksLeftOut.Count, named));
    }

    internal static void VerifyLinksLeftOutRecord(string tempPath, IReadOnlyList<string> linksLeftOut)
    {
        LinksLeftOutRecord recorded = ReadLinksLeftOut(tempPath);
        bool faithful = recorded.State == LinksLeftOutState.Recorded && recorded.Links.Count == linksLeftOut.Count;
        int firstUnnamed = -1;
        // Each entry must be the recordable form of its link, in order, up to the first
        // placeholder; from then on only placeholders may follow. Example: [a, b, c] written as
        // [a, U, U] passes, but [a, U, c] fails.
        for (int i = 0; faithful && i < linksLeftOut.Count; i++)
        {
            string written = recorded.Links[i];
            if (firstUnnamed < 0 && written == RecordableName(linksLeftOut[i]))
            {
                continue;
            }

            if (written == UnnamedLinkLeftOut)
            {
                if (firstUnnamed < 0)
                {
                    firstUnnamed = i;
                }
            }
            else
            {
                faithful = false;
            }
        }

        if (!faithful)
        {
            throw new LinksLeftOutNotRecordableException(linksLeftOut.Count);
        }
    }

    internal static string RecordableName(string name)
    {
        // This round-trips the name through JSON, so it matches what a reader gets back, for
        // example when lone surrogates are replaced.
        return JsonSerializer.Deserialize<string>(JsonSerializer.Serialize(name)) ?? name;
    }

    internal static LinksLeftOutRecord ReadLinksLeftOut(string zipPath)
    {
        try
        {
            if (!File.Exists(zipPath))
            {
                return LinksLeftOutRecord.NoRecord;
            }

            using var stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            return ParseLinksLeftOutComment(zip.Comment);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return LinksLeftOutRecord.NoRecord;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            return LinksLeftOutRecord.CannotBeRead;
        }
    }

    internal static LinksLeftOutRecord ParseLinksLeftOutComment(string? comment)
    {
        if (string.IsNullOrEmpty(comment))
        {
            return LinksLeftOutRecord.NoRecord;
        }

        // A comment from outside the family isn't one this code wrote. A family comment with an
        // unknown prefix counts as unreadable, not as no record.
        if (!comment.StartsWith(LinksLeftOutCommentFamily, StringComparison.Ordinal))
        {
            return LinksLeftOutRecord.CannotBeRead;
        }

        if (!comment.StartsWith(LinksLeftOutCommentPrefix, StringComparison.Ordinal))
        {
            return LinksLeftOutRecord.CannotBeRead;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<LinksLeftOutComment>(comment.Substring(LinksLeftOutCommentPrefix.Length));
            IReadOnlyList<string>? links = parsed?.Links;
            // The count may exceed the names listed, which happens when the budget truncated them,
            // but it can never be smaller or above the maximum.
            if (links == null || parsed!.Count < links.Count || parsed.Count > MaxLinksLeftOutCounted)
            {
                return LinksLeftOutRecord.CannotBeRead;
            }

            if (links.Any(string.IsNullOrEmpty))
            {
                return LinksLeftOutRecord.CannotBeRead;
            }

            return LinksLeftOutRecord.Of(new CountedLinks(links.ToArray(), parsed.Count));
        }
        catch (JsonException)
        {
            return LinksLeftOutRecord.CannotBeRead;
        }
    }

    public LinksLeftOutRecord LinksLeftOutBy(string backupFileName)
    {
        if (!IsBackupFileName(backupFileName))
        {
            return LinksLeftOutRecord.NoRecord;
        }
        return ReadLinksLeftOut(Path.Combine(BackupDirectory, backupFileName));
    }

    internal static string LinkList(IReadOnlyList<string> links)
    {
        // Example: 8 links show the first 5, then ", and 3 more".
        return string.Join(", ", links.Take(5)) + (links.Count > 5 ? $", and {links.Count - 5} more" : "");
    }

    public static string LinksLeftOutSentence(string backupFileName, IReadOnlyList<string> links)
    {
        if (string.IsNullOrEmpty(backupFileName) || links == null || links.Count == 0)
        {
            return "";
        }
        return $" {backupFileName} does not hold what {links.Count} linked folder(s) or file(s) in your data folder point to ({LinkList(links)}), because a backup copies only the files stored in the data folder itself, and restoring it does not put them back; BrimeMex left what they point to where it is.";
    }

    public static string LinksLeftOutSentence(string backupFileName, LinksLeftOutRecord record)
    {
        if (string.IsNullOrEmpty(backupFileName))
        {
            return "";
        }

        // No record and a recorded list both go through the list overload, where an empty list
        // produces no sentence.
        if (record.State != LinksLeftOutState.Unreadable)
        {
            return LinksLeftOutSentence(backupFileName, record.Links);
        }

        return " BrimeMex cannot read the record " + backupFileName + " carries of what it leaves out, so it may not hold what a junction or symbolic link in your data folder points to, and restoring it would not put that back; BrimeMex left what any such junction or symbolic link points to where it is.";
    }

    public static string RestoredFromLinksLeftOutSentence(string archiveFileName, LinksLeftOutRecord record)
    {
        if (string.IsNullOrEmpty(archiveFileName))
        {
            return "";
        }

        if (record.State == LinksLeftOutState.Unreadable)
        {
            return " BrimeMex cannot read the record " + archiveFileName + " carries of what it leaves out, so it may not have held what a junction or symbolic link in the data folder it was made from pointed to, and this restore would not have brought that back.";
        }

        IReadOnlyList<string>? links = record.Links;
        if (links == null || links.Count == 0)
        {
            return "";
        }
        return $" {archiveFileName} did not hold what {links.Count} linked folder(s) or file(s) in the data folder it was made from pointed to ({LinkList(links)}), because a backup copies only the files stored in the data folder itself, so this restore did not bring those back.";
    }

    public static string RestoringFromLinksLeftOutSentence(string archiveFileName, LinksLeftOutRecord record)
    {
        if (string.IsNullOrEmpty(archiveFileName))
        {
            return "";
        }

        if (record.State == LinksLeftOutState.Unreadable)
        {
            return " BrimeMex cannot read the record " + archiveFileName + " carries of what it leaves out, so it may not hold what a junction or symbolic link in the data folder it was made from pointed to, and restoring from it does not bring that back.";
        }

        IReadOnlyList<string>? links = record.Links;
        if (links == null || links.Count == 0)
        {
            return "";
        }
        return $" {archiveFileName} does not hold what {links.Count} linked folder(s) or file(s) in the data folder it was made from pointed to ({LinkList(links)}), because a backup copies only the files stored in the data folder itself, so restoring from it does not bring those back.";
    }

    public static string UncheckedSourceLinksLeftOutSentence(string archiveFileName, bool missing, bool restored)
    {
        string where = missing
            ? " " + archiveFileName + " is no longer in the backups folder"
            : " The " + archiveFileName + " in the backups folder could not be confirmed as the backup this restore came from";
        string consequence = restored
            ? ", so BrimeMex cannot tell whether that backup held what a junction or symbolic link in the data folder it was made from pointed to; this restore would not have brought that back."
            : ", so BrimeMex cannot tell whether that backup holds what a junction or symbolic link in the data folder it was made from pointed to; restoring from it does not bring that back.";
        return where + consequence;
    }

    public static string LinksLeftOutRowNote(IReadOnlyList<string> links)
    {
        if (links.Count == 0)
        {
            return "";
        }
        return $"Does not hold what {links.Count} linked folder(s) or file(s) in your data folder pointed to: {LinkList(links)}.";
    }

    public static string LinksLeftOutRowNote(BackupInfo backup)
    {
        if (backup.LinksLeftOutRecord.State == LinksLeftOutState.Unreadable)
        {
            return LinksLeftOutUnreadableRowNote;
        }
        return LinksLeftOutRowNote(backup.LinksLeftOutRecord.Links);
    }

    public static string NewestBackupLinksLeftOutSentence(int count)
    {
        return $"The newest backup does not hold what {count} linked folder(s) or file(s) in your data folder point to; Backups names them.";
    }

    public static string KeyedRestoreJournalPathFor(string dataFolder)
    {
        return Path.Combine(dataFolder, "backups", KeyedRestoreJournalFileName);
    }

    public static bool HasUnfinishedKeyedRestoreIn(string dataFolder)
    {
        return File.Exists(KeyedRestoreJournalPathFor(dataFolder));
    }

    public UnfinishedKeyedRestore? DescribeUnfinishedKeyedRestore()
    {
        KeyedRestoreJournal? journal;
        try
        {
            journal = ReadKeyedRestoreJournal();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The journal exists but can't be read; this result is reported as unreadable, not as
            // absent.
            return new UnfinishedKeyedRestore(false, "", "", false, false);
        }

        if (journal is null)
        {
            return null;
        }

        return new UnfinishedKeyedRestore(true, journal.Archive, journal.Snapshot,
            File.Exists(Path.Combine(BackupDirectory, journal.Archive)),
            File.Exists(Path.Combine(BackupDirectory, journal.Snapshot)));
    }

    public BackupRecoveryKeyOffer? RecoveryKeyOfferFor(string fileName)
    {
        // Safety backups are never offered for recovery-key opening.
        if (!IsBackupFileName(fileName) || IsSafetyBackupFileName(fileName))
        {
            return null;
        }

        try
        {
            byte[]? marker = ReadArchiveMarkerBytes(Path.Combine(BackupDirectory, fileName));
            if (marker == null)
            {
                return null;
            }

            RecoveryKeyStatus status = _data.BackupRecoveryKeyInfo(marker);
            if (status.State != EncryptionMarkerRecovery.State.Supported || string.IsNullOrEmpty(status.KeyId))
            {
                return null;
            }

            // The offer is made only when this computer can't open the backup's encryption itself.
            return _data.BackupEncryptionOpensOnThisComputer(marker) ? null : new BackupRecoveryKeyOffer(status.KeyId);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    public IReadOnlyList<(BackupInfo, string)> BackupsWithARecoveryKey()
    {
        var found = new List<(BackupInfo, string)>();
        foreach (BackupInfo backup in ListBackups())
        {
            if (backup.IsSafetyBackup)
            {
                continue;
            }

            try
            {
                byte[]? marker = ReadArchiveMarkerBytes(Path.Combine(BackupDirectory, backup.FileName));
                if (marker == null)
                {
                    continue;
                }

                RecoveryKeyStatus status = _data.BackupRecoveryKeyInfo(marker);
                if (status.State == EncryptionMarkerRecovery.State.Supported && !string.IsNullOrEmpty(status.KeyId))
                {
                    found.Add((backup, status.KeyId));
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
            }
        }
        return found;
    }
}
