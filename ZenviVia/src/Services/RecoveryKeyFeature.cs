using System.ComponentModel;

namespace ZenviVia.Services;

/// <summary>
/// Whether the user-facing side of vault recovery is offered. The decision crosses into services by value,
/// as an instance of this type. <see cref="AsShipped"/> is the only value production constructs; the other
/// instances come from the test-only factories, which refuse to run outside a test run.
/// </summary>
public sealed class RecoveryKeyFeature
{
    private RecoveryKeyFeature(bool enabled) => UserFacingEnabled = enabled;

    /// <summary>The shipping value.</summary>
    public const bool UserFacingEnabledAsShipped = true;

    public bool UserFacingEnabled { get; }

    /// <summary>
    /// Test seam, not a switch: throws unless an xUnit assembly is loaded.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static RecoveryKeyFeature EnabledForTests() => ForTests(enabled: true);

    /// <inheritdoc cref="EnabledForTests"/>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static RecoveryKeyFeature DisabledForTests() => ForTests(enabled: false);

    private static RecoveryKeyFeature ForTests(bool enabled)
    {
        // The check is only a guard: it looks for any loaded assembly whose name starts with
        // "xunit", case-insensitively.
        if (!AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
            (assembly.GetName().Name ?? "").StartsWith("xunit", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                "RecoveryKeyFeature's test switches are a test seam and only arm inside a test run.");
        return new(enabled);
    }

    /// <summary>
    /// This is built once at type load and is the only instance production can obtain; the private
    /// constructor keeps anything else from creating another value.
    /// </summary>
    public static RecoveryKeyFeature AsShipped { get; } = new(UserFacingEnabledAsShipped);
}
