/*
 * Renders the fire drills page as HTML from a FireDrillsModel: a header, an optional flash notice,
 * ledger tabs and three summary stat cards, then either a panel naming missing inputs or a grid of
 * modeled scenario cards, and finally a collapsible list of source receipts. ExecuteAsync reads
 * everything through Model, which comes from the ViewData held by PageContext, so the page model
 * must fill FlashMessage, MoneyTabs and DrillSet before rendering starts. Each scenario card has
 * its own post form that targets this page's FollowThrough handler, with a hidden actionText field
 * and an antiforgery token. Markup is written strictly in call order, so moving a write call moves
 * that markup on the page.
 */
using System.Threading.Tasks;
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages_FireDrills), "mvc.1.0.razor-page", "/src/Pages/FireDrills.cshtml")]
namespace ZenviVia.Pages
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using ZenviVia.Services;
#nullable restore
#line 1 "/Pages/FireDrills.cshtml"
using System.Threading.Tasks;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/FireDrills.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Pages_FireDrills : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        #line hidden
        /// <summary>
        /// Builds the header and notice models before writing anything, then writes markup top to
        /// bottom; each partial is awaited before the next literal so the fragments land in order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "/Pages/FireDrills.cshtml"
  
    // The title goes into ViewData, which the partials rendered below also receive.
    ViewData["Title"] = "Fire Drills";
    var pageHeader = new PageHeaderModel
    {
        Eyebrow = "Financial fire drills",
        Title = "Practice a shock before it is real.",
        Lead = "BrimeMex uses your local cash-flow plan and liquid balances to model a bounded what-if. Running a what-if doesn't change your records.",
        ShowLightpathScene = true
    };
    // Stays null when FlashMessage is null, empty or whitespace. Tone is "good" only when the
    // message starts with "Saved" in any letter case: "saved for later" gives "good", while "Could
    // not save" gives "watch". The full message becomes the notice title.
    var waymark = !string.IsNullOrWhiteSpace(Model.FlashMessage)
        ? new NoticeModel
        {
            Tone = Model.FlashMessage.StartsWith("Saved", StringComparison.OrdinalIgnoreCase) ? "good" : "watch",
            Title = Model.FlashMessage
        }
        : null;
    // Built whenever the balance is flagged stale, even when modeling is blocked, but it is
    // written out only inside the CanModel branch further down.
    var staleNotice = Model.DrillSet.HasStaleLiquidBalance
        ? new NoticeModel
        {
            Tone = "watch",
            Kicker = "Balance freshness",
            Title = Model.DrillSet.StaleBalanceNoticeLabel
        }
        : null;

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 28 "/Pages/FireDrills.cshtml"
// The header partial gets the model built above, with ShowLightpathScene switched on for this
// page.
Write(await Html.PartialAsync("_PageHeader", pageHeader));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n");
#nullable restore
#line 30 "/Pages/FireDrills.cshtml"
 // The notice section and its container are written only when a flash message exists, so a blank
 // message leaves no empty section behind.
 if (waymark is not null)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <section class=\"container\">\r\n        ");
#nullable restore
#line 32 "/Pages/FireDrills.cshtml"
   Write(await Html.PartialAsync("_Notice", waymark));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n    </section>\r\n");
#nullable restore
#line 34 "/Pages/FireDrills.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<section class=\"container\" id=\"fire-drills\">\r\n    ");
#nullable restore
#line 37 "/Pages/FireDrills.cshtml"
// The tab partial receives Model.MoneyTabs unchanged; this page does no filtering of its own.
Write(await Html.PartialAsync("_LedgerTabs", Model.MoneyTabs));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

    <div class=""fire-drill-summary"">
        <article class=""stat-card fire-drill-summary__card"">
            <span class=""stat-card__label"">Liquid cushion</span>
            <strong class=""stat-card__value"">");
#nullable restore
#line 41 "/Pages/FireDrills.cshtml"
                                       // Write HTML-encodes these label strings, so the labels
                                       // should hold plain text and not markup.
                                       Write(Model.DrillSet.LiquidCushionLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n            <span class=\"stat-card__sub\">");
#nullable restore
#line 42 "/Pages/FireDrills.cshtml"
                                    Write(Model.DrillSet.BalanceFreshnessLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
        </article>
        <article class=""stat-card fire-drill-summary__card"">
            <span class=""stat-card__label"">Monthly plan</span>
            <strong class=""stat-card__value"">");
#nullable restore
#line 45 "/Pages/FireDrills.cshtml"
                                       Write(Model.DrillSet.MonthlyIncomeLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n            <span class=\"stat-card__sub\">");
#nullable restore
#line 46 "/Pages/FireDrills.cshtml"
                                    Write(Model.DrillSet.MonthlyPlannedOutLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral(@" planned out</span>
        </article>
        <article class=""stat-card fire-drill-summary__card"">
            <span class=""stat-card__label"">Protected floor</span>
            <strong class=""stat-card__value"">");
#nullable restore
#line 49 "/Pages/FireDrills.cshtml"
                                       Write(Model.DrillSet.ProtectedFloorLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n            <span class=\"stat-card__sub\">kept visible in each drill</span>\r\n        </article>\r\n    </div>\r\n\r\n");
#nullable restore
#line 53 "/Pages/FireDrills.cshtml"
     // When CanModel is false, this panel replaces both the stale-balance notice and the scenario
     // grid. The receipts block after this if/else renders in either case.
     if (!Model.DrillSet.CanModel)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"        <div class=""panel fire-drill-incomplete"">
            <h2 class=""panel__title"">Fire drills need a few inputs first</h2>
            <p class=""muted"">
                Waiting on ");
#nullable restore
#line 57 "/Pages/FireDrills.cshtml"
                      // The label is inserted in the middle of a sentence ("Waiting on … ."), so
                      // it should read as a noun phrase without its own closing period.
                      Write(Model.DrillSet.MissingInputsLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral(". Once those exist, this page can model a short income pause and a surprise bill without creating records or changing the plan.\r\n            </p>\r\n            <div class=\"action-card__actions\">\r\n                <a class=\"btn btn--primary btn--sm\"");
            BeginWriteAttribute("href", " href=\"", 3494, "\"", 3540, 1);
#nullable restore
#line 60 "/Pages/FireDrills.cshtml"
// Passes view = "plan" as a route value; unless the Cash Flow route template has a view segment,
// it ends up in the query string, for example /CashFlow?view=plan.
WriteAttributeValue("", 3501, Url.Page("/CashFlow", new { view = "plan" }), 3501, 39, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Open Cash Flow</a>\r\n                <a class=\"btn btn--sm\"");
            BeginWriteAttribute("href", " href=\"", 3596, "\"", 3621, 1);
#nullable restore
#line 61 "/Pages/FireDrills.cshtml"
WriteAttributeValue("", 3603, Url.Page("/Accounts"), 3603, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Open accounts</a>\r\n            </div>\r\n        </div>\r\n");
#nullable restore
#line 63 "/Pages/FireDrills.cshtml"
    }
    else
    {

#line default
#line hidden
#nullable disable
#nullable restore
#line 64 "/Pages/FireDrills.cshtml"
        // Placed above the grid, so a stale-balance warning appears before any scenario built on
        // that balance.
        if (staleNotice is not null)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            ");
#nullable restore
#line 66 "/Pages/FireDrills.cshtml"
           Write(await Html.PartialAsync("_Notice", staleNotice));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 67 "/Pages/FireDrills.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"fire-drill-grid\" aria-label=\"Modeled fire drills\">\r\n");
#nullable restore
#line 69 "/Pages/FireDrills.cshtml"
             // Writes one article per scenario in the order the collection yields them; an empty
             // Scenarios collection leaves an empty grid container.
             foreach (var scenario in Model.DrillSet.Scenarios)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <article");
            // The class attribute is assembled from four parts into "panel fire-drill-card
            // fire-drill-card--{Tone}"; the Tone part has no leading space, so a Tone of "watch"
            // becomes fire-drill-card--watch.
            BeginWriteAttribute("class", " class=\"", 3880, "\"", 3941, 4);
            WriteAttributeValue("", 3888, "panel", 3888, 5, true);
            WriteAttributeValue(" ", 3893, "fire-drill-card", 3894, 16, true);
            WriteAttributeValue(" ", 3909, "fire-drill-card--", 3910, 18, true);
#nullable restore
#line 71 "/Pages/FireDrills.cshtml"
// Tone is joined straight onto the modifier prefix, so a Tone containing spaces would split into
// several separate class names.
WriteAttributeValue("", 3927, scenario.Tone, 3927, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                    <p class=\"fire-drill-card__kicker\">");
#nullable restore
#line 72 "/Pages/FireDrills.cshtml"
                                                  Write(scenario.Kicker);

#line default
#line hidden
#nullable disable
            // Kicker and HorizonLabel share one line, separated by a middle dot.
            WriteLiteral(" · ");
#nullable restore
#line 72 "/Pages/FireDrills.cshtml"
                                                                  Write(scenario.HorizonLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n                    <h2 class=\"panel__title\">");
#nullable restore
#line 73 "/Pages/FireDrills.cshtml"
                                       Write(scenario.Title);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\r\n                    <p class=\"fire-drill-card__detail\">");
#nullable restore
#line 74 "/Pages/FireDrills.cshtml"
                                                   Write(scenario.Detail);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n                    <dl class=\"fire-drill-facts\">\r\n");
#nullable restore
#line 76 "/Pages/FireDrills.cshtml"
                         // Each fact becomes a dt/dd pair wrapped in its own row div inside the
                         // card's definition list; a scenario with no facts gets an empty list.
                         foreach (var fact in scenario.Facts)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <div class=\"fire-drill-facts__row\">\r\n                                <dt>");
#nullable restore
#line 78 "/Pages/FireDrills.cshtml"
                               Write(fact.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\r\n                                <dd>");
#nullable restore
#line 79 "/Pages/FireDrills.cshtml"
                               Write(fact.ValueLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                            </div>\r\n");
#nullable restore
#line 81 "/Pages/FireDrills.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </dl>\r\n                    <form method=\"post\" class=\"fire-drill-follow-through\"");
            BeginWriteAttribute("action", " action=\"", 4480, "\"", 4540, 1);
#nullable restore
#line 82 "/Pages/FireDrills.cshtml"
// A null page name targets the current page, and the handler value selects OnPost…FollowThrough,
// which routing usually passes as ?handler=FollowThrough.
WriteAttributeValue("", 4489, Url.Page(null, "FollowThrough"), 4489, 51, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                        <input type=\"hidden\" name=\"actionText\"");
            BeginWriteAttribute("value", " value=\"", 4563, "\"", 4598, 1);
#nullable restore
#line 83 "/Pages/FireDrills.cshtml"
// The follow-through text goes into the hidden field HTML-encoded, so quotes in the text cannot
// end the attribute early.
WriteAttributeValue("", 4571, scenario.FollowThroughText, 4571, 27, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <button type=\"submit\" class=\"btn btn--sm\">Bring back after next import</button>\r\n                    ");
#nullable restore
#line 85 "/Pages/FireDrills.cshtml"
// Each card's form writes its own antiforgery token, so a post from any single card passes request
// validation.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral("</form>\r\n                </article>\r\n");
#nullable restore
#line 87 "/Pages/FireDrills.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n");
#nullable restore
#line 89 "/Pages/FireDrills.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Receipts are written after the if/else, so they appear whether or not the drills
            // could be modeled.
            WriteLiteral("\r\n    <details class=\"panel action-details fire-drill-receipts\">\r\n        <summary class=\"action-details__summary\"><span class=\"panel__title\">Source receipts");
            WriteLiteral("</span></summary>\r\n        <div class=\"fire-drill-receipts__body\">\r\n");
#nullable restore
#line 93 "/Pages/FireDrills.cshtml"
             // Each receipt produces one row showing its label, detail and source; with no
             // receipts, the details element opens to an empty body.
             foreach (var receipt in Model.DrillSet.Receipts)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <p class=\"action-history-row\">\r\n                    <span><strong>");
#nullable restore
#line 95 "/Pages/FireDrills.cshtml"
                             Write(receipt.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> · ");
#nullable restore
#line 95 "/Pages/FireDrills.cshtml"
                                              Write(receipt.Detail);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                    <span class=\"action-history-meta\">");
#nullable restore
#line 96 "/Pages/FireDrills.cshtml"
                                               Write(receipt.Source);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                </p>\r\n");
#nullable restore
#line 98 "/Pages/FireDrills.cshtml"
            }

#line default
#line hidden
#nullable disable
            // Closes the receipts details and the outer fire-drills section opened before the
            // tabs.
            WriteLiteral("        </div>\r\n    </details>\r\n</section>\r\n");
        }
        #pragma warning restore 1998
#nullable restore
        /// <summary>
        /// The framework fills the RazorInject properties when it activates the page, before
        /// ExecuteAsync runs; the default! initializers only silence nullable warnings.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
#nullable disable
#nullable restore
        /// <summary>
        /// The strongly typed helper gives PartialAsync and AntiForgeryToken above a view context
        /// whose model is FireDrillsModel.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<FireDrillsModel> Html { get; private set; } = default!;
#nullable disable
        #nullable restore
        /// <summary>
        /// Casts the page context's ViewData to the typed dictionary; when PageContext is null this
        /// yields null, and reading Model then throws.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<FireDrillsModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<FireDrillsModel>)PageContext?.ViewData;
        /// <summary>
        /// Every Model read in ExecuteAsync goes through ViewData, so it returns whichever model
        /// the page handler left in place.
        /// </summary>
        public FireDrillsModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
