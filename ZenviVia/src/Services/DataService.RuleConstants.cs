namespace ZenviVia.Services;

public partial class DataService
{
    // payee-rules.csv: the learned columns first, then the user-rule columns WritePayeeRules adds.
    private const string PayeeRulesCsvHeader =
        "PayeePattern,CategoryId,UsageCount,LastSeen,CreatedAt,RuleId,Kind,Operator,AccountId," +
        "MinAmountDollars,MaxAmountDollars,Direction,Priority,Enabled,MatchText,DisplayName";
    // A user rule's key column is this prefix plus its RuleId, so it can never collide with a
    // learned payee key.
    private const string UserRuleLegacyKeyPrefix = "user-rule:";
    // Audit action of a rule applied to existing rows; the rule id follows after a colon.
    private const string CategoryRuleApplyAction = "rule-apply";
    // Applying a rule to more rows than this needs an explicit confirmation.
    internal const int CategoryRuleLargeApplyThreshold = 250;
}
