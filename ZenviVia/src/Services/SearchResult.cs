namespace ZenviVia.Services;

/// <summary>One hit of DataService.Search: where it came from, what to show and where it links, ranked by Score.</summary>
public class SearchResult
{
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Href { get; set; } = "";
    public string Icon { get; set; } = "";
    public int Score { get; set; }
}
