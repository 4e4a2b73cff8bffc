using ZenviVia.Services;

namespace ZenviVia.Tests;

public class RendererLaunchTests
{
    [Fact]
    public async Task AppLauncherRunsTheWorkerFromBesideTheAppUnderItsSandbox()
    {
        // The app's own entry (ZenviVia.dll under the dotnet host) is the sandbox hop, as when the
        // app runs under dotnet; the test host cannot be.
        var previous = LinuxWorkerLaunchHost.Default;
        LinuxWorkerLaunchHost.Default = () => new LinuxWorkerLaunchHost(
            Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "/usr/bin/dotnet",
            [Path.Combine(AppContext.BaseDirectory, "ZenviVia.dll")]);
        try
        {
            var client = new PdfRendererWorkerClient();
            var result = await client.RenderAsync(TestPdf.OnePage(612, 792, 0, "0 0 1 rg 72 600 300 100 re f"));

            Assert.True(result.Status == PdfPageRasterizationStatus.Success, result.Message);
            var expected = LinuxPdfWorkerSandbox.CurrentLandlockAbi >= 3
                ? PdfWorkerSandboxMechanism.LinuxLandlock : PdfWorkerSandboxMechanism.OrdinaryProcess;
            Assert.Equal(expected, result.Mechanism);
            var page = Assert.Single(result.Pages);
            Assert.Equal((2550, 3300), (page.PixelWidth, page.PixelHeight));
            Assert.EndsWith("/pdf-renderer/libpdfium.so", result.Runtime!.NativeLibrary.Path);
        }
        finally
        {
            LinuxWorkerLaunchHost.Default = previous;
        }
    }
}
