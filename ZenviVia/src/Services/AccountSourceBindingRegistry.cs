/*
 * Holds the immutable data shapes for account source bindings and the registry's own error type. A
 * stored binding turns into a match candidate by copying its identity fields into an evidence
 * object and adding the caller's balance continuity and observed transactions. Mutation results
 * and row provenance records only carry values and have no behavior.
 */
namespace ZenviVia.Services;

public sealed record AccountSourceBindingInfo(
    string BindingId,
    int AccountId,
    string SourceKind,
    string ProviderKey,
    string InstitutionKey,
    string ConnectionKey,
    string SourceAccountKey,
    string Mask,
    string OfficialName,
    string AccountType,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    DateTime? LastSuccessUtc,
    string Status,
    string SourceIdentityVersion,
    string NormalizationVersion)
{
    /// <summary>
    /// SourceAccountKey is copied into ProviderAccountKey. The observed transactions are copied
    /// into a new list with ToList, and null gives an empty collection, so
    /// Evidence.ObservedTransactions is never null. balanceContinuity comes only from the caller,
    /// because the binding itself does not store it.
    /// </summary>
    public AccountSourceMatchCandidate ToMatchCandidate(
        string balanceContinuity,
        IEnumerable<AccountSourceObservedTransaction>? observedTransactions = null)
        => new()
        {
            AccountId = AccountId,
            BindingId = BindingId,
            Status = Status,
            BalanceContinuity = balanceContinuity,
            Evidence = new AccountSourceIdentityEvidence
            {
                SourceKind = SourceKind,
                ProviderKey = ProviderKey,
                ConnectionKey = ConnectionKey,
                ProviderAccountKey = SourceAccountKey,
                InstitutionKey = InstitutionKey,
                Mask = Mask,
                OfficialName = OfficialName,
                AccountType = AccountType,
                SourceIdentityVersion = SourceIdentityVersion,
                ObservedTransactions = observedTransactions?.ToList() ?? []
            }
        };
}

public sealed record AccountSourceMutationResult(
    string Operation,
    string PlanHash,
    int FromAccountId,
    int TargetAccountId,
    string BindingId,
    IReadOnlyList<int> TransactionIds,
    IReadOnlyList<int> BalanceIds,
    int MovedTransactionCount,
    int MovedBalanceCount,
    string State);

public sealed record AccountSourceRowProvenanceInfo(
    int TransactionId,
    string SourceRowIdentity,
    string BindingId,
    string ReviewedFingerprint);

/// <summary>
/// Deriving from IOException means any handler that catches IOException also catches registry
/// failures.
/// </summary>
public sealed class AccountSourceBindingRegistryException : IOException
{
    public AccountSourceBindingRegistryException(string message)
        : base(message)
    {
    }

    public AccountSourceBindingRegistryException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
