/*
 * Serves a reports page whose query-string filters drive two GET handlers. The default handler
 * loads accounts, tags and the balance, records the filters, and fetches a category breakdown, a
 * monthly trend and the matching transactions through ReportsService. The export handler runs the
 * same transaction search and returns the rows as a CSV download.
 */
using System.Text;
using ZenviVia.Core;
using ZenviVia.FinanceCore;
using ZenviVia.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace ZenviVia.Pages;

public partial class ReportsModel : PageModel
{
    private readonly ReportsService _reports;

    public ReportsModel(ReportsService reports)
    {
        _reports = reports;
    }

    /// <summary>
    /// SupportsGet binds these filters from the query string on GET requests, so both handlers read
    /// the same values.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? From { get; set; }

    [BindProperty(SupportsGet = true)]
    public DateTime? To { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Account { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Category { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Merchant { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? TagId { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    public ReportFilters? AppliedFilters { get; private set; }
    public CategoryBreakdown? Breakdown { get; private set; }
    public MonthlyTrend? Trend { get; private set; }
    public List<Account> Accounts { get; private set; } = [];
    public List<Transaction> Transactions { get; private set; } = [];
    public List<Tag> Tags { get; private set; } = [];
    public decimal Balance { get; private set; }

    public async Task OnGetAsync()
    {
        Accounts = await _reports.GetAccountsAsync();
        Tags = await _reports.GetTagsAsync();
        Balance = await _reports.GetBalanceAsync();

        AppliedFilters = new ReportFilters(
            From,
            To,
            Account,
            Category,
            Merchant,
            TagId,
            Search
        );

        Breakdown = await _reports.GetCategoryBreakdownAsync(
            new DateRange(From, To),
            Account,
            Category,
            Merchant,
            TagId,
            Search
        );

        // The trend takes only a day-of-month argument, so none of the filters above narrow it.
        Trend = await _reports.GetMonthlyTrendAsync(new DayOfMonth(1));

        Transactions = await _reports.SearchTransactionsAsync(
            From,
            To,
            Account,
            Category,
            Merchant,
            TagId,
            Search
        );
    }

    /// <summary>
    /// Reached as the Export named handler; it repeats the page's search but skips the other
    /// lookups.
    /// </summary>
    public async Task<IActionResult> OnGetExportAsync()
    {
        var rows = await _reports.SearchTransactionsAsync(
            From,
            To,
            Account,
            Category,
            Merchant,
            TagId,
            Search
        );
        var csv = new StringBuilder();
        csv.AppendLine("Effective Date,Posted Date,Type,Description,Amount,Category,Merchant,Account,Currency,Source,Review Status,Notes");

        foreach (var row in rows)
        {
            // Every field is quoted, so the group separator that N2 can add, as 1234.5 becoming
            // "1,234.50" under en-US, stays inside one column; the empty fields and fixed USD keep
            // each row at the header's twelve columns.
            csv.AppendLine($"\"{FormatCsvDate(row.EffectiveDate)}\",\"\",\"\",\"{EscapeCsv(row.Description)}\",\"{row.Amount:N2}\",\"\",\"\",\"{EscapeCsv(row.AccountName)}\",\"USD\",\"\",\"\",\"\"");
        }

        // The file name carries the UTC day, not the server's local one.
        return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"transactions-{DateTime.UtcNow:yyyyMMdd}.csv");
    }
}
