/*
 * Holds one partner's planning inputs and derives ages and milestone dates from them. Several
 * inputs pair a backing field with a nullable *InvalidRaw string, and assigning through the
 * property resets that string to null, so a later valid assignment clears any raw text stored
 * earlier. SsPiaKnown and AnnualContributionKnown turn true on any assignment, which lets a
 * deliberate zero be told apart from an untouched default. CurrentAge, YearsToRetirement,
 * RetirementYear and SsClaimYear recompute from BirthDate on every read.
 */
namespace ZenviVia.Services;

using System;
using System.Linq;

public class Partner
{
    public int PartnerId { get; set; }
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime BirthDate
    {
        get => _birthDate;
        set { _birthDate = value; BirthDateInvalidRaw = null; }
    }
    private DateTime _birthDate;
    public string? BirthDateInvalidRaw { get; set; }
    public int RetirementAge { get; set; } = 65;
    public int DeathAge { get; set; } = 85; // for planning purposes
    public int SsClaimAge
    {
        get => _ssClaimAge;
        set { _ssClaimAge = value; SsClaimAgeInvalidRaw = null; }
    }
    private int _ssClaimAge = 67;
    public string? SsClaimAgeInvalidRaw { get; set; }
    public decimal SsMonthlyAtFra
    {
        get => _ssMonthlyAtFra;
        // Even assigning 0 marks the benefit amount as known, so callers should test SsPiaKnown
        // rather than the amount itself.
        set { _ssMonthlyAtFra = value; SsPiaKnown = true; SsMonthlyAtFraInvalidRaw = null; }
    }
    private decimal _ssMonthlyAtFra;
    public bool SsPiaKnown { get; set; }
    public string? SsMonthlyAtFraInvalidRaw { get; set; }
    /// <summary>True when this partner is already receiving Social Security
    /// benefits.</summary>
    public bool SsAlreadyReceiving
    {
        get => _ssAlreadyReceiving;
        set { _ssAlreadyReceiving = value; SsReceivingInvalidRaw = null; }
    }
    private bool _ssAlreadyReceiving;
    public string? SsReceivingInvalidRaw { get; set; }
    /// <summary>For partners currently on SS, their actual monthly check.
    /// Null when not yet claimed.</summary>
    public decimal? CurrentSsMonthly
    {
        get => _currentSsMonthly;
        set { _currentSsMonthly = value; CurrentSsMonthlyInvalidRaw = null; }
    }
    private decimal? _currentSsMonthly;
    public string? CurrentSsMonthlyInvalidRaw { get; set; }
    public decimal? CurrentSsDelayedCreditsMonthly
    {
        get => _currentSsDelayedCreditsMonthly;
        set { _currentSsDelayedCreditsMonthly = value; CurrentSsDelayedCreditsMonthlyInvalidRaw = null; }
    }
    private decimal? _currentSsDelayedCreditsMonthly;
    public string? CurrentSsDelayedCreditsMonthlyInvalidRaw { get; set; }
    public decimal AnnualContribution
    {
        get => _annualContribution;
        set { _annualContribution = value; AnnualContributionKnown = true; AnnualContributionInvalidRaw = null; }
    }
    private decimal _annualContribution;
    public bool AnnualContributionKnown { get; set; }
    public string? AnnualContributionInvalidRaw { get; set; }
    public string Notes { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// Counts whole years by subtracting the calendar years, then drops one if this year's birthday
    /// is still ahead. For example, born March 10 and asOf March 9 forty years later gives 39. An
    /// unset birth date gives 0, and an asOf before birth is clamped to 0.
    /// </summary>
    public static int AgeOn(DateTime birth, DateTime asOf)
    {
        if (birth == default) return 0;
        var age = asOf.Year - birth.Year;
        if (asOf.Date < birth.AddYears(age).Date) age--;
        return Math.Max(0, age);
    }

    public int CurrentAge => AgeOn(BirthDate, DateTime.Today);
    public int YearsToRetirement => Math.Max(0, RetirementAge - CurrentAge);
    /// <summary>
    /// Falls back to today when no birth date is set, so it never reports a date near the year 1.
    /// </summary>
    public DateTime RetirementYear => BirthDate == default ? DateTime.Today : BirthDate.AddYears(RetirementAge);
    /// <summary>
    /// Null unless the claim age is a valid 62–70 with no invalid raw text and a known birth date.
    /// The year bound keeps AddYears within DateTime's maximum year 9999.
    /// </summary>
    public DateTime? SsClaimYear =>
        (SsClaimAgeInvalidRaw == null && SsClaimAge >= 62 && SsClaimAge <= 70
         && BirthDate != default && BirthDate.Year <= 9999 - SsClaimAge)
            ? BirthDate.AddYears(SsClaimAge)
            : (DateTime?)null;
}
