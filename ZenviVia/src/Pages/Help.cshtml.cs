using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Help &amp; feature-catalog page, backed by <see cref="FeatureCatalogService"/>.
/// </summary>
public class HelpModel : PageModel {
    private readonly FeatureCatalogService _catalog;
    private readonly RecoveryKeyFeature _recoveryKeyFeature;

    public HelpModel(FeatureCatalogService catalog, RecoveryKeyFeature recoveryKeyFeature) {
        _catalog = catalog;
        _recoveryKeyFeature = recoveryKeyFeature;
    }

    /// <summary>
    /// Read-only page model. All content comes from the injected catalog and recovery-key feature,
    /// and OnGet does no work.
    /// </summary>
    public FeatureCatalogDocument Catalog => _catalog.Catalog;

    /// <summary>Catalog features grouped by pillar.</summary>
    public IEnumerable<IGrouping<FeaturePillar, FeatureCatalogItem>> Groups => _catalog.GroupedFeatures();

    /// <summary>True when recovery keys are offered to users.</summary>
    public bool RecoveryKeysOffered => _recoveryKeyFeature.UserFacingEnabled;

    public void OnGet() { }
}
