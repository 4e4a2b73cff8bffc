namespace ZenviVia.Services;

/// <summary>
/// The remembered open/closed state of each room's detail callout ("show more" on Holdings,
/// Transactions ...), kept in <see cref="AppPreferences.RoomDetailExpanded"/> by room slug.
/// </summary>
public static class ChoiceLoadPresentation
{
    /// <summary>
    /// The room's slug: trimmed, lower-case letters, digits and dashes only. Empty when the
    /// room name is blank, too long, or holds anything else.
    /// </summary>
    public static string NormalizeRoomSlug(string? room)
    {
        var slug = (room ?? "").Trim().ToLowerInvariant();
        if (slug.Length == 0 || slug.Length > 40) return "";
        return slug.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-') ? slug : "";
    }

    /// <summary>Whether the room's detail callout is open; closed until the household opens it.</summary>
    public static bool IsRoomDetailExpanded(AppPreferences prefs, string room) =>
        prefs.RoomDetailExpanded is { } expanded
        && expanded.TryGetValue(NormalizeRoomSlug(room), out var open) && open;

    /// <summary>Records the room's detail callout as open or closed.</summary>
    public static void SetRoomDetailExpanded(AppPreferences prefs, string slug, bool expanded)
    {
        prefs.RoomDetailExpanded ??= new(StringComparer.OrdinalIgnoreCase);
        prefs.RoomDetailExpanded[slug] = expanded;
    }
}
