/*
 * Value types for PDF table extraction: word boxes with their position and derived centre and
 * size, and a result record that has a shorthand for the not-found case.
 */
namespace ZenviVia.Services;

public readonly record struct PdfWordBox(string Text, double Left, double Right, double Bottom, double Top)
{
    public double MidY => (Bottom + Top) / 2d;
    public double Height => Math.Abs(Top - Bottom);
    public double Width => Math.Abs(Right - Left);
}

public sealed record PdfTableResult(bool Found, string[] Headers, IReadOnlyList<string[]> Rows, int ColumnCount, List<string> Notes, string Reason, bool NoTextLayer, IReadOnlyList<string[]>? RawRows = null, PdfStatementPeriod? StatementPeriod = null)
{
    /// <summary>
    /// Gives Found false with empty headers, rows and notes and zero columns, and sets NoTextLayer
    /// from the flag.
    /// </summary>
    public static PdfTableResult NotFound(string reason, bool noTextAtAll = false)
    {
        return new PdfTableResult(false, [], [], 0, [], reason, noTextAtAll);
    }
}
