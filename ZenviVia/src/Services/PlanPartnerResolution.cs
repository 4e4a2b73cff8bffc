namespace ZenviVia.Services;

/// <summary>
/// Resolved plan members from a user-chosen Plan Setup designation.
/// Notices carry the lines emitted during resolution.
/// </summary>
public sealed record PlanPartnerResolution(
    Partner Primary,
    Partner? Spouse,
    IReadOnlyList<string> Notices)
{
    /// <summary>Empty resolution with no partners and no notices.</summary>
    public static PlanPartnerResolution None { get; } =
        new(null!, null, Array.Empty<string>());
}
