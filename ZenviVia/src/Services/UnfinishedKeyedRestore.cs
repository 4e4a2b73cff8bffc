namespace ZenviVia.Services;

/// <summary>
/// A keyed restore that stopped before it was marked ready. Both files are
/// kept by name on the settings page. After restoring the archive, the owner
/// can attach the snapshot by hand.
/// </summary>
/// <param name="Readable">The restore log could be read. False means it could not.</param>
/// <param name="Archive">The archive sibling's file name, if present.</param>
/// <param name="Snapshot">The recovery snapshot's file name, if present.</param>
/// <param name="ArchivePresent">
/// The archive sibling file is on disk. This is separate from naming it,
/// because the owner may have moved the file aside by hand.
/// </param>
/// <param name="SnapshotPresent">The recovery snapshot file is on disk.</param>
public sealed record UnfinishedKeyedRestore(bool Readable, string? Archive, string? Snapshot, bool ArchivePresent, bool SnapshotPresent);
