namespace ZenviVia.Services;

/// <summary>One row of cash-flow-commitments.csv: a recurring transfer the household said it
/// would set up, and the if-then plan that goes with it.</summary>
public class CashFlowCommitmentPlan
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    public string Destination { get; set; } = "";
    public string Cadence { get; set; } = "Monthly";
    public DateTime? StartBy { get; set; }
    public string IfThenPlan { get; set; } = "";
    public string Status { get; set; } = "Active";
    public DateTime CreatedUtc { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>The amount as it is shown beside "/mo".</summary>
    public string AmountLabel => SavedMoney.Exact(Amount);
}

/// <summary>A ledger transaction that lines up with a commitment's amount and destination.</summary>
public class CashFlowCommitmentMatch
{
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Payee { get; set; } = "";
    public string Account { get; set; } = "";
    public string Category { get; set; } = "";
}

/// <summary>Where the active commitment stands: not recorded, recorded and waiting for an
/// import, or seen in the ledger (Match set). Tone is the card's tone ("good", "review", ...).</summary>
public class CashFlowCommitmentTracker
{
    public CashFlowCommitmentPlan? Plan { get; set; }
    public CashFlowCommitmentMatch? Match { get; set; }
    public string Tone { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";

    public bool HasPlan => Plan is not null;
    public bool IsVerified => Match is not null;
}
