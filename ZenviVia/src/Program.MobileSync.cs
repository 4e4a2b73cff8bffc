using ZenviVia.Services;

namespace ZenviVia;

/// <summary>
/// The mobile-sync, vault and recovery-USB services whose stores stand on DataService. Its partial
/// method is declared in Program.cs, so the start runs without it until this file builds.
/// </summary>
public partial class Program
{
    static partial void AddMobileServicesOnDataService(IServiceCollection services, string homeDataFolder)
    {
        // The key stores keep their files in the home data folder, as their DataService constructors do.
        services.AddSingleton<IMobileSyncKeyStore>(_ => new ProtectedMobileSyncKeyStore(homeDataFolder));
        services.AddSingleton<IMobileVaultKeyStore>(_ => new ProtectedMobileVaultKeyStore(homeDataFolder));
        services.AddSingleton<IMobileHeadGenerationStore>(_ => new ProtectedMobileHeadGenerationStore(homeDataFolder));
        services.AddSingleton<MobileVaultKeyService>();
        services.AddSingleton<DeviceWrapService>();
        services.AddSingleton<MobileDeviceRevocationSigner>();
        services.AddSingleton<MobileSyncWorkflow>();
        services.AddSingleton<MobileSnapshotProducer>();
        services.AddSingleton<VaultService>();
        services.AddSingleton<RecoveryUsbService>();
    }
}
