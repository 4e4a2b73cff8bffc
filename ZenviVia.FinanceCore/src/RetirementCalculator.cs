using System.Text.Json.Serialization;

namespace ZenviVia.FinanceCore;

/// <summary>
/// Loads and saves through System.Text.Json, using the deserialization hooks to tell whether the
/// Social Security estimates were really in the payload or only defaulted.
/// </summary>
public class RetirementInputs : IJsonOnDeserializing, IJsonOnDeserialized
{
    public bool IsSingle => string.Equals(HouseholdType, "single", StringComparison.OrdinalIgnoreCase);

    // A person's exact birth date, when the person has a record that carries one. When set, the
    // person's age at any point in the projection is derived calendar-correctly (age at Dec 31 of
    // the tax year minus the birth year) rather than as "current age plus elapsed years". Null for
    // a person who has no record yet (the flat current age is kept then).
    public DateTime? PrimaryBirthDate { get; set; }
    public DateTime? SpouseBirthDate { get; set; }

    // The calendar age at any year-end the projection actually has (Dec 31 of the tax year).
    // Falls back to the captured current age for a person with no birth date on file yet.
    public int PrimaryCurrentAge { get; set; }
    public int SpouseCurrentAge { get; set; }

    /// <summary>
    /// Age at Dec 31 of the tax year is the tax year minus the birth year. For example, born 1960
    /// gives 65 for tax year 2025, whatever the month.
    /// </summary>
    public int PrimaryAgeAtYearEnd(int taxYear) => PrimaryBirthDate is { } b ? taxYear - b.Year : PrimaryCurrentAge;
    public int SpouseAgeAtYearEnd(int taxYear) => SpouseBirthDate is { } b ? taxYear - b.Year : SpouseCurrentAge;
    public int PrimaryRetirementAge { get; set; }
    public int SpouseRetirementAge { get; set; }
    public int PlanningAge { get; set; }
    public decimal Primary401kBalance { get; set; }
    public decimal Primary401kLoan { get; set; }
    public decimal PrimaryPensionBalance { get; set; }
    public decimal SpouseSepIra { get; set; }
    public decimal OtherRetirement { get; set; }

    /// <summary>
    /// Retirement-account value detected inside the household's other accounts. It is added on top
    /// of the manually entered balances in StartingBalance. 0 when nothing qualifies.
    /// </summary>
    public decimal AutoOtherRetirementFromAccounts { get; set; }

    /// <summary>
    /// Flags that detected retirement accounts may overlap a balance already entered, so the same
    /// funds could be counted twice. Informational only.
    /// </summary>
    public bool PossibleRetirementDoubleEntry { get; set; }

    public decimal PrimaryAnnualContribution { get; set; }
    public decimal SpouseAnnualContribution { get; set; }
    public decimal PrimaryAnnualDeferral { get; set; }
    public decimal PreRetReturn { get; set; }
    public decimal PostRetReturn { get; set; }
    public decimal ReturnVolatility { get; set; }
    public decimal PostRetVolatility { get; set; }
    public decimal Inflation { get; set; }
    public decimal AnnualSpendingToday { get; set; }
    public decimal AnnualHouseholdIncome { get; set; }
    private decimal _primarySsMonthly;
    private decimal _spouseSsMonthly;
    private bool _primarySsPiaKnown;
    private bool _spouseSsPiaKnown;

    public decimal PrimarySsMonthly
    {
        get => _primarySsMonthly;
        set
        {
            _primarySsMonthly = value;
            // While reading JSON, only note that the figure was present; whether the estimate
            // counts as known is settled once reading ends. Setting it from code marks the
            // estimate known and drops any preserved invalid raw text.
            if (_readingJson) { _primaryPiaRead = true; return; }
            _primarySsPiaKnown = true;
            PrimarySsMonthlyInvalidRaw = null;
        }
    }

    private int _primarySsClaimAge = 67;
    public int PrimarySsClaimAge
    {
        get => _primarySsClaimAge;
        set
        {
            _primarySsClaimAge = value;
            // During deserialization the preserved invalid raw text is left alone, so a stored
            // invalid value survives a load; only a later edit clears it.
            if (!_readingJson) PrimarySsClaimAgeInvalidRaw = null;
        }
    }

    public decimal SpouseSsMonthly
    {
        get => _spouseSsMonthly;
        set
        {
            _spouseSsMonthly = value;
            if (_readingJson) { _spousePiaRead = true; return; }
            _spouseSsPiaKnown = true;
            SpouseSsMonthlyInvalidRaw = null;
        }
    }

    private int _spouseSsClaimAge = 67;
    public int SpouseSsClaimAge
    {
        get => _spouseSsClaimAge;
        set
        {
            _spouseSsClaimAge = value;
            if (!_readingJson) SpouseSsClaimAgeInvalidRaw = null;
        }
    }

    /// <summary>
    /// Order 10 writes the known flags after the monthly figures they describe, and Never keeps
    /// them in the output even when false.
    /// </summary>
    [JsonPropertyOrder(10), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool PrimarySsPiaKnown { get => _primarySsPiaKnown; set { _primarySsPiaKnown = value; if (_readingJson) _primaryPiaKnowledgeRead = true; } }
    [JsonPropertyOrder(10), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public bool SpouseSsPiaKnown { get => _spouseSsPiaKnown; set { _spouseSsPiaKnown = value; if (_readingJson) _spousePiaKnowledgeRead = true; } }

    private bool _primarySsAlreadyReceiving;
    public bool PrimarySsAlreadyReceiving
    {
        get => _primarySsAlreadyReceiving;
        set
        {
            _primarySsAlreadyReceiving = value;
            if (!_readingJson) PrimarySsReceivingInvalidRaw = null;
        }
    }

    private bool _spouseSsAlreadyReceiving;
    public bool SpouseSsAlreadyReceiving
    {
        get => _spouseSsAlreadyReceiving;
        set
        {
            _spouseSsAlreadyReceiving = value;
            if (!_readingJson) SpouseSsReceivingInvalidRaw = null;
        }
    }

    private decimal? _primaryCurrentSsMonthly;
    public decimal? PrimaryCurrentSsMonthly
    {
        get => _primaryCurrentSsMonthly;
        set
        {
            _primaryCurrentSsMonthly = value;
            if (!_readingJson) PrimaryCurrentSsMonthlyInvalidRaw = null;
        }
    }

    private decimal? _spouseCurrentSsMonthly;
    public decimal? SpouseCurrentSsMonthly
    {
        get => _spouseCurrentSsMonthly;
        set
        {
            _spouseCurrentSsMonthly = value;
            if (!_readingJson) SpouseCurrentSsMonthlyInvalidRaw = null;
        }
    }

    private decimal? _primaryCurrentSsDelayedCreditsMonthly;
    public decimal? PrimaryCurrentSsDelayedCreditsMonthly
    {
        get => _primaryCurrentSsDelayedCreditsMonthly;
        set
        {
            _primaryCurrentSsDelayedCreditsMonthly = value;
            if (!_readingJson) PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw = null;
        }
    }

    private decimal? _spouseCurrentSsDelayedCreditsMonthly;
    public decimal? SpouseCurrentSsDelayedCreditsMonthly
    {
        get => _spouseCurrentSsDelayedCreditsMonthly;
        set
        {
            _spouseCurrentSsDelayedCreditsMonthly = value;
            if (!_readingJson) SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw = null;
        }
    }

    // Raw JSON preserved when one of the SS fields above was present-but-invalid. Setting the field
    // outside of deserialization clears it. [JsonPropertyOrder(20)] keeps these after the other
    // properties when serialized.
    [JsonPropertyOrder(20)] public string? PrimarySsMonthlyInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? SpouseSsMonthlyInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? PrimarySsClaimAgeInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? SpouseSsClaimAgeInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? PrimaryCurrentSsMonthlyInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? SpouseCurrentSsMonthlyInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? PrimaryCurrentSsDelayedCreditsMonthlyInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? SpouseCurrentSsDelayedCreditsMonthlyInvalidRaw { get; set; }

    // Raw JSON preserved when either SS already-receiving boolean was present-but-invalid.
    [JsonPropertyOrder(20)] public string? PrimarySsReceivingInvalidRaw { get; set; }
    [JsonPropertyOrder(20)] public string? SpouseSsReceivingInvalidRaw { get; set; }

    private bool _readingJson;
    private bool _primaryPiaRead;
    private bool _spousePiaRead;
    private bool _primaryPiaKnowledgeRead;
    private bool _spousePiaKnowledgeRead;

    /// <summary>
    /// Starts every read with the presence flags cleared, so flags left over from an earlier read
    /// on the same instance cannot leak into this one.
    /// </summary>
    void IJsonOnDeserializing.OnDeserializing()
    {
        _readingJson = true;
        _primaryPiaRead = _spousePiaRead = false;
        _primaryPiaKnowledgeRead = _spousePiaKnowledgeRead = false;
    }

    /// <summary>
    /// A payload without the explicit known flags falls back on whether a monthly figure was
    /// present. A payload that has the flags keeps them even when they disagree with the figures.
    /// The read-mode switch is turned off last, so later setter calls clear invalid raw text again.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        if (!_primaryPiaKnowledgeRead) _primarySsPiaKnown = _primaryPiaRead;
        if (!_spousePiaKnowledgeRead) _spouseSsPiaKnown = _spousePiaRead;
        _readingJson = false;
    }
    public decimal PrimaryPensionMonthly { get; set; }
    public int PrimaryPensionStartAge { get; set; }
    public bool AcaBenchmarkQuoted { get; set; }

    /// <summary>
    /// Adds the 401k loan in as well; ProjectionStartingBalance subtracts it again. The detected
    /// account value is added to the entered balances, so an overlap is counted twice (see
    /// PossibleRetirementDoubleEntry).
    /// </summary>
    public decimal StartingBalance => Primary401kBalance + Primary401kLoan + PrimaryPensionBalance + SpouseSepIra + OtherRetirement + AutoOtherRetirementFromAccounts;
    /// <summary>
    /// True even with zero balances if either person is still contributing.
    /// </summary>
    public bool HasRetirementData =>
        StartingBalance > 0m || PrimaryAnnualContribution > 0m || SpouseAnnualContribution > 0m;

    /// <summary>
    /// A cash-balance pension is entered once — as a lump-sum BALANCE (taken in cash) or as a
    /// monthly ANNUITY (taken as income), almost never as both at the same time. When the user has
    /// filled in both, a naive sum double-counts that pension: the balance sits inside the
    /// projected invested funds while the monthly annuity is already stacked on top as fixed
    /// income. This flag lets the UI say so instead of silently inflating the verdict.
    /// </summary>
    public bool PensionDoubleEntered => PrimaryPensionBalance > 0m && PrimaryPensionMonthly > 0m;

    /// <summary>
    /// StartingBalance minus any 401k loan — borrowed funds aren't part of the account's value — and
    /// minus the pension balance when the pension is also taken as a monthly annuity. A pension
    /// balance with no monthly annuity stays in the starting balance.
    /// </summary>
    public decimal ProjectionStartingBalance =>
        StartingBalance - (PrimaryPensionMonthly > 0m ? PrimaryPensionBalance : 0m) - Primary401kLoan;

    /// <summary>
    /// Shallow copy: the two lists and the DateTime values are shared with the original, and the
    /// private deserialization flags come along too.
    /// </summary>
    public RetirementInputs Clone() => (RetirementInputs)MemberwiseClone();

    /// <summary>
    /// For a single household, mirrors the primary's figures onto the spouse slot, clears the
    /// spouse's balances and benefits, and swaps untouched joint ACA defaults for single-person ones.
    /// </summary>
    public void NormalizeForHouseholdType()
    {
        // A joint household is left exactly as it is.
        if (!IsSingle) return;
        SpouseBirthDate = null;
        // The spouse ages copy the primary's, so an age-driven step sees both people retire and
        // die together rather than at spouse defaults.
        SpouseCurrentAge = PrimaryCurrentAge;
        SpouseRetirementAge = PrimaryRetirementAge;
        SpouseDeathAge = PrimaryDeathAge;
        SpouseSepIra = 0m;
        SpouseAnnualContribution = 0m;
        // This runs outside deserialization, so it also marks the spouse estimate known and clears
        // the spouse's invalid raw texts.
        SpouseSsMonthly = 0m;
        SpouseSsClaimAge = PrimarySsClaimAge;
        SpouseSsAlreadyReceiving = false;
        SpouseCurrentSsMonthly = null;
        SpouseCurrentSsDelayedCreditsMonthly = null;
        SpouseSsReceivingInvalidRaw = null;
        // Only the untouched joint defaults are swapped; any value the user has changed is kept. A
        // benchmark marked as quoted is never replaced.
        if (AcaFplBase == 21150m) AcaFplBase = 15650m;
        if (!AcaBenchmarkQuoted && AcaBenchmarkAnnual == 18000m) AcaBenchmarkAnnual = 9000m;
    }

    public int PrimaryDeathAge { get; set; } = 85;
    public int SpouseDeathAge { get; set; } = 90;
    public decimal SoloSpendingRatio { get; set; } = 75m;

    public string HouseholdType { get; set; } = "joint";

    /// <summary>
    /// Not serialized, so every loaded instance reads true regardless of what was saved.
    /// </summary>
    [JsonIgnore]
    public bool HouseholdTypeChosen { get; set; } = true;
    public string? StateCode { get; set; } = "";
    public decimal AcaBenchmarkAnnual { get; set; } = 18000m;
    public string AcaRule { get; set; } = "cliff";
    public decimal AcaFplBase { get; set; } = 21150m;
    public decimal AcaCliffMultiple { get; set; } = 4.0m;
    public decimal AcaCapRate { get; set; } = 9.96m;

    [JsonIgnore]
    public IReadOnlyList<HouseholdMemberFigures> SpouseTwinCandidates { get; set; } = Array.Empty<HouseholdMemberFigures>();

    [JsonIgnore]
    public IReadOnlyList<SocialSecurityInputIssue> HouseholdRecordIssues { get; set; } = Array.Empty<SocialSecurityInputIssue>();
}

/// <summary>
/// A household member's name, birth date and Social Security monthly figure at full retirement age.
/// </summary>
public sealed record HouseholdMemberFigures(string Name, DateTime BirthDate, decimal SsMonthlyAtFra);
