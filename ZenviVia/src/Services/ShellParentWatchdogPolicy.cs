using System.Diagnostics;
using System.Globalization;

namespace ZenviVia.Services;

/// <summary>Whether the app ties its life to the desktop shell that started it, and what a probe of that shell means.</summary>
public static class ShellParentWatchdogPolicy
{
    /// <summary>
    /// Watch only when started by the shell (ZENVIVIA_SHELL not blank) and ZENVIVIA_SHELL_PID names a
    /// positive process id other than this process's own.
    /// </summary>
    public static bool ShouldWatch(string? shell, string? shellPid, int ownPid, out int parentPid)
    {
        parentPid = 0;
        if (string.IsNullOrWhiteSpace(shell)) return false;
        if (!int.TryParse(shellPid?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pid)) return false;
        if (pid <= 0 || pid == ownPid) return false;
        parentPid = pid;
        return true;
    }

    /// <summary>A live shell older than us is watched; a gone one stops us now; anything unsettled keeps running.</summary>
    public static ShellWatchDecision Decide(ShellParentProbe probe) => probe switch
    {
        ShellParentProbe.AliveAndOlderThanUs => ShellWatchDecision.Watch,
        ShellParentProbe.Gone => ShellWatchDecision.StopNow,
        _ => ShellWatchDecision.KeepRunning,
    };
}

/// <summary>What probing the shell's pid found, with the live process handle when it is the shell.</summary>
public sealed record ShellParentProbeResult(ShellParentProbe Probe, Process? Parent = null)
{
    public static ShellParentProbeResult Gone() => new(ShellParentProbe.Gone);
    public static ShellParentProbeResult Unknown() => new(ShellParentProbe.Unknown);
    /// <summary>The pid now belongs to a process started after us: a reused pid, not our shell.</summary>
    public static ShellParentProbeResult Younger() => new(ShellParentProbe.AliveButYoungerThanUs);
    public static ShellParentProbeResult Older(Process parent) => new(ShellParentProbe.AliveAndOlderThanUs, parent);
}

/// <summary>What the watchdog decided at startup, and about which pid.</summary>
public sealed record ShellWatchOutcome(ShellWatchDecision Decision, int? ParentPid = null)
{
    public static ShellWatchOutcome KeepRunning() => new(ShellWatchDecision.KeepRunning);
}
