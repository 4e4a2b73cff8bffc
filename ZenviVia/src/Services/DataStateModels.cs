namespace ZenviVia.Services;

/// <summary>How the data folder changed since a generation was captured.</summary>
public enum DataFolderChange
{
    None,
    Replaced,
    RestoreDidNotFinish,
}

/// <summary>Why encrypted data is locked, so the unlock page can say what will open it.</summary>
public enum EncryptionLockReason
{
    None,
    Passphrase,
    ComputerKeyUnavailable,
    EncryptionInformationDamaged,
    EncryptionOffButNotProvenPlain,
}

/// <summary>A file a paused encryption change still has to convert: read-only, unreadable,
/// failing right now, and whether it could be moved aside to let the change finish.</summary>
public sealed record EncryptionMigrationWaitingFile(string FileName, bool ReadOnly, bool Unreadable, bool FailingNow, bool CanMoveAside);

/// <summary>How pressing a tracked card is; values rise with urgency.</summary>
public enum CardUrgency
{
    None,
    Attention,
    Urgent,
}

/// <summary>A card's urgency and the label that explains it.</summary>
public sealed record CardPriority(CardUrgency Urgency, string Label)
{
    public bool IsUrgent => Urgency == CardUrgency.Urgent;
    public bool NeedsAttention => Urgency == CardUrgency.Attention;
}

/// <summary>What a card's autopay note says: on, paid by hand, or not recorded.</summary>
public enum AutopayState
{
    NotRecorded,
    Manual,
    On,
}

/// <summary>The business receipt check: the folder it reads receipts from ("" turns it off) and
/// the expense categories that need no receipt. Stored in business-settings.csv, the exempt ids
/// joined by "|".</summary>
public sealed record ReceiptCheckSettings(string ReceiptsFolder, IReadOnlySet<int> ExemptCategoryIds)
{
    public static string FormatExemptCategoryIds(IEnumerable<int> categoryIds) =>
        string.Join("|", categoryIds.Where(id => id > 0).Distinct().Order()
            .Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}

/// <summary>One recent ledger row as the dashboard lists it.</summary>
public class RecentTransaction
{
    public DateTime Date { get; set; }
    public string AccountName { get; set; } = "";
    public string Payee { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
}
