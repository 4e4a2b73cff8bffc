namespace ZenviVia.PdfRenderer;

/// <summary>
/// Outcome sent to the host as a big-endian u32 in every response record. Success has its own
/// reply layout; every other value is followed by a native error and a message.
/// </summary>
internal enum WorkerStatus : uint
{
    Success = 0,
    ProtocolError = 1,
    InvalidPdf = 2,
    PasswordRequired = 3,
    UnsupportedSecurity = 4,
    UnsupportedInteractiveContent = 5,
    ResourceLimitExceeded = 6,
    RenderFailed = 7
}
