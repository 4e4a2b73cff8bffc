/*
 * Builds the spending page for one scope (Personal, Business or All) over a window of months, and
 * a CSV export of the same data. Compute fills every public property from DataService summaries:
 * category rows with per-month totals, averages over whole months only, top merchants, a category
 * pie, spending spikes, year-to-date sums and the ledger-room read. OnGet and OnGetExport both
 * call Compute first, and the export then reads the properties it filled. Partial months set by
 * the average basis are shown but left out of every average. In the All scope, merchants with the
 * same payee are merged.
 */
using System.Text;
using ZenviVia.Services;
using Markdig;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using ZenviVia.Core;
namespace ZenviVia.Pages;

public class SpendingModel : PageModel
{
    private readonly DataService _data;
    private const string PieOtherColor = "#9a9389";
    /// <summary>
    /// Scope is compared to "All" without regard to case; any other value filters categories and
    /// merchants by matching BusinessPersonal text.
    /// </summary>
    [BindProperty(SupportsGet = true)] public string Scope { get; set; } = "Personal";
    /// <summary>
    /// Compute clamps this to 1–120, and any value below 1 becomes 24.
    /// </summary>
    [BindProperty(SupportsGet = true)] public int Months { get; set; } = 24;

    public CategorySummary Summary { get; private set; } = new();
    public List<CategoryStats> ScopedCategories { get; private set; } = new();
    public List<MerchantStat> TopMerchants { get; private set; } = new();
    public List<PieSlice> CategoryPie { get; private set; } = new();
    public decimal TopMerchantPeak { get; private set; }
    public bool HasLedgerRows { get; private set; }
    public bool ShowsRowMonthCounts => string.Equals(Scope, "All", StringComparison.OrdinalIgnoreCase);
    public List<(DateTime Month, decimal NetSpend)> MonthlyTotals { get; private set; } = new();
    public List<DateTime> VisibleMonths { get; private set; } = new();

    public ZenviVia.Services.AverageMonthBasis AverageBasis { get; private set; } = new(DateTime.Today);
    public List<DateTime> WholeVisibleMonths { get; private set; } = new();
    public bool HasWholeMonth => WholeVisibleMonths.Count > 0;
    public decimal MonthlyAverage { get; private set; }
    public string PartMonthReason(DateTime month) => AverageBasis.PartMonthReason(month, Scope);
    public string PartMonthsNote { get; private set; } = "";
    public string MerchantPartMonthsNote { get; private set; } = "";
    public (DateTime Month, decimal NetSpend)? LatestWholeMonth { get; private set; }
    public (DateTime Month, decimal NetSpend)? PreviousWholeMonth { get; private set; }

    private HashSet<DateTime> _merchantPartMonths = new();
    public int MerchantAverageMonths { get; private set; }

    /// <summary>
    /// Subtracts the merchant's amounts in partial months from its total, then divides by the
    /// months left. Example: total 300, 60 of it in one partial month, 24 months, so 240 / 23 =
    /// 10.43. Returns 0 when no months are left.
    /// </summary>
    public decimal MerchantMonthlyAverage(MerchantStat merchant) =>
        MerchantAverageMonths <= 0 ? 0
            : decimal.Round((merchant.Total - _merchantPartMonths.Sum(merchant.AtMonth)) / MerchantAverageMonths,
                2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Empty unless some months in the window had no expense activity in this view.
    /// </summary>
    public string WindowCoverageNote => VisibleMonths.Count > 0 && VisibleMonths.Count < Months
        ? $"Expense activity appears in {VisibleMonths.Count} of the selected {Months} months in this view. Category averages use the visible month columns in which their Personal or Business side recorded expense activity; merchant averages use all {Months} selected months. Missing activity does not establish complete import coverage."
        : "";

    public int YtdYear { get; private set; }
    public decimal YtdSpent { get; private set; }
    public decimal YtdIncome { get; private set; }
    public decimal YtdUncategorizedIn { get; private set; }
    public decimal YtdNet => YtdIncome + YtdUncategorizedIn - YtdSpent;

    /// <summary>
    /// A month is a spike only if it is at least 200 and at least two standard deviations above the
    /// mean. Example: mean 100, deviation 50, value 210 gives z 2.2, a spike; 190 fails the 200
    /// floor. The StdDev &gt; 0 check avoids dividing by zero.
    /// </summary>
    public static bool IsSpendingSpike(CategoryStats category, DateTime month) => category.AtMonth(month) >= 200 && category.StdDev > 0 && (category.AtMonth(month) - category.Mean) / category.StdDev >= 2m;

    public LedgerTabsModel LedgerTabs { get; private set; } =
        LedgerRoomPresentation.TabsFor("money", "/Spending", partnerScoped: false);

    public LedgerRoomRead RoomRead { get; private set; } = LedgerRoomRead.Empty;
    public OpeningPathViewModel RoomPath { get; private set; } = OpeningPathViewModel.Empty;

    public decimal UncategorizedInflow { get; private set; }

    public List<(CategoryStats Category, DateTime Month, decimal Value, decimal Mean, decimal Z)> Anomalies { get; private set; } = new();

    public ProvenanceInfo AverageProvenance { get; private set; } = null!;

    public SpendingModel(DataService data)
    {
        _data = data;
    }

    public DataService Data => _data;

    public void OnGet() => Compute();

    private void Compute()
    {
        // Clamping happens before any summary is built, so every later call uses the corrected
        // window.
        if (Months < 1) Months = 24;
        if (Months > 120) Months = 120;

        // Replaces the default tabs with the real request path and the partner-scope flag.
        LedgerTabs = LedgerRoomPresentation.TabsFor("money", Request.Path.Value ?? "/Spending", _data.IsRequestScopedToPartner);

        Summary = _data.BuildSummaryFromTransactions("Expense", Months);
        AverageBasis = _data.GetAverageMonthBasis(DateTime.Today);
        UncategorizedInflow = Summary.UncategorizedInflowFor(Scope);
        HasLedgerRows = _data.HasAnyTransactions();

        // All takes the latest contributing date overall; another scope takes its own latest date,
        // or null if the summary has none for it.
        DateTime? freshness = string.Equals(Scope, "All", StringComparison.OrdinalIgnoreCase)
            ? Summary.LatestContributingDate
            : Summary.LatestDateByScope.TryGetValue(Scope, out var sideDate) ? sideDate : null;

        AverageProvenance = ProvenanceBadge.ForDerived(
            "Purchases less refunds in this scope and window, divided by the whole visible month columns in " +
            "which this scope recorded expense activity, including zero cells. The month in progress, and a " +
            "first month your records start part-way through, are shown but not averaged. Freshness is the " +
            "latest expense or refund feeding it; excluded transactions do not count.",
            freshness, DateTime.Today, _data.IsDemoData());

        var scopeMonths = Summary.MonthsFor(Scope);
        // A named scope with no months of its own falls back to the summary's full month list.
        VisibleMonths = !string.Equals(Scope, "All", StringComparison.OrdinalIgnoreCase) && scopeMonths.Count > 0
            ? scopeMonths
            : Summary.Months;

        // Category stats come from a whole-month helper that uses the average basis, so Mean,
        // StdDev and CountMonths follow the same month rules as the page average.
        IEnumerable<CategoryStats> scoped = CategorySummaryWholeMonths.WholeMonthSpendingStats(Summary, AverageBasis);
        if (!string.Equals(Scope, "All", StringComparison.OrdinalIgnoreCase))
            scoped = scoped.Where(c => string.Equals(c.BusinessPersonal, Scope, StringComparison.OrdinalIgnoreCase));
        ScopedCategories = scoped.OrderByDescending(c => c.Total).ToList();

        foreach (var m in VisibleMonths)
        {
            decimal tot = ScopedCategories.Sum(c => c.AtMonth(m));
            MonthlyTotals.Add((m, tot));
        }

        // With no categories there are no whole months, so MonthlyAverage stays 0 and the latest
        // and previous months stay null.
        WholeVisibleMonths = ScopedCategories.Count > 0
            ? AverageBasis.WholeMonths(VisibleMonths, Scope)
            : new List<DateTime>();
        var averageMonthTotals = MonthlyTotals.Where(t => WholeVisibleMonths.Contains(t.Month)).ToList();
        // Example: whole months of 400, 500 and 600 give 500. Partial months stay in MonthlyTotals
        // but are not averaged.
        MonthlyAverage = averageMonthTotals.Count > 0
            ? averageMonthTotals.Sum(t => t.NetSpend) / averageMonthTotals.Count
            : 0;
        PartMonthsNote = AverageBasis.LeftOutSentence(VisibleMonths, Scope);
        // Latest and previous are taken from the end, so they follow the order of VisibleMonths.
        if (averageMonthTotals.Count > 0) LatestWholeMonth = averageMonthTotals[^1];
        if (averageMonthTotals.Count > 1) PreviousWholeMonth = averageMonthTotals[^2];

        var merchantSummary = _data.BuildMerchantSummary(Months);
        IEnumerable<MerchantStat> merchants = merchantSummary.Merchants;
        if (!string.Equals(Scope, "All", StringComparison.OrdinalIgnoreCase))
            merchants = merchants.Where(m => string.Equals(m.BusinessPersonal, Scope, StringComparison.OrdinalIgnoreCase));
        else
            merchants = merchants
                .GroupBy(m => m.Payee, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // A payee found under one side only is kept as it is.
                    if (g.Count() == 1) return g.First();
                    var rep = new MerchantStat { Payee = g.First().Payee, Total = g.Sum(m => m.Total), TxCount = g.Sum(m => m.TxCount), BusinessShare = g.Sum(m => m.BusinessShare) };
                    // The side with more than half of the total wins. Example: 60 business out of
                    // 100 gives Business, while exactly 50 gives Personal.
                    rep.BusinessPersonal = rep.BusinessShare > rep.Total / 2m ? "Business" : "Personal";
                    foreach (var m in g)
                        foreach (var kv in m.Amounts)
                        {
                            // When the month key is missing, prev stays 0, so each month's amounts
                            // from both sides add up.
                            rep.Amounts.TryGetValue(kv.Key, out var prev);
                            rep.Amounts[kv.Key] = prev + kv.Value;
                        }
                    return rep;
                });
        // Only the 20 largest merchants are kept, so the first one holds the peak used below.
        TopMerchants = merchants.OrderByDescending(m => m.Total).Take(20).ToList();
        _merchantPartMonths = AverageBasis.PartMonths(merchantSummary.Months, Scope).ToHashSet();
        // Counts only the merchant summary's whole months. This is 0 when it has no months, which
        // blanks the merchant averages.
        MerchantAverageMonths = merchantSummary.Months.Count > 0
            ? merchantSummary.Months.Count - _merchantPartMonths.Count
            : 0;
        MerchantPartMonthsNote = AverageBasis.LeftOutSentence(merchantSummary.Months, Scope);
        TopMerchantPeak = TopMerchants.Count > 0 ? TopMerchants[0].Total : 0;

        decimal grandTotal = ScopedCategories.Sum(c => c.Total);
        // The pie is left out when the grand total is not positive or any category total is
        // negative.
        if (grandTotal > 0 && ScopedCategories.All(c => c.Total >= 0))
        {
            // At most eight slices with positive totals. The palette has eight entries, so each
            // slice gets its own color.
            var topPie = ScopedCategories.Where(c => c.Total > 0).OrderByDescending(c => c.Total).Take(8).ToList();
            for (int idx = 0; idx < topPie.Count; idx++)
            {
                var c = topPie[idx];
                CategoryPie.Add(new PieSlice
                {
                    Label = c.Category,
                    Amount = c.Total,
                    Pct = c.Total / grandTotal * 100m,
                    Color = PiePalette[idx % PiePalette.Length]
                });
            }
            // Whatever the top slices do not cover becomes Other. Its count includes zero-total
            // categories. Example: 12 categories with 8 shown gives "Other (4 categories)".
            decimal pieShown = topPie.Sum(c => c.Total);
            decimal pieOther = grandTotal - pieShown;
            if (pieOther > 0)
            {
                CategoryPie.Add(new PieSlice
                {
                    Label = $"Other ({ScopedCategories.Count - topPie.Count} categories)",
                    Amount = pieOther,
                    Pct = pieOther / grandTotal * 100m,
                    Color = PieOtherColor
                });
            }
        }

        // Every category is checked in every visible month, including partial ones.
        foreach (var c in ScopedCategories)
        {
            foreach (var m in VisibleMonths)
            {
                decimal v = c.AtMonth(m);
                if (!IsSpendingSpike(c, m)) continue;
                decimal z = (v - c.Mean) / c.StdDev;
                Anomalies.Add((c, m, v, c.Mean, z));
            }
        }
        // Keeps the 15 largest spike values, not the highest z-scores.
        Anomalies = Anomalies.OrderByDescending(x => x.Value).Take(15).ToList();

        // Year to date runs from 1 January of the current year through today.
        YtdYear = DateTime.Today.Year;
        (YtdSpent, YtdIncome) = _data.ComputeSpendingYtd(YtdYear, Scope);
        YtdUncategorizedIn = _data.SumUncategorizedInflows(
            new DateTime(YtdYear, 1, 1),
            DateTime.Today,
            Scope);

        // The room read gets both the monthly totals and the whole months, so it can tell partial
        // months apart.
        RoomRead = LedgerRoomPresentation.BuildSpendingRead(Scope, MonthlyTotals, WholeVisibleMonths);
        RoomPath = LedgerRoomPresentation.BuildRecentPath(_data, DateTime.Today);
    }

    public IActionResult OnGetExport(string view = "categories")
    {
        // A fresh Compute is needed because the export request starts with empty properties.
        Compute();
        var sb = new StringBuilder();
        if (string.Equals(view, "merchants", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine("Merchant,Scope,Purchase transactions,Purchases before refunds,Avg purchases per whole selected month");
            // The average column is blank when no whole merchant months exist.
            foreach (var m in TopMerchants)
                sb.AppendLine(string.Join(",", Csv(m.Payee), m.BusinessPersonal, m.TxCount, Money(m.Total), MerchantAverageMonths > 0 ? Money(MerchantMonthlyAverage(m)) : ""));
        }
        else
        {
            // Any view other than merchants is set to "categories", so the file name only ever
            // contains one of the two known words.
            view = "categories";
            var sb2 = new StringBuilder("Category,Scope");
            foreach (var m in VisibleMonths) sb2.Append(',').Append(m.ToString("MMM yyyy"));
            sb2.Append(",Net spending,Avg per whole month its side had spending,Months averaged");
            sb.AppendLine(sb2.ToString());
            foreach (var c in ScopedCategories)
            {
                var row = new StringBuilder();
                row.Append(Csv(c.Category)).Append(',').Append(c.BusinessPersonal);
                foreach (var m in VisibleMonths) row.Append(',').Append(Money(c.AtMonth(m)));
                // The mean cell is blank when the category has no averaged months, while the month
                // count is still written.
                row.Append(',').Append(Money(c.Total)).Append(',').Append(c.CountMonths > 0 ? Money(c.Mean) : "").Append(',').Append(c.CountMonths.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.AppendLine(row.ToString());
            }
        }
        // The file name carries the view, the lowercased scope and today's date.
        string fileName = $"brimemex-spending-{view}-{Scope.ToLowerInvariant()}-{DateTime.Today:yyyy-MM-dd}.csv";
        return File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", fileName);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark, so no number can add a comma to the CSV
    /// row.
    /// </summary>
    private static string Money(decimal d) => d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Payee and category names go through the field guard. Scope and numbers are written as they
    /// are.
    /// </summary>
    private static string Csv(string s) => ZenviVia.Core.CsvFieldGuard.Escape(s);

    /// <summary>
    /// Eight colors, matching the eight-slice limit of the pie.
    /// </summary>
    private static readonly string[] PiePalette = new[]
    {
        "#e04e29",
        "#9f5d3c",
        "#c08559",
        "#8a6d42",
        "#a18317",
        "#7e6e1b",
        "#8d962c",
        "#6d7d12"
    };
}

/// <summary>
/// One pie wedge: Pct is its share of the scoped grand total, from 0 to 100.
/// </summary>
public class PieSlice
{
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Pct { get; set; }
    public string Color { get; set; } = "#999";
}
