/*
 * Renders the import page's manual account inventory panel. It is a form that posts to the
 * PreviewManualInventory handler, with one editable table row for each entry in
 * Model.ManualAccountInventoryRows, followed by inline styles and a script that appends blank rows
 * in the browser. ExecuteAsync first looks for a ready staged item of the manual inventory
 * workflow, so the form can send that item's staging id and the batch id back as hidden fields.
 * Every field is named ManualAccountInventoryRows[i].Property, so posted values bind back to the
 * list by index, and rows added by the script continue that numbering. Type choices come from
 * ImportModel.ManualAccountInventoryTypeChoices, both for the server-rendered selects and, as
 * JSON, for rows the script adds.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(ZenviVia.Pages.Pages__ManualAccountInventory), "mvc.1.0.view", "/src/Pages/_ManualAccountInventory.cshtml")]
namespace ZenviVia.Pages
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// The model is ImportModel. Instance data (StagedBatch, ManualAccountInventoryRows) is read
    /// through Model, while the type choices are read from a static ImportModel member.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Pages/_ManualAccountInventory.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Pages__ManualAccountInventory : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<ImportModel>
    {
        /// <summary>
        /// This shared attribute gives the first "Choose" option an empty value. A row submitted
        /// without choosing a type therefore posts AccountType as an empty string.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The form's method and handler are fixed for every render, so this form always posts to
        /// PreviewManualInventory.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "PreviewManualInventory", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);

        /// <summary>
        /// The tag helper context currently open. Each Begin replaces it and each End puts back the
        /// enclosing one, so an option's End returns to the form's context. Begin and End calls
        /// must stay strictly paired and nested.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Holds an attribute value captured between BeginWriteTagHelperAttribute and
        /// EndWriteTagHelperAttribute, until the value is handed to the tag helper.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;

        /// <summary>
        /// The scope manager is created lazily on first use and wired to the page's start and end
        /// writing-scope callbacks, so nested tag helper bodies are buffered instead of being
        /// written directly.
        /// </summary>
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

        /// <summary>
        /// Writes the panel in document order: heading, form, table rows, actions, styles, then
        /// script. The form body runs inside the form tag helper's content callback, so the rows
        /// are produced when that helper asks for its content.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Picks the first staged item whose WorkflowKind matches "manual-account-inventory-v1"
            // exactly (ordinal, case-sensitive) and whose Status is "ready". If StagedBatch is
            // null, or no item matches, manualItem is null. For example, an item with status
            // "staged" is skipped.
            var manualItem = Model.StagedBatch?.Items
                .FirstOrDefault(item => string.Equals(item.WorkflowKind, "manual-account-inventory-v1", StringComparison.Ordinal)
                    && item.Status == "ready");
            WriteLiteral(@"
<section class=""container"" id=""manual-account-inventory"" data-manual-account-inventory>
    <div class=""panel"">
        <h2 class=""panel__title"">
            Add missing accounts in one review
            <span class=""panel__title-sub"">retirement plans, HSAs, 529s, mortgages, cards, and anything no export listed</span>
        </h2>
        <p class=""panel__hint"">
            Add accounts your files did not include. Review their names, types, and optional dated balances before saving. The saved batch includes a receipt and recovery options.
        </p>
        ");
            // Opens the form scope. Everything in this lambda becomes the form's inner content and
            // is rendered only when the runner asks the form helper for it.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "31c3c2e166bac5356815ee6b7f424813b0f57c038cfe83909aa2b4933cd883965940", async() => {
                WriteLiteral("\r\n            <input type=\"hidden\" name=\"manualInventoryStagingId\"");
                BeginWriteAttribute("value", " value=\"", 1025, "\"", 1063, 1);
                // Falls back to an empty string when no ready manual item exists, so the hidden
                // field is still posted, just with no value.
                WriteAttributeValue("", 1033, manualItem?.StagingId ?? "", 1033, 30, false);
                EndWriteAttribute();
                WriteLiteral(" />\r\n            <input type=\"hidden\" name=\"manualInventoryBatchId\"");
                BeginWriteAttribute("value", " value=\"", 1131, "\"", 1174, 1);
                // The batch id is read independently of manualItem. A batch that has no ready
                // manual item still posts its batch id alongside an empty staging id.
                WriteAttributeValue("", 1139, Model.StagedBatch?.BatchId ?? "", 1139, 35, false);
                EndWriteAttribute();
                WriteLiteral(@" />
            <div class=""manual-inventory-table-wrap"">
                <table class=""table manual-inventory-table"">
                    <thead>
                        <tr>
                            <th>Account</th>
                            <th>Institution</th>
                            <th>Type</th>
                            <th>Subtype</th>
                            <th>Owner / scope</th>
                            <th class=""num"">Balance</th>
                            <th>As of</th>
                            <th>Notes</th>
                            <th>Closed</th>
                        </tr>
                    </thead>
                    <tbody id=""manual-inventory-rows"">
");
                // One table row per existing list entry, with indices running 0 to Count-1 without
                // gaps. If the list is empty, the tbody starts with no rows and entries can only
                // be added through the "Add another row" button.
                for (var rowIndex = 0; rowIndex < Model.ManualAccountInventoryRows.Count; rowIndex++)
                {
                    var row = Model.ManualAccountInventoryRows[rowIndex];
                    WriteLiteral("                            <tr data-manual-inventory-row>\r\n                                <td><input class=\"input\" type=\"text\"");
                    // Builds the field name from three parts. For rowIndex 2 it yields
                    // ManualAccountInventoryRows[2].AccountName, which is the indexed form that
                    // binds back into the list entry at position 2.
                    BeginWriteAttribute("name", " name=\"", 2239, "\"", 2292, 3);
                    WriteAttributeValue("", 2246, "ManualAccountInventoryRows[", 2246, 27, true);
                    WriteAttributeValue("", 2273, rowIndex, 2273, 6, false);
                    WriteAttributeValue("", 2279, "].AccountName", 2279, 13, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 2293, "\"", 2317, 1);
                    // The value is written as a non-literal attribute part, so it is HTML-encoded
                    // before output.
                    WriteAttributeValue("", 2301, row.AccountName, 2301, 16, false);
                    EndWriteAttribute();
                    // The maxlength limits (256 here, 128 and 2048 further on) apply only in the
                    // browser.
                    WriteLiteral(" maxlength=\"256\" aria-label=\"Account name\" /></td>\r\n                                <td><input class=\"input\" type=\"text\"");
                    BeginWriteAttribute("name", " name=\"", 2438, "\"", 2491, 3);
                    WriteAttributeValue("", 2445, "ManualAccountInventoryRows[", 2445, 27, true);
                    WriteAttributeValue("", 2472, rowIndex, 2472, 6, false);
                    WriteAttributeValue("", 2478, "].Institution", 2478, 13, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 2492, "\"", 2516, 1);
                    WriteAttributeValue("", 2500, row.Institution, 2500, 16, false);
                    EndWriteAttribute();
                    // The select is plain markup rather than a tag helper. Selection is therefore
                    // decided solely by the explicit selected attribute on each option below.
                    WriteLiteral(" maxlength=\"256\" aria-label=\"Institution\" /></td>\r\n                                <td>\r\n                                    <select class=\"input\"");
                    BeginWriteAttribute("name", " name=\"", 2663, "\"", 2716, 3);
                    WriteAttributeValue("", 2670, "ManualAccountInventoryRows[", 2670, 27, true);
                    WriteAttributeValue("", 2697, rowIndex, 2697, 6, false);
                    WriteAttributeValue("", 2703, "].AccountType", 2703, 13, true);
                    EndWriteAttribute();
                    WriteLiteral(" aria-label=\"Account type\">\r\n                                        ");
                    // The placeholder option is rendered first so that a row whose AccountType
                    // matches no choice shows "Choose".
                    __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "31c3c2e166bac5356815ee6b7f424813b0f57c038cfe83909aa2b4933cd8839611510", async() => {
                        WriteLiteral("Choose");
                    }
                    );
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                    __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                    // Runs the option helper. If no helper supplied content, SetOutputContentAsync
                    // runs the body lambda ("Choose"). The result is then written, and End
                    // restores the enclosing context.
                    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                    if (!__tagHelperExecutionContext.Output.IsContentModified)
                    {
                        await __tagHelperExecutionContext.SetOutputContentAsync();
                    }
                    Write(__tagHelperExecutionContext.Output);
                    __tagHelperExecutionContext = __tagHelperScopeManager.End();
                    WriteLiteral("\r\n");
                    // Emits one option per choice, in the order the choices are listed.
                    foreach (var choice in ImportModel.ManualAccountInventoryTypeChoices)
                    {
                        WriteLiteral("                                            ");
                        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "31c3c2e166bac5356815ee6b7f424813b0f57c038cfe83909aa2b4933cd8839613133", async() => {
                            Write(choice.Label);
                        }
                        );
                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                        BeginWriteTagHelperAttribute();
                        // The choice value is captured through the attribute buffer and assigned
                        // as the option helper's Value, so the rendered value attribute comes from
                        // choice.Value.
                        WriteLiteral(choice.Value);
                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                        __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                        BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                        // Uses a boolean selected value, so the attribute appears only when the
                        // comparison is true. The match is ordinal: a stored type of "Loan" does
                        // not select a choice whose value is "loan", and the row falls back to
                        // "Choose".
                        AddHtmlAttributeValue("", 3286, string.Equals(row.AccountType, choice.Value, StringComparison.Ordinal), 3286, 73, false);
                        EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                        {
                            await __tagHelperExecutionContext.SetOutputContentAsync();
                        }
                        Write(__tagHelperExecutionContext.Output);
                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                        WriteLiteral("\r\n");
                    }
                    WriteLiteral("                                    </select>\r\n                                </td>\r\n                                <td><input class=\"input\" type=\"text\"");
                    BeginWriteAttribute("name", " name=\"", 3582, "\"", 3638, 3);
                    WriteAttributeValue("", 3589, "ManualAccountInventoryRows[", 3589, 27, true);
                    WriteAttributeValue("", 3616, rowIndex, 3616, 6, false);
                    WriteAttributeValue("", 3622, "].AccountSubtype", 3622, 16, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 3639, "\"", 3666, 1);
                    WriteAttributeValue("", 3647, row.AccountSubtype, 3647, 19, false);
                    EndWriteAttribute();
                    WriteLiteral(" maxlength=\"128\" aria-label=\"Account subtype\" /></td>\r\n                                <td><input class=\"input\" type=\"text\"");
                    BeginWriteAttribute("name", " name=\"", 3790, "\"", 3837, 3);
                    WriteAttributeValue("", 3797, "ManualAccountInventoryRows[", 3797, 27, true);
                    WriteAttributeValue("", 3824, rowIndex, 3824, 6, false);
                    WriteAttributeValue("", 3830, "].Owner", 3830, 7, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 3838, "\"", 3856, 1);
                    WriteAttributeValue("", 3846, row.Owner, 3846, 10, false);
                    EndWriteAttribute();
                    // The number input with step 0.01 lets the browser accept cents, which matches
                    // the two-decimal format written below.
                    WriteLiteral(" maxlength=\"128\" aria-label=\"Owner or scope\" /></td>\r\n                                <td><input class=\"input num\" type=\"number\" step=\"0.01\"");
                    BeginWriteAttribute("name", " name=\"", 3997, "\"", 4046, 3);
                    WriteAttributeValue("", 4004, "ManualAccountInventoryRows[", 4004, 27, true);
                    WriteAttributeValue("", 4031, rowIndex, 4031, 6, false);
                    WriteAttributeValue("", 4037, "].Balance", 4037, 9, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 4047, "\"", 4144, 1);
                    // Formats the balance with the invariant culture and exactly two decimals. For
                    // example, 1234.5 renders as "1234.50", always with a '.' separator as number
                    // inputs expect. A null balance renders as an empty value.
                    WriteAttributeValue("", 4055, row.Balance?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "", 4055, 89, false);
                    EndWriteAttribute();
                    WriteLiteral(" aria-label=\"Current balance\" /></td>\r\n                                <td><input class=\"input\" type=\"date\"");
                    BeginWriteAttribute("name", " name=\"", 4252, "\"", 4305, 3);
                    WriteAttributeValue("", 4259, "ManualAccountInventoryRows[", 4259, 27, true);
                    WriteAttributeValue("", 4286, rowIndex, 4286, 6, false);
                    WriteAttributeValue("", 4292, "].BalanceAsOf", 4292, 13, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 4306, "\"", 4362, 1);
                    // yyyy-MM-dd is the value format that date inputs read. A missing date leaves
                    // the field empty.
                    WriteAttributeValue("", 4314, row.BalanceAsOf?.ToString("yyyy-MM-dd") ?? "", 4314, 48, false);
                    EndWriteAttribute();
                    WriteLiteral(" aria-label=\"Balance as of\" /></td>\r\n                                <td><input class=\"input\" type=\"text\"");
                    BeginWriteAttribute("name", " name=\"", 4468, "\"", 4515, 3);
                    WriteAttributeValue("", 4475, "ManualAccountInventoryRows[", 4475, 27, true);
                    WriteAttributeValue("", 4502, rowIndex, 4502, 6, false);
                    WriteAttributeValue("", 4508, "].Notes", 4508, 7, true);
                    EndWriteAttribute();
                    BeginWriteAttribute("value", " value=\"", 4516, "\"", 4534, 1);
                    WriteAttributeValue("", 4524, row.Notes, 4524, 10, false);
                    EndWriteAttribute();
                    WriteLiteral(" maxlength=\"2048\" aria-label=\"Account notes\" /></td>\r\n                                <td><input type=\"checkbox\"");
                    BeginWriteAttribute("name", " name=\"", 4647, "\"", 4695, 3);
                    WriteAttributeValue("", 4654, "ManualAccountInventoryRows[", 4654, 27, true);
                    WriteAttributeValue("", 4681, rowIndex, 4681, 6, false);
                    WriteAttributeValue("", 4687, "].Closed", 4687, 8, true);
                    EndWriteAttribute();
                    // A checked box posts "true", while an unchecked box posts nothing, so Closed
                    // binds to its default in that case.
                    WriteLiteral(" value=\"true\"");
                    BeginWriteAttribute("checked", " checked=\"", 4709, "\"", 4730, 1);
                    // Closed is a bool, so the checked attribute is emitted only when it is true
                    // and omitted otherwise.
                    WriteAttributeValue("", 4719, row.Closed, 4719, 11, false);
                    EndWriteAttribute();
                    WriteLiteral(" aria-label=\"Closed account\" /></td>\r\n                            </tr>\r\n");
                }
                // The hint text describes the rules applied when the post is handled: required
                // fields, a balance paired with its date, and blank rows being ignored.
                WriteLiteral(@"                    </tbody>
                </table>
            </div>
            <div class=""manual-inventory-actions"">
                <button type=""button"" class=""btn btn--sm"" id=""manual-inventory-add-row"">Add another row</button>
                <button type=""submit"" class=""btn btn--primary"">Review account inventory</button>
            </div>
            <p class=""panel__hint"">
                Name, institution, and type are required for each non-empty row. Balance and date are optional, but they travel together. Blank rows are ignored. No account or balance is created until the next screen is confirmed.
            </p>
        ");
            }
            );
            // Both helpers attach to the form. FormTagHelper turns the method and page handler
            // into the form's action, and RenderAtEndOfFormTagHelper writes any content that was
            // deferred to the end of the form.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // Setting PageHandler makes the form's action target the PreviewManualInventory
            // handler of the current page.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // The capture is empty, so data-manual-inventory-form is emitted in minimized form
            // with no value.
            BeginWriteTagHelperAttribute();
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __tagHelperExecutionContext.AddHtmlAttribute("data-manual-inventory-form", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
            // Runs the form helpers, renders the buffered body if they did not replace it, writes
            // the form, and closes its scope. After this call no tag helper context is open.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The table has a minimum width of 1420px inside an overflow-x wrapper, so narrow
            // screens scroll horizontally instead of squeezing the inputs. The script exits early
            // if the tbody or the button is missing.
            WriteLiteral(@"
    </div>
</section>

<style>
    .manual-inventory-table-wrap { overflow-x:auto; margin-top:14px; }
    .manual-inventory-table { min-width:1420px; }
    .manual-inventory-table input, .manual-inventory-table select { width:100%; min-width:118px; }
    .manual-inventory-table td:first-child input, .manual-inventory-table td:nth-child(2) input { min-width:175px; }
    .manual-inventory-actions { display:flex; gap:10px; flex-wrap:wrap; margin-top:14px; }
</style>

<script>
(() => {
    const body = document.getElementById('manual-inventory-rows');
    const add = document.getElementById('manual-inventory-add-row');
    if (!body || !add) return;
    const choices = ");
            // Serializes the choices as a JSON array of objects with lowercase value and label
            // keys, which the script reads as choice.value and choice.label. The array is inserted
            // raw, without HTML encoding.
            Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(
                ImportModel.ManualAccountInventoryTypeChoices.Select(choice => new { value = choice.Value, label = choice.Label }))));
            // The script escapes the five HTML-significant characters before building option
            // markup and builds the options string once. addRow takes the next index from the
            // current row count. With three server rows, for example, the first added row gets
            // index 3, which keeps the indices gapless.
            WriteLiteral(";\r\n    const escapeHtml = text => String(text).replace(/[&<>\"\']/g, ch => ({ \'&\': \'&amp;\', \'<\': \'&lt;\', \'>\': \'&gt;\', \'\"\': \'&quot;\', \"\'\": \'&#39;\' })[ch]);\r\n    const options = choices.map(choice => `<option value=\"${escapeHtml(choice.value)}\">${escapeHtml(choice.label)}</option>`).join(\'\');\r\n    const addRow = () => {\r\n        const index = body.querySelectorAll(\'[data-manual-inventory-row]\').length;\r\n        if (index >= ");
            // Caps the table at 50 rows. When 50 rows already exist, a click only disables the
            // button and adds nothing.
            Write(50);
            // The new row repeats the server row's fields, names and maxlength values, with empty
            // values and "Choose" preselected by default because it is the first option.
            WriteLiteral(") {\r\n            add.disabled = true;\r\n            return;\r\n        }\r\n        const row = document.createElement(\'tr\');\r\n        row.setAttribute(\'data-manual-inventory-row\', \'\');\r\n        row.innerHTML = `\r\n            <td><input class=\"input\" type=\"text\" name=\"ManualAccountInventoryRows[${index}].AccountName\" maxlength=\"256\" aria-label=\"Account name\" /></td>\r\n            <td><input class=\"input\" type=\"text\" name=\"ManualAccountInventoryRows[${index}].Institution\" maxlength=\"256\" aria-label=\"Institution\" /></td>\r\n            <td><select class=\"input\" name=\"ManualAccountInventoryRows[${index}].AccountType\" aria-label=\"Account type\"><option value=\"\">Choose</option>${options}</select></td>\r\n            <td><input class=\"input\" type=\"text\" name=\"ManualAccountInventoryRows[${index}].AccountSubtype\" maxlength=\"128\" aria-label=\"Account subtype\" /></td>\r\n            <td><input class=\"input\" type=\"text\" name=\"ManualAccountInventoryRows[${index}].Owner\" maxlength=\"128\" aria-label=\"Owner or scope\" /></td>\r\n            ");
            // Focuses the new row's first input. With 49 existing rows, a click adds index 49, and
            // because index + 1 reaches 50 the button is disabled immediately.
            WriteLiteral("<td><input class=\"input num\" type=\"number\" step=\"0.01\" name=\"ManualAccountInventoryRows[${index}].Balance\" aria-label=\"Current balance\" /></td>\r\n            <td><input class=\"input\" type=\"date\" name=\"ManualAccountInventoryRows[${index}].BalanceAsOf\" aria-label=\"Balance as of\" /></td>\r\n            <td><input class=\"input\" type=\"text\" name=\"ManualAccountInventoryRows[${index}].Notes\" maxlength=\"2048\" aria-label=\"Account notes\" /></td>\r\n            <td><input type=\"checkbox\" name=\"ManualAccountInventoryRows[${index}].Closed\" value=\"true\" aria-label=\"Closed account\" /></td>`;\r\n        body.appendChild(row);\r\n        row.querySelector(\'input\')?.focus();\r\n        if (index + 1 >= ");
            Write(50);
            // The click handler is attached once, when the script runs. Rows are only ever
            // appended and there is no removal path, so the count-based indexing stays gapless.
            WriteLiteral(") add.disabled = true;\r\n    };\r\n    add.addEventListener(\'click\', addRow);\r\n})();\r\n</script>\r\n");
        }

        /// <summary>
        /// The view activator sets this and the other injected properties below before ExecuteAsync
        /// runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }

        /// <summary>
        /// Html is the helper used above for Raw when inserting the serialized choices into the
        /// script and for the minimized form attribute.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ImportModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
