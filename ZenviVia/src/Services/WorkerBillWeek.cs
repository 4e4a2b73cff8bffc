using System.Text.Json.Serialization;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

// ─── The weekly "What's due this week" snapshot ─────────────────────────────
//
// Display-only projection of this week's due bills / payments and the
// non-cash heads-ups (tax estimates, cancel-by deadlines, promo end dates).
// The payload carries only locally formatted dates and kinds, plus the
// events' own titles and details when financial details are included.

/// <summary>One scheduled bill / payment display payload.</summary>
public sealed class BillWeekItemPayload
{
    [JsonPropertyName("date")]
    public string Date { get; init; } = "";

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("detail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }
}

/// <summary>
/// One non-cash heads-up — tax, card cancel-by, or promo end — flagged as
/// such so it is kept separate from cash bills.
/// </summary>
public sealed class BillWeekHeadsUpPayload
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("date")]
    public string Date { get; init; } = "";

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("detail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }
}

/// <summary>Display-only payload for the bill-week section.</summary>
public sealed class BillWeekPayload
{
    [JsonPropertyName("window_start")]
    public string WindowStart { get; init; } = "";

    /// <summary>Inclusive end of the snapshot's WindowDays-day coverage.</summary>
    [JsonPropertyName("window_end")]
    public string WindowEnd { get; init; } = "";

    /// <summary>Bill / payment items in the window — ordered date-ascending by Build.</summary>
    [JsonPropertyName("bills")]
    public IReadOnlyList<BillWeekItemPayload> Bills { get; init; } = Array.Empty<BillWeekItemPayload>();

    /// <summary>Non-cash items in the window (tax / cancel-by / promo end), kind-flagged date-ascending by Build.</summary>
    [JsonPropertyName("heads_up")]
    public IReadOnlyList<BillWeekHeadsUpPayload> HeadsUp { get; init; } = Array.Empty<BillWeekHeadsUpPayload>();

    /// <summary>True if this payload carries anything renderable.</summary>
    [JsonIgnore]
    public bool HasAnything => Bills.Count > 0 || HeadsUp.Count > 0;
}

/// <summary>Pure classifier + builder for the weekly window.</summary>
public static class BillWeekPlanner
{
    /// <summary>Fixed weekly window length (today + 6).</summary>
    public const int WindowDays = 7;

    public const string HeadsUpTax = "tax";
    public const string HeadsUpCancel = "cancel";
    public const string HeadsUpPromoEnd = "promo_end";

    /// <summary>Recurring events that are movement between the user's own accounts, not money out the door.</summary>
    public static readonly IReadOnlySet<string> SelfTransferTypes =
        new HashSet<string>(
            new[] { "Savings", "Transfer", "Contribution", "Investment" },
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Today + 6 (inclusive).</summary>
    public static DateTime WindowEnd(DateTime today) => today.Date.AddDays(WindowDays - 1);

    /// <summary>True for a scheduled bill or payment; self-transfers are excluded.</summary>
    public static bool IsBill(CalendarEvent e)
    {
        // Self-transfer types are checked first, so a "payment" event with one of these recurring
        // types is still not a bill. The match ignores case.
        if (SelfTransferTypes.Contains(e.RecurringType)) return false;
        // Type matching is ordinal and case-sensitive, so "Payment" does not count.
        if (string.Equals(e.Type, "payment", StringComparison.Ordinal)) return true;
        // An "info" event counts as a bill only when it comes from a recurring source, marked by
        // this key prefix.
        return string.Equals(e.Type, "info", StringComparison.Ordinal)
            && e.SourceKey.StartsWith("recurring:", StringComparison.Ordinal);
    }

    /// <summary>The non-cash heads-up kind of a calendar event, or null when it isn't a deadline.</summary>
    public static string? HeadsUpKind(CalendarEvent e)
    {
        if (string.Equals(e.Type, HeadsUpTax, StringComparison.Ordinal)) return HeadsUpTax;
        if (string.Equals(e.Type, HeadsUpCancel, StringComparison.Ordinal)) return HeadsUpCancel;
        // A promo event only becomes a heads-up when its source key has one of these prefixes.
        // Other promo events are dropped from the heads-up list.
        if (string.Equals(e.Type, "promo", StringComparison.Ordinal)
            && (e.SourceKey.StartsWith("bt-promo:", StringComparison.Ordinal)
                || e.SourceKey.StartsWith("sub-promo:", StringComparison.Ordinal)))
        {
            return HeadsUpPromoEnd;
        }
        return null;
    }

    /// <summary>
    /// The due-this-week slice of <paramref name="events"/>: bills and the
    /// non-cash heads-up block, each ordered date-ascending, every event
    /// dated inside [today, today+6]. Titles and details are included only
    /// when financial details are included, and withheld otherwise.
    /// </summary>
    public static BillWeekPayload Build(
        IEnumerable<CalendarEvent> events,
        DateTime today,
        bool includeFinancialDetails)
    {
        // Times of day are dropped from today and from each event, so an event late on the last
        // day still falls inside the window.
        DateTime start = today.Date;
        DateTime end = WindowEnd(start);
        // The window is filtered and sorted once and shared by both lists. OrderBy is stable, so
        // same-day events keep their input order.
        List<CalendarEvent> window = events
            .Where(e => e.Date.Date >= start && e.Date.Date <= end)
            .OrderBy(e => e.Date.Date)
            .ToList();

        // The invariant culture keeps the date format independent of the machine's locale.
        static string Iso(DateTime d) => d.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Blank text becomes null so the property is left out of the JSON, not written as an empty
        // string.
        static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        // Bill and heads-up tests match disjoint event types, so no event can appear in both
        // lists.
        List<BillWeekItemPayload> bills = window
            .Where(IsBill)
            .Select(e => new BillWeekItemPayload
            {
                Date = Iso(e.Date),
                Name = includeFinancialDetails ? NullIfBlank(e.Title) : null,
                Detail = includeFinancialDetails ? NullIfBlank(e.Detail) : null,
            })
            .ToList();

        List<BillWeekHeadsUpPayload> heads = window
            .Select(e => new { Ev = e, Kind = HeadsUpKind(e) })
            .Where(x => x.Kind != null)
            .Select(x => new BillWeekHeadsUpPayload
            {
                Kind = x.Kind!,
                Date = Iso(x.Ev.Date),
                Name = includeFinancialDetails ? NullIfBlank(x.Ev.Title) : null,
                Detail = includeFinancialDetails ? NullIfBlank(x.Ev.Detail) : null,
            })
            .ToList();

        return new BillWeekPayload
        {
            WindowStart = Iso(start),
            WindowEnd = Iso(end),
            Bills = bills,
            HeadsUp = heads,
        };
    }
}
