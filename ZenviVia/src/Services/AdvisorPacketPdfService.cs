/*
 * Builds a printable household summary PDF from the app's stored financial records and returns it
 * as a byte array. Render wraps RenderOnce in one data-generation scope, so every load and summary
 * call reads the same snapshot. RenderOnce gathers accounts, balances, card, loan, transfer,
 * retirement and goal data first, then describes a Letter-size QuestPDF document with a header, a
 * column of sections and a footer. The finished document goes to PdfRenderGate.Generate to produce
 * the bytes. Money formats every currency figure the same way.
 */
using ZenviVia.FinanceCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZenviVia.Services;

/// <summary>
/// BrimeMex Money — the Advisor Packet: one professional PDF summarizing the household for
/// any outside financial or tax professional — accountant, financial advisor, attorney.
/// It reads the local records and typesets them.
///
/// This service RENDERS what the data says, nothing more. It never recomputes, reclassifies,
/// nets, or "optimizes" a number the rest of the app reports: every figure on the page comes
/// from the DataService methods the rest of the app uses. The footer carries the standing
/// "not advice" disclaimer.
/// </summary>
public class AdvisorPacketPdfService(DataService data)
{
    // The printed-PDF palette: accent ochre, ink for body, muted for secondary, soft lines.
    private const string Accent = "#b85225";
    private const string Ink = "#1a1410";
    private const string Muted = "#6b5d4a";
    private const string Rule = "#e2d9cc";
    private const string SoftRule = "#f0eadf";
    private const string Disclaimer =
        "BrimeMex Money prepared this summary automatically from the data its owner entered. It is software, not financial advice, "
        + "and the figures are only as current and complete as the data behind them — verify anything you rely on.";

    /// <summary>
    /// A null asOf makes RenderOnce use the local current date, so the only difference between a
    /// live and a back-dated packet is the date passed through.
    /// </summary>
    public byte[] Render(DateTime? asOf = null) =>
        // One data generation for the whole document: every read below shares one snapshot,
        // so figures from two states can't be spliced into one packet.
        data.BuildFromOneDataFolderGeneration(() => RenderOnce(asOf));

    /// <summary>
    /// Every input is loaded before Document.Create runs, so the layout lambdas only read local
    /// variables and never call back into the data layer.
    /// </summary>
    private byte[] RenderOnce(DateTime? asOf)
    {
        // Taking .Date drops any time part, so the header date and the goal-progress cutoff both
        // refer to a whole calendar day.
        var today = (asOf ?? DateTime.Today).Date;

        // Unfiltered loads + the app's own definitions (net worth headline from the same
        // AccountsSummary/CreditCardSummary the dashboard shows).
        var accounts = data.LoadAccounts().Where(a => !a.Closed).ToList();
        // Balances for every account, closed ones included, are grouped by AccountId, and each
        // group keeps its first entry in the latest-first order. GroupBy never yields an empty
        // group, so First cannot throw. An account with no snapshot has no key here, and later
        // lookups get null.
        var latestBalances = data.LoadAccountBalances()
            .GroupBy(b => b.AccountId)
            .ToDictionary(g => g.Key, g => DataService.OrderAccountBalancesLatestFirst(g).First());
        var accountsSummary = data.GetAccountsSummary();
        var cardSummary = data.GetCreditCardSummary();
        // Cards whose parsed "Current Balance" is zero or negative are left out of the card list,
        // and the section is skipped when none remain.
        var cardsWithBalance = cardSummary.Cards
            .Where(c => data.ParseMoney(c.GetValueOrDefault("Current Balance")) > 0)
            .ToList();
        // Assets minus debts. For example, liquid 10,000 + retirement 50,000 + real estate 300,000
        // − loans 200,000 − cards 5,000 gives 155,000. The card total comes from the card summary
        // itself, not from the filtered cardsWithBalance list.
        var netWorth = accountsSummary.LiquidTotal + accountsSummary.RetirementTotal + accountsSummary.RealEstateTotal
                       - accountsSummary.LoanTotal - cardSummary.TotalBalance;
        var cashFlow = data.GetCashFlowSummary();
        // A set of open account IDs, so a loan tied to a closed or unknown account never gets a
        // line.
        var openIds = accounts.Select(a => a.AccountId).ToHashSet();
        var loans = data.LoadLoans().Where(l => openIds.Contains(l.AccountId)).ToList();
        // Active transfers only: a remaining balance and not paid off.
        var bts = data.LoadBalanceTransfers().Where(b => b.CurrentBalance > 0 && b.Status != "paid-off").ToList();

        var retirement = data.LoadRetirementInputs();
        // Archived goals are excluded. Progress is computed as of the packet date, so a
        // back-dated render uses that date.
        var goals = data.ComputeGoalProgresses(includeArchived: false, asOf: today);

        // One page descriptor is given. QuestPDF flows the content column onto as many pages as
        // needed and repeats the header and footer on each page.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(48);
                page.DefaultTextStyle(t => t.FontSize(10).FontColor(Ink).LineHeight(1.3f));

                page.Header().Column(h =>
                {
                    h.Item().Row(row =>
                    {
                        row.RelativeItem().Text("Household financial summary").FontSize(17).Bold();
                        // Fixed 190-point slot, so the date stays right-aligned however long the
                        // title runs.
                        row.ConstantItem(190).AlignRight().Text($"Prepared {today:MMM d, yyyy}").FontSize(9).FontColor(Muted);
                    });
                    h.Item().PaddingTop(2).Text("For an advisor or tax-professional conversation — figures as entered in BrimeMex Money.")
                        .FontSize(9).FontColor(Muted);
                    // An empty item whose bottom border draws the rule under the header.
                    h.Item().PaddingTop(8).BorderBottom(1.5f).BorderColor(Rule);
                });

                page.Content().PaddingTop(14).Column(col =>
                {
                    // NET WORTH header block.
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("NET WORTH (TRACKED ACCOUNTS)").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                            c.Item().Text(Money(netWorth)).FontSize(22).Bold().FontColor(Accent);
                            c.Item().Text("personal accounts — business balances are listed below but not in this figure").FontSize(8).FontColor(Muted);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("MONTHLY CASH FLOW").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                            // All three figures come straight from the cash-flow summary. Net is
                            // printed as given, not recomputed from income and expenses.
                            c.Item().Text($"{Money(cashFlow.MonthlyIncome)} in · {Money(cashFlow.MonthlyTotalExpenses)} out · {Money(cashFlow.MonthlyNet)} net").FontSize(11);
                            c.Item().Text("from the recurring cash-flow register").FontSize(8).FontColor(Muted);
                        });
                    });

                    // ACCOUNTS.
                    col.Item().PaddingTop(16).Text("ACCOUNTS").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                    // Relative widths share the row in proportion. The account column gets 4 of
                    // 12.2 parts, about a third of the width.
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(4);
                            c.RelativeColumn(2.4f);
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                            c.RelativeColumn(1.8f);
                        });
                        // Table header cells repeat at the top of each page when the table breaks
                        // across pages.
                        table.Header(header =>
                        {
                            // Alignment is applied to the padded box before the text is added, so
                            // only BALANCE and AS OF sit right.
                            void HeaderCell(string s, bool right = false)
                            {
                                var box = header.Cell().BorderBottom(1.5f).BorderColor(Rule).PaddingVertical(5).PaddingHorizontal(2);
                                (right ? box.AlignRight() : box).Text(s).FontSize(8).Bold().FontColor(Muted);
                            }
                            HeaderCell("ACCOUNT");
                            HeaderCell("INSTITUTION");
                            HeaderCell("TYPE");
                            HeaderCell("BALANCE", right: true);
                            HeaderCell("AS OF", right: true);
                        });
                        // Cells fill the table left to right, row by row. Each account must
                        // therefore emit exactly five Cell calls in column order, or every later
                        // row shifts.
                        void Cell(string s, bool right = false)
                        {
                            var box = table.Cell().BorderBottom(0.5f).BorderColor(SoftRule).PaddingVertical(4).PaddingHorizontal(2);
                            (right ? box.AlignRight() : box).Text(s).FontSize(9);
                        }
                        // Sorted by account type, then by largest latest balance. An account with
                        // no snapshot sorts as if its balance were 0.
                        foreach (var a in accounts.OrderBy(a => a.AccountType)
                                     .ThenByDescending(a => latestBalances.GetValueOrDefault(a.AccountId)?.Balance ?? 0))
                        {
                            latestBalances.TryGetValue(a.AccountId, out var latest);
                            // Adds a "··" suffix with the last four digits only when Last4 is
                            // non-empty.
                            Cell(a.AccountName + (string.IsNullOrEmpty(a.Last4) ? "" : " ··" + a.Last4));
                            Cell(a.Institution);
                            Cell(a.AccountType);
                            // A missing snapshot shows a dash instead of $0, so it is not mistaken
                            // for an empty account.
                            Cell(latest is null ? "—" : Money(latest.Balance), right: true);
                            Cell(latest is null ? "no snapshot" : latest.AsOfDate.ToString("MMM d, yyyy"), right: true);
                        }
                    });

                    // CREDIT CARDS.
                    if (cardsWithBalance.Count > 0)
                    {
                        col.Item().PaddingTop(16).Text("CREDIT CARDS").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                        foreach (var c in cardsWithBalance)
                        {
                            // The balance is parsed again from the same field the filter used, so
                            // only cards above zero get a line here.
                            var balance = data.ParseMoney(c.GetValueOrDefault("Current Balance"));
                            var promo = c.GetValueOrDefault("BT Promo Ends", "");
                            // A blank or "N/A" promo value adds nothing. A value that parses as a
                            // date is reformatted, and any other text is printed as it was
                            // entered.
                            var promoText = !string.IsNullOrWhiteSpace(promo) && promo != "N/A"
                                ? $" · promo ends {(DateTime.TryParse(promo, out var pd) ? pd.ToString("MMM d, yyyy") : promo)}"
                                : "";
                            // Never the PAN — card name + last-4 only.
                            col.Item().PaddingTop(3).Text($"{c.GetValueOrDefault("Card Name")} ··{c.GetValueOrDefault("Last 4")} — {Money(balance)}{promoText}").FontSize(9);
                        }
                    }

                    // LOANS.
                    if (loans.Count > 0)
                    {
                        col.Item().PaddingTop(16).Text("LOANS").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                        foreach (var l in loans)
                        {
                            // The account name is used when found. LoanType is the fallback label.
                            var a = accounts.FirstOrDefault(a => a.AccountId == l.AccountId);
                            var bal = latestBalances.GetValueOrDefault(l.AccountId);
                            var matur = l.MaturityDate is { } mt ? $" · matures {mt:MMM yyyy}" : "";
                            // The loan's latest snapshot goes through DataService.LoanBalanceOwed
                            // rather than being printed raw. APR uses "0.##" with invariant
                            // culture, so 6.5 prints "6.5" and 7 prints "7".
                            col.Item().PaddingTop(3).Text(
                                $"{a?.AccountName ?? l.LoanType} — {(bal is null ? "balance not snapshotted" : Money(DataService.LoanBalanceOwed(bal.Balance)))} · {l.Apr.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% · {Money(l.MonthlyPayment)}/mo{matur}")
                                .FontSize(9);
                        }
                    }

                    // ACTIVE 0% TRANSFERS.
                    if (bts.Count > 0)
                    {
                        col.Item().PaddingTop(16).Text("ACTIVE 0% BALANCE TRANSFERS").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                        foreach (var b in bts)
                            col.Item().PaddingTop(3).Text(
                                $"{b.ToCardName} ··{b.ToCardLast4} — {Money(b.CurrentBalance)} remaining · promo ends {b.PromoEndDate:MMM d, yyyy} · {b.PostPromoAPR.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% after")
                                .FontSize(9);
                    }

                    // RETIREMENT INPUTS — as entered, not a projection.
                    col.Item().PaddingTop(16).Text("RETIREMENT PLAN INPUTS").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                    // The Social Security lines are nested inside this check. If only SS estimates
                    // are entered and spending and balance are both zero, the section reads "Not
                    // configured yet".
                    if (retirement.AnnualSpendingToday > 0 || retirement.StartingBalance > 0)
                    {
                        if (retirement.AnnualSpendingToday > 0)
                            col.Item().PaddingTop(3).Text("Annual retirement spending target: " + Money(retirement.AnnualSpendingToday) + " (today's dollars)").FontSize(9);
                        if (retirement.StartingBalance > 0)
                            col.Item().PaddingTop(2).Text("Retirement balance basis: " + Money(retirement.StartingBalance)).FontSize(9);
                        if (retirement.PrimarySsMonthly > 0)
                            col.Item().PaddingTop(2).Text("Primary Social Security estimate: " + Money(retirement.PrimarySsMonthly) + "/mo (at FRA, as entered)").FontSize(9);
                        if (retirement.SpouseSsMonthly > 0)
                            col.Item().PaddingTop(2).Text("Spouse Social Security estimate: " + Money(retirement.SpouseSsMonthly) + "/mo (at FRA, as entered)").FontSize(9);
                    }
                    else
                    {
                        col.Item().PaddingTop(3).Text("Not configured yet — the Retirement page holds the plan inputs.").FontSize(9).FontColor(Muted);
                    }

                    // GOALS.
                    if (goals.Count > 0)
                    {
                        col.Item().PaddingTop(16).Text("GOALS").FontSize(8).Bold().LetterSpacing(0.05f).FontColor(Muted);
                        foreach (var g in goals)
                        {
                            // TargetDate is optional. Without it the line has no "by" clause.
                            var target = g.Goal.TargetDate is { } td ? $" by {td:MMM yyyy}" : "";
                            // Measurable goals show current versus target and a rounded percent.
                            // Math.Round defaults to banker's rounding, so 62.5 prints 62 and 63.5
                            // prints 64.
                            var goalLine = g.IsMeasurable
                                ? $"{g.Goal.Name} — {Money(g.CurrentAmount)} of {Money(g.Goal.TargetAmount)}{target} ({Math.Round(g.PercentComplete)}%)"
                                : $"{g.Goal.Name} — target {Money(g.Goal.TargetAmount)}{target}; progress not measured (no linked account balance on file)";
                            col.Item().PaddingTop(3).Text(goalLine).FontSize(9);
                        }
                    }
                });

                // The footer holds the disclaimer, a generation note and page numbering, and
                // repeats on every page.
                page.Footer().Column(f =>
                {
                    f.Item().BorderTop(1).BorderColor(Rule).PaddingTop(6)
                        .Text(Disclaimer).FontSize(7.5f).FontColor(Muted);
                    f.Item().PaddingTop(3).Row(row =>
                    {
                        row.RelativeItem().Text("BrimeMex Money · local-first — this document was generated on this computer").FontSize(7.5f).FontColor(Muted);
                        // CurrentPageNumber and TotalPages are filled in at layout time, giving
                        // for example "Page 2 of 3".
                        row.ConstantItem(80).AlignRight().Text(text =>
                        {
                            text.DefaultTextStyle(s => s.FontSize(7.5f).FontColor(Muted));
                            text.Span("Page ");
                            text.CurrentPageNumber();
                            text.Span(" of ");
                            text.TotalPages();
                        });
                    });
                });
            });
        });

        // The fully described document is handed to PdfRenderGate.Generate, whose result is the
        // byte array Render returns.
        return PdfRenderGate.Generate(document);
    }

    /// <summary>
    /// Whole dollars with invariant grouping. Negatives get a Unicode minus before the dollar sign,
    /// so −1234.56 becomes "−$1,235" and −0.4 becomes "−$0".
    /// </summary>
    internal static string Money(decimal d) =>
        (d < 0 ? "−$" : "$") + Math.Abs(d).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
