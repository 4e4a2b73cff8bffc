using Microsoft.Extensions.Logging;
using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// The instance state the other DataService pieces read and write: the two data folders and
/// which one is active, the constructor's settings, the data key and encryption state, and the
/// financial-write staging used by RunFinancialWrite.
/// </summary>
public partial class DataService
{
    // The config key Program sets ("ExploreActiveAtStartup=true") when the last session ended
    // inside Explore.
    private const string ExploreActiveAtStartupKey = "ExploreActiveAtStartup";
    // The Explore folder sits beside the home folder, named after it with this suffix.
    private const string ExploreFolderSuffix = "-explore";
    // Written first into a new Explore folder, so a discard recognises the folder as its own.
    private const string ExploreOwnerFileName = "explore-owner.txt";
    // Written only after a demo load succeeded; without it the folder is not adopted.
    private const string ExploreReadyFileName = "explore-ready.txt";

    private readonly string _homeDataFolder;
    private readonly string _exploreDataFolder;
    private volatile bool _exploreFolderActive;
    private bool _exploreFolderKnownAbsent;
    private bool _folderSwitchPending;
    private long _activeFolderGeneration;
    private int _pinnedOperations;
    [ThreadStatic] private static DataService? t_buildingExplore;

    private readonly ILogger<DataService>? _log;
    private readonly IDataKeyProtector _dataKeyProtector;
    private readonly string? _demoSourceRootOverride;
    private readonly bool _businessSqliteReadPathEnabled;
    private readonly bool _personalSqliteReadPathEnabled;
    private readonly bool _personalSqliteShadowWriteEnabled;

    // The unwrapped data key while unlocked; _sessionOnlyDek holds the same array when the key was
    // opened for this session only and must not be persisted.
    private byte[]? _dek;
    private byte[]? _sessionOnlyDek;
    private EncMode _encMode = EncMode.Off;
    private volatile bool _encInitialized;
    private bool _encMigrationPending;
    private string? _markerSafetyLinkedRecord;
    private string? _markerUndeterminedStore;
    private string? _markerMissingEvidence;
    private string? _markerlessOffSignature;
    private Action<int>? _recoveryConfirmReadHook;

    // RunFinancialWrite stages each file's new text in _financialStage and its prior text in
    // _financialBefore; both are null outside a financial write.
    private Dictionary<string, string>? _financialStage;
    private Dictionary<string, string>? _financialBefore;
    private bool _financialReplay;
    private bool _financialInlineCompletion;
    private long _financialReadGeneration;
    private InterruptedFinancialSaveFinished? _interruptedFinancialSaveFinished;

    private int _businessCorrectionDepth;
    private int _phoneJournalStateMachineDepth;
    private bool _transactionFloorInPhoneJournal;
    private bool _setAsideFinishHeldByDesign;
    private int _personalSqliteShadowDeferDepth;
    private int _personalSqliteShadowSyncDepth;
    private bool _personalSqliteShadowDirty;
    private long _personalSqliteReadSnapshotCacheGeneration;

    /// <summary>When a replayed financial write finished, and in which data folder.</summary>
    private sealed record InterruptedFinancialSaveFinished(DateTime AtUtc, string Folder);
}
