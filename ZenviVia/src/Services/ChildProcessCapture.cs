using System.Text;
using System.Threading;

namespace ZenviVia.Services;

/// <summary>Single-owner termination gate for one child process: the supplied stop-and-confirm
/// operation runs at most once, and every caller shares its task.</summary>
internal sealed class ChildProcessTerminationCoordinator
{
    private readonly Func<Task<bool>> _stopOnceAsync;
    private readonly object _sync = new();
    private Task<bool>? _terminationTask;

    public ChildProcessTerminationCoordinator(Func<Task<bool>> stopAndConfirmExitAsync)
    {
        _stopOnceAsync = stopAndConfirmExitAsync;
    }

    /// <summary>Starts the stop/confirmation operation off the caller's synchronization path and
    /// permanently shares that one task with every later caller.</summary>
    internal Task<bool> StopOnceAsync()
    {
        lock (_sync)
        {
            // Task.Run keeps the stop operation off the lock and off the caller's thread; ??=
            // under the lock makes the first caller's task the one every later caller receives.
            return _terminationTask ??= Task.Run(_stopOnceAsync);
        }
    }
}

/// <summary>Overflow signal shared by the output readers of one child process. Once set, its token
/// is cancelled and the process stop has been requested.</summary>
internal sealed class ChildProcessOutputLimitSignal : IDisposable
{
    private readonly ChildProcessTerminationCoordinator _termination;
    private readonly CancellationTokenSource _cancellation = new();
    private int _exceeded;

    public ChildProcessOutputLimitSignal(ChildProcessTerminationCoordinator termination)
    {
        _termination = termination;
    }

    internal CancellationToken Token => _cancellation.Token;

    internal bool IsExceeded => Volatile.Read(ref _exceeded) != 0;

    /// <summary>Mark the cap as exceeded, cancel the readers, and request the forced stop, only on
    /// the first overflow report.</summary>
    internal void ReportExceeded()
    {
        // Only the first overflow report proceeds; concurrent readers of stdout and stderr that
        // both overflow cancel and request the stop once.
        if (Interlocked.CompareExchange(ref _exceeded, 1, 0) != 0) return;

        // Cancelling first stops the sibling reader before the stop is requested; the returned
        // task is not awaited here, so a report never blocks on process exit.
        _cancellation.Cancel();
        _termination.StopOnceAsync();
    }

    public void Dispose()
    {
        _cancellation.Dispose();
    }
}

/// <summary>Incremental UTF-8 reader that never holds more than the cap plus one stream probe.</summary>
internal static class BoundedChildProcessOutput
{
    internal static async Task<string> ReadUtf8Async(
        Stream stream,
        int maxBytes,
        ChildProcessOutputLimitSignal limitSignal,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(limitSignal);
        if (maxBytes < 1) throw new ArgumentOutOfRangeException(nameof(maxBytes));

        // The buffer is at most 8 KiB and one byte longer than the cap allows, so a single read
        // can prove the cap was passed; with maxBytes 10 it is 11 bytes.
        var buffer = new byte[Math.Min(maxBytes, 8 * 1024 - 1) + 1];
        using var captured = new MemoryStream(Math.Min(maxBytes, 32 * 1024));
        while (true)
        {
            int remaining = maxBytes - checked((int)captured.Length);
            // Asking for one byte beyond the remaining room distinguishes output of exactly
            // maxBytes, which ends with read 0, from output that overflows.
            int requested = checked((int)Math.Min(buffer.Length, remaining + 1L));
            int read = await stream.ReadAsync(buffer.AsMemory(0, requested), cancellationToken)
                .ConfigureAwait(false);
            // End of stream: decode only the written length, since GetBuffer can expose unused
            // capacity past it.
            if (read == 0)
            {
                return Encoding.UTF8.GetString(captured.GetBuffer(), 0, checked((int)captured.Length));
            }

            // Any byte beyond the cap is an overflow; the overflowing bytes are discarded and the
            // readers are cancelled before the exception leaves.
            if (read > remaining)
            {
                limitSignal.ReportExceeded();
                throw new ChildProcessOutputLimitExceededException();
            }
            captured.Write(buffer, 0, read);
        }
    }

    private sealed class ChildProcessOutputLimitExceededException : Exception
    {
        public ChildProcessOutputLimitExceededException()
            : base("Child-process output exceeded its byte limit.")
        {
        }
    }
}
