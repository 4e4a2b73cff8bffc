using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia;

/// <summary>
/// The host start: builds the local web app on loopback, with the data folder, services, gates and
/// routes the rest of the code expects, and opens the browser when BrowserLaunchPolicy says so.
/// </summary>
public partial class Program
{
    public static void Main(string[] args)
    {
        // A confined PDF worker hop (GPM_PDF_SANDBOX_POLICY) becomes its target here, before anything else runs.
        LinuxSandboxLauncher.ExecIfRequested();
        BuildApp(args).Run();
    }

    public static WebApplication BuildApp(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        UsCulture.ApplyAsProcessDefault();
        // QuestPDF asks the host to declare its licence once, before any document is generated.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        var builder = WebApplication.CreateBuilder(args);
        configure?.Invoke(builder);
        var config = builder.Configuration;
        if (string.IsNullOrWhiteSpace(config["DataFolder"]))
        {
            config["DataFolder"] = DataFolderLocator.DefaultInstalled(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                OperatingSystem.IsWindows(),
                !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(BrowserLaunchPolicy.ShellEnvironmentVariable)));
        }
        Directory.CreateDirectory(config["DataFolder"]!);
        HouseholdDataLocations.Register(config["DataFolder"]!);

        int port = StartupPort(config);
        if (string.IsNullOrWhiteSpace(config["urls"]))
            builder.WebHost.UseUrls(LocalEndpoint.LoopbackUrl(port));

        var services = builder.Services;
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<InvoicePdfService>();
        services.AddSingleton<ClientStatementPdfService>();
        services.AddSingleton<SurvivorSheetPdfService>();
        services.AddSingleton<PdfStatementReader>();
        services.AddSingleton<PdfRendererWorkerClient>();
        services.AddSingleton<StatementTransactionExportService>();
        services.AddSingleton(RecoveryKeyFeature.AsShipped);
        services.AddSingleton<FeatureCatalogService>();
        services.AddSingleton(MobileSyncOptions.FromConfiguration(config));
        services.AddSingleton<MobileSyncFeatureGate>();
        services.AddSingleton<MobileSyncMutationGate>();
        services.AddSingleton(sp => new RelayClient(new HttpClient(), sp.GetRequiredService<MobileSyncOptions>().RelayBaseUrl));
        // Mobile sync trust state lives in the home data folder (the configured DataFolder), never the explore folder.
        string homeDataFolder = config["DataFolder"]!;
        services.AddSingleton<MobilePairingService>();
        services.AddSingleton<MobilePairingQrCodeService>();
        services.AddSingleton<RecoveryKitService>();
        services.AddSingleton(_ => new MobilePairedDeviceRegistry(homeDataFolder));
        services.AddSingleton(_ => new MobileRelayOriginAuthorityStore(homeDataFolder));
        services.AddSingleton(_ => RecoveryAppSource.Detect());
        services.AddSingleton<MobilePairingSessionStore>();
        services.AddSingleton(_ => new MobileRevocationCommitJournal(homeDataFolder));
        services.AddSingleton(_ => new MobileSnapshotStatusTracker(homeDataFolder));
        services.AddSingleton(sp => new MobileSyncLocalTrustResetService(
            homeDataFolder, sp.GetRequiredService<MobileSyncMutationGate>(), sp.GetRequiredService<MobilePairingSessionStore>()));

        services.AddRazorPages(o => o.RootDirectory = "/src/Pages");

        var app = builder.Build();
        app.UseExceptionHandler("/Error");
        app.UseStaticFiles();
        app.UseRouting();
        app.MapRazorPages();

        app.Lifetime.ApplicationStarted.Register(() => OpenBrowserIfAsked(app, args, port));
        return app;
    }

    /// <summary>The preferred port: ASPNETCORE_URLS when given, else the default.</summary>
    private static int StartupPort(IConfiguration config)
        => LocalEndpoint.StartupPortFromUrls(config["urls"] ?? "");

    private static void OpenBrowserIfAsked(WebApplication app, string[] args, int port)
    {
        if (!BrowserLaunchPolicy.ShouldAutoOpenBrowser(app.Environment.EnvironmentName, args,
                Environment.GetEnvironmentVariable, OperatingSystem.IsLinux()))
            return;
        string url = LocalEndpoint.LoopbackUrl(port) + BrowserLaunchPolicy.GetOpenPath(args);
        try
        {
            System.Diagnostics.Process.Start(OperatingSystem.IsWindows()
                ? new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }
                : new System.Diagnostics.ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url));
        }
        catch (Exception ex)
        {
            app.Logger.LogWarning(ex, "Could not open the browser at {Url}", url);
        }
    }
}
