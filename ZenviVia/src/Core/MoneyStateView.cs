/*
 * Titled sections of labeled, linked text lines; each line may override its shown text and carry
 * optional detail.
 */
namespace ZenviVia.Core;

public sealed record MoneyStateSection(string Title, IReadOnlyList<MoneyStateLine> Lines)
{
    public bool HasLines => Lines.Count > 0;
}

public sealed record MoneyStateLine(string Label, string Text, string Href,
    string PrimaryText = "", string DetailText = "")
{
    /// <summary>
    /// Whitespace-only PrimaryText falls back to Text.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(PrimaryText) ? Text : PrimaryText;

    public bool HasDetail => !string.IsNullOrWhiteSpace(DetailText);
}
