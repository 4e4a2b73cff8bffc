using System;
using System.Collections.Generic;
using System.Linq;
using ZenviVia.Services;

namespace ZenviVia.Services;

/// <summary>
/// One call-to-action for a given room: the room key and the feature route that
/// carries that work.
/// </summary>
public sealed record HouseSignal(string Room, string Route);

/// <summary>
/// One window in the architecture — its room key, label, destination, the route
/// aliases used to resolve a live count, and whether it is a cellar window.
/// </summary>
public sealed record HouseWindowDefinition(
    string Key,
    string Label,
    string Href,
    IReadOnlyList<string> RouteAliases,
    bool IsCellar = false);

/// <summary>
/// One floor in the architecture: the group label, the floor name, the route the
/// floor sits at, the windows drawn along it, and whether it carries the door.
/// </summary>
public sealed record HouseFloorDefinition(
    string GroupLabel,
    string FloorName,
    string Href,
    IReadOnlyList<HouseWindowDefinition> Windows,
    bool HasDoor = false);

/// <summary>
/// The resolved, ready-to-render architecture: the floors and the aria-label read
/// across the whole building.
/// </summary>
public sealed record HouseViewModel(
    IReadOnlyList<HouseFloorViewModel> Floors,
    string AriaLabel)
{
    /// <summary>
    /// Matches the group label ignoring case, so "Budget" finds a floor labelled "BUDGET". When two
    /// labels differ only by case, the earlier floor in Floors wins. An unknown label or an empty
    /// Floors list throws InvalidOperationException rather than returning null.
    /// </summary>
    public HouseFloorViewModel Floor(string group) =>
        Floors.First(f => string.Equals(f.GroupLabel, group, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// One floor, resolved against live counts. HasDoor marks the floor that bears
/// the door.
/// </summary>
public sealed record HouseFloorViewModel(
    string GroupLabel,
    string FloorName,
    string Href,
    IReadOnlyList<HouseWindowViewModel> Windows,
    bool HasDoor);

/// <summary>
/// One window, resolved: its count and lit state (a window with count zero is
/// unlit; any count greater than zero is lit).
/// </summary>
public sealed record HouseWindowViewModel(
    string Key,
    string Label,
    string Href,
    int Count,
    bool IsCellar)
{
    /// <summary>
    /// Derived from Count alone: 3 is lit, while 0 or any negative count stays unlit.
    /// </summary>
    public bool IsLit => Count > 0;
}
