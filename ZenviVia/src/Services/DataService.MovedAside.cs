namespace ZenviVia.Services;

public partial class DataService
{
    /// <summary>A sealed copy that was moved aside unread: where it is and the fingerprint
    /// recorded when it was moved, so a rewrite can prove it is still the same file.</summary>
    public sealed record MovedCopyIdentity(string Path, string Fingerprint);

    /// <summary>What the moved-aside record says: names that could not be read, whether the
    /// record itself was unreadable or absent, and the sealed copies it vouches for; plus the
    /// unreadable paths, copies reached through a link, names no longer found, and whether the
    /// custody file was unreadable.</summary>
    public sealed record MovedAsideInspection(
        IReadOnlyList<string> Unreadable,
        bool RecordUnreadable,
        IReadOnlyList<MovedCopyIdentity> SealedCopies)
    {
        public IReadOnlyList<string> UnreadablePaths { get; init; } = [];
        public IReadOnlyList<string> Linked { get; init; } = [];
        public IReadOnlyList<MovedAsideCopyNotFound> NotFound { get; init; } = [];
        public bool CustodyUnreadable { get; init; }
    }
}
