/*
 * Writes the HTML for a business settings page's tax and receipt sections: a tax-rate input, a tax
 * payment schedule select, filing-status and tab labels, a remove-estimate button and the receipts
 * folder and exempt-category form. Each helper streams markup straight into the page output and
 * reads its current values from Model. The two schedule options go through the shared tag-helper
 * execution context and scope manager, so each Begin must be paired with its End before the next
 * option starts. Every Save or Remove button is type submit, so it posts whatever form encloses
 * the fragment.
 */
#pragma warning disable 1591

namespace ZenviVia.Pages
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Globalization;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;

    internal sealed partial class Pages_Business : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
            /// <summary>
            /// Renders the tax-rate percentage field. The browser enforces the 0 to 60 range and
            /// the required attribute. The hint text explains the 27% default.
            /// </summary>
            async Task WriteTaxRateFields() {
                WriteLiteral("\r\n                <label style=\"display:flex;flex-direction:column;gap:4px;\">\r\n                    <span style=\"font-size:14px;color:var(--ink-2);font-weight:600;\">Tax rate (%)</span>\r\n                    <input type=\"number\" step=\"any\" min=\"0\" max=\"60\" name=\"taxRatePct\"");
                BeginWriteAttribute("value", " value=\"", 197586, "\"", 197679, 1);
// The rate is formatted with "0.##" under the invariant culture, so 27 renders as "27" and 27.5 as
// "27.5". The decimal separator stays a dot whatever the server culture is, which is the form a
// number input accepts.
WriteAttributeValue("", 197594, Model.TaxRatePct.ToString("0.##", CultureInfo.InvariantCulture), 197594, 85, false);
                EndWriteAttribute();
                WriteLiteral(" style=\"width:120px;\" required />\r\n                </label>\r\n                <button type=\"submit\" class=\"btn btn--primary\" style=\"font-size:14px;\">Save</button>\r\n                <p class=\"panel__hint\" style=\"margin:0;max-width:48ch;\">\r\n                    Default 27% is a blunt rule-of-thumb that bundles federal income tax, self-employment tax (~14% of profit after the half-SE deduction), and a little for state into one blended rate. It\'s a set-aside guide, not a real calculation — use your tax preparer\'s actual blended rate when you have it.\r\n                </p>\r\n            ");
            }

            /// <summary>
            /// Renders the tax payment schedule select with two options, quarterly estimates or
            /// once a year. Which one is preselected comes from the single boolean
            /// Model.PaysQuarterlyEstimates.
            /// </summary>
            async Task WriteTaxCadenceFields() {
                WriteLiteral("\r\n                <label style=\"display:flex;flex-direction:column;gap:4px;\">\r\n                    <span style=\"font-size:14px;color:var(--ink-2);font-weight:600;\">Tax payment schedule</span>\r\n                    <select name=\"cadence\" style=\"padding:8px 10px;border:1px solid var(--line);border-radius:8px;font-size:14px;\">\r\n                        ");
                // Opens a tag-helper scope for the first option. The lambda supplies the option's
                // visible text. The scope is closed by the End call below, which restores the
                // previous context.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f965bb1f0d33d7b986a7b0449e3a2a47444555212892522e5ceaaac943045653671234", async() => {
                    WriteLiteral("Quarterly estimated payments");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
// The preset attribute's value is given to the OptionTagHelper and is also added as a rendered
// attribute, so the posted cadence value matches it.
__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_101.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_101);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
// A null value leaves the selected attribute out, so this option is selected only when
// PaysQuarterlyEstimates is true.
AddHtmlAttributeValue("", 198804, Model.PaysQuarterlyEstimates ? "selected" : null, 198804, 51, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // The lambda's text is used only when the tag helper has not already replaced the
                // content. Without this step the option would render with no label.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n                        ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "f965bb1f0d33d7b986a7b0449e3a2a47444555212892522e5ceaaac943045653673092", async() => {
                    WriteLiteral("Once a year with my personal return");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_102.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_102);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
// This is the negation of the first option's condition, so exactly one of the two options carries
// selected for any model value.
AddHtmlAttributeValue("", 198953, !Model.PaysQuarterlyEstimates ? "selected" : null, 198953, 52, false);
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n                    </select>\r\n                </label>\r\n                <button type=\"submit\" class=\"btn btn--ghost\" style=\"font-size:14px;\">Save</button>\r\n                <p class=\"panel__hint\" style=\"margin:0;max-width:48ch;\">\r\n                    File once a year? We&rsquo;ll skip the quarterly deadline reminders and just show your year-end picture.\r\n                </p>\r\n            ");
            }

            /// <summary>
            /// Label text for the single filing status.
            /// </summary>
            async Task WriteSingleFilingLabel() {
                WriteLiteral("Single");
            }

            /// <summary>
            /// Label text for the joint filing status.
            /// </summary>
            async Task WriteJointFilingLabel() {
                WriteLiteral("Married filing jointly");
            }

            /// <summary>
            /// Submit button whose effect depends on the enclosing form and the fields it posts.
            /// </summary>
            async Task WriteRemoveEstimateButton() {
                WriteLiteral("\r\n                            <button type=\"submit\" class=\"btn btn--ghost\" style=\"font-size:13px;\">Remove this estimate</button>\r\n                        ");
            }

            /// <summary>
            /// Renders the receipts folder input, the optional exempt-category checkboxes and a
            /// Save button. As the label says, a blank folder turns the receipt check off.
            /// </summary>
            async Task WriteReceiptSettingsFields() {
                WriteLiteral("\r\n                <label style=\"display:flex;flex-direction:column;gap:4px;\">\r\n                    <span style=\"font-size:14px;color:var(--ink-2);font-weight:600;\">Receipts folder <span style=\"font-weight:400;color:var(--ink-3);\">— blank turns the check off</span></span>\r\n                    <input type=\"text\" name=\"receiptsFolder\" maxlength=\"500\"");
                BeginWriteAttribute("value", " value=\"", 237942, "\"", 237978, 1);
// The folder setting goes through the attribute writer, so it is HTML-encoded. A single null value
// drops the value attribute entirely, leaving the box empty.
WriteAttributeValue("", 237950, Model.ReceiptsFolderSetting, 237950, 28, false);
                EndWriteAttribute();
                WriteLiteral(" placeholder=\"e.g. C:\\Users\\you\\Documents\\Receipts\" />\r\n                </label>\r\n");
                // With no exempt choices, a hint paragraph is shown instead of the fieldset. The
                // Save button below is written in both cases.
                if (Model.ReceiptExemptChoices.Count > 0)
                {
                WriteLiteral("                    <fieldset style=\"border:none;padding:0;margin:0;\">\r\n                        <legend style=\"font-size:14px;color:var(--ink-2);font-weight:600;padding:0;margin-bottom:4px;\">No receipt expected</legend>\r\n                        <p class=\"panel__hint\" style=\"margin:0 0 8px;max-width:60ch;\">Categories that don&rsquo;t come with paper — bank fees, mileage, that kind of thing. They stay visible in the check as their own line, never counted as missing.</p>\r\n                        <div style=\"display:flex;flex-wrap:wrap;gap:10px 18px;\">\r\n");
                        // Each choice becomes one checkbox, and every box shares the name
                        // exemptCategoryIds. Checking two categories posts two values under that
                        // name, and unchecked boxes post nothing. For example, if categories 4 and
                        // 9 are checked, the post carries exemptCategoryIds=4 and
                        // exemptCategoryIds=9.
                        foreach (var exemptChoice in Model.ReceiptExemptChoices)
                        {
                WriteLiteral("                                <label style=\"display:flex;align-items:center;gap:6px;font-size:14px;\">\r\n                                    <input type=\"checkbox\" name=\"exemptCategoryIds\"");
                BeginWriteAttribute("value", " value=\"", 238996, "\"", 239022, 1);
WriteAttributeValue("", 239004, exemptChoice.CategoryId, 239004, 18, false);
                EndWriteAttribute();
                BeginWriteAttribute("checked", " checked=\"", 239023, "\"", 239070, 1);
// The checked attribute is written only when IsExempt is true, because a null value omits it. This
// makes the current exemptions appear already ticked.
WriteAttributeValue("", 239033, exemptChoice.IsExempt ? "checked" : null, 239033, 37, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                                    ");
                              // Write HTML-encodes the category name before inserting it as the
                              // checkbox's visible label.
                              Write(exemptChoice.Name);
                WriteLiteral("\r\n                                </label>\r\n");
                        }
                WriteLiteral("                        </div>\r\n                    </fieldset>\r\n");
                }
                else
                {
                WriteLiteral("                    <p class=\"panel__hint\" style=\"margin:0;max-width:60ch;\">Once business expenses exist for the year, their categories appear here so you can mark any as &ldquo;no receipt expected.&rdquo;</p>\r\n");
                }
                WriteLiteral("                <div><button type=\"submit\" class=\"btn btn--primary\" style=\"font-size:14px;\">Save receipt settings</button></div>\r\n            ");
            }

            /// <summary>
            /// Tab label text for the accounts view.
            /// </summary>
            async Task WriteAccountsTabLabel() {
                WriteLiteral("Accounts");
            }

            /// <summary>
            /// Tab label text for the monthly close view.
            /// </summary>
            async Task WriteMonthlyCloseTabLabel() {
                WriteLiteral("Monthly Close");
            }

            /// <summary>
            /// Tab label text for the tax-ready view.
            /// </summary>
            async Task WriteTaxReadyTabLabel() {
                WriteLiteral("Tax Ready");
            }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
