/*
 * Validates a batch of reviewed connected-account source bindings, then saves it under the data
 * write lock. The single-binding method wraps its arguments as a one-element batch, so both paths
 * share the same checks. Every check throws, and all of them run before the lock is taken.
 * SaveReviewedConnectedBatchCore is therefore reached only by a batch that passes them all.
 */
namespace ZenviVia.Services;

public partial class DataService
{
    public void SaveReviewedConnectedAccountSourceBinding(
        AccountSourceBindingInfo binding, AccountSourceMatchRequest matchRequest, string observationKind,
        string replacedBindingId, bool explicitlyConfirmed) =>
        SaveReviewedConnectedAccountSourceBindings(
            [new ReviewedConnectedAccountSourceBinding(binding, matchRequest, replacedBindingId, explicitlyConfirmed)],
            observationKind);

    /// <summary>
    /// Validate a reviewed batch from one connected authorization, then save it under the data
    /// write lock.
    /// </summary>
    public void SaveReviewedConnectedAccountSourceBindings(
        IReadOnlyList<ReviewedConnectedAccountSourceBinding> reviews, string observationKind)
    {
        ArgumentNullException.ThrowIfNull(reviews);
        if (reviews.Count is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(reviews),
                "A Connected authorization must contain between 1 and 100 reviewed accounts.");
        }
        if (!ConnectedSourceObservationKinds.All.Contains(observationKind))
        {
            throw new ArgumentException("The Connected source observation kind is not recognized.",
                nameof(observationKind));
        }

        // Each review is first turned into a planned binding. The uniqueness checks below compare
        // those planned values, not the raw input.
        var prepared = reviews.Select(PrepareConnectedReview).ToArray();
        // Comparing the distinct count with the batch size detects any repeat. For three reviews
        // with binding ids a, b, a, the distinct count is 2, not 3, so the batch is rejected.
        int bindingIds = prepared.Select(p => p.Planned.BindingId).Distinct(StringComparer.Ordinal).Count();
        if (bindingIds != prepared.Length)
        {
            throw new InvalidOperationException(
                "A Connected authorization cannot reuse a binding id within its reviewed batch.");
        }
        // Each canonical account may appear only once per batch.
        int accountIds = prepared.Select(p => p.Planned.AccountId).Distinct().Count();
        if (accountIds != prepared.Length)
        {
            throw new InvalidOperationException(
                "A Connected authorization cannot bind more than one source account to the same canonical account.");
        }
        int sourceKeys = prepared.Select(p => p.Planned.SourceAccountKey).Distinct(StringComparer.Ordinal).Count();
        if (sourceKeys != prepared.Length)
        {
            throw new InvalidOperationException(
                "A Connected authorization cannot repeat a provider account identity within its reviewed batch.");
        }
        // Every planned binding must produce the same authorization key, so one batch cannot span
        // two providers, institutions or connections.
        var authorizations = prepared.Select(p => ConnectedAuthorizationKey(p.Planned))
            .Distinct(StringComparer.Ordinal).ToArray();
        if (authorizations.Length != 1)
        {
            throw new InvalidOperationException(
                "A Connected authorization batch must name one provider, institution, and connection.");
        }

        // Only the save runs inside the lock; the preparation and checks above run outside it.
        WithDataWriteLock(() => SaveReviewedConnectedBatchCore(prepared, observationKind));
    }
}
