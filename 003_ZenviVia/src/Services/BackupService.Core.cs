using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// The backup service's construction and shared state: the data service whose folder it backs up, the
/// log, the mobile-sync writer gate a restore holds, and the clock backups are named by.
/// </summary>
public partial class BackupService
{
    /// <summary>The refusal when a backup file is there but can't be opened or read.</summary>
    private const string UnreadableBackup =
        "BrimeMex couldn't read that backup file. Nothing in your household's files was changed. Check that the file isn't open in another program, then try again.";

    private readonly DataService _data;
    private readonly ILogger<BackupService> _log;
    private readonly MobileSyncMutationGate _mobileSyncMutationGate;
    private readonly TimeProvider _clock;

    public BackupService(DataService data, ILogger<BackupService> log, MobileSyncMutationGate mobileSyncMutationGate,
        TimeProvider? clock = null)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _mobileSyncMutationGate = mobileSyncMutationGate ?? throw new ArgumentNullException(nameof(mobileSyncMutationGate));
        _clock = clock ?? TimeProvider.System;
    }
}
