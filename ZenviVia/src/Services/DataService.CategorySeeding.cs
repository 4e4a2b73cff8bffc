/*
 * Adds a fixed list of starter categories, skipping any whose trimmed name already exists in any
 * letter case, and reports how many were added and how many were already there.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    public static int SeedCategoryCount => _seedCategories.Count;

    public CategorySeedResult? SeedStarterCategoriesIfSparse() =>
        LoadCategories().Count < 10 ? SeedCommonCategories() : null;

    public CategorySeedResult SeedCommonCategories()
    {
        var existing = new HashSet<string>(
            LoadCategories().Select(c => CategoryNameIdentity.TrimEdges(c.Name)),
            StringComparer.OrdinalIgnoreCase);

        var added = new List<string>();
        int alreadyPresent = 0;
        foreach (var seed in _seedCategories)
        {
            if (existing.Contains(seed.Name)) { alreadyPresent++; continue; }
            // A seed that the append itself reports as already existing is neither added nor
            // counted as already present.
            if (AppendCategory(seed.Name, seed.IsIncome).AlreadyExisted) continue;
            added.Add(seed.Name);
            // Recording the name stops a repeated seed from being appended twice in one run.
            existing.Add(seed.Name);
        }

        return new CategorySeedResult(added.Count, alreadyPresent, added);
    }
}
