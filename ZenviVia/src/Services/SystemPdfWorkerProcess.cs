/*
 * Wraps an OS process as a PDF worker, exposing its id, exit state, handle and raw redirected
 * streams. When a confined image is given, Start blocks after launch until the image reported for
 * the process id matches it. If that takes longer than ConfinedImageDeadline, it kills the process
 * tree and throws.
 */
using System.Diagnostics;

namespace ZenviVia.Services;

internal sealed class SystemPdfWorkerProcess : IPdfWorkerProcess, IDisposable, IPdfOcrModelPreludeProcess
{
    private string? _confinedImage;
    private readonly Process _process;

    public SystemPdfWorkerProcess(Process process, PdfOcrModelPreludeBinding? modelPrelude = null, string? confinedImage = null)
    {
        _confinedImage = confinedImage;
        _process = process ?? throw new ArgumentNullException(nameof(process));
        ModelPrelude = modelPrelude;
    }

    internal static TimeSpan ConfinedImageDeadline { get; } = TimeSpan.FromSeconds(20);

    internal ProcessStartInfo StartInfo => _process.StartInfo;

    public PdfOcrModelPreludeBinding? ModelPrelude { get; }

    public int Id => _process.Id;
    public bool HasExited => _process.HasExited;
    public int ExitCode => _process.ExitCode;
    public nint Handle => _process.Handle;
    /// <summary>
    /// BaseStream bypasses the text readers and writers so bytes pass unchanged; the process must
    /// have been started with these streams redirected.
    /// </summary>
    public Stream StandardInput => _process.StandardInput.BaseStream;
    public Stream StandardOutput => _process.StandardOutput.BaseStream;
    public Stream StandardError => _process.StandardError.BaseStream;

    public bool Start()
    {
        _process.EnableRaisingEvents = true;
        bool started = _process.Start();
        if (started && _confinedImage != null)
            WaitForConfinedImage(_confinedImage);
        return started;
    }

    // Waits until the launcher has switched to the confined worker image, or
    // until the process exits on its own.
    private void WaitForConfinedImage(string expected)
    {
        var clock = Stopwatch.StartNew();
        // Polls about every millisecond. If the process exits before a match, the loop ends
        // quietly and Start still returns true, leaving the caller to check HasExited and
        // ExitCode.
        while (!_process.HasExited)
        {
            if (string.Equals(LinuxPdfWorkerSandbox.RunningImage(_process.Id), expected, StringComparison.Ordinal))
                return;
            if (clock.Elapsed > ConfinedImageDeadline)
            {
                // An InvalidOperationException from Kill is ignored so that the timeout error
                // below is still raised.
                try
                {
                    _process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }
                throw new InvalidOperationException("The sandbox launcher did not reach its confined worker image in time.");
            }
            Thread.Sleep(1);
        }
    }

    public Task WaitForExitAsync(CancellationToken cancellationToken = default) =>
        _process.WaitForExitAsync(cancellationToken);

    public void Kill(bool entireProcessTree) => _process.Kill(entireProcessTree);

    public void Dispose() => _process.Dispose();
}
