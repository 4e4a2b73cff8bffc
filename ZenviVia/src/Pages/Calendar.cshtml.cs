using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class CalendarModel : PageModel
{
    /// <summary>
    /// How far ahead the downloaded calendar is expanded. A year-plus keeps a phone
    /// that re-syncs comfortably covered between exports. Named for what it is — the window the
    /// <em>export</em> covers, not anything on this page itself (the on-screen month navigation
    /// is unbounded and <see cref="OnGet"/> wraps a month just outside 1..12 into the
    /// neighbouring year).
    /// </summary>
    public const int ExportHorizonDays = 400;

    private readonly DataService _data;

    public CalendarModel(DataService data) => _data = data;

    public List<CalendarEvent> Events { get; private set; } = new();
    public Dictionary<DateTime, List<CalendarEvent>> EventsByDay { get; private set; } = new();
    /// <summary>The next 30 days from today, soonest first — shown regardless of which month is on screen.</summary>
    public List<CalendarEvent> UpcomingNext30 { get; private set; } = new();
    /// <summary>The "today-anchored" radar next to the calendar header — forward "Coming up" windows and the last-30-days recency chip, regardless of the displayed month.</summary>
    public HouseholdCalendarRadar Radar { get; private set; } = new();

    [BindProperty(SupportsGet = true)]
    public int? Year { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? Month { get; set; }
    public DateTime MonthStart { get; private set; }
    public DateTime MonthEnd { get; private set; }
    public DateTime PrevMonth { get; private set; }
    public DateTime NextMonth { get; private set; }

    /// <summary>One-request echo after the filter form rejoins this page — set in
    /// <see cref="OnGetExportIcs"/> when the player downloaded the calendar with every type
    /// unchecked, so the "nothing to put on a calendar" answer is said aloud instead of a
    /// blank download reading as a bug.</summary>
    [TempData]
    public string? Toast { get; set; }

    public void OnGet()
    {
        var today = DateTime.Today;
        var year = Year ?? today.Year;
        var month = Month ?? today.Month;
        // Only a month one step outside 1..12 wraps cleanly; a value like 0 or 13 is what the
        // prev/next links produce, while something like 25 would clamp to January of the next
        // year.
        if (month < 1) { month = 12; year--; }
        if (month > 12) { month = 1; year++; }

        MonthStart = new DateTime(year, month, 1);
        // Last day of the month, e.g. February 2024 gives 1 Feb + 1 month - 1 day = 29 Feb.
        MonthEnd = MonthStart.AddMonths(1).AddDays(-1);
        PrevMonth = MonthStart.AddMonths(-1);
        NextMonth = MonthStart.AddMonths(1);

        // Pull events across the month window (with a little buffer for out-of-month days shown in the grid).
        var rangeStart = MonthStart.AddDays(-7);
        var rangeEnd = MonthEnd.AddDays(7);
        Events = _data.GetCalendarEvents(rangeStart, rangeEnd);
        // Keyed by midnight of each event's date so the grid can look a cell up by its day,
        // regardless of any time part.
        EventsByDay = Events
            .GroupBy(e => e.Date.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        // A fixed 30-day window anchored on today, independent of MonthStart/MonthEnd,
        // since the panel header says "Next 30 days".
        UpcomingNext30 = _data.GetCalendarEvents(today, today.AddDays(30))
            .OrderBy(e => e.Date)
            .ToList();

        // Anchored on today, not the displayed month, so navigating months never changes the
        // radar.
        Radar = _data.GetHouseholdCalendarRadar(today);
    }

    /// <summary>
    /// Downloads one iCalendar feed of exactly the selected event types — month-independent
    /// (it always covers the next <see cref="ExportHorizonDays"/> days of real scheduled events,
    /// not the on-screen month).
    /// </summary>
    /// <param name="types">The checked type keys; an absent or empty array behaves as just <c>all</c>.</param>
    /// <param name="includeDetails">Add the source page and a plain-language memo line to each event.</param>
    public IActionResult OnGetExportIcs(string[]? types, bool includeDetails = false, bool formSubmitted = false)
    {
        var noneChecked = types == null || types.Length == 0;
        // Only a real form post with nothing ticked is rejected; a bare link with no types falls
        // through and exports everything.
        if (formSubmitted && noneChecked)
        {
            Toast = "⚠ No categories were selected, so nothing was exported. "
                   + "Check at least one category and download again.";
            // The toast survives the redirect through TempData and is shown once on the next
            // render of this page.
            return RedirectToPage();
        }

        // Case-insensitive so type keys match however the query string spells them; duplicates
        // collapse.
        var selected = noneChecked
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "all" }
            : new HashSet<string>(types!, StringComparer.OrdinalIgnoreCase);

        var today = DateTime.Today;
        var events = _data.GetCalendarEvents(today, today.AddDays(ExportHorizonDays));
        // The stored UID secret keeps event identifiers stable across exports, so a re-imported
        // feed updates existing entries instead of duplicating them.
        var ics = IcsCalendarExport.Build(events, selected, includeDetails, _data.GetOrCreateCalendarUidSecret());
        // Encoded as UTF-8 so non-ASCII text in event titles and memos survives the download.
        var bytes = System.Text.Encoding.UTF8.GetBytes(ics);
        return File(bytes, "text/calendar", "brimemex-calendar.ics");
    }

}
