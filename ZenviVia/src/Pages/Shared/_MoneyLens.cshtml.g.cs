#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Shared.Pages_Shared__MoneyLens), "mvc.1.0.view", "/src/Pages/Shared/_MoneyLens.cshtml")]
namespace ZenviVia.Pages.Shared
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Users/home/Lab/brimemex-money/Pages/_ViewImports.cshtml"
using ZenviVia;

#line default
#line hidden
    using Microsoft.AspNetCore.Razor.TagHelpers;
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_MoneyLens.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared__MoneyLens : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<IndexModel>
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::System.String __tagHelperStringValueBuffer;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 2 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
  var lens = Model.MoneyLens;
  string wholeDescription = lens.HasShortfall
    ? $"{lens.DisplayCurrency(lens.WholeAmount)} monthly plan. Recorded monthly income covers {lens.DisplayCurrency(lens.IncomeAmount)}, leaving a {lens.DisplayCurrency(lens.ShortfallAmount)} gap."
    : lens.DisplayCurrency(lens.WholeAmount) + " of monthly income divided across commitments, money kept ready, and room to direct.";
  string lensFreshness = Model.MoneyLensProvenance is null
    ? "undated"
    : global::ZenviVia.Services.ProvenanceBadge.FreshnessToken(
        global::ZenviVia.Services.ProvenanceBadge.FreshnessFor(Model.MoneyLensProvenance, DateTime.Today));

#line default
#line hidden
#nullable disable
            WriteLiteral("<section class=\"container money-lens\" aria-labelledby=\"money-lens-title\" data-money-lens data-lens-state=\"");
#nullable restore
#line 11 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                         Write(lens.HasShortfall ? "shortfall" : lens.HasPlan ? "accounted" : "empty");

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-lens-freshness=\"");
#nullable restore
#line 11 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                                                                                      Write(lensFreshness);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n    <div class=\"money-lens__surface\">\r\n        <header class=\"money-lens__head\">\r\n            <div>\r\n                <p class=\"money-lens__eyebrow\">BrimeMex Money Lens</p>\r\n                <h2 id=\"money-lens-title\">Your month, in one view.</h2>\r\n            </div>\r\n");
#nullable restore
#line 18 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
             if (lens.HasPlan)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"money-lens__status\">\r\n                    <span>");
#nullable restore
#line 20 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                     Write(lens.StatusLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                    <small>");
#nullable restore
#line 21 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                      Write(lens.HorizonLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</small>\r\n");
#nullable restore
#line 22 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                     if (Model.MoneyLensProvenance != null)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div class=\"money-lens__whole-proof\" data-money-lens-proof=\"whole\">\r\n                            ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "46458aba57bc86c4636b4c981dd358aeb8cfdfcfbbd0a0773f91ff13135584437723", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = Model.MoneyLensProvenance;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                        </div>\r\n");
#nullable restore
#line 28 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </div>\r\n");
#nullable restore
#line 30 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </header>\r\n\r\n");
#nullable restore
#line 33 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
         if (!lens.HasPlan)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"money-lens__empty\" data-money-lens-empty>\r\n                <span aria-hidden=\"true\">○</span>\r\n                <div>\r\n                    <strong>");
#nullable restore
#line 36 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                       Write(lens.EmptyTitle);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n                    <p>");
#nullable restore
#line 37 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                  Write(lens.EmptyBody);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n                </div>\r\n                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "46458aba57bc86c4636b4c981dd358aeb8cfdfcfbbd0a0773f91ff131355844310907", async() => {
                WriteLiteral("Add the monthly plan &rarr;");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n            </div>\r\n");
#nullable restore
#line 43 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"money-lens__layout\" data-money-lens-layout\r\n                 data-whole=\"");
#nullable restore
#line 45 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                        Write(lens.WholeAmount.ToString(System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                 data-segment-total=\"");
#nullable restore
#line 46 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                              Write(lens.SegmentTotal.ToString(System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n                <div class=\"money-lens__instrument\" data-money-lens-instrument>\r\n                    <svg viewBox=\"0 0 320 320\" role=\"img\" aria-labelledby=\"money-lens-svg-title money-lens-svg-desc\">\r\n                        <title id=\"money-lens-svg-title\">How your monthly money is divided</title>\r\n                        <desc id=\"money-lens-svg-desc\">");
#nullable restore
#line 49 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                  Write(wholeDescription);

#line default
#line hidden
#nullable disable
            WriteLiteral(@" Select a colored amount to trace it.</desc>
                        <defs>
                            <radialGradient id=""money-lens-core"" cx=""38%"" cy=""30%"" r=""75%"">
                                <stop offset=""0"" stop-color=""var(--money-lens-core-light)"" />
                                <stop offset="".72"" stop-color=""var(--money-lens-core-mid)"" />
                                <stop offset=""1"" stop-color=""var(--money-lens-core-deep)"" />
                            </radialGradient>
                            <filter id=""money-lens-depth"" x=""-35%"" y=""-35%"" width=""170%"" height=""185%"">
                                <feDropShadow dx=""0"" dy=""13"" stdDeviation=""12"" flood-color=""var(--money-lens-shadow)"" flood-opacity="".48"" />
                            </filter>
                        </defs>
                        <circle class=""money-lens__orbit"" cx=""160"" cy=""160"" r=""133"" />
                        <circle class=""money-lens__ticks"" cx=""160"" cy=""160"" r=""125"" pathLength=""100"" />
          ");
            WriteLiteral("              <circle class=\"money-lens__track\" cx=\"160\" cy=\"160\" r=\"104\" pathLength=\"100\" />\r\n");
#nullable restore
#line 62 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                         foreach (var s in lens.Segments)
                        {
                            string gap = (100 - s.Percent).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                            string displayValue = lens.DisplayCurrency(s.Amount);

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <a");
            BeginWriteAttribute("href", " href=\"", 4346, "\"", 4366, 1);
#nullable restore
#line 66 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 4353, s.Href, 4353, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\r\n                               class=\"money-lens__arc-link\"\r\n                               data-money-lens-control=\"");
#nullable restore
#line 68 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                  Write(s.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-label=\"");
#nullable restore
#line 69 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-value=\"");
#nullable restore
#line 70 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(displayValue);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-share=\"");
#nullable restore
#line 71 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.PercentText);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-detail=\"");
#nullable restore
#line 72 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.Detail);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            BeginWriteAttribute("aria-label", "\r\n                               aria-label=\"", 4766, "\"", 4932, 17);
#nullable restore
#line 74 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 4811, s.Label, 4811, 14, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4825, ",", 4825, 1, true);
            WriteAttributeValue(" ", 4826, 
#nullable restore
#line 74 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                   displayValue

#line default
#line hidden
#nullable disable
            , 4827, 13, false);
            WriteAttributeValue("", 4840, ",", 4840, 1, true);
            WriteAttributeValue(" ", 4841, 
#nullable restore
#line 74 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                           s.PercentText

#line default
#line hidden
#nullable disable
            , 4842, 20, false);
            WriteAttributeValue("", 4862, ".", 4862, 1, true);
            WriteAttributeValue(" ", 4863, "Select", 4864, 7, true);
            WriteAttributeValue(" ", 4870, "to", 4871, 3, true);
            WriteAttributeValue(" ", 4873, "focus;", 4874, 7, true);
            WriteAttributeValue(" ", 4880, "select", 4881, 7, true);
            WriteAttributeValue(" ", 4887, "again", 4888, 6, true);
            WriteAttributeValue(" ", 4893, "to", 4894, 3, true);
            WriteAttributeValue(" ", 4896, "open", 4897, 5, true);
            WriteAttributeValue(" ", 4901, "the", 4902, 4, true);
            WriteAttributeValue(" ", 4905, "supporting", 4906, 11, true);
            WriteAttributeValue(" ", 4916, "cash-flow", 4917, 10, true);
            WriteAttributeValue(" ", 4926, "view.", 4927, 6, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                <circle");
            BeginWriteAttribute("class", " class=\"", 4975, "\"", 5029, 3);
            WriteAttributeValue("", 4983, "money-lens__arc", 4983, 15, true);
            WriteAttributeValue(" ", 4998, "money-lens__arc--", 4999, 18, true);
#nullable restore
#line 75 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 5016, s.Tone, 5016, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\r\n                                        data-money-lens-arc=\"");
#nullable restore
#line 76 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                      Write(s.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                        cx=\"160\" cy=\"160\" r=\"104\" pathLength=\"100\"");
            BeginWriteAttribute("stroke-dasharray", "\r\n                                        stroke-dasharray=\"", 5190, "\"", 5280, 2);
#nullable restore
#line 78 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 5250, s.CssPercent, 5250, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 5269, 
#nullable restore
#line 78 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                      gap

#line default
#line hidden
#nullable disable
            , 5270, 10, false);
            EndWriteAttribute();
            BeginWriteAttribute("stroke-dashoffset", "\r\n                                        stroke-dashoffset=\"", 5281, "\"", 5361, 2);
            WriteAttributeValue("", 5342, "-", 5342, 1, true);
#nullable restore
#line 79 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 5343, s.CssOffset, 5343, 18, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                            </a>\r\n");
#nullable restore
#line 81 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <circle class=\"money-lens__sheen\" cx=\"160\" cy=\"160\" r=\"104\" pathLength=\"100\" />\r\n                        <circle class=\"money-lens__certainty-track\" cx=\"160\" cy=\"160\" r=\"78\" pathLength=\"100\" />\r\n");
#nullable restore
#line 84 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                         string settledGap = (100 - lens.SettledPercent).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                            string settledCss = lens.SettledPercent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <circle class=\"money-lens__certainty\" cx=\"160\" cy=\"160\" r=\"78\" pathLength=\"100\"");
            BeginWriteAttribute("stroke-dasharray", "\r\n                                stroke-dasharray=\"", 6056, "\"", 6141, 2);
#nullable restore
#line 87 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 6108, settledCss, 6108, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 6123, 
#nullable restore
#line 87 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                      settledGap

#line default
#line hidden
#nullable disable
            , 6124, 17, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <circle class=\"money-lens__core\" cx=\"160\" cy=\"160\" r=\"69\" />\r\n                        <path class=\"money-lens__crosshair\" d=\"M160 18v18M160 284v18M18 160h18M284 160h18\" />\r\n                    </svg>\r\n\r\n                    <div class=\"money-lens__center\" data-money-lens-center aria-live=\"polite\">\r\n                        <span data-money-lens-center-label>");
#nullable restore
#line 93 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                    Write(lens.WholeLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                        <strong class=\"num\" data-money-lens-center-value>");
#nullable restore
#line 94 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                    Write(lens.DisplayCurrency(lens.WholeAmount));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n                        <small data-money-lens-center-note>\r\n");
#nullable restore
#line 96 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                             if (lens.HasShortfall)
                            {
                                

#line default
#line hidden
#nullable disable
#nullable restore
#line 98 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                           Write(lens.DisplayCurrency(lens.IncomeAmount));

#line default
#line hidden
#nullable disable
            WriteLiteral(" income · ");
#nullable restore
#line 98 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                       Write(lens.DisplayCurrency(lens.ShortfallAmount));

#line default
#line hidden
#nullable disable
            WriteLiteral(" gap");
#nullable restore
#line 99 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                            }
                            else
                            {
                                

#line default
#line hidden
#nullable disable
#nullable restore
#line 102 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                           Write(lens.Segments.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" amount");
#nullable restore
#line 102 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                      Write(lens.Segments.Count == 1 ? "" : "s");

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 102 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                                                     Write(lens.DisplayCurrency(lens.AvailableAmount));

#line default
#line hidden
#nullable disable
            WriteLiteral(" open to direct");
#nullable restore
#line 103 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </small>\r\n                    </div>\r\n                </div>\r\n\r\n                <ol class=\"money-lens__rail\" aria-label=\"Monthly money amounts\">\r\n");
#nullable restore
#line 110 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                     foreach (var s in lens.Segments)
                    {
                        string displayValue = lens.DisplayCurrency(s.Amount);
                        var segmentProvenance = Model.MoneyLensSegmentProvenance.GetValueOrDefault(s.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <li data-money-lens-row=\"");
#nullable restore
#line 113 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                            Write(s.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n                            <a");
            BeginWriteAttribute("href", " href=\"", 7811, "\"", 7831, 1);
#nullable restore
#line 114 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 7818, s.Href, 7818, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\r\n                               data-money-lens-control=\"");
#nullable restore
#line 115 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                  Write(s.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-label=\"");
#nullable restore
#line 116 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-value=\"");
#nullable restore
#line 117 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(displayValue);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-share=\"");
#nullable restore
#line 118 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.PercentText);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                               data-lens-detail=\"");
#nullable restore
#line 119 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.Detail);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n                                <i");
            BeginWriteAttribute("class", " class=\"", 8207, "\"", 8267, 3);
            WriteAttributeValue("", 8215, "money-lens__swatch", 8215, 18, true);
            WriteAttributeValue(" ", 8233, "money-lens__swatch--", 8234, 21, true);
#nullable restore
#line 120 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
WriteAttributeValue("", 8254, s.Tone, 8254, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" aria-hidden=\"true\"></i>\r\n                                <span>\r\n                                    <small>");
#nullable restore
#line 122 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                      Write(s.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("</small>\r\n                                    <strong class=\"num\">");
#nullable restore
#line 123 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                  Write(displayValue);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n                                    <em>");
#nullable restore
#line 124 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                   Write(s.Detail);

#line default
#line hidden
#nullable disable
            WriteLiteral("</em>\r\n                                </span>\r\n                                <b class=\"num\">");
#nullable restore
#line 126 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                          Write(s.PercentText);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b>\r\n                            </a>\r\n");
#nullable restore
#line 128 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                             if (segmentProvenance != null)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <div data-money-lens-proof=\"");
#nullable restore
#line 130 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                      Write(s.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "46458aba57bc86c4636b4c981dd358aeb8cfdfcfbbd0a0773f91ff131355844332339", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = segmentProvenance;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                </div>\r\n");
#nullable restore
#line 134 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </li>\r\n");
#nullable restore
#line 136 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </ol>\r\n\r\n                <div class=\"money-lens__focus\" data-money-lens-focus-panel aria-live=\"polite\" hidden>\r\n                    <span data-money-lens-focus-kicker>Money Lens</span>\r\n                    <strong class=\"num\" data-money-lens-focus-value></strong>\r\n                    <p data-money-lens-focus-detail></p>\r\n                    <div>\r\n                        <a href=\"/CashFlow\" data-money-lens-trace>Trace in cash flow &rarr;</a>\r\n                        <button type=\"button\" data-money-lens-clear>View whole</button>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n");
#nullable restore
#line 146 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
             if (lens.HasShortfall)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <aside class=\"money-lens__gap\" data-money-lens-gap>\r\n                    <span>Uncovered in the saved plan</span>\r\n                    <strong class=\"num\">");
#nullable restore
#line 149 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                    Write(lens.DisplayCurrency(lens.ShortfallAmount));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n                    <p>");
#nullable restore
#line 150 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                  Write(lens.Summary);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "46458aba57bc86c4636b4c981dd358aeb8cfdfcfbbd0a0773f91ff131355844336180", async() => {
                WriteLiteral("Review the monthly plan &rarr;");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                </aside>\r\n");
#nullable restore
#line 153 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <footer class=\"money-lens__foot\">\r\n                    <p>");
#nullable restore
#line 155 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                  Write(lens.Summary);

#line default
#line hidden
#nullable disable
            WriteLiteral(" <strong>It is planning room, not permission to spend.</strong></p>\r\n                    <span>Select any amount to focus it. Select it again to open the records and math.</span>\r\n                </footer>\r\n");
#nullable restore
#line 158 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
            }
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </div>\r\n</section>\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; } = default!;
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
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", (global::System.Object)(
#nullable restore
#line 28 "/Users/home/Lab/brimemex-money/Pages/Shared/_MoneyLens.cshtml"
                                                                 "_ProvenanceBadge"

#line default
#line hidden
#nullable disable
        ), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/CashFlow", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
