/*
 * Resolves the household services from a fresh app host in each test and drives them end to end
 * against that host's data folder. The tests cover the activation redirect, a backup and restore
 * round trip, an invoice taken through payment to a PDF that PdfPig can open, and the app lock's
 * password check.
 */
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

/// <summary>The household services' jobs, through the running app's own container over the test's data folder.</summary>
public class HouseholdJobsTests
{
    [Fact]
    public async Task AnUnactivatedVisitIsSentToActivate()
    {
        using var app = new AppFactory();
        // A client that does not follow redirects lets the test check the 302 and its Location.
        var response = await app.NoRedirectClient().GetAsync("/");
        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Activate", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public void ABackupIsWrittenAndRestored()
    {
        using var app = new AppFactory();
        var backup = app.Services.GetRequiredService<BackupService>();
        var data = app.Services.GetRequiredService<DataService>();
        // A file in the data folder whose text shows which state was restored.
        var notes = Path.Combine(data.DataFolder, "household-notes.txt");
        File.WriteAllText(notes, "before");

        var made = backup.CreateBackup();
        // Changed after the backup, so the restore's effect shows in the file's text.
        File.WriteAllText(notes, "after");
        var restored = backup.RestoreFromBackup(made.FileName);

        Assert.Equal("before", File.ReadAllText(notes));
        Assert.True(restored.FilesRestored > 0);
        // Restoring first saves the current state under a name starting pre-restore-.
        Assert.StartsWith("pre-restore-", restored.SafetyBackupFileName);
        Assert.Contains(backup.ListBackups(), b => b.FileName == made.FileName);
    }

    [Fact]
    public void AnInvoiceIsCreatedPaidAndRenderedToAPdfThatOpens()
    {
        using var app = new AppFactory();
        var invoices = app.Services.GetRequiredService<InvoiceService>();
        var invoice = invoices.SaveInvoice(new Invoice
        {
            ClientName = "Acme Repairs",
            Status = "Sent",
            Lines = [new InvoiceLine { Name = "Bookkeeping", Quantity = 2, Rate = 150m }],
        });

        // 300 equals the single line's 2 × 150, and the invoice then reads as Paid.
        Assert.True(invoices.RecordPayment(invoice.Id, 300m, DateTime.Today, "check 1042"));
        var paid = invoices.GetInvoice(invoice.Id)!;
        Assert.Equal("Paid", paid.Status);

        var pdf = app.Services.GetRequiredService<InvoicePdfService>().Render(paid, invoices.GetProfile());
        // Opening the bytes with PdfPig shows they parse, and the client name must appear in the
        // text of some page.
        using var document = PdfDocument.Open(pdf);
        Assert.Contains("Acme Repairs", string.Concat(document.GetPages().Select(p => p.Text)));
    }

    [Fact]
    public void TheAppLockTakesItsPasswordAndRefusesAWrongOne()
    {
        using var app = new AppFactory();
        var appLock = app.Services.GetRequiredService<LockService>();
        appLock.SetPassword("correct horse");

        Assert.Equal(LockService.UnlockOutcome.WrongPassword, appLock.Unlock("wrong horse").Outcome);
        Assert.Equal(LockService.UnlockOutcome.Success, appLock.Unlock("correct horse").Outcome);
    }
}
