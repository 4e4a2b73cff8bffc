/*
 * Declares enums for PDF worker processes: the role, the host platform, the sandbox mechanism and
 * the reason it was chosen, the AppContainer profile, and whether sandboxing is required;
 * Compatibility is the zero default requirement.
 */
namespace ZenviVia.Services;

internal enum PdfWorkerAppContainerProfile
{
    Renderer,
    Tesseract,
}

internal enum PdfWorkerHostPlatform
{
    Windows,
    Linux,
    MacOS,
}

internal enum PdfWorkerRole
{
    Renderer,
    Ocr,
}

internal enum PdfWorkerSandboxMechanism
{
    OrdinaryProcess,
    WindowsAppContainer,
    LinuxLandlock,
    MacOSSeatbelt,
}

internal enum PdfWorkerSandboxReason
{
    WindowsDefault,
    ExplicitRendererRollback,
    ExplicitInjectedControl,
    UnixSandboxNotImplemented,
    LinuxDefault,
    LinuxLandlockUnavailable,
    MacOSDefault,
}

internal enum PdfWorkerSandboxRequirement
{
    Compatibility,
    Required,
}
