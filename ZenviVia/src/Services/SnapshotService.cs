namespace ZenviVia.Services;

/// <summary>
/// A "gap" the import flagged but couldn't decide on its own:
/// a description that still doesn't match any known category string, so
/// it surfaces in the Plan→Gaps tab instead of silently miscategorized.
/// A flag the user can resolve (categorize similar + ignore forever, or
/// ask) is a <c>gap_flags</c> row.
/// </summary>
public class GapFlag
{
    public string NormalizedKey { get; set; } = "";
    public string DisplayPayee { get; set; } = "";
    public string Status { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Evaluated once per new instance, so a flag built without an explicit date takes the local
    /// date at the moment it was constructed.
    /// </summary>
    public DateTime FlaggedDate { get; set; } = DateTime.Today;
}

public class SnapshotRow
{
    public DateTime SnapshotDate { get; set; }
    /// <summary>"IUL - &lt;owner&gt;", "Brokerage Account",
    /// "Brokerage Account (2)", ...: stable, unique within a date.</summary>
    public string AccountKey { get; set; } = "";
    /// <summary>Owner-aware display label, e.g. "&lt;owner&gt; — Indexed Universal
    /// Life", "Brokerage Account".</summary>
    public string AccountName { get; set; } = "";
    public int AccountId { get; set; }   // which `accounts.id` this maps to
    public string Category { get; set; } = "";
    public decimal Balance { get; set; }
    public string Notes { get; set; } = "";  // "protected" for the IUL rows
}

// ---------------------------------------------------------------------------
// Business accounts block
// ---------------------------------------------------------------------------

public class BusinessSummary
{
    public decimal CashAssets { get; set; }
    public decimal Liabilities { get; set; }
    /// <summary>
    /// Kept as a stored value, so it only matches CashAssets − Liabilities if the code filling it
    /// in keeps the two in step.
    /// </summary>
    public decimal NetCashPosition { get; set; }      // CashAssets - Liabilities

    public decimal RecurringRevenue { get; set; }
    public decimal RecurringExpenses { get; set; }
    public decimal RecurringNet { get; set; }

    public decimal YtdRevenue { get; set; }
    public decimal YtdExpenses { get; set; }
    public decimal YtdNet { get; set; }
    public int YtdMonths { get; set; }

    /// <summary>
    /// Loosely typed rows with string values; any numbers stored here must be parsed again before
    /// they can be used in arithmetic.
    /// </summary>
    public List<Dictionary<string, string>> Accounts { get; set; } = new();
    public List<Dictionary<string, string>> Recurring { get; set; } = new();
    public List<Dictionary<string, string>> Monthly { get; set; } = new();
}
