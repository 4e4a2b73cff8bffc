/*
 * Tests the scanned-statement OCR review in PdfOcrReviewReplayService and the reviewed ledger
 * append. Scanned builds an image-only PDF by rendering a text PDF through the renderer worker and
 * wrapping the PNG's compressed pixels in a new PDF. The review passes tokens through three calls:
 * PrepareAuthorizationAsync returns recognized lines and an authorization token; AuthorizeAsync
 * takes the chosen lines and returns parsed rows with replay and grant tokens; ReplayAsync runs
 * them again so an export can be built from picked rows. Each call goes through ThroughAppHop,
 * which points the Linux launch host at the app's own entry only for that call.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.PdfImport;

/// <summary>
/// The scanned-PDF review: a statement drawn as a picture (a text PDF rendered by the worker and
/// wrapped back into an image-only PDF) is rendered again and read by Tesseract, and the lines the
/// person picks become rows that replay into an export.
/// </summary>
[Collection("PDF worker launch host")]
public class ScannedStatementReviewTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// Lazy renders the scan once, on first use, and shares it across the class's tests; a heading
    /// is followed by three transaction lines, each 30 points lower.
    /// </summary>
    private static readonly Lazy<byte[]> Statement = new(() => Scanned(
        "BT /F1 14 Tf 72 700 Td (Everyday Checking statement) Tj 0 -30 Td (01/05/2026 Blue Heron Grocers -42.17) Tj "
        + "0 -30 Td (01/12/2026 Payroll Deposit 1,250.00) Tj 0 -30 Td (01/20/2026 Maple Street Rent -900.00) Tj ET"));

    /// <summary>
    /// The ephemeral provider keeps its keys in memory, so the service's tokens are protected only
    /// for this test instance.
    /// </summary>
    private readonly PdfOcrReviewReplayService _service = new(new EphemeralDataProtectionProvider());

    [Fact]
    public async Task TheChosenLinesOfAScanBecomeRowsThatReplayIntoAnExport()
    {
        Assert.True(_service.IsAvailable);
        var prepared = await ThroughAppHop(() => _service.PrepareAuthorizationAsync(Statement.Value, default));
        Assert.True(prepared.IsSuccess, prepared.UserMessage);
        // Lines starting with a digit are the three dated transaction lines; the heading is left
        // out of the choices.
        var choices = prepared.Presentation!.Lines.Where(line => char.IsDigit(line.Text[0])).Select(line => line.Choice).ToArray();

        // Authorization must be given the same PDF bytes and the token from Prepare.
        var authorized = await ThroughAppHop(() => _service.AuthorizeAsync(Statement.Value, prepared.Presentation.AuthorizationToken, choices, default));

        Assert.True(authorized.IsSuccess, authorized.UserMessage);
        var review = authorized.Presentation!;
        Assert.Equal(
            [(new DateOnly(2026, 1, 5), "Blue Heron Grocers", -42.17m), (new DateOnly(2026, 1, 12), "Payroll Deposit", 1250m), (new DateOnly(2026, 1, 20), "Maple Street Rent", -900m)],
            review.Rows.Select(row => (row.Date, row.Description, row.SignedAsPrinted)));
        // Replay needs the same PDF plus both the replay token and the grant token from the
        // authorized review.
        var replay = await ThroughAppHop(() => _service.ReplayAsync(Statement.Value, review.ReplayToken, review.AuthorizationGrantToken, default));
        Assert.True(replay.IsSuccess, replay.UserMessage);
        // Indexes 0 and 2 pick the grocery and rent rows, so the payroll row must be absent from
        // the export.
        Assert.True(replay.Execution!.TryCreateExportResult([0, 2], out var selected, out var error), error);
        var csv = Encoding.UTF8.GetString(new StatementTransactionExportService().BuildCsv("scan.pdf", selected).Bytes);
        Assert.Contains("Maple Street Rent", csv);
        Assert.DoesNotContain("Payroll", csv);
    }

    /// <summary>A chosen line whose date or amount does not read strictly refuses the review and names the line.</summary>
    [Fact]
    public async Task AChosenLineThatIsNoTransactionIsRefused()
    {
        var prepared = await ThroughAppHop(() => _service.PrepareAuthorizationAsync(Statement.Value, default));
        // The heading has neither a date nor an amount, so choosing it alone should be refused
        // with the line named.
        var heading = prepared.Presentation!.Lines.First(line => line.Text.StartsWith("Everyday"));

        var authorized = await ThroughAppHop(() => _service.AuthorizeAsync(Statement.Value, prepared.Presentation.AuthorizationToken, [heading.Choice], default));

        Assert.Equal(PdfOcrAuthorizationReviewStatus.InvalidChoices, authorized.Status);
        Assert.Contains("Everyday Checking statement", authorized.UserMessage);
    }

    [Fact]
    public async Task AScanWithNoTextIsRefusedBeforeAnyReview()
    {
        // An empty content stream renders a blank page, so recognition finds nothing.
        var outcome = await ThroughAppHop(() => _service.PrepareAuthorizationAsync(Scanned(""), default));

        Assert.Equal(PdfOcrAuthorizationReviewStatus.SourceFailed, outcome.Status);
        Assert.Contains("No text was recognized", outcome.UserMessage);
    }

    /// <summary>Reviewing a statement is bringing one's own data: while exploring, the app's gate sends it to activation.</summary>
    [Fact]
    public async Task ThePageSendsAnExplorerToActivation()
    {
        // The fixture's app is shared by this class's tests, so exploring is started only when the
        // service reports it can start.
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);

        var response = await app.NoRedirectClient().GetAsync("/PdfReview?file=scan.pdf");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Activate?boundary=bring-your-own-data", response.Headers.Location!.OriginalString);
    }

    /// <summary>A PDF's rows reach the ledger only when a later submission echoes the review of that same append.</summary>
    [Fact]
    public void TheLedgerAppendIsReviewedBeforeItIsWritten()
    {
        // A fresh temporary folder named with a GUID keeps this ledger apart from every other run.
        var folder = Path.Combine(Path.GetTempPath(), "zenvivia-append-" + Guid.NewGuid().ToString("N"));
        var data = new DataService(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["DataFolder"] = folder }).Build());
        var appendReview = new PdfLedgerAppendReviewService(data, new EphemeralDataProtectionProvider());
        var account = new Account { AccountId = 7, AccountName = "Everyday Checking" };
        // Rows builds a new list on each call, so each Execute gets its own row objects; the row
        // identity is "pdf-ocr-v2:" followed by two 64-character runs.
        List<LedgerTransaction> Rows() => [new() { Date = new DateTime(2026, 1, 20), AccountId = 7, Amount = -900m, Payee = "Maple Street Rent", SourceRowIdentity = "pdf-ocr-v2:" + new string('a', 64) + ":" + new string('b', 64) }];

        // With no review token the call only previews: one row would be added and nothing is
        // written.
        var first = appendReview.Execute(PdfLedgerAppendDirection.Ocr, "ab12", account, Rows(), null, null, null);
        Assert.False(first.IsCommitted);
        Assert.Equal(1, first.Presentation!.WouldAdd);
        Assert.Empty(data.LoadLedgerTransactions());
        // The review token from the "ab12" preview is echoed with "cd34" instead, and the append
        // is not committed.
        Assert.False(appendReview.Execute(PdfLedgerAppendDirection.Ocr, "cd34", account, Rows(), first.Presentation.ReviewToken, null, null).IsCommitted);

        // Echoing the token with the same arguments as the preview commits the one row.
        var confirmed = appendReview.Execute(PdfLedgerAppendDirection.Ocr, "ab12", account, Rows(), first.Presentation.ReviewToken, null, null);

        Assert.Equal((true, 1), (confirmed.IsCommitted, confirmed.Added));
        Assert.Equal("Maple Street Rent", Assert.Single(data.LoadLedgerTransactions()).Payee);
    }

    /// <summary>The app's own entry is the sandbox hop, as in RendererLaunchTests.</summary>
    private static async Task<T> ThroughAppHop<T>(Func<Task<T>> run)
    {
        // The previous launch host is kept and restored in finally, so later tests get it back
        // even if run throws.
        var previous = LinuxWorkerLaunchHost.Default;
        // The worker's launch path is located beside the test binaries and given ZenviVia.dll as
        // its argument.
        var host = PdfRendererWorkerClient.LocateBesideApp(AppContext.BaseDirectory).LaunchPath;
        LinuxWorkerLaunchHost.Default = () => new LinuxWorkerLaunchHost(host, [Path.Combine(AppContext.BaseDirectory, "ZenviVia.dll")]);
        try
        {
            return await run();
        }
        finally
        {
            LinuxWorkerLaunchHost.Default = previous;
        }
    }

    /// <summary>
    /// Renders a one-page text PDF with the worker and wraps its PNG back into a PDF as the page's
    /// only content: the IDAT data is a Flate stream with PNG predictors, which PDF reads as is.
    /// </summary>
    private static byte[] Scanned(string content)
    {
        // After the 8-byte PNG signature, the IHDR chunk's data begins at byte 16 with the width,
        // followed by the height at 20, both big-endian.
        var png = RendererWorkerRun.Render(TestPdf.OnePage(612, 792, 0, content, withFont: true)).Png!;
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        var idat = new MemoryStream();
        // Each chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, hence the step
        // of 12 plus the length; the 13-byte IHDR moves the cursor from 8 to 33. IDAT data are
        // joined in order because together they form one zlib stream.
        for (var at = 8; at < png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") idat.Write(png, at + 8, length);
            at += 12 + length;
        }
        var image = idat.ToArray();
        // The content stream scales the image's unit square to the full 612 by 792 page and paints
        // Im1.
        var draw = "q 612 0 0 792 0 0 cm /Im1 Do Q";
        // The objects are numbered 1 to 5 by position: catalog, page tree, page, content stream,
        // image. The image dictionary declares 8-bit RGB with PNG predictors (Predictor 15) over
        // rows of the image's width.
        var objects = new List<byte[]>
        {
            Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
            Encoding.ASCII.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Encoding.ASCII.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /XObject << /Im1 5 0 R >> >> /Contents 4 0 R >>"),
            Encoding.ASCII.GetBytes($"<< /Length {draw.Length} >>\nstream\n{draw}\nendstream"),
            Encoding.ASCII.GetBytes($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 "
                + $"/Filter /FlateDecode /DecodeParms << /Predictor 15 /Colors 3 /BitsPerComponent 8 /Columns {width} >> /Length {image.Length} >>\nstream\n")
                .Concat(image).Concat(Encoding.ASCII.GetBytes("\nendstream")).ToArray(),
        };
        var pdf = new MemoryStream();
        pdf.Write("%PDF-1.4\n"u8);
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Each object's byte offset is recorded before its header is written, for the
            // cross-reference table.
            offsets.Add(pdf.Length);
            pdf.Write(Encoding.ASCII.GetBytes($"{i + 1} 0 obj\n"));
            pdf.Write(objects[i]);
            pdf.Write("\nendobj\n"u8);
        }
        var xref = pdf.Length;
        // The table has objects plus one entries: entry 0 is the free-list head with generation
        // 65535, then each offset as ten digits with generation 00000.
        var trailer = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) trailer.Append($"{offset:D10} 00000 n \n");
        // Size matches the table's entry count, Root points at object 1, and startxref gives the
        // table's byte offset.
        trailer.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        pdf.Write(Encoding.ASCII.GetBytes(trailer.ToString()));
        return pdf.ToArray();
    }
}
