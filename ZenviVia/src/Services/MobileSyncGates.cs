using Microsoft.Extensions.Configuration;

namespace ZenviVia.Services;

/// <summary>
/// Mobile sync configuration: whether the feature is on (MobileSync:Enabled, off unless exactly "true")
/// and the relay's origin (MobileSync:RelayBaseUrl, else the fallback relay host).
/// </summary>
public sealed class MobileSyncOptions
{
    public const string FallbackRelayBaseUrl = "https://api.sync-relay.example";

    public bool Enabled { get; init; }
    public string RelayBaseUrl { get; init; } = FallbackRelayBaseUrl;

    public static MobileSyncOptions FromConfiguration(IConfiguration config)
    {
        var relay = config["MobileSync:RelayBaseUrl"];
        return new MobileSyncOptions
        {
            Enabled = string.Equals(config["MobileSync:Enabled"], "true", StringComparison.OrdinalIgnoreCase),
            RelayBaseUrl = string.IsNullOrWhiteSpace(relay) ? FallbackRelayBaseUrl : relay.Trim().TrimEnd('/'),
        };
    }
}

/// <summary>Whether mobile sync is offered at all, and which relay it talks to.</summary>
public sealed class MobileSyncFeatureGate
{
    private readonly MobileSyncOptions _options;

    public MobileSyncFeatureGate(MobileSyncOptions options) => _options = options;

    public bool Enabled => _options.Enabled;
    public string RelayBaseUrl => _options.RelayBaseUrl;
}

/// <summary>
/// Serializes the writers of mobile-sync state (activation, licence changes, restores, sync runs) inside
/// this process. Files that must sit beside the cross-process writer lease are named from
/// <see cref="WriterLeasePathForDataFolder"/>.
/// </summary>
public sealed class MobileSyncMutationGate
{
    private const string WriterLeaseFileName = "mobile-sync-writer.lease";
    private readonly SemaphoreSlim _gate = new(1, 1);

    public static string WriterLeasePathForDataFolder(string dataFolder)
        => Path.Combine(dataFolder, WriterLeaseFileName);

    public void Wait() => _gate.Wait();
    public Task WaitAsync(CancellationToken ct = default) => _gate.WaitAsync(ct);
    public void Release() => _gate.Release();
}
