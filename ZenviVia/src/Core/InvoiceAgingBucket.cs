namespace ZenviVia.Core;

/// <summary>One aging bucket:
/// key/label/hint plus the count and outstanding total in it.</summary>
public sealed class InvoiceAgingBucket
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Hint { get; init; } = "";
    public int Count { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// Returns a fresh list on every call, because Count and Total are mutable and would otherwise
    /// be shared between reports.
    /// </summary>
    public static List<InvoiceAgingBucket> CreateStandardBuckets() =>
    [
        new InvoiceAgingBucket { Key = "current", Label = "Current", Hint = "not due yet, or no due date" },
        new InvoiceAgingBucket { Key = "1-30", Label = "1-30", Hint = "days past due" },
        new InvoiceAgingBucket { Key = "31-60", Label = "31-60", Hint = "days past due" },
        new InvoiceAgingBucket { Key = "61-90", Label = "61-90", Hint = "days past due" },
        new InvoiceAgingBucket { Key = "90+", Label = "90+", Hint = "days past due" },
    ];

    /// <summary>The aging bucket for one
    /// document: its key for <see cref="CreateStandardBuckets"/>' buckets, or
    /// "estimate"/"paid" for documents that
    /// carry no aging bucket of their own.</summary>
    public static string KeyFor(Invoice invoice, DateTime asOf)
    {
        if (invoice.IsEstimate) return "estimate";
        if (invoice.Status == "Paid") return "paid";
        // Only Sent or Partial documents with a due date can age; any other status, or a missing
        // due date, counts as current.
        if (invoice.Status != "Sent" && invoice.Status != "Partial"
            || invoice.DueDate is null) return "current";
        // Whole calendar days between dates, so the time of day is ignored; due yesterday gives 1,
        // due today gives 0.
        var daysOverdue = (asOf.Date - invoice.DueDate.Value.Date).Days;
        // Bounds are inclusive at the top: 30 days is "1-30", 31 is "31-60", 91 and up is "90+".
        return daysOverdue <= 0 ? "current"
            : daysOverdue <= 30 ? "1-30"
            : daysOverdue <= 60 ? "31-60"
            : daysOverdue <= 90 ? "61-90" : "90+";
    }

    /// <summary>Days past due for one document (0
    /// when there's no due date or it isn't due yet).</summary>
    public static int DaysPastDue(Invoice invoice, DateTime asOf) =>
        invoice is { IsInvoice: true, Status: "Sent" or "Partial", DueDate: not null }
            ? Math.Max(0, (asOf.Date - invoice.DueDate.Value.Date).Days)
            : 0;
}
