using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>Result of <see cref="TaxTelescopeSimulator.BusinessProfitFederalMarginalCost"/> -
/// the federal / FICA / Additional-Medicare / NIIT marginal-tax-rate estimate for one more
/// dollar of net S Corp / Sole Proprietorship profit, anchored to a household's last-saved
/// gross income. <see cref="ShouldRender"/> mirrors the existing
/// <c>retirement-guide.js</c> gating shape (positive net profit + income actually saved), so
/// the panel is also gated on <see cref="IncomeKnown"/> on the page.</summary>
/// <param name="Year">Tax year the estimate is for.</param>
/// <param name="NetProfit">Year-to-date net profit (loss) the estimate was computed for.</param>
/// <param name="MappingMissing">True when finance categories have not been mapped - the
/// panel renders the same calm unmapped state as the sibling estimates.</param>
/// <param name="IncomeKnown">True when a positive household profile is saved on this device -
/// the panel stays hidden until income is actually known, matching Option&nbsp;11's gating.</param>
/// <param name="SavedHouseholdIncome">The saved gross household income the baseline was anchored
/// to (echoed for the panel's used-it-for line).</param>
/// <param name="IncomeBelowProfit">True when the household's own gross income is below tonight's
/// net profit, so the extra &ldquo;as if&rdquo; dollars push into real Social Security/Medicare
/// exposure rather than just higher bracket math. The panel swaps the &ldquo;used it for&rdquo;
/// line to say which side effect won't apply rather than blending it into the federal-rate
/// number.</param>
/// <param name="StateSet">True when a per-business state is on the S Corp / SP charter.</param>
/// <param name="W2OasdiWages">W-2 wages already earned by the owner before the business profit:
/// the part of this year's Social Security wage base still empty once
/// those wages are counted, so the extra profit's SS portion is taxed at the uncapped Medicare
/// share if wages already cleared the cap.</param>
/// <param name="W2WagesProvided">True when <see cref="W2OasdiWages"/> is a real saved number
/// rather than the zero default, so the panel's &ldquo;used it for&rdquo; line can say honestly
/// that no W-2 wage figure was on file.</param>
/// <param name="Filing">Effective filing status the estimate used (the saved on-device choice,
/// or the "single" fallback when no choice was saved - the same honest fallback the VA pay
/// projection already uses), echoed for the panel's used-it-for line.</param>
/// <param name="FilingStatusChosen">True when the per-device choice is saved; false means the
/// estimate fell back to "single" and the panel names that plainly.</param>
/// <param name="Breakdown">The five-rate stack itself (see
/// <see cref="NextDollarEstimator.Compute"/> for the orchestration and
/// <see cref="NextDollarEstimator.EstimateMarginalProfitAddOn"/> for the additive core this
/// wraps): <see cref="NextDollarBreakdown.Combined"/> is the headline mixing rate,
/// <see cref="NextDollarBreakdown.Federal"/> / <see cref="NextDollarBreakdown.Fica"/> /
/// <see cref="NextDollarBreakdown.AdditionalMedicare"/> / <see cref="NextDollarBreakdown.Niit"/>
/// are the four components, and <see cref="NextDollarBreakdown.HouseholdCompanyFically"/> notes
/// that the household's company also funds its own half of FICA on that same dollar.</param>
public record MarginalProfitCost
{
    public int Year { get; init; }
    public decimal NetProfit { get; init; }
    /// <summary>
    /// ShouldRender is false if any one of these holds: NetProfit is not positive, this flag is
    /// set, or IncomeKnown is false.
    /// </summary>
    public bool MappingMissing { get; init; }
    /// <summary>
    /// This flag is separate from SavedHouseholdIncome because that decimal defaults to 0.
    /// ShouldRender hides the panel whenever this flag is false, even with positive mapped profit.
    /// </summary>
    public bool IncomeKnown { get; init; }
    public decimal SavedHouseholdIncome { get; init; }
    public bool IncomeBelowProfit { get; init; }
    public bool StateSet { get; init; }
    /// <summary>
    /// A zero here is ambiguous: it may be a saved zero or just the default. Read W2WagesProvided
    /// before wording anything about W-2 wages.
    /// </summary>
    public decimal W2OasdiWages { get; init; }
    public bool W2WagesProvided { get; init; }
    public FilingStatus Filing { get; init; }
    /// <summary>
    /// Filing always holds some value. This flag is the only way to tell a saved choice from the
    /// single fallback.
    /// </summary>
    public bool FilingStatusChosen { get; init; }
    /// <summary>
    /// A record built without setting Breakdown holds an empty breakdown, so every construction
    /// must supply it.
    /// </summary>
    public NextDollarBreakdown Breakdown { get; init; }

    /// <summary>True when there is positive, mapped net profit AND known income to anchor to;
    /// false keeps the panel hidden (no profit, or unknown income).</summary>
    public bool ShouldRender => NetProfit > 0 && !MappingMissing && IncomeKnown;
}
