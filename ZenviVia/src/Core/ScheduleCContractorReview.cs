/*
 * Screens one vendor's year-to-date payments against a reporting threshold.
 */
namespace ZenviVia.Core;

public sealed record ScheduleCContractorReview(
    string VendorName,
    decimal YtdPaid,
    int PaymentCount,
    decimal ReportingThreshold,
    ScheduleCContractorOrganizer Organizer)
{
    /// <summary>
    /// Inclusive: paying exactly the threshold meets the screen.
    /// </summary>
    public bool MeetsDollarScreen => YtdPaid >= ReportingThreshold;

    /// <summary>
    /// Any one condition suffices; the FilingRequirement match is exact and case-sensitive.
    /// </summary>
    public bool NeedsOrganizer =>
        MeetsDollarScreen
        || Organizer.BackupWithholdingAmount > 0m
        || Organizer.FilingRequirement is "required" or "preparer-review";
}
