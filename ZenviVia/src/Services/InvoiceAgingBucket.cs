
namespace ZenviVia.Services;

/// <summary>
/// One aging bucket on the receivables report. <see cref="Key"/> is the stable identifier the UI
/// filters on; <see cref="Label"/> is what's printed.
/// </summary>
public sealed class InvoiceAgingBucket
{
    /// <summary>
    /// Keys match what KeyFor returns. "estimate" and "paid" have no bucket here.
    /// </summary>
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Hint { get; init; } = "";
    public int Count { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// Builds a fresh list on every call, because Count and Total are mutable and would otherwise
    /// accumulate across reports.
    /// </summary>
    public static List<InvoiceAgingBucket> CreateStandardBuckets() => new()
    {
        new InvoiceAgingBucket { Key = "current", Label = "Current", Hint = "not due yet, or no due date" },
        new InvoiceAgingBucket { Key = "1-30",    Label = "1-30",    Hint = "days past due" },
        new InvoiceAgingBucket { Key = "31-60",   Label = "31-60",   Hint = "days past due" },
        new InvoiceAgingBucket { Key = "61-90",   Label = "61-90",   Hint = "days past due" },
        new InvoiceAgingBucket { Key = "90+",     Label = "90+",     Hint = "days past due" }
    };

    /// <summary>
    /// Which bucket an invoice lands in, as of <paramref name="asOf"/>. Estimates and paid invoices
    /// get their own keys; only open invoices ("Sent" or "Partial") with a due date age, and
    /// anything else reads as current.
    /// </summary>
    public static string KeyFor(Invoice invoice, DateTime asOf)
    {
        if (invoice.IsEstimate) return "estimate";
        // An exact, case-sensitive match; "paid" would not count.
        if (invoice.Status == "Paid") return "paid";
        // Drafts and any other status read as current even when their due date has passed.
        if (invoice.Status is not ("Sent" or "Partial") || !invoice.DueDate.HasValue)
            return "current";

        // Comparing dates only ignores the time of day. Due today gives 0 and reads as current; 30
        // days late is "1-30"; 31 days late is "31-60".
        var daysPastDue = (asOf.Date - invoice.DueDate.Value.Date).Days;
        if (daysPastDue <= 0) return "current";
        if (daysPastDue <= 30) return "1-30";
        if (daysPastDue <= 60) return "31-60";
        if (daysPastDue <= 90) return "61-90";
        return "90+";
    }

    /// <summary>Whole days <paramref name="invoice"/> is past its due date as of <paramref name="asOf"/>; 0 if it isn't.</summary>
    public static int DaysPastDue(Invoice invoice, DateTime asOf)
        => invoice.IsInvoice && invoice.Status is "Sent" or "Partial" && invoice.DueDate.HasValue
            ? Math.Max(0, (asOf.Date - invoice.DueDate.Value.Date).Days)
            : 0;
}
