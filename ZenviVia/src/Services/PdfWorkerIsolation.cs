/*
 * Maps a PDF worker role, a host platform, a requirement level and the
 * GPM_PDF_WORKER_LOW_INTEGRITY override to a sandbox mechanism and a reason. Windows uses
 * AppContainer, Linux uses Landlock when the kernel reports ABI 3 or higher, and macOS uses
 * Seatbelt. Other cases fall back to an ordinary process, but only where the requirement allows
 * it. The overloads without parameters read the current platform, the environment and the Landlock
 * state, then defer to overloads that take these as arguments. SelectRequired turns every refusal
 * from Select into a PdfWorkerSandboxUnavailableException with user-facing text, and
 * SelectInjected skips the environment override altogether.
 */
namespace ZenviVia.Services;

/// <summary>
/// Decides which isolation the PDF workers run under. A required worker either starts through
/// a named mechanism or this refuses, so a missing capability never becomes an ordinary child.
/// </summary>
internal static class PdfWorkerIsolation
{
    /// <summary>
    /// The only accepted values are exactly "0" (ordinary-process rollback) and "1"; any other
    /// non-null value throws InvalidOperationException, and an unset variable means the default
    /// sandbox.
    /// </summary>
    internal const string LowIntegrityEnvironmentVariable = "GPM_PDF_WORKER_LOW_INTEGRITY";

    /// <summary>
    /// Whether the renderer runs in a sandbox rather than as an ordinary process. The
    /// environment variable keeps the retail rollback available.
    /// </summary>
    internal static bool UseLowIntegrityRenderer
        => Resolve(Environment.GetEnvironmentVariable(LowIntegrityEnvironmentVariable));

    /// <summary>
    /// Checks Windows, then Linux, then macOS; any other OS throws, so the default branch of Select
    /// is reached only when a caller passes some other defined platform explicitly.
    /// </summary>
    internal static PdfWorkerHostPlatform CurrentPlatform
    {
        get
        {
            if (OperatingSystem.IsWindows()) return PdfWorkerHostPlatform.Windows;
            if (OperatingSystem.IsLinux()) return PdfWorkerHostPlatform.Linux;
            if (OperatingSystem.IsMacOS()) return PdfWorkerHostPlatform.MacOS;
            // Select(role, requirement) and Resolve let this propagate, while SelectRequired
            // converts it into the user-facing unavailable message.
            throw new PlatformNotSupportedException($"PDF worker sandbox selection does not recognize this host platform.");
        }
    }

    /// <summary>
    /// Picks the mechanism for a role on the current platform, honouring the renderer's
    /// compatibility override from the environment.
    /// </summary>
    internal static PdfWorkerSandboxSelection Select(
        PdfWorkerRole role,
        PdfWorkerSandboxRequirement requirement = PdfWorkerSandboxRequirement.Compatibility)
        => Select(role, CurrentPlatform, requirement,
            Environment.GetEnvironmentVariable(LowIntegrityEnvironmentVariable), LinuxPdfWorkerSandbox.CurrentLandlockAbi);

    /// <summary>
    /// Example on Windows for the renderer: a null override gives AppContainer, "0" under
    /// Compatibility gives an ordinary process, "0" under Required throws, and "2" throws under
    /// either requirement.
    /// </summary>
    internal static PdfWorkerSandboxSelection Select(
        PdfWorkerRole role,
        PdfWorkerHostPlatform platform,
        PdfWorkerSandboxRequirement requirement,
        string? rendererOverride,
        int linuxLandlockAbi)
    {
        // Integers cast to these enums outside their declared members are rejected here, so an
        // undefined platform cannot quietly land in the default branch.
        if (!Enum.IsDefined(role)) throw new ArgumentOutOfRangeException(nameof(role));
        if (!Enum.IsDefined(platform)) throw new ArgumentOutOfRangeException(nameof(platform));
        if (!Enum.IsDefined(requirement)) throw new ArgumentOutOfRangeException(nameof(requirement));

        switch (platform)
        {
            case PdfWorkerHostPlatform.Windows:
                // On Windows the OCR worker ignores the override and always gets AppContainer.
                if (role == PdfWorkerRole.Ocr)
                    return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.WindowsAppContainer, PdfWorkerSandboxReason.WindowsDefault);
                if (!ResolveWindowsRendererOverride(rendererOverride))
                {
                    if (requirement == PdfWorkerSandboxRequirement.Required)
                        throw new InvalidOperationException("A required renderer sandbox cannot use the explicit ordinary-process rollback.");
                    return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.OrdinaryProcess, PdfWorkerSandboxReason.ExplicitRendererRollback);
                }
                return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.WindowsAppContainer, PdfWorkerSandboxReason.WindowsDefault);

            case PdfWorkerHostPlatform.Linux:
                // The Linux renderer may still opt out explicitly; that is the ordinary-process
                // rollback rather than an implicit degradation.
                if (role == PdfWorkerRole.Renderer)
                    return SelectLinuxRenderer(requirement, rendererOverride, linuxLandlockAbi);
                // Roles other than the renderer ignore the override on Linux; only the Landlock
                // ABI and the requirement decide.
                return SelectLinux(role, requirement == PdfWorkerSandboxRequirement.Required, linuxLandlockAbi);

            case PdfWorkerHostPlatform.MacOS:
                // On macOS no capability check is made, so every role gets Seatbelt unless the
                // renderer's override is "0".
                return SelectMacOS(role, requirement, rendererOverride);

            default:
                // A "0" or missing override falls through to the requirement check, so a
                // Compatibility renderer here gets an ordinary process with
                // UnixSandboxNotImplemented rather than ExplicitRendererRollback.
                if (role == PdfWorkerRole.Renderer && rendererOverride is not null
                    && !string.Equals(rendererOverride, "0", StringComparison.Ordinal))
                {
                    if (!string.Equals(rendererOverride, "1", StringComparison.Ordinal))
                        ThrowInvalidRendererOverride();
                    // Thrown even under Compatibility, because "1" asks for a mechanism this
                    // platform has no branch for.
                    throw new PlatformNotSupportedException("GPM_PDF_WORKER_LOW_INTEGRITY=1 asks for a Windows AppContainer, which this platform cannot provide.");
                }
                if (requirement == PdfWorkerSandboxRequirement.Required)
                    throw new PlatformNotSupportedException($"A required {role.ToString().ToLowerInvariant()} sandbox is not implemented on {platform}.");
                return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.OrdinaryProcess, PdfWorkerSandboxReason.UnixSandboxNotImplemented);
        }
    }

    private static PdfWorkerSandboxSelection SelectMacOS(
        PdfWorkerRole role, PdfWorkerSandboxRequirement requirement, string? rendererOverride)
    {
        // "1" is only validated here; it gives the same Seatbelt result as an unset override.
        if (role == PdfWorkerRole.Renderer && rendererOverride is not null)
        {
            if (string.Equals(rendererOverride, "0", StringComparison.Ordinal))
            {
                if (requirement == PdfWorkerSandboxRequirement.Required)
                    throw new InvalidOperationException("A required renderer sandbox cannot use the explicit ordinary-process rollback.");
                return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.OrdinaryProcess, PdfWorkerSandboxReason.ExplicitRendererRollback);
            }
            if (!string.Equals(rendererOverride, "1", StringComparison.Ordinal))
                ThrowInvalidRendererOverride();
        }
        return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.MacOSSeatbelt, PdfWorkerSandboxReason.MacOSDefault);
    }

    /// <summary>
    /// An explicit "1" makes the Linux renderer's sandbox mandatory; an explicit "0" is the
    /// ordinary-process rollback, which a required sandbox refuses.
    /// </summary>
    private static PdfWorkerSandboxSelection SelectLinuxRenderer(
        PdfWorkerSandboxRequirement requirement, string? rendererOverride, int linuxLandlockAbi)
    {
        bool demanded = requirement == PdfWorkerSandboxRequirement.Required;
        if (rendererOverride is not null)
        {
            if (string.Equals(rendererOverride, "0", StringComparison.Ordinal))
            {
                if (demanded)
                    throw new InvalidOperationException("A required renderer sandbox cannot use the explicit ordinary-process rollback.");
                return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.OrdinaryProcess, PdfWorkerSandboxReason.ExplicitRendererRollback);
            }
            if (!string.Equals(rendererOverride, "1", StringComparison.Ordinal))
                ThrowInvalidRendererOverride();
            // An explicit "1" makes the sandbox mandatory even under Compatibility. For example,
            // "1" with ABI 2 throws, whereas an unset override with ABI 2 gives an ordinary
            // process with LinuxLandlockUnavailable.
            demanded = true;
        }
        return SelectLinux(PdfWorkerRole.Renderer, demanded, linuxLandlockAbi);
    }

    private static PdfWorkerSandboxSelection SelectLinux(PdfWorkerRole role, bool demanded, int linuxLandlockAbi)
    {
        // ABI 3 is the threshold; any value below it, including zero or a negative value, fails.
        // For example, ABI 5 gives Landlock, and ABI 2 either throws or degrades, depending on
        // demanded.
        if (linuxLandlockAbi >= 3)
            return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.LinuxLandlock, PdfWorkerSandboxReason.LinuxDefault);
        if (demanded)
            throw new PlatformNotSupportedException(
                $"A required {role.ToString().ToLowerInvariant()} sandbox needs Landlock ABI 3 (Linux 6.2 or later); this kernel reports {linuxLandlockAbi}.");
        return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.OrdinaryProcess, PdfWorkerSandboxReason.LinuxLandlockUnavailable);
    }

    /// <summary>The required form the worker-process boundary uses.</summary>
    internal static PdfWorkerSandboxSelection SelectRequired(PdfWorkerRole role)
    {
        PdfWorkerHostPlatform platform;
        // An unrecognised OS becomes the generic unavailable message instead of a bare
        // PlatformNotSupportedException.
        try { platform = CurrentPlatform; }
        catch (PlatformNotSupportedException ex)
        {
            throw new PdfWorkerSandboxUnavailableException(
                "Scanned-PDF reading is unavailable because its sandbox (a locked-down space that limits what it can touch) " +
                "cannot start on this computer. Text-based PDFs and other imports still work.", ex);
        }
        // Passes the whole probe rather than just the ABI, so a Linux refusal can name the
        // specific cause.
        return SelectRequired(role, platform, Environment.GetEnvironmentVariable(LowIntegrityEnvironmentVariable), LinuxPdfWorkerSandbox.CurrentLandlockProbe);
    }

    /// <summary>
    /// Wraps a plain ABI number in a probe so that callers with only a number reach the same path.
    /// </summary>
    internal static PdfWorkerSandboxSelection SelectRequired(
        PdfWorkerRole role, PdfWorkerHostPlatform platform, string? rendererOverride, int linuxLandlockAbi)
        => SelectRequired(role, platform, rendererOverride, LinuxLandlockProbe.WithAbi(linuxLandlockAbi));

    internal static PdfWorkerSandboxSelection SelectRequired(
        PdfWorkerRole role, PdfWorkerHostPlatform platform, string? rendererOverride, LinuxLandlockProbe linuxLandlockProbe)
    {
        PdfWorkerSandboxSelection selection;
        try
        {
            // Required makes each branch of Select throw instead of degrading, and the probe's
            // UsableAbi stands in for the raw ABI.
            selection = Select(role, platform, PdfWorkerSandboxRequirement.Required, rendererOverride, linuxLandlockProbe.UsableAbi);
        }
        catch (PlatformNotSupportedException ex) when (platform == PdfWorkerHostPlatform.Linux)
        {
            throw new PdfWorkerSandboxUnavailableException(LinuxRefusalMessage(linuxLandlockProbe), ex);
        }
        catch (PlatformNotSupportedException ex)
        {
            throw new PdfWorkerSandboxUnavailableException(
                "Scanned-PDF reading is unavailable because its sandbox (a locked-down space that limits what it can touch) " +
                "cannot start on this computer. Text-based PDFs and other imports still work.", ex);
        }
        catch (InvalidOperationException ex)
        {
            throw new PdfWorkerSandboxUnavailableException(
                $"Scanned-PDF reading is unavailable because the {LowIntegrityEnvironmentVariable} environment variable turns off its sandbox " +
                "(a locked-down space that limits what it can touch) or has a value the app does not accept. Remove that " +
                "variable and restart BrimeMex to turn scanned-PDF reading back on.", ex);
        }
        // Rejects an ordinary-process result even if Select returns one under Required, so the
        // refusal does not depend on every branch of Select checking the requirement.
        if (selection.Mechanism == PdfWorkerSandboxMechanism.OrdinaryProcess)
            throw new PdfWorkerSandboxUnavailableException(
                "Scanned-PDF reading is unavailable because its sandbox (a locked-down space that limits what it can touch) " +
                "cannot start on this computer. Text-based PDFs and other imports still work.", null);
        return selection;
    }

    /// <summary>
    /// The user-facing message a required Linux sandbox gives when its kernel cannot enforce it,
    /// naming the fix for each cause: a kernel too old for Landlock, or Landlock turned off at boot.
    /// </summary>
    internal static string LinuxRefusalMessage(LinuxLandlockProbe probe) => probe.Outcome switch
    {
        LinuxLandlockProbeOutcome.NotInKernel =>
            "Scanned-PDF reading is unavailable on this computer. It needs Linux kernel 6.2 or newer to run its text recognition (OCR) in a sandbox, a locked-down space that limits what it can touch. "
            + "On Ubuntu 22.04, run sudo apt install linux-generic-hwe-22.04 and restart, or upgrade to Ubuntu 24.04. "
            + "Text-based PDFs and other imports still work.",
        LinuxLandlockProbeOutcome.Reported when probe.Abi is >= 1 and < 3 =>
            "Scanned-PDF reading is unavailable on this computer. It needs Linux kernel 6.2 or newer to run its text recognition (OCR) in a sandbox, a locked-down space that limits what it can touch. "
            + "On Ubuntu 22.04, run sudo apt install linux-generic-hwe-22.04 and restart, or upgrade to Ubuntu 24.04. "
            + "Text-based PDFs and other imports still work.",
        LinuxLandlockProbeOutcome.DisabledAtBoot =>
            "Scanned-PDF reading is unavailable on this computer. Its text recognition (OCR) runs in a sandbox, a locked-down space that limits what it can touch, and that sandbox relies on a Linux security feature called Landlock. "
            + "Landlock is turned off in this computer's kernel boot settings. "
            + "To turn it on, add landlock to the end of the comma-separated list in the lsm= (Linux security modules) boot setting, keeping the names already there (for example, lsm=apparmor becomes lsm=apparmor,landlock), then restart. "
            + "Text-based PDFs and other imports still work.",
        _ => "Scanned-PDF reading is unavailable because its sandbox (a locked-down space that limits what it can touch) " +
             "cannot start on this computer. Text-based PDFs and other imports still work.",
    };

    /// <summary>
    /// The mechanism for an injected test control: an explicit AppContainer on Windows, or an
    /// ordinary process, which a required sandbox refuses.
    /// </summary>
    internal static PdfWorkerSandboxSelection SelectInjected(
        PdfWorkerRole role, bool useAppContainer, PdfWorkerSandboxRequirement requirement
    ) => SelectInjected(role, CurrentPlatform, useAppContainer, requirement);

    /// <summary>
    /// Ignores the environment override and the Landlock state; both the AppContainer and the
    /// ordinary-process outcome carry ExplicitInjectedControl as the reason.
    /// </summary>
    internal static PdfWorkerSandboxSelection SelectInjected(
        PdfWorkerRole role,
        PdfWorkerHostPlatform platform,
        bool useAppContainer,
        PdfWorkerSandboxRequirement requirement
    )
    {
        if (!Enum.IsDefined(role)) throw new ArgumentOutOfRangeException(nameof(role));
        if (!Enum.IsDefined(platform)) throw new ArgumentOutOfRangeException(nameof(platform));
        if (!Enum.IsDefined(requirement)) throw new ArgumentOutOfRangeException(nameof(requirement));

        if (useAppContainer)
        {
            // Throws even under Compatibility, because AppContainer is the only sandbox this
            // control can ask for.
            if (platform != PdfWorkerHostPlatform.Windows)
                throw new PlatformNotSupportedException("The injected Windows AppContainer mechanism is unavailable on this platform.");
            return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.WindowsAppContainer, PdfWorkerSandboxReason.ExplicitInjectedControl);
        }
        // With no AppContainer requested, a Required worker has nothing acceptable left, so this
        // refuses rather than return an ordinary process.
        if (requirement == PdfWorkerSandboxRequirement.Required)
            throw new InvalidOperationException(
                "A required " + role.ToString().ToLowerInvariant() + " sandbox cannot use an injected ordinary-process control.");
        return new PdfWorkerSandboxSelection(PdfWorkerSandboxMechanism.OrdinaryProcess, PdfWorkerSandboxReason.ExplicitInjectedControl);
    }

    /// <summary>
    /// True unless the renderer would run as an ordinary process under Compatibility. For example,
    /// Linux with ABI 2 and no override gives false, and Windows with "1" gives true. Invalid
    /// values and unrecognised platforms throw.
    /// </summary>
    internal static bool Resolve(string? value) => Select(PdfWorkerRole.Renderer, CurrentPlatform,
        PdfWorkerSandboxRequirement.Compatibility, value, LinuxPdfWorkerSandbox.CurrentLandlockAbi
    ).Mechanism != PdfWorkerSandboxMechanism.OrdinaryProcess;

    private static bool ResolveWindowsRendererOverride(string? value)
    {
        // An unset variable counts as "1", so the Windows renderer gets AppContainer by default.
        if (value is null || string.Equals(value, "1", StringComparison.Ordinal)) return true;
        if (string.Equals(value, "0", StringComparison.Ordinal)) return false;
        ThrowInvalidRendererOverride();
        // ThrowInvalidRendererOverride is a void method, so a return statement is still needed
        // here, though this line is never reached.
        return false;
    }

    /// <summary>
    /// Uses InvalidOperationException so that SelectRequired maps a bad value to the message that
    /// names the environment variable.
    /// </summary>
    private static void ThrowInvalidRendererOverride()
        => throw new InvalidOperationException($"{LowIntegrityEnvironmentVariable} must be exactly '0' or '1'.");
}
