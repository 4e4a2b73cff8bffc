/*
 * Renders a printable statement page by writing HTML to the response in document order, with every
 * dynamic value read from the StatementModel exposed as Model. The page has a toolbar with a back
 * link and a print button, a cover, and an optional retirement-unavailable partial. It then shows
 * the path masthead, the opening sheet with its ledger, and a style block that reshapes the page
 * for print. Plain values go through Write, which HTML-encodes them, while three pieces of
 * prebuilt markup go through Html.Raw untouched. Both tag helpers share one execution-context
 * field and a lazily created scope manager, so each Begin must be closed by End before the next
 * one starts.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages_Statement), "mvc.1.0.razor-page", "/src/Pages/Statement.cshtml")]
namespace ZenviVia.Pages
{
    #line default
    using System;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(1,29) "Pages/Statement.cshtml"
using ZenviVia.Core;

#line default
#line hidden
#nullable disable
    using ZenviVia.Pages;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
#nullable restore
#line (2,2)-(2,15) "/Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(3,16) "/Imports.razor"
using System.Security.Claims;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,2)-(4,9) "/Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line (5,2)-(5,31) "/Imports.razor"
using ZenviVia.FinanceCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,2)-(6,20) "/Imports.razor"
using ZenviVia.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line (7,2)-(7,18) "/Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line (8,2)-(8,19) "/Imports.razor"
using Microsoft.Data.Sqlite;

#line default
#line hidden
#nullable disable
#nullable restore
#line (9,2)-(9,26) "/Imports.razor"
using Microsoft.Extensions.Hosting;

#line default
#line hidden
#nullable disable
#nullable restore
#line (10,2)-(10,26) "/Imports.razor"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line (11,2)-(11,27) "/Imports.razor"
using Microsoft.Extensions.Options;

#line default
#line hidden
#nullable disable
#nullable restore
#line (1,2)-(1,15) "/Pages/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(2,16) "/Pages/_ViewImports.cshtml"
using System.Security.Claims;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(3,26) "/Pages/_ViewImports.cshtml"
using Microsoft.Extensions.Hosting;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,2)-(4,26) "/Pages/_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line (5,2)-(5,27) "/Pages/_ViewImports.cshtml"
using Microsoft.Extensions.Options;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,2)-(6,22) "/Pages/_ViewImports.cshtml"
using ZenviVia.Core;

#line default
#line hidden
#nullable disable
#nullable restore
#line (7,2)-(7,18) "/Pages/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line (8,2)-(8,20) "/Pages/_ViewImports.cshtml"
using ZenviVia.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line (9,2)-(9,31) "/Pages/_ViewImports.cshtml"
using ZenviVia.FinanceCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line (10,2)-(10,19) "/Pages/_ViewImports.cshtml"
using Microsoft.Data.Sqlite;

#line default
#line hidden
#nullable disable
#nullable restore
#line (11,2)-(11,9) "/Pages/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line (12,2)-(12,21) "/Pages/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Sealed Razor Page whose only work happens in ExecuteAsync; the injected helpers and the
    /// typed Model below are filled in by the framework before that method runs, so none of them
    /// can be used from a constructor or field initializer.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Statement.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Statement : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Emits the whole page in one pass, top to bottom, so the order of Write and WriteLiteral
        /// calls is exactly the order of bytes in the response; moving a call moves its output.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (3,2)-(9,1) "Pages/Statement.cshtml"

    // Set before any output so the layout, which reads ViewData["Title"], sees the value when it
    // renders around this body.
    ViewData["Title"] = "Statement";

#line default
#line hidden
#nullable disable
            // The data-statement-page attribute on the outer section is what the style block's
            // body:has([data-statement-page]) selector keys on to hide the site footer, and
            // statement-print-hidden on the toolbar is hidden by the print media rule, so renaming
            // either breaks those rules.
            WriteLiteral("\r\n<section class=\"statement-shell\" aria-labelledby=\"statement-title\" data-statement-page>\r\n    <div class=\"statement-toolbar statement-print-hidden\">\r\n        ");
            // Opens an execution context for the back link; the lambda is the link's child content
            // and runs only if the tag helper leaves the content unmodified (see the check further
            // down).
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "650c8d657109b9dfd98bd9fb6d9f4a5f20e6e93c499b415f023f1941a53dee364924", async() => {
                WriteLiteral("&larr; Back to Overview");
            }
            );
            // The anchor tag helper must be created, added to the context and given its Page value
            // before RunAsync, because RunAsync is what turns asp-page into an href.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // The class attribute is passed through as a plain HTML attribute, not consumed by the
            // tag helper, so it appears on the rendered anchor as given.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
#nullable restore
#line (12,73)-(12,100) "Pages/Statement.cshtml"
// Page is taken from the shared static attribute, so the link targets the /Index page; changing
// the destination means changing that static field, not this line.
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_1.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // Runs every tag helper attached to the context, which for an anchor with a Page value
            // produces the href from the app's routes.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no tag helper replaced the content, SetOutputContentAsync invokes the
            // child-content lambda, which supplies the "Back to Overview" text; skipping this
            // would leave an empty link.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops this context and restores the enclosing one, so it must run after Write and
            // before any other Begin; the returned value is null at the top level.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The print button calls the browser's print dialog directly and needs no server round
            // trip.
            WriteLiteral("\r\n        <button class=\"btn btn--primary\" type=\"button\" onclick=\"window.print()\">Print or save PDF</button>\r\n    </div>\r\n\r\n    <header class=\"statement-cover\">\r\n        <p class=\"statement-cover__eyebrow\">");
#nullable restore
#line (16,46)-(16,76) "Pages/Statement.cshtml"
      // Write HTML-encodes the label, so characters such as < or & in a household name show as
      // text rather than markup.
      Write(Model.HouseholdLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line (16,80)-(16,133) "Pages/Statement.cshtml"
      // Uses the server's current date and current culture; the pattern gives full weekday, full
      // month name, day without a leading zero and a four-digit year, and it is independent of the
      // AsOf date used in the sheet below.
      Write(DateTime.Today.ToString("dddd, MMMM d, yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n        <h1 id=\"statement-title\">BrimeMex Money statement</h1>\r\n        <p>A local snapshot assembled from the same opening read you see in the app.</p>\r\n    </header>\r\n\r\n");
#nullable restore
#line (21,6)-(21,78) "Pages/Statement.cshtml"
     // The property pattern matches only a non-null value and binds it, so the partial is rendered
     // only when the model supplies a reason; with null nothing at all is written for this block.
     if (Model.RetirementUnavailableReason is { } retirementUnavailableReason)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        ");
            // The partial tag helper is self-closing, so its empty child-content lambda has
            // nothing to contribute; the rendered partial becomes the output.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "650c8d657109b9dfd98bd9fb6d9f4a5f20e6e93c499b415f023f1941a53dee367411", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
#nullable restore
#line 22 "Pages/Statement.cshtml"
            // Name comes from the static attribute, so this always renders the
            // _RetirementUnavailable partial.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_2.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
#nullable restore
#line 23 "Pages/Statement.cshtml"
            // The bound reason becomes the partial's model, giving that view the non-null value
            // matched above instead of the page's StatementModel.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)(retirementUnavailableReason);

#line default
#line hidden
#nullable disable
            // Records the model value in the context's attribute list as well, so the tag helper
            // output and any later processing see a model attribute alongside name.
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Name and Model must both be set before this call; RunAsync is where the partial view
            // is located and rendered.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If the partial tag helper set its own content, this fallback is skipped; otherwise
            // the empty child content is used.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes the partial's context so the shared field points at no open tag helper before
            // the figure is written.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");
#nullable restore
#line (24,6)-(24,12) "Pages/Statement.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n    <figure class=\"opening-path-masthead statement-path\" data-statement-path>\r\n        ");
#nullable restore
#line (27,10)-(27,76) "Pages/Statement.cshtml"
  // OpeningPath.Render returns markup for the masthead in full detail with "statement" as its
  // first string argument; Html.Raw writes it without encoding, so the returned string is inserted
  // as HTML exactly as built.
  Write(Html.Raw(OpeningPath.Render(Model.PathMasthead, "statement", OpeningPathDetail.Full)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n        <figcaption class=\"opening-path-masthead__provenance\" data-path-provenance>\r\n            ");
#nullable restore
#line (29,14)-(29,44) "Pages/Statement.cshtml"
       // ProvenanceText is encoded text placed in the figcaption, always written whether or not a
       // plan fan exists.
       Write(Model.PathMasthead.ProvenanceText);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line (30,14)-(32,18) "Pages/Statement.cshtml"
             // Captions are tied to the plan fan: with HasPlanFan false no caption is written even
             // if PastClaimCaptions has entries, and with it true one span is written per caption
             // in list order.
             if (Model.PathMasthead.HasPlanFan)
            {
                foreach (var pastClaimCaption in Model.PastClaimCaptions)
                {

#line default
#line hidden
#nullable disable
            // Each caption gets its own span carrying data-past-claim-notice-short, so an empty
            // list writes no spans.
            WriteLiteral("                    <span data-past-claim-notice-short>");
#nullable restore
#line (34,56)-(34,77) "Pages/Statement.cshtml"
                                                Write(pastClaimCaption);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line (35,18)-(38,4) "Pages/Statement.cshtml"
                }
            }

#line default
#line hidden
#nullable disable
            // From here the opening sheet is written inside nested paper, lead and body containers
            // whose classes pair opening-sheet names with statement-specific ones used by the
            // style block.
            WriteLiteral("        </figcaption>\r\n    </figure>\r\n\r\n    <section class=\"opening-sheet statement-sheet\" aria-labelledby=\"statement-opening-title\" data-opening-sheet data-statement-sheet>\r\n        <div class=\"opening-sheet__paper statement-sheet__paper\">\r\n            <div class=\"opening-sheet__lead statement-sheet__lead\" data-opening-lead>\r\n                <p class=\"opening-sheet__date\">");
#nullable restore
#line (43,50)-(43,95) "Pages/Statement.cshtml"
                                         // AsOf is shown as weekday, month name and day with no
                                         // year, so it can differ from the cover line, which uses
                                         // the current date.
                                         Write(Model.OpeningSheet.AsOf.ToString("dddd, MMMM d"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n");
            WriteLiteral("                <h2 id=\"statement-opening-title\" class=\"opening-sheet__lead-sentence\">");
#nullable restore
#line (44,85)-(44,134) "Pages/Statement.cshtml"
                                                                                // LeadHtml is inserted as raw markup inside the h2,
                                                                                // so any tags it contains render as elements rather
                                                                                // than text.
                                                                                Write(Html.Raw(Model.OpeningSheet.LeadHtml));

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\r\n");
#nullable restore
#line (45,17)-(66,17) "Pages/Statement.cshtml"
                 // Signal takes priority: the finish line further down is written only when Signal
                 // is null, and when both are null the lead ends with just the date and sentence.
                 if (Model.OpeningSheet.Signal is { } signal)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <div");
            // Opens a class attribute built from a number of values given by the last argument,
            // here three; exactly that many WriteAttributeValue calls must follow before
            // EndWriteAttribute.
            BeginWriteAttribute("class", " class=\"", 2296, "\"", 2361, 3);
            // A value flagged true is fixed literal text written as is; the second part adds a
            // space prefix before the modifier stem.
            WriteAttributeValue("", 2304, "opening-sheet__signal", 2304, 21, true);
            WriteAttributeValue(" ", 2325, "opening-sheet__signal--", 2326, 24, true);
#nullable restore
#line (47,53)-(47,65) "Pages/Statement.cshtml"
// Flagged false, so signal.Tone is encoded and appended straight after the stem; a tone such as
// warning yields the class opening-sheet__signal--warning.
WriteAttributeValue("", 2349, signal.Tone, 2349, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" data-opening-signal>\r\n                        <span>");
#nullable restore
#line (48,30)-(48,48) "Pages/Statement.cshtml"
                         Write(signal.Room);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                        <strong>");
#nullable restore
#line (49,32)-(49,49) "Pages/Statement.cshtml"
                           Write(signal.Title);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n");
#nullable restore
#line (50,24)-(53,24) "Pages/Statement.cshtml"
                        // The em line is skipped when WhyItMatters is null, empty or only
                        // whitespace, so blank explanations leave no empty element.
                        if (!string.IsNullOrWhiteSpace(signal.WhyItMatters))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <em>");
#nullable restore
#line (51,36)-(51,61) "Pages/Statement.cshtml"
                           Write(signal.WhyItMatters);

#line default
#line hidden
#nullable disable
            WriteLiteral("</em>\r\n");
#nullable restore
#line (52,24)-(54,24) "Pages/Statement.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </div>\r\n");
#nullable restore
#line (55,21)-(66,17) "Pages/Statement.cshtml"
                }
                else if (Model.OpeningSheet.FinishLine is { } finishLine)
                {

#line default
#line hidden
#nullable disable
            // Reached only when Signal is null and FinishLine is non-null; Kicker goes in a span
            // and Body in a strong, both encoded.
            WriteLiteral("                    <div class=\"opening-sheet__finish-line\" data-opening-finish-l" +
            "ine>\r\n                        <span>");
#nullable restore
#line (58,30)-(58,53) "Pages/Statement.cshtml"
                         Write(finishLine.Kicker);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                        <strong>");
#nullable restore
#line (59,32)-(59,53) "Pages/Statement.cshtml"
                           Write(finishLine.Body);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n                    </div>\r\n");
#nullable restore
#line (61,21)-(66,17) "Pages/Statement.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </div>\r\n\r\n            <div class=\"opening-sheet__body statement-sheet__body" +
            "\">\r\n                <aside class=\"opening-sheet__house opening-sheet__house--rail stateme" +
            "nt-house\" aria-label=\"House signal map\" data-opening-house>\r\n                    ");
#nullable restore
#line (69,22)-(69,110) "Pages/Statement.cshtml"
              // OpeningHouse.Render builds the house map from the sheet's House data with the
              // given flags and the "statement-house" string; the result is inserted raw inside
              // the aside, and the style block sizes its .opening-house-svg to at most 285px.
              Write(Html.Raw(OpeningHouse.Render(Model.OpeningSheet.House, true, "statement-house", false)));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                </aside>\r\n\r\n                <section class=\"opening-ledger stateme" +
            "nt-ledger\" aria-labelledby=\"statement-ledger-title\" data-opening-ledger>\r\n               " +
            "     <div class=\"opening-ledger__head\">\r\n                        <p>The ledger begins</" +
            "p>\r\n                    </div>\r\n                    <h2 id=\"statement-ledger-title\">The" +
            " latest rows in the file.</h2>\r\n");
#nullable restore
#line (76,20)-(98,20) "Pages/Statement.cshtml"
                     // A zero-count list writes the "No transactions are recorded yet" paragraph
                     // instead of a table, so the ledger section is never empty.
                     if (Model.OpeningSheet.LedgerRows.Count > 0)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <table>\r\n                            <tbody>\r\n");
#nullable restore
#line (79,32)-(95,32) "Pages/Statement.cshtml"
                                 // Rows are written in the list's own order; no sorting or
                                 // limiting happens here, so whatever count and order the model
                                 // provides is what prints.
                                 foreach (var row in Model.OpeningSheet.LedgerRows)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr>\r\n                                    <t" +
            "d class=\"opening-ledger__date\">");
#nullable restore
#line (81,70)-(81,97) "Pages/Statement.cshtml"
                                                              // The "MMM d" pattern drops the year, giving an
                                                              // abbreviated month and day with no leading zero,
                                                              // for example Mar 7.
                                                              Write(row.Date.ToString("MMM d"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"opening-ledger__payee" +
            "\">\r\n                                        <strong>");
#nullable restore
#line (83,48)-(83,64) "Pages/Statement.cshtml"
                                           Write(row.Payee);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong>\r\n");
#nullable restore
#line (84,44)-(87,44) "Pages/Statement.cshtml"
                                            // HasWhy alone decides whether the span is written;
                                            // Why is not checked for emptiness here.
                                            if (row.HasWhy)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            <span>");
#nullable restore
#line (85,56)-(85,69) "Pages/Statement.cshtml"
                                             Write(row.Why);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line (86,44)-(88,44) "Pages/Statement.cshtml"
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    </td>\r\n                                    " +
            "<td");
            // A two-value class attribute: the fixed base class followed by one runtime value.
            BeginWriteAttribute("class", " class=\"", 4721, "\"", 4807, 2);
            WriteAttributeValue("", 4729, "opening-ledger__amount", 4729, 22, true);
#nullable restore
#line (89,74)-(89,129) "Pages/Statement.cshtml"
// The modifier is added only when IsIncome is true, so income rows get both classes and other rows
// keep just opening-ledger__amount.
WriteAttributeValue(" ", 4751, row.IsIncome ? "opening-ledger__amount--income" : "", 4752, 55, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line (89,131)-(89,155) "Pages/Statement.cshtml"
                                                                                                           // The "C0" format gives currency with no decimals in
                                                                                                           // the current culture, rounding the fraction; under
                                                                                                           // en-US, 1234.56 becomes $1,235.
                                                                                                           Write(row.Amount.ToString("C0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                </tr>\r\n");
#nullable restore
#line (91,34)-(94,32) "Pages/Statement.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </tbody>\r\n                        </table>\r\n");
#nullable restore
#line (96,24)-(98,20) "Pages/Statement.cshtml"
                    }
                    else
                    {

#line default
#line hidden
#nullable disable
            // Written when the ledger list is empty.
            WriteLiteral("                        <p class=\"opening-ledger__empty\">No transactions are rec" +
            "orded yet.</p>\r\n");
#nullable restore
#line (100,24)-(103,20) "Pages/Statement.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </section>\r\n            </div>\r\n\r\n            <div class=\"openin" +
            "g-sheet__receipt statement-receipt\" data-opening-receipt>\r\n                <span>");
#nullable restore
#line (107,24)-(107,65) "Pages/Statement.cshtml"
                 // The three receipt lines are encoded text from the model's Receipt, written in
                 // fixed order, followed by a constant line about when the statement is created.
                 Write(Model.OpeningSheet.Receipt.LocalFileText);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                <span>");
#nullable restore
#line (108,24)-(108,66) "Pages/Statement.cshtml"
                 Write(Model.OpeningSheet.Receipt.LastImportText);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                <span>");
#nullable restore
#line (109,24)-(109,66) "Pages/Statement.cshtml"
                 Write(Model.OpeningSheet.Receipt.BoundaryText);

#line default
#line hidden
#nullable disable
            // Inline styles scoped to this page. On screen they lay out the shell and hide the
            // footer via the data-statement-page attribute. Under print they hide navigation,
            // modals, the toolbar and explain toggles, force a white light background, flatten the
            // masthead colours, and mark the path, house, ledger, receipt and lead as
            // break-inside: avoid, so each prints on a single page when it fits.
            WriteLiteral("</span>\r\n                <span>Created only when you print or save this page.<" +
            "/span>\r\n            </div>\r\n        </div>\r\n    </section>\r\n</section>\r\n\r\n<style data-" +
            "statement-print-style>\r\n    .statement-shell {\r\n        max-width: 1120px;\r\n        m" +
            "argin: 0 auto;\r\n        padding: 34px 24px 64px;\r\n    }\r\n\r\n    body:has([data-statement-pa" +
            "ge]) .footer {\r\n        display: none;\r\n    }\r\n\r\n    .statement-toolbar {\r\n        dis" +
            "play: flex;\r\n        align-items: center;\r\n        justify-content: space-between;\r\n    " +
            "    gap: 14px;\r\n        margin-bottom: 28px;\r\n    }\r\n\r\n    .statement-back {\r\n        " +
            "color: var(--ink-2);\r\n        font-weight: 800;\r\n        text-decoration: none;\r\n    }\r" +
            "\n\r\n    .statement-back:hover {\r\n        color: var(--accent-strong);\r\n        text-deco" +
            "ration: underline;\r\n    }\r\n\r\n    .statement-cover {\r\n        max-width: 820px;\r\n        " +
            "margin-bottom: 22px;\r\n    }\r\n\r\n    .statement-cover__eyebrow {\r\n        margin: 0 0 10px" +
            ";\r\n        color: var(--ink-3);\r\n        font-size: 12px;\r\n        font-weight: 850;\r\n " +
            "       letter-spacing: .14em;\r\n        text-transform: uppercase;\r\n    }\r\n\r\n    .state" +
            "ment-cover h1 {\r\n        margin: 0;\r\n        color: var(--ink);\r\n        font-size: cl" +
            "amp(32px, 5vw, 64px);\r\n        letter-spacing: 0;\r\n        line-height: .98;\r\n    }\r\n\r\n    " +
            ".statement-cover p:last-child {\r\n        max-width: 58ch;\r\n        margin: 14px 0 0;\r\n   " +
            "     color: var(--ink-2);\r\n        font-size: 17px;\r\n        line-height: 1.55;\r\n    }\r\n" +
            "\r\n    .statement-path {\r\n        margin: 0 0 26px;\r\n        padding: 22px clamp(16px, 3vw" +
            ", 30px);\r\n        border: 1px solid color-mix(in srgb, var(--prem-edge) 72%, transparent);\r\n" +
            "        border-radius: 14px;\r\n        background:\r\n            radial-gradient(720px 26" +
            "0px at 88% 12%, rgba(201,134,67,.18), transparent 62%),\r\n            linear-gradient(135deg," +
            " #3b2013 0%, #7b3f19 52%, #ba7b34 100%);\r\n        box-shadow: 0 24px 62px rgba(74, 45, 30, ." +
            "20);\r\n    }\r\n\r\n    .statement-sheet {\r\n        margin-top: 0;\r\n    }\r\n\r\n    .statement-sh" +
            "eet__paper {\r\n        border-radius: 14px;\r\n    }\r\n\r\n    .statement-sheet__body {\r\n      " +
            "  grid-template-columns: minmax(230px, 300px) minmax(0, 1fr);\r\n    }\r\n\r\n    .statement-hou" +
            "se.opening-sheet__house--rail {\r\n        position: static;\r\n    }\r\n\r\n    .statement-house " +
            ".opening-house-svg {\r\n        width: min(100%, 285px);\r\n    }\r\n\r\n    .statement-receipt {" +
            "\r\n        justify-content: flex-start;\r\n    }\r\n\r\n    @media (max-width: 760px) {\r\n       " +
            " .statement-shell {\r\n            padding-inline: 14px;\r\n        }\r\n\r\n        .statement-too" +
            "lbar {\r\n            align-items: flex-start;\r\n            flex-direction: column;\r\n        }" +
            "\r\n\r\n        .statement-sheet__body {\r\n            grid-template-columns: 1fr;\r\n        " +
            "}\r\n\r\n        .statement-house.opening-sheet__house--rail {\r\n            display: block;\r" +
            "\n        }\r\n    }\r\n\r\n    @media print {\r\n        @page {\r\n            margin: .48in;" +
            "\r\n        }\r\n\r\n        .topbar,\r\n        .mobile-nav,\r\n        .whisper-status,\r\n     " +
            "   .glide-panel,\r\n        .feedback-modal,\r\n        .search-modal,\r\n        .statement-pri" +
            "nt-hidden,\r\n        .footer,\r\n        [data-explain-toggle] {\r\n            display: none !" +
            "important;\r\n        }\r\n\r\n        html,\r\n        html[data-theme=\"dark\"],\r\n        bod" +
            "y {\r\n            color-scheme: light;\r\n            background: #fff !important;\r\n        " +
            "}\r\n\r\n        body,\r\n        main {\r\n            padding-top: 0 !important;\r\n        }\r\n\r\n      " +
            "  .statement-shell {\r\n            max-width: none;\r\n            padding: 24px 42px 36px;\r\n " +
            "           color: #1a1410;\r\n        }\r\n\r\n        .statement-cover {\r\n            margin-bot" +
            "tom: 16px;\r\n        }\r\n\r\n        .statement-cover__eyebrow,\r\n        .statement-cover p:las" +
            "t-child,\r\n        .opening-path-masthead__provenance,\r\n        .opening-sheet__date,\r\n      " +
            "  .opening-ledger__head p,\r\n        .opening-sheet__receipt {\r\n            color: #4a3f37" +
            " !important;\r\n        }\r\n\r\n        .statement-path {\r\n            margin-bottom: 18px;\r" +
            "\n            padding: 10px 0 0;\r\n            border: 0;\r\n            background: transparen" +
            "t !important;\r\n            box-shadow: none !important;\r\n            break-inside: avoid;\r\n" +
            "        }\r\n\r\n        .statement-path .opening-path-svg__horizon {\r\n            stroke: #d4c" +
            "8b8;\r\n        }\r\n\r\n        .statement-path .opening-path-svg__past,\r\n        .statement-pat" +
            "h .opening-path-svg__median {\r\n            stroke: #9a4220;\r\n            filter: none;\r\n     " +
            "   }\r\n\r\n        .statement-path .opening-path-svg__fan {\r\n            fill: rgba(119,120,7" +
            "8,.14);\r\n            stroke: rgba(119,120,78,.36);\r\n            filter: none;\r\n        }\r\n\r\n" +
            "        .statement-path .opening-path-svg__today-label,\r\n        .statement-path .opening-pat" +
            "h-svg__endpoint,\r\n        .statement-path .opening-path-svg__success,\r\n        .statement-pat" +
            "h .opening-path-svg__empty {\r\n            fill: #4a3f37;\r\n        }\r\n\r\n        .statement-pat" +
            "h .opening-path-svg__today {\r\n            fill: #9a4220;\r\n            stroke: #fff;\r\n        }" +
            "\r\n\r\n        .statement-path .opening-path-svg__today-halo {\r\n            fill: rgba(154,66,3" +
            "2,.12);\r\n        }\r\n\r\n        .statement-sheet__paper {\r\n            padding: 0;\r\n       " +
            "     border: 0;\r\n            background: #fff !important;\r\n            box-shadow: none !im" +
            "portant;\r\n        }\r\n\r\n        .opening-sheet__lead,\r\n        .statement-path,\r\n        .st" +
            "atement-house,\r\n        .statement-ledger,\r\n        .statement-receipt {\r\n            break" +
            "-inside: avoid;\r\n        }\r\n\r\n        .opening-sheet__lead-sentence {\r\n            font-size: 2" +
            "9px;\r\n        }\r\n\r\n        .opening-sheet__body {\r\n            margin-top: 28px;\r\n        " +
            "}\r\n\r\n        .opening-sheet__signal {\r\n            grid-template-columns: 1fr;\r\n        }" +
            "\r\n\r\n        .opening-ledger td {\r\n            padding-block: 9px;\r\n        }\r\n    }\r\n</st" +
            "yle>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected properties are assigned by the page activator before ExecuteAsync; the private
        /// setters mean nothing in this class replaces them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Typed to StatementModel, matching the ViewData type below; Html.Raw from this helper is
        /// what lets the masthead, lead and house markup through unencoded.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<StatementModel> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the page context's view data to the typed dictionary; it exists only once
        /// PageContext is set, so ViewData and Model can be read only while the page is executing.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<StatementModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<StatementModel>)PageContext?.ViewData!;
        /// <summary>
        /// Every Model read in ExecuteAsync goes through this property, so each access returns the
        /// current ViewData.Model rather than a cached copy held by the page.
        /// </summary>
        public StatementModel Model => ViewData.Model;
        /// <summary>
        /// One runner per page instance, reused for both tag helpers.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Backing field for the scope manager, left null until first use.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Created on first access and then reused; it is handed the page's
                // StartTagHelperWritingScope and EndTagHelperWritingScope so tag helper child
                // content is captured in its own buffer instead of going straight to the response.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Holds the anchor tag helper created for the back link; it is reassigned each time that
        /// link renders.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        /// <summary>
        /// Holds the partial tag helper; it is assigned only when a retirement-unavailable reason
        /// exists.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// The current execution context, set by each Begin and restored by each End; both tag
        /// helpers reuse this one field, so contexts must not overlap.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Static and read-only, so every page instance shares these attribute objects; the class
        /// value is an HtmlString, so it is written without being encoded again.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("statement-back"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Supplies the anchor's Page value, making the back link point to /Index.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", (object)"/Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Supplies the partial name read when the retirement-unavailable block renders.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", (object)"_RetirementUnavailable", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
