using System.ComponentModel.DataAnnotations;
using ZenviVia.Core;

namespace ZenviVia.Pages;

/// <summary>
/// One editable vehicle. <paramref name="IsNew"/> is set on the blank
/// <c>+ Add a vehicle</c> form: the validation summary stays silent until the player
/// actually opts into filling it in. <paramref name="Expanded"/> is set right after a
/// submit that was rejected (or had warnings), so the vehicle that needs attention is
/// open the instant the page re-renders instead of hiding the red "Required" flags and
/// warnings inside a collapsed <c>&lt;details&gt;</c>.
/// </summary>
public sealed record ScheduleCVehicleFormView(int Year, ScheduleCVehicleOrganizer Vehicle, bool IsNew = false, bool Expanded = false);

/// <summary>
/// One editable asset for the given tax year, paired with its review.
/// <c>Expanded</c> opens it right after a reload so the just-saved asset stays on screen.
/// </summary>
public sealed record ScheduleCAssetFormView(int Year, ScheduleCAssetReview Review, bool Expanded = false);
