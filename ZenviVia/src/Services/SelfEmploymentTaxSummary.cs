using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>Year-to-date self-employment tax estimate for one S Corp or Sole Proprietorship
/// business, used by the per-business business-bridge section at the top of the Business
/// Bookkeeping tab. Pulled out of the page razor (same reasoning as
/// the sibling summaries): the filing-status chooser, W-2 wage estimate, non-calendar-year
/// refusal, and honest unmapped/no-profit states are real branching logic worth unit-testing
/// without a browser, and the page already had this exact computation inlined at its own
/// scope (driving the per-column est.-tax compare) - this just exposes the same inputs the
/// page already read (its own per-device filing-status + W-2 localStorage keys, this year's
/// net profit, the fiscal-year preference, and the mapped-categories check) from one named
/// place.
///
/// Honest posture, same discipline as <see cref="JobHuntMarginalComparison"/>/
/// <see cref="OptionElevenRetirementPrompt"/>: the NIIT exposure estimate stays labeled as an
/// estimate; a non-calendar fiscal year falls back to "no estimate" rather than silently
/// mis-anchoring the Social Security wage base to the current calendar year.</summary>
/// <param name="Result">The <see cref="SelfEmploymentTaxCalculator"/> result, or null when the
/// estimate is unavailable (unmapped categories, no net profit yet this year).</param>
/// <param name="Filing">Effective filing status used (the saved per-device choice, or "single"
/// as the same honest fallback the rest of the app already uses).</param>
/// <param name="FilingLabel">Display label for <paramref name="Filing"/>.</param>
/// <param name="FilingStatusChosen">False when no per-device choice was saved yet - the
/// estimate fell back to "single" and the panel should say so plainly rather than silently
/// assuming joint.</param>
/// <param name="UsesW2Wages">True when a W-2 wage figure was supplied, so the SS wage base is
/// capped rather than treating the whole net as unsheltered.</param>
/// <param name="W2SocialSecurityWages">Saved annual W-2 Social Security wages (e.g. the
/// &ldquo;total Social Security box&rdquo; the owner already gets from their W-2/VA letter),
/// or 0 when not provided.</param>
/// <param name="W2MedicareWages">Saved annual W-2 Medicare wages, or 0 when not provided.</param>
/// <param name="W2WagesAnswer">Raw saved string for the two W-2 wage fields, so the razor's
/// own input element can show what was already saved without a second formatting codepath.</param>
public sealed record SelfEmploymentTaxSummary(
    SeTaxResult? Result,
    FilingStatus Filing,
    string FilingLabel,
    bool FilingStatusChosen,
    bool UsesW2Wages = false,
    decimal W2SocialSecurityWages = 0m,
    decimal W2MedicareWages = 0m,
    string W2WagesAnswer = "");
