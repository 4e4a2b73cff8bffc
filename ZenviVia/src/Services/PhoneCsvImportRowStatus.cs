namespace ZenviVia.Services;

/// <summary>What a phone CSV import preview decided for one row (DataService-ImportAndRecovery).</summary>
public enum PhoneCsvImportRowStatus
{
    Ready,
    Unreadable,
    AccountUnresolved,
    Duplicate,
    SetAsidePeriod
}
