/*
 * Holds the eight-column header, in fixed order, naming the fields of each monthly budget target
 * row.
 */
using System.Text.RegularExpressions;

namespace ZenviVia.Services;

// Monthly budget targets (MonthlyBudgetTargets.csv).
public partial class DataService
{
    private static readonly string[] MonthlyBudgetTargetsHeader =
        ["Category","Group","Target","Rollover","Month","EffectiveFrom","EffectiveThrough","Notes"];
}
