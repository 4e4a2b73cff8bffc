namespace ZenviVia.Services;

/// <summary>The activation states ActivationService reports.</summary>
public enum ActivationState
{
    Unknown,
    Activated,
    NoLicenseKey,
    LicenseNotFound,
    LicenseInactive,
    DeviceCapReached,
    NetworkError,
    LockedGraceExpired,
}

/// <summary>Whether the licence includes the Business tier, as the activation server last said.</summary>
public enum BusinessAccess
{
    /// <summary>The cached activation did not say; a recheck may settle it.</summary>
    Unknown,
    Included,
    NotIncluded,
}

/// <summary>What BusinessTierGateMiddleware asks of the activation (implemented by ActivationService).</summary>
public interface IBusinessEntitlement
{
    BusinessAccess BusinessAccess { get; }

    /// <summary>When access is Unknown, joins the shared re-verify; otherwise completes at once.</summary>
    Task RecheckIfUnknownAsync(CancellationToken ct = default);
}

/// <summary>The licence key and household id mobile sync works under.</summary>
public sealed record MobileSyncActivationSnapshot(string LicenseKey, string HouseholdId);

/// <summary>What mobile sync asks of the activation (implemented by ActivationService).</summary>
public interface IMobileSyncActivationContext
{
    MobileSyncActivationSnapshot CaptureMobileSyncActivation(bool mutationGateAlreadyHeld = false);
}
