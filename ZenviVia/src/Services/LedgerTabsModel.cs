namespace ZenviVia.Services;

/// <summary>
/// One ledger tab link as a record the page hands to the tabs partial.
/// <paramref name="Key" /> names the floor for the flipbook hooks;
/// <paramref name="IsCurrent" /> marks the tab whose floor the reader is
/// already on, so that floor is spared the flipbook flash.
/// </summary>
public sealed record LedgerTabModel(string Key, string Label, string Href, bool IsCurrent);

/// <summary>
/// One entry of the fixed ledger tab ordering as data: the floor's key,
/// its label and link, and the route aliases that also count as that floor.
/// </summary>
public sealed record LedgerTabDefinition(string Key, string Label, string Href, IReadOnlyList<string> RouteAliases);

/// <summary>
/// The ledger tab links the tab-strip partial renders.
/// <paramref name="FloorKey" /> names the floor every link goes to — the
/// flipbook binding roots on it — and <paramref name="FloorLabel" />
/// titles the page in the supporting copy.
/// </summary>
public sealed record LedgerTabsModel(
    string FloorKey,
    string FloorLabel,
    string AriaLabel,
    IReadOnlyList<LedgerTabModel> Tabs);
