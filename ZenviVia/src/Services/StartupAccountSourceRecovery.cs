using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Explicit outcome of the startup account-source recovery attempt, suitable for turning into an operator-
/// visible startup log line or diagnostics entry.
/// </summary>
public readonly record struct StartupAccountSourceRecoveryResult(int RecoveredCount, string? FailureMessage,
    bool Deferred = false)
{
    /// <summary>True when there is anything worth telling an operator about — either a successful recovery or a failure.</summary>
    public bool HasSomethingToReport => RecoveredCount > 0 || FailureMessage is not null;

    /// <summary>
    /// When a failure message is present it replaces the count sentence entirely, and the recovered
    /// count is not shown.
    /// </summary>
    public override string ToString() => FailureMessage is null
        ? $"Finished {RecoveredCount} interrupted account merge/split operation(s) left by a previous run."
        : "An interrupted account merge/split could not be finished: " + FailureMessage;
}

/// <summary>
/// Runs startup account-source recovery through the supplied gate and reports the outcome. The caller owns the
/// long-lived <see cref="AccountSourceRecoveryGate"/> and <see cref="DataService"/>.
/// </summary>
public static class StartupAccountSourceRecovery
{
    public static StartupAccountSourceRecoveryResult Run(AccountSourceRecoveryGate gate, DataService data,
        ILogger? logger = null)
    {
        // The result is read from the gate after the call, so a gate that has already run reports
        // its earlier count and state.
        gate.EnsureRecovered(data, logger);
        // A failure message is passed on only in the Failed state, and Deferred is set when the
        // gate is still NotRun after the attempt.
        return new StartupAccountSourceRecoveryResult(gate.RecoveredCount,
            gate.State == AccountSourceRecoveryState.Failed ? gate.FailureMessage : null,
            Deferred: gate.State == AccountSourceRecoveryState.NotRun);
    }
}
