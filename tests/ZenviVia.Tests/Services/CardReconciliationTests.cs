/*
 * Checks that one map row and one tracker row with the same name, last digits, balance and flag
 * reconcile into a single component in cell A. That component advises a matched comparison, then
 * an update.
 */
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class CardReconciliationTests
{
    [Fact]
    public void OneMapAndOneTrackerForTheSameCardMatch()
    {
        var result = CardReconciliation.Build(
            [new CardMapRowInput("Sapphire Visa", "4321", 812.40m, true)],
            [new CardTrackerRowInput("Sapphire Visa", "4321", 812.40m, true)]);
        var component = Assert.Single(result.Components);
        Assert.Equal(CardReconciliationCell.A, component.Cell);
        Assert.Equal([CardAdviceToken.MatchedComparison, CardAdviceToken.UpdateImperative], component.Tokens);
    }
}
