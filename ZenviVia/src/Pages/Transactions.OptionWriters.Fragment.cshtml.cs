/*
 * Writes fixed pieces of markup for the transactions page: option labels for category and
 * budget-treatment choices, a recurring-filter form fragment, and previous/next link text. Each
 * method appends to the shared aaxj writer, so the output order is the order in which callers
 * invoke them. None of them awaits anything, so each finishes synchronously. The filter fields
 * fill their inputs from the model's current MinMonths and TolerancePct.
 */
#pragma warning disable 1591

namespace ZenviVia.Pages
{
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using ZenviVia;
    using ZenviVia.Core;
    using ZenviVia.Components;

    internal sealed partial class Pages_Transactions : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class cao
        {
            #pragma warning disable 1998
            /// <summary>
            /// Only writes the label text; the surrounding option markup is not written here.
            /// </summary>
            internal async Task WriteUncategorizedOption()
            {
                aaxj.WriteLiteral("Uncategorized");
            }

            internal async Task WriteKeepTreatmentOption()
            {
                aaxj.WriteLiteral("Keep current treatment");
            }

            internal async Task WriteIncludeOption()
            {
                aaxj.WriteLiteral("Include in budgets and reports");
            }

            internal async Task WriteExcludeOption()
            {
                aaxj.WriteLiteral("Exclude from budgets and reports");
            }

            /// <summary>
            /// Writes two number inputs that the browser limits to 2–12 months and 1–50 percent, an
            /// Update submit button, and a reset link whose href of "?" reloads the page with an
            /// empty query string.
            /// </summary>
            internal async Task WriteRecurringFilterFields()
            {
                aaxj.WriteLiteral("\r\n                    <label style=\"font-size: 14px;\">Min months <input type=\"number\" name=\"MinMonths\" min=\"2\" max=\"12\"");
                // The value attribute is opened, filled and closed in three calls, so
                // EndWriteAttribute must follow to write the closing quote.
                aaxj.BeginWriteAttribute("value", " value=\"", 9937, "\"", 9961, 1);
                // The final false marks the value as non-literal, so it is HTML-encoded before
                // output.
                aaxj.WriteAttributeValue("", 9945, aaxj.Model.MinMonths, 9945, 16, false);
                aaxj.EndWriteAttribute();
                aaxj.WriteLiteral(" style=\"width: 60px;\" /></label>\r\n                    <label style=\"font-size: 14px;\">Amount tolerance <input type=\"number\" name=\"TolerancePct\" min=\"1\" max=\"50\" step=\"1\"");
                aaxj.BeginWriteAttribute("value", " value=\"", 10131, "\"", 10158, 1);
                aaxj.WriteAttributeValue("", 10139, aaxj.Model.TolerancePct, 10139, 19, false);
                aaxj.EndWriteAttribute();
                aaxj.WriteLiteral(" style=\"width: 70px;\" />%</label>\r\n                    <button type=\"submit\" class=\"btn\">Update</button>\r\n                    <a href=\"?\" class=\"sim-cardmeta\" style=\"margin-left: 6px;\">reset</a>\r\n                ");
            }

            internal async Task WritePreviousLink()
            {
                // The arrow character is written as-is, so the page's output encoding must support
                // it.
                aaxj.WriteLiteral("← Previous");
            }

            internal async Task WriteNextLink()
            {
                aaxj.WriteLiteral("Next →");
            }
            #pragma warning restore 1998
        }
    }
}
#pragma warning restore 1591
