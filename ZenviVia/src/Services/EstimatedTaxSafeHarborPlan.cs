using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Data backing the estimated-tax safe-harbor section on the Tax Telescope page.
///
/// This page stores one safe-harbor-plan input payload per tax year under a clearly named
/// generic browser settings key. Paid/mark is deliberately not stored here: those site-wide
/// checkbox facts live in <see cref="PaymentCalendarInstallmentState"/> under
/// <c>PaymentCalendar</c>, so the existing Home Dashboard and Pay-ahead/Bills &amp; 401(k)
/// checkbox paths can all read the same true value.
/// </summary>
public class EstimatedTaxSafeHarborPlan
{
    /// <summary>The tax year this plan is computed for - the year whose estimated payments
    /// and withholding this section helps plan for, not the year just filed.</summary>
    public int Year { get; set; }

    /// <summary>Whether the plan inputs have been saved on this device at least once (false
    /// shows an honest empty state instead of computing a plan from placeholder zeros).</summary>
    public bool HasInputs { get; set; }

    /// <summary>True when the stored plan was saved under a taxYear other than the page's
    /// own current year-picker selection, so the displayed schedule and next-deadline below
    /// are still the stored plan's own quarters rather than a recompute under an untracked
    /// year - a non-calendar taxYear (<see cref="FilingData.Clamp"/> 1900-2100) would otherwise
    /// leave <see cref="NextDeadline"/>/<see cref="NextDeadlineLabel"/> stale from whatever
    /// calendar year was last computed if the year-picker had never been advanced to cross a
    /// Jan 1 boundary (the original code only checked the user's
    /// own in-session year switch, which cannot fire for a year set directly outside this page).</summary>
    public bool InputsStale { get; set; }

    /// <summary>The tax year the stored plan was last saved under - equals
    /// <see cref="Year"/> whenever <see cref="InputsStale"/> is false, and is only
    /// meaningfully different from it when a stale plan is being shown.</summary>
    public int SavedPlanYear { get; set; }

    /// <summary>Prior year's total tax liability (from last year's return) - the basis for
    /// the basic safe harbor (<see cref="EstimatedTaxSafeHarborResult.QuarterlyInstallmentBasic"/>).</summary>
    public decimal PriorYearTax { get; set; }

    /// <summary>Prior year's adjusted gross income (from last year's return) - decides
    /// whether the 110% prior-year basis applies (AGI above
    /// <see cref="EstimatedTaxSafeHarborCalculator.PriorYearAgiThreshold"/>).</summary>
    public decimal PriorYearAgi { get; set; }

    /// <summary>True when the saved plan recorded a separate prior-year AGI. False means the
    /// screen scalar has no provenance yet and must not be presented as a real comparison.</summary>
    public bool PriorYearAgiProvided { get; set; }

    /// <summary>Expected total withholding for the current year - weeks of paychecks
    /// arriving plus any other annualized withholding, if the user has an idea.
    /// Compared 1:1 against the required annual payment itself.</summary>
    public decimal ExpectedWithholding { get; set; }

    /// <summary>The full safe-harbor result: required annual payment, quarterly installment,
    /// effective annual shortfall, whether withholding alone covers it, and the
    /// basic-quarterly-with-boost-last-quarter-available alternative - see
    /// <see cref="EstimatedTaxSafeHarborCalculator.Compute"/>.</summary>
    public EstimatedTaxSafeHarborResult Result { get; set; }

    /// <summary>The next upcoming federal estimated-tax due date at or after today, per
    /// <see cref="EstimatedTaxSchedule.EstimatedTaxQuarterEnds"/> + the standard IRS
    /// 15th-of-Apr/Jun/Sep/Jan due-date rule (same schedule the site-wide payment calendar's
    /// four <c>estimated-tax-Q1..Q4</c> rows use), or <c>default(DateTime)</c> when no plan
    /// is stored yet.</summary>
    public DateTime NextDeadline { get; set; }

    /// <summary>Human label for <see cref="NextDeadline"/> (e.g. &quot;2026-04-15 Q1 paid
    /// 2025&quot;), or empty when no plan is stored yet.</summary>
    public string NextDeadlineLabel { get; set; } = "";

    /// <summary>Count of the plan's own quarters (1-4) whose estimated-tax due date has
    /// already passed relative to today - 0 means the first quarterly installment is still
    /// upcoming, 4 means all four federal installments are now past due (&quot;for
    /// the rest of the year&quot; slicing target: the section lists the remaining upcoming
    /// quarters as (4 - <see cref="QuartersElapsed"/>) &times; <see cref="EstimatedTaxSafeHarborResult.QuarterlyInstallment"/>).
    /// Distinct from NextDeadline's own scheduling tolerance - this counts actually-past
    /// quarterly due dates as of the user's clock, for the &quot;total remaining for the
    /// year&quot; slice.</summary>
    public int QuartersElapsed { get; set; }

    /// <summary>Dollars the plan expected to be paid by today's date - the sum of every
    /// quarterly installment (<see cref="EstimatedTaxSafeHarborResult.QuarterlyInstallment"/>,
    /// or its combined-plan counterpart when the saved plan's federalOnly choice is off)
    /// whose own quarter has already passed - minus what is now marked Paid. A first
    /// checklist pass can have this <c>&lt;= 0</c> while <see cref="ActualWithholdingToDate"/>
    /// alone already covers it; the UI shows that honesty over hiding the due-to-date
    /// sentence.</summary>
    public decimal DueToDate { get; set; }

    /// <summary>Whether the Option 10 legacy projection form has anything truthful to
    /// hydrate from - owner profit, half-SE, mortgage interest, or filing status - so a
    /// first checklist pass with nothing saved stays an empty input field rather than
    /// &quot;$0 saved&quot;/&quot;Single saved&quot; (the
    /// original code always hydrated these scalars unconditionally, so the projection
    /// form rendered the same way for a first run as for a plan that had actually been
    /// filled in).</summary>
    public bool HasProjection { get; set; }

    /// <summary>Open installments are evaluated against the selected projected scenario.</summary>
    public bool ProjectionStale { get; set; }
    /// <summary>
    /// A single bool records only joint versus not joint. Every other status reads as false, and so
    /// does a projection that was never filled in, so check HasProjection first.
    /// </summary>
    public bool ProjectionFilingJoint { get; set; }
    /// <summary>
    /// These scalar figures default to 0, and 0 is also a possible real projection. HasProjection
    /// is what separates a filled-in projection from an empty one.
    /// </summary>
    public decimal ProjectedCurrentYearIncome { get; set; }
    public decimal ProjectedCurrentYearProfit { get; set; }
    /// <summary>
    /// Held independently of the component figures below. Nothing here recomputes it or checks it
    /// against them, so set them all from the same projection run.
    /// </summary>
    public decimal ProjectedCurrentYearTotalTax { get; set; }
    public decimal ProjectedIncomeTax { get; set; }
    public decimal ProjectedSeTax { get; set; }
    public decimal ProjectedAdditionalMedicareOnWages { get; set; }
    public decimal ProjectedNiit { get; set; }
    /// <summary>
    /// Nullable, unlike the figures above: null marks an input the projection never received, while
    /// 0 is a stated zero. Keep null distinct from 0 when displaying or comparing.
    /// </summary>
    public decimal? ProjectedW2Wages { get; set; }
    /// <summary>
    /// Same null-versus-zero rule as ProjectedW2Wages.
    /// </summary>
    public decimal? ProjectedInvestmentIncome { get; set; }
}
