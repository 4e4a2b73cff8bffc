/*
 * Pairs a computed value with the metadata needed to label it: assumptions, tax year, law label,
 * warnings, confidence and material input fields. The Of factory stamps the tax year from
 * AssumptionDefaults.CurrentYear, and it replaces every null list with an empty array, so
 * consumers get empty collections instead of nulls.
 */
namespace ZenviVia.FinanceCore;

/// <summary>
/// A calculation value with the metadata needed to label it.
/// </summary>
public sealed record CalcResult<T>(
    T Value,
    IReadOnlyList<string> Assumptions,
    string TaxYear,
    string LawVersion,
    IReadOnlyList<string> Warnings,
    string Confidence,
    IReadOnlyList<string> MaterialInputFields);

public static class CalcResult
{
    /// <summary>
    /// Tax years 2025 and later are labelled "OBBBA", and earlier years "TCJA".
    /// </summary>
    public static string LawVersionFor(int taxYear) =>
        taxYear >= 2025 ? "OBBBA" : "TCJA";

    public static CalcResult<T> Of<T>(T value, IReadOnlyList<string>? warnings = null,
        string confidence = "modeled", IReadOnlyList<string>? assumptions = null,
        IReadOnlyList<string>? materialInputFields = null)
    {
        // The year is read once, so the TaxYear string and the law label always describe the same
        // year.
        var taxYear = AssumptionDefaults.CurrentYear;
        return new CalcResult<T>(value,
            assumptions ?? Array.Empty<string>(),
            taxYear.ToString(), LawVersionFor(taxYear),
            warnings ?? Array.Empty<string>(), confidence,
            materialInputFields ?? Array.Empty<string>());
    }
}
