namespace ZenviVia.FinanceCore;

/// <summary>
/// One state's QBI-deduction treatment, the state-side data the engine merges with the federal
/// rules.
/// </summary>
/// <param name="Code">Two-letter reporting jurisdiction (DC included).</param>
/// <param name="Treatment">How the state's taxable income responds to QBI.</param>
/// <param name="Share">The fraction of the state-income effect the state carries, 0 to 1.</param>
/// <param name="AddBackAgiSingle">The add-back base for a single filer, if the treatment has one.</param>
/// <param name="AddBackAgiJoint">The same add-back base for a joint filer, if the treatment has one.</param>
/// <param name="Basis">The one-line reason for the treatment, shown in the verification panel.</param>
/// <param name="Sources">Primary-authority support for the state-side statutory fact.</param>
public sealed record StateQbiRule(
    string Code,
    StateQbiTreatment Treatment,
    decimal Share,
    decimal? AddBackAgiSingle,
    decimal? AddBackAgiJoint,
    string Basis,
    IReadOnlyList<TaxAuthoritySource> Sources);
