namespace ZenviVia.FinanceCore;

/// <summary>
/// How each state's income tax treats the federal §199A (QBI) deduction. A state whose return
/// starts from federal adjusted gross income never sees the deduction, which is taken after AGI;
/// a state starting from federal taxable income carries it unless the state adds it back.
/// Sources are the state revenue authorities the <see cref="TaxAuthorityCatalog"/> already names.
/// </summary>
public static class StateQbiConformity
{
    /// <summary>Null: this table has not been checked against the 2026 state forms yet.</summary>
    public static DateOnly? VerifiedOn => null;

    private static readonly HashSet<string> NoIncomeTaxStates =
        new(["AK", "FL", "NV", "NH", "SD", "TN", "TX", "WA", "WY"], StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<StateQbiRule> Rules { get; } = StateTaxData.States
        .Select(s => RuleFor(s.Code))
        .OrderBy(r => r.Code, StringComparer.Ordinal)
        .ToArray();

    private static readonly IReadOnlyDictionary<string, StateQbiRule> ByCode =
        Rules.ToDictionary(r => r.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>The rule for a two-letter code; null for a blank or unknown code.</summary>
    public static StateQbiRule? Find(string code)
        => string.IsNullOrWhiteSpace(code) || !ByCode.TryGetValue(code.Trim(), out var rule) ? null : rule;

    /// <summary>
    /// The share of the federal deduction the state's taxable income carries for this filer.
    /// <paramref name="income"/> stands in for federal AGI where a state's add-back turns on it.
    /// Null for a blank or unknown state.
    /// </summary>
    public static StateQbiBenefit? For(string stateCode, FilingStatus filing, decimal income, int taxYear)
    {
        if (Find(stateCode) is not { } rule) return null;
        string name = StateTaxData.Find(rule.Code)?.Name ?? rule.Code;
        decimal? addBackAgi = filing == FilingStatus.Mfj ? rule.AddBackAgiJoint : rule.AddBackAgiSingle;

        switch (rule.Treatment)
        {
            case StateQbiTreatment.NoIncomeTax:
                return new StateQbiBenefit(0m, true, false, name, $"{name} has no income tax on this income, so the deduction is worth nothing there.", rule);
            case StateQbiTreatment.NotAllowed:
                return new StateQbiBenefit(0m, true, false, name, $"{name} does not allow the QBI deduction. {rule.Basis}", rule);
            case StateQbiTreatment.AddBackAboveAgi when addBackAgi is { } limit && income >= limit:
                return new StateQbiBenefit(0m, true, true, name,
                    $"{name} adds the QBI deduction back at federal AGI of {limit:C0} or more; this income (about {income:C0} for {taxYear}) is at or above that line.", rule);
            case StateQbiTreatment.AddBackAboveAgi:
                return new StateQbiBenefit(rule.Share, true, true, name,
                    $"{name} keeps the QBI deduction below federal AGI of {addBackAgi:C0}; this income (about {income:C0} for {taxYear}) is under that line.", rule);
            default:
                return new StateQbiBenefit(rule.Share, true, false, name, $"{name}: {rule.Basis}", rule);
        }
    }

    private static StateQbiRule RuleFor(string code)
    {
        var sources = TaxAuthorityCatalog.StateFor(code)?.Sources ?? Array.Empty<TaxAuthoritySource>();
        StateQbiRule Rule(StateQbiTreatment treatment, decimal share, string basis, decimal? single = null, decimal? joint = null)
            => new(code.ToUpperInvariant(), treatment, share, single, joint, basis, sources);

        if (NoIncomeTaxStates.Contains(code))
            return Rule(StateQbiTreatment.NoIncomeTax, 0m, "No broad-based personal income tax.");

        return code.ToUpperInvariant() switch
        {
            "CO" => Rule(StateQbiTreatment.AddBackAboveAgi, 1m,
                "Starts from federal taxable income; the deduction is added back when federal AGI is $500,000 or more ($1,000,000 joint).",
                500_000m, 1_000_000m),
            "IA" or "ND" or "SC" or "MT" => Rule(StateQbiTreatment.FullDeduction, 1m,
                "Starts from federal taxable income, which already includes the QBI deduction."),
            "MO" => Rule(StateQbiTreatment.FullDeduction, 0.2m,
                "Allows its own deduction of 20% of the federal QBI deduction."),
            "MN" => Rule(StateQbiTreatment.NotAllowed, 0m,
                "Starts from federal taxable income but adds the QBI deduction back."),
            _ => Rule(StateQbiTreatment.NotAllowed, 0m,
                "Starts from federal adjusted gross income, which comes before the QBI deduction."),
        };
    }
}
