/*
 * Gives the match planner identity evidence for an incoming account plus candidate accounts, then
 * checks its decision code. Identical evidence with shared transactions gets a recommendation. A
 * closed binding is never eligible, even with consistent balance continuity.
 */
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class AccountSourceMatchPlannerTests
{
    /// <summary>
    /// Every call returns the same identity fields, so incoming and candidate evidence differ only
    /// in the transaction rows passed in.
    /// </summary>
    static AccountSourceIdentityEvidence Evidence(params (string Date, long Cents, string Text)[] rows) => new()
    {
        SourceKind = "ofx", ProviderKey = "BANK1", ProviderAccountKey = new string('a', 64), InstitutionKey = new string('b', 64),
        Mask = "1234", OfficialName = "Everyday Checking", AccountType = "checking", SourceIdentityVersion = "v1",
        ObservedTransactions = rows.Select(r => new AccountSourceObservedTransaction
            { Date = DateTime.Parse(r.Date), AmountMinorUnits = r.Cents, NormalizedDescription = r.Text }).ToList(),
    };

    [Fact]
    public void SameAccountWithOverlappingRowsIsRecommended()
    {
        (string, long, string)[] rows = [("2026-01-05", -450, "COFFEE"), ("2026-01-06", 120000, "PAYROLL")];
        // Both sides carry the same two rows, so the candidate's unique overlap count is 2; the
        // lower-case currency code still ends in a recommendation.
        var request = new AccountSourceMatchRequest
        {
            CurrencyCode = "usd", NormalizationVersion = "n1", Incoming = Evidence(rows),
            Candidates = [new() { AccountId = 7, BindingId = new string('c', 32), Status = "active", BalanceContinuity = "unknown", Evidence = Evidence(rows) }],
        };
        var plan = AccountSourceMatchPlanner.Build(request);
        Assert.Equal("recommended", plan.DecisionCode);
        Assert.Equal(7, plan.RecommendedAccountId);
        Assert.Equal(2, plan.Candidates.Single().UniqueOverlapCount);
    }

    [Fact]
    public void ClosedBindingIsNeverRecommended()
    {
        // The closed status rules the candidate out, even with matching identity and a consistent
        // balance continuity.
        var request = new AccountSourceMatchRequest
        {
            CurrencyCode = "USD", NormalizationVersion = "n1", Incoming = Evidence(),
            Candidates = [new() { AccountId = 7, BindingId = new string('c', 32), Status = "closed", BalanceContinuity = "consistent", Evidence = Evidence() }],
        };
        Assert.Equal("no-eligible-candidate", AccountSourceMatchPlanner.Build(request).DecisionCode);
    }
}
