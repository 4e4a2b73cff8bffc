/*
 * Starts the app through AppFactory to check that the root answers below 500 and that the data
 * folder exists. Then it checks BrowserLaunchPolicy. The browser opens only for Production with
 * the open-browser argument and a DISPLAY, and not when CI is set. An open path beginning with two
 * slashes falls back to "/".
 */
using ZenviVia.Services;

namespace ZenviVia.Tests;

public class HostTests
{
    [Fact]
    public async Task TheStartServesRequestsOverItsDataFolder()
    {
        using var app = new AppFactory();
        var response = await app.NoRedirectClient().GetAsync("/");
        Assert.True((int)response.StatusCode < 500, response.StatusCode.ToString());
        Assert.True(Directory.Exists(app.DataFolder));
    }

    [Fact]
    public void BrowserOpensOnlyWhenAskedOutsideDevelopmentCiAndHeadlessLinux()
    {
        // Builds an environment lookup over the given pairs. An unknown name gets the default
        // tuple, whose Item2 is null.
        Func<string, string?> env(params (string, string)[] vars) => name => vars.FirstOrDefault(v => v.Item1 == name).Item2;
        var asked = new[] { BrowserLaunchPolicy.OpenBrowserArgument };
        Assert.True(BrowserLaunchPolicy.ShouldAutoOpenBrowser("Production", asked, env(("DISPLAY", ":0")), isLinux: true));
        Assert.False(BrowserLaunchPolicy.ShouldAutoOpenBrowser("Production", [], env(("DISPLAY", ":0")), isLinux: true));
        Assert.False(BrowserLaunchPolicy.ShouldAutoOpenBrowser("Development", asked, env(("DISPLAY", ":0")), isLinux: true));
        Assert.False(BrowserLaunchPolicy.ShouldAutoOpenBrowser("Production", asked, env(("DISPLAY", ":0"), ("CI", "TRUE")), isLinux: true));
        // With no DISPLAY on Linux the browser is not opened, even when asked.
        Assert.False(BrowserLaunchPolicy.ShouldAutoOpenBrowser("Production", asked, env(), isLinux: true));
        Assert.Equal("/reports", BrowserLaunchPolicy.GetOpenPath(["--open-path=/reports"]));
        Assert.Equal("/", BrowserLaunchPolicy.GetOpenPath(["--open-path=//evil.example"]));
    }
}
