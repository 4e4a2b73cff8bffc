/*
 * Defines the failures a PDF worker sandbox can report and the helpers that tear it down. The
 * unavailable exception carries a fixed message meant for the user. The cleanup exceptions mark
 * failures to remove the scratch directory, and the ownership-retained subtype can be found
 * anywhere in a nested exception tree. PdfWorkerSandboxCleanup deletes a scratch directory with
 * retries, after refusing any reparse point on its path or inside it. PdfWorkerTeardown runs
 * several teardown steps, or one operation plus its cleanup, and collects every failure so that a
 * cleanup failure stays catchable as PdfWorkerSandboxCleanupException.
 */
using System.Runtime.ExceptionServices;

namespace ZenviVia.Services;

internal sealed class PdfWorkerSandboxUnavailableException : Exception
{
    internal const string LinuxKernelTooOldMessage =
        "Scanned-PDF reading is unavailable on this computer. It needs Linux kernel 6.2 or newer " +
        "to run its text recognition (OCR) in a sandbox, a locked-down space that limits what it can touch. " +
        "On Ubuntu 22.04, run sudo apt install linux-generic-hwe-22.04 and restart, or upgrade to Ubuntu 24.04. " +
        "Text-based PDFs and other imports still work.";

    internal const string LinuxLandlockDisabledMessage =
        "Scanned-PDF reading is unavailable on this computer. Its text recognition (OCR) runs in a sandbox, " +
        "a locked-down space that limits what it can touch, and that sandbox relies on a Linux security feature " +
        "called Landlock. Landlock is turned off in this computer's kernel boot settings. To turn it on, add " +
        "landlock to the end of the comma-separated list in the lsm= (Linux security modules) boot setting, " +
        "keeping the names already there (for example, lsm=apparmor becomes lsm=apparmor,landlock), then restart. " +
        "Text-based PDFs and other imports still work.";

    internal const string SandboxSettingMessage =
        "Scanned-PDF reading is unavailable because the GPM_PDF_WORKER_LOW_INTEGRITY environment variable turns " +
        "off its sandbox (a locked-down space that limits what it can touch) or has a value the app does not accept. " +
        "Remove that variable and restart BrimeMex to turn scanned-PDF reading back on.";

    internal const string SandboxCannotStartMessage =
        "Scanned-PDF reading is unavailable because its sandbox (a locked-down space that limits what it can touch) " +
        "cannot start on this computer. Text-based PDFs and other imports still work.";

    /// <summary>
    /// The user message becomes the exception Message, which UserMessage returns unchanged;
    /// innerException may be null.
    /// </summary>
    public PdfWorkerSandboxUnavailableException(string userMessage, Exception? innerException = null)
        : base(userMessage, innerException)
    {
    }

    public string UserMessage => Message;
}

internal sealed record PdfOcrModelPreludeBinding(string Nonce, long ModelLength, string ModelSha256)
{
    /// <summary>
    /// Builds one newline-terminated line of space-separated fields: the fixed tag, the literal 1,
    /// then nonce, model length in decimal and model hash. For example, nonce abc and length 42
    /// give a line starting GPM_MODEL_READY 1 abc 42.
    /// </summary>
    internal string ReadyLine => $"GPM_MODEL_READY 1 {Nonce} {ModelLength} {ModelSha256}\n";
}

internal class PdfWorkerSandboxCleanupException : IOException
{
    internal PdfWorkerSandboxCleanupException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Searches the whole exception tree, following InnerException links and checking every member
    /// of an AggregateException. It returns true if any node is a
    /// PdfWorkerOwnershipRetainedException, and a null node ends that branch as false.
    /// </summary>
    internal static bool IsRetainedOwnership(Exception? error) => error switch
    {
        null => false,
        PdfWorkerOwnershipRetainedException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(IsRetainedOwnership),
        _ => IsRetainedOwnership(error.InnerException)
    };

    /// <summary>
    /// Keeps both failures, primary first, inside one AggregateException, so the result is still a
    /// cleanup exception for callers that catch that type.
    /// </summary>
    internal static PdfWorkerSandboxCleanupException Combine(Exception primaryError, PdfWorkerSandboxCleanupException cleanupError) =>
        new("The PDF worker scratch directory could not be removed safely after another worker failure.",
            new AggregateException(primaryError, cleanupError));
}

internal sealed class PdfWorkerOwnershipRetainedException : PdfWorkerSandboxCleanupException
{
    internal PdfWorkerOwnershipRetainedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

internal sealed class PdfWorkerSandboxCleanup : IPdfWorkerSandboxCleanup
{
    /// <summary>
    /// Gives four attempts in total. The zero entry is never waited, because attempt 0 skips the
    /// sleep, so the waits before attempts two to four add up to 375 ms.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(25),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(250)
    };

    internal static PdfWorkerSandboxCleanup Instance { get; } = new();

    private readonly Action<string, bool> _deleteDirectory;
    private readonly Action<TimeSpan> _delay;

    /// <summary>
    /// Both delegates can be replaced so that deletion and waiting can be substituted; the defaults
    /// are a recursive Directory.Delete and a blocking Thread.Sleep.
    /// </summary>
    internal PdfWorkerSandboxCleanup(Action<string, bool>? deleteDirectory = null, Action<TimeSpan>? delay = null)
    {
        _deleteDirectory = deleteDirectory ?? Directory.Delete;
        _delay = delay ?? (duration => Thread.Sleep(duration));
    }

    public void DeleteOrThrow(string path)
    {
        // A blank path is treated as nothing to delete rather than as an error.
        if (string.IsNullOrWhiteSpace(path)) return;

        Exception? lastError = null;
        for (int attempt = 0; attempt < RetryDelays.Length; attempt++)
        {
            if (attempt != 0) _delay(RetryDelays[attempt]);
            try
            {
                // The reparse scan runs again on every attempt, before deleting. Its refusal is an
                // IOException, so it is retried like a locked file and ends up as the inner error
                // of the final cleanup exception.
                RequireNoReparseTree(path);
                _deleteDirectory(path, true);
                return;
            }
            catch (DirectoryNotFoundException)
            {
                // A directory that is already gone counts as success, including one removed
                // between attempts.
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
            }
        }
        // Only the last attempt's error is kept as the inner exception.
        throw new PdfWorkerSandboxCleanupException(
            "The PDF worker scratch directory could not be removed safely.",
            lastError ?? new IOException("The cleanup operation failed."));
    }

    internal static void RequireNoReparseAncestors(string path)
    {
        // Walks from the full path up to the root, checking the path itself and every ancestor.
        // Parts that do not exist are skipped, so a path not yet created passes.
        for (string? current = Path.GetFullPath(path);
             !string.IsNullOrWhiteSpace(current);
             current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("PDF worker cleanup refused a reparse point.");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    internal static void RequireNoReparseTree(string path)
    {
        RequireNoReparseAncestors(path);
        if (!Directory.Exists(path)) return;

        // Uses an iterative depth-first walk. Reparse entries are rejected before they could be
        // pushed, so the walk never descends through a link.
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(path));
        while (pending.TryPop(out var directory))
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("PDF worker cleanup refused a reparse point.");
                if ((attributes & FileAttributes.Directory) != 0)
                    pending.Push(entry);
            }
        }
    }
}

internal static class PdfWorkerTeardown
{
    /// <summary>
    /// Runs every non-null action in order, even after earlier ones fail, so one failing step does
    /// not skip the rest; all failures are reported together at the end.
    /// </summary>
    internal static void Run(params Action?[] actions)
    {
        List<Exception>? errors = null;
        foreach (var action in actions)
        {
            if (action == null) continue;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                (errors ??= new List<Exception>()).Add(ex);
            }
        }
        ThrowIfAny(errors);
    }

    internal static async Task<T> RunWithCleanupAsync<T>(Func<Task<T>> operation, Action cleanup)
    {
        T result = default!;
        List<Exception>? errors = null;
        try
        {
            // Cleanup runs after the operation whether it succeeded or threw, and the result is
            // returned only when neither failed.
            result = await operation().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors = new List<Exception>(1) { ex };
        }
        try
        {
            cleanup();
        }
        catch (Exception ex)
        {
            (errors ??= new List<Exception>()).Add(ex);
        }
        ThrowIfAny(errors);
        return result;
    }

    /// <summary>
    /// A single error is rethrown with its original stack trace. With several errors, any cleanup
    /// failure, including the ownership-retained subtype, turns the group into a
    /// PdfWorkerSandboxCleanupException; an operation error plus a cleanup error is one such case.
    /// Otherwise a plain AggregateException is thrown.
    /// </summary>
    private static void ThrowIfAny(List<Exception>? errors)
    {
        if (errors == null || errors.Count == 0) return;
        if (errors.Count == 1)
            ExceptionDispatchInfo.Capture(errors[0]).Throw();
        if (errors.Any(error => error is PdfWorkerSandboxCleanupException))
            throw new PdfWorkerSandboxCleanupException(
                "PDF worker scratch cleanup failed during multi-step teardown.",
                new AggregateException(errors));
        throw new AggregateException("Multiple PDF worker teardown operations failed.", errors);
    }
}
