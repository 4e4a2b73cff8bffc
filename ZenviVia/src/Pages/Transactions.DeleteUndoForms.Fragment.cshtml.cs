/*
 * Renders part of a transactions page: the inner controls of a delete form, plus small helpers
 * that write an icon, a resolved category display name, category names and account names. The
 * delete fragment writes fixed literal markup in a set order, interleaved with attribute values
 * taken from the page model. Each value is bracketed by BeginWriteAttribute and EndWriteAttribute,
 * and that pairing must stay intact or the next literal lands inside the quotes. Hidden fields
 * replay the page's current filter, sort and paging state so it travels with the delete post.
 * Every method is async but never awaits, so each writes synchronously into the page output.
 */
#pragma warning disable 1591

namespace ZenviVia.Pages
{
    #line hidden
    using System;
    using global::System.Linq;
    using System.Buffers;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "D:\ZenviVia\Pages\Transactions.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "D:\ZenviVia\Pages\Transactions.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "D:\ZenviVia\Pages\Transactions.cshtml"
using ZenviVia.Services;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Transactions.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Pages_Transactions : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the body of the delete form: an empty transaction-id field, hidden copies of the
        /// review and filter values, an optional unreadable-invoice notice, an empty claim-warning
        /// slot, the confirmation checkbox and the submit button. It writes no form tag itself, so
        /// it must sit inside an enclosing form for these fields to be submitted together.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderDeleteAndUndoFormsAsync()
        {
            // The transaction-id input gets no value attribute but does get an id, so the row to
            // delete is identified only if its value is set through that id before submit. The
            // three Review fields that follow carry the review values along with the delete.
            WriteLiteral("\r\n                        <input type=\"hidden\" name=\"DeleteTransactionId\" id=\"deleteTransactionId\" />\r\n                        <input type=\"hidden\" name=\"ReviewPayee\"");
            // Opens the value attribute; everything written before the matching EndWriteAttribute
            // becomes the quoted attribute value.
            BeginWriteAttribute("value", " value=\"", 56062, "\"", 56088, 1);
#nullable restore
#line 361 "D:\ZenviVia\Pages\Transactions.cshtml"
// The false flag marks the model value as non-literal, so it is HTML-encoded before output and a
// quote or angle bracket in the payee cannot break out of the attribute.
WriteAttributeValue("", 56070, Model.ReviewPayee, 56070, 18, false);

#line default
#line hidden
#nullable disable
            // Closes the quote opened above. With a single value part, Razor drops the whole value
            // attribute when that value is null, and the browser then submits the hidden field as
            // an empty string.
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"ReviewDescription\"");
            BeginWriteAttribute("value", " value=\"", 56163, "\"", 56195, 1);
#nullable restore
#line 362 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56171, Model.ReviewDescription, 56171, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"ReviewAccount\"");
            BeginWriteAttribute("value", " value=\"", 56266, "\"", 56294, 1);
#nullable restore
#line 363 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56274, Model.ReviewAccount, 56274, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // From Q onward, the fields restate the list's search, category, account, amount,
            // date, flow, sort, visibility, usage and page settings, so the handler receiving the
            // delete gets the same view state the user was looking at.
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Q\"");
            BeginWriteAttribute("value", " value=\"", 56353, "\"", 56369, 1);
#nullable restore
#line 364 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56361, Model.Q, 56361, 8, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Category\"");
            BeginWriteAttribute("value", " value=\"", 56435, "\"", 56458, 1);
#nullable restore
#line 365 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56443, Model.Category, 56443, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"CategoryMatch\"");
            BeginWriteAttribute("value", " value=\"", 56529, "\"", 56557, 1);
#nullable restore
#line 366 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56537, Model.CategoryMatch, 56537, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Account\"");
            BeginWriteAttribute("value", " value=\"", 56622, "\"", 56644, 1);
#nullable restore
#line 367 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56630, Model.Account, 56630, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // AccountIds is written on the same output line as Account, without the newline and
            // indentation the other inputs get; only whitespace in the markup differs.
            WriteLiteral(" /><input type=\"hidden\" name=\"AccountIds\"");
            BeginWriteAttribute("value", " value=\"", 56686, "\"", 56711, 1);
#nullable restore
#line 368 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56694, Model.AccountIds, 56694, 17, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"MinAbs\"");
            BeginWriteAttribute("value", " value=\"", 56775, "\"", 56796, 1);
#nullable restore
#line 369 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 56783, Model.MinAbs, 56783, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Since\"");
            BeginWriteAttribute("value", " value=\"", 56859, "\"", 56903, 1);
#nullable restore
#line 370 "D:\ZenviVia\Pages\Transactions.cshtml"
// Since is read null-conditionally: a missing date yields null and the value attribute is dropped.
// A set date is written as four-digit year, two-digit month and two-digit day joined by hyphens,
// the same shape an HTML date input uses.
WriteAttributeValue("", 56867, Model.Since?.ToString("yyyy-MM-dd"), 56867, 36, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Until\"");
            BeginWriteAttribute("value", " value=\"", 56966, "\"", 57010, 1);
#nullable restore
#line 371 "D:\ZenviVia\Pages\Transactions.cshtml"
// Until follows the same rule as Since, so both bounds of the date range round-trip in matching
// form.
WriteAttributeValue("", 56974, Model.Until?.ToString("yyyy-MM-dd"), 56974, 36, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Flow\"");
            BeginWriteAttribute("value", " value=\"", 57072, "\"", 57091, 1);
#nullable restore
#line 372 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 57080, Model.Flow, 57080, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Sort\"");
            BeginWriteAttribute("value", " value=\"", 57153, "\"", 57172, 1);
#nullable restore
#line 373 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 57161, Model.Sort, 57161, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"IncludeExcluded\"");
            BeginWriteAttribute("value", " value=\"", 57245, "\"", 57275, 1);
#nullable restore
#line 374 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 57253, Model.IncludeExcluded, 57253, 22, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"ExcludeTransfers\"");
            BeginWriteAttribute("value", " value=\"", 57349, "\"", 57380, 1);
#nullable restore
#line 375 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 57357, Model.ExcludeTransfers, 57357, 23, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"Usage\"");
            BeginWriteAttribute("value", " value=\"", 57443, "\"", 57463, 1);
#nullable restore
#line 376 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 57451, Model.Usage, 57451, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // PageNum is written last so the posted form also keeps the user's position in the
            // paged list.
            WriteLiteral(" />\r\n                        <input type=\"hidden\" name=\"PageNum\"");
            BeginWriteAttribute("value", " value=\"", 57528, "\"", 57550, 1);
#nullable restore
#line 377 "D:\ZenviVia\Pages\Transactions.cshtml"
WriteAttributeValue("", 57536, Model.PageNum, 57536, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
#nullable restore
#line 378 "D:\ZenviVia\Pages\Transactions.cshtml"
                        // The notice is emitted only when the model flags that invoice matching
                        // could not be checked; otherwise nothing is written between the hidden
                        // fields and the warning slot.
                        if (Model.InvoiceClaimsUnreadable)
                        {
                            
#line default
#line hidden
#nullable disable
            WriteLiteral("                            <p class=\"panel__hint tx-invoice-claim-warning\" data-invoice-claim-unreadable style=\"margin:0;\">⚠ ");
#nullable restore
#line 380 "D:\ZenviVia\Pages\Transactions.cshtml"
                                                                                                                                                                                 // Write, unlike WriteLiteral, HTML-encodes its
                                                                                                                                                                                 // string, so this sentence is escaped before it
                                                                                                                                                                                 // reaches the page.
                                                                                                                                                                                 Write("BrimeMex could not read your invoices to check which deposits are matched to them.");

#line default
#line hidden
#nullable disable
            // This literal closes the paragraph opened two writes earlier, so the three writes
            // must stay in this order to produce one well-formed element.
            WriteLiteral(" If an invoice is matched to this deposit, deleting it takes that income off Schedule C.</p>\r\n");
#nullable restore
#line 381 "D:\ZenviVia\Pages\Transactions.cshtml"
                        }

#line default
#line hidden
#nullable disable
            // The claim-warning paragraph is always written empty and hidden with display:none,
            // and its id and data attribute let it be found and filled. The checkbox is required,
            // so the browser blocks submit until it is ticked, and ConfirmDelete=true is posted
            // only when it is checked.
            WriteLiteral("                        <p class=\"panel__hint tx-invoice-claim-warning\" id=\"deleteTransactionInvoiceClaim\" data-invoice-claim-warning style=\"display:none;margin:0;\"></p>\r\n                        <label><input type=\"checkbox\" name=\"ConfirmDelete\" value=\"true\" required /> I understand this removes the row from active reports. Undo restores it and its splits.</label>\r\n                        <button type=\"submit\" class=\"btn btn--danger\">Delete transaction</button>\r\n                    ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Writes the receipt icon at size 15 through the page's Html helper, passing null as the
        /// last argument.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderIconAsync()
        {
#nullable restore
#line 225 "D:\ZenviVia\Pages\Transactions.cshtml"
                                                                                                                                Write(IconHtmlHelper.Icon(Html, "receipt", 15, null));

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Resolves the raw category string through the model's data mapping and writes the mapped
        /// DisplayName, HTML-encoded by Write, instead of the stored string.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderCategoryNameAsync(string c)
        {
#nullable restore
#line 161 "D:\ZenviVia\Pages\Transactions.cshtml"
                                                                    Write(Model.Data.ResolveMapping(c).DisplayName);

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Writes a category's Name, HTML-encoded, with no mapping lookup, unlike the string-based
        /// helper above.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderCategoryRowNameAsync(ZenviVia.Services.Category c)
        {
#nullable restore
#line 614 "D:\ZenviVia\Pages\Transactions.cshtml"
                                              Write(c.Name);

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Writes the given account's AccountName, HTML-encoded by Write.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderBulkAccountNameAsync(ZenviVia.Services.Account accountRow)
        {
#nullable restore
#line 628 "D:\ZenviVia\Pages\Transactions.cshtml"
                                                        Write(accountRow.AccountName);

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Writes the given category's Name, HTML-encoded; it does the same work as the
        /// category-row helper above and differs only in its parameter name.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderBulkCategoryNameAsync(ZenviVia.Services.Category categoryRow)
        {
#nullable restore
#line 645 "D:\ZenviVia\Pages\Transactions.cshtml"
                                              Write(categoryRow.Name);

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        #pragma warning restore 219
    }
}
#pragma warning restore 1591
