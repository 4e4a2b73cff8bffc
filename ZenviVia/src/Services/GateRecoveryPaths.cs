using Microsoft.AspNetCore.Http;

namespace ZenviVia.Services;

/// <summary>
/// The pages every gate must let through so that no gate can send the user somewhere another gate
/// refuses: each gate's own landing page (/Activate, /Accept, /Unlock, /UnlockData, /RecoverMigration,
/// /RecoverAccounts) and the error page. The narrower recovery exits are tested per request by the
/// Is...Access methods, each gate deciding when they apply.
/// </summary>
public static class GateRecoveryPaths
{
    /// <summary>Matched with a case-insensitive StartsWith.</summary>
    public static readonly string[] Prefixes = ["/Error"];

    /// <summary>Matched whole, case-insensitively.</summary>
    public static readonly string[] ExactPaths = ["/Activate", "/Accept", "/Unlock", "/UnlockData", "/RecoverMigration", "/RecoverAccounts"];

    /// <summary>Reading the sealed vault (its page, unlocking it and confirming the survivor sheet): what a survivor needs without a licence.</summary>
    public static bool IsVaultSurvivorAccess(HttpRequest request)
        => IsPage(request, "/Vault") && (IsRead(request) || IsPostTo(request, "Unlock", "Lock", "ConfirmSurvivorSheet"));

    /// <summary>Take Your Data: its page and its download.</summary>
    public static bool IsTakeYourDataAccess(HttpRequest request)
        => IsPage(request, "/TakeYourData") && (IsRead(request) || IsPostTo(request, "Download"));

    /// <summary>The unfinished keyed-restore page and its exits.</summary>
    public static bool IsKeyedRestoreRecoveryAccess(HttpRequest request)
        => IsPage(request, "/RestoreIncomplete");

    /// <summary>The page of a hold the data gates send every page to, or an exit a hold page renders, while that hold is
    /// up: /RestoreIncomplete for an unfinished keyed restore, /DataSecurity for a pending encryption migration,
    /// /UnlockData's restore page for locked data, and /RecoverAccounts' Set Aside and phone-continuity exits while
    /// account recovery holds, as the account-recovery gate lets them through.</summary>
    public static bool IsDataHoldAccess(HttpRequest request, DataService data, AccountSourceRecoveryGate accounts)
        => (IsKeyedRestoreRecoveryAccess(request) && BackupService.HasUnfinishedKeyedRestoreIn(data.DataFolder))
            || (IsPage(request, "/DataSecurity") && data.EncryptionMigrationPending
                && !data.HasAccountSourceRestoreIncompleteMarker && !data.EncryptionKeyIsSessionOnly)
            || (IsLockedDataRestoreAccess(request) && data.EncryptionLocked)
            || (!accounts.AllowsOrdinaryRequests && (IsPage(request, "/SetAsideUnfinishedChange")
                || (IsContinuityHoldExitAccess(request) && !data.HasAccountSourceRestoreIncompleteMarker
                    && AccountSourceRecoveryGateMiddleware.ContinuityHoldIsUp(data))));

    /// <summary>A restore of the ledger from a backup: the Backup page's restores and Unlock Data's recovery restore.</summary>
    public static bool IsLedgerRestoreAccess(HttpRequest request)
        => (IsPage(request, "/Backup") && IsPostTo(request, "Restore", "RecoveryKeyRestore"))
            || (IsPage(request, "/UnlockData") && IsPostTo(request, "RecoveryRestore"));

    /// <summary>The restore page for data whose key is gone.</summary>
    public static bool IsLockedDataRestoreAccess(HttpRequest request)
        => IsPage(request, "/RestoreLockedData") && (IsRead(request) || IsPostTo(request, "Restore"));

    /// <summary>The phone-continuity page and the handlers that lift its hold.</summary>
    public static bool IsContinuityHoldExitAccess(HttpRequest request)
        => IsPage(request, "/PhoneContinuity")
            && (IsRead(request) || IsPostTo(request, "SetAsideDecision", "RecordAccepted", "SetAsideInbox"));

    private static bool IsPage(HttpRequest request, string page)
        => string.Equals((request.Path.Value ?? "/").TrimEnd('/'), page, StringComparison.OrdinalIgnoreCase);

    private static bool IsRead(HttpRequest request)
        => (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)) && request.Query["handler"].Count == 0;

    private static bool IsPostTo(HttpRequest request, params string[] handlers)
        => HttpMethods.IsPost(request.Method)
            && handlers.Any(h => string.Equals((string?)request.Query["handler"], h, StringComparison.OrdinalIgnoreCase));
}
