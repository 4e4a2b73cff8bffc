/*
 * Bundles every input a readiness check reads into one init-only object. Each reference property
 * defaults to a new instance or an empty array, so a caller can omit any section and consumers
 * still see no nulls unless one is set explicitly. The boolean flags are set independently of the
 * collections.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCTaxReadinessFacts
{
    public ScheduleCReport ScheduleC { get; init; } = new();

    public ScheduleCIdentity Identity { get; init; } = new();

    public ScheduleCTaxOrganizer Organizer { get; init; } = new();

    public bool HasMileage { get; init; }

    public decimal LoggedBusinessMiles { get; init; }

    /// <summary>
    /// Empty by default so consumers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<ScheduleCVehicleOrganizer> Vehicles { get; init; } = Array.Empty<ScheduleCVehicleOrganizer>();

    public IReadOnlyList<ScheduleCContractorReview> Contractors { get; init; } = Array.Empty<ScheduleCContractorReview>();

    public HomeOfficeCalculation HomeOffice { get; init; } = new();

    public ScheduleCHomeOfficeOrganizer HomeOfficeOrganizer { get; init; } = new();

    /// <summary>
    /// Not tied to Assets; a caller can set this true while leaving the list empty, or the reverse.
    /// </summary>
    public bool HasAssets { get; init; }

    public bool HasActualHomeOffice { get; init; }

    public IReadOnlyList<ScheduleCAssetReview> Assets { get; init; } = Array.Empty<ScheduleCAssetReview>();

    public ScheduleCCogsOrganizer Cogs { get; init; } = new();

    public ScheduleCAccrualOrganizer Accrual { get; init; } = new();

    public ScheduleCReturnHandoff ReturnHandoff { get; init; } = new();

    public bool RequireReturnHandoff { get; init; }
}
