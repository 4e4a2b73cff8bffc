using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using ZenviVia.Core;

namespace ZenviVia.Services;

public partial class BackupService
{
    private sealed partial record MachineBoundCredentialFile;

    private sealed class MachineBoundCredentialPlan
    {
        /// <summary>
        /// Files the restored machine's own keys cannot read, and so would drop in as
        /// unreadable copies of this machine's. These stay on this machine and come off the
        /// restored one.
        /// </summary>
        public HashSet<string> LiveFilesToRemove { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same case-insensitive comparison as the removal set, so one file cannot be both
        /// kept and removed under differently cased names.
        /// </summary>
        public HashSet<string> LiveFilesKept { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entries are looked up by root file name without regard to case, so names differing only
        /// in case are skipped together.
        /// </summary>
        private readonly HashSet<string> _archiveEntriesSkipped = new(StringComparer.OrdinalIgnoreCase);

        public int EntriesUnreadable { get; set; }

        /// <summary>
        /// A sorted set keeps each kind once and in a fixed order, however many kept files share
        /// it.
        /// </summary>
        public SortedSet<MachineBoundCredentialKind> KindsKept { get; } = new();

        public bool SkipsArchiveEntry(string rootFileName) =>
            _archiveEntriesSkipped.Contains(rootFileName);

        public void SkipArchiveEntry(string rootFileName) =>
            _archiveEntriesSkipped.Add(rootFileName);
    }

    /// <summary>
    /// Everything the keyed half of a restore needs to finish what it determined.
    /// </summary>
    /// <param name="Archive">The archive being restored.</param>
    /// <param name="ArchiveSha256">Its byte hash.</param>
    /// <param name="Snapshot">The snapshot staged from it.</param>
    /// <param name="SnapshotSha256">The snapshot's own hash.</param>
    /// <param name="Phase">How far the operation had got.</param>
    private sealed record KeyedRestoreJournal(
        string Archive, string ArchiveSha256,
        string Snapshot, string SnapshotSha256,
        string KeyId, string DekId,
        KeyedRestorePhase Phase,
        KeyedRestoreFolderProof Proven = KeyedRestoreFolderProof.None,
        bool KeepConfirmed = false,
        bool KeptUnverified = false,
        string? OmissionsAcknowledged = null,
        string? ArchiveLinksLeftOut = null,
        string? SnapshotLinksLeftOut = null,
        bool KeptMayHoldSnapshot = false);

    /// <summary>
    /// What the held archive turned out to carry, with each half observed independently so a
    /// failure in one can never erase confidence the other earned.
    /// </summary>
    /// <param name="Matches">Every file reached the archive.</param>
    /// <param name="ListReadable">The archive's list of skipped files could be read.</param>
    private sealed record HeldArchiveEvidence(bool Matches, bool ListReadable, SkippedFilesList Listed)
    {
        /// <summary>
        /// Proof needs both halves: a full match whose skipped-files list could not be read proves
        /// nothing, and neither does a readable list without a match.
        /// </summary>
        public bool Proves => Matches && ListReadable;
    }

    /// <summary>
    /// Named link entries, with the remainder counted rather than named.
    /// </summary>
    private sealed class CountedLinks(string[] named, int count) : IReadOnlyList<string>
    {
        public int Count => count;

        public string this[int index]
        {
            get
            {
                // Casting both sides to uint folds the negative-index check into the upper-bound
                // check, since a negative index becomes a huge unsigned value.
                if ((uint)index >= (uint)count) { throw new ArgumentOutOfRangeException(nameof(index)); }
                // Indexes past the named entries still count as links but return the shared
                // placeholder, so a count of 5 with 2 names yields 2 names then 3 placeholders.
                return index < named.Length ? named[index] : UnnamedLinkLeftOut;
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Enumeration goes through the indexer, so it yields exactly count items, placeholders
            // included, whatever the length of the named array.
            for (var i = 0; i < count; i++) { yield return this[i]; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal enum CompletenessRecordState
    {
        /// <summary>
        /// The row exists and its committed hash chain has reached the archive.
        /// </summary>
        Verified,

        /// <summary>
        /// The live database is missing.
        /// </summary>
        Missing,

        /// <summary>
        /// The row is present but its committed hash chain does not match the archived row.
        /// </summary>
        DoesNotMatch
    }

    private enum RestoreEntryDisposition
    {
        Ignore,
        Unsafe,
        Linked,
        MobileTrust,
        BackupFolder,
        Restore
    }
}
