/*
 * Turns monthly net-worth history and a Monte Carlo retirement result into an SVG chart with a
 * past line, a "today" dot and a projected fan. Build filters and orders both inputs, computes one
 * shared value range with Bounds, and maps every value into a fixed 760×220 coordinate space
 * through Y and Lerp. The today point sits where the past line ends and the fan begins. Build also
 * writes the provenance text, accessible label and empty-state text into an OpeningPathViewModel.
 * Render reads only that model to emit the markup, so coordinates must come from Build before
 * rendering.
 */
using System.Globalization;
using System.Net;
using System.Text;

using ZenviVia.FinanceCore;
using ZenviVia.Services;

namespace ZenviVia.Core;

public static class OpeningPath
{
    /// <summary>
    /// With fewer than this many usable months after windowing, no past line is drawn at all.
    /// </summary>
    public const int MinHistoryPoints = 3;
    /// <summary>
    /// ViewBox size; the plot area is Left..Right horizontally and Top..Bottom vertically, with
    /// Bottom also used for the horizon line.
    /// </summary>
    private const double Width = 760;
    private const double Height = 220;
    private const double Left = 34;
    private const double Right = 724;
    private const double Top = 24;
    private const double Bottom = 164;
    /// <summary>
    /// Today sits at 308 when a fan follows, leaving room on the right for the projection; at 650
    /// when only history is shown; at 56 when there is no history.
    /// </summary>
    private const double TodayWithPlanX = 308;
    private const double TodayOnlyX = 650;
    private const double TodayNoHistoryX = 56;

    public static OpeningPathViewModel Build(
        NetWorthHistory? history,
        MonteCarloResult? monteCarlo,
        decimal currentNetWorth,
        DateTime asOf,
        OpeningPathWindow window = OpeningPathWindow.Full,
        int? planningAge = null)
    {
        // Months whose three fields are all zero are dropped, and sorting by Month makes the last
        // element the latest month whatever the input order.
        var allPoints = (history?.MonthlyTotals ?? [])
            .Where(HasNetWorthPoint)
            .OrderBy(m => m.Month)
            .Select(m => new OpeningPathHistoryPoint(m.Month, NetWorthValue(m)))
            .ToArray();
        var historyPoints = allPoints;
        // The Recent window trims to the last 12 points before the MinHistoryPoints check, so 20
        // months become 12 and are still drawn.
        if (window == OpeningPathWindow.Recent && historyPoints.Length > 12)
        {
            historyPoints = historyPoints.TakeLast(12).ToArray();
        }
        var hasHistory = historyPoints.Length >= MinHistoryPoints;
        // Ages of zero or below are discarded, and the age ordering makes the last element the
        // plan's end.
        var projectionPoints = (monteCarlo?.Percentiles ?? [])
            .Where(p => p.PrimaryAge > 0)
            .OrderBy(p => p.PrimaryAge)
            .ToArray();
        // A fan needs at least two projection years to form a band.
        var hasPlanFan = monteCarlo is not null && projectionPoints.Length >= 2;

        // currentNetWorth is always in the range even when the dot shows the last history value,
        // so both fit the scale and Bounds never sees an empty list.
        var values = new List<decimal> { currentNetWorth };
        if (hasHistory) values.AddRange(historyPoints.Select(p => p.NetWorth));
        if (hasPlanFan) values.AddRange(projectionPoints.SelectMany(p => new[] { p.P10, p.P50, p.P90 }));
        var (minValue, maxValue) = Bounds(values);
        var todayX = hasPlanFan ? TodayWithPlanX : TodayOnlyX;

        var chartHistory = hasHistory ? ToHistoryChartPoints(historyPoints, Left, todayX, minValue, maxValue) : [];
        // With history the dot shows the latest month's net worth, not currentNetWorth;
        // BuildProvenance reports the live figure separately when they differ.
        var todayValue = hasHistory ? historyPoints[^1].NetWorth : currentNetWorth;
        var today = new OpeningPathChartPoint(hasHistory ? todayX : TodayNoHistoryX, Y(todayValue, minValue, maxValue), todayValue);
        OpeningPathProjection? projection = null;
        if (hasPlanFan)
        {
            var xStart = hasHistory ? todayX : TodayNoHistoryX;
            projection = ToProjection(projectionPoints, todayValue, xStart, Right, minValue, maxValue);
        }

        var successProbability = hasPlanFan ? monteCarlo!.SuccessProbability : (decimal?)null;
        // The spouse ending applies only when a planning age is supplied and some projection year
        // has differing spouse and primary ages; the endpoint age then becomes that planning age
        // instead of the last PrimaryAge.
        var planningUsesSpouse = hasPlanFan && planningAge.HasValue &&
                                 projectionPoints.Any(p => p.SpouseAge != p.PrimaryAge);
        var endpointAge = hasPlanFan
            ? (planningUsesSpouse ? planningAge : projectionPoints[^1].PrimaryAge)
            : (int?)null;
        var endpointMedian = hasPlanFan ? projectionPoints[^1].P50 : (decimal?)null;
        var latest = hasHistory ? historyPoints[^1].Month : (DateTime?)null;
        var provenance = BuildProvenance(hasHistory, latest, hasPlanFan, endpointAge, currentNetWorth, todayValue, planningUsesSpouse);
        var aria = BuildAriaLabel(hasHistory, hasPlanFan, todayValue, successProbability, endpointAge, planningUsesSpouse);
        // Empty-state text is set only when neither the past line nor the fan exists.
        var empty = hasHistory || hasPlanFan ? "" : "Your brimemex takes shape here as you add accounts and a retirement plan.";
        return new OpeningPathViewModel(hasHistory, hasPlanFan, today, chartHistory, projection, currentNetWorth, asOf,
            latest, successProbability, endpointMedian, endpointAge, provenance, aria, empty)
        { PlanEndsWhenBothReach = planningUsesSpouse };
    }

    public static string Render(OpeningPathViewModel model, string suffix = "opening-path", OpeningPathDetail detail = OpeningPathDetail.Full)
    {
        // Only letters and digits survive, prefixed with "-" and falling back to "x", so
        // "opening-path" becomes "-openingpath" and each chart's gradient id stays distinct and
        // valid.
        suffix = SafeIdSuffix(suffix);
        var compact = detail == OpeningPathDetail.Compact;
        var sb = new StringBuilder(6000);
        sb.Append("<svg class=\"opening-path-svg opening-path-svg--").Append(compact ? "compact" : "full")
          .Append("\" viewBox=\"0 0 ").Append(Width.ToString("0", CultureInfo.InvariantCulture)).Append(' ').Append(Height.ToString("0", CultureInfo.InvariantCulture))
          .Append("\" role=\"img\" aria-label=\"").Append(Html(model.AriaLabel))
          .Append("\" data-component=\"opening-path\" data-has-past=\"").Append(model.HasPastLine ? "true" : "false")
          .Append("\" data-has-plan=\"").Append(model.HasPlanFan ? "true" : "false")
          .Append("\" data-path-detail=\"").Append(compact ? "compact" : "full").Append("\"");
        if (model.SuccessProbability.HasValue)
        {
            sb.Append(" data-success-probability=\"").Append(model.SuccessProbability.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append("\"");
        }
        sb.Append('>');
        Element(sb, "title", model.AriaLabel);
        sb.Append("<defs>");
        sb.Append("<linearGradient id=\"fan").Append(suffix).Append("\" x1=\"0\" x2=\"1\" y1=\"0\" y2=\"0\">")
          .Append("<stop offset=\"0\" stop-color=\"rgba(247,239,227,.08)\"/>")
          .Append("<stop offset=\"1\" stop-color=\"rgba(119,120,78,.34)\"/>")
          .Append("</linearGradient>");
        sb.Append("</defs>");
        // When the model has no shape, only the empty-state text is drawn, centred at x 380 (half
        // the width), and the method returns early.
        if (!model.HasAnyShape)
        {
            sb.Append("<text class=\"opening-path-svg__empty\" x=\"").Append(380d.ToString("0.#", CultureInfo.InvariantCulture))
              .Append("\" y=\"112\" text-anchor=\"middle\">").Append(Html(model.EmptyStateText)).Append("</text>");
            sb.Append("</svg>");
            return sb.ToString();
        }

        sb.Append("<line class=\"opening-path-svg__horizon\" x1=\"").Append(Left.ToString("0", CultureInfo.InvariantCulture)).Append("\" y1=\"")
          .Append(Bottom.ToString("0", CultureInfo.InvariantCulture)).Append("\" x2=\"").Append(Right.ToString("0", CultureInfo.InvariantCulture)).Append("\" y2=\"").Append(Bottom.ToString("0", CultureInfo.InvariantCulture)).Append("\"/>");
        if (model.HasPastLine)
        {
            sb.Append("<path class=\"opening-path-svg__past\" data-path-role=\"past\" data-series=\"").Append(Html(Series(model.PastLine.Select(p => p.Value))))
              .Append("\" d=\"").Append(SmoothPath(model.PastLine)).Append("\"/>");
        }
        if (model.HasPlanFan && model.Projection is not null)
        {
            // The band uses P90 as its upper edge and P10 as its lower edge; the data attributes
            // carry the raw values, not coordinates.
            sb.Append("<path class=\"opening-path-svg__fan\" data-path-role=\"future-fan\" data-p10-series=\"").Append(Html(Series(model.Projection.P10.Select(p => p.Value))))
              .Append("\" data-p90-series=\"").Append(Html(Series(model.Projection.P90.Select(p => p.Value))))
              .Append("\" d=\"").Append(BandPath(model.Projection.P90, model.Projection.P10)).Append("\"/>");
            sb.Append("<path class=\"opening-path-svg__median\" data-path-role=\"future-median\" data-p50-series=\"").Append(Html(Series(model.Projection.MedianValues)))
              .Append("\" d=\"").Append(SmoothPath(model.Projection.P50)).Append("\"/>");
            // The success label is anchored at the last median point, kept at most Right−4
            // horizontally and at least y 18 so it stays inside the viewBox top.
            var endpoint = model.Projection.P50[^1];
            if (!string.IsNullOrWhiteSpace(model.SuccessProbabilityLabel))
            {
                sb.Append("<text class=\"opening-path-svg__success\" data-path-role=\"success-label\" x=\"").Append(Math.Min(Right - 4, endpoint.X + 6).ToString("0.#", CultureInfo.InvariantCulture))
                  .Append("\" y=\"").Append(Math.Max(18, endpoint.Y - 10).ToString("0.#", CultureInfo.InvariantCulture))
                  .Append("\" text-anchor=\"end\">").Append(Html(model.SuccessProbabilityLabel)).Append("</text>");
            }
        }
        sb.Append("<circle class=\"opening-path-svg__today-halo\" cx=\"").Append(model.Today.X.ToString("0.#", CultureInfo.InvariantCulture)).Append("\" cy=\"")
          .Append(model.Today.Y.ToString("0.#", CultureInfo.InvariantCulture)).Append("\" r=\"13\"/>");
        sb.Append("<circle class=\"opening-path-svg__today\" data-path-role=\"today-dot\" cx=\"").Append(model.Today.X.ToString("0.#", CultureInfo.InvariantCulture)).Append("\" cy=\"")
          .Append(model.Today.Y.ToString("0.#", CultureInfo.InvariantCulture)).Append("\" r=\"4.5\"/>");
        // The money label sits 92 units left of and 30 below the dot, clamped to Left and to y
        // 196.
        sb.Append("<text class=\"opening-path-svg__today-label\" x=\"").Append(Math.Max(Left, model.Today.X - 92).ToString("0.#", CultureInfo.InvariantCulture))
          .Append("\" y=\"").Append(Math.Min(196, model.Today.Y + 30).ToString("0.#", CultureInfo.InvariantCulture)).Append("\">").Append(Html(FormatMoney(model.Today.Value))).Append("</text>");
        // When the plan ends on both partners' ages the label reads "end of plan" rather than a
        // single age.
        if (model.HasPlanFan && model.EndpointMedian.HasValue && model.PlanningAge.HasValue)
        {
            sb.Append("<text class=\"opening-path-svg__endpoint\" data-path-role=\"endpoint-median\" x=\"").Append((Right - 4).ToString("0.#", CultureInfo.InvariantCulture))
              .Append("\" y=\"").Append(194d.ToString("0.#", CultureInfo.InvariantCulture)).Append("\" text-anchor=\"end\">")
              .Append(model.PlanEndsWhenBothReach ? "end of plan" : "age " + model.PlanningAge.Value.ToString(CultureInfo.InvariantCulture))
              .Append(" · ").Append(Html(FormatMoney(model.EndpointMedian.Value))).Append("</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string FormatProbability(decimal probability) => probability.ToString("P0", UsCulture.Instance);

    /// <summary>
    /// All three series start at the today point so the fan opens from the dot. The first
    /// projection year sits 22 units to the right and the last at xEnd. Example: xStart 308, five
    /// points, span 4, i=2 gives t 0.5 and x 330+(724−330)×0.5=527. The medians array holds raw P50
    /// values without the today point.
    /// </summary>
    private static OpeningPathProjection ToProjection(IReadOnlyList<MonteCarloYear> points, decimal todayValue, double xStart, double xEnd, decimal minValue, decimal maxValue)
    {
        var p10 = new List<OpeningPathChartPoint> { new(xStart, Y(todayValue, minValue, maxValue), todayValue) };
        var p50 = new List<OpeningPathChartPoint> { new(xStart, Y(todayValue, minValue, maxValue), todayValue) };
        var p90 = new List<OpeningPathChartPoint> { new(xStart, Y(todayValue, minValue, maxValue), todayValue) };
        var span = Math.Max(1, points.Count - 1);
        for (var i = 0; i < points.Count; i++)
        {
            var x = Lerp(xStart + 22, xEnd, i / (double)span);
            p10.Add(new(x, Y(points[i].P10, minValue, maxValue), points[i].P10));
            p50.Add(new(x, Y(points[i].P50, minValue, maxValue), points[i].P50));
            p90.Add(new(x, Y(points[i].P90, minValue, maxValue), points[i].P90));
        }
        return new OpeningPathProjection(p10, p50, p90, points.Select(p => p.P50).ToArray());
    }

    /// <summary>
    /// Points are spaced by index, not by date, so gaps between months are not shown. Example:
    /// three points from 34 to 308 land at 34, 171 and 308. A single point is drawn at xStart.
    /// </summary>
    private static OpeningPathChartPoint[] ToHistoryChartPoints(IReadOnlyList<OpeningPathHistoryPoint> points, double xStart, double xEnd, decimal minValue, decimal maxValue)
    {
        if (points.Count == 1) return [new OpeningPathChartPoint(xStart, Y(points[0].NetWorth, minValue, maxValue), points[0].NetWorth)];
        var span = points.Count - 1;
        return points.Select((p, i) => new OpeningPathChartPoint(Lerp(xStart, xEnd, i / (double)span), Y(p.NetWorth, minValue, maxValue), p.NetWorth)).ToArray();
    }

    /// <summary>
    /// When all values are equal they are spread by EmptyRangePad, so max always exceeds min and Y
    /// never divides by zero. A further pad of 12% of the span, at least 10,000, is added. Example:
    /// 50,000 and 150,000 give a pad of 12,000 and a range of 38,000..162,000. A single 50,000
    /// gives 40,000..60,000, then a pad of 10,000 and a range of 30,000..70,000.
    /// </summary>
    private static (decimal Min, decimal Max) Bounds(IReadOnlyList<decimal> values)
    {
        if (values.Count == 0) return (-10_000m, 10_000m);
        var min = values.Min();
        var max = values.Max();
        if (min == max)
        {
            min -= EmptyRangePad;
            max += EmptyRangePad;
        }
        var pad = Math.Max(10_000m, (max - min) * 0.12m);
        return (min - pad, max + pad);
    }

    private static bool HasNetWorthPoint(NetWorthMonth month) =>
        month.Assets != 0m || month.Liabilities != 0m || month.NetWorth != 0m;

    /// <summary>
    /// A zero NetWorth falls back to the sum of Assets and Liabilities as stored.
    /// </summary>
    private static decimal NetWorthValue(NetWorthMonth month) =>
        month.NetWorth != 0m ? month.NetWorth : month.Assets + month.Liabilities;

    /// <summary>
    /// The live-net-worth part appears only alongside history, and only when it differs from the
    /// value the dot shows. The plan part needs a planning age. With neither part, a waiting
    /// message is returned.
    /// </summary>
    private static string BuildProvenance(bool hasPast, DateTime? latestHistoryMonth, bool hasPlan, int? planningAge, decimal currentNetWorth, decimal todayValue, bool bothReach = false)
    {
        var parts = new List<string>();
        if (hasPast && latestHistoryMonth.HasValue)
        {
            parts.Add($"net worth history through {latestHistoryMonth.Value:MMM yyyy}");
            if (currentNetWorth != todayValue) parts.Add($"live net worth {currentNetWorth.ToString("$#,##0;-$#,##0", CultureInfo.InvariantCulture)} today");
        }
        if (hasPlan && planningAge.HasValue) parts.Add("retirement projection " + (bothReach ? $"until each of you reaches age {planningAge.Value} or your assumed death age, if earlier" : $"through age {planningAge.Value}") + " — spending as entered, before the income tax on traditional 401(k)/IRA withdrawals");
        return parts.Count == 0 ? "Waiting on account history and retirement inputs." : string.Join(" · ", parts);
    }

    /// <summary>
    /// The order of checks matters: history with a plan, probability and age gives the combined
    /// label. History alone wins even if a fan exists without a probability. A plan-only label
    /// needs a probability and an age; otherwise the empty-state sentence is returned.
    /// </summary>
    private static string BuildAriaLabel(bool hasPast, bool hasPlan, decimal todayValue, decimal? probability, int? planningAge, bool bothReach = false)
    {
        string End(int age) => bothReach
            ? $"until each of you reaches age {age} or your assumed death age"
            : $"to age {age}";
        var today = "Today is " + FormatMoney(todayValue) + ".";
        if (hasPast && hasPlan && probability.HasValue && planningAge.HasValue) return $"Brimemex shows local net worth history, today's {FormatMoney(todayValue)}, and a retirement simulation {End(planningAge.Value)} with {FormatProbability(probability.Value)} success.";
        if (hasPast) return "Brimemex shows local net worth history. " + today;
        if (hasPlan && probability.HasValue && planningAge.HasValue) return $"Brimemex shows a retirement simulation from today's {FormatMoney(todayValue)} {End(planningAge.Value)} with {FormatProbability(probability.Value)} success.";
        return "Your brimemex takes shape here as you add accounts and a retirement plan.";
    }

    /// <summary>
    /// Each segment is a cubic Bézier whose control points both sit at the horizontal midpoint, one
    /// at the previous Y and one at the next. The curve therefore runs flat through every point and
    /// never overshoots between neighbours. Example: (34,100) to (171,60) yields " C 102.5 100,
    /// 102.5 60, 171 60".
    /// </summary>
    private static string SmoothPath(IReadOnlyList<OpeningPathChartPoint> points)
    {
        if (points.Count == 0) return "";
        var sb = new StringBuilder();
        sb.Append("M ").Append(Point(points[0]));
        for (var i = 1; i < points.Count; i++)
        {
            var p0 = points[i - 1]; var p1 = points[i];
            var cx = (p0.X + p1.X) / 2;
            sb.Append(" C ").Append(Number(cx)).Append(' ').Append(Number(p0.Y)).Append(", ").Append(Number(cx)).Append(' ').Append(Number(p1.Y)).Append(", ").Append(Point(p1));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The upper edge is smoothed, and the lower edge is joined by straight lines in reverse order
    /// before Z closes the shape back to its start.
    /// </summary>
    private static string BandPath(IReadOnlyList<OpeningPathChartPoint> upper, IReadOnlyList<OpeningPathChartPoint> lower)
    {
        if (upper.Count == 0 || lower.Count == 0) return "";
        var reversed = lower.Reverse().ToArray();
        return SmoothPath(upper) + " L " + string.Join(" L ", reversed.Select(Point)) + " Z";
    }

    /// <summary>
    /// Values are pipe-separated with at most two decimals, in invariant culture.
    /// </summary>
    private static string Series(IEnumerable<decimal> values) =>
        string.Join("|", values.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));

    private static string Point(OpeningPathChartPoint point) => Number(point.X) + " " + Number(point.Y);
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// min maps to Bottom and max to Top, inverted because SVG y grows downward. Example: 100,000
    /// in 38,000..162,000 gives t 0.5 and y 164+(24−164)×0.5=94.
    /// </summary>
    private static double Y(decimal value, decimal min, decimal max) => Lerp(Bottom, Top, (double)((value - min) / (max - min)));
    /// <summary>
    /// Clamping t pins values outside the range to the plot edges.
    /// </summary>
    private static double Lerp(double start, double end, double t) => start + (end - start) * Math.Clamp(t, 0, 1);
    /// <summary>
    /// Examples: 2,400,000 gives "$2.4M", 45,600 gives "$46K", and −9,500 gives "-$9,500".
    /// </summary>
    private static string FormatMoney(decimal value)
    {
        var abs = Math.Abs(value);
        if (abs >= 1_000_000m) return (value / 1_000_000m).ToString("$0.#M", CultureInfo.InvariantCulture);
        if (abs >= 10_000m) return (value / 1_000m).ToString("$0K", CultureInfo.InvariantCulture);
        return value.ToString("$#,##0;-$#,##0", CultureInfo.InvariantCulture);
    }
    private static string SafeIdSuffix(string value) => "-" + new string((value ?? "").Where(char.IsLetterOrDigit).DefaultIfEmpty('x').ToArray());
    /// <summary>
    /// A null value is encoded as an empty string.
    /// </summary>
    private static string Html(string? value) => WebUtility.HtmlEncode(value ?? "");
    /// <summary>
    /// The element text is HTML-encoded; the element name is written as given.
    /// </summary>
    private static void Element(StringBuilder sb, string name, string text) => sb.Append('<').Append(name).Append('>').Append(Html(text)).Append("</").Append(name).Append('>');

    /// <summary>
    /// Spread applied to each side of the range in Bounds when every value is equal.
    /// </summary>
    private const decimal EmptyRangePad = 10_000m;
}
