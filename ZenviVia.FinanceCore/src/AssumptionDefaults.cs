namespace ZenviVia.FinanceCore;

/// <summary>
/// Defaults the calculators assume when the caller does not supply them.
/// </summary>
public static class AssumptionDefaults
{
    /// <summary>The tax year the library treats as current: the newest year its tables carry.</summary>
    public static int CurrentYear => TaxYearTables.CurrentTaxYear;
}
