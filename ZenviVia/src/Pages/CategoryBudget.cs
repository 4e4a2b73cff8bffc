/*
 * Holds one category's spending figures and optional monthly budget, and derives the
 * month-over-month change and the amount over or under that budget.
 */
using ZenviVia.Services;

namespace ZenviVia.Pages;

public class CategoryBudget
{
	public int FormIndex { get; set; }
	public decimal Avg { get; set; }
	public decimal Latest { get; set; }
	public decimal Prior { get; set; }

	public decimal MoMChange => Latest - Prior;

	public decimal MonthlyBudget { get; set; }

	// Zero when no budget is set.
	public decimal BudgetVariance => MonthlyBudget > 0m ? Avg - MonthlyBudget : 0m;

	/// <summary>
	/// A zero or negative budget never counts as exceeded. With budget 200 and Avg 250 this is true
	/// and the variance is 50.
	/// </summary>
	public bool OverBudget => MonthlyBudget > 0m && Avg > MonthlyBudget;

	public string Category { get; set; } = "";
	public string Bucket { get; set; } = "";
	public string BucketOverride { get; set; } = "";
	public CategoryStats Stats { get; set; } = new();
}
