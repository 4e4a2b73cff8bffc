/*
 * Turns one Invoice, the caller's InvoiceProfile and optional logo bytes into PDF bytes. Render
 * first resolves display values (currency symbol, document label, formatted number, accent colour,
 * page size and decoded logo). It then defines a local Compose callback that lays out the header,
 * meta row, line-item table, totals and optional text blocks from those captured values. The
 * document built from Compose goes to PdfRenderGate.Generate, and the decoded logo is disposed
 * afterwards whether generation succeeds or throws. MetaLabel and LabeledBlock supply the shared
 * styling for small accent-coloured labels.
 */
using System.Globalization;
using ZenviVia.Core;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZenviVia.Services;

// Branded PDF render for invoices AND estimates — they share the structure; the document label
// and whether a payment block appears are the only differences. Built on QuestPDF.
public class InvoicePdfService
{
    /// <summary>
    /// Fallback accent, used only when the profile's AccentColor fails the six-digit hex check in
    /// Render; the other three colours are fixed and never read from the profile.
    /// </summary>
    private const string Accent = "#b85225";
    private const string Ink = "#1a1410";
    private const string Muted = "#6b5d4a";
    private const string Rule = "#e2d9cc";

    public byte[] Render(Invoice inv, InvoiceProfile profile, byte[]? logoBytes = null)
    {
        // A null, empty or whitespace symbol falls back to "$"; money always formats with the
        // invariant culture and N2, so 1234.5 gives "$1,234.50" on any server, and -5 gives
        // "$-5.00".
        var sym = string.IsNullOrWhiteSpace(profile.CurrencySymbol) ? "$" : profile.CurrencySymbol;
        string money(decimal d) => sym + d.ToString("N2", CultureInfo.InvariantCulture);
        // The label only feeds the "... Number" meta heading; the amount and payment sections
        // branch on inv.IsInvoice instead.
        var documentLabel = inv.IsEstimate ? "Estimate" : "Invoice";
        var displayNumber = InvoiceNumberFormatter.Format(profile, inv.Number);

        // The accent comes from the caller's profile, so it is validated here as well as at the
        // settings save: a malformed value drops back to the default rather than failing render.
        var accent = !string.IsNullOrEmpty(profile.AccentColor) && System.Text.RegularExpressions.Regex.IsMatch(
            profile.AccentColor, "^#[0-9a-fA-F]{6}$") ? profile.AccentColor : Accent;

        // Only the exact string "A4" selects A4; anything else, including null or "a4", renders
        // Letter.
        var pageSize = profile.PageSize == "A4" ? PageSizes.A4 : PageSizes.Letter;

        // Decoded once up front, so the same object is captured by Compose and disposed in the
        // finally block after generation.
        var logo = InvoiceLogoImage.TryDecode(logoBytes);

        // Compose only describes the layout and runs when the document is generated, reading the
        // locals resolved above.
        void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                page.Size(pageSize);
                page.Margin(48);
                // This default style applies to every text element below unless a call overrides
                // size, colour or weight.
                page.DefaultTextStyle(t => t.FontSize(10).FontColor(Ink).LineHeight(1.3f));

                page.Content().Column(col =>
                {
                    col.Spacing(0);

                    // Header — logo on the left, the business identity on the right.
                    col.Item().Row(row =>
                    {
                        // The relative logo cell takes whatever width the fixed 210-point identity
                        // column leaves.
                        row.RelativeItem().Element(c =>
                        {
                            // Decoded through the same guard the upload uses: an undecodable logo
                            // already on disk renders the invoice WITHOUT it rather than throwing
                            // the whole document to /Error.
                            if (logo != null)
                                c.MaxWidth(180).MaxHeight(90).Image(logo).FitArea();
                        });
                        row.ConstantItem(210).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text(string.IsNullOrWhiteSpace(profile.BusinessName)
                                    ? "Your business" : profile.BusinessName)
                                .FontSize(11).Bold();
                            if (!string.IsNullOrWhiteSpace(profile.Details))
                                c.Item().PaddingTop(2).AlignRight().Text(profile.Details)
                                    .FontSize(9).FontColor(Muted);
                        });
                    });

                    // Meta block.
                    col.Item().PaddingTop(42).Row(row =>
                    {
                        // The four weights sum to 6.85, so Billed To gets about 31% of the row
                        // width (2.1 / 6.85).
                        row.RelativeItem(2.1f).Column(c =>
                        {
                            MetaLabel(c, "Billed To", accent);
                            c.Item().Text(inv.ClientName).Bold();
                            if (!string.IsNullOrWhiteSpace(inv.ClientDetails))
                                c.Item().Text(inv.ClientDetails).FontSize(9).FontColor(Muted);
                        });
                        row.RelativeItem(1.35f).Column(c =>
                        {
                            MetaLabel(c, "Date of Issue", accent);
                            // Dates are fixed to month/day/year through the invariant culture,
                            // whatever the server's locale.
                            c.Item().Text(inv.IssueDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                            // When there is no due date, both its label and its value are left out
                            // rather than shown blank.
                            if (inv.DueDate != null)
                            {
                                MetaLabel(c, "Due Date", accent, top: 14);
                                c.Item().Text(inv.DueDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                            }
                        });
                        row.RelativeItem(1.65f).Column(c =>
                        {
                            MetaLabel(c, documentLabel + " Number", accent);
                            c.Item().Text(displayNumber);
                            if (!string.IsNullOrWhiteSpace(inv.Reference))
                            {
                                MetaLabel(c, "Reference", accent, top: 14);
                                c.Item().Text(inv.Reference);
                            }
                        });
                        row.RelativeItem(1.75f).AlignRight().Column(c =>
                        {
                            // For invoices the headline shows Balance, matching the final Amount
                            // Due row of the totals block; otherwise it shows Total.
                            MetaLabel(c, inv.IsInvoice ? "Amount Due" : "Total", accent, right: true);
                            c.Item().AlignRight().Text(money(inv.IsInvoice ? inv.Balance : inv.Total))
                                .FontSize(23).Bold();
                        });
                    });

                    // Line items.
                    col.Item().PaddingTop(28).Table(table =>
                    {
                        // Column widths run in the ratio 6:2:1.4:2, so the description column gets
                        // about 53% of the table width (6 / 11.4).
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(6);
                            cols.RelativeColumn(2);
                            cols.RelativeColumn(1.4f);
                            cols.RelativeColumn(2);
                        });

                        table.Header(header =>
                        {
                            // AlignRight wraps the container, so it is applied by reassigning c
                            // before Text; the headings are emitted in the same order as the four
                            // columns.
                            void Head(string text, bool right = false)
                            {
                                IContainer c = header.Cell().BorderBottom(1.5f).BorderColor(Rule)
                                    .PaddingVertical(6).PaddingHorizontal(2);
                                if (right) c = c.AlignRight();
                                c.Text(text).FontSize(8).Bold().FontColor(Muted);
                            }
                            Head("DESCRIPTION");
                            Head("RATE", right: true);
                            Head("QTY", right: true);
                            Head("LINE TOTAL", right: true);
                        });

                        // Each line emits exactly four cells in column order, and the table fills
                        // cells left to right, so adding or dropping a cell would shift every
                        // following row.
                        foreach (var line in inv.Lines)
                        {
                            table.Cell().BorderBottom(0.5f).BorderColor("#f0eadf")
                                .PaddingVertical(6).PaddingHorizontal(2).Column(c =>
                                {
                                    // A line with both name and description blank still gets its
                                    // (empty) first cell, which keeps the grid aligned.
                                    if (!string.IsNullOrWhiteSpace(line.Name)) c.Item().Text(line.Name).Bold();
                                    if (!string.IsNullOrWhiteSpace(line.Description))
                                        c.Item().Text(line.Description).FontSize(9).FontColor(Muted);
                                });
                            table.Cell().BorderBottom(0.5f).BorderColor("#f0eadf")
                                .PaddingVertical(6).PaddingHorizontal(2).AlignRight().Text(money(line.Rate));
                            table.Cell().BorderBottom(0.5f).BorderColor("#f0eadf")
                                .PaddingVertical(6).PaddingHorizontal(2).AlignRight()
                                .Text(line.Quantity.ToString("0.##"));
                            table.Cell().BorderBottom(0.5f).BorderColor("#f0eadf")
                                .PaddingVertical(6).PaddingHorizontal(2).AlignRight()
                                .Text(money(line.LineTotal));
                        }
                    });

                    // The totals block is a fixed 240-point column pushed to the right edge, below
                    // the table.
                    col.Item().PaddingTop(14).AlignRight().Width(240).Column(t =>
                    {
                        // Grand rows use Ink, 13 pt and bold, and the others Muted at 10 pt; the
                        // value cell is a fixed 110 points so amounts line up.
                        void TotalRow(string label, string val, bool grand = false)
                        {
                            t.Item().Row(r =>
                            {
                                var labelText = r.RelativeItem().Text(label).FontColor(grand ? Ink : Muted)
                                    .FontSize(grand ? 13 : 10);
                                if (grand) labelText.Bold();
                                var valueText = r.ConstantItem(110).AlignRight().Text(val)
                                    .FontColor(grand ? Ink : Muted).FontSize(grand ? 13 : 10);
                                if (grand) valueText.Bold();
                            });
                        }
                        TotalRow("Subtotal", money(inv.Subtotal));
                        // The rate is appended only when positive: TaxLabel "VAT" with 7.5 renders
                        // "VAT (7.5%)", while a zero rate shows the bare label.
                        TotalRow(inv.TaxRatePercent > 0
                            ? inv.TaxLabel + " (" + inv.TaxRatePercent.ToString("0.##", CultureInfo.InvariantCulture) + "%)"
                            : inv.TaxLabel, money(inv.TaxAmount));
                        // An empty item acts as a divider, giving padding, a rule line, then
                        // padding before the Total row.
                        t.Item().PaddingTop(6).BorderTop(1.5f).BorderColor(Rule).PaddingTop(6);
                        TotalRow("Total", money(inv.Total), grand: true);
                        // Amount Paid, the divider and Amount Due appear only for invoices;
                        // Credits appears only when its total is positive.
                        if (inv.IsInvoice)
                        {
                            TotalRow("Amount Paid", money(inv.AmountPaid));
                            if (inv.CreditsTotal > 0) TotalRow("Credits", money(inv.CreditsTotal));
                            t.Item().PaddingTop(4).BorderTop(1.5f).BorderColor(Rule).PaddingTop(5);
                            TotalRow("Amount Due", money(inv.Balance), grand: true);
                        }
                    });

                    // Notes / Terms / payment-instructions blocks.
                    var showPaymentInstructions = inv.IsInvoice
                        && !string.IsNullOrWhiteSpace(profile.PaymentInstructions);
                    // The invoice's own link, else the profile default.
                    var payLink = inv.IsInvoice
                        ? InvoicePaymentLink.EffectiveLink(inv.PaymentLink, profile.PaymentLink)
                        : null;
                    // The block is added only when at least one of the four texts is non-blank, so
                    // an invoice with none gets no 26-point gap.
                    if (showPaymentInstructions || !string.IsNullOrWhiteSpace(payLink)
                        || !string.IsNullOrWhiteSpace(inv.Notes) || !string.IsNullOrWhiteSpace(inv.Terms))
                    {
                        col.Item().PaddingTop(26).Column(c =>
                        {
                            if (!string.IsNullOrWhiteSpace(inv.Notes))
                                LabeledBlock(c, "Notes", inv.Notes!, accent);
                            if (!string.IsNullOrWhiteSpace(inv.Terms))
                                LabeledBlock(c, "Terms", inv.Terms!, accent, top: 14);
                            if (showPaymentInstructions)
                                LabeledBlock(c, "Payment instructions", profile.PaymentInstructions!, accent, top: 14);
                            // payLink is null for every non-invoice, so estimates never show this
                            // block.
                            if (!string.IsNullOrWhiteSpace(payLink))
                                LabeledBlock(c, "Pay online", payLink!, accent, top: 14);
                        });
                    }
                });
            });
        }

        // The finally block disposes the logo even when Generate throws, but only if the decoded
        // object implements IDisposable.
        try
        {
            // Bounded at the engine thread, like the report pack — a render gated on a
            // concurrent browser print is now refused rather than parking a request thread.
            return PdfRenderGate.Generate(Document.Create(Compose));
        }
        finally
        {
            (logo as System.IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// top separates a second label stacked in the same column, and right aligns the label over the
    /// right-aligned headline amount.
    /// </summary>
    private static void MetaLabel(ColumnDescriptor column, string label, string accent,
        float top = 0, bool right = false)
    {
        var item = column.Item().PaddingTop(top);
        if (right) item.AlignRight().Text(label).FontSize(9).SemiBold().FontColor(accent);
        else item.Text(label).FontSize(9).SemiBold().FontColor(accent);
    }

    /// <summary>
    /// Renders an accent-coloured label with its value 2 points below in Ink; top spaces each block
    /// after the first in the notes column.
    /// </summary>
    private static void LabeledBlock(ColumnDescriptor column, string label, string value, string accent, float top = 0)
    {
        column.Item().PaddingTop(top).Text(label).FontSize(9).SemiBold().FontColor(accent);
        column.Item().PaddingTop(2).Text(value).FontSize(9).FontColor(Ink);
    }
}
