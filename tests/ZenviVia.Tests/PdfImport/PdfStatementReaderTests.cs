/*
 * Tests PdfStatementReader on small generated text PDFs. Statement draws a closing-date line and a
 * table of date, description and amount. The tests pass the extracted text, lines and table to
 * ExtractTransactions with or without a money extraction plan, then check signed amounts, dates,
 * the preview-only state and the exported CSV.
 */
using System.Text;
using ZenviVia.Services;

namespace ZenviVia.Tests;

public class PdfStatementReaderTests
{
    /// <summary>
    /// Lays out a 612 by 792 page: the closing date at y 740, then a header row at y 700 and each
    /// row 18 points lower, with columns at x 72, 180 and 420; three rows land at y 682, 664 and
    /// 646.
    /// </summary>
    private static byte[] Statement(string closing = "01/31/2026", params (string, string, string)[] rows)
    {
        // When no rows are passed, three default rows are used, one of them a deposit with a
        // thousands separator.
        if (rows.Length == 0)
            rows = [("01/03/2026", "Coffee Shop", "-4.50"), ("01/09/2026", "Grocery Market", "-82.17"), ("01/15/2026", "Payroll Deposit", "1,250.00")];
        var content = new StringBuilder($"BT /F1 10 Tf 1 0 0 1 72 740 Tm (Statement Closing Date: {closing}) Tj ET\n");
        var y = 700;
        // The header row is prepended so the table has titles above the data rows.
        foreach (var (date, description, amount) in rows.Prepend(("Date", "Description", "Amount")))
        {
            content.Append($"BT /F1 10 Tf 1 0 0 1 72 {y} Tm ({date}) Tj ET\n");
            content.Append($"BT /F1 10 Tf 1 0 0 1 180 {y} Tm ({description}) Tj ET\n");
            content.Append($"BT /F1 10 Tf 1 0 0 1 420 {y} Tm ({amount}) Tj ET\n");
            y -= 18;
        }
        return TestPdf.OnePage(612, 792, 0, content.ToString(), withFont: true);
    }

    [Fact]
    public void TextStatementReadsIntoSignedRowsUnderAnAppliedPlan()
    {
        var reader = new PdfStatementReader();
        var pdf = Statement();
        var text = reader.TryExtractAllText(pdf);
        var lines = reader.TryExtractLines(pdf);
        var table = reader.TryExtractTable(pdf, PdfDateOrder.MonthFirst);
        Assert.True(table.IsSuccess && table.Value.Found, table.Value.Reason);
        // The plan takes amounts signed as printed, month-first dates, and the three columns
        // mapped in their drawn order.
        Assert.True(PdfMoneyExtractionPlan.TryCreate(PdfMoneyContract.SignedAsPrinted, PdfDateOrder.MonthFirst,
            ["date", "description", "amount"], out var plan, out var error), error);

        var result = reader.ExtractTransactions(text.Value, "www.examplebank.com", lines.Value, table.Value, plan);

        Assert.True(result.Supported && result.UsedGenericReader && !result.RequiresExplicitMoneyContract);
        // Amounts keep their printed sign, and "1,250.00" reads as 1250.00 with the thousands
        // comma dropped.
        Assert.Equal(new[] { -4.50m, -82.17m, 1250.00m }, result.Transactions.Select(t => t.Amount));
        Assert.Equal(new DateTime(2026, 1, 9), result.Transactions[1].Date);
        Assert.Equal("Grocery Market", result.Transactions[1].Description);
    }

    [Fact]
    public void WithoutAPlanRowsArePreviewOnlyAndExportWithoutADirection()
    {
        var reader = new PdfStatementReader();
        var pdf = Statement();
        var table = reader.TryExtractTable(pdf, PdfDateOrder.MonthFirst).Value;

        // With no plan, no lines and no site name, the reader only suggests a mapping and date
        // order and marks the sign convention unverified.
        var result = reader.ExtractTransactions(reader.TryExtractAllText(pdf).Value, null, [], table, null);

        Assert.True(result.RequiresExplicitMoneyContract && result.SignConventionUnverified);
        Assert.Equal(new[] { "date", "description", "amount" }, result.SuggestedGenericMapping);
        Assert.Equal(PdfDateOrder.MonthFirst, result.SuggestedDateOrder);
        var csv = System.Text.Encoding.UTF8.GetString(new StatementTransactionExportService().BuildCsv("s.pdf", result).Bytes);
        // Each of the three rows' CSV lines carries "Unverified", since no money direction was
        // confirmed.
        Assert.Equal(3, csv.Split('\n').Count(line => line.Contains("Unverified")));
    }

    [Fact]
    public void YearLessDayFirstDatesTakeTheirYearFromTheStatementPeriod()
    {
        var reader = new PdfStatementReader();
        // Both the dates and the closing date are day-first, and the row dates carry no year.
        var pdf = Statement("31/01/2026", ("28/12", "Hardware Store", "-19.99"), ("12/01", "Bakery", "-6.25"), ("20/01", "Refund", "10.00"));
        var table = reader.TryExtractTable(pdf, PdfDateOrder.DayFirst).Value;
        PdfMoneyExtractionPlan.TryCreate(PdfMoneyContract.SignedAsPrinted, PdfDateOrder.DayFirst, ["date", "description", "amount"], out var plan, out _);

        // Empty text and no lines: the year can come only from the table and its closing date.
        var result = reader.ExtractTransactions("", null, [], table, plan);

        // The period closes in January, so the day-month 28/12 falls in the year before the
        // closing year, while 12/01 and 20/01 take the closing year.
        Assert.Equal(new[] { new DateTime(2025, 12, 28), new DateTime(2026, 1, 12), new DateTime(2026, 1, 20) },
            result.Transactions.Select(t => t.Date));
    }
}
