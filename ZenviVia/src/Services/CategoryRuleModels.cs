namespace ZenviVia.Services;

/// <summary>
/// One row of payee-rules.csv. A learned rule maps a normalized payee key to a category; a user
/// rule (Kind "user") matches its text against the payee or description with an operator and
/// optional account, amount and direction conditions, and runs in Priority order.
/// </summary>
public class PayeeRule
{
    public string RuleId { get; set; } = "";
    public string Kind { get; set; } = "learned";
    public string PayeePattern { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Operator { get; set; } = "";
    public int? AccountId { get; set; }
    public decimal? MinAmountDollars { get; set; }
    public decimal? MaxAmountDollars { get; set; }
    /// <summary>"in", "out", or "" for either.</summary>
    public string Direction { get; set; } = "";
    public int CategoryId { get; set; }
    public int Priority { get; set; }
    public bool Enabled { get; set; } = true;
    public int UsageCount { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime CreatedAt { get; set; }

    public bool IsUserRule => string.Equals(Kind, "user", StringComparison.Ordinal);
}

/// <summary>The Settings form for one user rule, as posted.</summary>
public class CategoryRuleInput
{
    public string? RuleId { get; set; }
    public string? Text { get; set; }
    public string? Operator { get; set; } = "contains";
    public int? AccountId { get; set; }
    public string? MinAmount { get; set; }
    public string? MaxAmount { get; set; }
    public string? Direction { get; set; } = "";
    public int CategoryId { get; set; }
    public string? RenameTo { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>How a user rule's text is compared with the payee or description.</summary>
public static class CategoryRuleOperators
{
    public const string Contains = "contains";
    public const string Exactly = "exact";
    public const string StartsWith = "starts-with";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Contains, Exactly, StartsWith };

    public static string Label(string op) => op switch
    {
        Exactly => "is exactly",
        StartsWith => "starts with",
        _ => "contains",
    };
}

/// <summary>Which way the money must move for a rule to match; "" matches both.</summary>
public static class CategoryRuleDirections
{
    public const string In = "in";
    public const string Out = "out";

    public static string Label(string direction) => direction switch
    {
        In => "money in",
        Out => "money out",
        _ => "either",
    };
}

/// <summary>Why one existing row would or would not change when a rule is applied.</summary>
public enum CategoryRuleRowOutcome
{
    WillChange,
    AlreadyInCategory,
    KeptManual,
    KeptUnknownOrigin,
    KeptSplit,
    KeptEarlierRule,
}

/// <summary>One past apply of a rule to existing rows, read back from the transaction audit.</summary>
public class CategoryRuleApplySummary
{
    public string MutationId { get; set; } = "";
    public string RuleId { get; set; } = "";
    public DateTime ChangedAtUtc { get; set; }
    public int ChangedCount { get; set; }
    public bool Undone { get; set; }
}

public class CategoryAddResult
{
    public int CategoryId { get; set; }
    public string Name { get; set; } = "";
    public bool AlreadyExisted { get; set; }
}
