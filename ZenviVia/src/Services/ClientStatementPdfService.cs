/*
 * Turns a client statement into PDF bytes with QuestPDF. Render first settles the currency symbol,
 * accent colour, page size and an optional decoded logo. The local Compose callback then lays out
 * the letterhead, the client block, the summary tiles and the activity table. The Credits tile and
 * the CREDIT column appear only when some row has a positive credit, so the column definitions,
 * header cells and per-row cells must switch on that flag together. Summary, Header and Cell are
 * static styling helpers shared by those layout steps.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZenviVia.Core;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZenviVia.Services;

/// <summary>
/// Client statement PDF in the same warm, restrained voice as invoices.
/// </summary>
public class ClientStatementPdfService
{
    private const string Accent = "#b85225";
    private const string Ink = "#1a1410";
    private const string Muted = "#6b5d4a";
    private const string Rule = "#e2d9cc";

    public byte[] Render(ClientStatement statement, InvoiceProfile profile, byte[]? logoBytes = null)
    {
        // A null, empty or whitespace-only symbol falls back to "$".
        var sym = string.IsNullOrWhiteSpace(profile.CurrencySymbol) ? "$" : profile.CurrencySymbol;
        // The symbol is prefixed with no space and digits use the invariant culture, so 1234.5
        // with "€" gives "€1,234.50", and -5 gives "$-5.00".
        string Money(decimal d) => sym + d.ToString("N2", CultureInfo.InvariantCulture);

        // A custom accent is used only if it is "#" plus exactly six hex digits. Values such as
        // "#fff" or "b85225" fall back to the built-in accent.
        var accent = !string.IsNullOrEmpty(profile.AccentColor)
                     && Regex.IsMatch(profile.AccentColor, "^#[0-9a-fA-F]{6}$")
            ? profile.AccentColor
            : Accent;
        // Any value other than exactly "A4", including "a4" or null, yields Letter.
        var pageSize = profile.PageSize == "A4" ? PageSizes.A4 : PageSizes.Letter;

        var logo = InvoiceLogoImage.TryDecode(logoBytes);

        // Compose runs when the document is generated inside the try below. The captured logo must
        // therefore stay undisposed until generation returns.
        void Compose(IDocumentContainer container) => container.Page(page =>
        {
            page.Size(pageSize);
            page.Margin(48);
            page.DefaultTextStyle(t => t.FontSize(9).FontColor(Ink).LineHeight(1.25f));

            page.Content().Column(col =>
            {
                col.Spacing(0);

                // Letterhead
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        if (logo is not null)
                        {
                            c.Item().PaddingBottom(10).MaxWidth(180).MaxHeight(64).Image(logo).FitArea();
                        }

                        c.Item().Text(string.IsNullOrWhiteSpace(profile.BusinessName) ? "Your business" : profile.BusinessName)
                            .FontSize(15).Bold();
                        if (!string.IsNullOrWhiteSpace(profile.Details))
                        {
                            c.Item().PaddingTop(2).Text(profile.Details).FontSize(9).FontColor(Muted);
                        }
                    });

                    row.ConstantItem(220).Column(c =>
                    {
                        c.Item().AlignRight().Text("CLIENT STATEMENT").FontSize(20).Bold().FontColor(accent);
                        // This date is formatted with the current culture, while row dates use the
                        // invariant culture.
                        c.Item().AlignRight().Text($"Through {statement.AsOf:MMM d, yyyy}")
                            .FontSize(9).FontColor(Muted);
                    });
                });

                // Client identity
                col.Item().PaddingTop(24).Text("CLIENT").FontSize(8).Bold().FontColor(Muted).LetterSpacing(0.05f);
                col.Item().PaddingTop(2).Text(statement.Client.Name).Bold();
                if (!string.IsNullOrWhiteSpace(statement.Client.Details))
                {
                    col.Item().Text(statement.Client.Details).FontSize(9).FontColor(Muted);
                }

                // Summary tiles
                var hasCredits = statement.Rows.Any(r => r.Credit > 0);
                // Tiles share the width equally, three of them without credits and four with.
                col.Item().PaddingTop(22).Row(row =>
                {
                    Summary(row.RelativeItem(), "Invoiced", Money(statement.TotalCharges));
                    Summary(row.RelativeItem(), "Payments", Money(statement.TotalPayments));
                    if (hasCredits)
                    {
                        Summary(row.RelativeItem(), "Credits", Money(statement.TotalCredits));
                    }
                    Summary(row.RelativeItem(), "Balance", Money(statement.Balance), strong: true);
                });

                // Activity
                if (statement.Rows.Count == 0)
                {
                    // This message replaces the table when there are no rows.
                    col.Item().PaddingTop(22).Border(1).BorderColor(Rule).Padding(14)
                        .Text("No sent, partial, or paid invoices for this client yet. Drafts and estimates stay off client statements.")
                        .FontColor(Muted);
                    // This return leaves only the column lambda. The letterhead, client block and
                    // tiles still render, just without a table.
                    return;
                }

                col.Item().PaddingTop(22).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1.4f); // date
                        c.RelativeColumn(1.1f); // type
                        c.RelativeColumn(1.2f); // doc
                        // The description column gets the extra width (4.4 instead of 3.4) when
                        // the credit column is left out.
                        c.RelativeColumn(hasCredits ? 3.4f : 4.4f); // description
                        c.RelativeColumn(1.4f); // charge
                        c.RelativeColumn(1.4f); // payment
                        // This condition must match the ones on the header and on the row cells.
                        // QuestPDF fills cells left to right, so an extra or missing cell shifts
                        // every later value into the wrong column.
                        if (hasCredits)
                        {
                            c.RelativeColumn(1.4f);
                        }
                        c.RelativeColumn(1.4f); // balance
                    });

                    table.Header(header =>
                    {
                        Header(header, "DATE", false);
                        Header(header, "TYPE", false);
                        Header(header, "DOC", false);
                        Header(header, "DESCRIPTION", false);
                        Header(header, "CHARGE", true);
                        Header(header, "PAYMENT", true);
                        if (hasCredits)
                        {
                            Header(header, "CREDIT", true);
                        }
                        Header(header, "BALANCE", true);
                    });

                    // Each row must emit exactly one cell per defined column: seven, or eight with
                    // credits.
                    foreach (var r in statement.Rows)
                    {
                        Cell(table).Text(r.Date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture));
                        Cell(table).Text(r.Type);
                        Cell(table).Text(InvoiceNumberFormatter.Format(profile, r.InvoiceNumber));
                        Cell(table).Text(r.Description);
                        // Zero or negative amounts print as blank cells. The running balance is
                        // always printed, even when zero.
                        Cell(table).AlignRight().Text(r.Charge > 0 ? Money(r.Charge) : "");
                        Cell(table).AlignRight().Text(r.Payment > 0 ? Money(r.Payment) : "");
                        if (hasCredits)
                        {
                            Cell(table).AlignRight().Text(r.Credit > 0 ? Money(r.Credit) : "");
                        }
                        Cell(table).AlignRight().Text(Money(r.Balance));
                    }
                });
            });
        });

        try
        {
            // Document.Create takes Compose as its layout callback. The bytes returned come from
            // PdfRenderGate.Generate.
            return PdfRenderGate.Generate(QuestPDF.Fluent.Document.Create(Compose));
        }
        finally
        {
            // Runs even when generation throws, so the decoded logo is released on both paths.
            logo?.Dispose();
        }
    }

    /// <summary>
    /// Draws one bordered tile with the label upper-cased in small muted text and the value at
    /// 13pt. The value is bold only when strong is set, which is used for the Balance tile.
    /// </summary>
    private static void Summary(IContainer container, string label, string value, bool strong = false)
    {
        container.Border(1).BorderColor(Rule).Padding(10).Column(c =>
        {
            c.Item().Text(label.ToUpperInvariant()).FontSize(8).Bold().FontColor(Muted).LetterSpacing(0.04f);
            var t = c.Item().PaddingTop(4).Text(value).FontSize(13).FontColor(Ink);
            if (strong)
            {
                t.Bold();
            }
        });
    }

    /// <summary>
    /// Header cells get a 1.5pt bottom rule, heavier than the 0.5pt rule on body cells. Amount
    /// columns pass right as true so their labels line up with right-aligned figures.
    /// </summary>
    private static void Header(TableCellDescriptor header, string label, bool right = false)
    {
        var cell = header.Cell().BorderBottom(1.5f).BorderColor(Rule).PaddingVertical(6).PaddingHorizontal(2);
        (right ? cell.AlignRight() : cell).Text(label).FontSize(8).Bold().FontColor(Muted);
    }

    /// <summary>
    /// Returns the padded, ruled container so the caller can add alignment before the text.
    /// </summary>
    private static IContainer Cell(TableDescriptor table) =>
        table.Cell().BorderBottom(0.5f).BorderColor("#f0eadf").PaddingVertical(6).PaddingHorizontal(2);
}
