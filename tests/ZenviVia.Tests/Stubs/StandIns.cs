using Microsoft.AspNetCore.Builder;
using ZenviVia.Stubs;

namespace ZenviVia.Tests.Stubs;

/// <summary>The stand-in servers, started once in this process on free loopback ports.</summary>
public sealed class StandIns : IAsyncLifetime
{
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "zenvivia-stubs-" + Guid.NewGuid().ToString("N"));
    public string Http { get; private set; } = "";
    public string Https { get; private set; } = "";
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose free ports, so the origins are read only after StartAsync.
        _app = StubServer.Build(["--HttpPort=0", "--HttpsPort=0", "--StubData=" + DataFolder]);
        await _app.StartAsync();
        (Http, Https) = StubServer.Origins(_app);
    }

    public async Task DisposeAsync()
    {
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandIns>
{
    public const string Name = "stand-ins";
}
