/*
 * Immutable records describing one household's categories, each with an id, name and income flag.
 */
namespace ZenviVia.Services;

public sealed record LocalCategoryOptionView(int CategoryId, string Name, bool IsIncome);
public sealed record LocalCategoryOptionsView(Guid HouseholdId, LocalCategoryOptionView[] Categories);
