using ZenviVia.Core;

namespace ZenviVia.Tests.Core;

public class SecretServiceTests
{
    /// <summary>
    /// CI runs this inside a D-Bus session with gnome-keyring (.ci/run sets ZENVIVIA_REQUIRE_SECRET_SERVICE).
    /// Without a Secret Service the store must prove it absent and pass data through, the code's own fallback.
    /// </summary>
    [Fact]
    public void DataKeyIsStoredInAndReadBackFromTheSecretService()
    {
        var dek = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var store = new LinuxSecretStore(DBusSecretServiceConnection.Open, TimeProvider.System, Thread.Sleep);
        if (!store.IsAvailable)
        {
            Assert.Null(Environment.GetEnvironmentVariable("ZENVIVIA_REQUIRE_SECRET_SERVICE"));
            Assert.Equal(dek, store.ProtectOrPassThrough(dek));
            return;
        }
        var wrapped = store.Protect(dek);
        Assert.NotEqual(dek, wrapped);
        // A second store has no cached key: it must read the master key back from the keyring.
        var reader = new LinuxSecretStore(DBusSecretServiceConnection.Open, TimeProvider.System, Thread.Sleep);
        Assert.Equal(dek, reader.Unprotect(wrapped));
    }
}
