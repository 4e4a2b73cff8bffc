/*
 * Renders the form pieces of the import page: hidden inputs and submit buttons that carry
 * identifiers such as the staging id, batch id, import source and plan hashes back with a post.
 * Each helper writes markup straight to the page output in call order. Text goes through
 * WriteLiteral and Write, and attributes through a Begin, WriteAttributeValue, End sequence, so
 * reordering calls reorders the HTML. One helper asks how an amount column's sign should be read.
 * The others build the dismiss, rollback, remove-all, undo, remove-tagged and restart forms, and
 * the remove-all form requires one confirmation checkbox for each group of changed rows it shows.
 */
namespace ZenviVia.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewComponents;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.TagHelpers;

    internal sealed partial class Pages_Import : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// pv is dynamic, so StagingId, BatchId, ReturnTo and the other members are bound at run
        /// time, and a missing member fails while the page renders rather than at build. The method
        /// has no await, which is why warning 1998 is turned off around it; it finishes
        /// synchronously. signColumn is posted under the name amountColumn.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialSignQuestion(dynamic pv, string signColumn)
        {
            // The helper writes no form element of its own. Its hidden inputs and submit buttons
            // only post if the caller renders them inside one.
            WriteLiteral("\r\n                            <input type=\"hidden\" name=\"stagingId\"");
            // Each attribute is a Begin, WriteAttributeValue, End trio that must stay together and
            // in this order. The value passed is not marked literal, so it is HTML-encoded when
            // written.
            BeginWriteAttribute("value", " value=\"", 70073, "\"", 70094, 1);
            WriteAttributeValue("", 70081, pv.StagingId, 70081, 13, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n                            <input type=\"hidden\" name=\"batchId\"");
            BeginWriteAttribute("value", " value=\"", 70163, "\"", 70182, 1);
            WriteAttributeValue("", 70171, pv.BatchId, 70171, 11, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n                            <input type=\"hidden\" name=\"amountColumn\"");
            BeginWriteAttribute("value", " value=\"", 70256, "\"", 70275, 1);
            WriteAttributeValue("", 70264, signColumn, 70264, 11, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n                            <input type=\"hidden\" name=\"returnTo\"");
            BeginWriteAttribute("value", " value=\"", 70345, "\"", 70365, 1);
            WriteAttributeValue("", 70353, pv.ReturnTo, 70353, 12, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n                            <input type=\"hidden\" name=\"businessQuickStart\"");
            BeginWriteAttribute("value", " value=\"", 70445, "\"", 70496, 1);
            // Writes the lowercase text "true" or "false" explicitly. Writing the bool directly
            // would give "True" or "False".
            WriteAttributeValue("", 70453, pv.BusinessQuickStart ? "true" : "false", 70453, 43, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n");
            // packageId and packageHash are added only when UsesImportReviewPackage is true.
            // Otherwise the form posts without either field.
            if (pv.UsesImportReviewPackage)
            {
                WriteLiteral("                                <input type=\"hidden\" name=\"packageId\"");
                BeginWriteAttribute("value", " value=\"", 70664, "\"", 70697, 1);
                WriteAttributeValue("", 70672, pv.ImportReviewPackageId, 70672, 25, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n                                <input type=\"hidden\" name=\"packageHash\"");
                BeginWriteAttribute("value", " value=\"", 70774, "\"", 70809, 1);
                WriteAttributeValue("", 70782, pv.ImportReviewPackageHash, 70782, 27, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n");
            }
            // Both buttons share the name readAs, so only the clicked button's value is posted:
            // "Amount (outflow)" here or "Amount (signed)" below. data-sign-answer marks each
            // button as the positive or negative answer.
            WriteLiteral("                            <button type=\"submit\" class=\"btn btn--sm\" name=\"readAs\"");
            BeginWriteAttribute("value", " value=\"", 70929, "\"", 70964, 1);
            WriteAttributeValue("", 70937, "Amount (outflow)", 70937, 27, false);
            EndWriteAttribute();
            WriteLiteral(" data-sign-answer=\"positive\">");
            // The label depends on whether the current reading already matches this button's
            // value. If SignQuestionCurrentField is "Amount (outflow)", the button offers to keep
            // that reading. Any other value, including null, gives the wording that switches to
            // money out.
            Write(pv.SignQuestionCurrentField == "Amount (outflow)"
                ? "Purchases are positive numbers — keep this reading"
                : "Purchases are positive numbers — read them as money out");
            WriteLiteral("</button>\r\n                            <button type=\"submit\" class=\"btn btn--sm\" name=\"readAs\"");
            BeginWriteAttribute("value", " value=\"", 71329, "\"", 71363, 1);
            WriteAttributeValue("", 71337, "Amount (signed)", 71337, 26, false);
            EndWriteAttribute();
            WriteLiteral(" data-sign-answer=\"negative\">");
            // Mirrors the first button for "Amount (signed)". The alternate wording names the
            // column through SignQuestionColumnLabel, and Write encodes that text.
            Write(pv.SignQuestionCurrentField == "Amount (signed)"
                ? "Purchases are negative numbers — keep this reading"
                : $"Purchases are negative numbers — read {pv.SignQuestionColumnLabel} as signed");
            WriteLiteral("</button>\r\n                        ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Dismiss form for one captured PDF queue entry. It posts only fileName, so the receiving
        /// handler identifies the entry by file name alone. The tooltip tells the user the
        /// statement file itself is kept in the data folder.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialA9773ECB9930C59EA58340A273A8965E(global::ZenviVia.Services.CapturedPdfQueueItem p)
        {
            WriteLiteral("\r\n                                        <input type=\"hidden\" name=\"fileName\"");
            BeginWriteAttribute("value", " value=\"", 93442, "\"", 93461, 1);
WriteAttributeValue("", 93450, p.FileName, 93450, 11, false);

            EndWriteAttribute();
            WriteLiteral(@" />
                                        <button type=""submit"" class=""btn btn--ghost""
                                                style=""padding: 4px 10px; font-size: 12px; color: var(--ink-3);""
                                                title=""Hide this from the queue. The statement itself stays in your data folder."">
                                            Dismiss
                                        </button>
                                    ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Form for the narrower rollback, which removes only unchanged import records. It posts
        /// the import source together with the rollback preview's PlanHash.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialC8BE91E5FEAAE51BF037BB68907D755E(ZenviVia.Services.ImportReviewRemoveAllPreview removeAll, IReadOnlyList<ZenviVia.Services.ImportReviewChangedTransaction> labelChanges, IReadOnlyList<ZenviVia.Services.ImportReviewChangedTransaction> moneyChanges, ZenviVia.Services.ImportReviewRollbackPreview rollback, RecentImport r)
        {
            WriteLiteral("\r\n                                                            <input type=\"hidden\" name=\"importSource\"");
            BeginWriteAttribute("value", " value=\"", 115235, "\"", 115258, 1);
WriteAttributeValue("", 115243, r.ImportSource, 115243, 15, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                            <input type=\"hidden\" name=\"rollbackPlanHash\"");
            // The plan hash travels with the request next to importSource, tying the post to the
            // rollback preview that was rendered.
            BeginWriteAttribute("value", " value=\"", 115368, "\"", 115394, 1);
WriteAttributeValue("", 115376, rollback.PlanHash, 115376, 18, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                            <button type=\"submit\" class=\"btn btn--sm btn--danger\">Remove only unchanged import records</button>\r\n                                                        ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Remove-all form. It posts the import source and the remove-all PlanHash, then explains
        /// and lists what will go. Rows whose labels changed and rows whose amount or date changed
        /// each get their own fieldset, list and required checkbox. Records that stay are listed
        /// with their reasons, and the submit button shows the removable count.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialB8155E7690055F8C8A127BAC89AD7779(ZenviVia.Services.ImportReviewRemoveAllPreview removeAll, IReadOnlyList<ZenviVia.Services.ImportReviewChangedTransaction> labelChanges, IReadOnlyList<ZenviVia.Services.ImportReviewChangedTransaction> moneyChanges, ZenviVia.Services.ImportReviewRollbackPreview rollback, RecentImport r)
        {
            WriteLiteral("\r\n                                                                    <input type=\"hidden\" name=\"importSource\"");
            BeginWriteAttribute("value", " value=\"", 117239, "\"", 117262, 1);
WriteAttributeValue("", 117247, r.ImportSource, 117247, 15, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                                    <input type=\"hidden\" name=\"removeAllPlanHash\"");
            BeginWriteAttribute("value", " value=\"", 117381, "\"", 117408, 1);
WriteAttributeValue("", 117389, removeAll.PlanHash, 117389, 19, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                                    <p>For a file that was wrong as a whole, such as one imported into the wrong account. This removes the ");
                                                                    // N0 adds group separators using the current
                                                                    // culture, for example 1234 becomes "1,234" under
                                                                    // en-US. The suffix that follows is empty only for a
                                                                    // count of exactly 1, so 0 reads "0 unchanged rows".
                                                                    Write(removeAll.UnchangedTransactionCount.ToString("N0"));

            WriteLiteral(" unchanged row");
                                                                                                                              Write(removeAll.UnchangedTransactionCount == 1 ? "" : "s");

            WriteLiteral(" and every changed row listed here. <strong>The changes you made to these rows are removed with them.</strong></p>\r\n");
                                                                     // The label-change group is written only when the
                                                                     // list is non-empty. With no label changes there is
                                                                     // no fieldset and no required checkbox, so the form
                                                                     // can submit without confirmLabelChanges.
                                                                     if (labelChanges.Count > 0)
                                                                    {

            // The data attribute gets the raw integer, while the legend uses N0. For 1234 rows the
            // attribute holds "1234" and the legend shows "1,234".
            WriteLiteral("                                                                        <fieldset data-remove-all-group=\"labels\" data-remove-all-group-count=\"");
                                                                                                                       Write(labelChanges.Count);

            WriteLiteral("\">\r\n                                                                            <legend>");
                                                                               Write(labelChanges.Count.ToString("N0"));

            WriteLiteral(" row");
                                                                                                 Write(labelChanges.Count == 1 ? "" : "s");

            WriteLiteral(" where only labels changed: category, payee, notes or similar</legend>\r\n                                                                            <ul class=\"import-ledger__rollback-list\">\r\n");
                                                                                 // Sorting by DisplayName with StringComparer.Ordinal
                                                                                 // gives an order that does not depend on culture.
                                                                                 // Uppercase letters sort before lowercase, so "Zoo"
                                                                                 // comes before "apple". Rows with equal names keep
                                                                                 // their input order because OrderBy is stable.
                                                                                 foreach (var item in labelChanges.OrderBy(item => item.DisplayName, StringComparer.Ordinal))
                                                                                {

            WriteLiteral("                                                                                    <li><strong>");
                                                                                                           Write(item.DisplayName);

            WriteLiteral("</strong> — ");
                                                                                                                                         Write(item.ChangedFields);

            WriteLiteral(" changed</li>\r\n");
                                                                                }

            // The checkbox is required, so the browser blocks submission until it is ticked. When
            // ticked it posts the count of listed rows, for example "3", as confirmLabelChanges.
            WriteLiteral("                                                                            </ul>\r\n                                                                            <label><input type=\"checkbox\" name=\"confirmLabelChanges\"");
            BeginWriteAttribute("value", " value=\"", 119219, "\"", 119246, 1);
WriteAttributeValue("", 119227, labelChanges.Count, 119227, 19, false);

            EndWriteAttribute();
            WriteLiteral(" required /> ");
                                                                                                                                                                 // Singular wording applies only when exactly one row
                                                                                                                                                                 // has label changes. Otherwise the count is shown
                                                                                                                                                                 // with N0.
                                                                                                                                                                 Write(labelChanges.Count == 1
                                                                                ? "Remove this row and lose its label changes listed above"
                                                                                : $"Remove these {labelChanges.Count:N0} rows and lose the label changes listed above");

            WriteLiteral("</label>\r\n                                                                        </fieldset>\r\n");
                                                                    }

                                                                     // The money group follows the same rules as the
                                                                     // label group: it is written only when moneyChanges
                                                                     // is non-empty, and it has its own required checkbox
                                                                     // named confirmMoneyChanges.
                                                                     if (moneyChanges.Count > 0)
                                                                    {

            WriteLiteral("                                                                        <fieldset data-remove-all-group=\"money\" data-remove-all-group-count=\"");
                                                                                                                       Write(moneyChanges.Count);

            WriteLiteral("\">\r\n                                                                            <legend>");
                                                                               Write(moneyChanges.Count.ToString("N0"));

            WriteLiteral(" row");
                                                                                                Write(moneyChanges.Count == 1 ? "" : "s");

            WriteLiteral(" whose amount or date changed</legend>\r\n                                                                            <ul class=\"import-ledger__rollback-list\">\r\n");
                                                                                 // Same ordinal ordering by DisplayName as the label
                                                                                 // list, so both lists sort alike.
                                                                                 foreach (var item in moneyChanges.OrderBy(item => item.DisplayName, StringComparer.Ordinal))
                                                                                {

            WriteLiteral("                                                                                    <li><strong>");
                                                                                                           Write(item.DisplayName);

            WriteLiteral("</strong> — ");
                                                                                                                                         Write(item.ChangedFields);

            WriteLiteral(" changed</li>\r\n");
                                                                                }

            WriteLiteral("                                                                            </ul>\r\n                                                                            <label><input type=\"checkbox\" name=\"confirmMoneyChanges\"");
            // Posts the number of money-change rows shown, under confirmMoneyChanges, when the box
            // is ticked.
            BeginWriteAttribute("value", " value=\"", 120965, "\"", 120992, 1);
WriteAttributeValue("", 120973, moneyChanges.Count, 120973, 19, false);

            EndWriteAttribute();
            WriteLiteral(" required /> ");
                                                                                                                                                                 Write(moneyChanges.Count == 1
                                                                                ? "Remove this row and lose its corrected amount or date"
                                                                                : $"Remove these {moneyChanges.Count:N0} rows and lose their corrected amount or date");

            WriteLiteral("</label>\r\n                                                                        </fieldset>\r\n");
                                                                    }

                                                                     // Kept records are listed in the order given,
                                                                     // without sorting. Each shows its Reason. Nothing
                                                                     // about them is posted with the form.
                                                                     if (removeAll.KeptRecords.Count > 0)
                                                                    {

            WriteLiteral("                                                                        <p><strong>These stay</strong>, for the reason given on each:</p>\r\n                                                                        <ul class=\"import-ledger__rollback-list\">\r\n");
                                                                         foreach (var item in removeAll.KeptRecords)
                                                                        {

            WriteLiteral("                                                                                <li><strong>");
                                                                                       Write(item.DisplayName);

            WriteLiteral("</strong> — ");
                                                                                                            Write(item.Reason);

            WriteLiteral("</li>\r\n");
                                                                        }

            WriteLiteral("                                                                        </ul>\r\n");
                                                                    }

            WriteLiteral("                                                                    <button type=\"submit\" class=\"btn btn--sm btn--danger\">Remove all ");
                                                                                                                                                       // The button count comes from
                                                                                                                                                       // RemovableTransactionCount, not from the unchanged
                                                                                                                                                       // count or the group counts. The wording always says
                                                                                                                                                       // "rows", even for 1.
                                                                                                                                                       Write(removeAll.RemovableTransactionCount.ToString("N0"));

            WriteLiteral(" rows</button>\r\n                                                                ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Undo form for a reviewed import. importSource is the only value it posts.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialADB20598F79FE7D70E7BFA929D301216(RecentImport r)
        {
            WriteLiteral("\r\n                                                            <input type=\"hidden\" name=\"importSource\"");
            BeginWriteAttribute("value", " value=\"", 124285, "\"", 124308, 1);
WriteAttributeValue("", 124293, r.ImportSource, 124293, 15, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                            <button type=\"submit\" class=\"btn btn--sm btn--danger\">Undo reviewed import</button>\r\n                                                        ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Remove-tagged form. Like the undo form, it posts only importSource.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialA3BFE6F3DD776218B241859C8DF98DA6(RecentImport r)
        {
            WriteLiteral("\r\n                                                        <input type=\"hidden\" name=\"importSource\"");
            BeginWriteAttribute("value", " value=\"", 125684, "\"", 125707, 1);
WriteAttributeValue("", 125692, r.ImportSource, 125692, 15, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                        <button type=\"submit\" class=\"btn btn--sm btn--danger\">Remove tagged transactions</button>\r\n                                                    ");
        }
        #pragma warning restore 1998
        #pragma warning disable 1998
        /// <summary>
        /// Restart form. It posts the import source, the value of
        /// ScopedRollbackIntentUnreadableHash under the name intentStoredHash, and a required
        /// acknowledgement checkbox.
        /// </summary>
        private async global::System.Threading.Tasks.Task __RenderPartialAC65B7480590C88FE3DD6EA12F48ED18(RecentImport r)
        {
            WriteLiteral("\r\n                                                <input type=\"hidden\" name=\"importSource\"");
            BeginWriteAttribute("value", " value=\"", 112443, "\"", 112466, 1);
WriteAttributeValue("", 112451, r.ImportSource, 112451, 15, false);

            EndWriteAttribute();
            WriteLiteral(" />\r\n                                                <input type=\"hidden\" name=\"intentStoredHash\"");
            BeginWriteAttribute("value", " value=\"", 112564, "\"", 112609, 1);
// The hash is sent under a different field name than its property. Code reading the post must use
// intentStoredHash.
WriteAttributeValue("", 112572, r.ScopedRollbackIntentUnreadableHash, 112572, 37, false);

            EndWriteAttribute();
            // acknowledgeRestart posts "true" only when ticked. The required attribute stops the
            // browser from submitting while it is unticked, and an unticked box sends no field at
            // all.
            WriteLiteral(@" />
                                                <label><input type=""checkbox"" name=""acknowledgeRestart"" value=""true"" required /> I understand restarting sets the damaged plan aside and that I review this import's records again before anything is removed.</label>
                                                <button type=""submit"" class=""btn btn--sm"">Restart this removal</button>
                                            ");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
