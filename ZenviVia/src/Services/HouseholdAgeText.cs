using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Age wording for household retirement figures: a couple of different ages is told both ages,
/// a single household (or a couple of one age) only one.
/// </summary>
public static class HouseholdAgeText
{
    /// <summary>
    /// How long the money lasts: the age (and, for a couple of different ages, the spouse's age in
    /// that same year) when funds run out, or <paramref name="noneText"/> when they never do within
    /// the plan (null lets the caller word it).
    /// </summary>
    public static string? FundsLast(RetirementInputs inputs, int? ageFundsDeplete, int? yearFundsDeplete,
        string primaryLabel = "you", string spouseLabel = "spouse", string couplePrefix = "to ",
        string singlePrefix = "to ", string? noneText = null)
    {
        if (ageFundsDeplete is not int age) return noneText;
        if (inputs.IsSingle || inputs.PrimaryCurrentAge == inputs.SpouseCurrentAge)
            return singlePrefix + age;
        // The depletion age is the older (or surviving) partner's; the year, where known, gives the
        // primary's. The spouse is as many years older or younger in the depletion year as today.
        int primaryAge = yearFundsDeplete is int index ? inputs.PrimaryCurrentAge + index : age;
        int spouseAge = primaryAge - inputs.PrimaryCurrentAge + inputs.SpouseCurrentAge;
        // The projection counts its years from this one (year 0 is the current calendar year).
        string year = yearFundsDeplete is int y ? $" in {DateTime.Today.Year + y}" : "";
        return $"{couplePrefix}{primaryAge} ({primaryLabel}) / {spouseAge} ({spouseLabel}){year}";
    }

    /// <summary>Where a couple's plan ends: the planning age is the primary's.</summary>
    public static string PlanEndForBoth(int planningAge) =>
        $"through the primary's age {planningAge}, the plan's end for both of you";
}
