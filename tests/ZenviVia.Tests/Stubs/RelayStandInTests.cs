/*
 * Runs the app against the StubServer's HTTPS origin from the shared collection fixture and checks
 * that a snapshot uploaded with the licence bearer comes back, with id, generation and bytes
 * intact, to a phone reading with the device token from its registration.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Stubs;

[Collection(StandInCollection.Name)]
public class RelayStandInTests(StandIns stubs)
{
    [Fact]
    public async Task ASnapshotTheDesktopPushesIsReadBackByThePairedPhone()
    {
        using var app = new AppFactory().WithWebHostBuilder(b => b.UseSetting("MobileSync:RelayBaseUrl", stubs.Https));
        var relay = app.Services.GetRequiredService<RelayClient>();
        var phone = await relay.RegisterDeviceAsync("licence-bearer", "hh_test", "dev_phone");

        await relay.UploadSnapshotAsync("licence-bearer", "hh_test", new MobileRelaySnapshotUpload("snap_1", 3, [1, 2, 3]));
        var latest = await relay.GetLatestSnapshotAsync(phone.DeviceToken, "hh_test");

        Assert.Equal(("snap_1", 3L), (latest.SnapshotId, latest.Generation));
        Assert.Equal([1, 2, 3], latest.Blob);
    }
}
