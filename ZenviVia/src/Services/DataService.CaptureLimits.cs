namespace ZenviVia.Services;

public partial class DataService
{
    // A statement's record (".meta.json") is a handful of fields; 64 KiB is far past any real one.
    private const long CapturedPdfSidecarMaxBytes = 64 * 1024;
    private const long CapturedPdfSidecarMaxStoredBytes = CapturedPdfSidecarMaxBytes + ZenviVia.Core.AesGcmEnvelope.Overhead;
}
