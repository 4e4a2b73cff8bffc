/*
 * Immutable records carry a household's category list and the requests to add or remove a
 * category, each stamped with two revision strings.
 */
namespace ZenviVia.Services;

public sealed record LocalCategoryEditorView(Guid HouseholdId, string Revision, string CatalogRevision, LocalCategoryOptionView[] Categories);
/// <summary>
/// IsIncome is false when a caller omits it.
/// </summary>
public sealed record LocalCategoryCreateCommand(Guid HouseholdId, string ExpectedRevision, string ExpectedCatalogRevision, Guid RequestId, string Name, bool IsIncome = false);
public sealed record LocalCategoryRemoveCommand(Guid HouseholdId, string ExpectedRevision, string ExpectedCatalogRevision, Guid RequestId, int CategoryId);
