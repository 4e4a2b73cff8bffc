/*
 * Maps a SimplifiName to a display name plus owner, group and notes.
 */
namespace ZenviVia.Services;

public class SimplifiMapping
{
    public string SimplifiName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Group { get; set; } = "";
    public string Notes { get; set; } = "";
}
