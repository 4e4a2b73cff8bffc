namespace ZenviVia.Services;

/// <summary>A savings or debt-payoff goal, one row of goals.csv.</summary>
public class Goal
{
    public int GoalId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>"Savings" or "DebtPayoff".</summary>
    public string Type { get; set; } = "Savings";
    public List<int> LinkedAccountIds { get; set; } = new();
    public decimal TargetAmount { get; set; }
    public DateTime? TargetDate { get; set; }
    public decimal StartingBalance { get; set; }
    public decimal StartingOffset { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool Archived { get; set; }
}

/// <summary>How far a goal has come and how fast, as DataService.ComputeGoalProgresses measures it.</summary>
public class GoalProgress
{
    public Goal Goal { get; set; } = new();
    public List<string> LinkedAccountNames { get; set; } = new();
    /// <summary>False when the linked balances can't measure the goal; UnmeasurableReason says why.</summary>
    public bool IsMeasurable { get; set; } = true;
    public string UnmeasurableReason { get; set; } = "";
    /// <summary>The day the measured balances rest on.</summary>
    public DateTime? ProgressAsOf { get; set; }
    public decimal CurrentAmount { get; set; }
    public decimal Remaining { get; set; }
    public decimal PercentComplete { get; set; }
    public bool IsComplete { get; set; }
    public decimal MonthlyPace { get; set; }
    public decimal MonthlyRequired { get; set; }
    public int? MonthsToTarget { get; set; }
    public bool IsPastDue { get; set; }
    public bool IsOnTrack { get; set; }
    public DateTime? ProjectedCompletionDate { get; set; }
    public bool PaceReadsTransactions { get; set; }
    public string BalancePaceNote { get; set; } = "";
    public bool HasTargetAmount => Goal.TargetAmount > 0;
    /// <summary>True when pace is judged against a target: the same conditions under which IsOnTrack is set.</summary>
    public bool CanBePaced => IsMeasurable && HasTargetAmount && Goal.TargetDate.HasValue && !IsComplete;
}

/// <summary>A "do this after the next import" reminder, one row of follow-through-rules.csv.</summary>
public class FollowThroughRule
{
    public int RuleId { get; set; }
    public string Trigger { get; set; } = "";
    public DateTime? AnchorDate { get; set; }
    public string Action { get; set; } = "";
    public string Status { get; set; } = "Active";
    public bool IsActive => string.Equals(Status, "Active", StringComparison.OrdinalIgnoreCase);
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>Rank in the order of DataService.FollowThroughStatuses: Active first.</summary>
    public int StatusSort => Status switch { "Active" => 0, "Completed" => 1, "Dismissed" => 2, _ => 3 };
}
