/*
 * Exercises the /ExplorePreview page as a user exploring the example household. Each test builds a
 * bank export as CSV text or an Excel workbook and posts it through the shared `Preview` helper.
 * It then reads the money-in and money-out counts, or the refusal message, from the returned HTML.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>/ExplorePreview: an exploring user previews a bank export against the example household without importing it.</summary>
public class ExplorePreviewTests(AppFactory app) : IClassFixture<AppFactory>
{
    /// <summary>
    /// Text content is sent as UTF-8 bytes through the byte-array overload.
    /// </summary>
    private Task<string> Preview(string fileName, string content) => Preview(fileName, Encoding.UTF8.GetBytes(content));

    private async Task<string> Preview(string fileName, byte[] content)
    {
        // Explore mode is started, and asserted to succeed, only when the service reports it can
        // start; otherwise the shared fixture is used as it already is.
        if (app.Services.GetRequiredService<ExploreModeService>().CanStartExploring)
            Assert.True(app.Services.GetRequiredService<DataService>().StartExploreInIsolatedFolder().Success);
        var client = app.NoRedirectClient();
        string page = await client.GetStringAsync("/ExplorePreview");
        // The antiforgery token is scraped from the rendered page's hidden input so the POST below
        // is accepted like a browser's.
        string token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        using var form = new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
            { new ByteArrayContent(content), "file", fileName }
        };
        // Only a 200 counts as a preview; the body returned is the rendered result page.
        var response = await client.PostAsync("/ExplorePreview?handler=Preview", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task ABankExportIsPreviewedWithItsMoneyInAndOut()
    {
        // One row is positive (25.00) and one negative (-84.15), so each count below should be 1.
        string page = await Preview("card.csv", "Transaction Date,Post Date,Description,Category,Type,Amount,Memo\n03/02/2026,03/03/2026,Refund,Shopping,Return,25.00,\n03/03/2026,03/04/2026,Grocer,Groceries,Sale,-84.15,\n");
        Assert.Contains("<dt>Money In Count</dt><dd>1</dd>", page);
        Assert.Contains("<dt>Money Out Count</dt><dd>1</dd>", page);
    }

    [Fact]
    public async Task ASpreadsheetWhoseTableStartsBelowAndRightOfTheCornerKeepsItsLastRow()
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Activity");
        string[][] table =
        [
            ["Transaction Date", "Post Date", "Description", "Category", "Type", "Amount", "Memo"],
            ["03/02/2026", "03/03/2026", "Refund", "Shopping", "Return", "25.00", ""],
            ["03/03/2026", "03/04/2026", "Grocer", "Groceries", "Sale", "-84.15", ""],
        ];
        // Cells are written from row 2, column 2, so the header sits at B2 and the last data row
        // at row 4; a money-out count of 1 shows that the Grocer row at the bottom was read.
        for (int r = 0; r < table.Length; r++)
            for (int c = 0; c < table[r].Length; c++)
                sheet.Cell(r + 2, c + 2).Value = table[r][c];
        using var file = new MemoryStream();
        book.SaveAs(file);

        string page = await Preview("card.xlsx", file.ToArray());
        Assert.Contains("<dt>Money In Count</dt><dd>1</dd>", page);
        Assert.Contains("<dt>Money Out Count</dt><dd>1</dd>", page);
    }

    /// <summary>
    /// Posting zero bytes must produce the prompt rather than a preview.
    /// </summary>
    [Fact]
    public async Task AnEmptyFileIsRefused() =>
        Assert.Contains("Choose a bank or card export to preview.", await Preview("empty.csv", ""));
}
