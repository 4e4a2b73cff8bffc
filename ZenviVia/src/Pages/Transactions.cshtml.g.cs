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
    using ZenviVia.Services;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Transactions.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Pages_Transactions : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
#pragma warning disable 1998
        private async global::System.Threading.Tasks.Task WriteUndoFormContentAsync(bool ownUndo, Transaction carriedUndo)
        {
                WriteLiteral("\r\n                <input type=\"hidden\" name=\"UndoMutationId\"");
                BeginWriteAttribute("value", " value=\"", 24545, "\"", 24612, 1);
WriteAttributeValue("", 24553, ownUndo ? Model.LastMutationId : carriedUndo.MutationId, 24553, 59, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"ReviewPayee\"");
                BeginWriteAttribute("value", " value=\"", 24673, "\"", 24699, 1);
WriteAttributeValue("", 24681, Model.ReviewPayee, 24681, 18, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"ReviewDescription\"");
                BeginWriteAttribute("value", " value=\"", 24766, "\"", 24798, 1);
WriteAttributeValue("", 24774, Model.ReviewDescription, 24774, 24, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"ReviewAccount\"");
                BeginWriteAttribute("value", " value=\"", 24861, "\"", 24889, 1);
WriteAttributeValue("", 24869, Model.ReviewAccount, 24869, 20, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Q\"");
                BeginWriteAttribute("value", " value=\"", 24940, "\"", 24956, 1);
WriteAttributeValue("", 24948, Model.Q, 24948, 8, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Category\"");
                BeginWriteAttribute("value", " value=\"", 25014, "\"", 25037, 1);
WriteAttributeValue("", 25022, Model.Category, 25022, 15, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"CategoryMatch\"");
                BeginWriteAttribute("value", " value=\"", 25100, "\"", 25128, 1);
WriteAttributeValue("", 25108, Model.CategoryMatch, 25108, 20, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Account\"");
                BeginWriteAttribute("value", " value=\"", 25185, "\"", 25207, 1);
WriteAttributeValue("", 25193, Model.Account, 25193, 14, false);
                EndWriteAttribute();
                WriteLiteral(" /><input type=\"hidden\" name=\"AccountIds\"");
                BeginWriteAttribute("value", " value=\"", 25249, "\"", 25274, 1);
WriteAttributeValue("", 25257, Model.AccountIds, 25257, 17, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"MinAbs\"");
                BeginWriteAttribute("value", " value=\"", 25330, "\"", 25351, 1);
WriteAttributeValue("", 25338, Model.MinAbs, 25338, 13, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Since\"");
                BeginWriteAttribute("value", " value=\"", 25406, "\"", 25450, 1);
WriteAttributeValue("", 25414, Model.Since?.ToString("yyyy-MM-dd"), 25414, 36, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Until\"");
                BeginWriteAttribute("value", " value=\"", 25505, "\"", 25549, 1);
WriteAttributeValue("", 25513, Model.Until?.ToString("yyyy-MM-dd"), 25513, 36, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Flow\"");
                BeginWriteAttribute("value", " value=\"", 25603, "\"", 25622, 1);
WriteAttributeValue("", 25611, Model.Flow, 25611, 11, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Sort\"");
                BeginWriteAttribute("value", " value=\"", 25676, "\"", 25695, 1);
WriteAttributeValue("", 25684, Model.Sort, 25684, 11, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"IncludeExcluded\"");
                BeginWriteAttribute("value", " value=\"", 25760, "\"", 25790, 1);
WriteAttributeValue("", 25768, Model.IncludeExcluded, 25768, 22, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"ExcludeTransfers\"");
                BeginWriteAttribute("value", " value=\"", 25856, "\"", 25887, 1);
WriteAttributeValue("", 25864, Model.ExcludeTransfers, 25864, 23, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"Usage\"");
                BeginWriteAttribute("value", " value=\"", 25942, "\"", 25962, 1);
WriteAttributeValue("", 25950, Model.Usage, 25950, 12, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                <input type=\"hidden\" name=\"PageNum\"");
                BeginWriteAttribute("value", " value=\"", 26019, "\"", 26041, 1);
WriteAttributeValue("", 26027, Model.PageNum, 26027, 14, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n");
if (ownUndo)
                {
                WriteLiteral("                    <span>The prior row state is still available locally.</span>\r\n                    <button type=\"submit\" class=\"btn btn--sm\">Undo last change</button>\r\n");
                }
                else
                {
                WriteLiteral("                    <span>You excluded ");
Write(carriedUndo.Payee);
                WriteLiteral(" from budgets and reports on Transaction health. Each row\'s prior state is still available locally.</span>\r\n                    <button type=\"submit\" class=\"btn btn--sm\">Undo that exclusion</button>\r\n");
                }
            WriteLiteral("            ");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
