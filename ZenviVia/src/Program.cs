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

        var dataFolder = config["DataFolder"]!;
        int port = StartupPort(config, dataFolder);
        if (string.IsNullOrWhiteSpace(config["urls"]))
            builder.WebHost.UseUrls(LocalEndpoint.LoopbackUrl(port));
        var assetRoot = Environment.GetEnvironmentVariable("ZENVIVIA_ASSET_ROOT");
        if (!string.IsNullOrWhiteSpace(assetRoot))
            builder.Environment.WebRootPath = Path.Combine(DesktopAssetRoot.Normalize(assetRoot), "wwwroot");

        var services = builder.Services;
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<AppClock>();
        services.AddSingleton<DesktopNotifier>();
        services.AddSingleton<InvoicePdfService>();
        services.AddSingleton<ClientStatementPdfService>();
        services.AddSingleton<SurvivorSheetPdfService>();
        services.AddSingleton<PdfStatementReader>();
        services.AddSingleton<PdfRendererWorkerClient>();
        services.AddSingleton<StatementTransactionExportService>();
        services.AddSingleton(RecoveryKeyFeature.AsShipped);
        services.AddSingleton<FeatureCatalogService>();
        services.AddSingleton<FinancialInstitutionGuidanceRegistry>();
        services.AddSingleton<PrivateRefreshIntentCoordinator>();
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
        AddMobileServicesOnDataService(services, homeDataFolder);

        AddHouseholdServices(builder, dataFolder);

        services.AddRazorPages(o => o.RootDirectory = "/src/Pages");

        var app = builder.Build();
        PrepareHousehold(app);
        ShellParentWatchdog.Start(app.Lifetime);

        app.UseExceptionHandler("/Error");
        app.UseStaticFiles();
        app.UseRouting();
        UseHouseholdGates(app);
        app.MapGet("/api/heartbeat", () => Results.Ok(new { ok = true })).RequireFirstPartyOrigin();
        MapHouseholdApi(app);
        app.MapRazorPages();

        app.Lifetime.ApplicationStarted.Register(() => OpenBrowserIfAsked(app, args, port));
        return app;
    }

    // The half of the start that stands on DataService (Program.Household.cs); until that file
    // builds, these calls are left out by the compiler.
    static partial void PreferredPortFromPreferences(string dataFolder, ref int port);
    static partial void AddHouseholdServices(WebApplicationBuilder builder, string dataFolder);
    static partial void PrepareHousehold(WebApplication app);
    static partial void UseHouseholdGates(WebApplication app);
    static partial void MapHouseholdApi(WebApplication app);
    // The mobile-sync, vault and recovery-USB services that stand on DataService (Program.MobileSync.cs).
    static partial void AddMobileServicesOnDataService(IServiceCollection services, string homeDataFolder);

    /// <summary>
    /// The port to listen on: the one in the URLs when given; otherwise the AppPort preference (default
    /// 5000), or, when another program holds it, the next of the two ports above it that is free. The
    /// Settings page shows when the running port fell back from the preferred one.
    /// </summary>
    private static int StartupPort(IConfiguration config, string dataFolder)
    {
        if (!string.IsNullOrWhiteSpace(config["urls"]))
            return LocalEndpoint.StartupPortFromUrls(config["urls"]!);
        var preferred = LocalEndpoint.DefaultPort;
        PreferredPortFromPreferences(dataFolder, ref preferred);
        for (var candidate = preferred; candidate <= preferred + 2; candidate++)
            if (IsFreeOnLoopback(candidate)) return candidate;
        return preferred;
    }

    private static bool IsFreeOnLoopback(int port)
    {
        try
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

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
