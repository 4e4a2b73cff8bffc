/*
 * Turns a Monte Carlo retirement result into one plain-English sentence and splits it into runs,
 * flagging percentages and dollar amounts as metrics. BuildRead writes the sentence and BuildParts
 * cuts it with MetricRegex. ToHtml then renders the parts, wrapping each metric run in a span with
 * the caller's CSS class.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

public sealed record RetirementRoomRead(
    string Sentence,
    IReadOnlyList<RetirementRoomReadPart> Parts)
{
    public static RetirementRoomRead Empty { get; } = new(
        "",
        Array.Empty<RetirementRoomReadPart>());

    public bool HasSentence => !string.IsNullOrWhiteSpace(Sentence);

    /// <summary>
    /// Renders from Parts, not Sentence; each part's text is HTML-encoded, and so is metricClass,
    /// since it lands inside an attribute.
    /// </summary>
    public string ToHtml(string metricClass)
    {
        var html = new StringBuilder(Sentence.Length + Parts.Count * 32);
        foreach (var part in Parts)
        {
            var text = WebUtility.HtmlEncode(part.Text);
            if (part.IsMetric)
                html.Append("<span class=\"")
                    .Append(WebUtility.HtmlEncode(metricClass))
                    .Append("\">")
                    .Append(text)
                    .Append("</span>");
            else
                html.Append(text);
        }
        return html.ToString();
    }
}

public sealed record RetirementRoomReadPart(string Text, bool IsMetric);

public static class RetirementRoomPresentation
{
    /// <summary>
    /// Matches a whole-number percentage such as 85% or a dollar amount such as $1,234.50, $46K or
    /// $2.4M; bare numbers like a trial count of 1,000 carry no $ or % and stay plain.
    /// </summary>
    private static readonly Regex MetricRegex = new(
        "(?:\\d+%|\\$[0-9][0-9,]*(?:\\.\\d+)?[KMB]?)",
        RegexOptions.Compiled);

    public static RetirementRoomRead BuildRead(
        RetirementInputs inputs,
        MonteCarloResult monteCarlo,
        bool canShowPlan)
    {
        // Any failed guard yields Empty, whose blank Sentence makes HasSentence false.
        if (!canShowPlan || monteCarlo.Percentiles.Count == 0 || inputs.PlanningAge <= 0)
            return RetirementRoomRead.Empty;

        // The ending balance comes from the row with the highest positive PrimaryAge; rows aged 0
        // or below are skipped.
        var finalYear = monteCarlo.Percentiles
            .Where(p => p.PrimaryAge > 0)
            .OrderBy(p => p.PrimaryAge)
            .LastOrDefault();
        if (finalYear is null)
            return RetirementRoomRead.Empty;

        var probability = OpeningPath.FormatProbability(monteCarlo.SuccessProbability);
        // A trial count of zero or less reads as "of the futures".
        var trials = monteCarlo.Trials > 0
            ? monteCarlo.Trials.ToString("N0", CultureInfo.GetCultureInfo("en-US"))
            : "the";
        var endsOn = !inputs.IsSingle && inputs.PrimaryCurrentAge != inputs.SpouseCurrentAge
            ? HouseholdAgeText.PlanEndForBoth(inputs.PlanningAge)
            : $"at age {inputs.PlanningAge}";
        var sentence =
            $"The model shows {probability} of {trials} futures with money {endsOn}; the median ending balance is {FormatMoney(finalYear.P50)}.";

        return new RetirementRoomRead(sentence, BuildParts(sentence));
    }

    public static IReadOnlyList<RetirementRoomReadPart> BuildParts(string sentence)
    {
        if (string.IsNullOrWhiteSpace(sentence)) return Array.Empty<RetirementRoomReadPart>();

        var parts = new List<RetirementRoomReadPart>();
        var last = 0;
        // Emits the plain gap before each match and then the match, so joining every part's Text
        // rebuilds the sentence.
        foreach (Match match in MetricRegex.Matches(sentence))
        {
            if (match.Index > last)
                parts.Add(new RetirementRoomReadPart(sentence[last..match.Index], false));
            parts.Add(new RetirementRoomReadPart(match.Value, true));
            last = match.Index + match.Length;
        }
        if (last < sentence.Length)
            parts.Add(new RetirementRoomReadPart(sentence[last..], false));
        return parts;
    }

    /// <summary>
    /// 2,400,000 gives "$2.4M", 45,600 gives "$46K", and amounts under 10,000 keep full digits such
    /// as "$9,850"; each form matches MetricRegex.
    /// </summary>
    private static string FormatMoney(decimal value)
    {
        var abs = Math.Abs(value);
        if (abs >= 1_000_000m)
            return (value / 1_000_000m).ToString("$0.#M", CultureInfo.InvariantCulture);
        if (abs >= 10_000m)
            return (value / 1_000m).ToString("$0K", CultureInfo.InvariantCulture);
        return value.ToString("$#,##0;-$#,##0", CultureInfo.InvariantCulture);
    }
}
