/*
 * Turns a statement's parsed transaction rows into a downloadable CSV or Excel file with the same
 * seven columns in the same order. Both builders take the direction column from DirectionFor and
 * the download name from BuildFileName. The CSV path routes text through CsvFieldGuard, while the
 * Excel path writes typed cells with date and number formats.
 */
using System.Text;
using ClosedXML.Excel;
using ZenviVia.Core;

namespace ZenviVia.Services;

public sealed record StatementTransactionExport(string FileName, string ContentType, byte[] Bytes);

/// <summary>
/// Converts the transaction rows from a statement review into a CSV or Excel download. Reading those rows
/// remains owned by the caller.
/// </summary>
public sealed class StatementTransactionExportService
{
    public const string CsvContentType = "text/csv; charset=utf-8";
    public const string ExcelContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private static readonly string[] Headers =
    [
        "Date",
        "Description",
        "Amount",
        "Direction",
        "Bank",
        "SourcePdf",
        "RawAmountText"
    ];

    private static string DirectionFor(StatementTransactionResult result, StatementTransaction row)
    {
        // Rows from an unverified generic reading are all marked Unverified. Otherwise the sign
        // decides, e.g. -12.50 gives MoneyOut, and 0 or 40.00 gives MoneyIn.
        if (result.UsedGenericReader && result.SignConventionUnverified) return "Unverified";
        return row.Amount < 0 ? "MoneyOut" : "MoneyIn";
    }

    public StatementTransactionExport BuildCsv(string sourcePdfFileName, StatementTransactionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var csv = new StringBuilder();
        csv.AppendLine(string.Join(",", Headers));

        foreach (var row in result.Transactions)
        {
            // Date and amount use invariant formats with no digit grouping, e.g. -1234.5 becomes
            // -1234.50, so they never contain a comma. The raw amount text goes through Quote
            // rather than the formula-neutralizing Escape.
            csv.AppendLine(string.Join(",",
                row.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CsvCell(row.Description),
                row.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                DirectionFor(result, row),
                CsvCell(result.Bank),
                CsvCell(sourcePdfFileName),
                CsvCell(row.RawAmountText, neutralizeFormula: false)));
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the charset is declared only in the
        // content type.
        return new StatementTransactionExport(
            BuildFileName(sourcePdfFileName, "csv"),
            CsvContentType,
            Encoding.UTF8.GetBytes(csv.ToString()));
    }

    public StatementTransactionExport BuildExcel(string sourcePdfFileName, StatementTransactionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        using var workbook = new XLWorkbook();
        IXLWorksheet sheet = workbook.Worksheets.Add("Statement rows");

        for (var column = 0; column < Headers.Length; column++)
        {
            sheet.Cell(1, column + 1).Value = Headers[column];
            sheet.Cell(1, column + 1).Style.Font.Bold = true;
        }

        for (var index = 0; index < result.Transactions.Count; index++)
        {
            StatementTransaction row = result.Transactions[index];
            // Row 1 holds the bold headers, so transaction index 0 lands on row 2.
            var excelRow = index + 2;
            sheet.Cell(excelRow, 1).Value = row.Date;
            sheet.Cell(excelRow, 1).Style.DateFormat.Format = "yyyy-mm-dd";
            sheet.Cell(excelRow, 2).Value = row.Description;
            sheet.Cell(excelRow, 3).Value = row.Amount;
            // Negative amounts display in red with a minus sign, while the cell keeps the numeric
            // value.
            sheet.Cell(excelRow, 3).Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
            sheet.Cell(excelRow, 4).Value = DirectionFor(result, row);
            sheet.Cell(excelRow, 5).Value = result.Bank;
            sheet.Cell(excelRow, 6).Value = sourcePdfFileName;
            sheet.Cell(excelRow, 7).Value = row.RawAmountText;
        }

        // Column widths are fitted only after every row is written, so they cover the data as well
        // as the headers.
        sheet.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return new StatementTransactionExport(
            BuildFileName(sourcePdfFileName, "xlsx"),
            ExcelContentType,
            stream.ToArray());
    }

    private static string BuildFileName(string sourcePdfFileName, string extension)
    {
        // Any character other than a letter, digit, hyphen or underscore becomes a hyphen, e.g.
        // "May stmt (2).pdf" gives "May-stmt--2-", which is trimmed to "May-stmt--2". A name left
        // empty falls back to "statement".
        var stem = new string(Path.GetFileNameWithoutExtension(sourcePdfFileName)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-')
            .ToArray());
        stem = stem.Trim('-');
        if (string.IsNullOrWhiteSpace(stem)) stem = "statement";
        return $"BrimeMex-StatementRows-{stem}.{extension}";
    }

    private static string CsvCell(string value, bool neutralizeFormula = true)
        => neutralizeFormula
            ? CsvFieldGuard.Escape(value)
            : CsvFieldGuard.Quote(value);
}
