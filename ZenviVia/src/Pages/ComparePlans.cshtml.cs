using System.Globalization;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public class ComparePlansModel : PageModel
{
    public const string CurrentInputsId = "current";
    public const string CurrentInputsName = "Current inputs";

    private readonly DataService _data;

    // The plans to compare: "current" for the saved inputs, otherwise the id of a saved plan. Repeat "plan"
    // in the query string — ?plan=current&plan=ab12cd — to compare more than two at once.
    [BindProperty(SupportsGet = true, Name = "plan")]
    public List<string> Selected { get; set; } = new();

    public RetirementInputs Inputs { get; private set; } = new();
    public IReadOnlyList<RetirementPlan> Plans { get; private set; } = Array.Empty<RetirementPlan>();
    public IReadOnlyList<RetirementPlanField> Fields { get; private set; } = Array.Empty<RetirementPlanField>();
    public IReadOnlyList<string> SelectedIds { get; private set; } = Array.Empty<string>();

    public const string NotProjectedText = "Not projected";

    public ComparePlansModel(DataService data)
    {
        _data = data;
    }

    [TempData] public string? StatusMessage { get; set; }
    [TempData] public bool StatusIsError { get; set; }

    public bool HiddenForPartner { get; private set; }
    /// <summary>
    /// Spending of zero or less counts as not set up. OnGet then stops before resolving a
    /// selection, so SelectedIds stays empty and Comparison stays null.
    /// </summary>
    public bool InputsConfigured => Inputs.AnnualSpendingToday > 0;
    public string? UnavailableReason { get; private set; }

    // The Social Security claim notices for the saved inputs.
    public IReadOnlyList<PastClaimNotice> PastClaimNotices => SocialSecurityInputValidation.PastClaimNotices(Inputs);

    // True when at least one compared plan has data the calculator can project. A household without
    // it still sees every plan, its solved levers, and its assumptions; only the outcome cells that
    // need a projection say "Not projected".
    public bool HasRetirementData { get; private set; }

    public CalcResult<RetirementPlanComparisonResult>? Comparison { get; private set; }

    public string? SelectionNotice { get; private set; }

    /// <summary>
    /// The current-inputs column is always offered first, ahead of every saved plan in stored
    /// order.
    /// </summary>
    public IEnumerable<(string Id, string Name)> Choices =>
        new[] { (CurrentInputsId, CurrentInputsName) }
            .Concat(Plans.Select(p => (p.Id, p.Name)));

    public void OnGet()
    {
        // A partner-scoped request loads nothing. Only HiddenForPartner is set, and every other
        // property keeps its empty default.
        if (_data.IsRequestScopedToPartner)
        {
            HiddenForPartner = true;
            return;
        }

        Inputs = _data.LoadRetirementInputs();
        Fields = RetirementPlanFields.For(Inputs);
        Plans = _data.LoadRetirementPlans();

        if (!InputsConfigured)
            return;

        // Keys ignore case because ResolveSelection returns lower-cased ids, and the lookup below
        // must still find a saved id stored with capitals. Two saved ids that differ only by case
        // would make ToDictionary throw.
        var byId = Plans.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        var resolved = ResolveSelection(Selected, byId.Keys, out var usedFallback);
        SelectedIds = resolved;

        // The notice only appears when the query actually asked for something. A plain visit with
        // no plan values falls back silently.
        if (usedFallback && Selected.Any(id => !string.IsNullOrWhiteSpace(id)))
            SelectionNotice = "Pick two different plans to compare — showing the default columns instead.";

        var ordered = resolved
            .Select(id => id == CurrentInputsId
                ? new RetirementPlan { Id = CurrentInputsId, Name = CurrentInputsName }
                : byId[id])
            .ToList();

        // The comparison still opens without projectable data: every plan is listed with its targets,
        // and the outcome cells say "Not projected" rather than printing a confident 0%.
        HasRetirementData = ordered.Any(p =>
            RetirementPlanComparison.Apply(Inputs, p.Overrides).HasRetirementData);

        // Check every projectable member that will be compared BEFORE comparing, using the same
        // assessment the calculator applies to each member's effective inputs.
        var unavailable = ordered
            .Select(p => (Plan: p, Effective: RetirementPlanComparison.Apply(Inputs, p.Overrides)))
            .Where(x => x.Effective.HasRetirementData)
            .Select(x => (x.Plan, Assessment: SocialSecurityInputValidation.Assess(x.Effective)))
            .Where(x => !x.Assessment.CanEstimate)
            .Select(x => $"{x.Plan.Name}: {x.Assessment.Summary}")
            .ToList();

        // Any blocked member stops the whole comparison. Comparison stays null, and the reasons
        // are joined with one entry per plan.
        if (unavailable.Count > 0)
        {
            UnavailableReason = string.Join(" ", unavailable);
            return;
        }

        // With nothing saved, the fallback yields only "current", so a single column never reaches
        // the calculator.
        if (resolved.Count < 2 || !HasRetirementData)
            return;

        Comparison = _data.CompareRetirementPlans(ordered);
    }

    // Picks the two (or three) plans to compare. A saved id that has since been deleted, or a repeat, is skipped rather
    // than failing; with fewer than two valid picks we fall back to the first columns and report it
    // as a notice, so the page always has something to show once there are saved plans.
    internal static List<string> ResolveSelection(IEnumerable<string> requested, IEnumerable<string> savedIds, out bool usedFallback)
    {
        var saved = savedIds.ToList();
        // Current inputs are always a valid pick, even when no plans are saved.
        var valid = new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase) { CurrentInputsId };

        // Ids are trimmed before the check and lower-cased after it. Repeats are dropped ignoring
        // case, and at most three are kept. For example, ?plan=Current&plan=current&plan=AB12
        // gives [current, ab12].
        var picks = requested.Where(id => !string.IsNullOrWhiteSpace(id) && valid.Contains(id.Trim()))
            .Select(id => id.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();

        // Two or more distinct picks are used as given, in query order.
        if (picks.Count >= 2) { usedFallback = false; return picks; }

        usedFallback = true;
        // A single valid pick is discarded, not padded. The fallback is current plus the first two
        // saved plans, so with no saved plans it is just [current].
        return new[] { CurrentInputsId }.Concat(saved).Take(3).ToList();
    }

    // ---------- plan admin ----------

    // Saving, duplicating, renaming, editing and deleting plans are writes — a request scoped to the partner
    // must not be able to make any of them.
    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // Only POSTs are turned away. Setting Result here short-circuits the handler, so the write
        // never runs. GETs still reach OnGet, which hides the page.
        if (_data.IsRequestScopedToPartner && HttpMethods.IsPost(context.HttpContext.Request.Method))
        {
            context.Result = RedirectToPage();
        }

        base.OnPageHandlerExecuting(context);
    }

    public IActionResult OnPostSave(string? name)
    {
        var result = _data.SaveRetirementPlanFromCurrentInputs(name);
        SetStatus(result.Message, !result.Success);
        // The array becomes repeated plan= values, opening the current inputs beside the plan just
        // saved.
        return result.Success && result.Plan is not null
            ? RedirectToPage(new { plan = new[] { CurrentInputsId, result.Plan.Id } })
            : RedirectToPage();
    }

    public IActionResult OnPostDuplicate(string id)
    {
        var result = _data.DuplicateRetirementPlan(id);
        SetStatus(result.Message, !result.Success);
        return RedirectToPage();
    }

    public IActionResult OnPostRename(string id, string? name)
    {
        var result = _data.RenameRetirementPlan(id, name);
        SetStatus(result.Message, !result.Success);
        return RedirectToPage();
    }

    public IActionResult OnPostDelete(string id)
    {
        var deleted = _data.DeleteRetirementPlan(id);
        SetStatus(deleted ? "Plan deleted." : "That plan could not be deleted.", !deleted);
        return RedirectToPage();
    }

    // Saving is strict: a blank field is the way to revert it to the current inputs, so a value that does not
    // parse is refused outright rather than silently reverting to "no change".
    public IActionResult OnPostUpdate(string id, Dictionary<string, string>? fields)
    {
        var parsed = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        var unparsable = new List<string>();

        // Keys that name no known field are ignored, not reported.
        foreach (var (key, value) in fields ?? new Dictionary<string, string>())
        {
            var field = RetirementPlanFields.Find(key);
            if (field is null) continue;

            // Values may carry a $ sign, grouping commas ($100,000) or a trailing %, so the planning
            // table accepts the format it displays.
            var raw = (value ?? "").Trim()
                .Replace("$", "", StringComparison.Ordinal)
                .Replace(",", "", StringComparison.Ordinal)
                .TrimEnd('%');
            if (raw.Length == 0)
            {
                // Null asks for the field to revert to the current inputs.
                parsed[field.Key] = null;
                continue;
            }

            // Invariant culture keeps "." as the decimal point whatever the server culture is. The
            // number is passed on as written: "4.5%" becomes 4.5, and "$100,000" becomes 100000.
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                parsed[field.Key] = number;
            else
                unparsable.Add(field.Label);
        }

        // Saving is all or nothing. One bad value means no field is saved, including the ones that
        // parsed.
        if (unparsable.Count > 0)
        {
            SetStatus("Nothing was saved — these need a number: " + string.Join(", ", unparsable) + ".", isError: true);
            return RedirectToPage();
        }

        var result = _data.UpdateRetirementPlanInputs(id, parsed);
        // Values the service moved into range are listed after its message, so the user sees what
        // was changed.
        var message = result.Adjustments.Count == 0
            ? result.Message
            : result.Message + " Adjusted to the allowed range: " + string.Join("; ", result.Adjustments) + ".";
        SetStatus(message, !result.Success);
        return RedirectToPage();
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    // ---------- view ----------

    // The plan's fields that actually differ from the current inputs — what a plan is about.
    // Empty for the current-inputs column.
    public IReadOnlyList<(RetirementPlanField Field, decimal Effective, decimal Current)> ChangedFromCurrent(RetirementPlan plan)
    {
        var effective = RetirementPlanComparison.Apply(Inputs, plan.Overrides);
        // The comparison goes through the same Apply used for projection, so an override equal to
        // the current value does not count as a change.
        return Fields
            .Select(f => (Field: f, Effective: f.Read(effective), Current: f.Read(Inputs)))
            .Where(x => x.Effective != x.Current)
            .ToList();
    }

    // A flagged field could not be applied and why.
    public static string HeldText(RetirementPlanHeldOverride held)
        => $"{held.Field.Label}: {held.Field.Format(held.Requested)} was not applied, because that age has passed or it would change " +
           $"a retirement or claim age already recorded in your inputs. This plan uses {held.Field.Format(held.Used)}.";

    // The overridden value as entered; empty when the plan does not override the field.
    public static string OverrideText(RetirementPlan plan, RetirementPlanField field)
        => plan.Overrides.TryGetValue(field.Key, out var value)
            ? value.ToString("0.##", CultureInfo.InvariantCulture)
            : "";

    // A plan that could not be projected carries an honest "Not projected" instead of a confident-
    // looking 0%.
    public static bool IsProjected(RetirementPlanOutcome o) => o.Effective.HasRetirementData;

    public static string SuccessText(RetirementPlanOutcome o) =>
        IsProjected(o) ? (Math.Round(o.SuccessProbability * 100m, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "%") : NotProjectedText;

    /// <summary>
    /// C0 rounds to whole units and uses the current culture's currency format.
    /// </summary>
    public static string MoneyText(decimal? value) => value is null ? "—" : value.Value.ToString("C0");

    public static string ResultMoneyText(RetirementPlanOutcome o, decimal? value) =>
        IsProjected(o) ? MoneyText(value) : "—";

    public static string DepletionText(RetirementPlanOutcome o) =>
        IsProjected(o) ? HouseholdAgeText.FundsLast(o.Effective, o.DepletionAge, o.DepletionYear, "Primary", "Spouse", "", "Age ", "Not within the plan") : "—";

    public static string RetireText(RetirementPlanOutcome o)
    {
        var d = o.Effective;
        // A couple retiring at different ages shows both ages. A single person, or a couple
        // sharing an age, shows one.
        return !d.IsSingle && d.PrimaryRetirementAge != d.SpouseRetirementAge
            ? $"{d.PrimaryRetirementAge} / spouse {d.SpouseRetirementAge}"
            : $"Age {d.PrimaryRetirementAge}";
    }

    public static string ClaimText(RetirementPlanOutcome o) =>
        o.SpouseSsClaimAge is null ? $"{o.PrimarySsClaimAge}" : $"{o.PrimarySsClaimAge} / spouse {o.SpouseSsClaimAge}";
}
