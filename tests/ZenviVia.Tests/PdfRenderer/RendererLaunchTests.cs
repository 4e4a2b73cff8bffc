/*
 * Runs the real renderer worker through the app's launcher, with the app's own entry assembly as
 * the sandbox hop, and checks the result. A good run yields one page at the expected size, under
 * the mechanism that the kernel's Landlock ABI allows. A run whose expected native-library hash is
 * overridden is refused and returns no pages. The launch host default is process-wide static
 * state, so each render swaps it and then restores it.
 */
using ZenviVia.Services;

namespace ZenviVia.Tests;

/// <summary>
/// Tests sharing this collection run one at a time, so none of them sees another test's swapped
/// launch host mid-render.
/// </summary>
[Collection("PDF worker launch host")]
public class RendererLaunchTests
{
    private static readonly byte[] Pdf = TestPdf.OnePage(612, 792, 0, "0 0 1 rg 72 600 300 100 re f");

    /// <summary>
    /// The app's own entry (ZenviVia.dll under the dotnet host) is the sandbox hop, as when the
    /// app runs under dotnet; the test host cannot be.
    /// </summary>
    private static async Task<PdfRendererRunResult> RenderThroughAppHop(PdfRendererWorkerClient client)
    {
        // Kept so the finally block can put the process-wide default back, even when rendering
        // throws.
        var previous = LinuxWorkerLaunchHost.Default;
        LinuxWorkerLaunchHost.Default = () => new LinuxWorkerLaunchHost(
            client.Assets.LaunchPath, [Path.Combine(AppContext.BaseDirectory, "ZenviVia.dll")]);
        try
        {
            return await client.RenderAsync(Pdf);
        }
        finally
        {
            LinuxWorkerLaunchHost.Default = previous;
        }
    }

    [Fact]
    public async Task AppLauncherRunsTheWorkerFromBesideTheAppUnderItsSandbox()
    {
        var result = await RenderThroughAppHop(new PdfRendererWorkerClient());

        Assert.True(result.Status == PdfPageRasterizationStatus.Success, result.Message);
        // The test expects Landlock when the ABI is 3 or later, and an ordinary process below
        // that.
        var expected = LinuxPdfWorkerSandbox.CurrentLandlockAbi >= 3
            ? PdfWorkerSandboxMechanism.LinuxLandlock : PdfWorkerSandboxMechanism.OrdinaryProcess;
        Assert.Equal(expected, result.Mechanism);
        var page = Assert.Single(result.Pages);
        // The page is 612 × 792 points at 300 dpi: 612 / 72 × 300 = 2550 and 792 / 72 × 300 =
        // 3300.
        Assert.Equal((2550, 3300), (page.PixelWidth, page.PixelHeight));
        Assert.EndsWith("/pdf-renderer/libpdfium.so", result.Runtime!.NativeLibrary.Path);
    }

    [Fact]
    public async Task AWorkerRunningOtherFilesThanThoseLocatedIsRefused()
    {
        var located = PdfRendererWorkerClient.LocateBesideApp(AppContext.BaseDirectory);
        // Replaces only the expected native-library hash of the located files, so the worker's
        // check compares against a hash other than the located one.
        var client = new PdfRendererWorkerClient(() => located with { ExpectedNativeLibrarySha256 = new string('0', 64) });

        var result = await RenderThroughAppHop(client);

        Assert.Equal(PdfPageRasterizationStatus.Failed, result.Status);
        Assert.Contains("not running the files", result.Message);
        Assert.Empty(result.Pages);
    }
}
