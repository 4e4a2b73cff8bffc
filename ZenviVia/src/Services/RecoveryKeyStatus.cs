using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Recovery-key readiness: marker state, key id and creation time.
/// </summary>
public readonly record struct RecoveryKeyStatus(
    EncryptionMarkerRecovery.State State,
    string KeyId,
    string CreatedUtc);
