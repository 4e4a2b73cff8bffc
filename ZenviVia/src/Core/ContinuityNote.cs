/*
 * Carries the text that links this close to the last one. HasAnything is true when the
 * since-last-close flag is set or when either the win note or the crossing line is non-empty.
 */
namespace ZenviVia.Core;

public class ContinuityNote
{
    public bool HasSinceLastClose { get; set; }
    public DateTime? LastCloseDate { get; set; }
    public string Direction { get; set; } = "none";
    public string SinceLastCloseLine { get; set; } = string.Empty;
    public string WinNote { get; set; } = string.Empty;
    public string CrossingLine { get; set; } = string.Empty;

    public bool HasWinNote => !string.IsNullOrEmpty(WinNote);
    public bool HasCrossing => !string.IsNullOrEmpty(CrossingLine);
    public bool HasAnything => HasSinceLastClose || HasWinNote || HasCrossing;
}
