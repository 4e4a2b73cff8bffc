/*
 * Tests the export, encryption, data-health and vault jobs on a household of the test's own.
 * Taking your data, data health and the vault run on an AppFactory host: their page models come
 * from the app's services through ActivatorUtilities, and the vault is driven over HTTP because an
 * unactivated user may reach it. Encryption runs on a DataSecurityModel over a DataService built
 * on a fresh temp folder. The Post helper fetches a page, lifts its antiforgery token and posts
 * the given fields with it. For that to work, the client must keep the token's cookie between the
 * GET and the POST.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZenviVia.Pages;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The data-safety jobs of /TakeYourData, /DataSecurity, /DataHealth and /Vault on a household of the
/// test's own: through the running app where the activation gate lets an unactivated user in (taking
/// your data, the vault), else on the page model over DataService.
/// </summary>
public class DataSafetyJobsTests
{
    /// <summary>
    /// One header and one account row, ending in a newline. The same string is the input and the
    /// exact expected export, so the export must keep the file byte for byte.
    /// </summary>
    private const string AccountsCsv =
        "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n" +
        "1,Joint Checking,Bank,Liquid,Checking,Joint,4821,0.01%,2013-06-14,,false,\n";

    private static async Task<HttpResponseMessage> Post(HttpClient client, string page, string handler, params (string, string)[] fields)
    {
        string form = await client.GetStringAsync(page);
        // The pattern expects the attributes in the order name, type, value. If the markup orders
        // them differently, the match is empty and the post goes out with an empty token.
        string token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync($"{page}?handler={handler}", new FormUrlEncodedContent(
            fields.Append(("__RequestVerificationToken", token)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
    }

    [Fact]
    public void TakingYourDataDownloadsAZipThatHoldsTheHouseholdsData()
    {
        using var app = new AppFactory();
        // The CSV is written straight into the data folder, bypassing DataService's own writers.
        File.WriteAllText(Path.Combine(app.Services.GetRequiredService<DataService>().DataFolder, "accounts.csv"), AccountsCsv);

        // OnPostDownload is called on the model directly, so routing and the activation gate play
        // no part. Its dependencies come from the same container that owns the data folder.
        var download = Assert.IsType<Microsoft.AspNetCore.Mvc.FileContentResult>(
            ActivatorUtilities.CreateInstance<TakeYourDataModel>(app.Services).OnPostDownload());

        Assert.Equal("application/zip", download.ContentType);
        Assert.StartsWith("brimemex-all-data-", download.FileDownloadName);
        using var zip = new ZipArchive(new MemoryStream(download.FileContents));
        // The entry path is fixed inside the zip. If the entry is missing, GetEntry returns null
        // and the test fails at Open.
        using var accounts = new StreamReader(zip.GetEntry("csv/flat-files/accounts.csv")!.Open());
        Assert.Equal(AccountsCsv, accounts.ReadToEnd());
    }

    [Fact]
    public void EncryptionTurnedOnFromDataSecurityEncryptsTheDataFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvivia-security-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "accounts.csv"), AccountsCsv);
        var data = new DataService(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["DataFolder"] = folder }).Build());

        var page = new DataSecurityModel(data, NullLogger<DataSecurityModel>.Instance);
        // "short" is 5 characters, below the minimum of 8.
        page.OnPostEnablePassphrase("short", "short");
        Assert.Equal("Choose a passphrase of at least 8 characters.", page.Error);
        page.OnPostEnablePassphrase("a long household passphrase", "another passphrase");
        Assert.Equal("The two passphrases don't match.", page.Error);
        // Neither refused attempt turned encryption on.
        Assert.False(data.EncryptionEnabled);

        // A fresh model is used so the previous Error does not linger into the successful post.
        page = new DataSecurityModel(data, NullLogger<DataSecurityModel>.Instance);
        page.OnPostEnablePassphrase("a long household passphrase", "a long household passphrase");

        Assert.Null(page.Error);
        Assert.StartsWith("Encryption receipt: ", page.Flash);
        Assert.Equal(DataService.EncMode.Passphrase, data.EncryptionModeValue);
        Assert.True(File.Exists(Path.Combine(folder, "data-encryption.json")));
        // The raw bytes on disk no longer hold the plaintext account name.
        Assert.DoesNotContain("Joint Checking", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, "accounts.csv"))));
        // Reading through DataService still decrypts and returns the account.
        Assert.Equal("Joint Checking", Assert.Single(data.LoadAccounts()).AccountName);
    }

    [Fact]
    public void DataHealthCountsTheHouseholdsAccountsAndTransactions()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        int checking = data.CreateAccount("Joint Checking", "Liquid", "Checking", "Bank", "", "", "");
        data.CreateAccount("Rewards Card", "Credit Card", "", "Card Bank", "", "", "");
        data.AppendLedgerTransactions([
            new LedgerTransaction { Date = new DateTime(2026, 3, 2), AccountId = checking, Amount = -42.17m, Payee = "Corner Grocery" },
            new LedgerTransaction { Date = new DateTime(2026, 3, 5), AccountId = checking, Amount = 1_500m, Payee = "Payroll" },
            new LedgerTransaction { Date = new DateTime(2026, 3, 9), AccountId = checking, Amount = -60m, Payee = "Power Co" },
        ]);

        var page = ActivatorUtilities.CreateInstance<DataHealthModel>(app.Services);
        page.OnGet();

        // The counts cover the whole household: both accounts, and all three transactions even
        // though they sit on one account.
        Assert.Equal((2, 3), (page.Report.AccountCount, page.Report.TransactionCount));
    }

    [Fact]
    public async Task TheVaultShowsWhetherItIsSealedAndOpensOnlyWithItsPassphraseAndKitCode()
    {
        // Unactivated, /Vault is the survivor's way in: reading it and unlocking it pass the gate.
        using var app = new AppFactory();
        // The client does not follow redirects, so the successful unlock below shows its 302 as
        // Redirect.
        var client = app.NoRedirectClient();
        Assert.Contains("does not contain a sealed household vault", await client.GetStringAsync("/Vault"));

        var vault = app.Services.GetRequiredService<VaultService>();
        // Create returns the kit code needed alongside the passphrase. Relock seals the vault
        // again so the page shows its sealed state.
        string kitCode = vault.Create("family passphrase");
        vault.Relock();
        Assert.Contains("The vault is sealed. Enter the two items from the Survivor Sheet", await client.GetStringAsync("/Vault"));

        // The right kit code with the wrong passphrase leaves the vault locked. The response
        // itself is not checked.
        await Post(client, "/Vault", "Unlock", ("passphrase", "wrong passphrase"), ("kitCode", kitCode));
        Assert.False(vault.IsUnlocked);
        var unlocked = await Post(client, "/Vault", "Unlock", ("passphrase", "family passphrase"), ("kitCode", kitCode));
        Assert.Equal(HttpStatusCode.Redirect, unlocked.StatusCode);
        Assert.True(vault.IsUnlocked);
        Assert.Contains("Unlocked on this device for a short while", await client.GetStringAsync("/Vault"));
    }
}
