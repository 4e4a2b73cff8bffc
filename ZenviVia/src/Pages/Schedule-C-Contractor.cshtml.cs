using ZenviVia.Core;

namespace ZenviVia.Pages;

/// <summary>
/// One editable contractor review for the given tax year.
/// </summary>
public sealed record ScheduleCContractorFormView(int Year, ScheduleCContractorReview Review);
