namespace ZenviVia.Services;

/// <summary>
/// The contract versions the account-source and statement records carry and hash in first, so a
/// token or intent written under one contract never validates under another.
/// </summary>
public partial class DataService
{
    private const string AccountSourceTransactionEventContractVersion = "account-source-transaction-event-v1";
    private const string AccountStatementReconciliationContractVersion = "account-statement-reconciliation-v1";
    private const string AccountSourceMutationIntentContractVersion = "account-source-mutation-intent-v1";
    private const string AccountSourceMutationPlanContractVersion = "account-source-mutation-plan-v1";
}
