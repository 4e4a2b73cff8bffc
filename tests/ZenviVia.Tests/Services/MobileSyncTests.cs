using System.Security.Cryptography;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class MobileSyncTests
{
    private sealed class MemoryKeyStore : IMobileSyncKeyStore
    {
        private readonly Dictionary<(string, MobileSyncKeyRole), MobileP256KeyMaterial> _keys = [];

        public MobileP256KeyMaterial GetOrCreate(string householdId, MobileSyncKeyRole role)
        {
            if (_keys.TryGetValue((householdId, role), out var existing)) return existing;
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return _keys[(householdId, role)] = new(role, key.ExportPkcs8PrivateKey(), MobileCryptoBytes.ExportP256PublicKey(key));
        }
    }

    [Fact]
    public void DeviceWrapOpensForItsDeviceWithAValidSignature()
    {
        var deviceKey = RandomNumberGenerator.GetBytes(32);
        var vaultKey = RandomNumberGenerator.GetBytes(32);
        var context = new MobileDeviceWrapContext("hh_1", "dev_1", "vk_abc", 1);

        var wrap = new DeviceWrapService(new MemoryKeyStore()).WrapVaultKey(deviceKey, context, vaultKey);

        Assert.True(DeviceWrapService.VerifySignature(context, wrap.WrappedVaultKey, wrap.Signature, wrap.SigningPublicKey));
        Assert.Equal(vaultKey, DeviceWrapService.UnwrapVaultKey(deviceKey, context, wrap.Nonce, wrap.WrappedVaultKey));
    }

    [Fact]
    public void DeviceWrapRefusesAnotherDevicesKeyAndContext()
    {
        var context = new MobileDeviceWrapContext("hh_1", "dev_1", "vk_abc", 1);
        var wrap = new DeviceWrapService(new MemoryKeyStore()).WrapVaultKey(RandomNumberGenerator.GetBytes(32), context, RandomNumberGenerator.GetBytes(32));
        var otherDevice = context with { DeviceId = "dev_2" };

        Assert.ThrowsAny<CryptographicException>(() =>
            DeviceWrapService.UnwrapVaultKey(RandomNumberGenerator.GetBytes(32), context, wrap.Nonce, wrap.WrappedVaultKey));
        Assert.False(DeviceWrapService.VerifySignature(otherDevice, wrap.WrappedVaultKey, wrap.Signature, wrap.SigningPublicKey));
    }

    [Fact]
    public void RelayOriginIsPinnedByTheFirstPairingAndAnotherRelayIsRefused()
    {
        using var plain = DataProtector.SimulateNoBackendForTests();
        var folder = Directory.CreateTempSubdirectory("mob-origin").FullName;
        var store = new MobileRelayOriginAuthorityStore(folder);

        Assert.Throws<InvalidOperationException>(() => store.RequireExact("hh_1", "https://relay.example", [], false));
        Assert.Equal("https://relay.example:8443", store.RequireExact("hh_1", "https://Relay.Example:8443/", [], true));
        Assert.Equal("https://relay.example:8443", new MobileRelayOriginAuthorityStore(folder).RequireExact("hh_1", "https://relay.example:8443", [], false));
        Assert.Throws<InvalidOperationException>(() => store.RequireExact("hh_1", "https://other-relay.example", [], true));
    }

    [Fact]
    public void PairingGivesASixDigitCodeAndRefusesAReplayedDesktopKey()
    {
        var pairing = new MobilePairingService();
        var offer = pairing.CreateDesktopOffer();
        using var phone = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var reveal = new MobilePairingPhoneReveal(MobileCryptoBytes.ExportP256PublicKey(phone), RandomNumberGenerator.GetBytes(16));
        byte[] head = new byte[65], wrap = new byte[65];

        var result = pairing.CompleteDesktopPairing(offer, reveal, head, wrap, "hh_1", "dev_1", "token", "https://relay.example", "p1", "vk_abc", 1);

        Assert.Matches("^[0-9]{6}$", result.SasDecimal);
        Assert.Equal(32, result.DeviceWrapKey.Length);
        Assert.Throws<CryptographicException>(() => pairing.CompleteDesktopPairing(
            offer, reveal with { PhonePublicKey = offer.DesktopPublicKey }, head, wrap, "hh_1", "dev_1", "token", "https://relay.example", "p1", "vk_abc", 1));
    }
}
