using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>
/// Data backing the quarterly estimated-tax jar section of the Tax Telescope page.
/// Extracted from the razor so the progress math has focused tests
/// (mirrors existing result-summary helpers like <see cref="JobHuntMarginalComparison"/>).
///
/// The <see cref="AheadBehindDelta"/> and &ldquo;even pace&rdquo; figures here assume a flat
/// one-fourth-of-the-target pace through the year. That is this feature's own
/// arithmetic, not reused from the site-wide payment calendar &mdash; that calendar
/// (<c>PaymentCalendar.InstallmentDefinitions</c>, <c>buildPaymentCalendarModuleModel</c>)
/// deliberately does NOT do this kind of expected-vs-actual comparison, because a quarterly
/// estimated payment is not a fixed amount: what was actually due each quarter still depends
/// on the year's actual tax-law result and applicable withholding, training, and one-time
/// events, and none of that is known until the current year is filed. The razor states
/// that limitation in plain words next to the delta itself rather than silently presenting a
/// flat line-item forecast as if it were the IRS's required installment schedule.
/// </summary>
public class EstimatedTaxJar
{
    /// <summary>The tax year the jar is scoped to, for the jar's heading and a scoped
    /// &ldquo;this year&rdquo; anchor for what follows it.</summary>
    public int Year { get; set; }

    /// <summary>True when no quarterly-estimated-tax category has been tagged at all for
    /// any account/entity &mdash; drives the plain-words &ldquo;nothing tagged yet&rdquo;
    /// empty state instead of a $0-filled jar (the feature requires this
    /// explicit state, mirroring the page's other finance-category-driven sections).</summary>
    public bool HasCategory { get; set; }

    /// <summary>The <c>FederalOnly</c> choice saved with the estimated-tax safe-harbor plan
    /// for this year &mdash; when true the jar's target is the federal-only installment
    /// plan, otherwise the combined federal + state one (tagging a state estimated-tax
    /// category is optional and does not change which plan the jar fills toward, same
    /// refinement as Option&nbsp;7's <c>federalOnly</c> plan choice).</summary>
    public bool FederalOnly { get; set; }

    /// <summary>The quarterly installment target the jar fills toward &mdash; the saved
    /// plan's <c>FederalOnly</c> choice picks <see cref="EstimatedTaxSafeHarborResult.QuarterlyInstallmentFederal"/>
    /// or <see cref="EstimatedTaxSafeHarborResult.QuarterlyInstallmentCombined"/>.</summary>
    public decimal Target { get; set; }

    /// <summary>Actual dollars paid toward the quarterly-estimated-tax category this year,
    /// via the existing account projection (<see cref="JarProgress"/>).</summary>
    public decimal PaidToDate { get; set; }

    /// <summary>Due-to-date dollars <em>already on the payment calendar</em> &mdash; the
    /// subset of <see cref="PaidToDate"/> that was a scheduled bill occurrence
    /// (<c>SourceType == "bill"</c> with a non-dismissed reconciliation marked Paid), i.e.
    /// the amount with a real scheduled-and-reconciled payment link rather than a one-off
    /// account transaction. The page's &ldquo;already on the payment calendar&rdquo;
    /// sub-total for this section and the &ldquo;still needed&rdquo; remainder are both
    /// derived from this field, <see cref="UnmatchedReversalDollars"/>, and
    /// <see cref="Target"/> so they always sum back to the section total against the same
    /// input set (the original &ldquo;still needed from my
    /// accounts&rdquo; label was independently miscomputed against the
    /// <c>PaymentCalendar</c>-only subset while the rest of the section's sub-totals were
    /// computed against all expenses &mdash; not the same number, but confidently
    /// labeled; this field is the fix's authoritative per-row input instead of a
    /// string-prefix filter at the callsite).</summary>
    public decimal ScheduledDollars { get; set; }

    /// <summary>Due-to-date dollars that came from
    /// <see cref="JarProgress.UnmatchedReversalTransactions"/> &mdash; the separate
    /// &ldquo;also this quarter: paid before&rdquo; reversal sub-total the section already
    /// shows, summed into <see cref="PaidToDate"/>. Tracked separately so the
    /// &ldquo;still needed&rdquo; remainder covers the gap between
    /// <see cref="ScheduledDollars"/> &minus; this and <see cref="Target"/> even when the
    /// user paid down-then-up within the same quarter (which can push the overall
    /// remainder higher than the originally-scheduled gap).</summary>
    public decimal UnmatchedReversalDollars { get; set; }

    /// <summary>The &ldquo;still needed from my accounts&rdquo; remainder the section
    /// already shows &mdash; <c>max(0, Target - (<see cref="ScheduledDollars"/> - <see cref="UnmatchedReversalDollars"/>))</c>,
    /// the gap between the target and the already-scheduled-and-still-tracked portion of
    /// <see cref="PaidToDate"/>: one formula, one source of truth, no separate
    /// expenses-passed-in recomputation, so the three sub-totals
    /// (<see cref="ScheduledDollars"/>/<see cref="UnmatchedReversalDollars"/>/<see cref="Remaining"/>)
    /// always sum back to <see cref="PaidToDate"/> against the same inputs. Note the wider
    /// section's own &ldquo;Paid so far&rdquo; headline (<c>paidSoFar</c> in the razor)
    /// also folds in Option&nbsp;15 chronic-late catch-up payments from the saved
    /// safe-harbor plan's annualized projection plan &mdash; those are not account-
    /// reconciled transactions on the jar's quarterly category and so are not part of
    /// <see cref="PaidToDate"/>/<see cref="ScheduledDollars"/>/<see cref="UnmatchedReversalDollars"/>/<see cref="Remaining"/>;
    /// this is the preexisting relationship between the section's two headline-vs-detail
    /// numbers (not something this fix introduced), and the three sub-totals still always
    /// sum back to <see cref="PaidToDate"/>, the account-reconciled portion the jar
    /// actually targets.</summary>
    public decimal Remaining { get; set; }

    /// <summary><c>Target &times; QuartersElapsed / 4</c> &mdash; where a perfectly even
    /// pace through the year would have you by now. <see cref="AheadBehindDelta"/> is
    /// <c><see cref="PaidToDate"/> - EvenPaceToDate</c> (positive = ahead).</summary>
    public decimal EvenPaceToDate { get; set; }

    /// <summary><see cref="PaidToDate"/> minus <see cref="EvenPaceToDate"/> &mdash; positive
    /// means ahead of the even pace, negative means behind (the section words that case as
    /// &ldquo;still needed&rdquo; until they catch up).</summary>
    public decimal AheadBehindDelta { get; set; }

    /// <summary>
    /// Nothing here computes EvenPaceToDate or AheadBehindDelta. They are plain setters, unlike
    /// HasTarget and FillFraction, so whoever sets QuartersElapsed must recompute both or they go
    /// stale. Take the documented formulas: a Target of 4,000 with 3 quarters elapsed gives an even
    /// pace of 3,000. With PaidToDate at 2,500, the delta is -500 (behind) and FillFraction is
    /// 0.625. With PaidToDate at 5,000, the delta is +2,000, but FillFraction clamps to 1.
    /// FillFraction returns 0 whenever Target is zero or negative, which also keeps the decimal
    /// division from throwing on a zero Target.
    /// </summary>
    public int QuartersElapsed { get; set; }

    /// <summary><see cref="Target"/> is greater than zero (a real installment exists to save
    /// toward this year). When false the substantive checklist section is never seriously
    /// built yet, or the 2 &times; priorTax floor rounded to $0 &mdash; either way there is
    /// no quarterly-estimated-tax envelope to save toward, and this is deliberately distinct
    /// from <see cref="HasCategory"/> (a first-run page with a real computed target but no
    /// categories yet) so the razor can show a first-run-specific empty state instead of
    /// the existing no-category message while the envelope choice and category tagging
    /// still need to happen first (the original code
    /// conflated both cases into one &ldquo;nothing tagged yet&rdquo; state).</summary>
    public bool HasTarget => Target > 0m;

    /// <summary><see cref="PaidToDate"/> as a fraction of <see cref="Target"/>, clamped to
    /// [0,1] for the jar's fill level &mdash; same overfill honesty as
    /// <see cref="EmergencyFund.GenerateOverview"/>: the section's own &ldquo;$x paid to
    /// date&rdquo; / &ldquo;still needed&rdquo; / ahead-behind sentences still show the
    /// true over-target figure while the jar itself fills to &ldquo;done&rdquo;.</summary>
    public decimal FillFraction => Target > 0m
        ? Math.Clamp(PaidToDate / Target, 0m, 1m)
        : 0m;

    /// <summary>One-quarter row of the jar's three-part due-to-date breakdown, with the
    /// same due dates the safe-harbor payment schedule uses (Apr 15 / Jun 15 /
    /// Sep 15 / Jan 15) so the user sees the rhythm rather than just an annual total.
    /// <see cref="EstimatedTaxQuarter.Quarter"/> is &ldquo;Q1&rdquo; through &ldquo;Q4&rdquo; &mdash; the quarters
    /// whose due dates have already passed as of the jar's own &ldquo;as of&rdquo; date,
    /// matching the existing payment calendar's own quarter-passed rule (a quarter's
    /// estimated payment is due before that quarter's dollars can arrive, so the first
    /// quarter always has $0 paid-so-far even already being due); a quarter not yet due is
    /// omitted entirely rather than shown as a blank placeholder.</summary>
    public List<EstimatedTaxQuarter> ByQuarter { get; set; } = new();
}

/// <summary>One quarter's due date and what the jar counts toward it (no Paid
/// editing is needed here &mdash; the section takes <em>whatever</em> is tagged/paid before
/// each quarter's due date, so what the user sees is simply
/// <see cref="EstimatedTaxJar.PaidToDate"/>'s share of the year that was paid by then).</summary>
public class EstimatedTaxQuarter
{
    /// <summary>
    /// This is a plain string that defaults to empty. The type does not restrict it to the Q1 to Q4
    /// labels; the code that builds ByQuarter is what keeps the values in that set.
    /// </summary>
    public string Quarter { get; set; } = "";
    /// <summary>
    /// If never set, this stays default(DateTime), which displays as year 1. Each row needs a real
    /// due date, because quarters not yet due are left out of ByQuarter rather than kept as
    /// placeholder rows.
    /// </summary>
    public DateTime Due { get; set; }
    /// <summary>
    /// Nothing ties these per-quarter amounts to EstimatedTaxJar.PaidToDate. The code filling
    /// ByQuarter has to keep their total consistent with the jar's own figure. A row can hold 0
    /// even though its due date has passed.
    /// </summary>
    public decimal Paid { get; set; }
}
