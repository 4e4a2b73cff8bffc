namespace ZenviVia.Services;

/// <summary>
/// Values is a list because a strict money read may yield several amounts; success is decided by
/// Status alone.
/// </summary>
internal sealed record PdfOcrStrictMoneyResult(
    PdfOcrStrictMoneyStatus Status,
    IReadOnlyList<PdfOcrStrictMoneyValue> Values,
    string? Error)
{
    public bool IsSuccess => Status == PdfOcrStrictMoneyStatus.Success;
}

/// <summary>
/// Value is nullable; IsSuccess checks only Status, not whether Value is set.
/// </summary>
internal sealed record PdfOcrStrictDateResult(
    PdfOcrStrictDateStatus Status,
    DateOnly? Value,
    string? Error)
{
    public bool IsSuccess => Status == PdfOcrStrictDateStatus.Success;
}

/// <summary>One printed amount: its magnitude, the sign mark printed with it, and the OCR token it came from.</summary>
internal sealed record PdfOcrStrictMoneyValue(decimal Magnitude, PdfOcrPrintedSignKind Sign, string TokenText)
{
    internal bool IsPrintedMinus => Sign is PdfOcrPrintedSignKind.Minus or PdfOcrPrintedSignKind.Parentheses or PdfOcrPrintedSignKind.DebitCode;
    internal decimal SignedAsPrinted => IsPrintedMinus ? -Magnitude : Magnitude;
}

/// <summary>
/// Reads the critical values of an OCR line strictly: a token is taken only when every character
/// fits the form, so a misread glyph refuses the row instead of changing its money or date.
/// </summary>
internal static class PdfOcrValueParser
{
    private static readonly string[] DateFormats = ["M/d/yyyy", "M/d/yy", "M-d-yyyy", "yyyy-MM-dd"];
    private static readonly System.Text.RegularExpressions.Regex Money = new(
        @"^(?<open>\()?(?<sign>[-+])?\$?(?<number>\d{1,3}(,\d{3})*|\d+)\.(?<cents>\d{2})(?<close>\))?(?<code>CR|DR)?$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    internal static PdfOcrStrictMoneyResult ParseMoney(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return new(PdfOcrStrictMoneyStatus.Blank, [], "No amount was printed.");
        var text = token.Trim();
        var match = Money.Match(text);
        if (!match.Success || match.Groups["open"].Success != match.Groups["close"].Success)
        {
            // A letter OCR often reads for a digit (O, l, I, S, B) inside a number is named as such.
            return text.Any(char.IsDigit) && text.Any(c => "OolISB".Contains(c))
                ? new(PdfOcrStrictMoneyStatus.AmbiguousCriticalToken, [], $"'{text}' mixes digits with letters that look like digits.")
                : new(PdfOcrStrictMoneyStatus.InvalidMoney, [], $"'{text}' is not an amount.");
        }
        var marks = (match.Groups["open"].Success ? 1 : 0) + (match.Groups["sign"].Success ? 1 : 0) + (match.Groups["code"].Success ? 1 : 0);
        if (marks > 1) return new(PdfOcrStrictMoneyStatus.DirectionNotAllowed, [], $"'{text}' carries more than one sign mark.");
        var sign = match.Groups["open"].Success ? PdfOcrPrintedSignKind.Parentheses
            : match.Groups["sign"].Value == "-" ? PdfOcrPrintedSignKind.Minus
            : match.Groups["sign"].Value == "+" ? PdfOcrPrintedSignKind.Plus
            : match.Groups["code"].Value == "DR" ? PdfOcrPrintedSignKind.DebitCode
            : match.Groups["code"].Value == "CR" ? PdfOcrPrintedSignKind.CreditCode
            : PdfOcrPrintedSignKind.None;
        var magnitude = decimal.Parse(match.Groups["number"].Value.Replace(",", "") + "." + match.Groups["cents"].Value, System.Globalization.CultureInfo.InvariantCulture);
        return new(PdfOcrStrictMoneyStatus.Success, [new PdfOcrStrictMoneyValue(magnitude, sign, text)], null);
    }

    /// <summary>All-numeric dates are read month-first, the order the applied OCR contract names.</summary>
    internal static PdfOcrStrictDateResult ParseDate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return new(PdfOcrStrictDateStatus.Blank, null, "No date was printed.");
        return DateOnly.TryParseExact(token.Trim(), DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            ? new(PdfOcrStrictDateStatus.Success, date, null)
            : new(PdfOcrStrictDateStatus.InvalidDate, null, $"'{token.Trim()}' is not a date.");
    }
}
