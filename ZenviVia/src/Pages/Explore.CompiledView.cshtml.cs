/*
 * Renders the Explore page as a Razor Page class whose single ExecuteAsync writes the page top to
 * bottom: first a header partial, then fixed "start with your question" paths and a filter
 * toolbar, then pillar jump links and one section per feature group, each filled with a card
 * partial per feature. All data comes from the ExploreModel exposed through Model, chiefly Catalog
 * (features and pillars) and Groups. Both partials go through the same tag helper machinery, where
 * every Begin on the scope manager is paired with an End. An inline script at the end filters the
 * rendered cards in the browser by tier, status and search text.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages_Explore), "mvc.1.0.razor-page", "/src/Pages/Explore.cshtml")]
namespace ZenviVia.Pages
{
    #line hidden
    using System;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
using ZenviVia.Services;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Explore.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Explore : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Shared, immutable name attribute that selects the header partial; its Value is also
        /// copied into the partial tag helper's Name before each run.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_PageHeader", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Same role as the header attribute, but selects the card partial used once per feature
        /// inside the group loop.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_FeatureCard", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0649
        /// <summary>
        /// Holds the context for the partial currently being rendered; it is replaced by each Begin
        /// and restored by the matching End.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        /// <summary>
        /// One runner for the whole page, reused for every partial tag helper invocation.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first use so that the writing-scope callbacks it wraps are bound to
        /// this page instance.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// A single field reused for both partials; each use assigns a freshly created helper
        /// before setting Name and Model, so no settings carry over between uses.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole response in document order, so the order of the Write and WriteLiteral
        /// calls below is the order of the HTML the browser receives.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
  
    // Sets the page title through the ViewData dictionary. The header model's Lead text embeds the
    // live feature count, so with 12 features it reads "Explore 12 capabilities by the job…".
    ViewData["Title"] = "Explore BrimeMex";
    var header = new PageHeaderModel
    {
        Eyebrow = "Feature guide",
        Title = "See everything BrimeMex can help you do.",
        Lead = $"Explore {Model.Catalog.Features.Count} capabilities by the job you are trying to finish. Every guide tells you what it provides, what it needs, and where to start."
    };

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
            // Opens a self-closing partial scope whose body delegate returns at once, so the
            // partial has no child content of its own; the End call below must follow before any
            // other Begin.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "b43fc8dd402b3200922e9537140513f9a600b249a8339735118cc52456898d754597", async() => {
                return;
            }
            );
            // CreateTagHelper supplies a new helper instance for this invocation instead of
            // reusing the previous one.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            // Records the name attribute on the context so it is part of the tag helper's
            // attribute list alongside the Name property set above.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
#nullable restore
#line 12 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
// The header model built at the top of the method is what the header partial receives as its
// model.
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = header;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Runs the partial helper; if it leaves the content untouched, the (empty) child
            // content is rendered instead, and the result is written before the scope ends.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops this scope and hands back the outer context, which leaves the field ready
            // for the card partials later in the page.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The data-feature-filter values written here (all, personal, business, preview) are
            // the exact strings the script compares against each card's data-tier, or treats
            // specially for preview, so they must stay in step with that script.
            WriteLiteral(@"

<section class=""container feature-explorer"" data-feature-explorer>
    <section class=""explore-paths"" aria-labelledby=""explore-paths-title"">
        <div class=""explore-paths__intro"">
            <span class=""eyebrow"">Start with your question</span>
            <h2 id=""explore-paths-title"">Your money does not fit in one category.</h2>
            <p>These paths bring existing BrimeMex tools together around a real-life decision. Start with the part that matters to you; you can explore the full feature guide below.</p>
        </div>
        <div class=""explore-paths__grid"">
            <article class=""explore-path"">
                <span class=""explore-path__kind"">Work + household</span>
                <h3>I have a paycheck and freelance income.</h3>
                <p>Keep business activity distinct while seeing how it fits into your household picture.</p>
                <a href=""/Business"">Explore business tools <span aria-hidden=""true"">→</span></a>
            </article>
            <article class=""explore-path"">
                <span class=""explore-path__kind"">Equity + planning</span>
                <h3>Part of my pay comes in company shares.</h3>
                <p>Track grants and vesting. Unvested shares stay out of your base plan unless you choose to model them in a temporary comparison.</p>
                <a href=""/Equity"">Explore equity tracking <span aria-hidden=""true"">→</span></a>
            </article>
            <article class=""explore-path"">
                <span class=""explore-path__kind"">Retirement + healthcare</span>
                <h3>Could I retire before Medicare?</h3>
                <p>Compare retirement assumptions, including the healthcare years before Medicare.</p>
                <a href=""/Retirement"">Explore retirement planning <span aria-hidden=""true"">→</span></a>
            </article>
            <article class=""explore-path"">
                <span class=""explore-path__kind"">Debt + timing</span>
                <h3>Will my 0% card be paid off in time?</h3>
                <p>See a payoff path against the promotional end date and the rate that follows.</p>
                <a href=""/BalanceTransfers"">Explore balance transfers <span aria-hidden=""true"">→</span></a>
            </article>
        </div>
    </section>

    <div class=""feature-explorer__toolbar panel"">
        <label class=""feature-explorer__search"">
            <span>Find a feature or job</span>
            <input type=""search"" placeholder=""Try “debt”, “import”, or “retirement”"" data-feature-search autocomplete=""off"" />
        </label>
        <div class=""feature-explorer__filters"" aria-label=""Filter features"">
            <button type=""button"" class=""is-active"" data-feature-filter=""all"">All <span>");
            // The All button shows the total feature count from the server; the script never
            // updates this number, so it stays at the full total while filters and searches narrow
            // the visible cards.
            Write(Model.Catalog.Features.Count);
            WriteLiteral(@"</span></button>
            <button type=""button"" data-feature-filter=""personal"">Personal</button>
            <button type=""button"" data-feature-filter=""business"">Business</button>
            <button type=""button"" data-feature-filter=""preview"">Preview</button>
        </div>
    </div>

    <div class=""feature-explorer__pillars"" aria-label=""Feature groups"">
");
#nullable restore
#line 67 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
         // Each pillar becomes a jump link to "#pillar-{Id}". The link only lands on a section
         // when some group key has the same Id, because group sections get their id from
         // group.Key.Id with the same prefix.
         foreach (var pillar in Model.Catalog.Pillars)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <a");
            // The final argument, 2, matches the two WriteAttributeValue calls that follow: the
            // literal prefix and the pillar Id.
            BeginWriteAttribute("href", " href=\"", 3742, "\"", 3767, 2);
            WriteAttributeValue("", 3749, "#pillar-", 3749, 8, true);
#nullable restore
#line 69 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
// Passed as a non-literal value, so the Id is HTML-encoded inside the href.
WriteAttributeValue("", 3757, pillar.Id, 3757, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("><span>");
#nullable restore
#line 69 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                       Write(IconHtmlHelper.Icon(Html, pillar.Icon));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 69 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                                                                  // Write encodes ordinary string values, so pillar
                                                                  // names appear as text rather than markup.
                                                                  Write(pillar.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\r\n");
#nullable restore
#line 70 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
        }

#line default
#line hidden
#nullable disable
            // The empty result paragraph is filled by the script's apply function on load and
            // after every change. Because of aria-live="polite", screen readers announce each new
            // count.
            WriteLiteral("    </div>\r\n\r\n    <p class=\"feature-explorer__result\" data-feature-result aria-live=\"polite\"></p>\r\n\r\n");
#nullable restore
#line 75 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
     // Each group exposes a Key carrying Id, Icon, Name and Promise, and enumerates its own
     // features for the inner loop.
     foreach (var group in Model.Groups)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <section class=\"feature-group\"");
            BeginWriteAttribute("id", " id=\"", 4022, "\"", 4047, 2);
            WriteAttributeValue("", 4027, "pillar-", 4027, 7, true);
#nullable restore
#line 77 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
WriteAttributeValue("", 4034, group.Key.Id, 4034, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The data-feature-group marker lets the script hide a whole section when none of its
            // cards remain visible.
            WriteLiteral(@" data-feature-group>
            <div class=""feature-group__intro"">
                <span class=""feature-group__icon"" aria-hidden=""true"">");
#nullable restore
#line 79 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                                                                Write(IconHtmlHelper.Icon(Html, group.Key.Icon));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                <div>\r\n                    <h2>");
#nullable restore
#line 81 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                   Write(group.Key.Name);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\r\n                    <p>");
#nullable restore
#line 82 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                  Write(group.Key.Promise);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</p>
                </div>
            </div>
            <div class=""feature-card-grid"">
");
#nullable restore
#line 85 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                 // Renders one card partial per feature in the group, in the group's own
                 // enumeration order.
                 foreach (var feature in group)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    ");
            // A separate Begin/End pair runs for every feature, using the same field and runner as
            // the header partial.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "b43fc8dd402b3200922e9537140513f9a600b249a8339735118cc52456898d7513412", async() => {
                return;
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
#nullable restore
#line 87 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
// A new FeatureCardModel wraps each feature, so no card model is shared between iterations. The
// script expects each card element to carry data-feature-card, data-search, data-tier and
// data-status, and this page creates cards only through this partial.
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = new FeatureCardModel { Feature = feature };

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");
#nullable restore
#line 88 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </div>\r\n        </section>\r\n");
#nullable restore
#line 91 "/home/builder/src/ZenviVia.Web/Pages/Explore.cshtml"
    }

#line default
#line hidden
#nullable disable
            // The script trims and lowercases the query, but it does not lowercase data-search. So
            // a card whose search text holds "Tax" is found by "tax" only if that text is stored
            // in lowercase. A card is shown when it passes both checks. The filter check passes
            // for "all", for "preview" when data-status is anything but "public", or when
            // data-tier equals the filter. The search check passes when the query is empty or
            // contained in data-search. For example, filter "business" with the query " Import "
            // becomes "import", and only business-tier cards containing "import" stay visible.
            // Groups with no visible card are hidden, and the result line reads "1 feature shown"
            // or "N features shown". The empty panel appears only at zero. The clear button resets
            // both the query and the filter. The final apply() call fills the result line before
            // any user input.
            WriteLiteral(@"
    <div class=""feature-explorer__empty panel"" data-feature-empty hidden>
        <h2>No feature matched that search.</h2>
        <p>Try a broader job such as “tax”, “household”, “business”, or “import”.</p>
        <button type=""button"" class=""btn btn--ghost"" data-feature-clear>Show every feature</button>
    </div>
</section>

<script>
(() => {
    const root = document.querySelector('[data-feature-explorer]');
    if (!root) return;
    const input = root.querySelector('[data-feature-search]');
    const cards = [...root.querySelectorAll('[data-feature-card]')];
    const groups = [...root.querySelectorAll('[data-feature-group]')];
    const buttons = [...root.querySelectorAll('[data-feature-filter]')];
    const result = root.querySelector('[data-feature-result]');
    const empty = root.querySelector('[data-feature-empty]');
    let filter = 'all';

    function apply() {
        const query = input.value.trim().toLowerCase();
        let shown = 0;
        cards.forEach(card => {
            const matchesFilter = filter === 'all'
                || (filter === 'preview' && card.dataset.status !== 'public')
                || card.dataset.tier === filter;
            const matchesSearch = !query || card.dataset.search.includes(query);
            card.hidden = !(matchesFilter && matchesSearch);
            if (!card.hidden) shown++;
        });
        groups.forEach(group => group.hidden = !group.querySelector('[data-feature-card]:not([hidden])'));
        result.textContent = `${shown} ${shown === 1 ? 'feature' : 'features'} shown`;
        empty.hidden = shown !== 0;
    }

    input.addEventListener('input', apply);
    buttons.forEach(button => button.addEventListener('click', () => {
        filter = button.dataset.featureFilter;
        buttons.forEach(item => item.classList.toggle('is-active', item === button));
        apply();
    }));
    root.querySelector('[data-feature-clear]').addEventListener('click', () => {
        input.value = '';
        filter = 'all';
        buttons.forEach(item => item.classList.toggle('is-active', item.dataset.featureFilter === 'all'));
        apply();
        input.focus();
    });
    apply();
})();
</script>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<ExploreModel> Html { get; private set; } = default!;
        /// <summary>
        /// Returns null when PageContext is null; otherwise it casts the context's view data to the
        /// ExploreModel-typed dictionary.
        /// </summary>
        public ViewDataDictionary<ExploreModel> ViewData => (ViewDataDictionary<ExploreModel>)PageContext?.ViewData;
        /// <summary>
        /// Model supplies both Catalog, used for the counts and pillar links, and Groups, which
        /// drives the sections and cards.
        /// </summary>
        public ExploreModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
