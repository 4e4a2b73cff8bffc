namespace ZenviVia.Services;

/// <summary>
/// Where the app keeps its data folder: on Windows with the desktop shell, "BrimeMex Money Data"
/// under LocalAppData; everywhere else, "BrimeMex Money" under LocalAppData.
/// </summary>
public static class DataFolderLocator
{
    /// <summary>The default data folder path.</summary>
    public static string DefaultInstalled(string localAppData, bool isWindows, bool isDesktopShell)
        => isWindows && isDesktopShell
            ? Path.Combine(localAppData, "BrimeMex Money Data", "data")
            : Path.Combine(localAppData, "BrimeMex Money", "data");
}
