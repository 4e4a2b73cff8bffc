namespace ZenviVia.Services;

/// <summary>
/// The user's explicit reading of a generic statement table: how money is expressed, how
/// all-numeric dates are ordered, and one role per recovered column, in column order.
/// </summary>
public sealed class PdfMoneyExtractionPlan
{
    public const string Date = "date";
    public const string Description = "description";
    public const string Amount = "amount";
    public const string Outflow = "outflow";
    public const string Inflow = "inflow";
    public const string Ignore = "ignore";

    public static readonly string[] Roles = [Date, Description, Amount, Outflow, Inflow, Ignore];

    private PdfMoneyExtractionPlan(PdfMoneyContract contract, PdfDateOrder dateOrder, string[] mapping)
    {
        Contract = contract;
        DateOrder = dateOrder;
        Mapping = mapping;
    }

    public PdfMoneyContract Contract { get; }
    public PdfDateOrder DateOrder { get; }
    public IReadOnlyList<string> Mapping { get; }

    /// <summary>
    /// A plan needs exactly one date column. A signed contract reads exactly one amount column;
    /// the split contract reads exactly one outflow and one inflow column. The mapping is copied,
    /// so later edits to the caller's array do not change the plan.
    /// </summary>
    public static bool TryCreate(
        PdfMoneyContract contract,
        PdfDateOrder dateOrder,
        string[]? mapping,
        out PdfMoneyExtractionPlan? plan,
        out string error)
    {
        plan = null;
        if (!Enum.IsDefined(contract) || !Enum.IsDefined(dateOrder))
        {
            error = "Choose how this statement expresses money and how its dates are ordered.";
            return false;
        }
        if (mapping is null || mapping.Length == 0)
        {
            error = "Map the statement's columns before applying them.";
            return false;
        }
        for (var i = 0; i < mapping.Length; i++)
        {
            if (!Roles.Contains(mapping[i], StringComparer.Ordinal))
            {
                error = $"Column {i + 1} has no valid role.";
                return false;
            }
        }
        int Count(string role) => mapping.Count(m => m == role);
        if (Count(Date) != 1)
        {
            error = "Map exactly one column as the date.";
            return false;
        }
        var split = contract == PdfMoneyContract.SplitOutflowInflow;
        if (split && (Count(Outflow) != 1 || Count(Inflow) != 1 || Count(Amount) != 0))
        {
            error = "Split money needs exactly one outflow column and one inflow column, and no amount column.";
            return false;
        }
        if (!split && (Count(Amount) != 1 || Count(Outflow) != 0 || Count(Inflow) != 0))
        {
            error = "Signed money needs exactly one amount column, and no outflow or inflow columns.";
            return false;
        }
        error = "";
        plan = new PdfMoneyExtractionPlan(contract, dateOrder, (string[])mapping.Clone());
        return true;
    }
}
