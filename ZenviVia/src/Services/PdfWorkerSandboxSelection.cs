using System.Diagnostics.CodeAnalysis;

namespace ZenviVia.Services;

/// <summary>The mechanism chosen for a PDF worker, and why it was chosen.</summary>
internal readonly record struct PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism Mechanism, PdfWorkerSandboxReason Reason);
