namespace ZenviVia.Services;

/// <summary>
/// Note about account order when linked files are left out. Because of those
/// links, the gap can be measured against an older account file than the most
/// recently recorded one. The note is derived from the links, so it clears
/// itself once every row is linked.
/// </summary>
/// <param name="NewestFileName">The name of the newest-recorded linked file.</param>
/// <param name="NewestLinks">Every linked file, newest-recorded first.</param>
/// <param name="OlderLeavingLinksOut">How many linked files carry an older figure than this one.</param>
/// <param name="NewestSaidByReceipt">
/// True when every account is linked but this one still leaves files out,
/// because its links point at retired files.
/// </param>
/// <param name="NewestRecorded">True when the newest-linked file is on record in the ledger.</param>
/// <param name="NewestUnreadable">
/// True when this row's latest linked upload is a table rather than an
/// account-as-of balance file.
/// </param>
/// <param name="OlderUnreadable">
/// How many older linked files on this row are unreadable. They are counted
/// apart from <paramref name="OlderLeavingLinksOut"/>.
/// </param>
public sealed record LinksLeftOutNote(
    string NewestFileName,
    IReadOnlyList<string> NewestLinks,
    int OlderLeavingLinksOut,
    bool NewestSaidByReceipt = false,
    bool NewestRecorded = true,
    bool NewestUnreadable = false,
    int OlderUnreadable = 0);
