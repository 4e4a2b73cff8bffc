#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages_FindAdvisor), "mvc.1.0.razor-page", "/src/Pages/FindAdvisor.cshtml")]
namespace ZenviVia.Pages
{
    #line default
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using ZenviVia;
    using ZenviVia.Services;
    #line hidden
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/FindAdvisor.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_FindAdvisor : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #nullable disable
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_PageHeader", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_Notice", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Find an advisor";
            // Shared content (_PageHeader / _Notice partials) is composed in C# and passed
            // as a typed model.
            var pageHeader = new ZenviVia.Services.PageHeaderModel
            {
                Eyebrow            = "Acting on your analysis",
                Title              = "Find a fee-only fiduciary",
                Lead               = "Want help acting on what you've explored here? A fee-only fiduciary advisor can help you decide and set things up. BrimeMex doesn't name specific advisors or take referral fees — here's how to find and vet one yourself, using neutral, third-party directories.",
                ShowLightpathScene = true
            };
            var meetingPrep = new ZenviVia.Services.NoticeModel
            {
                Tone    = "neutral",
                Kicker  = "Meeting prep",
                Title   = "Bring your BrimeMex analysis to the meeting",
                Body    = "Print your Retirement page before the first conversation. Your claim-age scenarios, Tax Valley headroom, and ACA bridge turn an open-ended \"where do I start?\" meeting into a focused conversation about your numbers.",
                Actions = new[] { new ZenviVia.Services.UiActionLink { Label = "Open Retirement", Href = "/Retirement", Tone = "primary" } }
            };
            var disclaimer = new ZenviVia.Services.NoticeModel
            {
                Tone  = "neutral",
                Title = "BrimeMex doesn't recommend specific advisors or accept referral fees.",
                Body  = "The links above are neutral, third-party directories and official regulators. Choosing and vetting an advisor is your decision; these are tools to help you do it well."
            };
            WriteLiteral("\r\n");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "ec85c3fc7d46457aabb1d85c58f2a9c902e0298e6eb1147170bb4df29c74b2ce5660", async() => {
                return;
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)pageHeader;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n\r\n<section class=\"container container--narrow stack stack--md\">\r\n\r\n    <div class=\"panel\">\r\n        <h2 class=\"panel__title\">Why \"fee-only\" and \"fiduciary\"?</h2>\r\n        <p class=\"panel__hint\">\r\n            A <strong>fiduciary</strong> is legally required to act in your best interest. <strong>Fee-only</strong>\r\n            means they're paid by you, not by commissions on products they sell — so their advice isn't steered by\r\n            what pays them. The directories below list advisors who work this way. None of this is a recommendation\r\n            of any particular advisor; it's where to look and what to ask.\r\n        </p>\r\n    </div>\r\n\r\n    <div class=\"panel\">\r\n        <h2 class=\"panel__title\">Directories of fee-only fiduciaries</h2>\r\n        <div class=\"resource-list\">\r\n            <a class=\"resource-card\" href=\"https://www.napfa.org/\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">NAPFA — Find an Advisor</span><span cla" +
                "ss=\"pill pill--green\">Fee-only</span></div>\r\n                <p class=\"resource-card__blurb\">The National Association of Personal Financial Advisors — fee-only members held to a fiduciary standard. Search by location and specialty.</p>\r\n                <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at napfa.org ↗</span>\r\n            </a>\r\n            <a class=\"resource-card\" href=\"https://www.letsmakeaplan.org/\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">CFP Board — Let's Make a Plan</span><span class=\"pill pill--green\">Fiduciary</span></div>\r\n                <p class=\"resource-card__blurb\">Find a CERTIFIED FINANCIAL PLANNER&trade; professional. CFP&reg; holders commit to a fiduciary duty when giving financial advice.</p>\r\n                <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at letsmakeaplan.org ↗</span>\r\n            </a>\r\n            <a class=\"resource-card\" href=\"https://www.xyplanningnetwork" +
                ".com/find-an-advisor\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">XY Planning Network</span><span class=\"pill pill--green\">Fee-only</span></div>\r\n                <p class=\"resource-card__blurb\">Fee-only fiduciary planners, many offering flat monthly/annual fees instead of an assets-under-management cut — useful if you don't want to hand over a portfolio.</p>\r\n                <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at xyplanningnetwork.com ↗</span>\r\n            </a>\r\n            <a class=\"resource-card\" href=\"https://www.garrettplanningnetwork.com/\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">Garrett Planning Network</span><span class=\"pill pill--green\">Fee-only</span></div>\r\n                <p class=\"resource-card__blurb\">Fee-only fiduciaries who work by the hour — handy if you want a one-time second opinion rather than an ong" +
                "oing relationship.</p>\r\n                <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at garrettplanningnetwork.com ↗</span>\r\n            </a>\r\n            <a class=\"resource-card\" href=\"https://www.feeonlynetwork.com/\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">Fee-Only Network</span><span class=\"pill pill--green\">Fee-only</span></div>\r\n                <p class=\"resource-card__blurb\">A directory exclusively of fee-only advisors — another way to cross-check and find someone near you.</p>\r\n                <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at feeonlynetwork.com ↗</span>\r\n            </a>\r\n        </div>\r\n    </div>\r\n\r\n    <div class=\"panel\">\r\n        <h2 class=\"panel__title\">Verify anyone before you hire them</h2>\r\n        <p class=\"panel__hint\">Free, official background checks — confirm credentials, registration, and any disclosures.</p>\r\n        <div class=\"resource-list\">\r\n            <a c" +
                "lass=\"resource-card\" href=\"https://adviserinfo.sec.gov/\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">SEC — Investment Adviser Public Disclosure (IAPD)</span><span class=\"pill pill--blue\">SEC</span></div>\r\n                <p class=\"resource-card__blurb\">Look up an investment adviser's registration, Form ADV, fee model, and disciplinary history straight from the regulator.</p>\r\n                <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at adviserinfo.sec.gov ↗</span>\r\n            </a>\r\n            <a class=\"resource-card\" href=\"https://brokercheck.finra.org/\" target=\"_blank\" rel=\"noopener noreferrer\">\r\n                <div class=\"resource-card__head\"><span class=\"resource-card__title\">FINRA BrokerCheck</span><span class=\"pill pill--blue\">FINRA</span></div>\r\n                <p class=\"resource-card__blurb\">Check a broker's or firm's background, licenses, and any customer complaints or regulatory actions.</p>\r\n      " +
                "          <span class=\"resource-card__ext\" aria-hidden=\"true\">Opens at brokercheck.finra.org ↗</span>\r\n            </a>\r\n        </div>\r\n    </div>\r\n\r\n    <div class=\"panel\">\r\n        <h2 class=\"panel__title\">Questions to ask before you hire anyone</h2>\r\n        <p class=\"panel__hint\">Bring this list to a first (usually free) consultation. Good answers are specific and in writing.</p>\r\n        <ul class=\"list-readable\">\r\n            <li><strong>Are you a fiduciary 100% of the time — in writing?</strong> Not just \"when required.\" Get it on paper.</li>\r\n            <li><strong>Are you fee-only, or do you earn commissions?</strong> Commissions can steer advice toward products that pay the advisor.</li>\r\n            <li><strong>Exactly how — and how much — are you paid?</strong> Flat fee, hourly, or a percentage of assets? Ask for the all-in annual number.</li>\r\n            <li><strong>What are your credentials, and what's your record?</strong> Cross-check their name on SEC IAPD and FINRA BrokerCheck above.</li>\r" +
                "\n            <li><strong>Who actually holds my money?</strong> A legitimate advisor uses a third-party custodian — they should never take custody of your funds directly.</li>\r\n            <li><strong>Will you put your recommendations and their costs in writing?</strong> So you can compare and revisit later.</li>\r\n        </ul>\r\n    </div>\r\n\r\n    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "ec85c3fc7d46457aabb1d85c58f2a9c902e0298e6eb1147170bb4df29c74b2ce14149", async() => {
                return;
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)meetingPrep;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n\r\n    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "ec85c3fc7d46457aabb1d85c58f2a9c902e0298e6eb1147170bb4df29c74b2ce15793", async() => {
                return;
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)disclaimer;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n</section>\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<FindAdvisorModel> Html { get; private set; } = default!;
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<FindAdvisorModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<FindAdvisorModel>)PageContext?.ViewData;
        public FindAdvisorModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
