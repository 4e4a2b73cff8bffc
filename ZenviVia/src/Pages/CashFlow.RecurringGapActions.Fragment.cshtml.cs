using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Services;

namespace ZenviVia.Pages;

internal sealed partial class Pages_CashFlow : Page
{
    /// <summary>Line break plus the indentation of a row's form content.</summary>
    private const string RowIndent = "\r\n                                        ";

    /// <summary>Closes a row's form content.</summary>
    private const string RowClose = "\r\n                                    ";

    /// <summary>A recurring row of the given type group whose status counts
    /// toward the totals.</summary>
    private static bool IsCountedOfType(Dictionary<string, string> r, string typeGroup) =>
        r.GetValueOrDefault("Type") == typeGroup
        && DataService.RecurringCountsTowardTotals(r.GetValueOrDefault("Status", ""));

    /// <summary>An upcoming obligation belongs to a recurring row when item and
    /// owner agree, ignoring case.</summary>
    private static bool IsSameObligation(UpcomingObligation o, Dictionary<string, string> r) =>
        string.Equals(o.Item, r.GetValueOrDefault("Item"), StringComparison.OrdinalIgnoreCase)
        && string.Equals(o.Owner, r.GetValueOrDefault("Owner"), StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes a hidden input whose value attribute is left out when the
    /// value is null.</summary>
    private void WriteHiddenValue(string name, object? value)
    {
        // The name is written as a raw literal without encoding, so callers must pass only fixed
        // field names such as Key or Payee.
        WriteLiteral("<input type=\"hidden\" name=\"" + name + "\"");
        // The offsets and lengths passed here are all zero, so attribute position tracking reports
        // nothing useful; only the literal prefix and suffix shape the output.
        BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
        // Passing false asks the writer to encode the value, so payee text with quotes or angle
        // brackets cannot break out of the attribute.
        WriteAttributeValue("", 0, value, 0, 0, false);
        EndWriteAttribute();
        WriteLiteral(" />");
    }

    /// <summary>Form content of an unclear row: its key and payee plus the four
    /// resolution pills.</summary>
    private async Task WriteGapActionsAsync(RecurringSeries r)
    {
        WriteLiteral(RowIndent);
        // Key identifies the series the chosen action applies to; Payee travels with it so the
        // handler also knows the display name.
        WriteHiddenValue("Key", r.NormalizedKey);
        WriteLiteral(RowIndent);
        WriteHiddenValue("Payee", r.DisplayPayee);
        WriteLiteral(RowIndent + "<button type=\"submit\" name=\"Action\" value=\"covered\" class=\"gap-pill gap-pill--green\" title=\"Already covered by a named line in your recurring plan\">covered</button>");
        WriteLiteral(RowIndent + "<button type=\"submit\" name=\"Action\" value=\"variable\" class=\"gap-pill gap-pill--orange\" title=\"Captured in 'Variable lifestyle' lump-sum\">variable</button>");
        WriteLiteral(RowIndent + "<button type=\"submit\" name=\"Action\" value=\"ignore\" class=\"gap-pill gap-pill--gray\" title=\"Transfer / noise / one-time\">ignore</button>");
        WriteLiteral(RowIndent + "<button type=\"submit\" name=\"Action\" value=\"promote\" class=\"gap-pill gap-pill--blue\" title=\"You plan to add this to your recurring plan — moves it to Handled below so you can track it\">promote</button>");
        // RowClose drops back one indent level so the closing form tag lines up with the opening
        // one.
        WriteLiteral(RowClose);
    }

    /// <summary>Form content that moves an unclear row's payee to the other scope.</summary>
    private async Task WriteScopeFlipAsync(RecurringSeries r)
    {
        // The scope flip posts only the payee, not the key, since the move is recorded per payee
        // rather than per series.
        WriteLiteral(RowIndent);
        WriteHiddenValue("Payee", r.DisplayPayee);
        WriteLiteral(RowIndent + "<button type=\"submit\" class=\"gap-pill gap-pill--amber\" title=\"This is in the wrong scope. Reclassify to the other scope (adds a payee override).\">→ ");
        // The label names the scope the payee moves to, which is the opposite of the page's
        // current scope.
        Write(Model.IsPersonal ? "Business" : "Personal");
        WriteLiteral("</button>" + RowClose);
    }

    /// <summary>Form content that removes the flag from a flagged row.</summary>
    private async Task WriteUnflagAsync(RecurringSeries r)
    {
        WriteLiteral(RowIndent);
        WriteHiddenValue("Key", r.NormalizedKey);
        WriteLiteral(RowIndent);
        WriteHiddenValue("Payee", r.DisplayPayee);
        WriteLiteral(RowIndent + "<button type=\"submit\" class=\"gap-pill gap-pill--gray\" title=\"Remove flag\">unflag</button>");
        WriteLiteral(RowClose);
    }
}
