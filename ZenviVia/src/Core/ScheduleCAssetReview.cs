/*
 * Immutable pairing of an asset with its organizer answers.
 */
namespace ZenviVia.Core;

public sealed record ScheduleCAssetReview(
    BusinessAsset Asset,
    ScheduleCAssetOrganizer Organizer);
