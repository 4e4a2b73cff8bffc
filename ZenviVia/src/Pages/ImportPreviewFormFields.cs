/*
 * Builds the import preview form's inner HTML. It writes hidden fields that carry staging state
 * between posts, a required keep-or-skip select for each possible overlap, and the submit, back
 * and cancel controls. Values go through Append, which HTML-encodes them, while fixed markup goes
 * through AppendHtml.
 */
using Microsoft.AspNetCore.Html;

namespace ZenviVia.Pages;

/// <summary>
/// Renders the hidden state, the possible-overlap decisions and the action buttons
/// of the import preview form.
/// </summary>
public static class ImportPreviewFormFields
{
    /// <summary>
    /// usd formats amounts with C2, and unit is the noun used in the button labels.
    /// </summary>
    public static IHtmlContent Render(ImportModel.ImportPreviewVm pv, IFormatProvider usd, string unit)
    {
        var html = new HtmlContentBuilder();

        AppendHidden(html, "stagingId", pv.StagingId);
        AppendHidden(html, "batchId", pv.BatchId);
        // Review-package previews post only the package id and hash in place of the mapping,
        // account and route fields.
        if (pv.UsesImportReviewPackage)
        {
            AppendHidden(html, "packageId", pv.ImportReviewPackageId);
            AppendHidden(html, "packageHash", pv.ImportReviewPackageHash);
        }
        else
        {
            foreach (var field in pv.FieldMapping)
                AppendHidden(html, "fieldMapping", field);
            AppendHidden(html, "accountId", pv.AccountId);
            AppendHidden(html, "dateFormat", pv.DateFormat);
            AppendHidden(html, "targetType", pv.TargetType);
            AppendHidden(html, "equityShape", pv.EquityShape);
            AppendHidden(html, "saveProfile", pv.SaveProfile ? "true" : "false");
            AppendHidden(html, "profileName", pv.ProfileName ?? "");
            AppendHidden(html, "returnTo", pv.ReturnTo);
            AppendHidden(html, "businessQuickStart", pv.BusinessQuickStart ? "true" : "false");
            AppendHidden(html, "createBusinessAccount", pv.CreateBusinessAccount ? "true" : "false");
            AppendHidden(html, "newBusinessAccountName", pv.NewBusinessAccountName);
            AppendHidden(html, "newBusinessInstitution", pv.NewBusinessInstitution);
            AppendHidden(html, "confirmSourceAccount", pv.ConfirmSourceAccount ? "true" : "false");
            AppendHidden(html, "confirmSourceHistory", pv.ConfirmSourceHistory ? "true" : "false");
            AppendHidden(html, "ledgerRevisionToken", pv.LedgerRevisionToken);
            // Names and targets are written in pairs up to the shorter array, so an extra entry
            // without a partner is dropped.
            for (var i = 0; i < Math.Min(pv.RouteNames.Length, pv.RouteTargets.Length); i++)
            {
                AppendHidden(html, "routeNames", pv.RouteNames[i]);
                AppendHidden(html, "routeTargets", pv.RouteTargets[i]);
            }
        }

        // Each overlap lists the incoming row above every existing match, and its select is
        // required with an empty first option, so the browser demands a choice before submitting.
        if (pv.PossibleOverlaps.Count > 0)
        {
            html.AppendHtml("<div style=\"flex-basis:100%;margin:0 0 12px;padding:14px;border:1px solid var(--warn);background:var(--warn-soft);border-radius:8px;\">\n");
            html.AppendHtml("<strong>Decide each possible overlap.</strong>\n");
            html.AppendHtml("<p class=\"panel__hint\" style=\"margin:4px 0 10px;\">The same amount already exists in this account within seven days from another source type. Compare the incoming row with every existing candidate, then choose whether it is separate or already on file.</p>\n");
            foreach (var overlap in pv.PossibleOverlaps)
            {
                html.AppendHtml("<label style=\"display:grid;grid-template-columns:minmax(0,1fr) minmax(190px,auto);gap:12px;align-items:start;margin-top:12px;padding-top:12px;border-top:1px solid var(--rule);\">\n");
                html.AppendHtml("<span>\n<strong>Incoming: ");
                html.Append(Text(overlap.Date));
                html.AppendHtml(" · ");
                html.Append(Text(overlap.Payee));
                html.AppendHtml("</strong><br />\n<span class=\"sim-cardmeta\">");
                html.Append(overlap.Amount.ToString("C2", usd));
                html.AppendHtml("</span>\n<span class=\"sim-cardmeta\" style=\"display:block;margin-top:6px;\">Already in the ledger:</span>\n");
                foreach (var existing in overlap.ExistingMatches)
                {
                    html.AppendHtml("<span style=\"display:block;margin-top:3px;\">");
                    html.Append(Text(existing.Date));
                    html.AppendHtml(" · ");
                    html.Append(Text(existing.Payee));
                    html.AppendHtml(" · ");
                    html.Append(existing.Amount.ToString("C2", usd));
                    html.AppendHtml("<br /><span class=\"sim-cardmeta\">");
                    html.Append(Text(existing.Source));
                    html.AppendHtml("</span></span>\n");
                }
                html.AppendHtml("</span>\n<select name=\"crossSourceDecisions\" required>\n");
                html.AppendHtml("<option value=\"\">Choose…</option>\n");
                AppendOption(html, "keep|" + overlap.DecisionKey, "Keep — separate transaction");
                AppendOption(html, "skip|" + overlap.DecisionKey, "Skip — same transaction");
                html.AppendHtml("</select>\n</label>\n");
            }
            html.AppendHtml("</div>\n");
        }

        html.AppendHtml("<button type=\"submit\" class=\"btn btn--primary\"");
        // Disabled when the preview would change nothing.
        if (pv.WouldChange == 0)
            html.AppendHtml(" disabled=\"disabled\"");
        html.AppendHtml(">");
        // Label priority is inventory creation, then final overlap review, then reviewed rows,
        // then an add count, e.g. 12 with unit "transactions" reads "Import 12 transactions".
        html.Append(pv.IsAccountInventory
            ? $"Create {pv.WouldCreateAccounts} reviewed {unit}"
            : pv.FinalizesCoreOverlapChoices
                ? "Review final import"
                : pv.PossibleOverlaps.Count > 0
                    ? "Import reviewed rows"
                    : $"Import {pv.WouldAdd} {unit}");
        html.AppendHtml("</button>\n");

        // Inventory and package previews go back through a formaction button; otherwise a link
        // carries staging, batch, intent and return path in its query.
        if (pv.IsAccountInventory)
        {
            html.AppendHtml("<button type=\"submit\" formaction=\"?handler=AdjustManualInventory\" formnovalidate class=\"btn\">← Edit inventory</button>\n");
        }
        else if (pv.UsesImportReviewPackage)
        {
            html.AppendHtml("<button type=\"submit\" formaction=\"?handler=AdjustReviewPackage\" formnovalidate class=\"btn\">← Adjust mapping</button>\n");
        }
        else
        {
            html.AppendHtml("<a class=\"btn\" href=\"");
            html.Append("?staging=" + pv.StagingId
                + "&batch=" + Uri.EscapeDataString(pv.BatchId)
                + "&intent=" + (pv.BusinessQuickStart ? "business" : "")
                + "&returnTo=" + Uri.EscapeDataString(pv.ReturnTo ?? ""));
            html.AppendHtml("\">");
            html.Append(pv.HasLockedImportContract ? "← Change destination" : "← Adjust mapping");
            html.AppendHtml("</a>\n");
        }

        // formnovalidate lets Cancel submit while overlap selects are still unanswered.
        html.AppendHtml("<button type=\"submit\" formaction=\"?handler=Cancel\" formnovalidate class=\"btn\">Cancel</button>\n");
        return html;
    }

    /// <summary>
    /// The name is written raw and the value encoded; a null value leaves out the value attribute.
    /// </summary>
    private static void AppendHidden(HtmlContentBuilder html, string name, object? value)
    {
        html.AppendHtml($"<input type=\"hidden\" name=\"{name}\"");
        if (value is not null)
        {
            html.AppendHtml(" value=\"");
            html.Append(value.ToString());
            html.AppendHtml("\"");
        }
        html.AppendHtml(" />\n");
    }

    /// <summary>
    /// The value is encoded, but the label is written as raw HTML.
    /// </summary>
    private static void AppendOption(HtmlContentBuilder html, string value, string label)
    {
        html.AppendHtml("<option value=\"");
        html.Append(value);
        html.AppendHtml("\">");
        html.AppendHtml(label);
        html.AppendHtml("</option>\n");
    }

    private static string? Text(object? value) => value?.ToString();
}
