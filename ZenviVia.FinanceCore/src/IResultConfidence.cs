/*
 * Read-only contract: a level and headline string, plus Strong, ToImprove and Assumptions string
 * lists.
 */
namespace ZenviVia.FinanceCore;

public interface IResultConfidence
{
    string Level { get; }
    IReadOnlyList<string> Strong { get; }
    IReadOnlyList<string> ToImprove { get; }
    IReadOnlyList<string> Assumptions { get; }
    string Headline { get; }
}
