/*
 * Checks two services: the app's invoice PDF renderer must produce a document PdfPig can open and
 * read the client name and paid amount from, and a recovery key must unwrap the data key it
 * wrapped while another key or a mistyped one is refused.
 */
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class PdfAndRecoveryKeyTests
{
    [Fact]
    public void APaidInvoiceRendersThroughTheAppToAPdfThatOpens()
    {
        using var app = new AppFactory();
        var invoice = new Invoice
        {
            Number = 7,
            ClientName = "Acme Repairs",
            Status = "Paid",
            Lines = [new InvoiceLine { Name = "Bookkeeping", Quantity = 2, Rate = 150m }],
            Payments = [new InvoicePayment { Amount = 300m, Note = "check 1042" }],
        };

        var pdf = app.Services.GetRequiredService<InvoicePdfService>()
            .Render(invoice, new InvoiceProfile { BusinessName = "Ledger & Co" });

        using var document = PdfDocument.Open(pdf);
        var text = string.Concat(document.GetPages().Select(p => p.Text));
        Assert.Contains("Acme Repairs", text);
        // 300.00 matches both the line total, 2 × 150, and the payment, so either printed value
        // satisfies the check.
        Assert.Contains("300.00", text);
    }

    [Fact]
    public void ARecoveryKeyOpensTheDataKeyItWasSetForAndAWrongOneIsRefused()
    {
        var dek = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var recoveryKey = DataRecoveryKey.Generate();
        var wrap = DataRecoveryWrap.Create(recoveryKey, dek, DateTimeOffset.UtcNow);

        var written = DataRecoveryKey.Format(recoveryKey);
        // Parsing must accept the formatted key typed in lowercase.
        Assert.Equal(DataRecoveryKey.ParseStatus.Ok, DataRecoveryKey.TryParse(written.ToLowerInvariant(), out var typed));
        var opened = wrap.Unwrap(typed);
        Assert.Equal(DataRecoveryWrap.UnwrapStatus.Unwrapped, opened.Status);
        Assert.Equal(dek, opened.Dek);

        Assert.Equal(DataRecoveryWrap.UnwrapStatus.NotThisKey, wrap.Unwrap(DataRecoveryKey.Generate()).Status);
        // Changing only the first character, to A or to B if it already was A, must fail the
        // checksum rather than parse as a different key.
        var mistyped = (written[0] == 'A' ? "B" : "A") + written[1..];
        Assert.Equal(DataRecoveryKey.ParseStatus.FailedChecksum, DataRecoveryKey.TryParse(mistyped, out _));
    }
}
