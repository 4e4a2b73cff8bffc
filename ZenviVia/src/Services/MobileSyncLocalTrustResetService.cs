namespace ZenviVia.Services;

/// <summary>
/// Forgets this desktop's whole mobile link: signing keys, vault key, paired phones, relay pins,
/// journals and open pairing ceremonies. The reset is marked first and finished by whoever next holds
/// the mutation gate, so a crash half way never leaves a mix of old and new trust files.
/// </summary>
public sealed class MobileSyncLocalTrustResetService
{
    public const string Confirmation = "RESET MOBILE LINK";
    private const string PendingMarkerFile = "mobile-trust-reset.pending";

    /// <summary>Every mobile trust file kept in the home data folder.</summary>
    private static readonly string[] TrustFiles =
    [
        "mobile-sync-keys.dat",
        "mobile-vault-key.dat",
        "mobile-freshness-head-state.dat",
        MobilePairedDeviceRegistry.FileName,
        MobileRelayOriginAuthorityStore.FileName,
        MobileRevocationCommitJournal.FileName,
        MobileSnapshotStatusTracker.FileName,
    ];

    private readonly string _homeDataFolder;
    private readonly MobileSyncMutationGate _mutationGate;
    private readonly MobilePairingSessionStore _sessions;

    public MobileSyncLocalTrustResetService(string homeDataFolder, MobileSyncMutationGate mutationGate, MobilePairingSessionStore sessions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDataFolder);
        _homeDataFolder = homeDataFolder;
        _mutationGate = mutationGate ?? throw new ArgumentNullException(nameof(mutationGate));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
    }

    public void Reset(string confirmation)
    {
        if (!string.Equals(confirmation?.Trim(), Confirmation, StringComparison.Ordinal))
            throw new InvalidOperationException($"Type {Confirmation} to reset the local mobile link. Nothing was changed.");
        _mutationGate.Wait();
        try
        {
            DurableFile.WriteAllTextAtomic(Path.Combine(_homeDataFolder, PendingMarkerFile), DateTimeOffset.UtcNow.ToString("O") + "\n");
            ResumeIfPendingAlreadyHeld();
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>Finishes a marked reset. The caller already holds the mutation gate.</summary>
    public void ResumeIfPendingAlreadyHeld()
    {
        var marker = Path.Combine(_homeDataFolder, PendingMarkerFile);
        if (!File.Exists(marker)) return;
        foreach (var file in TrustFiles)
            File.Delete(Path.Combine(_homeDataFolder, file));
        _sessions.Clear();
        // The marker goes last, so an interrupted reset is finished on the next start.
        File.Delete(marker);
    }
}
