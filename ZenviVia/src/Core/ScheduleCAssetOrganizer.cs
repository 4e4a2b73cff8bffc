/*
 * Stores one asset's organizer answers as mutable properties keyed by AssetId, mixing
 * carried-forward amounts with free-text review flags.
 */
namespace ZenviVia.Core;

public sealed class ScheduleCAssetOrganizer
{
    public int AssetId { get; set; }

    /// <summary>
    /// Nullable, so an unknown date stays null rather than becoming DateTime.MinValue.
    /// </summary>
    public DateTime? PlacedInServiceDate { get; set; }

    public string PropertyClass { get; set; } = "";

    public decimal BeginningAdjustedBasis { get; set; }

    public decimal PriorDepreciation { get; set; }

    public decimal Section179Carryover { get; set; }

    public string DepreciationMethod { get; set; } = "";

    public string BonusTreatment { get; set; } = "";

    public string PriorAmountsReviewed { get; set; } = "";

    public string RecordsComplete { get; set; } = "";

    public string DispositionStatus { get; set; } = "";

    /// <summary>
    /// Proceeds and expenses stay separate; nothing here nets them.
    /// </summary>
    public decimal DispositionProceeds { get; set; }

    public decimal DispositionExpenses { get; set; }

    public string Notes { get; set; } = "";
}
