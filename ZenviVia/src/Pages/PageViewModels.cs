using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Pages;

/// <summary>One client row on the Invoices page: the client and what its documents add up to.</summary>
public sealed class InvoiceClientSummary
{
    public InvoiceClient Client { get; set; } = new();
    public int InvoiceCount { get; set; }
    public int EstimateCount { get; set; }
    public decimal OpenBalance { get; set; }
    public DateTime? LastActivity { get; set; }
}

/// <summary>What building an import's rows noted on the side: rows left out by label, and the
/// transfers added on one side only (transfer group id, counterpart account name).</summary>
public sealed class ImportRowNotes
{
    public Dictionary<string, int> LeftOut { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<(string, string)> OneSidedTransfers { get; } = new();
}

/// <summary>Found counts per id (the first count null when unknown), summed by AddFoundCounts.</summary>
internal struct FoundCountTally
{
    public Dictionary<string, (int?, int)> found;

    public FoundCountTally() => found = new(StringComparer.Ordinal);
}

/// <summary>The recurring business item form (and the quick start's two rows).</summary>
public sealed class BusinessRecurringEdit
{
    public string Item { get; set; } = "";
    public string Type { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
    public string Frequency { get; set; } = "Monthly";
    public string Status { get; set; } = "Active";
    public string? Notes { get; set; }
    public string? CustomerVendor { get; set; }
    public string? AccountSource { get; set; }
}

/// <summary>The business mileage log form.</summary>
public sealed class BusinessMileageEdit
{
    public DateTime Date { get; set; } = DateTime.Today;
    public string? StartLocation { get; set; }
    public string? EndLocation { get; set; }
    public string? Purpose { get; set; }
    public decimal Miles { get; set; }
    public string? Notes { get; set; }
}

/// <summary>The 1099 contractor payment form.</summary>
public sealed class Business1099Edit
{
    public DateTime Date { get; set; } = DateTime.Today;
    public string Vendor { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Purpose { get; set; }
    public string? Notes { get; set; }
}
