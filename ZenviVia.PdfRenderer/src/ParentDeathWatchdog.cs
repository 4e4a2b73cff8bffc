/*
 * Starts a background thread that polls the parent process id through libc getppid and ends the
 * process with exit code 70 once that id differs from the expected parent. The expected parent
 * comes from the environment variable when it holds a positive integer, otherwise from the parent
 * seen when Arm runs. Arm returns false without starting a thread outside Linux and macOS, or when
 * libc or getppid cannot be loaded.
 */
using System.Runtime.InteropServices;

namespace ZenviVia.PdfRenderer;

/// <summary>
/// Terminates a libc-backed native PDF worker if its launching process disappears.
/// </summary>
internal static class ParentDeathWatchdog
{
    internal const int OrphanedExitCode = 70;
    internal const string ExpectedParentEnvironmentVariable = "GPM_PDF_PARENT_PID";

    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    [DllImport("libc", EntryPoint = "getppid", SetLastError = true)]
    private static extern int getppid();

    [DllImport("libc", EntryPoint = "_exit")]
    private static extern void _exit(int status);

    internal static bool Arm()
        => Arm(DefaultPollInterval);

    internal static bool Arm(TimeSpan pollInterval)
    {
        if (pollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }

        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            return false;
        }

        int expectedParent;
        try
        {
            expectedParent = ReadExpectedParent();
        }
        catch (Exception error) when (IsMissingLibc(error))
        {
            return false;
        }

        // IsBackground keeps this endless loop from holding the process open after the main work
        // finishes.
        var watchdog = new Thread(() => Watch(expectedParent, pollInterval))
        {
            IsBackground = true,
            Name = "pdf-worker-parent-death",
        };
        watchdog.Start();
        return true;
    }

    private static bool IsMissingLibc(Exception error)
    {
        return error is DllNotFoundException or EntryPointNotFoundException;
    }

    private static int ReadExpectedParent()
    {
        var actualParent = getppid();
        var rawExpectedParent = Environment.GetEnvironmentVariable(ExpectedParentEnvironmentVariable);
        // A missing, unparsable, zero or negative value falls back to the current parent, so "0"
        // or "abc" yields getppid().
        return int.TryParse(rawExpectedParent, out var expectedParent) && expectedParent > 0
            ? expectedParent
            : actualParent;
    }

    private static void Watch(int expectedParent, TimeSpan pollInterval)
    {
        while (true)
        {
            if (getppid() != expectedParent)
            {
                // libc _exit ends the process immediately, skipping finally blocks and managed
                // shutdown.
                _exit(OrphanedExitCode);
            }

            Thread.Sleep(pollInterval);
        }
    }
}
