/*
 * IOException for a backups folder that lies on another drive; it keeps the path, its resolved
 * location, the item concerned and two flags for the caller to report.
 */
namespace ZenviVia.Services;

public sealed class SetAsideDestinationOnAnotherDriveException : IOException
{
    public SetAsideDestinationOnAnotherDriveException(
        string backupsPath,
        string realLocation,
        string item = "",
        bool backupsIsLink = true,
        bool itemIsTheMount = false)
        : base("The backups folder is on another drive.")
    {
        // Stores the arguments as given; item defaults to empty and backupsIsLink to true.
        BackupsPath = backupsPath;
        RealLocation = realLocation;
        Item = item;
        BackupsIsLink = backupsIsLink;
        ItemIsTheMount = itemIsTheMount;
    }

    public string BackupsPath { get; }

    public string RealLocation { get; }

    public string Item { get; }

    public bool BackupsIsLink { get; }

    public bool ItemIsTheMount { get; }
}
