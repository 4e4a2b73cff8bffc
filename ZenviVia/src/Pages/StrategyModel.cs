using System.Text.RegularExpressions;
using ZenviVia.Core;
using ZenviVia.Services;
using ZenviVia.FinanceCore;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

/// <summary>
/// Strategy — renders the saved planning-strategy markdown documents as HTML.
///
/// <para>A partner-scoped request is not redirected: the page loads, but the planning documents
/// are left out and <see cref="HiddenForPartner"/> is set so the view can say so.</para>
/// </summary>
public class StrategyModel : PageModel
{
    private readonly DataService _data;
    public StrategyModel(DataService data) => _data = data;

    /// <summary>
    /// True when a partner loaded the page; no planning documents are rendered then.
    /// </summary>
    public bool HiddenForPartner { get; private set; }

    public string StrategyHtml { get; private set; } = "";
    public string CashFlowHtml { get; private set; } = "";

    public void OnGet()
    {
        // A partner gets an empty page instead of a redirect, so both HTML properties stay "" and
        // the view shows its hidden notice.
        if (_data.IsRequestScopedToPartner)
        {
            HiddenForPartner = true;
            return;
        }
        StrategyHtml = MarkdownOrEmpty("strategy-summary.md");
        CashFlowHtml = MarkdownOrEmpty("cash-flow-summary.md");
    }

    /// <summary>
    /// Missing doc → "" so the view shows its own "not generated yet" empty state. The doc's leading H1
    /// demoted to an H2 so each opens a uniformly-sized section rather than rendering larger than
    /// the section title.
    /// </summary>
    private string MarkdownOrEmpty(string fileName)
    {
        // Checking for the file first keeps a missing doc from ever reaching the renderer, so the
        // view gets "" and shows its empty state.
        if (!System.IO.File.Exists(System.IO.Path.Combine(_data.DataFolder, fileName))) return "";
        var html = _data.ReadMarkdownAsHtml(fileName);
        // Every h1 is demoted, not only the first, and its attributes are kept. Closing tags are
        // swapped in a separate pass because the opening pattern does not match them.
        return Regex.Replace(Regex.Replace(html, "<h1(?<attrs>[^>]*)>", "<h2${attrs}>", RegexOptions.IgnoreCase),
            "</h1>", "</h2>", RegexOptions.IgnoreCase);
    }
}
