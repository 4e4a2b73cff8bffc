using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Tax-year authority for the federal business-savings estimate. An unsupported calendar year is
/// never priced with a guessed year's limits: it falls back to the 2026 table and is flagged as
/// fallback.
/// </summary>
public sealed record BusinessCalculatorTaxYear(
    int CalendarYear,
    int Year,
    TaxRulesVersion Rules)
{
    public bool IsFallback => CalendarYear != Year;

    public static BusinessCalculatorTaxYear ForCalendarYear(int calendarYear)
    {
        // An unsupported year, past or future, is priced with the 2026 table; CalendarYear keeps
        // the requested year so IsFallback reports it.
        var year = TaxYearTables.IsSupportedYear(calendarYear)
            ? calendarYear
            : 2026;
        var authority = TaxYearTables.ForFilingYear(year).Authority;
        return new BusinessCalculatorTaxYear(
            calendarYear,
            year,
            new TaxRulesVersion
            {
                Year = year,
                ReviewedDate = authority.VerifiedOn?.ToDateTime(TimeOnly.MinValue) ?? default,
                Notes = authority.Revision
            });
    }
}
