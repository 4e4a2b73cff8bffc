// Start of the stand-ins for the outside servers ZenviVia calls (licence, billing, legal acceptance,
// prices, email notices, mobile sync relay, AI service). One loopback program: plain HTTP on one port and HTTPS
// (certificate made here at start, installed in the machine's trust store) on another.
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ZenviVia.Stubs;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Settings (command line or environment): HttpPort (default 5290), HttpsPort (5291), 0 = any free
    /// port; StubData (folder for the outbox and records, default /tmp/zenvivia-stubs); QuotesFile
    /// (default quotes.json beside the program); TrustDir (default /usr/local/share/ca-certificates).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        string dataFolder = config["StubData"] ?? Path.Combine(Path.GetTempPath(), "zenvivia-stubs");
        Directory.CreateDirectory(dataFolder);

        var certificate = LoopbackCertificate.Create();
        var trust = new TrustStoreInstall(config["TrustDir"] ?? "/usr/local/share/ca-certificates");
        trust.Install(certificate);

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, config.GetValue("HttpPort", 5290));
            k.Listen(IPAddress.Loopback, config.GetValue("HttpsPort", 5291), l => l.UseHttps(certificate));
        });

        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(trust.Remove);
        LicenseServerStub.Map(app);
        BillingStub.Map(app);
        LegalAcceptanceStub.Map(app, dataFolder);
        PriceStub.Map(app, config["QuotesFile"] ?? Path.Combine(AppContext.BaseDirectory, "quotes.json"));
        NotifyStub.Map(app, dataFolder);
        RelayStub.Map(app);
        AiStub.Map(app, config.GetValue("AiMonthlyCap", 500));
        app.Lifetime.ApplicationStarted.Register(() =>
            app.Logger.LogInformation("Stand-ins listening on {Urls}; data in {Folder}", string.Join(", ", app.Urls), dataFolder));
        return app;
    }

    /// <summary>The bound origins once started: (http://127.0.0.1:p, https://127.0.0.1:q).</summary>
    public static (string Http, string Https) Origins(WebApplication app)
    {
        var urls = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        return (urls.First(u => u.StartsWith("http://")), urls.First(u => u.StartsWith("https://")));
    }
}
