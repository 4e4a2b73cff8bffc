/*
 * Drives /Backup over HTTP in explore mode. Each form is posted with the page's antiforgery token,
 * the redirect is followed, and the resulting page is read. Files in the data folder are changed
 * between backup and restore, so a restore shows up as the old text coming back. Clean Restore
 * needs the exact typed phrase. A passphrase-locked folder reports whether the passphrase typed
 * unlocked the restored data.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>/Backup from the running app, exploring the example household: back up now, restore it, and a restore that can't.</summary>
public class BackupPageTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// Redirects are not followed automatically, so Post can assert the 302 and fetch its Location
    /// itself.
    /// </summary>
    private readonly HttpClient _client = app.NoRedirectClient();

    /// <summary>
    /// The AppFactory is one fixture shared by the class's tests, so starting explore mode is
    /// guarded by CanStartExploring instead of being unconditional.
    /// </summary>
    private DataService Explore()
    {
        var data = app.Services.GetRequiredService<DataService>();
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(data.StartExploreInIsolatedFolder().Success);
        return data;
    }

    /// <summary>Posts a form of the page the way the browser does (with the page's antiforgery token) and opens where it sends the user.</summary>
    private async Task<string> Post(string handler, params (string, string)[] fields)
    {
        // The page is fetched before each post so the token posted is one the page has just
        // rendered.
        string page = await _client.GetStringAsync("/Backup");
        // The regex expects the hidden input's attributes in the order name, type, value. Any
        // other order finds no match and leaves the token empty.
        string token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var form = fields.Append(("__RequestVerificationToken", token)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2));
        var response = await _client.PostAsync("/Backup?handler=" + handler, new FormUrlEncodedContent(form));
        // Each handler posted here answers with a redirect, failures included, and the page it
        // redirects to carries the message.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await _client.GetStringAsync(response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task BackupNowIsListedAndRestoringItBringsTheDataBack()
    {
        var data = Explore();
        string page = await Post("BackupNow");
        Assert.Contains("Backup created", page);
        // Safety backups are filtered out, so the name used is that of a regular backup.
        string fileName = app.Services.GetRequiredService<BackupService>().ListBackups().First(b => !b.IsSafetyBackup).FileName;
        Assert.Contains(fileName, page);

        string accounts = Path.Combine(data.DataFolder, "accounts.csv");
        string before = File.ReadAllText(accounts);
        // Replacing accounts.csv with just a header makes the restore visible when the original
        // text returns.
        File.WriteAllText(accounts, "AccountId,AccountName\n");
        page = await Post("Restore", ("fileName", fileName));

        Assert.Contains("Restored.", page);
        Assert.Equal(before, File.ReadAllText(accounts));
    }

    [Fact]
    public async Task RestoringFromAMissingFileSaysItFailed()
    {
        Explore();
        // A backup file name that is not in the folder.
        string page = await Post("Restore", ("fileName", "brimemex-backup-20200101-000000.zip"));
        Assert.Contains("Restore failed", page);
    }

    [Fact]
    public async Task CleanRestoreNeedsItsTypedConfirmationThenMatchesTheBackup()
    {
        var data = Explore();
        await Post("BackupNow");
        string fileName = app.Services.GetRequiredService<BackupService>().ListBackups().First(b => !b.IsSafetyBackup).FileName;
        string goals = Path.Combine(data.DataFolder, "goals.csv");
        string before = File.ReadAllText(goals);
        File.WriteAllText(goals, "changed\n");

        // A confirmation other than the exact phrase is refused, and goals.csv keeps its changed
        // text.
        Assert.Contains("Type CLEAN RESTORE", await Post("CleanRestore", ("fileName", fileName), ("confirmation", "yes")));
        Assert.Equal("changed\n", File.ReadAllText(goals));
        Assert.Contains("Restored.", await Post("CleanRestore", ("fileName", fileName), ("confirmation", "CLEAN RESTORE")));
        Assert.Equal(before, File.ReadAllText(goals));
    }

    /// <summary>Behind the gate, over data locked with a passphrase: a Clean Restore of its backup, posted as rendered,
    /// says a wrong passphrase typed did not unlock the restored data, and that the backup's passphrase did.</summary>
    [Fact]
    public async Task CleanRestoreSaysWhetherTheTypedPassphraseUnlockedTheData()
    {
        // This test uses its own AppFactory rather than the shared fixture, so the passphrase
        // encryption stays out of the class's other tests.
        using var own = new AppFactory();
        Directory.CreateDirectory(own.DataFolder);
        File.WriteAllText(Path.Combine(own.DataFolder, "accounts.csv"), "AccountId,AccountName\n1,Joint Checking\n");
        own.Services.GetRequiredService<DataService>().EnableEncryption(usePassphrase: true, "a long household passphrase");
        var cookies = new Dictionary<string, string>();
        // The cookie dictionary carries the session across RunPage calls. BackupNow is posted with
        // the fields the page rendered.
        var (_, page, _) = await own.RunPage("/Backup", "", cookies);
        await own.RunPage("/Backup", "?handler=BackupNow", cookies, new FormUrlEncodedContent(RenderedForm.Fields(page, "handler=BackupNow")));

        async Task<string> CleanRestore(string passphrase)
        {
            // Each attempt reads the freshly rendered form, fills the passphrase and phrase, posts
            // it, and then fetches the page again to read the message.
            var form = RenderedForm.Fields((await own.RunPage("/Backup", "", cookies)).Body, "handler=CleanRestore");
            form["backupPassphrase"] = passphrase;
            form["confirmation"] = "CLEAN RESTORE";
            await own.RunPage("/Backup", "?handler=CleanRestore", cookies, new FormUrlEncodedContent(form));
            return (await own.RunPage("/Backup", "", cookies)).Body;
        }
        // The wrong passphrase is tried first. The backup's own passphrase then reports that the
        // restored data is unlocked.
        Assert.Contains("The passphrase you entered did not unlock the restored data", await CleanRestore("not the passphrase"));
        Assert.Contains("The restored data is unlocked with the passphrase you entered", await CleanRestore("a long household passphrase"));
    }
}
