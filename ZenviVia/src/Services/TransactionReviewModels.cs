namespace ZenviVia.Services;

/// <summary>How trustworthy the transaction history is and what to clean up next (DataService.GetTransactionReviewReport).</summary>
public class TransactionReviewReport
{
    public DateTime AsOf { get; set; }
    public TransactionPulse Pulse { get; set; } = new();
    public int TotalTransactions { get; set; }
    public DateTime? OldestTransaction { get; set; }
    public DateTime? NewestTransaction { get; set; }
    public int TransactionsNeedingReview { get; set; }
    public int UncategorizedTransactions { get; set; }
    public decimal UncategorizedDollars { get; set; }
    public int ExcludedTransactions { get; set; }
    public int RuleBackedTransactions { get; set; }
    public int ImportSourcedTransactions { get; set; }
    public int UnsourcedTransactions { get; set; }
    public List<CategorySourceSlice> SourceMix { get; set; } = new();
    public List<ReviewPayeeRollup> UncategorizedPayees { get; set; } = new();
    public List<ReviewPayeeRollup> TransferCandidates { get; set; } = new();
    public List<ReviewPayeeRollup> CategoryDriftPayees { get; set; } = new();
    public List<CategoryVariationRollup> CategoryVariations { get; set; } = new();
    public List<ReviewPayeeRollup> ImportSpotChecks { get; set; } = new();
    public List<ReviewCategorySpend> TopSpendingCategories { get; set; } = new();
    public List<ReviewPayeeRollup> TopMerchants { get; set; } = new();
    public RecurringReviewSummary Recurring { get; set; } = new();
    public int QualityScore { get; set; }
    public string QualityLabel { get; set; } = "";
    public string NextStepTitle { get; set; } = "";
    public string NextStepBody { get; set; } = "";
    public string NextStepHref { get; set; } = "";
    public List<TransactionAreaConfidence> AreaConfidences { get; set; } = new();
}

/// <summary>How many transactions got their category from one source (rule, manual, import ...).</summary>
public class CategorySourceSlice
{
    public string Source { get; set; } = "";
    public int Count { get; set; }
    public decimal Dollars { get; set; }
}

/// <summary>The transactions of one payee that share a review finding.</summary>
public class ReviewPayeeRollup
{
    public string PayeeKey { get; set; } = "";
    public string DisplayPayee { get; set; } = "";
    public string CategoryKey { get; set; } = "";
    public int Count { get; set; }
    public decimal AbsTotal { get; set; }
    public DateTime LatestDate { get; set; }
    public string CurrentCategory { get; set; } = "";
    public List<string> Accounts { get; set; } = new();
    public string SuggestedAction { get; set; } = "";
    public string ActionHref { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>Rows of one payee, account and description that carry more than one category.</summary>
public class CategoryVariationRollup
{
    public string PayeeKey { get; set; } = "";
    public string AccountKey { get; set; } = "";
    public string Account { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
    public string DisplayPayee { get; set; } = "";
    public string Description { get; set; } = "";
    public int Count { get; set; }
    public decimal AbsTotal { get; set; }
    public DateTime LatestDate { get; set; }
    public string CurrentCategory { get; set; } = "";
    public List<string> Categories { get; set; } = new();
    public string ActionHref { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class ReviewCategorySpend
{
    public string Category { get; set; } = "";
    public decimal AbsTotal { get; set; }
    public int Count { get; set; }
    public int DistinctMerchants { get; set; }
    public DateTime LatestDate { get; set; }
}

public class RecurringReviewSummary
{
    public int TotalCount { get; set; }
    public decimal MonthlyTotal { get; set; }
    public decimal AnnualTotal { get; set; }
    public int ActiveCount { get; set; }
    public int StaleCount { get; set; }
    public int ChangedAmountCount { get; set; }
    /// <summary>The largest series by median monthly amount, at most eight.</summary>
    public List<RecurringReviewItem> TopSeries { get; set; } = new();
}

public class RecurringReviewItem
{
    public string DisplayPayee { get; set; } = "";
    public string Category { get; set; } = "";
    public string Account { get; set; } = "";
    public decimal MedianMonthly { get; set; }
    public decimal LatestAmount { get; set; }
    public DateTime LastDate { get; set; }
    public int MonthsSeen { get; set; }
    public string Status { get; set; } = "";
    public bool AmountChanged { get; set; }
    public string ActionHref { get; set; } = "";
}

/// <summary>One area of the money picture (spending, recurring ...) and how far the history can be trusted for it.</summary>
public class TransactionAreaConfidence
{
    public string Area { get; set; } = "";
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Href { get; set; } = "";
}

/// <summary>The outcome of a one-click cleanup from the review page.</summary>
public class TransactionReviewResolutionResult
{
    public string DisplayPayee { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public int UpdatedRows { get; set; }
    public decimal AbsTotal { get; set; }
    public string MutationId { get; set; } = "";
    public string Warning { get; set; } = "";
    public string FailureMessage { get; set; } = "";
    public bool Success => string.IsNullOrEmpty(FailureMessage);

    public static TransactionReviewResolutionResult Failed(string message) => new() { FailureMessage = message };
}

/// <summary>The transaction editor's form: a new manual row or an edit of one ledger row.</summary>
public class TransactionWorkbenchInput
{
    public int TransactionId { get; set; }
    public int AccountId { get; set; }
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Payee { get; set; } = "";
    public string Description { get; set; } = "";
    public int? CategoryId { get; set; }
    public string Subcategory { get; set; } = "";
    public string Tags { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>"", "keep", "include" or "exclude": the row's report exclusion.</summary>
    public string ExclusionChoice { get; set; } = "";
    public bool ExcludedFromBudget { get; set; }
}

/// <summary>The bulk editor's form: what to apply to every selected ledger row. Each choice is "keep", "set"/"clear"
/// (category, tags) or "include"/"exclude" (report exclusion).</summary>
public class TransactionBulkWorkbenchInput
{
    public int? AccountId { get; set; }
    public string CategoryChoice { get; set; } = "keep";
    public int? CategoryId { get; set; }
    public string TagsChoice { get; set; } = "keep";
    public string Tags { get; set; } = "";
    public string ExclusionChoice { get; set; } = "keep";

    public bool HasChanges => AccountId.HasValue || CategoryChoice is "set" or "clear" || TagsChoice is "set" or "clear" || ExclusionChoice is "include" or "exclude";
}
