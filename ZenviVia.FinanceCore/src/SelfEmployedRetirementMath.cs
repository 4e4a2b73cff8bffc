namespace ZenviVia.FinanceCore;

/// <summary>
/// A self-employed owner's retirement-plan ceilings for one business and year: the solo 401(k)
/// and the SEP IRA side by side, with the year's deferral limit and the age catch-up they rest on.
/// </summary>
public sealed record SelfEmployedRetirementResult(
    SelfEmployedEntity Entity,
    int TaxYear,
    decimal PlanCompensation,
    decimal ElectiveDeferralLimit,
    decimal CatchUpAvailable,
    SoloKResult SoloK,
    SepResult Sep);

/// <summary>
/// The modeled federal income-tax difference with and without a contribution.
/// <paramref name="QbiModeled"/> is true when the §199A deduction moved the figure;
/// <paramref name="SpecifiedServiceMatters"/> is true when the two service-business readings gave
/// different savings.
/// </summary>
public readonly record struct SelfEmployedRetirementTaxValue(decimal FederalSaving, bool QbiModeled, bool SpecifiedServiceMatters);

public static class SelfEmployedRetirementMath
{
    /// <summary>§414(v)/403(b)(7)-style 15-year service catch-up ceiling for a 403(b).</summary>
    private const decimal MaxServiceCatchUp = 3_000m;

    /// <summary>
    /// <paramref name="compensation"/> is the Schedule C net profit for a sole proprietor (plan
    /// compensation is then net profit less the half-SE deduction, and the employer share 20% of
    /// it) or the W-2 wage for an S-corporation (employer share 25%). Deferrals already made to
    /// other 401(k)/403(b) plans share the §402(g) limit; the 403(b) service catch-up sits above it.
    /// </summary>
    public static SelfEmployedRetirementResult Compute(
        SelfEmployedEntity entity,
        decimal compensation,
        int age,
        FilingStatus filing,
        int taxYear,
        decimal existingDeferral,
        decimal existing403bServiceCatchUp)
    {
        var t = TaxYearTables.For(taxYear);
        decimal deferralLimit = t.ElectiveDeferralLimit;
        decimal catchUpAvailable = t.CatchUpForAgeAtYearEnd(age);
        decimal existing = Math.Max(0m, existingDeferral);
        // The service catch-up must be a part of the other-plan total that lies above the limit.
        if (existing403bServiceCatchUp < 0m || existing403bServiceCatchUp > MaxServiceCatchUp
            || existing403bServiceCatchUp > Math.Max(0m, existing - deferralLimit))
            throw new ArgumentOutOfRangeException(nameof(existing403bServiceCatchUp), existing403bServiceCatchUp,
                $"The 403(b) service catch-up must be $0 to {MaxServiceCatchUp:C0} and already included in the other-plan total above the {deferralLimit:C0} limit.");

        bool soleProp = entity == SelfEmployedEntity.SoleProprietor;
        decimal comp = Math.Max(0m, compensation);
        decimal planComp = soleProp
            ? Math.Max(0m, comp - SelfEmploymentTaxMath.Compute(comp, filing, taxYear).OneHalfDeduction)
            : comp;
        decimal employerRate = soleProp ? 0.20m : 0.25m;
        decimal employerShare = Math.Round(planComp * employerRate, 2, MidpointRounding.AwayFromZero);
        // A sole proprietor's compensation for the 100% limit is earned income after the employer
        // contribution made for them; an S-corp owner's is the wage itself.
        decimal compCeiling = soleProp ? planComp - employerShare : planComp;
        decimal annualAdditions = t.DefinedContributionLimit;

        decimal sharedUsed = existing - existing403bServiceCatchUp;
        decimal deferralRoom = Math.Max(0m, deferralLimit - sharedUsed);
        decimal catchUpRoom = Math.Max(0m, catchUpAvailable - Math.Max(0m, sharedUsed - deferralLimit));
        decimal deferral = Math.Min(deferralRoom, compCeiling);
        decimal catchUp = Math.Min(catchUpRoom, compCeiling - deferral);
        // The catch-up sits outside §415(c); the deferral and employer share split the lesser of
        // the annual-additions limit and 100% of compensation.
        decimal additionsCap = Math.Min(annualAdditions, planComp);
        decimal employer = Math.Max(0m, Math.Min(employerShare, additionsCap - deferral));
        string soloLimitedBy = employer < employerShare
            ? (additionsCap == annualAdditions ? "the §415(c) annual-additions limit" : "100% of compensation")
            : deferral < deferralRoom
                ? "100% of compensation"
                : deferralRoom < deferralLimit
                    ? "the §402(g) deferral limit, partly used in your other plans"
                    : $"the {(soleProp ? "20%" : "25%")} employer share and the §402(g) deferral limit";
        decimal afterTaxRoom = Math.Max(0m, additionsCap - deferral - employer);
        var soloK = new SoloKResult(deferral, employer, catchUp, deferral + employer + catchUp, soloLimitedBy, afterTaxRoom);

        decimal sepEmployer = Math.Min(employerShare, annualAdditions);
        var sep = new SepResult(sepEmployer, sepEmployer,
            sepEmployer < employerShare ? "the §415(c) annual-additions limit" : $"the {(soleProp ? "20%" : "25%")} employer share");

        return new SelfEmployedRetirementResult(entity, taxYear, planComp, deferralLimit, catchUpAvailable, soloK, sep);
    }

    /// <summary>
    /// Federal income tax without the contribution less with it, on the standard deduction with
    /// household income floored at the business figure. A sole proprietor's contribution also
    /// lowers QBI (no business W-2 wages or property); an S-corp's pass-through QBI is left out.
    /// An unanswered service-business status takes the smaller of the two savings.
    /// </summary>
    public static SelfEmployedRetirementTaxValue FederalTaxValueOf(
        SelfEmployedEntity entity,
        decimal contribution,
        decimal annualHouseholdIncome,
        decimal compensation,
        bool? isSstb,
        FilingStatus filing,
        int taxYear)
    {
        bool single = filing == FilingStatus.Single;
        var t = TaxYearTables.For(taxYear);
        decimal std = single ? t.StdDeductionSingle : t.StdDeductionMfj;
        decimal comp = Math.Max(0m, compensation);
        decimal income = Math.Max(annualHouseholdIncome, comp);
        decimal c = Math.Max(0m, contribution);

        if (entity != SelfEmployedEntity.SoleProprietor)
        {
            decimal saving = FederalTaxMath.IncomeTaxOn(Math.Max(0m, income - std), single, taxYear)
                - FederalTaxMath.IncomeTaxOn(Math.Max(0m, income - c - std), single, taxYear);
            return new SelfEmployedRetirementTaxValue(saving, false, false);
        }

        decimal halfSe = SelfEmploymentTaxMath.Compute(comp, filing, taxYear).OneHalfDeduction;
        (decimal Saving, bool QbiMoved) SavingFor(bool sstb)
        {
            decimal TaxAfter(decimal deducted, out decimal qbi)
            {
                decimal taxable = Math.Max(0m, income - halfSe - deducted - std);
                qbi = QbiDeductionMath.Compute(comp - halfSe - deducted, sstb, 0m, 0m, taxable, 0m, filing, taxYear).Deduction;
                return FederalTaxMath.IncomeTaxOn(Math.Max(0m, taxable - qbi), single, taxYear);
            }
            decimal without = TaxAfter(0m, out var qbiWithout);
            decimal with = TaxAfter(c, out var qbiWith);
            return (without - with, qbiWithout != qbiWith);
        }

        if (isSstb is bool answered)
        {
            var (saving, qbiMoved) = SavingFor(answered);
            return new SelfEmployedRetirementTaxValue(saving, qbiMoved, false);
        }
        var asService = SavingFor(true);
        var asOther = SavingFor(false);
        var smaller = asService.Saving <= asOther.Saving ? asService : asOther;
        return new SelfEmployedRetirementTaxValue(smaller.Saving, smaller.QbiMoved, asService.Saving != asOther.Saving);
    }
}
