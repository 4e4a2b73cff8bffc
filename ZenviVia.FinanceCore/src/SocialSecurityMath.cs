namespace ZenviVia.FinanceCore;

/// <summary>
/// Social Security benefit math: full retirement age, early and delayed claim adjustments,
/// spousal top-ups and survivor benefits, computed from a household's retirement inputs.
/// </summary>
public static class SocialSecurityMath
{
    // ===================================================================
    // Social Security primitives (SSA benefit math, post-2000 law)
    // ===================================================================

    /// <summary>SSA Full Retirement Age by year of birth, the 2000 statute's table.</summary>
    public static decimal FraForBirthYear(int birthYear) => birthYear switch
    {
        <= 1954 => 66m,
        1955    => 66m + 2m / 12m,
        1956    => 66m + 4m / 12m,
        1957    => 66m + 6m / 12m,
        1958    => 66m + 8m / 12m,
        1959    => 66m + 10m / 12m,
        _       => 67m
    };

    /// <summary>
    /// FRA for a concrete birth date. Jan-1 birthdays reach age N on the last day of the prior
    /// year, so they count as the prior year's FRA; unknown birth dates default to the 1960+
    /// cohort (67).
    /// </summary>
    public static decimal FraFor(DateTime? birthDate)
    {
        // A missing birth date is treated as the latest cohort, so the result is always 67.
        if (birthDate is not { } d)
        {
            return FraForBirthYear(1960);
        }

        // A January 1 birthday is treated as the prior year's cohort, so 1960-01-01 gets the 1959
        // FRA of 66 and 10 months.
        var effectiveBirthYear =
            (d.Month == 1 && d.Day == 1) ? d.Year - 1 : d.Year;

        return FraForBirthYear(effectiveBirthYear);
    }

    /// <summary>
    /// Benefit multiplier for claiming at age claimAge. Before FRA: 5/9 of a percent per month
    /// early for the first 36 months and 5/12 for each month beyond. On or after FRA, 8% a year
    /// of delayed credits, capped at age 70.
    /// </summary>
    public static decimal SsBenefitMultiplier(int claimAge, decimal fra = 67m)
    {
        // Credits stop growing at 70, so a claim age of 72 with FRA 67 still gives 1 + 0.08 × 3 =
        // 1.24.
        if (claimAge >= 70)
        {
            return 1m + (0.08m * (70m - fra));
        }
        // Whole-year claim ages against a fractional FRA also land here; claiming at 67 with an
        // FRA of 66 and 6 months gives 1.04.
        if (claimAge >= fra)
        {
            return 1m + (0.08m * (claimAge - fra));
        }

        // FRA can carry a fraction of a year, so the gap is rounded to whole months; FRA 66 and 4
        // months claiming at 62 gives 52 months.
        var monthsEarly = (int)Math.Round((fra - claimAge) * 12m);
        // The first 36 months cost 20% in total. At 62 against FRA 67 this is 60 months early: 20%
        // plus 24 × 5/12% = 10%, so the multiplier is 0.70.
        var reduction = monthsEarly <= 36
            ? monthsEarly * (5m / 9m) / 100m
            : (0.20m + ((monthsEarly - 36) * (5m / 12m) / 100m));
        return 1m - reduction;
    }

    /// <summary>The PIA implied by a current early- or delayed-claim benefit.</summary>
    public static decimal SsPiaFromBenefit(decimal benefit, int claimAge, decimal fra = 67m)
    {
        var multiplier = SsBenefitMultiplier(claimAge, fra);
        // A zero multiplier would divide by zero, so it yields 0 instead. With the shown formulas,
        // a zero multiplier needs a claim age far below any real FRA.
        return multiplier == 0m ? 0m : benefit / multiplier;
    }

    /// <summary>
    /// Benefit at the claim age: PIA times the age multiplier, rounded to whole cents.
    /// </summary>
    public static decimal SsBenefitAt(decimal pia, int claimAge, decimal fra = 67m) =>
        Math.Round(pia * SsBenefitMultiplier(claimAge, fra), 2);

    /// <summary>
    /// Spousal age-adjustment factor for the claimant's claim age: 25/36 of a percent per month
    /// early for the first 36 months and 5/12 of a percent for each month beyond. At or after
    /// FRA the factor is 1; a spouse earns no delayed credits.
    /// </summary>
    public static decimal SpousalReductionFactor(int claimantClaimAge, decimal claimantFra = 67m)
    {
        // A spousal benefit never rises past the claimant's FRA, unlike the own benefit.
        if (claimantClaimAge >= claimantFra)
        {
            return 1m;
        }

        // Months early are counted to the nearest month. At 62 against FRA 67 this is 60 months
        // early: 25% for the first 36 months plus 10% for the remaining 24.
        var monthsEarly = (int)Math.Round((claimantFra - claimantClaimAge) * 12m);
        var reduction = monthsEarly <= 36
            ? monthsEarly * (25m / 36m) / 100m
            : (0.25m + ((monthsEarly - 36) * (5m / 12m) / 100m));
        return 1m - reduction;
    }

    /// <summary>Spousal benefit as a fraction of the other spouse's PIA at the claimant's claim
    /// age, net of the claimant's own age adjustment.</summary>
    public static decimal SsSpousalMultiplier(int claimantClaimAge, decimal claimantFra = 67m) =>
        0.5m * SpousalReductionFactor(claimantClaimAge, claimantFra);

    /// <summary>The spousal benefit in dollars, rounded to whole cents.</summary>
    public static decimal SpousalBenefit(decimal otherPia, int claimantClaimAge, decimal claimantFra = 67m) =>
        Math.Round(otherPia * SsSpousalMultiplier(claimantClaimAge, claimantFra), 2);

    /// <summary>
    /// The effective benefit of a claimant who would take spousal: their own age-adjusted
    /// benefit plus the spousal excess (50% of the other spouse's PIA less the claimant's own
    /// PIA, age-adjusted at the claim age), to the extent it exceeds the claimant's delayed
    /// retirement credits.
    /// </summary>
    public static decimal EffectiveSpousalToppedBenefit(
        decimal claimantPia,
        decimal otherPia,
        int claimantClaimAge,
        decimal claimantFra = 67m) =>
        EffectiveSpousalToppedBenefit(
            claimantPia, otherPia, claimantClaimAge, claimantClaimAge, claimantFra);

    /// <summary>
    /// Variant with a separate spousal start age: the own benefit is taken at the claim age,
    /// while the spousal excess is age-reduced at the age the spousal benefit starts.
    /// </summary>
    public static decimal EffectiveSpousalToppedBenefit(
        decimal claimantPia,
        decimal otherPia,
        int claimantClaimAge,
        int spousalStartAge,
        decimal claimantFra)
    {
        // Delayed credits are the part of the own benefit above PIA. An early claim gives a
        // negative difference, so it is floored at 0.
        var own = SsBenefitAt(claimantPia, claimantClaimAge, claimantFra);
        var delayedCredits = Math.Max(0m, own - claimantPia);
        return EffectiveSpousalToppedBenefitFromOwn(
            own, claimantPia, otherPia, spousalStartAge, claimantFra, delayedCredits);
    }

    /// <summary>
    /// The crossover from a resolved own-record benefit and its delayed-vs-PIA credits.
    /// </summary>
    public static decimal EffectiveSpousalToppedBenefitFromOwn(
        decimal own,
        decimal claimantPia,
        decimal otherPia,
        int spousalStartAge,
        decimal claimantFra,
        decimal delayedCredits)
    {
        // The spousal excess is measured on PIAs: 50% of the other PIA less the claimant's own
        // PIA. For example, 0.5 × 3000 − 1000 = 500.
        var spousalReducedOnPia = Math.Max(0m, (0.5m * otherPia) - claimantPia);
        var spousalFloor = spousalReducedOnPia
            * SpousalReductionFactor(spousalStartAge, claimantFra);
        // Delayed credits offset the spousal excess first, so a claimant with 300 of credits and a
        // 500 excess gets only 200 on top.
        return Math.Round(own + Math.Max(0m, spousalFloor - delayedCredits), 2);
    }

    /// <summary>
    /// A household member's own announced benefit, resolved from the inputs: an already-receiving
    /// member's estimate is their current actual benefit; otherwise the PIA-derived benefit at the
    /// planned claim age. A single household has no spouse, so a spouse resolves to zero there.
    /// </summary>
    public static decimal ResolveOwnBenefit(RetirementInputs i, bool spouse = false)
    {
        // Public entry points validate first; the Validated variants below assume this has already
        // happened.
        SocialSecurityInputValidation.RequireEstimate(i);
        if (spouse && i.IsSingle)
        {
            return 0m;
        }

        return ResolveOwnBenefitValidated(i, spouse);
    }

    internal static decimal ResolveOwnBenefitValidated(
        RetirementInputs i,
        bool spouse = false)
    {
        // The single-household check is repeated here because internal callers skip the public
        // entry point.
        if (spouse && i.IsSingle)
        {
            return 0m;
        }
        if (!spouse)
        {
            // For an already-receiving member, the null-forgiving operator assumes RequireEstimate
            // has checked that the current amount is present.
            return i.PrimarySsAlreadyReceiving
                ? i.PrimaryCurrentSsMonthly!.Value
                : SsBenefitAt(
                    i.PrimarySsMonthly,
                    i.PrimarySsClaimAge,
                    FraFor(i.PrimaryBirthDate));
        }

        return i.SpouseSsAlreadyReceiving
            ? i.SpouseCurrentSsMonthly!.Value
            : SsBenefitAt(
                i.SpouseSsMonthly,
                i.SpouseSsClaimAge,
                FraFor(i.SpouseBirthDate));
    }

    /// <summary>
    /// The record benefit a survivor inherits from a deceased member. A member who was already
    /// receiving a benefit leaves their current actual amount; a member who had not yet claimed
    /// is computed from their planned claim age and death age.
    /// </summary>
    public static decimal ResolveDeceasedRecordBenefit(
        RetirementInputs i,
        bool spouse = false)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        return ResolveDeceasedRecordBenefitValidated(i, spouse);
    }

    internal static decimal ResolveDeceasedRecordBenefitValidated(
        RetirementInputs i,
        bool spouse = false)
    {
        if (spouse && i.IsSingle)
        {
            return 0m;
        }

        // A member who already claimed leaves their actual current amount, not a recomputed one.
        if (spouse ? i.SpouseSsAlreadyReceiving : i.PrimarySsAlreadyReceiving)
        {
            return ResolveOwnBenefitValidated(i, spouse);
        }

        return !spouse
            ? DeceasedRecordBenefit(
                i.PrimarySsMonthly,
                i.PrimarySsClaimAge,
                i.PrimaryDeathAge,
                FraFor(i.PrimaryBirthDate))
            : DeceasedRecordBenefit(
                i.SpouseSsMonthly,
                i.SpouseSsClaimAge,
                i.SpouseDeathAge,
                FraFor(i.SpouseBirthDate));
    }

    /// <summary>
    /// A household member's effective own benefit: their own benefit topped up by any spousal
    /// excess under the spousal-topped rule. A single household has no spousal benefit, so
    /// the primary resolves to their own benefit and a spouse resolves to 0.
    /// </summary>
    public static decimal ResolveEffectiveSpousalBenefit(
        RetirementInputs i,
        bool spouse = false)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        // A single household has no spousal excess. The primary gets their own benefit, the same
        // value ResolveOwnBenefit returns.
        if (i.IsSingle)
        {
            return spouse ? 0m : ResolveOwnBenefitValidated(i, spouse: false);
        }

        var own = ResolveOwnBenefitValidated(i, spouse);
        return ResolveEffectiveSpousalBenefitValidated(i, spouse, own);
    }

    internal static decimal ResolveEffectiveSpousalBenefitValidated(
        RetirementInputs i,
        bool spouse,
        decimal own)
    {
        // PrimarySsMonthly and SpouseSsMonthly are used as PIAs elsewhere in this file, for
        // example as PrimaryPia in ComputeSpousalSurvivor.
        var otherBenefit = spouse ? i.SpouseSsMonthly : i.PrimarySsMonthly;
        var claimantPia = spouse ? i.PrimarySsMonthly : i.SpouseSsMonthly;
        var alreadyReceiving = spouse
            ? i.SpouseSsAlreadyReceiving
            : i.PrimarySsAlreadyReceiving;
        // A claimant who already claimed reports delayed credits directly, with a missing value
        // read as 0. Otherwise the credits are derived as own minus the PIA picked above.
        var currentDelayedCredits = alreadyReceiving
            ? (spouse
                ? i.SpouseCurrentSsDelayedCreditsMonthly
                : i.PrimaryCurrentSsDelayedCreditsMonthly) ?? 0m
            : Math.Max(0m, own - otherBenefit);
        var spousalStartAge = spouse
            ? SpousalStartAge(
                i.SpouseCurrentAge,
                i.SpouseSsClaimAge,
                i.PrimaryCurrentAge,
                i.PrimarySsClaimAge)
            : SpousalStartAge(
                i.PrimaryCurrentAge,
                i.PrimarySsClaimAge,
                i.SpouseCurrentAge,
                i.SpouseSsClaimAge);
        // The call passes otherBenefit into the claimantPia parameter and claimantPia into
        // otherPia, in that order.
        return EffectiveSpousalToppedBenefitFromOwn(
            own, otherBenefit, claimantPia,
            spousalStartAge,
            FraFor(spouse ? i.SpouseBirthDate : i.PrimaryBirthDate),
            currentDelayedCredits);
    }

    /// <summary>
    /// The claimant's age when a spousal benefit would start: the later of the claimant's own
    /// claim age and the claimant's age when the other spouse claims.
    /// </summary>
    public static int SpousalStartAge(
        int claimantCurrentAge,
        int claimantClaimAge,
        int otherCurrentAge,
        int otherClaimAge) =>
        Math.Max(
            claimantClaimAge,
            claimantCurrentAge + otherClaimAge - otherCurrentAge);

    /// <summary>
    /// The record benefit a survivor inherits from a deceased who had not yet claimed: the PIA,
    /// rounded to cents, when death came before the planned claim age and at or before FRA;
    /// otherwise the benefit at the earlier of the planned claim age and the death age.
    /// </summary>
    public static decimal DeceasedRecordBenefit(
        decimal pia, int plannedClaimAge, int deathAge, decimal fra = 67m)
    {
        // Dying before the planned claim and not past FRA means no early reduction or delayed
        // credit was locked in, so the record benefit is the plain PIA.
        if (deathAge < plannedClaimAge && deathAge <= fra)
        {
            return Math.Round(pia, 2);
        }
        // Death before a claim age past FRA caps delayed credits at the death age. For example,
        // death at 69 with a planned claim at 70 and FRA 67 gives PIA × 1.16.
        return SsBenefitAt(pia, Math.Min(plannedClaimAge, deathAge), fra);
    }

    /// <summary>
    /// Survivor age-reduction factor for the survivor's claim age: a linear reduction from 28.5%
    /// at 60 to none at FRA; no increase for claiming past FRA.
    /// </summary>
    public static decimal SurvivorAgeReductionFactor(int survivorClaimAge, decimal survivorFra)
    {
        if (survivorClaimAge >= survivorFra)
        {
            return 1m;
        }

        // Despite its name, this is a 0–1 fraction of the span from 60 to FRA, not a month count.
        // At 62 with FRA 67 it is 5/7, so the factor is about 0.796.
        var monthsBeforeFra = (survivorFra - survivorClaimAge) / (survivorFra - 60m);
        // The clamp keeps claim ages below 60 at the full 28.5% reduction instead of extrapolating
        // past it.
        monthsBeforeFra = Math.Max(0m, Math.Min(1m, monthsBeforeFra));
        return 1m - (0.285m * monthsBeforeFra);
    }

    /// <summary>
    /// Starting survivor benefit: the deceased's actual benefit, floored at 82.5% of the
    /// deceased's PIA, rounded to the cent.
    /// </summary>
    public static decimal SurvivorBenefit(decimal deceasedActualBenefit, decimal deceasedPia) =>
        Math.Round(Math.Max(deceasedActualBenefit, deceasedPia * 0.825m), 2);

    /// <summary>
    /// Survivor benefit at the survivor's own claim age: the larger of the deceased's actual
    /// benefit and PIA, age-reduced for the survivor, but no more than the starting survivor
    /// benefit. Survivor FRA is the survivor's own.
    /// </summary>
    public static decimal SurvivorBenefit(
        decimal deceasedActualBenefit,
        decimal deceasedPia,
        int survivorClaimAge,
        decimal survivorFra)
    {
        // The reduction is applied to the larger of the actual benefit and PIA, so an
        // early-claiming deceased does not lower the survivor base.
        var afterProvisions = Math.Max(deceasedActualBenefit, deceasedPia) * SurvivorAgeReductionFactor(survivorClaimAge, survivorFra);
        // The cap is the starting survivor benefit. A survivor who claims late still gets no more
        // than this.
        var provisionFloor = Math.Max(deceasedActualBenefit, deceasedPia * 0.825m);
        return Math.Round(Math.Min(afterProvisions, provisionFloor), 2);
    }

    /// <summary>
    /// Survivor start age: the survivor's age in the year after the deceased's death, or the
    /// survivor's own claim age, whichever is later.
    /// </summary>
    public static int SurvivorStartAge(
        int survivorCurrentAge,
        int survivorClaimAge,
        int deceasedCurrentAge,
        int deceasedDeathAge)
    {
        // The + 1 moves the start into the year after death. For example, a survivor aged 60 and a
        // deceased aged 62 who dies at 70 gives 60 + 8 + 1 = 69.
        var deathDriven = survivorCurrentAge + (deceasedDeathAge - deceasedCurrentAge) + 1;
        return Math.Max(survivorClaimAge, deathDriven);
    }

    /// <summary>
    /// PIA, effective spousal-topped benefits, and both survivor tracks for the current claim
    /// plan — the same quantities the retirement plan asserts as invariants, pre-computed so
    /// the app's running display can never drift from what the plan cites.
    /// </summary>
    public static SpousalSurvivorOutlook ComputeSpousalSurvivor(RetirementInputs i)
    {
        SocialSecurityInputValidation.RequireEstimate(i);
        var primaryBenefit = i.PrimarySsMonthly;
        var spouseBenefit = i.SpouseSsMonthly;
        var primaryFra = FraFor(i.PrimaryBirthDate);
        var spouseFra = FraFor(i.SpouseBirthDate);
        var primaryOwnBenefit = ResolveOwnBenefitValidated(i, spouse: false);
        // A spouse's own benefit is computed only for couples, so single households never read
        // spouse inputs.
        var spouseOwnBenefit = i.IsSingle ? 0m : ResolveOwnBenefitValidated(i, spouse: true);

        if (i.IsSingle)
        {
            // No spouse: no spousal benefit, no survivor track — just the planned own-record claim.
            return new SpousalSurvivorOutlook
            {
                PrimaryPia = primaryBenefit,
                PrimaryOwnBenefit = primaryOwnBenefit,
                PrimaryEffectiveBothAlive = primaryOwnBenefit
            };
        }

        // Both survivor tracks use the survivor's own claim age as the floor on the start age, and
        // the other member's death age to place the start year.
        return new SpousalSurvivorOutlook
        {
            PrimaryPia = primaryBenefit,
            SpousePia = spouseBenefit,
            PrimaryOwnBenefit = primaryOwnBenefit,
            SpouseOwnBenefit = spouseOwnBenefit,
            PrimarySpousalOffSpouse = SpousalBenefit(
                spouseBenefit,
                SpousalStartAge(
                    i.PrimaryCurrentAge,
                    i.PrimarySsClaimAge,
                    i.SpouseCurrentAge,
                    i.SpouseSsClaimAge),
                primaryFra),
            SpouseSpousalOffPrimary = SpousalBenefit(
                primaryBenefit,
                SpousalStartAge(
                    i.SpouseCurrentAge,
                    i.SpouseSsClaimAge,
                    i.PrimaryCurrentAge,
                    i.PrimarySsClaimAge),
                spouseFra),
            PrimaryEffectiveBothAlive = ResolveEffectiveSpousalBenefitValidated(
                i,
                spouse: false,
                primaryOwnBenefit),
            SpouseEffectiveBothAlive = ResolveEffectiveSpousalBenefitValidated(
                i,
                spouse: true,
                spouseOwnBenefit),
            SpouseSurvivorBenefit = SurvivorBenefit(
                ResolveDeceasedRecordBenefitValidated(i, spouse: false),
                deceasedPia: primaryBenefit,
                survivorClaimAge: SurvivorStartAge(
                    i.SpouseCurrentAge,
                    i.SpouseSsClaimAge,
                    i.PrimaryCurrentAge,
                    i.PrimaryDeathAge),
                // Survivor FRA from the survivor's own birth date, not the deceased's.
                survivorFra: spouseFra),
            PrimarySurvivorBenefit = SurvivorBenefit(
                ResolveDeceasedRecordBenefitValidated(i, spouse: true),
                deceasedPia: spouseBenefit,
                survivorClaimAge: SurvivorStartAge(
                    i.PrimaryCurrentAge,
                    i.PrimarySsClaimAge,
                    i.SpouseCurrentAge,
                    i.SpouseDeathAge),
                survivorFra: primaryFra)
        };
    }
}
