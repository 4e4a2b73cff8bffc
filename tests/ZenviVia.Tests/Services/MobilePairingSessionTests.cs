/*
 * Drives a pairing session store with a controllable clock: at exactly ten minutes the session is
 * still returned and listed, and one second later it is gone and marked Burned.
 */
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class MobilePairingSessionTests
{
    [Fact]
    public void PairingSessionStaysOpenTenMinutesThenBurns()
    {
        var now = DateTimeOffset.Parse("2026-12-13T12:00:00Z");
        var store = new MobilePairingSessionStore(() => now);
        var session = new MobilePairingSession("p1", "hh_1", "dev_1", "Phone", "token", "https://relay.example", now,
            new MobilePairingService().CreateDesktopOffer(), new byte[65], new byte[65], new MobileVaultKeyRecord("vk_a", 1, new byte[32]), "{}", "data:");
        store.Save(session);

        // The store reads the captured now variable through its clock delegate, so moving now ages
        // the session without waiting.
        now = now.AddMinutes(10);
        Assert.Same(session, store.Get("p1"));
        Assert.Single(store.ActiveViews("hh_1"));
        Assert.Throws<InvalidOperationException>(() => store.ClaimSasConfirmation("p1"));

        now = now.AddSeconds(1);
        Assert.Null(store.Get("p1"));
        Assert.Equal(MobilePairingStage.Burned, session.Stage);
    }
}
