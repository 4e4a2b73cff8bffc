namespace ZenviVia.Services;

/// <summary>One payment received against an invoice.</summary>
public class InvoicePayment
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Defaults to the local date at construction, with the time of day at midnight.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// One credit memo — a customer-specific credit or allowance applied against a specific invoice.
/// </summary>
public class InvoiceCredit
{
    public string Id { get; set; } = "";
    public int Number { get; set; }
    /// <summary>
    /// Defaults to the local date at construction, with the time of day at midnight.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// What kind of document a quote is. <see cref="Invoice"/> is a bill; <see cref="Estimate"/> is a
/// quote given before work. Held as a string so an unrecognised value still reads back; anything
/// other than an estimate reads as <see cref="Invoice"/>.
/// </summary>
public static class InvoiceKind
{
    /// <summary>
    /// These strings are what gets stored. Renaming Estimate would make existing estimates read
    /// back as invoices, since anything unmatched becomes Invoice.
    /// </summary>
    public const string Invoice = "Invoice";
    public const string Estimate = "Estimate";

    /// <summary>Coerces anything unrecognised back to <see cref="Invoice"/> — the pre-existing meaning.</summary>
    public static string Normalize(string kind)
        => string.Equals(kind, Estimate, StringComparison.OrdinalIgnoreCase) ? Estimate : Invoice;

    /// <summary>
    /// Case-insensitive but untrimmed; a null or empty kind reads as an invoice.
    /// </summary>
    public static bool IsEstimate(string kind) => string.Equals(kind, Estimate, StringComparison.OrdinalIgnoreCase);
    public static bool IsInvoice(string kind) => !IsEstimate(kind);
}

/// <summary>
/// How often an invoice repeats when automatic recurring generation is on. Held as a string so an
/// unrecognised value round-trips; coerced back to <see cref="Monthly"/> — the original behaviour —
/// when anything unrecognised turns up.
/// </summary>
public static class RecurringInvoiceCadence
{
    public const string Weekly = "Weekly";
    public const string Monthly = "Monthly";
    public const string Quarterly = "Quarterly";
    public const string Yearly = "Yearly";

    /// <summary>Coerces anything unrecognised back to <see cref="Monthly"/> — the pre-existing meaning.</summary>
    public static string Normalize(string? cadence) => Canonical(cadence, Weekly, Monthly, Quarterly, Yearly) ?? Monthly;

    /// <summary>
    /// The issue date for the invoice that follows one issued on <paramref name="issueDate"/>.
    /// Monthly steps use calendar months rather than a fixed day count, so a bill issued the 31st
    /// rolls to the last day of the following short month instead of skipping into it.
    /// </summary>
    public static DateTime Advance(DateTime issueDate, string cadence) => Normalize(cadence) switch
    {
        Weekly    => issueDate.Date.AddDays(7),
        Quarterly => issueDate.Date.AddMonths(3),
        Yearly    => issueDate.Date.AddYears(1),
        _         => issueDate.Date.AddMonths(1),
    };

    /// <summary>What to show for a cadence. Always a known value.</summary>
    public static string Label(string? cadence) => Normalize(cadence) switch
    {
        Weekly    => Weekly,
        Quarterly => Quarterly,
        Yearly    => Yearly,
        _         => Monthly,
    };

    /// <summary>Case-insensitively returns the allowed value <paramref name="value"/> matches, or null.</summary>
    static string? Canonical(string? value, params string[] allowed)
    {
        // Null becomes "", which matches nothing, so Normalize falls back to Monthly. For example,
        // " weekly " trims and matches Weekly.
        var trimmed = (value ?? "").Trim();
        // Returns the allowed spelling rather than the input, so "QUARTERLY" comes back as
        // "Quarterly".
        return allowed.FirstOrDefault(s => string.Equals(s, trimmed, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// One file uploaded against an invoice. <see cref="StoredFileName"/> is what's on disk;
/// <see cref="OriginalFileName"/> is what the uploader named the file.
/// </summary>
public class InvoiceAttachment
{
    public string Id { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    /// <summary>The on-disk name.</summary>
    public string StoredFileName { get; set; } = "";
    /// <summary>
    /// Used when an upload gives no more specific content type.
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";
    public long SizeBytes { get; set; }
    public DateTime UploadedAtUtc { get; set; }
}

/// <summary>One billed line on an invoice.</summary>
public class InvoiceLine
{
    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to 1 so a line with only a rate totals the rate.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    /// <summary>
    /// LineTotal rounds half away from zero. For example, 3 × 0.335 = 1.005 becomes 1.01.
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>Quantity times rate, rounded to cents.</summary>
    public decimal LineTotal => Math.Round(Quantity * Rate, 2, MidpointRounding.AwayFromZero);
}
