/*
 * Runs one PDF render as a child worker that talks to its parent only over standard input and
 * output. Main reads a challenge, answers with a hello carrying the runtime identity, renders one
 * request, writes the result and a closure checkpoint, then waits for the parent's acknowledgement
 * of that challenge. Any exception becomes a failure message on the same output stream.
 */
namespace ZenviVia.PdfRenderer;

internal static class Program
{
    internal static int Main(string[] args)
    {
        LinuxSandboxLauncher.ExecIfRequested();
        ParentDeathWatchdog.Arm();
        var output = Console.OpenStandardOutput();
        try
        {
            // A rejected command line is reported in-band and still exits 0, as every failure the
            // worker manages to write does.
            if (args.Length != 0)
            {
                WorkerProtocol.WriteFailure(output, WorkerStatus.ProtocolError, 0,
                    "The PDF renderer does not accept command-line arguments.");
                return 0;
            }
            var input = Console.OpenStandardInput();
            var challenge = WorkerProtocol.ReadChallenge(input);
            var identity = RuntimeExecutionIdentity.Capture();
            WorkerProtocol.WriteHello(output, challenge, identity);
            var document = PdfiumDocumentRenderer.Render(WorkerProtocol.ReadRequest(input));
            WorkerProtocol.WriteSuccess(output, document);
            // The checkpoint follows the success message, and Main returns only after the
            // acknowledgement read finishes.
            WorkerProtocol.WriteClosureCheckpoint(output, challenge);
            WorkerProtocol.ReadAcceptanceAcknowledgement(input, challenge);
            return 0;
        }
        catch (WorkerFailure exception)
        {
            return TryWriteFailure(output, exception.Status, exception.NativeError, exception.PublicMessage);
        }
        catch (OutOfMemoryException)
        {
            return TryWriteFailure(output, WorkerStatus.ResourceLimitExceeded, 0,
                "The PDF exceeded the local renderer memory limit.");
        }
        catch (DllNotFoundException)
        {
            return TryWriteFailure(output, WorkerStatus.RenderFailed, 0,
                "The local PDF renderer is unavailable.");
        }
        catch (EntryPointNotFoundException)
        {
            return TryWriteFailure(output, WorkerStatus.RenderFailed, 0,
                "The local PDF renderer is incompatible with this worker.");
        }
        catch (BadImageFormatException)
        {
            return TryWriteFailure(output, WorkerStatus.RenderFailed, 0,
                "The local PDF renderer is incompatible with this computer.");
        }
        catch (Exception)
        {
            return TryWriteFailure(output, WorkerStatus.RenderFailed, 0, "Local PDF rendering failed.");
        }
    }

    /// <summary>
    /// Exit code 0 means a status message reached the output; 3 means writing the failure itself
    /// threw.
    /// </summary>
    private static int TryWriteFailure(Stream output, WorkerStatus status, uint nativeError, string message)
    {
        try
        {
            WorkerProtocol.WriteFailure(output, status, nativeError, message);
            return 0;
        }
        catch
        {
            return 3;
        }
    }
}

/// <summary>
/// Record equality compares the Sha256 array by reference, not by its bytes.
/// </summary>
internal sealed record RuntimeFileIdentity(string Path, long Length, byte[] Sha256);
