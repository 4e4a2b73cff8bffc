/*
 * Watches the process that launched this app, named by its pid, and stops the host when that
 * process exits, so the app does not keep running alone. Start reads two environment variables
 * through the hooks and asks ShellParentWatchdogPolicy whether to watch and which pid. It then
 * probes that pid and lets the policy turn the probe into a decision. On Watch, a background task
 * waits for the parent to exit; on StopNow, shutdown starts at once. RequestShutdown signals the
 * host to stop and starts a timer that calls ForceExit unless ApplicationStopped fires within the
 * budget.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;

namespace ZenviVia.Services;

/// <summary>
/// Injection points that let callers replace environment reads, the parent probe and process exit;
/// the defaults use the real environment and process.
/// </summary>
public sealed record ShellWatchdogHooks
{
    public Func<string, string?> ReadEnvironmentVariable { get; init; } = Environment.GetEnvironmentVariable;

    public Func<int, ShellParentProbeResult> ProbeParent { get; init; } = ShellParentWatchdog.ProbeParent;

    public Action ForceExit { get; init; } = () => Environment.Exit(0);

    /// <summary>
    /// How long the host may take after StopApplication before ForceExit runs.
    /// </summary>
    public TimeSpan GracefulShutdownBudget { get; init; } = TimeSpan.FromSeconds(10);
}

public static class ShellParentWatchdog
{
    public static ShellWatchOutcome Start(IHostApplicationLifetime lifetime, ShellWatchdogHooks? hooks = null)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        hooks ??= new ShellWatchdogHooks();

        if (!ShellParentWatchdogPolicy.ShouldWatch(
                hooks.ReadEnvironmentVariable("ZENVIVIA_SHELL"),
                hooks.ReadEnvironmentVariable("ZENVIVIA_SHELL_PID"),
                Environment.ProcessId,
                out var parentPid))
        {
            return ShellWatchOutcome.KeepRunning();
        }

        var probe = hooks.ProbeParent(parentPid);
        var decision = ShellParentWatchdogPolicy.Decide(probe.Probe);

        // The Process handle is used only on Watch with a non-null Parent, and WatchUntilItExits
        // then owns and disposes it.
        if (decision == ShellWatchDecision.Watch && probe.Parent is { } parent)
        {
            WatchUntilItExits(lifetime, parent, parentPid, hooks);
            return new ShellWatchOutcome(ShellWatchDecision.Watch, parentPid);
        }

        // On every other path the probe's handle is not kept, so it is released here.
        probe.Parent?.Dispose();

        if (decision == ShellWatchDecision.StopNow)
        {
            RequestShutdown(lifetime, hooks);
            Announce(
                $"BrimeMex Money: the desktop shell (pid {parentPid}) was already gone at startup; " +
                "shutting down rather than staying on as an orphan.");
            return new ShellWatchOutcome(ShellWatchDecision.StopNow, parentPid);
        }

        // Any other decision, or Watch without a handle, leaves the app running.
        return ShellWatchOutcome.KeepRunning();
    }

    public static ShellParentProbeResult ProbeParent(int parentPid)
    {
        Process parent;
        try
        {
            parent = Process.GetProcessById(parentPid);
        }
        catch (ArgumentException)
        {
            return ShellParentProbeResult.Gone();
        }
        catch
        {
            // The pid exists but its process information can't be read at this moment.
            return ShellParentProbeResult.Unknown();
        }

        try
        {
            using var self = Process.GetCurrentProcess();

            // A parent that started later than this process cannot be the launcher: its pid now
            // belongs to an unrelated process.
            if (parent.StartTime > self.StartTime)
            {
                parent.Dispose();
                return ShellParentProbeResult.Younger();
            }
        }
        catch
        {
            parent.Dispose();
            return ShellParentProbeResult.Unknown();
        }

        // The caller owns the returned handle and must dispose it.
        return ShellParentProbeResult.Older(parent);
    }

    private static void WatchUntilItExits(
        IHostApplicationLifetime lifetime,
        Process parent,
        int parentPid,
        ShellWatchdogHooks hooks)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // If the wait fails, the watchdog gives up quietly and does not shut the app down.
                await parent.WaitForExitAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }
            finally
            {
                // This runs before RequestShutdown, so the handle is released on both the failure
                // path and the exit path.
                parent.Dispose();
            }

            RequestShutdown(lifetime, hooks);
            Announce($"BrimeMex Money: the desktop shell (pid {parentPid}) exited; shutting down.");
        });
    }

    private static void Announce(string message)
    {
        try
        {
            Console.WriteLine(message);
            Console.Out.Flush();
        }
        catch
        {
            // Announcing shutdown is never worth failing the shutdown itself.
        }
    }

    private static void RequestShutdown(IHostApplicationLifetime lifetime, ShellWatchdogHooks hooks)
    {
        // This throws nothing and does not block: it only signals ApplicationStopping.
        lifetime.StopApplication();

        // This source is cancelled when the host reports it has stopped, which skips the forced
        // exit.
        var cts = new CancellationTokenSource();
        try
        {
            lifetime.ApplicationStopped.Register(static state => ((CancellationTokenSource)state!).Cancel(), cts);
        }
        catch
        {
            // Already stopped; the delay below still gives the host its budget.
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // With a 10 s budget, a host that stops after 4 s cancels the delay and ForceExit
                // never runs; a host still running at 10 s is killed.
                await Task.Delay(hooks.GracefulShutdownBudget, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The host stopped in time.
                return;
            }
            finally
            {
                cts.Dispose();
            }

            hooks.ForceExit();
        });
    }
}
