using ZenviVia.Core;

namespace ZenviVia.Services;

/// <summary>
/// Outcome of opening an encrypted data folder with its data recovery key.
/// </summary>
public readonly record struct RecoveryUnlockResult(
    RecoveryUnlockOutcome Outcome,
    DataKeyProof? Proof = null,
    DataRecoveryKey.ParseStatus KeyText = DataRecoveryKey.ParseStatus.Ok)
{
    /// <summary>
    /// True both when the folder was already open and when this attempt opened it; every other
    /// outcome is false.
    /// </summary>
    public bool Opened => Outcome is RecoveryUnlockOutcome.AlreadyOpen or RecoveryUnlockOutcome.Opened;
}
