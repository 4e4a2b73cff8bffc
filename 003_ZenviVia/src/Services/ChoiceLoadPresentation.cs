namespace ZenviVia.Services;

/// <summary>
/// Whether a room's detail callout opens expanded. The choice is kept per room in the
/// preferences (<see cref="AppPreferences.RoomDetailExpanded"/>); a room never chosen opens
/// folded, so the first read of a page stays short.
/// </summary>
public static class ChoiceLoadPresentation
{
    /// <summary>
    /// The stored key for a posted room name: trimmed and lower-cased, letters, digits and '-'
    /// only, at most 64 characters; anything else gives null.
    /// </summary>
    public static string? NormalizeRoomSlug(string? room)
    {
        var slug = (room ?? "").Trim().ToLowerInvariant();
        if (slug.Length is 0 or > 64 || slug.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-')))
            return null;
        return slug;
    }

    /// <summary>True when the room's detail was last chosen expanded.</summary>
    public static bool IsRoomDetailExpanded(AppPreferences preferences, string room) =>
        NormalizeRoomSlug(room) is { } slug
        && preferences.RoomDetailExpanded is { } rooms
        && rooms.TryGetValue(slug, out var expanded) && expanded;

    /// <summary>Records the room's choice on the preferences being updated.</summary>
    public static void SetRoomDetailExpanded(AppPreferences preferences, string slug, bool expanded)
    {
        preferences.RoomDetailExpanded ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        preferences.RoomDetailExpanded[slug] = expanded;
    }
}
