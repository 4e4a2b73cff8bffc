/*
 * The names, CSV header lines and setting keys shared by the DataService pieces. Each one is a
 * constant, so a change to a value renames that file or column for every reader and writer.
 */
namespace ZenviVia.Services;

/// <summary>
/// File names, headers and keys the DataService pieces share, kept from the older
/// DataService.StaticReadonlyFields.Older.cs: the built pieces use them and do not declare them.
/// </summary>
public partial class DataService
{
    // From the older piece DataService.StaticReadonlyFields.Older.cs.
    private const string ActionItemsFile = "action-items.csv";
    private const int MatchWindowPaidDays = 21;
    /// <summary>
    /// MarkerlessCandidates adds this store and the personal SQLite store to the text stores a
    /// folder without a marker is checked over.
    /// </summary>
    public const string BusinessSqliteFileName = "business.sqlite";
    public const string CardPerksFileName = "card-perks.csv";
    public const string CardPerksHeader = "PerkId,Card Name,Last 4,Type,Title,Value,Spend Required,Spend So Far,Deadline,Frequency,Expected Post,Posted,Status,Source Note,Added";
    private const string CashFlowSettingsFile = "cash-flow-settings.csv";
    private const string CashFlowReserveKey = "DebtPaydownReserve";
    private const string CashFlowCommitmentsFile = "cash-flow-commitments.csv";
    /// <summary>
    /// EncMarkerPath joins this name to the data folder. Its fingerprint is "missing" when nothing
    /// is at that path.
    /// </summary>
    private const string EncMarkerFile = "data-encryption.json";
    public const string K401HistoryHeader = "QuarterEnd,VestedBalance,LoanOutstanding,TotalPlanValue,Notes";
    private const string EquityVestsHeader = "VestId,GrantId,VestDate,Shares,FmvAtVest,SharesWithheld,Notes";
    private const string EquitySalesHeader = "SaleId,GrantId,Ticker,SaleDate,Shares,PricePerShare,Notes";
    private const string FinancialSitesFile = "financial-sites.csv";
    public const string AutoCarryForwardBalanceSource = "Auto carry-forward";
    public const string FollowThroughRulesFileName = "follow-through-rules.csv";
    public const string FollowThroughRulesHeader = "RuleId,Trigger,AnchorDate,Action,Status,CreatedAt,UpdatedAt";
    /// <summary>
    /// The second trigger starts with the first trigger's text, so an ordinal prefix test on the
    /// first would also match the second.
    /// </summary>
    private const string FollowThroughTriggerAfterNextImport = "AfterNextImport";
    private const string FollowThroughTriggerAfterNextImportFireDrills = "AfterNextImport:FireDrills";
    private const string PricesHeader = "Symbol,Price,LastUpdated,Source";
    private const string HoldingLotsHeader = "LotId,HoldingId,Quantity,CostBasisTotal,PurchaseDate,Notes";
    public const string MigratedHoldingLotMarker = "migrated-from-holding";
    public const string MoneyStateClosesFile = "money-state-closes.csv";
    public const string MoneyStateCloseLinesFile = "money-state-close-lines.csv";
    /// <summary>
    /// Ten columns, one row per close; the close lines file repeats CloseDate and ArchivedAtLocal
    /// to tie each line to its close.
    /// </summary>
    private const string MoneyStateClosesHeader = "CloseDate,ArchivedAtLocal,PeriodLabel,SnapshotCount,DecisionStatus,DecisionNote,CloseNote,CloseMark,LocalFileText,LastImportText";
    private const string MoneyStateCloseLinesHeader = "CloseDate,ArchivedAtLocal,Section,SortOrder,Label,Text,Href";
    private const string ImportLogFile = "import-log.json";
    public const string PersonalSqliteFileName = "personal.sqlite";
    public const string SavedReportsFile = "saved-reports.json";
    /// <summary>
    /// A count of saved reports, public for callers outside DataService.
    /// </summary>
    public const int SavedReportLimit = 24;
    private const string SignalDismissalsFile = "signal-dismissals.json";
    private const string TransactionAuditFile = "transaction-audit.csv";
    /// <summary>
    /// BeforeJson and AfterJson hold serialized JSON inside a CSV column, so they need CSV quoting
    /// when written.
    /// </summary>
    private const string TransactionAuditHeader = "MutationId,TransactionId,Action,ChangedAtUtc,BeforeJson,AfterJson";
}
