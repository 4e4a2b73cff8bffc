using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;

namespace ZenviVia.Services;

/// <summary>
/// Explore mode: a pre-activation trial. While exploring, the data library
/// is marked demo and the user tries the app in it. The trial outlives the
/// session, so the next launch can resume exploring.
///
/// With the gate off, explore mode does nothing: the data library is the
/// real one and no trial redirects apply.
/// </summary>
public class ExploreModeService
{
    private readonly LicenseService _license;
    private readonly DataService _data;
    /// <summary>The single on/off switch for explore mode, passed in at
    /// registration.</summary>
    public bool GateEnabled { get; }

    public ExploreModeService(LicenseService license, DataService data, bool gateEnabled)
    {
        _license = license;
        _data = data;
        GateEnabled = gateEnabled;
    }

    // Exploring: gate on, not activated, and the current library is demo data.
    public bool IsExploring { get { return GateEnabled && !_license.IsActivated && _data.IsDemoData(); } }

    /// <summary>
    /// Every condition must hold to start a new trial; any single one failing leaves the library
    /// untouched, so a folder with real data or a partner scope is never turned into demo data.
    /// </summary>
    public bool CanStartExploring
    {
        get
        {
            return GateEnabled
                && !_license.IsActivated
                && !_data.IsRequestScopedToPartner   // never mark a partner's serving folder
                && _data.ExploreIsolationAvailable
                && _data.ExploreFolderUsable
                && !_data.IsExploreFolderActive      // an existing trial resumes instead
                && !_data.IsDemoData()               // this library is already the example
                && _data.IsFolderPristineForExplore()   // existing real data is never marked
                && _data.FindDemoSourceFolder(null) != null;   // demo data shipped with the app
        }
    }

    /// <summary>
    /// Isolated means the demo data lives in the separate explore folder, which is the case
    /// StopExploringIsolated can switch back from.
    /// </summary>
    public bool IsExploringIsolated { get { return IsExploring && _data.IsExploreFolderActive; } }

    /// <summary>Sync the data folder to the current activation state. With
    /// the gate off or when activated, the current folder is not set to the
    /// explore folder. Otherwise the explore folder is used unless a key is
    /// activated.</summary>
    public void SyncDataFolder(bool activated)
    {
        // With the gate off or a key activated, the explore folder is never made current; after
        // activation it is only preferred if it still exists, so an activated user keeps working
        // where they explored.
        if (!GateEnabled || activated)
        {
            _data.SyncExploreFolder(exploreAllowed: false, discardWhenNotExploring: !(activated && _data.ExploreFolderExists()));
            return;
        }
        // The passed flag was false here, so the live license state decides: an activation that
        // landed since the caller checked stops the switch into the explore folder.
        bool activated2 = _license.IsActivated;
        _data.SyncExploreFolder(exploreAllowed: !activated2, discardWhenNotExploring: activated2);
    }

    /// <summary>Whether this launch should come back into the trial: the
    /// gate is on, the explore folder holds marked demo data, and no key is
    /// saved. With the gate off, never.</summary>
    public static bool ShouldResumeAtStartup(IConfiguration config, bool gateEnabled)
    {
        // Runs before services are built, so it makes its own DataService from configuration
        // alone; marked demo data plus no saved key is the only case that resumes.
        if (!gateEnabled) return false;
        var data = new DataService(config, null);
        if (!data.ExploreFolderHoldsMarkedDemo()) return false;
        return !LicenseService.HasSavedKey(data);
    }

    /// <summary>Stop the trial and switch back to the real folder
    /// (delegates to DataService.StopExploreInIsolatedFolder).</summary>
    public bool StopExploringIsolated()
    {
        return _data.StopExploreInIsolatedFolder();
    }

    /// <summary>While exploring, an action that touches the user's own data
    /// redirects to activation, naming the surface; otherwise null.</summary>
    public IActionResult OwnDataBoundary(string surface)
        => IsExploring ? new RedirectResult("/Activate?boundary=" + Uri.EscapeDataString(surface))
                       : null;
}
