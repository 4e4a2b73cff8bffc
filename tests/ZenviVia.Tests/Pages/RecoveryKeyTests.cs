using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The recovery key of /RecoveryKey, the encryption of /DataSecurity and /RestoreLockedData's restore over data this computer can't open. Behind the activation gate
/// their handlers send an exploring user to /Activate; past it they do what these services do.
/// </summary>
public class RecoveryKeyTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>This computer's key store, kept in memory; a refusing one can't give the data key back.</summary>
    private sealed class KeyStore(bool refusing) : IDataKeyProtector
    {
        public bool IsAvailable => true;
        public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] ciphertext) =>
            refusing ? throw new System.Security.Cryptography.CryptographicException("refused") : Protect(ciphertext);
    }

    private WebApplicationFactory<Program> WithKeyStore(bool refusing) =>
        app.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IDataKeyProtector>(new KeyStore(refusing))));

    [Fact]
    public async Task BehindTheGateEncryptionWaitsAndARecoveryKeyIsMadeOnlyOnThisComputer()
    {
        using var exploring = new AppFactory();
        Assert.True(exploring.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
        var client = exploring.NoRedirectClient();
        async Task<HttpResponseMessage> Post(string page, string handler)
        {
            string form = await client.GetStringAsync(page);
            string token = System.Text.RegularExpressions.Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            return await client.PostAsync($"{page}?handler={handler}", new FormUrlEncodedContent(
                [new("__RequestVerificationToken", token), new("passphrase", "a long passphrase"), new("confirm", "a long passphrase")]));
        }

        Assert.Equal("/Activate?boundary=data-encryption", (await Post("/DataSecurity", "EnablePassphrase")).Headers.Location?.OriginalString);
        Assert.False(exploring.Services.GetRequiredService<DataService>().EncryptionEnabled);
        // The test client is no loopback browser on this computer, so the page makes no key for it.
        Assert.Contains("<dt>Not On This Computer</dt><dd>True</dd>", await (await Post("/RecoveryKey", "Create")).Content.ReadAsStringAsync());
        Assert.Null(exploring.Services.GetRequiredService<RecoveryKeySetupService>().Current(exploring.Services.GetRequiredService<DataService>()));
    }

    [Fact]
    public void ARecoveryKeySetUpUnlocksDataThisComputerCanNoLongerOpenAndAWrongOneIsRefused()
    {
        Directory.CreateDirectory(app.DataFolder);
        File.WriteAllText(Path.Combine(app.DataFolder, "accounts.csv"),
            "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,Joint Checking,Bank,Liquid,Checking,Joint,4821,0.01%,2013-06-14,,false,\n");
        string key;
        using (var here = WithKeyStore(refusing: false))
        {
            var data = here.Services.GetRequiredService<DataService>();
            data.EnableEncryption(usePassphrase: false);
            Assert.Equal(DataService.EncMode.Os, data.EncryptionModeValue);
            var setup = new RecoveryKeySetupService();
            Assert.Equal(RecoveryKeySetupService.CreateOutcome.Created, setup.Create(data));
            var pending = setup.Current(data)!;
            key = setup.TakeSheetText(data)!;
            var groups = key.Split('-');
            Assert.Equal(RecoveryKeySetupService.ConfirmOutcome.Saved,
                setup.Confirm(data, groups[pending.FirstGroup - 1], groups[pending.SecondGroup - 1]));
        }

        using var elsewhere = WithKeyStore(refusing: true);
        var locked = elsewhere.Services.GetRequiredService<DataService>();
        Assert.True(locked.EncryptionLocked);
        string wrong = DataRecoveryKey.Format(DataRecoveryKey.Generate());
        Assert.Equal(RecoveryUnlockOutcome.DifferentDataFolder, locked.UnlockWithRecoveryKey(wrong).Outcome);
        Assert.Equal(RecoveryUnlockOutcome.NotACorrectKey, locked.UnlockWithRecoveryKey("").Outcome);
        // This computer's key store still refuses, so the data opens for this session only.
        Assert.Equal(RecoveryUnlockOutcome.OpenedButKeyNotRemembered, locked.UnlockWithRecoveryKey(key).Outcome);
        Assert.False(locked.EncryptionLocked);
    }

    /// <summary>Data this computer's key store refuses, with a backup sealed with a passphrase from before: that
    /// backup restored on /RestoreLockedData, the form posted as rendered with the backup picked, RESTORE and its
    /// passphrase typed, leaves the data unlocked and readable; with a wrong passphrase it says the data is still to
    /// be unlocked, and it stays locked.</summary>
    [Fact]
    public async Task APassphraseBackupRestoredOverLockedDataIsUnlockedOnlyWithItsPassphrase()
    {
        foreach (var (typed, unlocked) in new[] { ("not the passphrase", false), ("a long backup passphrase", true) })
        {
            using var locked = new AppFactory { TestServices = s => s.AddSingleton<IDataKeyProtector>(new KeyStore(refusing: true)) };
            Directory.CreateDirectory(locked.DataFolder);
            File.WriteAllText(Path.Combine(locked.DataFolder, "accounts.csv"),
                "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,Joint Checking,Bank,Liquid,Checking,Joint,4821,0.01%,2013-06-14,,false,\n");
            var before = new DataService(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string?> { ["DataFolder"] = locked.DataFolder }).Build(), NullLogger<DataService>.Instance, new KeyStore(refusing: false));
            before.EnableEncryption(usePassphrase: true, "a long backup passphrase");
            string fileName = new BackupService(before, NullLogger<BackupService>.Instance, new MobileSyncMutationGate()).CreateBackup().FileName;
            before.DisableEncryption();
            before.EnableEncryption(usePassphrase: false);

            var data = locked.Services.GetRequiredService<DataService>();
            Assert.True(data.EncryptionLocked);
            var cookies = new Dictionary<string, string>();
            var form = RenderedForm.Fields((await locked.RunPage("/RestoreLockedData", cookies: cookies)).Body, "handler=Restore");
            (form["fileName"], form["confirmation"], form["backupPassphrase"]) = (fileName, "RESTORE", typed);
            string done = (await locked.RunPage("/RestoreLockedData", "?handler=Restore", cookies, new FormUrlEncodedContent(form))).Body;

            Assert.Contains(unlocked ? "The restored data is unlocked with the passphrase you entered" : "Unlock the restored data with that backup&#x27;s passphrase", done);
            Assert.Equal(!unlocked, data.EncryptionLocked);
            if (unlocked) Assert.Equal("Joint Checking", Assert.Single(data.LoadAccounts()).AccountName);
        }
    }
}
