/*
 * Exercises /UnlockData on a data folder encrypted with a passphrase before the app reads it.
 * LockedApp writes one account row, then a separate DataService over the same folder enables
 * passphrase encryption, so the app's own DataService starts locked. Post loads the page for its
 * antiforgery token and posts to the default handler when no handler is named, or to the named
 * one. The tests then check the redirect, the lock state and where accounts.csv sits on disk.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>/UnlockData over a data folder sealed with a passphrase before the app starts: the
/// running app finds it locked and the page opens it, or sets it aside.</summary>
public class UnlockDataTests
{
    private const string Passphrase = "a long household passphrase";

    /// <summary>
    /// The row is written before encryption is enabled so there is a real file to seal.
    /// </summary>
    private static AppFactory LockedApp()
    {
        var app = new AppFactory();
        Directory.CreateDirectory(app.DataFolder);
        File.WriteAllText(Path.Combine(app.DataFolder, "accounts.csv"),
            "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,Joint Checking,Bank,Liquid,Checking,Joint,4821,0.01%,2013-06-14,,false,\n");
        // This DataService is built from an in-memory configuration whose only key is DataFolder,
        // and it is discarded once encryption is on.
        new DataService(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["DataFolder"] = app.DataFolder }).Build())
            .EnableEncryption(usePassphrase: true, Passphrase);
        return app;
    }

    private static async Task<HttpResponseMessage> Post(HttpClient client, string handler, params (string, string)[] fields)
    {
        string page = await client.GetStringAsync("/UnlockData");
        string token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // An empty handler posts to /UnlockData itself, the page's default post.
        return await client.PostAsync("/UnlockData" + (handler == "" ? "" : "?handler=" + handler), new FormUrlEncodedContent(
            fields.Append(("__RequestVerificationToken", token)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
    }

    [Fact]
    public async Task TheRightPassphraseUnlocksAndAWrongOneIsRefused()
    {
        using var app = LockedApp();
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.EncryptionLocked);
        var client = app.NoRedirectClient();
        Assert.Contains("<dt>Requires Passphrase</dt><dd>True</dd>", await client.GetStringAsync("/UnlockData"));

        var wrong = await Post(client, "", ("passphrase", "not the passphrase"));
        // A wrong passphrase re-renders the page with 200 OK instead of redirecting, and the data
        // stays locked.
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("That passphrase didn", await wrong.Content.ReadAsStringAsync());
        Assert.True(data.EncryptionLocked);

        var right = await Post(client, "", ("passphrase", Passphrase));
        // The right passphrase redirects home, and the DataService instance the app holds is now
        // unlocked.
        Assert.Equal("/", right.Headers.Location?.OriginalString);
        Assert.False(data.EncryptionLocked);
    }

    [Fact]
    public async Task LockedDataIsSetAsideOnlyWithTheTypedAcknowledgment()
    {
        using var app = LockedApp();
        var data = app.Services.GetRequiredService<DataService>();
        var client = app.NoRedirectClient();

        // Lower-case "set aside" is refused, so the acknowledgment must match exactly, and
        // accounts.csv is left in place.
        var refused = await Post(client, "SetAside", ("acknowledgment", "set aside"));
        Assert.Contains("Nothing was moved. Type SET ASIDE to confirm.", await refused.Content.ReadAsStringAsync());
        Assert.True(File.Exists(Path.Combine(app.DataFolder, "accounts.csv")));

        var setAside = await Post(client, "SetAside", ("acknowledgment", "SET ASIDE"));
        // The folder named in the query begins with encrypted-set-aside- followed by a varying
        // part, hence StartsWith.
        Assert.StartsWith("/DataSecurity?setAside=encrypted-set-aside-", setAside.Headers.Location?.OriginalString);
        // With accounts.csv moved out of the data folder, nothing is left locked.
        Assert.False(data.EncryptionLocked);
        Assert.False(File.Exists(Path.Combine(app.DataFolder, "accounts.csv")));
        var folder = Assert.Single(data.ListSetAsideData());
        Assert.True(folder.HoldsEncryptionInformation);
        Assert.True(File.Exists(Path.Combine(folder.FullPath, "accounts.csv")));
    }

    /// <summary>Data set aside from /UnlockData is reopened from its Set Aside Folders row on /DataSecurity, its box
    /// ticked: the sealed data is back in the data folder, to be unlocked, and the folder is no longer listed.</summary>
    [Fact]
    public async Task SetAsideDataReopenedFromItsRowIsBack()
    {
        using var app = LockedApp();
        var data = app.Services.GetRequiredService<DataService>();
        await Post(app.NoRedirectClient(), "SetAside", ("acknowledgment", "SET ASIDE"));
        string folder = Assert.Single(data.ListSetAsideData()).Name;
        var cookies = new Dictionary<string, string>();

        // The Reopen form is taken from the Set Aside Folders row of /DataSecurity, run with the
        // same cookie jar that is used for its post.
        var reopen = RenderedForm.Fields((await app.RunPage("/DataSecurity", cookies: cookies)).Body, "handler=Reopen\"");
        reopen["confirmReopen"] = "true";
        var (_, _, location) = await app.RunPage("/DataSecurity", "?handler=Reopen", cookies, new FormUrlEncodedContent(reopen));

        // Reopening sends the user to /UnlockData, because the restored files are still sealed and
        // the data is locked again.
        Assert.Equal("/UnlockData", location);
        Assert.True(data.EncryptionLocked);
        Assert.True(File.Exists(Path.Combine(app.DataFolder, "accounts.csv")));
        Assert.DoesNotContain(data.ListSetAsideData(), f => f.Name == folder);
    }
}
