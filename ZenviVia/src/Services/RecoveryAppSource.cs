namespace ZenviVia.Services;

/// <summary>Resolves the only two app paths a portable rewrite is allowed to read.</summary>
public sealed record RecoveryAppSource(string ExecutablePath, string WwwrootPath)
{
    /// <summary>Normal installs never set the overrides; tests may point deep in a fake install.</summary>
    public static RecoveryAppSource Detect()
    {
        // The override wins over the running process path. If both are null the path becomes "",
        // which fails the name check in TryValidate.
        string? executable = Environment.GetEnvironmentVariable("ZENVIVIA_RECOVERY_APP_BINARY")
            ?? Environment.ProcessPath;
        string? assetRoot = DesktopAssetRoot.Normalize(
            Environment.GetEnvironmentVariable("ZENVIVIA_ASSET_ROOT"));
        // A blank normalized override falls back to the directory the app runs from.
        if (string.IsNullOrWhiteSpace(assetRoot))
        {
            assetRoot = AppContext.BaseDirectory;
        }
        return new RecoveryAppSource(executable ?? "", Path.Combine(assetRoot, "wwwroot"));
    }

    /// <summary>
    /// Confirms the source is a complete installed app. Do not rewrite a USB from a
    /// dotnet run, a temp copy, or a partially upgraded install.
    /// </summary>
    public bool TryValidate(out string message)
    {
        // Only the file name is checked, case-insensitively. A host such as "dotnet" or "testhost"
        // fails here.
        if (!Path.GetFileNameWithoutExtension(ExecutablePath).Contains("ZenviVia", StringComparison.OrdinalIgnoreCase))
        {
            message = "Create the Recovery USB from the installed BrimeMex Money app, not a source-code or test run.";
            return false;
        }

        if (!OperatingSystem.IsWindows() && !ExecutablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            message = "Recovery USB creation is available from the installed Windows app.";
            return false;
        }

        if (!File.Exists(ExecutablePath))
        {
            message = "The portable app file is not available in this installation. Reinstall BrimeMex Money, then try again.";
            return false;
        }

        // site.css is the one file probed as a marker that wwwroot was copied completely.
        if (!Directory.Exists(WwwrootPath) || !File.Exists(Path.Combine(WwwrootPath, "css", "site.css")))
        {
            message = "The portable app's browser files are incomplete. Reinstall BrimeMex Money, then try again.";
            return false;
        }

        // The out parameter must be assigned. An empty message means the source passed.
        message = "";
        return true;
    }
}
