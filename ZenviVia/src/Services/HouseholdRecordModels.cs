using System.ComponentModel.DataAnnotations;

namespace ZenviVia.Services;

/// <summary>An insurance policy the household tracks, one row of the insurance inventory file.</summary>
public class InsurancePolicy
{
    public int PolicyId { get; set; }
    public string PolicyType { get; set; } = "";
    // Blank optional form fields stay "" when bound, so the policy save does not refuse them as missing.
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Provider { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string PolicyName { get; set; } = "";
    public DateTime? RenewalDate { get; set; }
    public decimal PremiumAmount { get; set; }
    /// <summary>Monthly, Quarterly, Semiannual or Annual.</summary>
    public string PremiumCadence { get; set; } = "Annual";
    public decimal Deductible { get; set; }
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string CoverageSummary { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string AgentOrContact { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string DocumentLocation { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Notes { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>The premium over a year at its cadence.</summary>
    public decimal AnnualPremium => PremiumAmount * PremiumCadence switch
    {
        "Monthly" => 12m,
        "Quarterly" => 4m,
        "Semiannual" => 2m,
        _ => 1m
    };

    /// <summary>Still needs a contact, a renewal date or a document location.</summary>
    public bool MissingEssentials =>
        string.IsNullOrWhiteSpace(AgentOrContact) || RenewalDate is null || string.IsNullOrWhiteSpace(DocumentLocation);
}

public class InsuranceInventoryReport
{
    public DateTime AsOf { get; set; }
    public List<InsurancePolicy> Policies { get; set; } = new();
    public InsurancePolicy? NextRenewal { get; set; }
    public int RenewalSoonCount { get; set; }
    public int MissingEssentialsCount { get; set; }
    public decimal AnnualPremiumEstimate { get; set; }
}

/// <summary>A tax document for one tax year (a W-2, a 1099 ...), where it is and whether it came.</summary>
public class TaxDocumentRecord
{
    public int DocumentId { get; set; }
    public int TaxYear { get; set; }
    public string Category { get; set; } = "";
    // A blank name stays "" too, so the save's own "Name the document." is the message shown, not the framework's.
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    // Blank optional form fields stay "" when bound, so the document save does not refuse them as missing.
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Source { get; set; } = "";
    public DateTime? ReceivedDate { get; set; }
    /// <summary>The received date as the form typed it, parsed into ReceivedDate by the page.</summary>
    public string ReceivedDateText { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string DocumentLocation { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Notes { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>One expected document category of the tax year and how far its records have come.</summary>
public class TaxDocumentChecklistItem
{
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Href { get; set; } = "";
    /// <summary>Filed, Received, Not expected, Tracking or Needed.</summary>
    public string Status { get; set; } = "";
    public int MatchingRecordCount { get; set; }
}

public class TaxDocumentOrganizerReport
{
    public DateTime AsOf { get; set; }
    public int TaxYear { get; set; }
    public List<TaxDocumentRecord> Records { get; set; } = new();
    public List<TaxDocumentChecklistItem> Checklist { get; set; } = new();

    public int ChecklistCount => Checklist.Count;
    // Manual records marked received or filed.
    public int ReceivedCount => Records.Count(r => r.Status is "Received" or "Filed");
    // Checklist areas still needed or only partially tracked.
    public int MissingCount => Checklist.Count(i => i.Status is "Needed" or "Tracking");
}

/// <summary>One item of the household handoff: what a trusted helper needs to find and who to ask.</summary>
public class HouseholdHandoffItem
{
    public int ItemId { get; set; }
    public string Section { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "";
    // Blank optional form fields stay "" when bound, so the checklist save does not refuse them as missing.
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string LocationHint { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string ContactName { get; set; } = "";
    [DisplayFormat(ConvertEmptyStringToNull = false)] public string Notes { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
