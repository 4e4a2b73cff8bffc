/*
 * Renders small hand-built PDFs through the worker harness and checks its answers. It covers a
 * rotated page in display orientation, a status for junk input and the refusal of command-line
 * arguments.
 */
using System.Buffers.Binary;

namespace ZenviVia.Tests;

public class RendererWorkerTests
{
    [Fact]
    public void RotatedPageRendersAt300DpiInDisplayOrientation()
    {
        // A 90° rotation turns the 612 × 792-point page sideways, so 300 dpi gives 3300 wide by
        // 2550 high.
        var pdf = TestPdf.OnePage(612, 792, 90, "0 0 0 rg 72 72 200 100 re f");
        var outcome = RendererWorkerRun.Render(pdf);
        Assert.True(outcome.Status == 0, outcome.Message);
        Assert.Equal((3300, 2550), (outcome.PageWidth, outcome.PageHeight));
        var png = outcome.Png!;
        // A PNG holds the IHDR width at byte 16 and the height at byte 20, after the 8-byte
        // signature and the chunk's length and type.
        Assert.Equal(3300u, BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(2550u, BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void JunkInputIsRefusedAsInvalidPdf()
    {
        var outcome = RendererWorkerRun.Render("not a pdf at all"u8.ToArray());
        Assert.Equal(2u, outcome.Status); // WorkerStatus.InvalidPdf
    }

    [Fact]
    public void CommandLineArgumentsAreRefused()
    {
        var outcome = RendererWorkerRun.Render(null, "--render", "x.pdf");
        Assert.Equal(1u, outcome.Status); // WorkerStatus.ProtocolError
        Assert.Contains("command-line arguments", outcome.Message);
    }
}
