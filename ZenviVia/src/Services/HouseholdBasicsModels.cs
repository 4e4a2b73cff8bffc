using ZenviVia.Core;
using ZenviVia.FinanceCore;

namespace ZenviVia.Services;

/// <summary>One thing the app knows (or asks) about the household: inferred from the data, or answered by the user.</summary>
public sealed class HouseholdBasicFact
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>Where the fact came from (the data it was inferred from, or the user).</summary>
    public string Source { get; set; } = "";
    /// <summary>confirmed, inferred, missing or stale.</summary>
    public string Confidence { get; set; } = "";
    /// <summary>active, ignored or ask_later.</summary>
    public string Status { get; set; } = HouseholdBasicsService.StatusActive;
    /// <summary>The room of the app the fact belongs to, and where to go to change it.</summary>
    public string Room { get; set; } = "";
    public string Href { get; set; } = "";
    public DateTime? AsOf { get; set; }
    public DateTime? SnoozeUntil { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }

    /// <summary>Nothing is known yet for this fact.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsMissing => string.Equals(Confidence, HouseholdBasicsService.ConfidenceMissing, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The answers the user saved (household-basics.json).</summary>
public sealed class HouseholdBasicsProfile
{
    public int SchemaVersion { get; set; } = 1;
    public List<HouseholdBasicFact> Facts { get; set; } = new();
    public DateTime? UpdatedAtUtc { get; set; }
}

/// <summary>What the household's data says, gathered once for inferring facts.</summary>
public sealed class HouseholdBasicsInputs
{
    public DateTime AsOf { get; set; }
    public IReadOnlyList<Account> Accounts { get; set; } = Array.Empty<Account>();
    public IReadOnlyList<Transaction> Transactions { get; set; } = Array.Empty<Transaction>();
    public IReadOnlyList<Subscription> Subscriptions { get; set; } = Array.Empty<Subscription>();
    public IReadOnlyList<Loan> Loans { get; set; } = Array.Empty<Loan>();
    public IReadOnlyList<FinancialSite> FinancialSites { get; set; } = Array.Empty<FinancialSite>();
    public RetirementInputs RetirementInputs { get; set; } = new();
}

/// <summary>The merged picture as of a day: the facts to show, and the ones the user hid.</summary>
public sealed class HouseholdBasicsSnapshot
{
    public DateTime AsOf { get; set; } = DateTime.Today;
    public IReadOnlyList<HouseholdBasicFact> Facts { get; set; } = Array.Empty<HouseholdBasicFact>();
    public IReadOnlyList<HouseholdBasicFact> HiddenFacts { get; set; } = Array.Empty<HouseholdBasicFact>();

    /// <summary>Facts the user confirmed.</summary>
    public int ConfirmedCount => Facts.Count(f => string.Equals(f.Confidence, HouseholdBasicsService.ConfidenceConfirmed, StringComparison.OrdinalIgnoreCase));

    /// <summary>Facts still to confirm: inferred, missing or stale.</summary>
    public int SuggestedCount => Facts.Count - ConfirmedCount;
    public bool HasSuggestions => SuggestedCount > 0;
}
