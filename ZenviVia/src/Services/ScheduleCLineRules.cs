namespace ZenviVia.Services;

/// <summary>The category sets Schedule C classification reads, taken in one consistent read (DataService.BuildScheduleCLineRules).</summary>
public sealed record ScheduleCLineRules(
    IReadOnlySet<int> TransferCategoryIds,
    IReadOnlySet<int> AccountNamedCategoryIds,
    IReadOnlySet<int> OwnerDrawCategoryIds,
    IReadOnlySet<int> OwnerContributionCategoryIds,
    ScheduleCMappedCategories Mapped);

/// <summary>The stored Schedule C mapping rows, asked whether a category maps to a line the tax year's catalog knows.</summary>
public sealed class ScheduleCMappedCategories
{
    private readonly IReadOnlyList<Dictionary<string, string>> _rows;

    public ScheduleCMappedCategories(IReadOnlyList<Dictionary<string, string>> rows)
    {
        _rows = rows;
    }

    public bool IsMapped(int taxYear, int categoryId) =>
        _rows.Any(row => DataService.TryResolveScheduleCMappingRow(taxYear, row, out var mappedId, out _) && mappedId == categoryId);
}
