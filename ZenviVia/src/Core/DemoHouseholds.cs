namespace ZenviVia.Core;

/// <summary>
/// Demo households: self-contained plan folders opened read-only to show the app with sample data.
/// </summary>
public static class DemoHouseholds
{
    /// <summary>Marker file that flags a folder as a demo household.</summary>
    public const string MarkerFileName = "demo-household.txt";

    /// <summary>
    /// Subfolder is null only for the first entry, Acme; the others name their own subfolder. Id is
    /// what ById matches against, compared ordinally and case-sensitively, so "Acme" finds nothing
    /// while "acme" does. Each Id must stay unique or ById returns only the first match. Reordering
    /// All changes Default, since Default is always All[0], and also changes the picker order.
    /// Whitespace-only ids such as " " fall back to Default rather than null.
    /// </summary>
    public sealed record Household(string Id, string Surname, string DisplayName, string Blurb, string? Subfolder);

    /// <summary>The shipped demo households, in picker order: Acme (the everything
    /// mid-career dual-income couple), Rivera (just starting out), Hwang (soon-to-retire), and Bennett
    /// (a single retiree drawing down).</summary>
    public static readonly IReadOnlyList<Household> All =
    [
        new Household("acme", "Acme", "The Acme family",
            "Mid-career dual-income couple with kids, a mortgage, RSUs, and a freelance side-business — the everything household.", null),
        new Household("rivera", "Rivera", "Maya Rivera — just starting out",
            "Single, 28. Student loan, a 0% balance-transfer countdown, first 401(k), and a house-down-payment goal — building from zero.", "rivera"),
        new Household("hwang", "Hwang", "The Hwangs — almost retired",
            "Dual-income couple, early 60s. Taxable brokerage, vested RSUs, a paid-off home — the ACA-bridge and Roth-conversion window before Social Security.", "hwang"),
        new Household("bennett", "Bennett", "Ruth Bennett — retired & drawing down",
            "Single retiree, 76. Social Security, a survivor pension, IRA required distributions, Medicare, and a conservative drawdown.", "bennett"),
    ];

    /// <summary>Default household, the first in <see cref="All"/>.</summary>
    public static Household Default => All[0];

    /// <summary>The household for an id: <see cref="Default"/> when the id is blank, null when it is unknown.</summary>
    public static Household? ById(string? id)
        => !string.IsNullOrWhiteSpace(id)
           ? All.FirstOrDefault(h => h.Id == id)
           : Default;
}
