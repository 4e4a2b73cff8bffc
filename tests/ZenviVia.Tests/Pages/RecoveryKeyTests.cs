using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>
/// The recovery key of /RecoveryKey and the encryption of /DataSecurity. Behind the activation gate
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
}
