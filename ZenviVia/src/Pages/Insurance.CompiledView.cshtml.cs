/*
 * Renders the insurance inventory page as HTML by writing literal markup and encoded values
 * straight to the page output, reading everything from an InsuranceModel held in ViewData.
 * ExecuteAsync builds the header, empty-state and notice models, writes the header and any
 * notices, then calls RenderCoverageGapAsync and RenderInventoryAsync in that fixed order, so the
 * gap calculator sits above the policy stats, form and list. The gap form submits by GET back to
 * its own anchor, while the policy form and each row's delete form post to the Save and Delete
 * handlers with an antiforgery token. WriteGapNumberField and WriteValueAttribute are shared
 * helpers that emit input markup, and a null value leaves out the value attribute entirely.
 */
using System.Threading.Tasks;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.Hosting;

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages_Insurance), "mvc.1.0.razor-page", "/src/Pages/Insurance.cshtml")]
namespace ZenviVia.Pages;

/// <summary>
/// Attaches the page identifier to this class as Razor compiled-item metadata, alongside the
/// assembly-level attribute that registers the type as a razor page.
/// </summary>
[RazorCompiledItemMetadata("Identifier", "/Pages/Insurance.cshtml")]
internal sealed class Pages_Insurance : Page
{
    /// <summary>
    /// Options for the Type drop-down, shown in this order. A SelectList built over plain strings
    /// uses each string as both option value and text, so the posted PolicyType is exactly one of
    /// these labels. A stored value not in the list marks no option as selected, and the browser
    /// then shows the first entry.
    /// </summary>
    private static readonly string[] PolicyTypes =
    {
        "Auto", "Home", "Renters", "Umbrella", "Life", "Disability", "Health", "Long-term care", "Pet", "Other"
    };

    /// <summary>
    /// Cadence choices for the premium drop-down. The same SelectList rule applies: the posted
    /// value is the label text itself, and the inventory's annual premium estimate is described on
    /// the page as derived from this choice.
    /// </summary>
    private static readonly string[] PremiumCadences = { "Annual", "Semiannual", "Quarterly", "Monthly" };

    /// <summary>
    /// Set by the Razor activator because of RazorInject. The null-forgiving default only covers
    /// the time before activation. It builds the Save, Delete, Edit and Cancel URLs below.
    /// </summary>
    [RazorInject]
    public IUrlHelper Url { get; private set; } = null!;

    /// <summary>
    /// Typed to InsuranceModel so expression helpers such as HiddenFor(m =&gt; m.Form.PolicyId)
    /// produce field names like "Form.PolicyId" and read current values and validation state from
    /// that model.
    /// </summary>
    [RazorInject]
    public IHtmlHelper<InsuranceModel> Html { get; private set; } = null!;

    /// <summary>
    /// Hides the base ViewData with a typed cast. If the dictionary is not
    /// ViewDataDictionary&lt;InsuranceModel&gt;, the cast throws. If PageContext is null, this
    /// yields null and any Model access throws.
    /// </summary>
    public new ViewDataDictionary<InsuranceModel> ViewData => (ViewDataDictionary<InsuranceModel>)PageContext?.ViewData!;

    /// <summary>
    /// Read through ViewData on every access rather than cached, so it always reflects the current
    /// page context.
    /// </summary>
    public InsuranceModel Model => ViewData.Model;

    /// <summary>
    /// Entry point called by the Razor runtime. It prepares every view model first, then writes
    /// output top to bottom: header, optional notices, coverage gap, and then inventory.
    /// </summary>
    public override async Task ExecuteAsync()
    {
        // Set before any partial renders. PartialAsync builds each partial's view data from this
        // dictionary, so the title is visible there too.
        ViewData["Title"] = "Insurance Inventory";
        // Captured once and passed down, so every stat card and row reads the same report
        // instance.
        var report = Model.Report;
        var header = new PageHeaderModel
        {
            Eyebrow = "Household ready",
            Title = "Insurance inventory",
            Lead = "What you have, who to call, when it renews, and where the documents live. Keep policy numbers and passwords in your password manager; BrimeMex only needs the breadcrumbs.",
            ShowLightpathScene = true
        };
        // Built on every request but rendered only when the report has zero policies. Its single
        // action targets "#add-policy", the id of the policy form section written in
        // RenderInventoryAsync.
        var emptyState = new EmptyStateModel
        {
            Icon = "shield",
            Title = "No policies tracked yet",
            Hint = "Start with the policies someone would need to find quickly: auto, home or renters, umbrella, life, disability, health, and long-term care.",
            Actions = new UiActionLink[]
            {
                new UiActionLink { Label = "Add your first policy", Href = "#add-policy", Tone = "primary" }
            }
        };
        // A null or whitespace-only message gives no notice. For example, "  " yields null, so the
        // notice partial is skipped.
        var flashNotice = string.IsNullOrWhiteSpace(Model.FlashMessage)
            ? null
            : new NoticeModel { Tone = "good", Title = Model.FlashMessage };
        // Error messages get the "watch" tone and an ARIA alert role, unlike the flash notice, so
        // assistive technology announces them.
        var errorNotice = string.IsNullOrWhiteSpace(Model.ErrorMessage)
            ? null
            : new NoticeModel { Tone = "watch", Title = Model.ErrorMessage, Role = "alert" };

        WriteLiteral("\r\n");
        // PartialAsync returns HTML content, which Write outputs without re-encoding. Plain
        // strings passed to Write elsewhere are HTML-encoded, while WriteLiteral emits text raw.
        Write(await Html.PartialAsync("_PageHeader", header));
        WriteLiteral("\r\n\r\n");

        // The wrapping container is written only when at least one notice exists, so no empty
        // section appears. When both exist, the flash notice comes before the error.
        if (flashNotice is not null || errorNotice is not null)
        {
            WriteLiteral("    <section class=\"container\">\r\n");
            if (flashNotice is not null)
            {
                WriteLiteral(" ");
                Write(await Html.PartialAsync("_Notice", flashNotice));
                WriteLiteral(" ");
            }
            if (errorNotice is not null)
            {
                WriteLiteral(" ");
                Write(await Html.PartialAsync("_Notice", errorNotice));
                WriteLiteral(" ");
            }
            WriteLiteral("    </section>\r\n");
        }

        WriteLiteral("\r\n");
        // The order of these two awaits sets the page layout. Swapping them would move the
        // calculator below the policy list.
        await RenderCoverageGapAsync();
        await RenderInventoryAsync(report, emptyState);
    }

    /// <summary>
    /// Renders the needs-estimate panel from LifeGap and DisabilityGap, which arrive already
    /// computed on the model. This method only formats them and picks colours and notes.
    /// </summary>
    private async Task RenderCoverageGapAsync()
    {
        var lifeGap = Model.LifeGap;
        var disabilityGap = Model.DisabilityGap;

        // Entities such as &mdash; and &rsquo; go through WriteLiteral unencoded, so the browser
        // interprets them as characters.
        WriteLiteral("<section class=\"container\" id=\"coverage-gap\">\r\n    <div class=\"panel\" style=\"padding:20px 24px;\">\r\n");
        WriteLiteral("        <h2 class=\"panel__title\" style=\"margin-bottom:4px;\">Coverage gap &mdash; a needs estimate</h2>\r\n");
        WriteLiteral("        <p class=\"panel__hint\" style=\"margin:0 0 16px;\">\r\n            A rough number for how much life and disability coverage a household would need versus what it already\r\n            has. It&rsquo;s a math estimate, not a product &mdash; it doesn&rsquo;t name a policy, a type, or an amount to buy. Your\r\n            numbers stay on this computer by default.\r\n        </p>\r\n");
        // A GET form whose action is only a fragment submits to the current page URL. The gap
        // fields become the query string, replacing any existing one, and the fragment scrolls
        // back to this panel.
        WriteLiteral("        <form method=\"get\" action=\"#coverage-gap\">");
        RenderGapFormFields();
        WriteLiteral("</form>\r\n\r\n");

        WriteLiteral("        <div class=\"stat-grid\" style=\"grid-template-columns:repeat(auto-fit, minmax(220px, 1fr)); margin-top:18px;\">\r\n");
        WriteLiteral("            <div class=\"stat-card\" style=\"border-left:4px solid ");
        // The border is orange only for a positive gap. A zero or negative gap counts as covered
        // and turns green.
        WriteLiteral(lifeGap.Gap > 0 ? "var(--orange)" : "var(--green)");
        WriteLiteral(";\">\r\n                <div class=\"stat-card__label\">Life coverage gap</div>\r\n                <div class=\"stat-card__value\">");
        // "C0" formats as currency with no decimals in the current culture. For example, 150000.4
        // becomes "$150,000" under en-US.
        Write(lifeGap.Gap.ToString("C0"));
        WriteLiteral("</div>\r\n                <div class=\"stat-card__sub\">");
        // The sub line presents the gap as need minus resources. The subtraction itself is done in
        // the model, not here.
        Write(lifeGap.TotalNeed.ToString("C0"));
        WriteLiteral(" need &minus; ");
        Write(lifeGap.TotalResources.ToString("C0"));
        WriteLiteral(" you have</div>\r\n            </div>\r\n");
        WriteLiteral("            <div class=\"stat-card\" style=\"border-left:4px solid ");
        // The same positive-means-orange rule as the life card, applied to the monthly disability
        // shortfall.
        WriteLiteral(disabilityGap.MonthlyGap > 0 ? "var(--orange)" : "var(--green)");
        WriteLiteral(";\">\r\n                <div class=\"stat-card__label\">Disability gap / month</div>\r\n                <div class=\"stat-card__value\">");
        Write(disabilityGap.MonthlyGap.ToString("C0"));
        WriteLiteral("</div>\r\n                <div class=\"stat-card__sub\">");
        Write(disabilityGap.EssentialMonthlyExpenses.ToString("C0"));
        WriteLiteral(" essential &minus; ");
        Write(disabilityGap.AfterTaxMonthlyBenefit.ToString("C0"));
        WriteLiteral(" after-tax benefit</div>\r\n            </div>\r\n        </div>\r\n\r\n");

        // The filing-status notice depends only on the marginal rate being known, whatever the
        // premium payer is.
        if (Model.GapMarginalRateKnown)
        {
            WriteLiteral("            ");
            Write(await Html.PartialAsync("_FilingStatusNotice", Model.FilingNotice));
            WriteLiteral("\r\n");
        }

        // The state-tax assumption needs all three conditions: a known rate, an employer-paid
        // (taxable) benefit, and a non-null StateEstimate, which the property pattern binds to
        // stateEstimate.
        if (Model.GapMarginalRateKnown && Model.GapDisabilityEmployerPaid && Model.StateEstimate is { } stateEstimate)
        {
            WriteLiteral("            ");
            Write(await Html.PartialAsync("_StateIncomeAssumption", stateEstimate));
            WriteLiteral("\r\n");
        }

        WriteLiteral("        <div style=\"margin-top:14px; font-size:.85rem; color:var(--ink-2); line-height:1.6;\">\r\n");
        WriteLiteral("            <div>&bull; The life figure is a simple income-replacement estimate (income &times; years + debts + goals, less assets and coverage) &mdash; one of several methods; a fuller analysis weighs survivor income, taxes, and timing.</div>\r\n");
        WriteLiteral("            <div>&bull; Disability benefit taxability matters: an <strong>employer-paid</strong> benefit is taxable");
        // "0.##" drops trailing zeros, so 22 prints "22" and 22.456 prints "22.46". If the
        // nullable percentage is null, ?. gives null, which concatenates as an empty string.
        Write(Model.GapMarginalRateKnown
            ? " (estimated at your ~" + Model.GapMarginalRatePct?.ToString("0.##") + "% rate)"
            : "");
        WriteLiteral(", while a benefit you pay for with after-tax premiums comes out tax-free &mdash; the same gross benefit is worth less when employer-paid.");
        // Exactly one of these sentences is written, so the note always explains in which
        // direction the shown gap may be off.
        Write(Model.GapMarginalRateKnown
            ? " That estimate uses your current, pre-disability marginal rate — if a disability cut your household income, your real rate would likely be lower, so the gap here reads high."
            : " Set your household income on Retirement to estimate the tax; until then a taxable employer-paid benefit is shown fully untaxed above, so the gap reads smaller than it would be.");
        WriteLiteral("</div>\r\n");
        WriteLiteral("            <div>&bull; The disability gap counts your own resources only &mdash; Social Security survivor benefits and SSDI aren&rsquo;t modeled as income here, so if you&rsquo;d qualify for them the real gap would be smaller than shown.</div>\r\n");
        WriteLiteral("            <div>&bull; A planning estimate, not advice or a quote. It doesn&rsquo;t recommend coverage, a type, or a provider &mdash; take the number to a fee-only or fiduciary professional you choose.</div>\r\n");
        WriteLiteral("        </div>\r\n    </div>\r\n</section>\r\n\r\n");
    }

    /// <summary>
    /// Writes the inputs inside the GET form that RenderCoverageGapAsync opens and closes. Each
    /// value echoes the model, so entries remain after the page reloads with the query string.
    /// </summary>
    private void RenderGapFormFields()
    {
        WriteLiteral("\r\n            <h3 style=\"font-size:.95rem; color:var(--ink-1); margin:0 0 10px;\">Life &mdash; income replacement</h3>\r\n");
        WriteLiteral("            <div style=\"display:grid; grid-template-columns:repeat(auto-fit, minmax(180px, 1fr)); gap:14px;\">\r\n");
        // GapIncome is nullable, and null produces no value attribute, leaving the field blank.
        // The non-nullable fields below always prefill, so 0 shows as "0".
        WriteGapNumberField("Annual income to replace", "GapIncome", "step=\"any\" min=\"0\"", Model.GapIncome?.ToString("0.##"));
        // The browser alone enforces the 0–60 whole-year limits. Nothing on this page checks them
        // on the server.
        WriteGapNumberField("Years to replace it", "GapYears", "step=\"1\" min=\"0\" max=\"60\"", Model.GapYears.ToString());
        WriteGapNumberField("Debts to clear (incl. mortgage)", "GapDebts", "step=\"any\" min=\"0\"", Model.GapDebts.ToString("0.##"));
        WriteGapNumberField("Future goals (e.g. education)", "GapGoals", "step=\"any\" min=\"0\"", Model.GapGoals.ToString("0.##"));
        WriteGapNumberField("Liquid assets available", "GapAssets", "step=\"any\" min=\"0\"", Model.GapAssets.ToString("0.##"));
        WriteGapNumberField("Life coverage already in force", "GapExistingLife", "step=\"any\" min=\"0\"", Model.GapExistingLife.ToString("0.##"));
        WriteLiteral("            </div>\r\n");

        WriteLiteral("            <h3 style=\"font-size:.95rem; color:var(--ink-1); margin:18px 0 10px;\">Disability &mdash; monthly</h3>\r\n");
        WriteLiteral("            <div style=\"display:grid; grid-template-columns:repeat(auto-fit, minmax(180px, 1fr)); gap:14px;\">\r\n");
        // "0.##" trims the display to at most two decimals, so 2400.50 shows as "2400.5".
        WriteGapNumberField("Essential monthly expenses", "GapEssentialMonthly", "step=\"any\" min=\"0\"", Model.GapEssentialMonthly.ToString("0.##"));
        WriteGapNumberField("Existing monthly benefit (gross)", "GapDisabilityBenefit", "step=\"any\" min=\"0\"", Model.GapDisabilityBenefit.ToString("0.##"));
        WriteLiteral("                <label style=\"display:block;\"><span style=\"display:block; font-size:.85rem; color:var(--ink-2); margin-bottom:4px;\">Who pays the premium?</span>\r\n");
        // The options post the strings "true" and "false", which bind to the boolean
        // GapDisabilityEmployerPaid on the next request.
        WriteLiteral("                    <select name=\"GapDisabilityEmployerPaid\" class=\"input\" style=\"width:100%;\">\r\n");
        WriteLiteral("                        <option value=\"true\"");
        WriteLiteral(Model.GapDisabilityEmployerPaid ? " selected=\"selected\"" : "");
        WriteLiteral(">Employer (benefit is taxable)</option>\r\n");
        WriteLiteral("                        <option value=\"false\"");
        // This condition is the complement of the one above, so exactly one option carries
        // selected.
        WriteLiteral(!Model.GapDisabilityEmployerPaid ? " selected=\"selected\"" : "");
        WriteLiteral(">Me, after-tax (benefit is tax-free)</option>\r\n");
        WriteLiteral("                    </select>\r\n                </label>\r\n            </div>\r\n");
        WriteLiteral("            <div style=\"margin-top:16px;\"><button type=\"submit\" class=\"btn btn--primary\">Show the gap &rarr;</button></div>\r\n        ");
    }

    /// <summary>
    /// Emits one labelled number input. The label, name and limits go out through WriteLiteral
    /// without encoding, so callers pass only fixed markup-safe text. The value goes through
    /// WriteValueAttribute, which encodes it.
    /// </summary>
    private void WriteGapNumberField(string label, string name, string limits, string? value)
    {
        WriteLiteral("                <label style=\"display:block;\"><span style=\"display:block; font-size:.85rem; color:var(--ink-2); margin-bottom:4px;\">");
        WriteLiteral(label);
        WriteLiteral("</span><input type=\"number\" name=\"");
        WriteLiteral(name);
        WriteLiteral("\" ");
        WriteLiteral(limits);
        WriteValueAttribute(value);
        WriteLiteral(" class=\"input\" style=\"width:100%;\" /></label>\r\n");
    }

    /// <summary>
    /// Shared by the gap fields and the renewal date input. Null omits the attribute entirely,
    /// while an empty string still writes value="".
    /// </summary>
    private void WriteValueAttribute(string? value)
    {
        if (value is null)
        {
            return;
        }

        WriteLiteral(" value=\"");
        // Write HTML-encodes the value, so quotes or angle brackets in it cannot end the attribute
        // early.
        Write(value);
        WriteLiteral("\"");
    }

    /// <summary>
    /// Renders the stat cards, explanatory insight cards, add/edit form and policy table from the
    /// report. The empty-state model is used only when there are no policies.
    /// </summary>
    private async Task RenderInventoryAsync(InsuranceInventoryReport report, EmptyStateModel emptyState)
    {
        WriteLiteral("<section class=\"container household-ready-page\">\r\n    <div class=\"stat-grid\">\r\n");
        WriteLiteral("        <div class=\"stat-card\">\r\n            <div class=\"stat-card__label\">Policies</div>\r\n            <div class=\"stat-card__value\">");
        // "N0" adds group separators with no decimals, so 1200 shows as "1,200".
        Write(report.Policies.Count.ToString("N0"));
        WriteLiteral("</div>\r\n            <div class=\"stat-card__sub\">Tracked locally, with no policy-number field.</div>\r\n        </div>\r\n");

        WriteLiteral("        <div class=\"stat-card\">\r\n            <div class=\"stat-card__label\">Renewal soon</div>\r\n            <div class=\"stat-card__value");
        // The warn modifier is added only for a count above zero, so a count of 0 keeps the
        // neutral style.
        WriteLiteral(report.RenewalSoonCount > 0 ? " stat-card__value--warn" : "");
        WriteLiteral("\">");
        Write(report.RenewalSoonCount.ToString("N0"));
        WriteLiteral("</div>\r\n            <div class=\"stat-card__sub\">Renewals due in roughly the next 90 days.</div>\r\n        </div>\r\n");

        WriteLiteral("        <div class=\"stat-card\">\r\n            <div class=\"stat-card__label\">Needs details</div>\r\n            <div class=\"stat-card__value");
        WriteLiteral(report.MissingEssentialsCount > 0 ? " stat-card__value--warn" : "");
        WriteLiteral("\">");
        Write(report.MissingEssentialsCount.ToString("N0"));
        WriteLiteral("</div>\r\n            <div class=\"stat-card__sub\">Missing a contact, renewal date, or document location.</div>\r\n        </div>\r\n");

        WriteLiteral("        <div class=\"stat-card\">\r\n            <div class=\"stat-card__label\">Annual premiums</div>\r\n            <div class=\"stat-card__value\">");
        // Shown rounded to whole currency units. The annualisation across cadences happens in the
        // report, not here.
        Write(report.AnnualPremiumEstimate.ToString("C0"));
        WriteLiteral("</div>\r\n            <div class=\"stat-card__sub\">Estimated from the cadence you enter.</div>\r\n        </div>\r\n    </div>\r\n\r\n");

        WriteLiteral("    <section class=\"panel panel--spacious\">\r\n        <h2 class=\"panel__title\">What this inventory can prove</h2>\r\n");
        WriteLiteral("        <p class=\"panel__copy\">This is a household map, not an insurance sale. It records where the facts live, flags stale or missing breadcrumbs, and keeps the actual documents and secret numbers wherever you already protect them.</p>\r\n");
        WriteLiteral("        <div class=\"insight-grid insight-grid--tight\">\r\n");
        WriteLiteral("            <article class=\"insight-card\">\r\n                <div class=\"insight-card__label\">Data boundary</div>\r\n                <div class=\"insight-card__value insight-card__value--date\">No secrets</div>\r\n                <div class=\"insight-card__sub\">No password, account number, or policy-number field. Store those in your password manager; keep the location hint here.</div>\r\n            </article>\r\n");
        WriteLiteral("            <article class=\"insight-card ");
        // The readiness card shows warn for any missing essentials and good only at exactly zero.
        WriteLiteral(report.MissingEssentialsCount > 0 ? "insight-card--warn" : "insight-card--good");
        WriteLiteral("\">\r\n                <div class=\"insight-card__label\">Handoff readiness</div>\r\n                <div class=\"insight-card__value\">");
        Write(report.MissingEssentialsCount.ToString("N0"));
        WriteLiteral("</div>\r\n                <div class=\"insight-card__sub\">Policies missing a contact, renewal date, or document location.</div>\r\n            </article>\r\n");
        WriteLiteral("            <article class=\"insight-card ");
        // The renewal card uses the warm tone rather than warn, with the same zero-or-not split.
        WriteLiteral(report.RenewalSoonCount > 0 ? "insight-card--warm" : "insight-card--good");
        WriteLiteral("\">\r\n                <div class=\"insight-card__label\">Renewal window</div>\r\n                <div class=\"insight-card__value\">");
        Write(report.RenewalSoonCount.ToString("N0"));
        WriteLiteral("</div>\r\n                <div class=\"insight-card__sub\">Policies with a renewal roughly inside the next 90 days.</div>\r\n            </article>\r\n");
        WriteLiteral("            <article class=\"insight-card\">\r\n                <div class=\"insight-card__label\">Coverage-gap math</div>\r\n                <div class=\"insight-card__value insight-card__value--date\">Estimate</div>\r\n                <div class=\"insight-card__sub\">Shows inputs and the gap number only; it does not name a carrier, product, or amount to buy.</div>\r\n            </article>\r\n");
        WriteLiteral("        </div>\r\n    </section>\r\n\r\n");

        WriteLiteral("    <div class=\"household-ready-layout\">\r\n        <section class=\"panel panel--spacious\" id=\"add-policy\">\r\n            <h2 class=\"panel__title\">");
        // The heading follows EditingPolicyId, so the form doubles as the editor when an id is
        // present.
        Write(Model.EditingPolicyId.HasValue ? "Edit policy" : "Add policy");
        WriteLiteral("</h2>\r\n            <p class=\"panel__copy\">Use this for declarations, renewal planning, and emergency handoff. Do not store account passwords or full policy numbers here.</p>\r\n");
        WriteLiteral("            <form method=\"post\" class=\"household-ready-form\" action=\"");
        // A null page name resolves to this same page, with the Save handler selected.
        Write(Url.Page(pageName: null, pageHandler: "Save"));
        WriteLiteral("\">");
        RenderPolicyFormFields();
        // The token is written inside the form so the POST carries it. Razor Pages validates
        // antiforgery tokens on POST by default.
        Write(Html.AntiForgeryToken());
        WriteLiteral("</form>\r\n        </section>\r\n\r\n");

        WriteLiteral("        <section class=\"panel panel--spacious\">\r\n            <h2 class=\"panel__title\">Policy list</h2>\r\n");
        // With zero policies, the table is replaced entirely by the empty-state partial, so no
        // empty header row renders.
        if (report.Policies.Count == 0)
        {
            WriteLiteral("                ");
            Write(await Html.PartialAsync("_EmptyState", emptyState));
            WriteLiteral("\r\n");
        }
        else
        {
            WriteLiteral("                <div class=\"table-scroll\">\r\n                    <table class=\"table\">\r\n                        <thead>\r\n                            <tr>\r\n");
            WriteLiteral("                                <th>Policy</th>\r\n                                <th>Renewal</th>\r\n                                <th>Annual premium</th>\r\n                                <th>Contact</th>\r\n                                <th></th>\r\n");
            WriteLiteral("                            </tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            // Rows follow the report's policy order. Each row gets the report so labels use its
            // reference date.
            foreach (var policy in report.Policies)
            {
                RenderPolicyRow(policy, report);
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n                </div>\r\n");
        }
        WriteLiteral("        </section>\r\n    </div>\r\n</section>\r\n");
    }

    /// <summary>
    /// Writes the policy form's fields inside the form that RenderInventoryAsync opens. Most fields
    /// come from typed helpers that fill in current values and validation state for Form.
    /// </summary>
    private void RenderPolicyFormFields()
    {
        WriteLiteral("\r\n                ");
        // Carries the policy id back with the post, so Save receives which record the form was
        // loaded from.
        Write(Html.HiddenFor(m => m.Form.PolicyId));

        WriteLiteral("\r\n                <label class=\"form-field\">\r\n                    Type\r\n                    ");
        // DropDownListFor marks the option whose text equals the current Form.PolicyType.
        Write(Html.DropDownListFor(m => m.Form.PolicyType, new SelectList(PolicyTypes)));
        WriteLiteral("\r\n                    ");
        // Only Type, Provider, Premium and Deductible get validation messages. Errors on other
        // fields are not shown beside them.
        Write(Html.ValidationMessageFor(m => m.Form.PolicyType, null, new { @class = "field-validation-error" }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field\">\r\n                    Provider\r\n                    ");
        Write(Html.TextBoxFor(m => m.Form.Provider, new { autocomplete = "off" }));
        WriteLiteral("\r\n                    ");
        Write(Html.ValidationMessageFor(m => m.Form.Provider, null, new { @class = "field-validation-error" }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field\">\r\n                    Short name\r\n                    ");
        Write(Html.TextBoxFor(m => m.Form.PolicyName, new { placeholder = "Auto, umbrella, term life...", autocomplete = "off" }));

        // Written by hand, but named "Form.RenewalDate" so it binds to the same property as the
        // helper-built fields.
        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field\">\r\n                    Renewal date\r\n                    <input name=\"Form.RenewalDate\" type=\"date\"");
        // Date inputs accept only yyyy-MM-dd values. A null date omits the value and leaves the
        // picker blank.
        WriteValueAttribute(Model.Form.RenewalDate?.ToString("yyyy-MM-dd"));
        WriteLiteral(" />\r\n                </label>\r\n");

        WriteLiteral("                <label class=\"form-field\">\r\n                    Premium\r\n                    ");
        // The anonymous object's type attribute replaces the helper's default text type, giving a
        // numeric input with cent steps.
        Write(Html.TextBoxFor(m => m.Form.PremiumAmount, new { type = "number", min = "0", step = "0.01", inputmode = "decimal" }));
        WriteLiteral("\r\n                    ");
        Write(Html.ValidationMessageFor(m => m.Form.PremiumAmount, null, new { @class = "field-validation-error" }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field\">\r\n                    Cadence\r\n                    ");
        Write(Html.DropDownListFor(m => m.Form.PremiumCadence, new SelectList(PremiumCadences)));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field\">\r\n                    Deductible\r\n                    ");
        Write(Html.TextBoxFor(m => m.Form.Deductible, new { type = "number", min = "0", step = "0.01", inputmode = "decimal" }));
        WriteLiteral("\r\n                    ");
        Write(Html.ValidationMessageFor(m => m.Form.Deductible, null, new { @class = "field-validation-error" }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field\">\r\n                    Agent or contact\r\n                    ");
        Write(Html.TextBoxFor(m => m.Form.AgentOrContact, new { autocomplete = "off" }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field household-ready-form__wide\">\r\n                    Document location\r\n                    ");
        Write(Html.TextBoxFor(m => m.Form.DocumentLocation, new { placeholder = "Password manager note, folder name, statement portal...", autocomplete = "off" }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field household-ready-form__wide\">\r\n                    Coverage summary\r\n                    ");
        Write(Html.TextAreaFor(m => m.Form.CoverageSummary, new { rows = "3", placeholder = "Plain-English coverage notes." }));

        WriteLiteral("\r\n                </label>\r\n                <label class=\"form-field household-ready-form__wide\">\r\n                    Notes\r\n                    ");
        Write(Html.TextAreaFor(m => m.Form.Notes, new { rows = "3", placeholder = "Renewal questions, claims contact, what changed this year." }));

        WriteLiteral("\r\n                </label>\r\n                <div class=\"household-ready-form__actions\">\r\n                    <button type=\"submit\" class=\"btn btn--primary\">Save policy</button>\r\n");
        // Cancel appears only in edit mode. It links to the page without editId, returning the
        // form to adding a policy.
        if (Model.EditingPolicyId.HasValue)
        {
            WriteLiteral("                        <a class=\"btn\" href=\"");
            Write(Url.Page("/Insurance"));
            WriteLiteral("\">Cancel</a>\r\n");
        }
        WriteLiteral("                </div>\r\n            ");
    }

    /// <summary>
    /// Writes one table row. Text fields pass through Write, so provider, name and contact values
    /// are HTML-encoded.
    /// </summary>
    private void RenderPolicyRow(InsurancePolicy policy, InsuranceInventoryReport report)
    {
        WriteLiteral("                            <tr>\r\n                                <td>\r\n                                    <strong>");
        // Falls back to the provider when the short name is blank, so the bold cell has text
        // whenever a provider is set.
        Write(string.IsNullOrWhiteSpace(policy.PolicyName) ? policy.Provider : policy.PolicyName);
        WriteLiteral("</strong>\r\n                                    <div class=\"table-sub\">");
        Write(policy.PolicyType);
        WriteLiteral(" ");
        // Uses an ordinal, case-sensitive comparison. For example, name "Acme" and provider "Acme"
        // omit the suffix, while "acme" and "Acme" keep it.
        Write(!string.IsNullOrWhiteSpace(policy.Provider) && policy.Provider != policy.PolicyName
            ? "with " + policy.Provider
            : "");
        WriteLiteral("</div>\r\n");
        // The flag is read from the policy itself. This row does not recheck contact, date or
        // document location.
        if (policy.MissingEssentials)
        {
            WriteLiteral("                                        <span class=\"pill pill--orange\">Needs details</span>\r\n");
        }
        WriteLiteral("                                </td>\r\n                                <td>");
        // Passes report.AsOf rather than the clock, so every row's label uses the same reference
        // date as the renewal-soon count.
        Write(InsuranceModel.RenewalLabel(policy.RenewalDate, report.AsOf));
        WriteLiteral("</td>\r\n                                <td class=\"num\">");
        Write(policy.AnnualPremium.ToString("C0"));
        WriteLiteral("</td>\r\n                                <td>");
        Write(string.IsNullOrWhiteSpace(policy.AgentOrContact) ? "Not set" : policy.AgentOrContact);
        WriteLiteral("</td>\r\n                                <td class=\"table-actions\">\r\n");

        WriteLiteral("                                    <a class=\"btn btn--sm\" href=\"");
        // The anonymous route value becomes an editId parameter, and the page reloads with this
        // policy in the form.
        Write(Url.Page("/Insurance", new { editId = policy.PolicyId }));
        WriteLiteral("\">Edit</a>\r\n");

        // details/summary gives a two-step delete without script: the confirm button is visible
        // only after the summary is opened.
        WriteLiteral("                                    <details class=\"inline-confirm\">\r\n                                        <summary class=\"btn btn--sm btn--danger\">Delete</summary>\r\n                                        <div class=\"inline-confirm__body\">\r\n");
        WriteLiteral("                                            <p>Remove this policy breadcrumb from BrimeMex. No document or portal outside the app is touched.</p>\r\n");
        WriteLiteral("                                            <form method=\"post\" style=\"margin:0;\" action=\"");
        // Posts to the Delete handler on this page, with the policy id in a hidden field named
        // "id".
        Write(Url.Page(pageName: null, pageHandler: "Delete"));
        WriteLiteral("\">\r\n                                                <input type=\"hidden\" name=\"id\" value=\"");
        Write(policy.PolicyId);
        WriteLiteral("\" />\r\n                                                <button type=\"submit\" class=\"btn btn--sm btn--danger\">Confirm delete</button>\r\n                                            ");
        // Each row's delete form carries its own antiforgery token, since each form posts on its
        // own.
        Write(Html.AntiForgeryToken());
        WriteLiteral("</form>\r\n");
        WriteLiteral("                                        </div>\r\n                                    </details>\r\n                                </td>\r\n                            </tr>\r\n");
    }
}
