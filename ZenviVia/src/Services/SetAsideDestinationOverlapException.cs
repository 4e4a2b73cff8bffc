/*
 * IOException for a backups folder that overlaps the data to be moved; it keeps the backups path,
 * its real location, the item and the overlapping place.
 */
namespace ZenviVia.Services;

public sealed class SetAsideDestinationOverlapException : IOException
{
    public SetAsideDestinationOverlapException(string backupsPath, string realLocation, string item, string place)
        : base("The backups folder overlaps the data this exit would move.")
    {
        BackupsPath = backupsPath;
        RealLocation = realLocation;
        Item = item;
        Place = place;
    }

    public string BackupsPath { get; }

    public string RealLocation { get; }

    public string Item { get; }

    public string Place { get; }
}
