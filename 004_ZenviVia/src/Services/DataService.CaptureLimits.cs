namespace ZenviVia.Services;

public partial class DataService
{
    // A captured statement is stored sealed: the on-disk cap is CapturedPdfDoorFileMaxBytes and
    // the opened PDF is that less the AES-GCM envelope (version byte, nonce, tag).
    private static readonly long CapturedPdfMaxStoredBytes = CapturedPdfDoorFileMaxBytes;
    private static readonly long CapturedPdfMaxBytes = CapturedPdfDoorFileMaxBytes - ZenviVia.Core.AesGcmEnvelope.Overhead;

    // A statement's record (".meta.json") is a handful of fields; 64 KiB is far past any real one.
    private const long CapturedPdfSidecarMaxBytes = 64 * 1024;
    private const long CapturedPdfSidecarMaxStoredBytes = CapturedPdfSidecarMaxBytes + ZenviVia.Core.AesGcmEnvelope.Overhead;
}
