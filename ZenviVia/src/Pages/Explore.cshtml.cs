/*
 * Shows the feature catalog from FeatureCatalogService, with its features grouped by pillar. GET
 * does nothing else.
 */
using ZenviVia.Services;

namespace ZenviVia.Pages;

public sealed class ExploreModel(FeatureCatalogService catalog) : PageModel
{
    public FeatureCatalogDocument Catalog => catalog.Catalog;

    public IEnumerable<IGrouping<FeaturePillar, FeatureCatalogItem>> Groups => catalog.GroupedFeatures();

    public void OnGet()
    {
    }
}
