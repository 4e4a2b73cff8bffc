namespace ZenviVia.FinanceCore;

/// <summary>
/// One side of the comparison: the payroll tax, deductions, taxable income and tax of a single
/// entity choice.
/// </summary>
public readonly record struct SCorpScenario(string Label, decimal PayrollTax, decimal PayrollDeduction, decimal QbiDeduction, decimal OrdinaryTaxableIncome, decimal IncomeTax, decimal TotalTax);

/// <summary>
/// The outcome of comparing a sole proprietorship against an S-corporation for the same business.
/// </summary>
/// <param name="TaxYear">The tax year the comparison was computed for.</param>
/// <param name="NetBusinessProfit">The net business profit the comparison was based on.</param>
/// <param name="ReasonableWage">The wage modeled on the S-corporation side.</param>
/// <param name="Distribution">The distribution modeled beyond the wage.</param>
/// <param name="IsSstb">Whether the business is a specified service trade or business.</param>
/// <param name="SoleProp">The sole-proprietorship side.</param>
/// <param name="SCorp">The S-corporation side.</param>
/// <param name="GrossAnnualBenefit">The yearly benefit before administrative cost.</param>
/// <param name="AnnualAdminCost">The yearly administrative cost of the S-corporation.</param>
/// <param name="NetAnnualBenefit">The yearly benefit after administrative cost.</param>
/// <param name="BreakEvenAdminCost">The administrative cost at which both sides come out even.</param>
/// <param name="PayrollTaxSaving">The payroll tax saved.</param>
/// <param name="QbiSwing">The change in the qualified business income deduction.</param>
/// <param name="SolePropQbiCutByWageLimit">Whether the sole-proprietorship deduction is cut by the wage limit.</param>
/// <param name="WageMeetsOrExceedsProfit">Whether the wage meets or exceeds the profit.</param>
/// <param name="NoBusinessIncome">Whether there is no business income to compare.</param>
/// <param name="Headline">The summary line for display.</param>
/// <param name="ReasonableCompCaveat">The reasonable-compensation caveat for display.</param>
/// <param name="PassThroughLoss">The net business loss, or 0 when the business is profitable.</param>
public readonly record struct SCorpComparisonResult(
	int TaxYear,
	decimal NetBusinessProfit,
	decimal ReasonableWage,
	decimal Distribution,
	bool IsSstb,
	SCorpScenario SoleProp,
	SCorpScenario SCorp,
	decimal GrossAnnualBenefit,
	decimal AnnualAdminCost,
	decimal NetAnnualBenefit,
	decimal BreakEvenAdminCost,
	decimal PayrollTaxSaving,
	decimal QbiSwing,
	bool SolePropQbiCutByWageLimit,
	bool WageMeetsOrExceedsProfit,
	bool NoBusinessIncome,
	string Headline,
	string ReasonableCompCaveat,
	decimal PassThroughLoss = 0m);
