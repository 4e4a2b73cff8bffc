/*
 * Renders small HTML pieces of the import page: review and dismiss buttons, account picker labels,
 * a resumable-batch card, and forms that remove imports, retire or set aside receipts, and finish
 * an interrupted import. Each nested scope class holds the values for one piece in public fields,
 * which the caller must fill before calling its render method. Most scopes reach the shared writer
 * through their own outer field. Others reach it through a linked scope: picker, recoveryScope or
 * fileAccountScope.picker. A few scopes only hold a predicate that compares ids or names and write
 * nothing.
 */
namespace ZenviVia.Pages
{
    using System;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;

    internal sealed partial class Pages_Import : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private sealed partial class PendingReviewScope
        {
            /// <summary>
            /// Writes the inside of a review form: a hidden id set to review.Id, then a submit
            /// button. It writes no form tag, so the surrounding markup must supply one.
            /// </summary>
            internal async Task RenderReviewFormAsync()
            {
                xhp.outer.xdw.WriteLiteral("\r\n                                <input type=\"hidden\" name=\"id\"");
                // The Begin, value and End calls form one attribute; the value written between
                // them becomes the id posted with the form.
                xhp.outer.xdw.BeginWriteAttribute("value", " value=\"", 153989, "\"", 154007, 1);
                xhp.outer.xdw.WriteAttributeValue("", 153997, review.Id, 153997, 10, false);
                xhp.outer.xdw.EndWriteAttribute();
                xhp.outer.xdw.WriteLiteral(" />\r\n                                <button type=\"submit\" class=\"btn btn--sm btn--primary\">Review</button>\r\n                            ");
            }
        }

        /// <summary>
        /// Holds one detected download and a link to a RecoveryScope, which it uses only to reach
        /// that scope's writer; both render methods post d.Id as the id field.
        /// </summary>
        private sealed class DetectedDownloadScope
        {
            /// <summary>
            /// Must be assigned before either render method runs, since d.Id is read without a null
            /// check.
            /// </summary>
            public ZenviVia.Services.DetectedDownload? d;
            public RecoveryScope recoveryScope;
            public DetectedDownloadScope()
            {
            }

            internal async Task RenderReviewFormAsync()
            {
                recoveryScope.outer.xdw.WriteLiteral("\r\n                                <input type=\"hidden\" name=\"id\"");
                recoveryScope.outer.xdw.BeginWriteAttribute("value", " value=\"", 155922, "\"", 155935, 1);
                recoveryScope.outer.xdw.WriteAttributeValue("", 155930, d.Id, 155930, 5, false);
                recoveryScope.outer.xdw.EndWriteAttribute();
                recoveryScope.outer.xdw.WriteLiteral(" />\r\n                                <button type=\"submit\" class=\"btn btn--sm btn--primary\">Review</button>\r\n                            ");
            }

            /// <summary>
            /// Posts the same id as the review form but with a plain Dismiss button and shallower
            /// indentation.
            /// </summary>
            internal async Task RenderDismissFormAsync()
            {
                recoveryScope.outer.xdw.WriteLiteral("\r\n                            <input type=\"hidden\" name=\"id\"");
                recoveryScope.outer.xdw.BeginWriteAttribute("value", " value=\"", 156472, "\"", 156485, 1);
                recoveryScope.outer.xdw.WriteAttributeValue("", 156480, d.Id, 156480, 5, false);
                recoveryScope.outer.xdw.EndWriteAttribute();
                recoveryScope.outer.xdw.WriteLiteral(" />\r\n                            <button type=\"submit\" class=\"btn btn--sm\">Dismiss</button>\r\n                        ");
            }
        }

        /// <summary>
        /// Shared picker state: option scopes read its outer writer through their picker field, and
        /// its id and flag decide selection and placeholder text.
        /// </summary>
        private sealed class AccountPickerScope
        {
            public int batchAccountId;
            public bool routesEveryRow;
            public blh outer;
            /// <summary>
            /// Matches on id alone; if batchAccountId is never set it stays 0 and matches only an
            /// account whose AccountId is 0.
            /// </summary>
            internal bool IsBatchAccount(
                            ZenviVia.Services.Account a
            ) => a.AccountId == batchAccountId;

            /// <summary>
            /// When routesEveryRow is true every row already has an account, so the placeholder
            /// reads "— none needed —" instead of asking for a pick.
            /// </summary>
            internal async Task RenderPlaceholderAsync()
            {
                outer.xdw.Write(routesEveryRow ? "— none needed —" : "— pick an account —");
            }
        }

        /// <summary>
        /// Writes ft through the picker's writer, so picker must be linked first.
        /// </summary>
        private sealed class FileTextScope
        {
            public string ft = null;
            public AccountPickerScope picker;

            internal async Task RenderTextAsync()
            {
                picker.outer.xdw.Write(
                          ft
                );
            }
        }

        /// <summary>
        /// Fills one resume card from pending, which must be assigned before rendering.
        /// </summary>
        private sealed class PendingBatchScope
        {
            public ResumableImportBatch pending = null;
            public blh outer;
            internal async Task RenderCardAsync()
            {
                outer.xdw.WriteLiteral("\r\n                        <span class=\"import-center-card__title\">");
                                                           outer.xdw.Write(pending.Label);
                outer.xdw.WriteLiteral("</span>\r\n                        <strong>");
                           outer.xdw.Write(pending.ReadyCount);
                outer.xdw.WriteLiteral(" ready</strong>\r\n                        <span class=\"import-center-card__detail\">\r\n                            Saved ");
                             // Uploaded time is shown in the local time of the machine running
                             // this code, as short month, unpadded day, four-digit year and a
                             // 12-hour time with AM/PM.
                             outer.xdw.Write(pending.UploadedAtUtc.ToLocalTime().ToString("MMM d, yyyy h:mm tt"));
                outer.xdw.WriteLiteral("\r\n");
                             // The failure note appears only for a positive count; FailedCount 3
                             // adds " · 3 need attention", while 0 adds nothing.
                             if (pending.FailedCount > 0)
                            {
                outer.xdw.WriteLiteral(" · ");
                                                          outer.xdw.Write(pending.FailedCount);
                outer.xdw.WriteLiteral(" need attention");
                                                                                                      }
                             // A null, empty or whitespace-only site name omits the Private
                             // Refresh part altogether.
                             if (!string.IsNullOrWhiteSpace(pending.PrivateRefreshSiteName))
                            {
                outer.xdw.WriteLiteral(" · Private Refresh · ");
                                                                              outer.xdw.Write(pending.PrivateRefreshSiteName);
                                                                                                                  }
                outer.xdw.WriteLiteral("                        </span>\r\n                        <span class=\"import-center-card__action\">Resume review &rarr;</span>\r\n                    ");
            }
        }

        /// <summary>
        /// Writes one account option label through the picker's writer.
        /// </summary>
        private sealed class AccountOptionScope
        {
            public ZenviVia.Services.Account? a;
            public AccountPickerScope picker;

            internal async Task RenderAccountLabelAsync()
            {
                // The label is the name, a space, then "··" and the last four digits; Last4 "1234"
                // gives "Name ··1234", and a null or empty Last4 leaves only "Name " with a
                // trailing space.
                picker.outer.xdw.Write(
                                                                                            a.AccountName
                );
                picker.outer.xdw.WriteLiteral(" ");
                picker.outer.xdw.Write(
                                                                                                                                            (string.IsNullOrEmpty(a.Last4) ? "" : "··" + a.Last4)
                );
            }
        }

        /// <summary>
        /// Holds the account name read from the file and links to the picker for its writer.
        /// </summary>
        private sealed class FileAccountScope
        {
            public string? fileAccount;
            public AccountPickerScope picker;
            /// <summary>
            /// Ordinal, case-insensitive compare: "Checking" matches "CHECKING", and a null
            /// fileAccount matches only an account whose AccountName is also null.
            /// </summary>
            internal bool MatchesFileAccount(
                                      ZenviVia.Services.Account a
            ) => string.Equals(a.AccountName, fileAccount, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Writes the label for creating an account named after the file, wrapped in curly
            /// quotes via the &amp;ldquo; and &amp;rdquo; entities.
            /// </summary>
            internal async Task RenderCreateLabelAsync()
            {
                picker.outer.xdw.WriteLiteral("Create &ldquo;");
                picker.outer.xdw.Write(
                                         fileAccount
                );
                picker.outer.xdw.WriteLiteral("&rdquo;");
            }
        }

        /// <summary>
        /// Holds only the batch route id and a predicate for it; it writes nothing.
        /// </summary>
        private sealed class BatchRouteScope
        {
            public int batchRouteAccountId;
            internal bool IsBatchRouteAccount(
                                                Services.Account account
            ) => account.AccountId == batchRouteAccountId;
        }

        /// <summary>
        /// Same label format as the picker option, but the writer is reached two links away,
        /// through fileAccountScope and then its picker.
        /// </summary>
        private sealed class FileAccountOptionScope
        {
            public ZenviVia.Services.Account? a;
            public FileAccountScope fileAccountScope;

            internal async Task RenderAccountLabelAsync()
            {
                fileAccountScope.picker.outer.xdw.Write(
                                                a.AccountName
                );
                fileAccountScope.picker.outer.xdw.WriteLiteral(" ");
                fileAccountScope.picker.outer.xdw.Write(
                                                                     (string.IsNullOrEmpty(a.Last4) ? "" : "··" + a.Last4)
                );
            }
        }

        /// <summary>
        /// Writes a remove form that posts li.Source as importSource, with a danger-styled button.
        /// </summary>
        private sealed class ImportSummaryScope
        {
            public ImportModel.ImportSummary? li = null;
            public blh outer;
            internal async Task RenderRemoveFormAsync()
            {
                outer.xdw.WriteLiteral("\r\n                                <input type=\"hidden\" name=\"importSource\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 17976, "\"", 17994, 1);
                outer.xdw.WriteAttributeValue("", 17984, li.Source, 17984, 10, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                                <button type=\"submit\" class=\"btn btn--sm btn--danger\">Remove those imported transactions</button>\r\n                            ");
            }
        }

        /// <summary>
        /// Holds a predicate that picks the staged item whose StagingId equals the artifact's
        /// ArtifactId.
        /// </summary>
        private sealed class ArtifactScope
        {
            public ZenviVia.Services.PrivateRefreshBatchArtifactPlan? artifact = null;
            internal bool MatchesArtifact(
                      StagedImportBatchItem item
            ) => item.StagingId == artifact!.ArtifactId;
        }

        /// <summary>
        /// Writes an account label in the same name-plus-"··Last4" format, here through its own
        /// outer writer.
        /// </summary>
        private sealed class AccountLabelScope
        {
            public ZenviVia.Services.Account? account;
            public blh outer;
            internal async Task RenderAccountLabelAsync()
            {
                outer.xdw.Write(
                    account.AccountName
                );
                outer.xdw.WriteLiteral(" ");
                outer.xdw.Write(
                                           (string.IsNullOrEmpty(account.Last4) ? "" : "··" + account.Last4)
                );
            }
        }

        /// <summary>
        /// Writes the form that retires the oldest receipts, posting the count being retired.
        /// </summary>
        private sealed class RetireScope
        {
            public int retireCount = 0;
            public blh outer;
            internal async Task RenderRetireFormAsync()
            {
                // The count travels twice: as this hidden value for the server, and formatted in
                // the label text for the user.
                outer.xdw.WriteLiteral("\r\n                        <input type=\"hidden\" name=\"retireCount\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 43647, "\"", 43667, 1);
                outer.xdw.WriteAttributeValue("", 43655, retireCount, 43655, 12, false);
                outer.xdw.EndWriteAttribute();
                // The required checkbox makes the browser refuse to submit until acknowledgeRetire
                // is ticked, and it then posts "true".
                outer.xdw.WriteLiteral(" />\r\n                        <label><input type=\"checkbox\" name=\"acknowledgeRetire\" value=\"true\" required /> I understand Review undo stops being available for the ");
                                                                                                                                         // N0 adds group separators and no decimals, so 1500
                                                                                                                                         // shows as "1,500" under an English culture.
                                                                                                                                         outer.xdw.Write(retireCount.ToString("N0"));
                outer.xdw.WriteLiteral(" oldest import");
                                                                                                                                                            // Plural s: 1 gives "oldest import", any other count
                                                                                                                                                            // such as 0 or 2 gives "oldest imports".
                                                                                                                                                            outer.xdw.Write(retireCount == 1 ? "" : "s");
                outer.xdw.WriteLiteral(", and that the receipts stay in the set-aside folder.</label>\r\n                        <button type=\"submit\" class=\"btn btn--sm\">Retire the oldest receipts</button>\r\n                    ");
            }
        }

        /// <summary>
        /// Writes the set-aside form for one damaged receipt, posting its package id and stored
        /// content hash.
        /// </summary>
        private sealed class DamagedReceiptScope
        {
            public ZenviVia.Services.ImportReviewCommitReceiptSummary? damagedReceipt = null;
            public blh outer;
            internal async Task RenderSetAsideFormAsync()
            {
                outer.xdw.WriteLiteral("\r\n                                <input type=\"hidden\" name=\"packageId\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 45287, "\"", 45320, 1);
                outer.xdw.WriteAttributeValue("", 45295, damagedReceipt.PackageId, 45295, 25, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                                <input type=\"hidden\" name=\"storedContentHash\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 45403, "\"", 45444, 1);
                outer.xdw.WriteAttributeValue("", 45411, damagedReceipt.StoredContentHash, 45411, 33, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                                Receipt <code>");
                                       // Shows only the first eight characters of PackageId; a
                                       // PackageId shorter than eight characters makes Substring
                                       // throw.
                                       outer.xdw.Write(damagedReceipt.PackageId.Substring(0, 8));
                outer.xdw.WriteLiteral("</code>\r\n                                <label><input type=\"checkbox\" name=\"acknowledgeSetAside\" value=\"true\" required /> I understand this moves the receipt and changes no transactions.</label>\r\n                                <button type=\"submit\" class=\"btn btn--sm\">Set this receipt aside</button>\r\n                            ");
            }
        }

        /// <summary>
        /// Writes the form that finishes an interrupted import, posting the staging id, the batch
        /// id and the receipt's package id and hash.
        /// </summary>
        private sealed class RecoveryScope
        {
            public StagedFile? recoveryStage = null;
            public ZenviVia.Services.ImportReviewCommitReceiptSnapshot? recovery = null;
            public blh outer;
            internal async Task RenderFinishFormAsync()
            {
                outer.xdw.WriteLiteral("\r\n                    <input type=\"hidden\" name=\"stagingId\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 46884, "\"", 46916, 1);
                outer.xdw.WriteAttributeValue("", 46892, recoveryStage.StagingId, 46892, 24, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                    <input type=\"hidden\" name=\"batchId\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 46977, "\"", 47020, 1);
                // With no staged batch, the batchId field is posted as an empty string instead of
                // failing.
                outer.xdw.WriteAttributeValue("", 46985, outer.xdw.Model.StagedBatch?.BatchId ?? "", 46985, 35, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                    <input type=\"hidden\" name=\"packageId\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 47083, "\"", 47118, 1);
                outer.xdw.WriteAttributeValue("", 47091, recovery.Receipt.PackageId, 47091, 27, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                    <input type=\"hidden\" name=\"packageHash\"");
                outer.xdw.BeginWriteAttribute("value", " value=\"", 47183, "\"", 47220, 1);
                outer.xdw.WriteAttributeValue("", 47191, recovery.Receipt.PackageHash, 47191, 29, false);
                outer.xdw.EndWriteAttribute();
                outer.xdw.WriteLiteral(" />\r\n                    <button type=\"submit\" class=\"btn btn--primary\">Finish import</button>\r\n                ");
            }
        }

        /// <summary>
        /// Writes the ledger-check form for a damaged receipt, reaching the writer and the page
        /// model through recoveryScope.
        /// </summary>
        private sealed class DamagedStageScope
        {
            public StagedFile? damagedStage = null;
            public ZenviVia.Services.ImportReviewCommitReceiptSummary? damaged = null;
            public RecoveryScope recoveryScope;
            internal async Task RenderLedgerCheckFormAsync()
            {
                recoveryScope.outer.xdw.WriteLiteral("\r\n                    <input type=\"hidden\" name=\"stagingId\"");
                recoveryScope.outer.xdw.BeginWriteAttribute("value", " value=\"", 49264, "\"", 49295, 1);
                recoveryScope.outer.xdw.WriteAttributeValue("", 49272, damagedStage.StagingId, 49272, 23, false);
                recoveryScope.outer.xdw.EndWriteAttribute();
                recoveryScope.outer.xdw.WriteLiteral(" />\r\n                    <input type=\"hidden\" name=\"batchId\"");
                recoveryScope.outer.xdw.BeginWriteAttribute("value", " value=\"", 49356, "\"", 49399, 1);
                recoveryScope.outer.xdw.WriteAttributeValue("", 49364, recoveryScope.outer.xdw.Model.StagedBatch?.BatchId ?? "", 49364, 35, false);
                recoveryScope.outer.xdw.EndWriteAttribute();
                recoveryScope.outer.xdw.WriteLiteral(" />\r\n                    <input type=\"hidden\" name=\"packageId\"");
                recoveryScope.outer.xdw.BeginWriteAttribute("value", " value=\"", 49462, "\"", 49488, 1);
                // The ! only silences the nullable warning; damaged must be assigned before
                // rendering, or this read throws.
                recoveryScope.outer.xdw.WriteAttributeValue("", 49470, damaged!.PackageId, 49470, 18, false);
                recoveryScope.outer.xdw.EndWriteAttribute();
                recoveryScope.outer.xdw.WriteLiteral(" />\r\n                    <input type=\"hidden\" name=\"storedContentHash\"");
                recoveryScope.outer.xdw.BeginWriteAttribute("value", " value=\"", 49559, "\"", 49593, 1);
                recoveryScope.outer.xdw.WriteAttributeValue("", 49567, damaged.StoredContentHash, 49567, 26, false);
                recoveryScope.outer.xdw.EndWriteAttribute();
                // The required checkbox must be ticked before the browser submits; the posted
                // fields are stagingId, batchId, packageId, storedContentHash and
                // acknowledgeSetAside.
                recoveryScope.outer.xdw.WriteLiteral(" />\r\n                    <label><input type=\"checkbox\" name=\"acknowledgeSetAside\" value=\"true\" required /> I understand BrimeMex moves this receipt aside after its ledger check finds none or all of that import's rows, and in the second case rebuilds the receipt as finished. If the check can't settle it, nothing changes.</label>\r\n                    <button type=\"submit\" class=\"btn btn--primary\">Check the ledger and set the receipt aside</button>\r\n                ");
            }
        }
    }
}
