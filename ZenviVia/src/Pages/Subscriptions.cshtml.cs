/*
 * Builds the Reports page as HTML. It writes literal markup and encoded model values directly to
 * the page output, in the fixed top-to-bottom order that ExecuteAsync sets. Each Write* method
 * reads one slice of Model and emits one section or panel, and the chart panels work out their SVG
 * geometry inline. Chart dimensions and form or link bodies are shared through one
 * ReportsRenderScope created per render. Partials, forms, anchors and options go through small
 * wrappers that share one execution-context field, so each must begin and end before the next
 * starts. A trailing script and stylesheet close the report stack and show one report panel at a
 * time, chosen from the URL hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace ZenviVia.Pages;

internal sealed partial class Pages_Reports : Microsoft.AspNetCore.Mvc.RazorPages.Page
{
    /// <summary>
    /// Each tag-helper call appends its own numeric suffix to this prefix, which gives the scope
    /// manager a distinct id for every call site. Two calls that share a suffix would share an id,
    /// so a new call site needs a new suffix.
    /// </summary>
    private const string TagHelperIdPrefix = "bf34eb25053ae46fb8b284a4a19cb59171c1d2429c22f72751d9001717b99eb9";

    /// <summary>
    /// The order of the calls below is the order of the page. Requests scoped to a partner skip the
    /// saved-reports block and the business pack. When there is no report activity, the empty state
    /// is written and the method returns before the reports-stack section opens. That early return
    /// also skips ScriptAndStyle, so the panel-switching script never runs on an empty page.
    /// </summary>
    public override async Task ExecuteAsync()
    {
        // One scope per render. Each panel that draws a chart or needs tag-helper body content
        // receives this same instance. Its chart fields are overwritten panel by panel, so they
        // only hold meaning inside the panel that sets them.
        var scope = new ReportsRenderScope();
        scope.Page = this;
        ViewData["Title"] = "Reports";
        // The normalized voice is computed once here, and only the empty state reads it, to pick
        // its title and hint copy.
        string appVoice = AppVoiceTone.Normalize(Prefs.Get().AppVoice);

        // This literal leaves the reports-destination section open so the library grid lands
        // inside it; the next literal after WriteReportLibrary closes it and opens the workbench
        // section.
        WriteLiteral("\r\n<section class=\"hero hero--compact\" data-workbench-header>\r\n    <div class=\"hero__inner\">\r\n        <p class=\"hero__eyebrow\">Reports</p>\r\n        <h1 class=\"hero__title\">Reports with a purpose.</h1>\r\n        <p class=\"hero__lead\">\r\n            Start with the question you are trying to answer, then open the report\r\n            or deeper workspace that carries the right evidence.\r\n        </p>\r\n    </div>\r\n</section>\r\n\r\n<section class=\"container reports-destination\" aria-labelledby=\"reports-library-title\" data-workbench-primary>\r\n    <div class=\"reports-destination__intro\">\r\n        <p class=\"reports-destination__eyebrow\">Report library</p>\r\n        <h2 id=\"reports-library-title\">Pick the job, not the menu.</h2>\r\n        <p>\r\n            Each card names the question it answers, where the numbers come from,\r\n            and whether there is enough history to trust the view yet.\r\n        </p>\r\n    </div>\r\n\r\n");
        WriteReportLibrary();
        WriteLiteral("</section>\r\n\r\n<section class=\"container report-workbench\" aria-labelledby=\"report-workbench-title\">\r\n    <div class=\"report-workbench__intro\">\r\n        <p class=\"reports-destination__eyebrow\">Deeper workbenches</p>\r\n        <h2 id=\"report-workbench-title\">When a report raises a question, this is where you go next.</h2>\r\n    </div>\r\n    <div class=\"report-link-grid\" aria-label=\"Report workbenches\">\r\n");
        WriteCompanionCards();
        WriteLiteral("    </div>\r\n</section>\r\n\r\n");

        // The saved-reports block is for the signed-in owner's own view only. Partner-scoped
        // requests get no custom reports, no save form and no remove buttons.
        if (!Model.Data.IsRequestScopedToPartner)
        {
            await WriteSavedReportsAsync(scope);
        }

        // The briefing cards render even when there is no report activity, because the empty-state
        // check comes after this call.
        WriteBriefing();

        // Everything below this check depends on activity. Without it, the page ends with the
        // empty state, and the reports-stack section and the trailing script and style are never
        // written.
        if (!Model.HasReportActivity)
        {
            await WriteEmptyStateAsync(scope, appVoice);
            return;
        }

        // Opens the reports-stack section that holds every data-report-panel. The matching closing
        // tag is the first text of ScriptAndStyle, so the two writes must stay paired.
        WriteLiteral("\r\n<section class=\"container reports-stack\">\r\n\r\n");
        await WriteMonthlyChangeAsync();
        await WriteCashFlowAsync(scope);
        await WriteDebtPaydownAsync(scope);
        // The promo-cliff panel is optional. When it is absent, its id is not in the page and the
        // script simply has one fewer panel to switch between.
        if (Model.HasBalanceTransferActivity)
        {
            await WriteBalanceTransfersAsync();
        }
        await WriteNetWorthProjectionAsync(scope);
        WriteLiteral("\r\n");
        await WriteYearToDateAsync();
        // The business pack needs both an unscoped request and business activity; a partner-scoped
        // view never sees it, even when business rows exist.
        if (!Model.Data.IsRequestScopedToPartner && Model.HasBusinessReportActivity)
        {
            await WriteBusinessReportsAsync(scope);
        }
        // The goal panel is written only when goal activity exists, so a page with no goals shows
        // no goal stats at all rather than zero counts.
        if (Model.HasGoalReportActivity)
        {
            await WriteGoalsAsync();
        }
        await WriteTaxValleyAsync();
        await WriteSpendingByCategoryAsync(scope);
        // The raw string's line breaks follow the source file, so they are normalized to CRLF to
        // match the "\r\n" used in every other literal on the page.
        WriteLiteral(ScriptAndStyle.ReplaceLineEndings("\r\n"));
        WriteLiteral("\r\n");
    }

    /// <summary>
    /// Picks a lead card, then lists the rest as a ledger. Example: cards [A waiting, B ready, C
    /// ready] give lead B, and a ledger of A then C in their original order. With no ready card,
    /// the first card leads and is styled as waiting.
    /// </summary>
    private void WriteReportLibrary()
    {
        var lead = Model.PrimaryReportCards.FirstOrDefault(card => card.Ready)
            ?? Model.PrimaryReportCards.FirstOrDefault();
        // An empty card list writes nothing, not even the grid wrapper; the surrounding section
        // and its intro text still render from ExecuteAsync.
        if (lead == null)
        {
            return;
        }

        WriteLiteral("        <div class=\"report-card-grid\" aria-label=\"Core reports\">\r\n            <a");
        WriteLiteral(" class=\"report-card report-card--lead ");
        // The readiness class drives the coloured top border on the lead and the status-pill
        // styling in the stylesheet below.
        Write(lead.Ready ? "is-ready" : "is-waiting");
        WriteLiteral("\"");
        // A null Href drops the attribute entirely, leaving an anchor without a link target; the
        // card still renders with its content.
        WriteOptionalAttribute("\r\n               href=\"", lead.Href);
        WriteLiteral("\r\n               data-report-lead>\r\n");
        WriteReportCardContent(lead, "                ");
        WriteLiteral("            </a>\r\n\r\n            <div class=\"report-card-ledger\" aria-label=\"More core reports\">\r\n");
        foreach (var peer in Model.PrimaryReportCards)
        {
            // The lead is skipped by reference, not by value, so only the exact object chosen as
            // the lead is left out of the ledger.
            if (ReferenceEquals(peer, lead))
            {
                continue;
            }

            // The peer class is always non-null, so WriteOptionalAttribute always writes it here;
            // it goes through that helper only to share the quoting.
            string peerClass = "report-card " + (peer.Ready ? "is-ready" : "is-waiting");
            WriteLiteral("                <a");
            WriteOptionalAttribute(" class=\"", peerClass);
            WriteOptionalAttribute(" href=\"", peer.Href);
            WriteLiteral(" data-report-peer>\r\n");
            // Peers pass a deeper pad than the lead so their inner markup indents one level
            // further, matching the extra nesting inside the ledger div.
            WriteReportCardContent(peer, "                    ");
            WriteLiteral("                </a>\r\n");
        }
        WriteLiteral("            </div>\r\n        </div>\r\n");
    }

    /// <summary>
    /// Writes the inner spans of a report card. The pad is prefixed to each emitted line only to
    /// keep the HTML indentation aligned with the caller's nesting. Kicker, status, title, purpose
    /// and CTA label always render; the source line is the only optional part.
    /// </summary>
    private void WriteReportCardContent(ReportDestinationCard card, string pad)
    {
        WriteLiteral(pad + "<span class=\"report-card__topline\">\r\n" + pad + "    <span class=\"report-card__kicker\">");
        Write(card.Kicker);
        WriteLiteral("</span>\r\n" + pad + "    <span class=\"report-card__status\">");
        Write(card.Status);
        WriteLiteral("</span>\r\n" + pad + "</span>\r\n" + pad + "<strong>");
        Write(card.Title);
        WriteLiteral("</strong>\r\n" + pad + "<span class=\"report-card__purpose\">");
        Write(card.Purpose);
        WriteLiteral("</span>\r\n");
        // A null, empty or whitespace-only source leaves out the provenance span. The ledger grid
        // layout still names a source area, so the row just collapses.
        if (!string.IsNullOrWhiteSpace(card.Source))
        {
            WriteLiteral(pad + "    <span class=\"report-card__source\">");
            Write(card.Source);
            WriteLiteral("</span>\r\n");
        }
        WriteLiteral(pad + "<em>");
        Write(card.CtaLabel);
        // The arrow entity is written as a literal, so it is not encoded and displays as a right
        // arrow after the CTA label.
        WriteLiteral(" &rarr;</em>\r\n");
    }

    /// <summary>
    /// Writes one plain link card per companion report, in model order. An empty list writes
    /// nothing inside the grid. Kicker, title and purpose go through Write, which HTML-encodes
    /// strings.
    /// </summary>
    private void WriteCompanionCards()
    {
        foreach (var companion in Model.CompanionReportCards)
        {
            WriteLiteral("            <a class=\"report-link-card\"");
            WriteOptionalAttribute(" href=\"", companion.Href);
            WriteLiteral(">\r\n                <span>");
            Write(companion.Kicker);
            WriteLiteral("</span>\r\n                <strong>");
            Write(companion.Title);
            WriteLiteral("</strong>\r\n                <em>");
            Write(companion.Purpose);
            WriteLiteral("</em>\r\n            </a>\r\n");
        }
    }

    /// <summary>
    /// Renders the custom-reports block. In order, it writes the count header, an optional toast,
    /// the save form, two datalists of suggestions, then either an empty note or one card per saved
    /// report, each with its own remove form.
    /// </summary>
    private async Task WriteSavedReportsAsync(ReportsRenderScope scope)
    {
        WriteLiteral("    <section class=\"container saved-reports\" id=\"custom-reports\" aria-labelledby=\"custom-reports-title\" data-saved-reports>\r\n        <header class=\"saved-reports__head\">\r\n            <div>\r\n                <p class=\"reports-destination__eyebrow\">Custom reports</p>\r\n                <h2 id=\"custom-reports-title\">Save the ledger view you come back to.</h2>\r\n                <p>Name a set of transaction filters once. Relative windows such as This month and Last 30 days move forward automatically.</p>\r\n            </div>\r\n            <span>Local · ");
        // The saved count is printed against a fixed 24 that lives in the markup rather than in
        // the model.
        Write(Model.SavedReportCards.Count);
        WriteLiteral("/24 saved</span>\r\n        </header>\r\n\r\n");
        // A toast appears only for a non-blank message. It sits in a role="status" div so
        // assistive tech announces it.
        if (!string.IsNullOrWhiteSpace(Model.SavedReportToast))
        {
            WriteLiteral("            <div class=\"saved-reports__toast\" role=\"status\">");
            Write(Model.SavedReportToast);
            WriteLiteral("</div>\r\n");
        }
        WriteLiteral("\r\n        <div class=\"saved-reports__layout\">\r\n            ");
        // The save form's body comes from the scope's SaveReportFormContent callback. It is passed
        // the method, a page handler and one extra HTML attribute.
        await WriteFormAsync("32171", scope.SaveReportFormContent, __tagHelperAttribute_27, __tagHelperAttribute_28, __tagHelperAttribute_29);
        WriteLiteral("\r\n\r\n            <datalist id=\"saved-report-categories\">\r\n");
        // Each category becomes an option inside a datalist. Inputs that name the list by its id
        // then offer these values as suggestions; duplicate names would simply appear twice.
        foreach (string category in Model.ReportCategories)
        {
            WriteLiteral(" ");
            await WriteOptionAsync("76173", category);
            WriteLiteral(" ");
        }
        WriteLiteral("            </datalist>\r\n            <datalist id=\"saved-report-accounts\">\r\n");
        // The account datalist is built the same way as the category one, from
        // Model.ReportAccounts in model order.
        foreach (string account in Model.ReportAccounts)
        {
            WriteLiteral(" ");
            await WriteOptionAsync("78298", account);
            WriteLiteral(" ");
        }
        WriteLiteral("            </datalist>\r\n\r\n            <div class=\"saved-report-list\" aria-label=\"Saved reports\">\r\n");
        // With zero saved reports, the list shows a short explanation in place of cards, so the
        // remove forms never render.
        if (Model.SavedReportCards.Count == 0)
        {
            WriteLiteral("                    <div class=\"saved-report-list__empty\">\r\n                        <strong>No saved reports yet.</strong>\r\n                        <span>Your first named filter will stay here as a direct route into its supporting rows.</span>\r\n                    </div>\r\n");
        }
        else
        {
            foreach (var card in Model.SavedReportCards)
            {
                // Each card gets its own scope that holds the parent scope and that card. The
                // remove form's body callback can then read the card it belongs to rather than a
                // shared loop variable.
                var cardScope = new SavedReportCardScope();
                cardScope.Parent = scope;
                cardScope.card = card;
                WriteLiteral("                        <article class=\"saved-report-card\">\r\n                            <div>\r\n                                <span>");
                // "N0" groups thousands in the current culture with no decimals, and Plural adds
                // "s" for every count except exactly 1. Example: 1234 gives "1,234 matching rows",
                // and 1 gives "1 matching row".
                Write(card.MatchCount.ToString("N0"));
                WriteLiteral(" matching row");
                Write(Plural(card.MatchCount));
                WriteLiteral(" now</span>\r\n                                <h3>");
                Write(card.Report.Name);
                WriteLiteral("</h3>\r\n                                <p>");
                // The description is built against the server's current date. A saved relative
                // window is therefore described for today on every render, not for the day it was
                // saved.
                Write(card.Report.Describe(DateTime.Today));
                WriteLiteral("</p>\r\n                            </div>\r\n                            <div class=\"saved-report-card__actions\">\r\n                                <a class=\"btn btn--sm btn--primary\"");
                WriteOptionalAttribute(" href=\"", card.Href);
                WriteLiteral(">Open evidence &rarr;</a>\r\n                                <details class=\"saved-report-card__remove\">\r\n                                    <summary class=\"btn btn--sm btn--ghost\">Remove</summary>\r\n                                    <div class=\"saved-report-card__remove-body\">\r\n                                        <p>Removes this saved report only. The transaction rows stay untouched.</p>\r\n                                        ");
                // The remove form passes the method attribute and one different HTML attribute
                // from the save form, and its body comes from the card scope rather than the page
                // scope.
                await WriteFormAsync("83541", cardScope.RemoveReportFormContent, __tagHelperAttribute_27, __tagHelperAttribute_30);
                WriteLiteral("\r\n                                    </div>\r\n                                </details>\r\n                            </div>\r\n                        </article>\r\n");
            }
        }
        WriteLiteral("            </div>\r\n        </div>\r\n    </section>\r\n");
    }

    /// <summary>
    /// Writes one link card per briefing item, in model order. An empty item list still writes the
    /// section heading and an empty grid.
    /// </summary>
    private void WriteBriefing()
    {
        WriteLiteral("\r\n<section class=\"container report-briefing\" aria-labelledby=\"report-briefing-title\">\r\n    <div class=\"report-workbench__intro\">\r\n        <p class=\"reports-destination__eyebrow\">Briefing</p>\r\n        <h2 id=\"report-briefing-title\">What is worth opening first?</h2>\r\n    </div>\r\n    <div class=\"report-briefing-grid\" aria-label=\"Report briefing\">\r\n");
        foreach (var item in Model.ReportBriefItems)
        {
            WriteLiteral("            <a class=\"report-briefing-card report-briefing-card--");
            // The tone becomes a class modifier. The stylesheet colours good, watch and model; any
            // other tone keeps the default left border.
            Write(item.Tone);
            WriteLiteral("\"");
            WriteOptionalAttribute(" href=\"", item.Href);
            WriteLiteral(">\r\n                <span>");
            Write(item.Label);
            WriteLiteral("</span>\r\n                <strong>");
            Write(item.Title);
            WriteLiteral("</strong>\r\n                <em>");
            Write(item.Detail);
            WriteLiteral("</em>\r\n            </a>\r\n");
        }
        WriteLiteral("    </div>\r\n</section>\r\n\r\n");
    }

    /// <summary>
    /// The empty state has two variants. Partner-scoped requests get fixed copy and no actions.
    /// Everyone else gets voice-dependent copy, two action links, the list of what unlocks reports,
    /// and possibly a demo-load partial.
    /// </summary>
    private async Task WriteEmptyStateAsync(ReportsRenderScope scope, string appVoice)
    {
        if (Model.Data.IsRequestScopedToPartner)
        {
            WriteLiteral("        <section class=\"container\" id=\"reports-empty\">\r\n            <div class=\"empty-state\">\r\n                <div class=\"empty-state__icon\">");
            // The icon helper's result is written through Write, so its markup is emitted as the
            // helper built it.
            Write(IconHtmlHelper.Icon(Html, "chart-bar", 36, null));
            WriteLiteral("</div>\r\n                <p class=\"empty-state__title\">Nothing in your view has activity yet</p>\r\n                <p class=\"empty-state__hint\">\r\n                    Reports build from the accounts and transactions in your view — your accounts plus\r\n                    joint ones. Once those carry a month or two of history, the views fill in here.\r\n                </p>\r\n            </div>\r\n        </section>\r\n");
            // Returning here keeps partner-scoped viewers away from the action links and the
            // demo-load offer below.
            return;
        }

        WriteLiteral("    <section class=\"container\" id=\"reports-empty\">\r\n        <div class=\"empty-state\">\r\n            <div class=\"empty-state__icon\">");
        Write(IconHtmlHelper.Icon(Html, "chart-bar", 36, null));
        WriteLiteral("</div>\r\n            <p class=\"empty-state__title\">");
        // Title and hint text are looked up by key with the normalized voice from ExecuteAsync.
        // Both use the Safe context, so the same voice can yield different wording in other
        // contexts.
        Write(AppVoiceCopy.Text("reports.empty.title", appVoice, AppVoiceContext.Safe));
        WriteLiteral("</p>\r\n            <p class=\"empty-state__hint\">\r\n                ");
        Write(AppVoiceCopy.Text("reports.empty.hint", appVoice, AppVoiceContext.Safe));
        WriteLiteral("\r\n            </p>\r\n            <div class=\"empty-state__actions\">\r\n                ");
        // The two action anchors pass different attribute pairs, and each takes its body text from
        // its own scope callback.
        await WriteAnchorAsync("92120", scope.EmptyStatePrimaryLinkContent, __tagHelperAttribute_31, __tagHelperAttribute_32);
        WriteLiteral("\r\n                ");
        await WriteAnchorAsync("93420", scope.EmptyStateSecondaryLinkContent, __tagHelperAttribute_33, __tagHelperAttribute_34);
        WriteLiteral("\r\n            </div>\r\n            <div class=\"report-empty-proof\" aria-label=\"What unlocks reports\">\r\n                <span>\r\n                    <strong>Transactions</strong>\r\n                    <em>cash-flow and spending reports</em>\r\n                </span>\r\n                <span>\r\n                    <strong>Monthly close</strong>\r\n                    <em>balance movement and net-worth history</em>\r\n                </span>\r\n                <span>\r\n                    <strong>Two snapshots</strong>\r\n                    <em>month-over-month comparisons</em>\r\n                </span>\r\n            </div>\r\n            <p class=\"empty-state__hint report-empty__manual-note\">\r\n                Already added accounts and balances by hand? The balance-history reports compare one\r\n                monthly snapshot against the next, so they start filling in at your second one.\r\n            </p>\r\n");
        // The demo-load partial is offered only when the data layer says so. It is written inside
        // the empty-state div, before that div closes.
        if (Model.Data.ShouldOfferDemoLoad())
        {
            WriteLiteral("                ");
            await WritePartialAsync("95874", __tagHelperAttribute_35);
            WriteLiteral("\r\n");
        }
        WriteLiteral("        </div>\r\n    </section>\r\n");
    }

    /// <summary>
    /// Renders the "what changed this month" panel. With no flow history and no comparable balance
    /// history, only a hint appears. Otherwise it shows the continuity note, the money-in and
    /// money-out cards, an optional net-flow card, the net-worth movement card and an optional
    /// movers table. The advisor-packet link that follows does not depend on history.
    /// </summary>
    private async Task WriteMonthlyChangeAsync()
    {
        var change = Model.Change;
        WriteLiteral("<div class=\"panel\" id=\"report-monthly-change\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n    <h2 class=\"panel__title\">What changed this month <span class=\"panel__title-sub\">");
        Write(change.ThisSpanLabel);
        WriteLiteral(" vs ");
        Write(change.PriorSpanLabel);
        WriteLiteral(" — the same stretch of last month</span>\r\n        ");
        // The provenance partial sits inside the h2, so it renders next to the title.
        await WritePartialAsync("98320", __tagHelperAttribute_36, Model.ChangeProvenance);
        WriteLiteral("\r\n    </h2>\r\n    <p class=\"panel__hint\">The question this answers: did anything move since last month — and was it income, spending, or account balances?</p>\r\n\r\n");

        // Both histories must be missing for the hint. If either one exists, the stat cards
        // render, and the missing side shows its own placeholder further down.
        if (!change.HasFlowHistory && !change.HasComparableBalanceHistory)
        {
            WriteLiteral("        <p class=\"panel__hint\" style=\"margin-top:8px;\">\r\n            This view needs two months of history side by side — after another month of imports\r\n            (and a monthly close or two), the comparison fills in here.\r\n        </p>\r\n");
        }
        else
        {
            // The continuity note is written only in the branch with some history, above the stat
            // row.
            WriteContinuityNote();

            WriteLiteral("        <div class=\"stat-row\" style=\"margin-top:12px;\">\r\n            <div class=\"stat-card\">\r\n                <div class=\"stat-card__label\">Money in</div>\r\n                <div class=\"stat-card__value\">");
            Write(FormatMoney(change.IncomeThis));
            WriteLiteral("</div>\r\n                <div class=\"stat-card__sub\">vs ");
            Write(FormatMoney(change.IncomePrior));
            WriteLiteral(" (");
            // Income and spend deltas treat zero as positive, so an unchanged month reads "+$0".
            // Example: income 5,200 against 4,800 prints "vs $4,800 (+$400)".
            Write(Sign(change.IncomeDelta >= 0m));
            Write(FormatMoney(Math.Abs(change.IncomeDelta)));
            WriteLiteral(")</div>\r\n                <a class=\"report-evidence-link\"");
            WriteOptionalAttribute(" href=\"", Model.ThisMonthMoneyInHref);
            WriteLiteral(">Open supporting rows &rarr;</a>\r\n            </div>\r\n            <div class=\"stat-card\">\r\n                <div class=\"stat-card__label\">Money out</div>\r\n                <div class=\"stat-card__value\">");
            Write(FormatMoney(change.SpendThis));
            WriteLiteral("</div>\r\n                <div class=\"stat-card__sub\">vs ");
            Write(FormatMoney(change.SpendPrior));
            WriteLiteral(" (");
            Write(Sign(change.SpendDelta >= 0m));
            Write(FormatMoney(Math.Abs(change.SpendDelta)));
            WriteLiteral(")</div>\r\n                <a class=\"report-evidence-link\"");
            WriteOptionalAttribute(" href=\"", Model.ThisMonthMoneyOutHref);
            WriteLiteral(">Open supporting rows &rarr;</a>\r\n            </div>\r\n");

            // Net flow needs flow history, because it is built from the income and spend figures.
            // Example: this month 5,000 in and 4,200 out gives +$800; prior 4,800 in and 4,500 out
            // gives +$300; the delta is +$500.
            if (change.HasFlowHistory)
            {
                decimal netThis = change.IncomeThis - change.SpendThis;
                decimal netPrior = change.IncomePrior - change.SpendPrior;
                decimal netDelta = netThis - netPrior;
                WriteLiteral("                <div class=\"stat-card\" data-report-net-flow>\r\n                    <div class=\"stat-card__label\">Net flow</div>\r\n                    <div class=\"stat-card__value\">");
                Write(SignedMoney(netThis));
                WriteLiteral("</div>\r\n                    <div class=\"stat-card__sub\">vs ");
                Write(SignedMoney(netPrior));
                WriteLiteral(" (");
                Write(Sign(netDelta >= 0m));
                Write(FormatMoney(Math.Abs(netDelta)));
                WriteLiteral(") · money in minus money out</div>\r\n                </div>\r\n");
            }

            WriteLiteral("            <div class=\"stat-card\">\r\n                <div class=\"stat-card__label\">Net worth movement</div>\r\n");
            // With comparable balance history, an exact zero move prints "$0" with no sign and the
            // "about where it was" line. Any other move gets a "+" or minus prefix before its
            // absolute value.
            if (change.HasComparableBalanceHistory)
            {
                WriteLiteral("                    <div class=\"stat-card__value\">");
                Write(change.NetWorthMove == 0m
                    ? "$0"
                    : Sign(change.NetWorthMove > 0m) + FormatMoney(Math.Abs(change.NetWorthMove)));
                WriteLiteral("</div>\r\n                    <div class=\"stat-card__sub\">");
                Write(change.NetWorthMove == 0m
                    ? "about where it was, vs the prior balance snapshot"
                    : "across your net-worth accounts since the prior balance snapshot");
                WriteLiteral("</div>\r\n");
                // Only moves that have a delta and count toward net worth are listed, and only the
                // first three in model order. The model's sort decides which three appear.
                var accountMoves = change.AccountMoves
                    .Where(m => m.DeltaAmount.HasValue && m.CountsTowardNetWorthMove)
                    .Take(3)
                    .ToList();
                if (accountMoves.Count > 0)
                {
                    WriteLiteral("                        <div class=\"stat-card__sub\" data-report-account-moves>\r\n                            ");
                    // Each move reads name, sign, amount, joined by a middle dot. Example:
                    // Checking up 120 and Visa down 80 render as "Checking +$120 · Visa −$80".
                    Write(string.Join(" · ", accountMoves.Select(m =>
                        m.AccountName + " " + Sign(m.DeltaAmount.Value >= 0m) + FormatMoney(Math.Abs(m.DeltaAmount.Value)))));
                    WriteLiteral("\r\n                        </div>\r\n");
                }
            }
            else
            {
                // Without two balance snapshots, the value is a dash, and the evidence link below
                // still points at balance history.
                WriteLiteral("                    <div class=\"stat-card__value\">—</div>\r\n                    <div class=\"stat-card__sub\">needs two balance snapshots to compare</div>\r\n");
            }
            WriteLiteral("                <a class=\"report-evidence-link\" href=\"/MonthlyClose#money-state-close\">Open balance history &rarr;</a>\r\n            </div>\r\n        </div>\r\n");

            // The movers table appears only when there is at least one mover. Its column headers
            // reuse the same span labels as the panel title.
            if (change.Movers.Count > 0)
            {
                WriteLiteral("            <table class=\"sim-table\" style=\"margin-top:14px;\">\r\n                <thead>\r\n                    <tr>\r\n                        <th>Biggest spending movers</th>\r\n                        <th style=\"text-align:right;\">");
                Write(change.PriorSpanLabel);
                WriteLiteral("</th>\r\n                        <th style=\"text-align:right;\">");
                Write(change.ThisSpanLabel);
                WriteLiteral("</th>\r\n                        <th style=\"text-align:right;\">Change</th>\r\n                    </tr>\r\n                </thead>\r\n                <tbody>\r\n");
                foreach (var mover in change.Movers)
                {
                    WriteLiteral("                        <tr>\r\n                            <td><a class=\"report-evidence-link\"");
                    // The category and current-amount links pass false and the prior-amount link
                    // passes true, so each figure opens its own period's supporting rows.
                    WriteOptionalAttribute(" href=\"", Model.MonthlySpendingEvidenceHref(mover.Category, false));
                    WriteLiteral(">");
                    Write(mover.Category);
                    WriteLiteral("</a></td>\r\n                            <td style=\"text-align:right;\"><a class=\"report-evidence-link\"");
                    WriteOptionalAttribute(" href=\"", Model.MonthlySpendingEvidenceHref(mover.Category, true));
                    WriteLiteral(">");
                    Write(FormatMoney(mover.Prior));
                    WriteLiteral("</a></td>\r\n                            <td style=\"text-align:right;\"><a class=\"report-evidence-link\"");
                    WriteOptionalAttribute(" href=\"", Model.MonthlySpendingEvidenceHref(mover.Category, false));
                    WriteLiteral(">");
                    Write(FormatMoney(mover.This));
                    WriteLiteral("</a></td>\r\n                            <td style=\"text-align:right;color:");
                    // Spending that rose is coloured red and anything else green, since a higher
                    // spend is the movement worth a second look.
                    Write(mover.Delta > 0m ? "var(--red)" : "var(--green)");
                    WriteLiteral(";\">\r\n                                ");
                    Write(Sign(mover.Delta > 0m));
                    Write(FormatMoney(Math.Abs(mover.Delta)));
                    WriteLiteral("\r\n                            </td>\r\n                        </tr>\r\n");
                }
                WriteLiteral("                </tbody>\r\n            </table>\r\n            <p class=\"panel__hint\">Movement, not judgment — a higher month is often a planned one (insurance, travel, annual bills).</p>\r\n");
            }
        }

        WriteLiteral("\r\n");
        // The advisor-packet download is hidden from partner-scoped requests, like the other
        // owner-only blocks, even when history exists.
        if (!Model.Data.IsRequestScopedToPartner)
        {
            WriteLiteral("        <p style=\"margin:14px 0 0;\">\r\n            <a class=\"btn btn--ghost\" href=\"/Reports?handler=AdvisorPacket\">Download the advisor packet (PDF) →</a>\r\n            <span class=\"panel__hint\" style=\"display:inline;margin-left:8px;\">accounts, cash flow, debts, retirement inputs, and goals — one document for an advisor or CPA meeting</span>\r\n        </p>\r\n");
        }
        WriteLiteral("</div>\r\n\r\n");
    }

    /// <summary>
    /// Writes the "since your last recorded balance" note, but only when the model has one. The win
    /// note and the crossing line are each optional and independent of each other.
    /// </summary>
    private void WriteContinuityNote()
    {
        var continuity = Model.Continuity;
        if (!continuity.HasSinceLastClose)
        {
            return;
        }

        WriteLiteral("            <div role=\"note\" aria-label=\"Since your last recorded balance\" style=\"margin-top:10px;\">\r\n                <p style=\"margin:0;font-size:14px;line-height:1.5;color:var(--ink-2);\">");
        Write(continuity.SinceLastCloseLine);
        WriteLiteral("</p>\r\n");
        if (continuity.HasWinNote)
        {
            WriteLiteral("                    <p style=\"margin:3px 0 0;font-size:12.5px;line-height:1.5;color:var(--ink-3);\">");
            Write(continuity.WinNote);
            WriteLiteral("</p>\r\n");
        }
        if (continuity.HasCrossing)
        {
            // The inline SVG is marked aria-hidden and drawn in the accent colour through inline
            // styles, so the crossing text beside it is what assistive tech reads.
            WriteLiteral("                    <p style=\"display:flex;align-items:center;gap:8px;margin:6px 0 0;font-size:13px;line-height:1.45;color:var(--ink-2);font-weight:600;\">\r\n                        <span aria-hidden=\"true\" style=\"flex:none;display:inline-flex;line-height:0;\">\r\n                            <svg viewBox=\"0 0 28 28\" width=\"19\" height=\"19\" fill=\"none\" stroke-linecap=\"round\" stroke-linejoin=\"round\">\r\n                                <line x1=\"3\" y1=\"20.5\" x2=\"25.5\" y2=\"20.5\" stroke=\"currentColor\" stroke-width=\"1.2\" stroke-dasharray=\"2 2.6\" opacity=\".42\" />\r\n                                <path d=\"M3.4 5.8 C 11 8, 16 17.6, 21.4 20 C 22.6 20.4, 23.6 20.5, 24.6 20.5\" style=\"stroke:var(--accent)\" stroke-width=\"2.4\" />\r\n                                <circle cx=\"24.6\" cy=\"20.5\" r=\"3.6\" style=\"fill:var(--accent)\" opacity=\".22\" />\r\n                                <circle cx=\"24.6\" cy=\"20.5\" r=\"1.9\" style=\"fill:var(--accent)\" />\r\n                            </svg>\r\n                        </span>\r\n                        <span>");
            Write(continuity.CrossingLine);
            WriteLiteral("</span>\r\n                    </p>\r\n");
        }
        WriteLiteral("            </div>\r\n");
    }

    /// <summary>
    /// Renders the cash-flow panel in two parts. First comes the Living Sankey built from the
    /// monthly plan, or a hint when there is no plan. Then comes a waterfall SVG of WaterfallSteps,
    /// plus an optional warning when planned debt minimums fall below tracked ones.
    /// </summary>
    private async Task WriteCashFlowAsync(ReportsRenderScope scope)
    {
        WriteLiteral("<div class=\"panel\" id=\"report-cash-flow\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n    <h2 class=\"panel__title\">Where every dollar goes <span class=\"panel__title-sub\">Living Sankey + monthly cash flow waterfall</span>\r\n        ");
        await WritePartialAsync("120333", __tagHelperAttribute_36, Model.CashFlowProvenance);
        WriteLiteral("\r\n    </h2>\r\n    <p class=\"panel__hint\">The question this answers: when a planned month's income lands, which lanes claim it before anything flexible happens?</p>\r\n");

        var map = Model.CashFlowMap;
        var plan = Model.CashAfterExpenses;
        if (map.HasPlan)
        {
            WriteLiteral("        <div class=\"report-sankey\" aria-label=\"Living Sankey for the monthly cash flow plan\">\r\n            <div class=\"report-sankey__source\">\r\n                <span>Planned income</span>\r\n                <strong>");
            Write(FormatMoney(map.MonthlyIncome));
            WriteLiteral("</strong>\r\n                <em>from active recurring income rows</em>\r\n            </div>\r\n            <div class=\"report-sankey__streams\" aria-label=\"Planned outflow lanes\">\r\n");
            foreach (var segment in map.Segments)
            {
                // Each lane carries its share as an inline custom property. The stylesheet reads
                // it as width: max(5px, var(--share)), so even a tiny share keeps a visible
                // sliver.
                string shareStyle = "--share:" + segment.ShareStyle;
                // A bare hash anchor points into the Cash Flow plan view, so it is prefixed with
                // that page. Example: "#housing" becomes "/CashFlow?view=plan#housing". Any other
                // href is used unchanged.
                string laneHref = segment.Href.StartsWith("#", StringComparison.Ordinal)
                    ? "/CashFlow?view=plan" + segment.Href
                    : segment.Href;
                WriteLiteral("                    <a class=\"report-sankey-lane report-sankey-lane--");
                Write(segment.Tone);
                WriteLiteral("\"");
                WriteOptionalAttribute(" href=\"", laneHref);
                WriteOptionalAttribute(" style=\"", shareStyle);
                WriteLiteral(">\r\n                        <span class=\"report-sankey-lane__fill\" aria-hidden=\"true\"></span>\r\n                        <span class=\"report-sankey-lane__label\">\r\n                            <strong>");
                Write(segment.Label);
                WriteLiteral("</strong>\r\n                            <em>");
                Write(segment.Detail);
                WriteLiteral("</em>\r\n                        </span>\r\n                        <span class=\"report-sankey-lane__amount\">");
                Write(FormatMoney(segment.Amount));
                WriteLiteral("</span>\r\n                    </a>\r\n");
            }
            WriteLiteral("            </div>\r\n            <div class=\"report-sankey__outcomes\" aria-label=\"Plan outcomes\">\r\n                <div>\r\n                    <span>Kept ready</span>\r\n                    <strong>");
            // Floor and room-to-direct amounts use the plan's own money format rather than
            // FormatMoney, so their rounding follows the allocation's format string.
            Write(plan.FloorAmount.ToString(plan.MonthlyAllocation.MoneyFormat));
            WriteLiteral("</strong>\r\n                    <em>");
            Write(plan.FloorIsObligationDriven ? "dated obligations set it" : "reserve sets it");
            WriteLiteral("</em>\r\n                </div>\r\n                <div");
            // A negative cash-left adds the is-watch class for the red background. Otherwise an
            // empty string is passed, which still writes an empty class attribute, because only
            // null is skipped.
            WriteOptionalAttribute(" class=\"", map.CashLeft < 0m ? "is-watch" : "");
            WriteLiteral(">\r\n                    <span>");
            Write(map.CashLeft >= 0m ? "Left after plan" : "Gap to close");
            WriteLiteral("</span>\r\n                    <strong>");
            Write(FormatMoney(map.CashLeft));
            WriteLiteral("</strong>\r\n                    <em>");
            Write(plan.AvailableForExtraDebtPaydown.ToString(plan.MonthlyAllocation.MoneyFormat));
            WriteLiteral(" room to direct after uncovered tracked minimums and money kept ready</em>\r\n                </div>\r\n            </div>\r\n        </div>\r\n        <p class=\"panel__hint\">\r\n            Living Sankey uses the same monthly plan facts as Cash Flow: income, active recurring rows, and debt-service plan rows. Its raw net is before uncovered tracked minimums and money kept ready; Room to direct includes both. This is a plan-side map, not a bank-sync feed. Open Cash Flow to review the rows behind each lane.\r\n        </p>\r\n");
        }
        else
        {
            WriteLiteral("        <p class=\"panel__hint\">\r\n            Living Sankey appears once the recurring plan has income or outflow rows. Until then, there is no planned month to map.\r\n        </p>\r\n");
        }

        // The plot runs from x=40 to x=864 inside the 880-wide viewBox, so 824 is the usable
        // width. The plot's 200-unit height spans y=24 to y=224 of the 280-unit height.
        const int plotWidth = 824;
        scope.wfInnerH = 200;
        var steps = Model.WaterfallSteps;
        // Each bar gets an equal slot minus a 10-unit gap. Example: 4 steps give 824 / 4 − 10 =
        // 196 units per bar. The 60 fallback only applies when there are no steps, and then no
        // bars are drawn.
        decimal barWidth = steps.Count > 0 ? (decimal)plotWidth / steps.Count - 10m : 60m;
        decimal running = 0m;
        var bars = new List<(string Label, decimal Amount, string Kind, decimal Low, decimal High)>();
        // Builds each bar's low and high from a running total. Example: income 5,000 gives bar
        // 0–5,000 with running at 5,000; expense 2,000 gives 3,000–5,000 and running 3,000;
        // expense 1,000 gives 2,000–3,000 and running 2,000; net 2,000 gives 0–2,000.
        foreach (var step in steps)
        {
            decimal low;
            decimal high;
            // An income step restarts the running total at its own amount, so a second income step
            // resets the total rather than adding to it.
            if (step.Kind == "income")
            {
                low = 0m;
                high = step.Amount;
                running = step.Amount;
            }
            else if (step.Kind == "net")
            {
                low = 0m;
                high = step.Amount;
            }
            else
            {
                low = running - step.Amount;
                high = running;
                running -= step.Amount;
            }
            bars.Add((step.Label, step.Amount, step.Kind, low, high));
        }
        // The top of the scale is the highest bar edge, compared again with the first step's
        // amount. The bottom is never above zero, so a negative net bar extends the axis below the
        // zero line. With no bars, both ends are 0.
        scope.wfMax = bars.Count > 0
            ? (double)Math.Max(bars.Max(b => Math.Max(b.Low, b.High)), steps[0].Amount)
            : 0d;
        scope.wfMin = bars.Count > 0
            ? (double)Math.Min(0m, bars.Min(b => Math.Min(b.Low, b.High)))
            : 0d;
        // When every value is equal, for example all zero, the range is widened to exactly 1. The
        // five tick labels then still differ and the span stays non-zero.
        if (scope.wfMax == scope.wfMin)
        {
            scope.wfMax = scope.wfMin + 1d;
        }

        WriteLiteral("    <svg viewBox=\"0 0 880 280\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;height:auto;display:block;\">\r\n");
        // Five gridlines sit at y = 24, 74, 124, 174 and 224. Example: a range of 0 to 5,000
        // labels them 5,000, 3,750, 2,500, 1,250 and 0, from top to bottom.
        for (int tick = 0; tick <= 4; tick++)
        {
            decimal gridY = 24m + (decimal)(scope.wfInnerH * tick) / 4m;
            double tickValue = scope.wfMax - (scope.wfMax - scope.wfMin) * tick / 4d;
            string gridYText = Coord(gridY);
            string labelY = Coord(gridY + 4m);
            WriteLiteral("            <line x1=\"40\" y1=\"");
            Write(gridYText);
            WriteLiteral("\" x2=\"864\" y2=\"");
            Write(gridYText);
            WriteLiteral("\" class=\"chart-grid\" stroke-width=\"1\"/>\r\n");
            // Html.Raw writes the axis label as-is; the only interpolated values are a coordinate
            // and a formatted amount.
            Write(Html.Raw($"<text x=\"34\" y=\"{labelY}\" text-anchor=\"end\" font-size=\"10\" class=\"chart-axis\">{FormatMoney((decimal)tickValue)}</text>"));
        }

        for (int i = 0; i < bars.Count; i++)
        {
            var (label, amount, kind, low, high) = bars[i];
            // Bars are placed left to right in fixed slots. Example: with 196-unit bars, bar 2
            // starts at 40 + 2 × 206 = 452.
            decimal x = 40m + i * (barWidth + 10m);
            // The bar's top is the y of its higher edge, and its height is the pixel distance
            // between both edges, so bars below zero still get a positive height.
            decimal top = scope.WaterfallY(Math.Max(low, high));
            decimal height = Math.Abs(scope.WaterfallY(high) - scope.WaterfallY(low));
            // Income bars and non-negative net bars are coloured positive; outflow bars and a
            // negative net bar are coloured negative.
            string tone = kind == "income" || (kind == "net" && amount >= 0m) ? "pos" : "neg";
            string centerX = Coord(x + barWidth / 2m);
            string valueY = Coord(top - 4m);
            // The value label gets a minus only for steps whose kind is exactly "expense"; other
            // subtracted kinds show their plain amount.
            string minus = kind == "expense" ? "−" : "";
            // Category labels sit 14 units below the plot bottom: 24 + 200 + 14 = 238. They are
            // then rotated −25° around their anchor so long names do not collide.
            int labelY = 24 + scope.wfInnerH + 14;

            WriteLiteral("            <rect x=\"");
            Write(Coord(x));
            WriteLiteral("\" y=\"");
            Write(Coord(top));
            WriteLiteral("\" width=\"");
            Write(Coord(barWidth));
            WriteLiteral("\" height=\"");
            // Heights are floored at 2 units so a zero-amount step still shows as a thin bar
            // instead of disappearing.
            Write(Coord(Math.Max(2m, height)));
            WriteLiteral("\" class=\"cfill-");
            Write(tone);
            WriteLiteral("\" fill-opacity=\"0.85\" rx=\"2\"/>\r\n");
            // The value label formats with "C0" directly, the same format FormatMoney uses. It
            // sits 4 units above the bar's top.
            Write(Html.Raw($"<text x=\"{centerX}\" y=\"{valueY}\" text-anchor=\"middle\" font-size=\"10\" font-weight=\"700\" class=\"ctext-{tone}\">{minus}{amount.ToString("C0")}</text>"));
            WriteLiteral($"<text x=\"{centerX}\" y=\"{labelY}\" text-anchor=\"end\" font-size=\"10\" class=\"chart-axis\" transform=\"rotate(-25 {centerX} {labelY})\">");
            Write(label);
            WriteLiteral("</text>");

            // A dashed connector joins each bar to the next at the running total, except into a
            // net bar, which starts from zero instead of continuing the chain.
            if (i < bars.Count - 1 && bars[i + 1].Kind != "net")
            {
                decimal nextX = 40m + (i + 1) * (barWidth + 10m);
                // After income, the chain continues from the bar's top; after an outflow, it
                // continues from its low edge, which is the new running total.
                decimal level = kind == "income" ? scope.WaterfallY(high) : scope.WaterfallY(low);
                WriteLiteral("                <line x1=\"");
                Write(Coord(x + barWidth));
                WriteLiteral("\" y1=\"");
                Write(Coord(level));
                WriteLiteral("\" x2=\"");
                Write(Coord(nextX));
                WriteLiteral("\" y2=\"");
                Write(Coord(level));
                WriteLiteral("\" class=\"chart-zero\" stroke-width=\"1\" stroke-dasharray=\"3 3\"/>\r\n");
            }
        }
        WriteLiteral("    </svg>\r\n    <p class=\"panel__hint\">\r\n        Green bar = monthly income. Red bars = each expense category pulling that down.\r\n        The last bar is what's left over. If it's red, expenses outrun income for the month.\r\n    </p>\r\n");

        // The warning appears when the plan budgets less for debt than the tracked minimums
        // require. It quotes both monthly totals and the shortfall that the debt-service bar
        // under-reports.
        if (plan.PlanUnderbudgetsDebt)
        {
            WriteLiteral("        <p class=\"panel__hint\">\r\n            ");
            Write(IconHtmlHelper.Icon(Html, "alert-triangle", 16, null));
            WriteLiteral(" Your recurring plan budgets <strong>");
            Write(FormatMoney(plan.PlannedDebtMinimums));
            WriteLiteral("/mo</strong> toward debt, but your tracked minimums total <strong>");
            Write(FormatMoney(plan.TrackedDebtMinimums));
            WriteLiteral("/mo</strong>. The debt-service bar above only reflects the planned amount, so it reads about <strong>");
            Write(FormatMoney(plan.DebtMinimumShortfall));
            WriteLiteral("/mo light</strong> until your recurring plan matches your real minimums.\r\n        </p>\r\n");
        }
        WriteLiteral("</div>\r\n\r\n");
    }

    /// <summary>
    /// Renders one row per debt in DebtPaydown, each with a bar scaled to months-to-payoff, plus an
    /// explainer and a closing hint. When the list is empty, it shows a celebratory "no outstanding
    /// debts" line instead.
    /// </summary>
    private async Task WriteDebtPaydownAsync(ReportsRenderScope scope)
    {
        WriteLiteral("<div class=\"panel\" id=\"report-debt-paydown\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n    <h2 class=\"panel__title\">Debt paydown timeline <span class=\"panel__title-sub\">");
        Write(Model.DebtPaydown.Count);
        WriteLiteral(" debt");
        Write(Plural(Model.DebtPaydown.Count));
        WriteLiteral(" at current payment pace</span>\r\n        ");
        await WritePartialAsync("144700", __tagHelperAttribute_36, Model.DebtPaydownProvenance);
        WriteLiteral("\r\n        <button type=\"button\" class=\"explain__btn\" aria-label=\"Explain debt paydown timeline\">?</button>\r\n    </h2>\r\n    <p class=\"panel__hint\">The question this answers: at today's payment pace, when does each debt actually clear?</p>\r\n    <div class=\"explain__body\">\r\n        <strong>Cards get a quick principal-only estimate; loans follow their payment schedule.</strong>\r\n        <em>Credit cards:</em> we project at your current <strong>minimum payment</strong>, held flat (or about 2% of the balance when no minimum is recorded). We do <strong>not</strong> subtract monthly interest, so any card carrying an APR will take <em>longer</em> than shown — read this as a best-case, principal-only pace, not a payoff promise. A card on a 0% balance-transfer promo is closer to real; the <em>Balance Transfers</em> page tracks the actual promo end date separately. <em>Loans</em> (mortgage, auto, personal): the payoff month is the last payment on the same schedule the <em>Loans</em> page shows — the loan's APR and principal-and-interest payment, run forward from the latest saved balance to zero, or to a balloon at the maturity date. Escrow is in the monthly figure but pays taxes and insurance, not principal, so it does not shorten the timeline. A loan shows no payoff here, the same as on the <em>Loans</em> page, when its saved balance is too old to price the next payment, when its schedule would already have reached zero before today but no later balance is saved, or when the payment does not cover the monthly interest.\r\n    </div>\r\n");

        if (Model.DebtPaydown.Any())
        {
            // The bar scale is at least 36 months, so short payoffs do not fill the track.
            // Example: with a longest payoff of 24 months the scale stays 36; with 60 it becomes
            // 60.
            int maxMonths = Math.Max(36, Model.LongestPaydownMonths);
            WriteLiteral("        <div style=\"display:grid;gap:10px;margin-top:14px;\">\r\n");
            foreach (var debt in Model.DebtPaydown)
            {
                // A debt with a payoff date gets months / scale × 100 percent. Example: 18 months
                // on a 36-month scale is 50%. A debt without a payoff date gets an empty bar.
                decimal widthPct = debt.PayoffDate.HasValue
                    ? (decimal)debt.MonthsToPayoff / maxMonths * 100m
                    : 0m;
                // Cards use the chart's negative colour and every other kind uses the fixed brown,
                // so the two debt types read apart at a glance.
                string color = debt.Kind == "card" ? "var(--chart-neg)" : "#b85225";
                WriteLiteral("                <div class=\"report-paydown-row\" style=\"display:grid;gap:14px;align-items:center;font-size:14px;\" data-paydown-kind=\"");
                Write(debt.Kind);
                WriteLiteral("\">\r\n                    <div>\r\n                        <div style=\"font-weight:600;\">");
                Write(debt.Name);
                WriteLiteral("</div>\r\n                        <div style=\"color:var(--ink-3);font-size:12px;\">");
                Write(FormatMoney(debt.Balance));
                WriteLiteral(" · ");
                Write(FormatMoney(debt.MonthlyPayment));
                WriteLiteral("/mo · ");
                Write(debt.Apr);
                WriteLiteral("</div>\r\n");
                // When a payoff can't be projected, the reason is printed with an anchor whose
                // text comes from the scope's paydown-link callback.
                if (debt.PayoffUnavailableReason != null)
                {
                    WriteLiteral("                            <div style=\"color:var(--ink-3);font-size:13px;\" data-paydown-unavailable>");
                    Write(debt.PayoffUnavailableReason);
                    WriteLiteral(" ");
                    await WriteAnchorAsync("150901", scope.PaydownReasonLinkContent, __tagHelperAttribute_37);
                    WriteLiteral("</div>\r\n");
                }
                WriteLiteral("                    </div>\r\n                    <div class=\"report-paydown-row__bar\" style=\"background:var(--line-2);height:18px;border-radius:9px;position:relative;overflow:hidden;\">\r\n                        <div style=\"background:");
                Write(color);
                WriteLiteral(";height:100%;width:");
                Write(Coord(widthPct));
                WriteLiteral("%;border-radius:9px;\"></div>\r\n                    </div>\r\n                    <div class=\"report-paydown-row__end\" style=\"text-align:right;\">\r\n");
                // The pattern match both checks for a date and unwraps it. A debt without one
                // falls to the "not projected" dash on the right.
                if (debt.PayoffDate is DateTime payoffDate)
                {
                    WriteLiteral("                            <div style=\"font-weight:600;\">");
                    Write(debt.MonthsToPayoff);
                    WriteLiteral(" mo</div>\r\n                            <div style=\"color:var(--ink-3);font-size:12px;\">paid ");
                    Write(payoffDate.ToString("MMM yyyy"));
                    WriteLiteral("</div>\r\n");
                }
                else
                {
                    WriteLiteral("                            <div style=\"font-weight:600;\">&mdash;</div>\r\n                            <div style=\"color:var(--ink-3);font-size:12px;\">not projected</div>\r\n");
                }
                WriteLiteral("                    </div>\r\n                </div>\r\n");
            }
            WriteLiteral("        </div>\r\n        <p class=\"panel__hint\">\r\n            Bars show months to clear at today's payment pace. Card estimates use the minimum payment and don't subtract interest, so a card with an APR will take longer; loans end on the last payment of the schedule shown on the Loans page.\r\n        </p>\r\n");
        }
        else
        {
            WriteLiteral("        <p class=\"panel__hint\">No outstanding debts. ");
            Write(IconHtmlHelper.Icon(Html, "confetti", 16, null));
            WriteLiteral("</p>\r\n");
        }
        WriteLiteral("</div>\r\n\r\n");
    }

    /// <summary>
    /// Renders the 0% promo panel from the active transfers. It shows the totals, modelled balance
    /// left at the promo cliffs, modelled first-year carry cost, and an optional callout for the
    /// single transfer to inspect first.
    /// </summary>
    private async Task WriteBalanceTransfersAsync()
    {
        var active = Model.ActiveBalanceTransfers;
        WriteLiteral("    <div class=\"panel\" id=\"report-bt-risk\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n        <h2 class=\"panel__title\">0% promo cliff risk <span class=\"panel__title-sub\">");
        Write(active.Count);
        WriteLiteral(" active promo");
        Write(Plural(active.Count));
        WriteLiteral("</span>\r\n            ");
        await WritePartialAsync("157581", __tagHelperAttribute_36, Model.BalanceTransferProvenance);
        WriteLiteral("\r\n        </h2>\r\n        <p class=\"panel__hint\">The question this answers: which promo balance could still be sitting there when the 0% window ends?</p>\r\n        <div class=\"ret-form__grid\" style=\"grid-template-columns:repeat(auto-fit, minmax(170px, 1fr));gap:14px;\">\r\n            <div>\r\n                <div class=\"report-stat-label\">Active promo balance</div>\r\n                <div class=\"report-stat-value\">");
        // Both totals sum across every active transfer; an empty list sums to $0.
        Write(FormatMoney(active.Sum(b => b.CurrentBalance)));
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Clear-in-time total</div>\r\n                <div class=\"report-stat-value\">");
        Write(FormatMoney(active.Sum(b => b.MonthlyPaymentNeeded)));
        WriteLiteral("<span class=\"report-stat-unit\">/mo</span></div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Modeled left at cliffs</div>\r\n                <div class=\"report-stat-value ");
        // Any modelled balance left at a cliff marks the value negative. Zero marks it positive,
        // because everything clears in time.
        Write(Model.BalanceTransferProjectedAtCliff > 0m ? "neg" : "pos");
        WriteLiteral("\">");
        Write(FormatMoney(Model.BalanceTransferProjectedAtCliff));
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Modeled first-year carry cost</div>\r\n                <div class=\"report-stat-value ");
        Write(Model.BalanceTransferFirstYearInterest > 0m ? "neg" : "");
        WriteLiteral("\">");
        Write(FormatMoney(Model.BalanceTransferFirstYearInterest));
        WriteLiteral("</div>\r\n            </div>\r\n        </div>\r\n");

        // Without a next-risk transfer, the callout is left out and only the closing hint follows
        // the stats.
        var nextRisk = Model.BalanceTransferNextRisk;
        if (nextRisk != null)
        {
            WriteLiteral("            <div class=\"report-callout report-callout--watch\">\r\n                <strong>");
            Write(nextRisk.ToCardName);
            WriteLiteral(" is the row to inspect first.</strong>\r\n                <span>\r\n");
            // If a balance is projected to remain at the promo end, the callout quotes that amount
            // and the end date. Otherwise it quotes how far the observed monthly pace falls short
            // of the clear-in-time pace.
            if (nextRisk.ProjectedBalanceAtPromoEnd > 0m)
            {
                WriteLiteral("                        At the observed pace, about ");
                Write(FormatMoney(nextRisk.ProjectedBalanceAtPromoEnd));
                WriteLiteral(" may remain when the promo ends on ");
                Write(nextRisk.PromoEndDate.ToString("MMM d, yyyy"));
                WriteLiteral(".\r\n");
            }
            else
            {
                WriteLiteral("                        The observed pace is about ");
                Write(FormatMoney(nextRisk.PaceGapMonthly));
                WriteLiteral("/mo below the clear-in-time pace.\r\n");
            }
            WriteLiteral("                </span>\r\n                <a href=\"/BalanceTransfers#bt-");
            // The anchor targets the row id on the Balance Transfers page, built as "bt-" plus the
            // transfer's id.
            Write(nextRisk.BTId);
            WriteLiteral("\">Open the balance-transfer row &rarr;</a>\r\n            </div>\r\n");
        }
        WriteLiteral("        <p class=\"panel__hint\">The deeper Balance Transfers page carries the month-by-month schedules and budget-aware clear plan.</p>\r\n    </div>\r\n");
    }

    /// <summary>
    /// Renders the 30-year net-worth projection. It shows an explainer, an area-and-line SVG,
    /// markers at the end point and at the $1M and $2M months when present, year ticks every five
    /// years, and a hint naming the savings and rate assumptions.
    /// </summary>
    private async Task WriteNetWorthProjectionAsync(ReportsRenderScope scope)
    {
        // The rate is printed with no decimals, so 7.5 rounds to a whole percent in the title and
        // explainer.
        string ratePercent = Model.NetWorthProjectionAnnualRatePercent.ToString("0");
        WriteLiteral("<div class=\"panel\" id=\"report-net-worth-projection\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n    <h2 class=\"panel__title\">Net worth projection <span class=\"panel__title-sub\">30 years at ");
        Write(ratePercent);
        WriteLiteral("% annual return, current savings rate</span>\r\n        ");
        await WritePartialAsync("166661", __tagHelperAttribute_36, Model.NetWorthProjectionProvenance);
        WriteLiteral("\r\n        <button type=\"button\" class=\"explain__btn\" aria-label=\"Explain net worth projection\">?</button>\r\n    </h2>\r\n    <p class=\"panel__hint\">The question this answers: if the current pace simply continued, roughly where would net worth head? Illustrative — fixed assumptions, not a prediction.</p>\r\n    <div class=\"explain__body\">\r\n        <strong>A single deterministic projection — NOT a retirement plan.</strong>\r\n        Starts at your current net worth and splits your current monthly net savings (from the Cash Flow plan view) evenly between cash and retirement. Only the retirement side grows — a fixed ");
        Write(ratePercent);
        WriteLiteral("% <em>nominal</em> annual rate, applied in monthly steps of one twelfth. Cash keeps receiving its half every month but earns no modeled return; real estate is held flat. Debts pay down on a straight line — loans over 20 years, cards over 2. A month that nets negative is treated as zero savings rather than drawdown. Doesn't model inflation, so these are future dollars, not today's; nor sequence-of-returns risk, market downturns, large lifestyle changes, retirement spending, taxes, or Social Security. For a serious retirement projection use the <em>Retirement</em> page (");
        // The trial count is formatted in the current culture, for example "1,000" under en-US.
        Write(1000.ToString("N0"));
        WriteLiteral("-trial Monte Carlo with all of those factored in).\r\n    </div>\r\n");

        // These scope fields are set first, ahead of the scope's ProjectionPointXY and
        // milestone-matching calls below. The plot spans x=60..864 and y=24..250.
        scope.npInnerW = 804;
        scope.npInnerH = 226;
        scope.npPts = Model.NetWorthProjection;
        // The top of the scale is the highest projected net worth. The bottom is the lowest point
        // but never above zero, so a positive-only projection still sits on a zero baseline.
        scope.npMax = (double)scope.npPts.Max(p => p.NetWorth);
        scope.npMin = (double)Math.Min(0m, scope.npPts.Min(p => p.NetWorth));
        // A flat projection at one value widens the range to 1, so the ticks differ and the span
        // is non-zero.
        if (scope.npMax == scope.npMin)
        {
            scope.npMax = scope.npMin + 1d;
        }

        // The baseline is the plot bottom at y = 24 + 226 = 250; the area polygon closes along it,
        // and the year labels sit 18 below it.
        int baseline = 24 + scope.npInnerH;
        // Only every third point is plotted, at indexes 0, 3, 6 and so on, which thins the
        // polyline. The final projected point is plotted only when its index is a multiple of
        // three.
        string linePoints = string.Join(" ", scope.npPts
            .Where((_, i) => i % 3 == 0)
            .Select(p => scope.ProjectionPointXY(p)));
        // The area polygon starts at (60, baseline), follows the line, then drops to (864,
        // baseline) so the fill closes under the curve.
        string areaPoints = $"60,{baseline} " + linePoints + $" {60 + scope.npInnerW},{baseline}";

        WriteLiteral("    <svg viewBox=\"0 0 880 280\" xmlns=\"http://www.w3.org/2000/svg\" style=\"width:100%;height:auto;display:block;\">\r\n");
        for (int tick = 0; tick <= 4; tick++)
        {
            decimal gridY = 24m + (decimal)(scope.npInnerH * tick) / 4m;
            double tickValue = scope.npMax - (scope.npMax - scope.npMin) * tick / 4d;
            string gridYText = Coord(gridY);
            string labelY = Coord(gridY + 4m);
            // Thousands are shortened after currency formatting. Example: 2,000,000 gives "$2M"
            // and 250,000 gives "$250K", in a culture that groups with commas. A value like
            // 1,250,000 only loses its last group and reads "$1,250K".
            string tickLabel = FormatMoney((decimal)tickValue).Replace(",000,000", "M").Replace(",000", "K");
            WriteLiteral("            <line x1=\"60\" y1=\"");
            Write(gridYText);
            WriteLiteral("\" x2=\"864\" y2=\"");
            Write(gridYText);
            WriteLiteral("\" class=\"chart-grid\" stroke-width=\"1\"/>\r\n");
            Write(Html.Raw($"<text x=\"54\" y=\"{labelY}\" text-anchor=\"end\" font-size=\"10\" class=\"chart-axis\">{tickLabel}</text>"));
        }
        WriteLiteral("        <polygon");
        WriteOptionalAttribute(" points=\"", areaPoints);
        WriteLiteral(" fill=\"rgba(184,82,37,0.15)\"/>\r\n        <polyline");
        WriteOptionalAttribute(" points=\"", linePoints);
        WriteLiteral(" fill=\"none\" stroke=\"#b85225\" stroke-width=\"2.5\"/>\r\n");

        // The end-point marker reuses the last "x,y" pair of the plotted line, so it sits on the
        // last thinned point rather than on the final projected month.
        string[] lastPoint = linePoints.TrimEnd().Split(' ').Last().Split(',');
        WriteLiteral("        <circle class=\"glide-touchdown\" cx=\"");
        Write(lastPoint[0]);
        WriteLiteral("\" cy=\"");
        Write(lastPoint[1]);
        WriteLiteral("\" r=\"7.5\" fill=\"#b85225\" opacity=\"0.22\" />\r\n        <circle class=\"glide-touchdown\" cx=\"");
        Write(lastPoint[0]);
        WriteLiteral("\" cy=\"");
        Write(lastPoint[1]);
        WriteLiteral("\" r=\"4\" fill=\"#b85225\" />\r\n");

        // Each milestone marker is drawn only when the model reports that month. Its x comes from
        // the index of the first point the scope's matching predicate accepts.
        if (Model.MillionDollarMonth.HasValue)
        {
            int index = scope.npPts.FindIndex(scope.IsMillionDollarPoint);
            // The $1M label sits at y=38 and the $2M label at y=52, so the two stack rather than
            // overlap when they fall close together.
            WriteMilestoneMarker(scope, index, $"$1M · {Model.MillionDollarMonth.Value:MMM yyyy}", 38);
        }
        if (Model.TwoMillionDollarMonth.HasValue)
        {
            int index = scope.npPts.FindIndex(scope.IsTwoMillionDollarPoint);
            WriteMilestoneMarker(scope, index, $"$2M · {Model.TwoMillionDollarMonth.Value:MMM yyyy}", 52);
        }

        // Seven year labels at 0, 5, …, 30 years from this year, evenly spaced: x = 60, 194, 328,
        // 462, 596, 730, 864.
        for (int tick = 0; tick <= 6; tick++)
        {
            string tickX = Coord(60m + (decimal)scope.npInnerW * tick / 6m);
            int year = DateTime.Today.Year + tick * 5;
            Write(Html.Raw($"<text x=\"{tickX}\" y=\"{baseline + 18}\" text-anchor=\"middle\" font-size=\"10\" class=\"chart-axis\">{year}</text>"));
        }
        WriteLiteral("    </svg>\r\n    <p class=\"panel__hint\">\r\n        Projection assumes constant savings rate of ");
        Write(CashFlowFmt(Model.NetWorthProjectionMonthlySavings));
        WriteLiteral("/mo and ");
        Write(Model.NetWorthProjectionAnnualRatePercent.ToString("0"));
        WriteLiteral("% nominal annual return on retirement.\r\n        Real-world outcomes are noisier — check the Monte Carlo on /Retirement for distributions.\r\n    </p>\r\n</div>\r\n\r\n");
    }

    /// <summary>
    /// Draws a dashed vertical line and a bold label at a projection index. The index maps linearly
    /// across the plot width. Example: with 361 points, index 120 gives x = 60 + 804 × 120 / 360 =
    /// 328. Math.Max keeps the divisor at least 1 for a one-point list.
    /// </summary>
    private void WriteMilestoneMarker(ReportsRenderScope scope, int index, string label, int labelY)
    {
        string markerX = Coord(60m + (decimal)scope.npInnerW * index / Math.Max(1, scope.npPts.Count - 1));
        WriteLiteral("            <line x1=\"");
        Write(markerX);
        WriteLiteral("\" y1=\"24\" x2=\"");
        Write(markerX);
        WriteLiteral("\" y2=\"");
        Write(24 + scope.npInnerH);
        WriteLiteral("\" class=\"chart-emph\" stroke-width=\"1\" stroke-dasharray=\"4 4\"/>\r\n");
        Write(Html.Raw($"<text x=\"{markerX}\" y=\"{labelY}\" font-size=\"10\" font-weight=\"700\" class=\"chart-emph\">{label}</text>"));
    }

    /// <summary>
    /// Renders the year-to-date panel. It shows income, optional uncategorized money in, expenses,
    /// net, savings rate and current net worth, then a hint with a link to the year's ledger
    /// window.
    /// </summary>
    private async Task WriteYearToDateAsync()
    {
        WriteLiteral("<div class=\"panel\" id=\"report-ytd\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n    <h2 class=\"panel__title\">");
        Write(Model.CurrentYear);
        WriteLiteral(" year-to-date <span class=\"panel__title-sub\">income, expenses, net, savings rate</span>\r\n        ");
        await WritePartialAsync("186725", __tagHelperAttribute_36, Model.AnnualSummaryProvenance);
        WriteLiteral("\r\n    </h2>\r\n    <p class=\"panel__hint\">The question this answers: how has the year gone so far — what came in, what went out, what stayed?</p>\r\n    <div class=\"ret-form__grid\" style=\"grid-template-columns:repeat(auto-fit, minmax(160px, 1fr));gap:14px;\">\r\n        <div>\r\n            <div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--ink-3);font-weight:600;\">Income YTD</div>\r\n            <div style=\"font-size:24px;font-weight:700;font-family:var(--font-mono);font-variant-numeric:tabular-nums;color:var(--green);\">");
        Write(FormatMoney(Model.YtdIncome));
        WriteLiteral("</div>\r\n        </div>\r\n");
        // Uncategorized money in gets its own card only when positive, since it is left out of
        // income until it has a category.
        if (Model.YtdUncategorizedIn > 0m)
        {
            WriteLiteral("            <div data-uncategorized-money-in>\r\n                <div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--ink-3);font-weight:600;\">Uncategorized money in</div>\r\n                <div style=\"font-size:24px;font-weight:700;font-family:var(--font-mono);font-variant-numeric:tabular-nums;\">");
            Write(FormatMoney(Model.YtdUncategorizedIn));
            WriteLiteral("</div>\r\n                <div style=\"font-size:13px;color:var(--ink-3);\">not counted as income until it has a category &middot; <a href=\"/Uncategorized\">categorize it</a></div>\r\n            </div>\r\n");
        }
        WriteLiteral("        <div>\r\n            <div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--ink-3);font-weight:600;\">Expenses YTD</div>\r\n            <div style=\"font-size:24px;font-weight:700;font-family:var(--font-mono);font-variant-numeric:tabular-nums;color:var(--ink-1);\">");
        Write(FormatMoney(Model.YtdExpenses));
        WriteLiteral("</div>\r\n        </div>\r\n        <div>\r\n            <div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--ink-3);font-weight:600;\">Net YTD</div>\r\n            <div style=\"font-size:24px;font-weight:700;font-family:var(--font-mono);font-variant-numeric:tabular-nums;");
        // Non-negative net is coloured green; a negative net uses the plain ink colour rather than
        // red.
        Write(Model.YtdNet >= 0m ? "color:var(--green);" : "color:var(--ink-1);");
        WriteLiteral("\">");
        Write(FormatMoney(Model.YtdNet));
        WriteLiteral("</div>\r\n        </div>\r\n        <div>\r\n            <div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--ink-3);font-weight:600;\">Savings rate</div>\r\n            <div style=\"font-size:24px;font-weight:700;font-family:var(--font-mono);font-variant-numeric:tabular-nums;\">");
        // Without a savings rate, a dash appears with a "needs categorized income" note. Otherwise
        // the rate shows at most one decimal, for example 23.45 as "23.5%".
        Write(Model.HasSavingsRate ? Model.SavingsRatePct.ToString("0.#") + "%" : "—");
        WriteLiteral("</div>\r\n");
        if (!Model.HasSavingsRate)
        {
            WriteLiteral("                <div style=\"font-size:13px;color:var(--ink-3);\">needs categorized income</div>\r\n");
        }
        WriteLiteral("        </div>\r\n        <div>\r\n            <div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:var(--ink-3);font-weight:600;\">Current net worth</div>\r\n            <div style=\"font-size:24px;font-weight:700;font-family:var(--font-mono);font-variant-numeric:tabular-nums;\">");
        Write(FormatMoney(Model.CurrentNetWorth));
        WriteLiteral("</div>\r\n        </div>\r\n    </div>\r\n    <p class=\"panel__hint\">\r\n        Income / expenses pulled from <code>transactions.csv</code>. Transfers are left out, and so are rows you excluded from budgets and reports; an older imported exclusion flag hides spending only, so income carrying one still counts. Money that came in without a category counts as neither income nor a refund until it has one; it is in the net. The savings rate is (income &minus; expenses) &divide; income; it leaves out uncategorized money in and reads &ldquo;&mdash;&rdquo; until some money has an income category.\r\n        <a class=\"report-evidence-link\"");
        WriteOptionalAttribute(" href=\"", Model.YearToDateEvidenceHref);
        WriteLiteral(" data-ytd-evidence>Open the year-to-date ledger window, excluded rows included &rarr;</a>\r\n    </p>\r\n</div>\r\n\r\n");
    }

    /// <summary>
    /// Renders the business cash-basis pack for the chosen year. It shows a year form, summary
    /// stats, then five cards: P&amp;L, sales tax, revenue by client, expenses and payments
    /// collected. Each card has a CSV link, and the panel ends with a pointer to the deeper
    /// business tools.
    /// </summary>
    private async Task WriteBusinessReportsAsync(ReportsRenderScope scope)
    {
        var pack = Model.BusinessReports;
        var profitLoss = pack.ProfitLoss;
        WriteLiteral("    <div class=\"panel report-business-pack\" id=\"report-business\" data-report-panel style=\"border-left:3px solid var(--accent);scroll-margin-top:80px;\">\r\n        <h2 class=\"panel__title\">Business reports <span class=\"panel__title-sub\">");
        Write(Model.BusinessReportYear);
        WriteLiteral(" cash-basis pack</span>\r\n            ");
        await WritePartialAsync("195828", __tagHelperAttribute_36, Model.BusinessProvenance);
        WriteLiteral("\r\n        </h2>\r\n        <div class=\"business-report-toolbar\">\r\n            <p class=\"panel__hint\">\r\n                <strong>Cash basis.</strong> These are read-only reports from business-account ledger rows, plus the business share of a personal-account charge that Schedule C claims,\r\n                by transaction date; invoice report rows recognize payments by received date. Official records stay unchanged.\r\n            </p>\r\n            ");
        // The year selector form passes null for the page handler, so WriteFormAsync sets no
        // PageHandler, and the form gets two extra HTML attributes.
        await WriteFormAsync("197922", scope.BusinessYearFormContent, __tagHelperAttribute_38, null, __tagHelperAttribute_39, __tagHelperAttribute_40);
        WriteLiteral("\r\n        </div>\r\n\r\n        <div class=\"ret-form__grid business-report-summary\">\r\n            <div>\r\n                <div class=\"report-stat-label\">Ledger income</div>\r\n                <div class=\"report-stat-value pos\">");
        Write(FormatMoney(profitLoss.TotalIncome));
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Ledger expenses</div>\r\n                <div class=\"report-stat-value\">");
        Write(FormatMoney(profitLoss.TotalExpenses));
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Ledger net</div>\r\n                <div class=\"report-stat-value ");
        Write(profitLoss.NetIncome >= 0m ? "pos" : "neg");
        WriteLiteral("\">");
        Write(FormatMoney(profitLoss.NetIncome));
        WriteLiteral("</div>\r\n            </div>\r\n");
        // The held-out stat appears only when some amount was kept out of Schedule C.
        if (profitLoss.HeldOutTotal > 0m)
        {
            WriteLiteral("                <div data-business-held-out>\r\n                    <div class=\"report-stat-label\">Held out of Schedule C</div>\r\n                    <div class=\"report-stat-value\">");
            Write(FormatMoney(profitLoss.HeldOutTotal));
            WriteLiteral("</div>\r\n                </div>\r\n");
        }
        WriteLiteral("            <div>\r\n                <div class=\"report-stat-label\">Payments</div>\r\n                <div class=\"report-stat-value\">");
        Write(pack.PaymentsCollected.Count);
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Sales tax collected</div>\r\n                <div class=\"report-stat-value\">");
        Write(FormatMoney(pack.SalesTax.TotalTaxCollected));
        WriteLiteral("</div>\r\n            </div>\r\n        </div>\r\n\r\n        <div class=\"business-report-grid\" aria-label=\"Business report pack\">\r\n            <section class=\"business-report-card\">\r\n                <div class=\"business-report-card__head\">\r\n                    <div>\r\n                        <p class=\"reports-destination__eyebrow\">P&amp;L</p>\r\n                        <h3>Profit and loss</h3>\r\n                    </div>\r\n                    <a class=\"btn btn--sm btn--ghost\"");
        // Each card's CSV button shares one href builder, keyed by a fixed report name and the
        // current business year.
        WriteCsvHref("profit-loss");
        WriteLiteral(">CSV</a>\r\n                </div>\r\n");
        WriteLiteral("                <p class=\"business-report-card__basis\"><strong>Cash basis.</strong> Business-account operating ledger rows, and the business share of personal-account charges that Schedule C claims, dated ");
        Write(pack.Period.Label);
        WriteLiteral("; income is positive, expenses are negative, and net is income minus expense outflows.\r\n");
        // When some categories have no Schedule C line, their totals are noted here and also
        // appended as a last row of the Schedule C grouping table below.
        var notOnScheduleC = profitLoss.NotOnScheduleCLine;
        if (notOnScheduleC != null)
        {
            WriteLiteral("                        <span data-business-pl-not-on-schedule-c>Included here but not on Schedule C yet, because their category has no Schedule C line: ");
            Write(FormatMoney(notOnScheduleC.Income));
            WriteLiteral(" in and ");
            Write(FormatMoney(notOnScheduleC.ExpenseOutflow));
            WriteLiteral(" out across ");
            Write(notOnScheduleC.TransactionCount);
            WriteLiteral(" transaction");
            Write(Plural(notOnScheduleC.TransactionCount));
            WriteLiteral(".</span>\r\n");
        }
        // Held-out rows read as category, amount and lowercased reason, joined by "; ". Rows with
        // both directions add their in and out amounts. The whole string goes through Write, so it
        // is encoded.
        if (profitLoss.HeldOutRows.Count > 0)
        {
            WriteLiteral("Left out, as Schedule C leaves them out: ");
            Write(string.Join("; ", profitLoss.HeldOutRows.Select(r =>
                $"{r.Category} {r.Amount:C0}{(r.HasBothDirections ? $", {r.MoneyIn:C0} in and {r.MoneyOut:C0} out" : "")} ({r.ReasonLabel.ToLowerInvariant()})")));
            WriteLiteral(".");
        }
        WriteLiteral("                </p>\r\n");
        // With no category rows, both P&L tables are left out, including the Schedule C grouping,
        // and one hint is shown instead.
        if (profitLoss.CategoryRows.Count == 0)
        {
            WriteLiteral("                    <p class=\"panel__hint\">No business ledger rows landed in this period.</p>\r\n");
        }
        else
        {
            WriteLiteral("                    <table class=\"sim-table business-report-table\">\r\n                        <thead>\r\n                            <tr><th>Category</th><th class=\"num\">Income</th><th class=\"num\">Expenses</th><th class=\"num\">Net</th></tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            // Only the first five category rows are listed, in model order; the summary stats
            // above still cover every row.
            foreach (var group in profitLoss.CategoryRows.Take(5))
            {
                WriteLiteral("                                <tr>\r\n                                    <td>");
                Write(group.Label);
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(group.Income));
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                // Categories with no outflow show a dash rather than $0 in the expense column.
                Write(group.ExpenseOutflow > 0m ? FormatMoney(group.ExpenseOutflow) : "-");
                WriteLiteral("</td>\r\n                                    <td class=\"num ");
                Write(group.Net >= 0m ? "pos" : "neg");
                WriteLiteral("\">");
                Write(FormatMoney(group.Net));
                WriteLiteral("</td>\r\n                                </tr>\r\n");
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n                    <table class=\"sim-table business-report-table business-report-table--compact\">\r\n                        <thead>\r\n                            <tr><th>Schedule C grouping</th><th class=\"num\">Net</th></tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            // Schedule C lines are filtered by the scope's predicate and capped at five. The
            // not-on-Schedule-C group, if any, is appended after them, so the table can reach six
            // rows.
            var lineRows = profitLoss.ScheduleCLineRows.Where(scope.ShowScheduleCLineRow).Take(5);
            var unlinedRows = profitLoss.NotOnScheduleCLine != null
                ? new[] { profitLoss.NotOnScheduleCLine }
                : Array.Empty<ProfitLossGroup>();
            foreach (var group in lineRows.Concat(unlinedRows))
            {
                WriteLiteral("                                <tr>\r\n                                    <td>");
                Write(group.Label);
                WriteLiteral("</td>\r\n                                    <td class=\"num ");
                Write(group.Net >= 0m ? "pos" : "neg");
                WriteLiteral("\">");
                Write(FormatMoney(group.Net));
                WriteLiteral("</td>\r\n                                </tr>\r\n");
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n");
        }

        WriteLiteral("            </section>\r\n\r\n            <section class=\"business-report-card\">\r\n                <div class=\"business-report-card__head\">\r\n                    <div>\r\n                        <p class=\"reports-destination__eyebrow\">Sales tax</p>\r\n                        <h3>Collected tax summary</h3>\r\n                    </div>\r\n                    <a class=\"btn btn--sm btn--ghost\"");
        WriteCsvHref("sales-tax");
        WriteLiteral(">CSV</a>\r\n                </div>\r\n                <p class=\"business-report-card__basis\"><strong>Cash basis.</strong> Recognized on the date each payment was received; tax paid on expenses is not tracked.</p>\r\n");
        // Every sales-tax row is listed with no cap, unlike the other cards.
        if (pack.SalesTax.Rows.Count == 0)
        {
            WriteLiteral("                    <p class=\"panel__hint\">No taxable invoice payments landed in this period.</p>\r\n");
        }
        else
        {
            WriteLiteral("                    <table class=\"sim-table business-report-table\">\r\n                        <thead>\r\n                            <tr><th>Tax</th><th class=\"num\">Taxable subtotal</th><th class=\"num\">Collected</th><th class=\"num\">Invoices</th></tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            foreach (var taxRow in pack.SalesTax.Rows)
            {
                WriteLiteral("                                <tr>\r\n                                    <td>");
                Write(taxRow.TaxLabel);
                WriteLiteral(" ");
                // The rate shows up to four decimals with trailing zeros dropped. Example: 8.25
                // gives "8.25%" and 7 gives "7%".
                Write(taxRow.TaxRatePercent.ToString("0.####"));
                WriteLiteral("%</td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(taxRow.TaxableSubtotal));
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(taxRow.TaxCollected));
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(taxRow.InvoiceCount);
                WriteLiteral("</td>\r\n                                </tr>\r\n");
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n");
        }

        WriteLiteral("            </section>\r\n\r\n            <section class=\"business-report-card\">\r\n                <div class=\"business-report-card__head\">\r\n                    <div>\r\n                        <p class=\"reports-destination__eyebrow\">Clients</p>\r\n                        <h3>Revenue by client</h3>\r\n                    </div>\r\n                    <a class=\"btn btn--sm btn--ghost\"");
        WriteCsvHref("revenue-client");
        WriteLiteral(">CSV</a>\r\n                </div>\r\n                <p class=\"business-report-card__basis\"><strong>Cash basis.</strong> Recognized on the date each payment was received; client names are case-insensitive and trim-normalized in this v1 report.</p>\r\n");
        if (pack.RevenueByClient.Rows.Count == 0)
        {
            WriteLiteral("                    <p class=\"panel__hint\">No invoice payments landed in this period.</p>\r\n");
        }
        else
        {
            WriteLiteral("                    <table class=\"sim-table business-report-table\">\r\n                        <thead>\r\n                            <tr><th>Client</th><th class=\"num\">Subtotal</th><th class=\"num\">Tax</th><th class=\"num\">Share</th></tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            // Only the first six clients are listed. The share percentage shows at most one
            // decimal, and each row includes the client's invoice count.
            foreach (var clientRow in pack.RevenueByClient.Rows.Take(6))
            {
                WriteLiteral("                                <tr>\r\n                                    <td>");
                Write(clientRow.ClientName);
                WriteLiteral(" <span class=\"business-report-muted\">");
                Write(clientRow.InvoiceCount);
                WriteLiteral(" invoice");
                Write(Plural(clientRow.InvoiceCount));
                WriteLiteral("</span></td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(clientRow.Subtotal));
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(clientRow.Tax));
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(clientRow.SharePercent.ToString("0.#"));
                WriteLiteral("%</td>\r\n                                </tr>\r\n");
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n");
        }

        WriteLiteral("            </section>\r\n\r\n            <section class=\"business-report-card\">\r\n                <div class=\"business-report-card__head\">\r\n                    <div>\r\n                        <p class=\"reports-destination__eyebrow\">Expenses</p>\r\n                        <h3>Expense report</h3>\r\n                    </div>\r\n                    <a class=\"btn btn--sm btn--ghost\"");
        WriteCsvHref("expenses");
        WriteLiteral(">CSV</a>\r\n                </div>\r\n                <p class=\"business-report-card__basis\"><strong>Cash basis.</strong> Negative business ledger rows (business accounts, plus the business share of personal-account charges that Schedule C claims) grouped by category, with payee subtotals inside each category.</p>\r\n");
        if (pack.PersonalShareRows.Count > 0)
        {
            // Share rows are counted by distinct transaction, so one charge split into several
            // share rows counts once.
            int shareCount = pack.PersonalShareRows.Select(r => r.TransactionId).Distinct().Count();
            WriteLiteral("                    <p class=\"business-report-card__basis\">Includes ");
            Write(shareCount);
            WriteLiteral(" business share");
            Write(Plural(shareCount));
            WriteLiteral(" you recorded on personal-account charges. <a");
            WriteCsvHref("personal-shares");
            WriteLiteral(">List them with their source accounts (CSV)</a></p>\r\n");
        }
        if (pack.ExpenseReport.Categories.Count == 0)
        {
            WriteLiteral("                    <p class=\"panel__hint\">No business expenses landed in this period.</p>\r\n");
        }
        else
        {
            WriteLiteral("                    <table class=\"sim-table business-report-table\">\r\n                        <thead>\r\n                            <tr><th>Category</th><th>Largest payees</th><th class=\"num\">Amount</th></tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            // The expense table caps at six categories. Each row shows its first two payees as
            // "payee amount" joined by "; ", in model order.
            foreach (var expenseRow in pack.ExpenseReport.Categories.Take(6))
            {
                string payees = string.Join("; ", expenseRow.Payees.Take(2).Select(p => $"{p.Payee} {p.Amount:C0}"));
                WriteLiteral("                                <tr>\r\n                                    <td>");
                Write(expenseRow.Category);
                WriteLiteral("</td>\r\n                                    <td>");
                Write(payees);
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(expenseRow.Amount));
                WriteLiteral("</td>\r\n                                </tr>\r\n");
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n");
        }

        WriteLiteral("            </section>\r\n\r\n            <section class=\"business-report-card business-report-card--wide\">\r\n                <div class=\"business-report-card__head\">\r\n                    <div>\r\n                        <p class=\"reports-destination__eyebrow\">Collections</p>\r\n                        <h3>Payments collected</h3>\r\n                    </div>\r\n                    <a class=\"btn btn--sm btn--ghost\"");
        WriteCsvHref("payments");
        WriteLiteral(">CSV</a>\r\n                </div>\r\n                <p class=\"business-report-card__basis\"><strong>Cash basis.</strong> Payments by received date; the linked deposit is shown when the invoice has been matched to a ledger transaction.</p>\r\n");
        if (pack.PaymentsCollected.Count == 0)
        {
            WriteLiteral("                    <p class=\"panel__hint\">No invoice payments landed in this period.</p>\r\n");
        }
        else
        {
            WriteLiteral("                    <table class=\"sim-table business-report-table\">\r\n                        <thead>\r\n                            <tr><th>Received</th><th>Invoice</th><th>Client</th><th class=\"num\">Total</th><th>Deposit</th></tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
            // The table caps at eight payments, while the summary's Payments stat counts all of
            // them.
            foreach (var payment in pack.PaymentsCollected.Take(8))
            {
                WriteLiteral("                                <tr>\r\n                                    <td>");
                Write(payment.PaymentDate.ToString("MMM d"));
                WriteLiteral("</td>\r\n                                    <td>");
                Write(payment.InvoiceNumber);
                WriteLiteral("</td>\r\n                                    <td>");
                Write(payment.ClientName);
                WriteLiteral("</td>\r\n                                    <td class=\"num\">");
                Write(FormatMoney(payment.Total));
                WriteLiteral("</td>\r\n                                    <td>\r\n");
                // A payment without a linked deposit says so. Otherwise it shows the deposit's
                // date and account.
                if (payment.LinkedDeposit == null)
                {
                    WriteLiteral("                                            <span>not matched to a deposit</span>\r\n");
                }
                else
                {
                    WriteLiteral("                                            <span>");
                    Write(payment.LinkedDeposit.Date.ToString("MMM d"));
                    WriteLiteral(" - ");
                    Write(payment.LinkedDeposit.AccountName);
                    WriteLiteral("</span>\r\n");
                }
                WriteLiteral("                                    </td>\r\n                                </tr>\r\n");
            }
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n");
        }

        WriteLiteral("            </section>\r\n        </div>\r\n\r\n        <p class=\"panel__hint\" style=\"margin-top:14px;\">\r\n            Schedule C preview, quarterly estimate context, mileage, assets, and the accountant pack remain on\r\n            ");
        // The closing sentence wraps an anchor whose text comes from the scope's business-tools
        // callback.
        await WriteAnchorAsync("238309", scope.BusinessToolsLinkContent, __tagHelperAttribute_41);
        WriteLiteral(".\r\n        </p>\r\n    </div>\r\n");
    }

    /// <summary>
    /// Writes a complete href attribute for a business CSV download. Example: "expenses" with year
    /// 2024 gives
    /// href="/Reports?handler=BusinessReportCsv&amp;amp;report=expenses&amp;amp;businessYear=2024".
    /// The report name is concatenated into the literal unencoded, while the year goes through
    /// Write.
    /// </summary>
    private void WriteCsvHref(string report)
    {
        WriteLiteral(" href=\"/Reports?handler=BusinessReportCsv&amp;report=" + report + "&amp;businessYear=");
        Write(Model.BusinessReportYear);
        WriteLiteral("\"");
    }

    /// <summary>
    /// Renders goal progress. Summary counts cover every goal, and the table shows only the first
    /// six. Each row's progress, observed pace and target pace columns each fall back to a dash or
    /// short phrase when the needed data is missing.
    /// </summary>
    private async Task WriteGoalsAsync()
    {
        var goals = Model.GoalProgresses;
        // Behind and on pace only count goals that can be paced, so a goal that can't be paced
        // appears in neither count.
        var behind = goals.Where(g => g.CanBePaced && !g.IsOnTrack).ToList();
        int onPace = goals.Count(g => g.CanBePaced && g.IsOnTrack);
        int complete = goals.Count(g => g.IsComplete);
        int unmeasurable = goals.Count(g => !g.IsMeasurable);
        // The remaining total sums only measurable goals; unmeasurable ones are reported in the
        // note below instead.
        decimal remaining = goals.Where(g => g.IsMeasurable).Sum(g => g.Remaining);

        WriteLiteral("    <div class=\"panel\" id=\"report-goals\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n        <h2 class=\"panel__title\">Goal progress and pace <span class=\"panel__title-sub\">");
        Write(goals.Count);
        WriteLiteral(" active goal");
        Write(Plural(goals.Count));
        WriteLiteral("</span>\r\n            ");
        await WritePartialAsync("241444", __tagHelperAttribute_36, Model.GoalsProvenance);
        WriteLiteral("\r\n        </h2>\r\n        <p class=\"panel__hint\">The question this answers: which goals are moving, and which target dates are no longer matching the observed pace?</p>\r\n        <div class=\"ret-form__grid\" style=\"grid-template-columns:repeat(auto-fit, minmax(160px, 1fr));gap:14px;\">\r\n            <div>\r\n                <div class=\"report-stat-label\">On pace</div>\r\n                <div class=\"report-stat-value pos\">");
        Write(onPace);
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Behind pace</div>\r\n                <div class=\"report-stat-value ");
        Write(behind.Count > 0 ? "neg" : "");
        WriteLiteral("\">");
        Write(behind.Count);
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Complete</div>\r\n                <div class=\"report-stat-value\">");
        Write(complete);
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Remaining across goals</div>\r\n                <div class=\"report-stat-value\">");
        Write(FormatMoney(remaining));
        WriteLiteral("</div>\r\n");
        if (unmeasurable > 0)
        {
            WriteLiteral("                    <div style=\"font-size:11.5px;color:var(--ink-3);margin-top:2px;line-height:1.25;\" data-goals-unmeasurable>\r\n                        ");
            Write(unmeasurable);
            WriteLiteral(" goal");
            Write(Plural(unmeasurable));
            WriteLiteral(" left out &mdash; no account balance behind ");
            // The pronoun follows the count: one unmeasurable goal reads "it", any other count
            // reads "them".
            Write(unmeasurable == 1 ? "it" : "them");
            WriteLiteral(" yet\r\n                    </div>\r\n");
        }
        WriteLiteral("            </div>\r\n        </div>\r\n        <table class=\"sim-table\" style=\"margin-top:14px;\">\r\n            <thead>\r\n                <tr>\r\n                    <th>Goal</th>\r\n                    <th style=\"text-align:right;\">Progress</th>\r\n                    <th style=\"text-align:right;\">Observed pace</th>\r\n                    <th style=\"text-align:right;\">Target pace</th>\r\n                </tr>\r\n            </thead>\r\n            <tbody>\r\n");
        foreach (var progress in goals.Take(6))
        {
            WriteLiteral("                    <tr data-goal-row=\"");
            Write(progress.Goal.GoalId);
            WriteLiteral("\" data-goal-measurable=\"");
            Write(progress.IsMeasurable ? "true" : "false");
            WriteLiteral("\">\r\n                        <td>\r\n                            <a href=\"/Goals#goal-");
            Write(progress.Goal.GoalId);
            WriteLiteral("\">");
            Write(progress.Goal.Name);
            WriteLiteral("</a>\r\n");
            if (!progress.IsMeasurable)
            {
                WriteLiteral("                                <div style=\"font-size:12px;color:var(--ink-3);margin-top:2px;\" data-goal-unmeasured>\r\n                                    <strong>Progress isn't measured yet.</strong> ");
                Write(progress.UnmeasurableReason);
                WriteLiteral("\r\n                                </div>\r\n");
            }
            WriteLiteral("                        </td>\r\n");

            WriteLiteral("                        <td style=\"text-align:right;\">\r\n");
            if (progress.IsMeasurable)
            {
                // Measurable goals show a whole-number percent, with no leading whitespace before
                // the number.
                Write(progress.PercentComplete.ToString("0"));
                WriteLiteral("%");
            }
            else
            {
                WriteLiteral("                                <span style=\"color:var(--ink-3);\" title=\"Progress isn't measured for this goal yet.\">&mdash;</span>\r\n");
            }
            WriteLiteral("                        </td>\r\n");

            WriteLiteral("                        <td style=\"text-align:right;\">\r\n");
            // The observed pace is shown whenever the goal has linked accounts, even if progress
            // itself isn't measurable.
            if (progress.Goal.LinkedAccountIds.Count > 0)
            {
                Write(FormatMoney(progress.MonthlyPace));
                WriteLiteral("/mo");
            }
            else
            {
                WriteLiteral("                                <span style=\"color:var(--ink-3);\" title=\"No account is linked, so there are no transactions to observe a pace from.\">&mdash;</span>\r\n");
            }
            WriteLiteral("                        </td>\r\n");

            WriteLiteral("                        <td style=\"text-align:right;\">\r\n");
            // Target pace is chosen by the first matching case: unmeasurable, no target amount,
            // past due, a positive monthly requirement, complete ("funded"), and otherwise "no
            // target date". A complete goal that still reports a positive requirement shows the
            // amount.
            if (!progress.IsMeasurable)
            {
                WriteLiteral("                                <span style=\"color:var(--ink-3);\" title=\"Needed-per-month divides the remaining balance, which isn't measured yet.\">&mdash;</span>\r\n");
            }
            else if (!progress.HasTargetAmount)
            {
                WriteLiteral("no target amount");
            }
            else if (progress.IsPastDue)
            {
                WriteLiteral("past due");
            }
            else if (progress.MonthlyRequired > 0m)
            {
                Write(FormatMoney(progress.MonthlyRequired));
                WriteLiteral("/mo");
            }
            else if (progress.IsComplete)
            {
                WriteLiteral("funded");
            }
            else
            {
                WriteLiteral("no target date");
            }
            WriteLiteral("                        </td>\r\n                    </tr>\r\n");
        }
        WriteLiteral("            </tbody>\r\n        </table>\r\n        <p class=\"panel__hint\">Goals are descriptive: they show pace and remaining distance, then leave the decision to you.</p>\r\n    </div>\r\n");
    }

    /// <summary>
    /// Renders Tax Valley context. When the model gives a reason the valley can't be shown, a
    /// partial displays that reason and nothing else. With no valley activity, nothing is written.
    /// Otherwise the method writes the stats panel with its provenance and past-claim notices.
    /// </summary>
    private async Task WriteTaxValleyAsync()
    {
        string? unavailableReason = Model.TaxValleyUnavailableReason;
        if (unavailableReason != null)
        {
            WriteLiteral("    ");
            await WritePartialAsync("256525", __tagHelperAttribute_42, unavailableReason);
            WriteLiteral("\r\n");
            return;
        }
        if (!Model.HasTaxValleyActivity)
        {
            return;
        }

        var valley = Model.TaxValley;
        WriteLiteral("    <div class=\"panel\" id=\"report-tax-valley\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n        <h2 class=\"panel__title\">Tax Valley context <span class=\"panel__title-sub\">modeled low-bracket years before RMD age ");
        Write(valley.RmdAge);
        WriteLiteral("</span>\r\n            ");
        await WritePartialAsync("258928", __tagHelperAttribute_36, Model.TaxValleyProvenance);
        WriteLiteral("\r\n        </h2>\r\n        <p class=\"panel__hint\">The question this answers: does the retirement model show a lower-bracket stretch worth reviewing before RMDs begin?</p>\r\n        ");
        // Past-claim notices are handed to their own partial, between the hint and the stat grid.
        await WritePartialAsync("260761", __tagHelperAttribute_43, Model.TaxValleyPastClaimNotices);
        WriteLiteral("\r\n        <div class=\"ret-form__grid\" style=\"grid-template-columns:repeat(auto-fit, minmax(170px, 1fr));gap:14px;\">\r\n            <div>\r\n                <div class=\"report-stat-label\">Valley years</div>\r\n                <div class=\"report-stat-value\">");
        Write(valley.ValleyYearsCount);
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">12% headroom</div>\r\n                <div class=\"report-stat-value pos\">");
        Write(FormatMoney(valley.CumulativeHeadroom12));
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">22% headroom ceiling</div>\r\n                <div class=\"report-stat-value\">");
        Write(FormatMoney(valley.CumulativeHeadroom22));
        WriteLiteral("</div>\r\n            </div>\r\n            <div>\r\n                <div class=\"report-stat-label\">Low-bracket years</div>\r\n                <div class=\"report-stat-value\">");
        Write(valley.LowBracketYears);
        WriteLiteral("</div>\r\n            </div>\r\n        </div>\r\n        <p class=\"panel__hint\">\r\n            This is a modeled ceiling, not a recommendation. Retirement carries the year-by-year table, confidence read, and the limitations behind the estimate.\r\n            <a href=\"/Retirement#tax-valley\">Open Tax Valley &rarr;</a>\r\n        </p>\r\n    </div>\r\n");
    }

    /// <summary>
    /// Renders year-to-date spending by category as horizontal bars with amounts and shares, or,
    /// with no categories, a hint carrying an import link.
    /// </summary>
    private async Task WriteSpendingByCategoryAsync(ReportsRenderScope scope)
    {
        WriteLiteral("<div class=\"panel\" id=\"report-spending-category\" data-report-panel style=\"scroll-margin-top:80px;\">\r\n    <h2 class=\"panel__title\">Spending by category <span class=\"panel__title-sub\">");
        Write(Model.CurrentYear);
        WriteLiteral(" YTD · purchases before refunds · top ");
        Write(Model.SpendingByCategory.Count);
        WriteLiteral(" categories of ");
        Write(FormatMoney(Model.TotalCategorizedSpending));
        WriteLiteral(" total</span>\r\n        ");
        await WritePartialAsync("265883", __tagHelperAttribute_36, Model.SpendingByCategoryProvenance);
        WriteLiteral("\r\n    </h2>\r\n    <p class=\"panel__hint\">Gross purchases by category, before refunds. Income corrections and internal transfers are excluded; the annual summary uses net spending after refunds.</p>\r\n");

        if (Model.SpendingByCategory.Any())
        {
            // Bars are scaled to the largest category, and shares to total categorized spending.
            // Example: 600 and 300 out of 1,200 give bars of 100% and 50%, and shares of 50% and
            // 25%.
            decimal largest = Model.SpendingByCategory.Max(c => c.Amount);
            WriteLiteral("        <div style=\"display:grid;gap:8px;margin-top:14px;\">\r\n");
            foreach (var spend in Model.SpendingByCategory)
            {
                decimal barPct = spend.Amount / largest * 100m;
                // A total of zero or less shows a 0% share for every row.
                decimal sharePct = Model.TotalCategorizedSpending > 0m
                    ? spend.Amount / Model.TotalCategorizedSpending * 100m
                    : 0m;
                WriteLiteral("                <div class=\"report-category-row\" style=\"display:grid;gap:14px;align-items:center;font-size:14px;\">\r\n                    <div style=\"font-weight:600;\"><a class=\"report-evidence-link\"");
                WriteOptionalAttribute(" href=\"", Model.CategoryEvidenceHref(spend.Category));
                WriteLiteral(">");
                Write(spend.Category);
                WriteLiteral("</a></div>\r\n                    <div class=\"report-category-row__bar\" style=\"background:var(--line-2);height:18px;border-radius:9px;overflow:hidden;\">\r\n                        <div style=\"background:var(--accent);height:100%;width:");
                Write(Coord(barPct));
                WriteLiteral("%;border-radius:9px;\"></div>\r\n                    </div>\r\n                    <div class=\"report-category-row__end\" style=\"text-align:right;\">\r\n                        <strong>");
                Write(FormatMoney(spend.Amount));
                WriteLiteral("</strong>\r\n                        <span style=\"color:var(--ink-3);font-size:12px;margin-left:6px;\">");
                Write(sharePct.ToString("0.#"));
                WriteLiteral("%</span>\r\n                    </div>\r\n                </div>\r\n");
            }
            WriteLiteral("        </div>\r\n");
        }
        else
        {
            WriteLiteral("        <p class=\"panel__hint\">No categorized transactions for ");
            Write(Model.CurrentYear);
            WriteLiteral(" yet. Import via ");
            // The import link's text comes from the scope's callback, and it is passed the same
            // page attribute as the empty state's first action.
            await WriteAnchorAsync("271913", scope.CategoryImportLinkContent, __tagHelperAttribute_31);
            WriteLiteral(" to populate this.</p>\r\n");
        }
        WriteLiteral("</div>\r\n\r\n");
    }

    /// <summary>
    /// Writes prefix, value and a closing quote only when the value is not null. Empty strings
    /// still produce the attribute, for example class="". The value goes through Write, so strings
    /// are HTML-encoded inside the quotes.
    /// </summary>
    private void WriteOptionalAttribute(string prefix, object? value)
    {
        if (value is null)
        {
            return;
        }
        WriteLiteral(prefix);
        Write(value);
        WriteLiteral("\"");
    }

    /// <summary>
    /// Whole-unit currency in the current culture. Example: 1234.56 gives "$1,235" under en-US.
    /// </summary>
    private static string FormatMoney(decimal amount) => amount.ToString("C0");

    /// <summary>
    /// Example: −250 gives "−$250" and 800 gives "+$800"; zero gets the plus sign.
    /// </summary>
    private static string SignedMoney(decimal amount) => Sign(amount >= 0m) + FormatMoney(Math.Abs(amount));

    /// <summary>
    /// The negative sign is the Unicode minus (U+2212), not a hyphen, to match the typography of
    /// the literal minus signs elsewhere on the page.
    /// </summary>
    private static string Sign(bool positive) => positive ? "+" : "−";

    /// <summary>
    /// Only a count of exactly 1 is singular, so 0 and 2 both take "s".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";

    /// <summary>
    /// Invariant culture keeps SVG and CSS numbers dot-decimal in every culture. Example: 196.04
    /// gives "196" and 12.34 gives "12.3".
    /// </summary>
    private static string Coord(decimal value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Body callback for self-closing tags and options that have no child content.
    /// </summary>
    private static Task NoChildContent() => Task.CompletedTask;

    /// <summary>
    /// Renders a named partial with no model.
    /// </summary>
    private async Task WritePartialAsync(string idSuffix, TagHelperAttribute name)
    {
        BeginPartial(idSuffix, name);
        await FinishTagHelperAsync();
    }

    /// <summary>
    /// Renders a named partial and passes it a model. The model is set on the partial tag helper
    /// and also recorded as its "model" attribute before the helper runs.
    /// </summary>
    private async Task WritePartialAsync(string idSuffix, TagHelperAttribute name, object? model)
    {
        BeginPartial(idSuffix, name);
        __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = model;
        __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, HtmlAttributeValueStyle.DoubleQuotes);
        await FinishTagHelperAsync();
    }

    /// <summary>
    /// Begins a self-closing partial tag scope with a unique id, creates and registers the partial
    /// tag helper, and sets its name from the attribute. The attribute value must be a string, or
    /// the cast throws.
    /// </summary>
    private void BeginPartial(string idSuffix, TagHelperAttribute name)
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", TagMode.SelfClosing, TagHelperIdPrefix + idSuffix, NoChildContent);
        __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<PartialTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)name.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(name);
    }

    /// <summary>
    /// Begins a form tag scope whose body comes from the content callback. It creates the form and
    /// end-of-form tag helpers and sets the method. The page handler is set only when one is given,
    /// and every extra attribute is added as plain HTML.
    /// </summary>
    private async Task WriteFormAsync(string idSuffix, Func<Task> content, TagHelperAttribute method, TagHelperAttribute? pageHandler, params TagHelperAttribute[] htmlAttributes)
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", TagMode.StartTagAndEndTag, TagHelperIdPrefix + idSuffix, content);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)method.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(method);
        if (pageHandler != null)
        {
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)pageHandler.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(pageHandler);
        }
        foreach (var attribute in htmlAttributes)
        {
            __tagHelperExecutionContext.AddHtmlAttribute(attribute);
        }
        await FinishTagHelperAsync();
    }

    /// <summary>
    /// Begins an anchor tag scope with body content from the callback, sets the target page from
    /// the attribute's string value, and copies the remaining attributes as plain HTML.
    /// </summary>
    private async Task WriteAnchorAsync(string idSuffix, Func<Task> content, TagHelperAttribute page, params TagHelperAttribute[] htmlAttributes)
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", TagMode.StartTagAndEndTag, TagHelperIdPrefix + idSuffix, content);
        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<AnchorTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)page.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(page);
        foreach (var attribute in htmlAttributes)
        {
            __tagHelperExecutionContext.AddHtmlAttribute(attribute);
        }
        await FinishTagHelperAsync();
    }

    /// <summary>
    /// Renders an option element with only its value set. Its body comes from NoChildContent.
    /// </summary>
    private async Task WriteOptionAsync(string idSuffix, string value)
    {
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", TagMode.StartTagAndEndTag, TagHelperIdPrefix + idSuffix, NoChildContent);
        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<OptionTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = value;
        __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, HtmlAttributeValueStyle.DoubleQuotes);
        await FinishTagHelperAsync();
    }

    /// <summary>
    /// Runs the tag helpers in the current context. If none of them set the content, the body
    /// callback supplies it. The output is then written and the scope ended. End hands back the
    /// enclosing context, so after a nested helper inside a form body finishes, the shared field
    /// points at the form again before the form's output is written.
    /// </summary>
    private async Task FinishTagHelperAsync()
    {
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
    }

    /// <summary>
    /// Appended after the last panel. It closes the reports-stack section, then adds the panel
    /// switcher and the page's styles. The script resolves the hash to a panel id: no hash or an
    /// unknown id opens the first panel, an id inside a panel opens that panel, and an id outside
    /// any panel changes nothing. It scrolls only when the initial panel is not the first one.
    /// </summary>
    private const string ScriptAndStyle = """
</section>

<script>
    (function () {
        // Library + ONE open report (final-eyes item 14): the ten reports used to
        // render all-open (~9,100px of scroll). The library cards' #report-X
        // hashes now drive which single report shows. Everything stays in the DOM
        // in order, so cross-page anchors, the :target highlight, and no-JS
        // visitors keep the complete stack.
        var panels = Array.prototype.slice.call(document.querySelectorAll('[data-report-panel]'));
        if (!panels.length) return;
        var defaultId = panels[0].id;
        function panelFromHash() {
            var h = (location.hash || '').slice(1);
            if (!h) return defaultId;
            var el = document.getElementById(h);
            if (!el) return defaultId;
            if (el.hasAttribute('data-report-panel')) return el.id;
            var host = el.closest && el.closest('[data-report-panel]');
            return host ? host.id : null; // non-report anchors (e.g. #custom-reports) leave the open report alone
        }
        function showReport(id, scroll) {
            panels.forEach(function (p) { p.hidden = p.id !== id; });
            if (scroll) {
                var el = document.getElementById(id);
                if (el) el.scrollIntoView();
            }
        }
        var initial = panelFromHash();
        showReport(initial || defaultId, !!initial && initial !== defaultId);
        window.addEventListener('hashchange', function () {
            var id = panelFromHash();
            if (id) showReport(id, true);
        });
    })();
</script>

<style>
    .reports-destination,
    .report-workbench {
        display: grid;
        gap: 18px;
    }

    .reports-destination {
        margin-top: 22px;
    }

    .report-workbench {
        margin-top: 8px;
        margin-bottom: 24px;
    }

    .report-briefing {
        margin-top: 8px;
        margin-bottom: 24px;
        display: grid;
        gap: 12px;
    }

    .reports-destination__intro,
    .report-workbench__intro {
        max-width: 760px;
    }

    [data-workbench-header] .hero__title {
        font-weight: 600;
    }

    .reports-destination__eyebrow {
        margin: 0 0 6px;
        color: var(--accent-strong);
        font-size: 12px;
        font-weight: 600;
        text-transform: uppercase;
        letter-spacing: 0;
    }

    .reports-destination__intro h2,
    .report-workbench__intro h2 {
        margin: 0;
        color: var(--ink);
        font-size: 22px;
        line-height: 1.2;
    }

    .reports-destination__intro p,
    .report-workbench__intro p {
        margin: 8px 0 0;
        color: var(--ink-2);
        font-size: 14px;
        line-height: 1.55;
        text-wrap: pretty;
    }

    .report-card-grid {
        display: grid;
        grid-template-columns: minmax(280px, .9fr) minmax(360px, 1.1fr);
        gap: 0 32px;
        align-items: start;
    }

    .report-card,
    .report-link-card {
        min-width: 0;
        color: var(--ink);
        background: var(--panel);
        border: 1px solid var(--line);
        border-radius: 8px;
        box-shadow: var(--shadow-sm);
        text-decoration: none;
        transition: background 140ms ease, border-color 140ms ease, box-shadow 140ms ease, transform 140ms ease;
    }

    .report-card {
        display: grid;
        gap: 7px;
        min-height: 0;
    }

    /* The lead earns its container as the primary result: one raised warm plane.
       Readiness is the only stripe it carries, so the accent stays an affordance. */
    .report-card--lead {
        grid-template-rows: auto auto 1fr auto auto;
        gap: 14px;
        min-height: 372px;
        padding: clamp(22px, 3vw, 34px);
        background: linear-gradient(145deg, color-mix(in srgb, var(--panel-warm) 74%, var(--panel)), var(--panel) 70%);
        box-shadow: var(--shadow-lg);
    }

    .report-card-ledger {
        min-width: 0;
        border-top: 1px solid var(--rule);
    }

    .report-card-ledger .report-card {
        grid-template-columns: minmax(0, 1fr) auto;
        grid-template-areas:
            "topline topline"
            "title action"
            "purpose action"
            "source action";
        column-gap: 18px;
        padding: 13px 3px 14px 14px;
        background: transparent;
        border: 0;
        border-bottom: 1px solid var(--rule);
        border-left: 2px solid transparent;
        border-radius: 0;
        box-shadow: none;
    }

    .report-card-ledger .report-card__topline { grid-area: topline; }
    .report-card-ledger .report-card > strong { grid-area: title; }
    .report-card-ledger .report-card__purpose { grid-area: purpose; }
    /* Provenance survives the fold. A demoted row still says where its numbers come from. */
    .report-card-ledger .report-card__source { grid-area: source; }
    .report-card-ledger .report-card em {
        grid-area: action;
        align-self: center;
        white-space: nowrap;
    }

    .report-card:hover,
    .report-link-card:hover {
        color: var(--ink);
        background: var(--panel-warm);
        border-color: var(--accent);
        box-shadow: var(--shadow-md);
        text-decoration: none;
        transform: translateY(-1px);
    }

    .report-card-ledger .report-card:hover {
        background: color-mix(in srgb, var(--panel-warm) 64%, transparent);
        border-left-color: var(--accent);
        box-shadow: none;
        transform: translateX(3px);
    }

    .report-card:focus-visible,
    .report-link-card:focus-visible {
        outline: 2px solid var(--accent);
        outline-offset: 3px;
    }

    .report-card--lead.is-ready {
        border-top: 3px solid var(--green);
    }

    .report-card--lead.is-waiting {
        border-top: 3px solid var(--orange);
    }

    .report-card-ledger .report-card.is-ready { border-left-color: var(--green); }
    .report-card-ledger .report-card.is-waiting { border-left-color: color-mix(in srgb, var(--orange) 48%, transparent); }

    .report-card__topline {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 10px;
        min-width: 0;
    }

    .report-card__kicker,
    .report-card__status,
    .report-link-card span {
        color: var(--ink-3);
        font-size: 12px;
        font-weight: 600;
        line-height: 1.25;
    }

    /* Readiness is state, so it keeps a container — and never reads as underlined
       link text inside a card that is itself a link. */
    .report-card__status {
        flex: 0 0 auto;
        padding: 3px 7px;
        border: 1px solid var(--line);
        border-radius: 999px;
        background: var(--bg);
        color: var(--ink-2);
        white-space: nowrap;
    }

    .report-card.is-ready .report-card__status {
        border-color: color-mix(in srgb, var(--green) 42%, var(--line));
        background: var(--green-soft);
        color: var(--green-ink);
    }

    .report-card strong,
    .report-link-card strong {
        color: var(--ink);
        font-size: 16px;
        font-weight: 600;
        line-height: 1.25;
        text-wrap: balance;
    }

    .report-card--lead > strong {
        max-width: 12ch;
        font-size: clamp(28px, 3.4vw, 42px);
        font-weight: 600;
        line-height: 1.05;
        letter-spacing: -.035em;
    }

    .report-card--lead .report-card__purpose {
        max-width: 46ch;
        font-size: 15px;
        line-height: 1.58;
    }

    .report-card__purpose {
        color: var(--ink-2);
        font-size: 13.5px;
        line-height: 1.48;
        text-wrap: pretty;
        overflow-wrap: anywhere;
    }

    .report-card__source {
        color: var(--ink-3);
        font-size: 12px;
        line-height: 1.4;
        text-wrap: pretty;
    }

    .report-card em {
        color: var(--accent-strong);
        font-size: 13px;
        font-style: normal;
        font-weight: 600;
    }

    .report-link-grid {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 0 28px;
        border-top: 1px solid var(--rule);
    }

    .report-link-card {
        display: grid;
        gap: 5px;
        padding: 14px 4px 15px 14px;
        background: transparent;
        border: 0;
        border-bottom: 1px solid var(--rule);
        border-left: 2px solid transparent;
        border-radius: 0;
        box-shadow: none;
    }

    .report-link-card em {
        color: var(--ink-2);
        font-size: 13px;
        font-style: normal;
        line-height: 1.45;
    }

    .report-link-card:hover {
        background: color-mix(in srgb, var(--panel-warm) 64%, transparent);
        border-left-color: var(--accent);
        box-shadow: none;
        transform: translateX(3px);
    }

    .report-briefing-grid {
        display: grid;
        grid-template-columns: repeat(auto-fit, minmax(245px, 1fr));
        gap: 10px;
    }

    .report-link-card {
        display: grid;
        gap: 6px;
        padding: 13px 14px;
    }

    .report-link-card em {
        color: var(--ink-2);
        font-size: 12.5px;
        font-style: normal;
        line-height: 1.45;
        text-wrap: pretty;
    }

    .report-briefing-card {
        display: grid;
        gap: 6px;
        min-width: 0;
        padding: 14px 15px;
        color: var(--ink);
        background: var(--panel);
        border: 1px solid var(--line);
        border-left: 4px solid var(--blue);
        border-radius: 8px;
        box-shadow: var(--shadow-sm);
        text-decoration: none;
        transition: background 140ms ease, border-color 140ms ease, box-shadow 140ms ease, transform 140ms ease;
    }

    .report-briefing-card:hover {
        color: var(--ink);
        background: var(--panel-warm);
        border-color: var(--accent);
        box-shadow: var(--shadow-md);
        text-decoration: none;
        transform: translateY(-1px);
    }

    .report-briefing-card:focus-visible {
        outline: 2px solid var(--accent);
        outline-offset: 3px;
    }

    .report-briefing-card--good { border-left-color: var(--green); }
    .report-briefing-card--watch { border-left-color: var(--orange); }
    .report-briefing-card--model { border-left-color: var(--accent); }

    .report-briefing-card span {
        color: var(--ink-3);
        font-size: 12px;
        font-weight: 800;
        line-height: 1.25;
    }

    .report-briefing-card strong {
        color: var(--ink);
        font-size: 15px;
        line-height: 1.3;
        text-wrap: balance;
    }

    .report-briefing-card em {
        color: var(--ink-2);
        font-size: 12.5px;
        font-style: normal;
        line-height: 1.45;
        text-wrap: pretty;
    }

    .report-callout {
        display: grid;
        gap: 6px;
        margin-top: 14px;
        padding: 12px 14px;
        background: var(--panel-warm);
        border: 1px solid var(--line);
        border-left: 4px solid var(--accent);
        border-radius: 8px;
    }

    .report-callout--watch {
        border-left-color: var(--orange);
    }

    .report-callout strong {
        color: var(--ink);
        font-size: 14px;
        line-height: 1.3;
    }

    .report-callout span {
        color: var(--ink-2);
        font-size: 13px;
        line-height: 1.45;
    }

    .report-callout a {
        color: var(--accent-strong);
        font-size: 13px;
        font-weight: 800;
        text-decoration: none;
    }

    .business-report-toolbar {
        display: grid;
        grid-template-columns: minmax(0, 1fr) auto;
        gap: 12px;
        align-items: start;
    }

    .business-report-year {
        display: flex;
        align-items: center;
        gap: 8px;
        min-width: 0;
    }

    .business-report-year label {
        color: var(--ink-3);
        font-size: 12px;
        font-weight: 800;
    }

    .business-report-year select {
        min-height: 34px;
        padding: 5px 9px;
        color: var(--ink);
        background: var(--panel);
        border: 1px solid var(--line);
        border-radius: 6px;
    }

    .business-report-summary {
        grid-template-columns: repeat(auto-fit, minmax(142px, 1fr));
        gap: 14px;
        margin-top: 14px;
        margin-bottom: 16px;
    }

    .business-report-grid {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 12px;
        box-sizing: border-box;
    }

    .business-report-card {
        display: grid;
        align-content: start;
        gap: 10px;
        box-sizing: border-box;
        min-width: 0;
        padding: 15px;
        background: color-mix(in srgb, var(--panel) 94%, var(--bg-warm));
        border: 1px solid var(--line);
        border-radius: 8px;
        box-shadow: var(--shadow-sm);
        overflow: hidden;
    }

    .business-report-card--wide {
        grid-column: 1 / -1;
    }

    .business-report-card__head {
        display: flex;
        align-items: start;
        justify-content: space-between;
        gap: 10px;
        min-width: 0;
    }

    .business-report-card h3 {
        margin: 0;
        color: var(--ink);
        font-size: 17px;
        line-height: 1.25;
    }

    .business-report-card__basis {
        margin: 0;
        color: var(--ink-2);
        font-size: 12.5px;
        line-height: 1.45;
        text-wrap: pretty;
    }

    .business-report-card__basis strong {
        color: var(--ink);
    }

    .business-report-table {
        width: 100%;
        margin-top: 0;
        font-size: 13px;
        table-layout: fixed;
    }

    .business-report-table--compact {
        margin-top: 8px;
    }

    .business-report-table th,
    .business-report-table td {
        vertical-align: top;
        overflow-wrap: anywhere;
    }

    .business-report-muted {
        display: block;
        margin-top: 2px;
        color: var(--ink-3);
        font-size: 11.5px;
        line-height: 1.25;
    }

    .report-stat-label {
        color: var(--ink-3);
        font-size: 12px;
        font-weight: 750;
        line-height: 1.25;
    }

    .report-stat-value {
        margin-top: 3px;
        color: var(--ink);
        font-family: var(--font-mono);
        font-size: 24px;
        font-weight: 800;
        line-height: 1.1;
        font-variant-numeric: tabular-nums;
    }

    .report-stat-unit {
        margin-left: 2px;
        color: var(--ink-3);
        font-size: 13px;
        font-weight: 650;
    }

    .report-sankey {
        display: grid;
        grid-template-columns: minmax(155px, 210px) minmax(0, 1fr) minmax(190px, 260px);
        gap: 14px;
        align-items: stretch;
        margin-top: 16px;
        margin-bottom: 12px;
    }

    .report-sankey__source,
    .report-sankey__outcomes > div {
        display: grid;
        align-content: center;
        gap: 5px;
        min-width: 0;
        min-height: 118px;
        padding: 15px;
        border: 1px solid var(--line);
        border-radius: 8px;
        background: var(--green-soft);
    }

    .report-sankey__outcomes {
        display: grid;
        gap: 10px;
    }

    .report-sankey__outcomes > div {
        min-height: 0;
        background: var(--accent-soft);
    }

    .report-sankey__outcomes > div.is-watch {
        background: var(--red-soft);
    }

    .report-sankey__source span,
    .report-sankey__outcomes span {
        color: var(--ink-3);
        font-size: 12px;
        font-weight: 800;
        line-height: 1.25;
    }

    .report-sankey__source strong,
    .report-sankey__outcomes strong {
        color: var(--ink);
        font-size: 28px;
        font-weight: 850;
        line-height: 1;
        font-variant-numeric: tabular-nums;
    }

    .report-sankey__source em,
    .report-sankey__outcomes em {
        color: var(--ink-3);
        font-size: 12px;
        font-style: normal;
        line-height: 1.35;
    }

    .report-sankey__streams {
        display: grid;
        gap: 8px;
        min-width: 0;
    }

    .report-sankey-lane {
        position: relative;
        display: grid;
        grid-template-columns: minmax(0, 1fr) auto;
        gap: 12px;
        align-items: center;
        min-height: 46px;
        padding: 9px 12px;
        color: var(--ink);
        background: var(--panel);
        border: 1px solid var(--line);
        border-radius: 8px;
        overflow: hidden;
        text-decoration: none;
        transition: background 140ms ease, border-color 140ms ease, transform 140ms ease;
    }

    .report-sankey-lane:hover {
        color: var(--ink);
        background: var(--panel-warm);
        border-color: var(--accent);
        text-decoration: none;
        transform: translateX(2px);
    }

    .report-sankey-lane:focus-visible {
        outline: 2px solid var(--accent);
        outline-offset: 3px;
    }

    .report-sankey-lane__fill {
        position: absolute;
        inset: 0 auto 0 0;
        width: max(5px, var(--share));
        background: var(--accent);
        opacity: .2;
    }

    .report-sankey-lane--housing .report-sankey-lane__fill { background: var(--blue); }
    .report-sankey-lane--household .report-sankey-lane__fill { background: var(--green); }
    .report-sankey-lane--fixed .report-sankey-lane__fill { background: var(--accent-deep); }
    .report-sankey-lane--periodic .report-sankey-lane__fill { background: var(--orange); }
    .report-sankey-lane--debt .report-sankey-lane__fill { background: var(--red); }
    .report-sankey-lane--variable .report-sankey-lane__fill { background: var(--ink-3); }

    .report-sankey-lane__label,
    .report-sankey-lane__amount {
        position: relative;
        z-index: 1;
    }

    .report-sankey-lane__label {
        display: grid;
        gap: 2px;
        min-width: 0;
    }

    .report-sankey-lane__label strong {
        color: var(--ink);
        font-size: 14px;
        line-height: 1.25;
    }

    .report-sankey-lane__label em {
        color: var(--ink-3);
        font-size: 12px;
        font-style: normal;
        line-height: 1.35;
    }

    .report-sankey-lane__amount {
        font-size: 14px;
        font-weight: 850;
        font-variant-numeric: tabular-nums;
        white-space: nowrap;
    }

    .reports-stack [id]:target {
        box-shadow: 0 0 0 4px var(--brand, #c8602f), var(--shadow-sm);
    }

    .report-paydown-row {
        grid-template-columns: minmax(180px, 1fr) 1fr minmax(120px, auto);
    }

    .report-category-row {
        grid-template-columns: minmax(150px, 1fr) 1fr minmax(140px, auto);
    }

    /* The lead and ledger need the full measure until the peer ledger has room
       for two columns; otherwise the lead leaves a misleading dead column. */
    @media (min-width: 701px) and (max-width: 1199px) {
        .report-card-grid {
            grid-template-columns: minmax(0, 1fr);
        }
    }

    /* At wide desktop widths the peer ledger needs enough horizontal room to
       read as an intentional index rather than a single, thousand-pixel rail.
       Stretching the lead keeps its warm plane present for the full composition. */
    @media (min-width: 1200px) {
        .report-card-grid {
            grid-template-columns: minmax(300px, .8fr) minmax(0, 1.6fr);
            align-items: stretch;
        }

        .report-card-ledger {
            display: grid;
            grid-template-columns: repeat(2, minmax(0, 1fr));
            align-content: start;
            column-gap: 24px;
        }
    }

    @media (max-width: 560px) {
        .report-paydown-row,
        .report-category-row {
            grid-template-columns: minmax(0, 1fr) auto;
            grid-template-areas:
                "label end"
                "bar   bar";
        }

        .report-paydown-row > :first-child,
        .report-category-row > :first-child {
            grid-area: label;
            min-width: 0;
        }

        .report-paydown-row__bar,
        .report-category-row__bar {
            grid-area: bar;
        }

        .report-paydown-row__end,
        .report-category-row__end {
            grid-area: end;
            text-align: right;
        }
    }

    @media (max-width: 700px) {
        .reports-destination,
        .report-workbench {
            gap: 14px;
        }

        .reports-destination__intro h2,
        .report-workbench__intro h2 {
            font-size: 19px;
        }

        .report-card-grid,
        .report-link-grid {
            grid-template-columns: minmax(0, 1fr);
            gap: 16px;
        }

        .report-card--lead {
            min-height: 0;
            padding: 22px 20px;
        }

        .report-card--lead > strong { font-size: clamp(27px, 9vw, 36px); }

        .report-card-ledger,
        .report-link-grid { border-top: 1px solid var(--rule); }

        .report-card-ledger .report-card {
            grid-template-columns: minmax(0, 1fr);
            grid-template-areas:
                "topline"
                "title"
                "purpose"
                "source"
                "action";
        }

        .report-card-ledger .report-card em { justify-self: start; }

        .report-sankey {
            grid-template-columns: minmax(0, 1fr);
        }

        .business-report-toolbar,
        .business-report-grid {
            grid-template-columns: minmax(0, 1fr);
        }

        .business-report-year {
            align-items: stretch;
            flex-wrap: wrap;
        }

        .business-report-card--wide {
            grid-column: auto;
        }

        .business-report-card {
            width: calc(100% - 6px);
            justify-self: start;
        }

        .business-report-table {
            font-size: 11.5px;
        }

        .business-report-table th,
        .business-report-table td {
            padding-left: 4px;
            padding-right: 4px;
        }

        .report-sankey__source,
        .report-sankey__outcomes > div {
            min-height: 0;
        }

        .report-sankey-lane {
            grid-template-columns: minmax(0, 1fr);
            gap: 5px;
        }

        .report-sankey-lane__amount {
            justify-self: start;
        }
    }
</style>
""";
}
