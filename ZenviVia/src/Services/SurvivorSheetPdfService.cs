/*
 * Renders a one-page Letter-size PDF with QuestPDF for the person who opens a household's recovery
 * vault. The page holds numbered start steps, the kit code, the family passphrase or a pointer to
 * where it is kept, handling warnings and a prepared date. Render checks its inputs, lays
 * everything out in a single column and hands the document to PdfRenderGate.Generate, returning
 * the bytes it produces. The color constants are hex styles shared by headings, body text,
 * secondary text and box borders.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZenviVia.Services;

/// <summary>
/// Printable Survivor Sheet for recovery workflows: the kit code and family passphrase plus handling guidance.
/// </summary>
public sealed class SurvivorSheetPdfService
{
    private const string Accent = "#b85225";
    private const string Ink = "#1a1410";
    private const string Muted = "#6b5d4a";
    private const string Rule = "#e2d9cc";

    public byte[] Render(string kitCode, string? passphrase, bool keepPassphraseSeparate,
        DateTime? created = null)
    {
        // The kit code is always printed, so a null, empty or whitespace code throws before any
        // layout work. The passphrase is required only when it will appear on the sheet.
        ArgumentException.ThrowIfNullOrWhiteSpace(kitCode);
        if (!keepPassphraseSeparate)
            ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);
        // A missing date falls back to the local clock. The month name follows the current culture
        // because no format provider is given.
        var printed = (created ?? DateTime.Now).ToString("MMMM d, yyyy");
        return PdfRenderGate.Generate(Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(52, Unit.Point);
                // This default style applies to every text item below unless an item overrides its
                // size, weight or color.
                page.DefaultTextStyle(t => t.FontSize(11).FontColor(Ink).LineHeight(1.35f));

                page.Content().Column(col =>
                {
                    col.Spacing(14);
                    col.Item().Text("BRIMEMEX MONEY").FontSize(9).Bold().FontColor(Accent).LetterSpacing(0.08f);
                    col.Item().Text("Survivor Sheet").FontSize(26).Bold();
                    col.Item().Text("For the person trusted to open this household's sealed vault.")
                        .FontSize(13).FontColor(Muted);

                    col.Item().Border(1).BorderColor(Rule).Padding(18).Column(box =>
                    {
                        box.Spacing(7);
                        box.Item().Text("START HERE").FontSize(9).Bold().FontColor(Accent).LetterSpacing(0.06f);
                        box.Item().Text("1. Plug in the Recovery USB.");
                        box.Item().Text("2. Open the folder named BrimeMex Money Recovery.");
                        box.Item().Text("3. Double-click Open BrimeMex Money Vault.cmd.");
                        box.Item().Text("4. Your browser opens the loved one's vault. Enter both items below.");
                    });

                    col.Item().Text("Kit code").FontSize(10).Bold().FontColor(Muted);
                    col.Item().Border(1).BorderColor(Rule).Padding(14)
                        .Text(kitCode).FontSize(14).Bold().LetterSpacing(0.05f);

                    col.Item().Text("Family passphrase").FontSize(10).Bold().FontColor(Muted);
                    col.Item().Border(1).BorderColor(Rule).Padding(14)
                        .Text(keepPassphraseSeparate
                            ? "Kept separately. Look in the location the vault holder told you about."
                            : passphrase!)
                        .FontSize(13).Bold();
                    col.Item().PaddingTop(4)
                        .Text("This sheet and the family passphrase are both required on a recovery computer. " +
                              "BrimeMex cannot reset either one. The vault opens locally; its contents are not uploaded.")
                        .FontColor(Muted);

                    col.Item().Text(
                        "If Windows shows a security warning, confirm the publisher shown is MinoVo LLC (the company behind BrimeMex Money). Do not copy this sheet or the USB to an online service unless the vault holder intended that.")
                        .FontColor(Muted);

                    col.Item().PaddingTop(10).Text($"Prepared {printed}.").FontSize(9).FontColor(Muted);
                });
            });
        }));
    }
}
