/*
 * Records the destination folder, the moved items, and whether encryption information moved.
 */
namespace ZenviVia.Services;

public sealed record SetAsideReceipt(string Folder, IReadOnlyList<string> Moved)
{
    public bool EncryptionInformationMoved { get; init; }
}
