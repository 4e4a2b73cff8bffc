namespace ZenviVia.FinanceCore;

public sealed class RetirementPlanField
{
    private readonly Func<RetirementInputs, decimal> _read;
    private readonly Action<RetirementInputs, decimal> _write;

    internal RetirementPlanField(string key, string label, RetirementPlanFieldUnit unit, bool spouseOnly, decimal min, decimal max,
                                 Func<RetirementInputs, decimal> read, Action<RetirementInputs, decimal> write)
    {
        Key = key;
        Label = label;
        Unit = unit;
        SpouseOnly = spouseOnly;
        Min = min;
        Max = max;
        _read = read;
        _write = write;
    }

    /// <summary>The key identifying the input this field edits.</summary>
    public string Key { get; }

    /// <summary>The user-facing name of the field.</summary>
    public string Label { get; }
    public RetirementPlanFieldUnit Unit { get; }

    /// <summary>True when the field only means something in a joint (two-person) household.</summary>
    public bool SpouseOnly { get; }

    /// <summary>Lowest accepted edit.</summary>
    public decimal Min { get; }

    /// <summary>Highest accepted edit.</summary>
    public decimal Max { get; }

    public decimal Read(RetirementInputs inputs) => _read(inputs);

    /// <summary>
    /// Every edit is clamped before it is stored, so no value outside Min and Max reaches the
    /// inputs through this path.
    /// </summary>
    internal void Write(RetirementInputs inputs, decimal value) => _write(inputs, Clamp(value));

    /// <summary>Rounds ages to whole years, then keeps the value within Min and Max.</summary>
    public decimal Clamp(decimal value)
    {
        // Only ages are rounded. For example, 64.5 becomes 65, while percent and dollar values
        // keep their fractions.
        var rounded = Unit == RetirementPlanFieldUnit.Age
            ? Math.Round(value, MidpointRounding.AwayFromZero)
            : value;
        // If Min is greater than Max, Max wins.
        return Math.Min(Max, Math.Max(Min, rounded));
    }

    /// <summary>The value as the user should see it — e.g. "$500", "65", "7%".</summary>
    public string Format(decimal value) => Unit switch
    {
        RetirementPlanFieldUnit.Age => value.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
        RetirementPlanFieldUnit.Dollars => "$" + Math.Round(value, MidpointRounding.AwayFromZero).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%"
    };
}
