namespace ZenviVia.Services;

/// <summary>
/// One dated item on the household calendar: a card payment due, a promo ending, a perk
/// deadline, a recurring bill. Type is the kind ("payment", "promo", ...), Icon names the icon
/// the page shows, Href is where the item is handled, and SourceKey ("recurring:...",
/// "bt-promo:...") says which record produced it. RecurringType carries a recurring row's own
/// type, empty for other sources.
/// </summary>
public class CalendarEvent
{
    public DateTime Date { get; set; }
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Type { get; set; } = "";
    public string Href { get; set; } = "";
    public string Icon { get; set; } = "";
    public string SourceKey { get; set; } = "";
    public string RecurringType { get; set; } = "";
    public bool IsEarlyReminder { get; set; }
}
