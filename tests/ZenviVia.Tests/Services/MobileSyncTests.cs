/*
 * Exercises mobile sync against in-memory fakes: a key store, a vault key store, a fixed
 * activation context and an HTTP handler playing the relay. Desktop wires a real
 * MobileSyncWorkflow over them and a temp folder, and a simulated phone answers each pairing by
 * writing its reveal straight into the relay's store. Tests cover SAS confirmation, revocation
 * with key rotation, the page forms, device wrap crypto, relay origin pinning and the pairing
 * code.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class MobileSyncTests
{
    /// <summary>
    /// Keeps one P-256 key pair per household and role, so the wrap service and revocation signer,
    /// which share one instance in Desktop, see the same keys.
    /// </summary>
    private sealed class MemoryKeyStore : IMobileSyncKeyStore
    {
        private readonly Dictionary<(string, MobileSyncKeyRole), MobileP256KeyMaterial> _keys = [];

        public MobileP256KeyMaterial GetOrCreate(string householdId, MobileSyncKeyRole role)
        {
            // Only the first request for a pair creates a key; its private half is kept as PKCS#8
            // bytes and the ECDsa object is disposed after export.
            if (_keys.TryGetValue((householdId, role), out var existing)) return existing;
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return _keys[(householdId, role)] = new(role, key.ExportPkcs8PrivateKey(), MobileCryptoBytes.ExportP256PublicKey(key));
        }
    }

    /// <summary>
    /// Save overwrites the record for a household, and Load returns null for an unknown one; the
    /// revocation test reads it to check the rotated epoch.
    /// </summary>
    private sealed class MemoryVaultKeyStore : IMobileVaultKeyStore
    {
        private readonly Dictionary<string, MobileVaultKeyRecord> _keys = [];
        public MobileVaultKeyRecord? Load(string householdId) => _keys.GetValueOrDefault(householdId);
        public void Save(string householdId, MobileVaultKeyRecord record) => _keys[householdId] = record;
    }

    private sealed class Activation : IMobileSyncActivationContext
    {
        /// <summary>
        /// Returns the same snapshot on every call, ignoring mutationGateAlreadyHeld; its hh_1 is
        /// the household in every relay path asserted below.
        /// </summary>
        public MobileSyncActivationSnapshot CaptureMobileSyncActivation(bool mutationGateAlreadyHeld = false) => new("gp_live_test", "hh_1");
    }

    /// <summary>The relay routes as RelayClient calls them: PUT/POST store the body, GET answers it or 404, register mints a token.</summary>
    private sealed class MemoryRelay : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by path alone, so a write and a later GET to one path meet; tests also write
        /// reveals into it directly and check which paths were written.
        /// </summary>
        public readonly Dictionary<string, string> Store = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/register", StringComparison.Ordinal))
            {
                // For a path shaped like the device paths below, such as
                // /api/sync/v1/household/hh_1/device/dev_1/register, the leading slash makes
                // segment 0 empty, so segment 5 is hh_1, segment 7 is dev_1 and the token is
                // token_dev_1.
                var parts = path.Split('/');
                return Json(JsonSerializer.Serialize(new MobileRelayDeviceRegistration(parts[5], parts[7], "token_" + parts[7])));
            }
            if (request.Method == HttpMethod.Get)
                return Store.TryGetValue(path, out var body) ? Json(body) : new HttpResponseMessage(HttpStatusCode.NotFound);
            // Any other method stores its body, empty when there is none, replacing earlier
            // content, and answers 204.
            Store[path] = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }

        private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    /// <summary>A desktop workflow over files in a temp folder, an in-memory relay, and a phone side that reveals through it.</summary>
    private sealed class Desktop
    {
        public readonly MemoryRelay Relay = new();
        /// <summary>
        /// Sessions and VaultKeys are the same instances the workflow uses, so tests can read the
        /// SAS and rotation epoch directly.
        /// </summary>
        public readonly MobilePairingSessionStore Sessions = new();
        public readonly MemoryVaultKeyStore VaultKeys = new();
        public readonly MobileRevocationCommitJournal Journal;
        public readonly MobileSyncWorkflow Workflow;

        public Desktop()
        {
            // A fresh temp folder per Desktop keeps each test's registry, origin, journal and
            // snapshot files apart.
            var folder = Directory.CreateTempSubdirectory("mob-pair").FullName;
            var keys = new MemoryKeyStore();
            var gate = new MobileSyncMutationGate();
            Journal = new MobileRevocationCommitJournal(folder);
            // The RelayClient's HttpClient sends every call into Relay rather than the network.
            Workflow = new MobileSyncWorkflow(new MobileSyncFeatureGate(new MobileSyncOptions { Enabled = true, RelayBaseUrl = "https://relay.test" }),
                new Activation(), keys, new MobileVaultKeyService(VaultKeys), new DeviceWrapService(keys), new RecoveryKitService(),
                new MobilePairingService(), new MobilePairingQrCodeService(), Sessions, new MobilePairedDeviceRegistry(folder),
                new MobileRelayOriginAuthorityStore(folder), Journal, new RelayClient(new HttpClient(Relay), "https://relay.test"),
                new MobileDeviceRevocationSigner(keys), gate, new MobileSnapshotStatusTracker(folder), new MobileSyncLocalTrustResetService(folder, gate, Sessions));
        }

        /// <summary>Opens a pairing and has the phone reveal its key; returns the code the phone shows.</summary>
        public async Task<(string PairingId, string Sas)> PhoneRevealsAsync()
        {
            var view = await Workflow.StartPairingAsync("Phone");
            using var phone = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            // The phone's answer is faked as a reveal with a fresh P-256 public key and 16 random
            // bytes at this pairing's reveal path, which the following poll reads.
            Relay.Store[$"/api/sync/v1/household/hh_1/pairing/{view.PairingId}/reveal"] = JsonSerializer.Serialize(
                new MobileRelayPairingReveal(view.PairingId, view.DeviceId, MobileCryptoBytes.ExportP256PublicKey(phone), RandomNumberGenerator.GetBytes(16)));
            Assert.True((await Workflow.PollPairingRevealAsync(view.PairingId))!.SasReady);
            // After SasReady, the code is read from the stored session's PairingResult.
            return (view.PairingId, Sessions.Get(view.PairingId)!.PairingResult!.SasDecimal);
        }

        public async Task PairAsync()
        {
            var (pairingId, sas) = await PhoneRevealsAsync();
            Assert.True((await Workflow.ConfirmSasAsync(pairingId, sas)).Paired);
        }
    }

    [Fact]
    public async Task PhoneIsLinkedOnlyWhenTheTypedCodeMatches()
    {
        // DataProtector runs in its no-backend mode for the using scope.
        using var plain = DataProtector.SimulateNoBackendForTests();
        var desktop = new Desktop();

        var wrong = await desktop.PhoneRevealsAsync();
        // The wrong code is 111111 when the real SAS is 000000, else 000000; the session must come
        // back Burned and no device be listed.
        Assert.True((await desktop.Workflow.ConfirmSasAsync(wrong.PairingId, wrong.Sas == "000000" ? "111111" : "000000")).Burned);
        Assert.Empty(desktop.Workflow.Devices);

        // A pairing with the right code must leave one device, not awaiting relay activation, with
        // its wrap stored on the relay.
        await desktop.PairAsync();
        var device = Assert.Single(desktop.Workflow.Devices);
        Assert.False(device.RelayActivationPending);
        Assert.Contains($"/api/sync/v1/household/hh_1/device/{device.DeviceId}/wrap", desktop.Relay.Store.Keys);
    }

    [Fact]
    public async Task RevokingAPhoneRotatesTheVaultKeyAndRewrapsTheOtherPhone()
    {
        using var plain = DataProtector.SimulateNoBackendForTests();
        var desktop = new Desktop();
        await desktop.PairAsync();
        await desktop.PairAsync();
        var (revoked, kept) = (desktop.Workflow.Devices[0], desktop.Workflow.Devices[1]);

        var result = await desktop.Workflow.RevokeDeviceAsync(revoked.DeviceId);

        // The deny must be confirmed, the vault key moves to epoch 2, the one kept phone is
        // rewrapped, the journal entry is cleared, and the revoked device stays listed as revoked.
        Assert.True(result.RelayDenyConfirmed);
        Assert.Equal((2, 1), (result.RotationEpoch, result.RewrappedDeviceCount));
        Assert.Equal(2, desktop.VaultKeys.Load("hh_1")!.RotationEpoch);
        Assert.Null(desktop.Journal.Load("hh_1"));
        Assert.True(desktop.Workflow.Devices.Single(d => d.DeviceId == revoked.DeviceId).IsRevoked);
        Assert.Equal(2, desktop.Workflow.Devices.Single(d => d.DeviceId == kept.DeviceId).RotationEpoch);
        Assert.Contains($"/api/sync/v1/household/hh_1/device/{revoked.DeviceId}/revoke", desktop.Relay.Store.Keys);
    }

    /// <summary>Behind the gate, on /MobileSync: a pairing started from its form is listed, and its Active Pairings
    /// row's Cancel Pairing form, posted as rendered, stops it.</summary>
    [Fact]
    public async Task APairingStartedAndCancelledFromTheMobileSyncPageIsGone()
    {
        using var plain = DataProtector.SimulateNoBackendForTests();
        // Mobile sync is enabled with the fixed activation context and a RelayClient over a fresh
        // MemoryRelay.
        using var app = new AppFactory { TestServices = s => s.AddSingleton(new MobileSyncOptions { Enabled = true, RelayBaseUrl = "https://relay.test" })
            .AddSingleton<IMobileSyncActivationContext>(new Activation()).AddSingleton(new RelayClient(new HttpClient(new MemoryRelay()), "https://relay.test")) };
        var workflow = app.Services.GetRequiredService<MobileSyncWorkflow>();
        var cookies = new Dictionary<string, string>();
        // Fields are scraped from the form whose markup contains handler=StartPairing and posted
        // back with the same cookie jar the page was fetched with.
        var start = RenderedForm.Fields((await app.RunPage("/MobileSync", cookies: cookies)).Body, "handler=StartPairing\"");
        await app.RunPage("/MobileSync", "?handler=StartPairing", cookies, new FormUrlEncodedContent(start));
        Assert.Single(workflow.ActivePairings);

        // The page is fetched again so the Cancel Pairing form of the now-listed pairing can be
        // scraped and posted the same way.
        var cancel = RenderedForm.Fields((await app.RunPage("/MobileSync", cookies: cookies)).Body, "handler=CancelPairing\"");
        await app.RunPage("/MobileSync", "?handler=CancelPairing", cookies, new FormUrlEncodedContent(cancel));

        Assert.Empty(workflow.ActivePairings);
        Assert.Contains("<dt>Flash</dt><dd>Pairing stopped.</dd>", (await app.RunPage("/MobileSync", cookies: cookies)).Body);
    }

    [Fact]
    public void DeviceWrapOpensForItsDeviceWithAValidSignature()
    {
        var deviceKey = RandomNumberGenerator.GetBytes(32);
        var vaultKey = RandomNumberGenerator.GetBytes(32);
        var context = new MobileDeviceWrapContext("hh_1", "dev_1", "vk_abc", 1);

        // The wrap must verify for the same household, device, key id and epoch, and unwrapping
        // must return the original vault key bytes.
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

        // A different device key must throw a CryptographicException or subclass, and changing
        // only the device id must fail verification.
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

        // With no origin pinned, false must throw; true pins it normalized (host lowercased,
        // trailing slash dropped, port 8443 kept). A new store over the folder then accepts it,
        // and another origin is refused even with true.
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

        // The code must be six decimal digits and the wrap key 32 bytes; the desktop's own public
        // key sent back as the phone's must throw.
        Assert.Matches("^[0-9]{6}$", result.SasDecimal);
        Assert.Equal(32, result.DeviceWrapKey.Length);
        Assert.Throws<CryptographicException>(() => pairing.CompleteDesktopPairing(
            offer, reveal with { PhonePublicKey = offer.DesktopPublicKey }, head, wrap, "hh_1", "dev_1", "token", "https://relay.example", "p1", "vk_abc", 1));
    }
}
