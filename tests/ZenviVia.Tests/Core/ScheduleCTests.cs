/*
 * Checks Schedule C line arithmetic and how readiness is classified before books and answers
 * exist.
 */
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Core;

public class ScheduleCTests
{
    [Fact]
    public void NetProfitFollowsTheFormLines()
    {
        var sc = new ScheduleCReport
        {
            Year = 2026, GrossReceipts = 10_000m, Returns = 500m, CostOfGoodsSold = 1_500m, OtherIncome = 200m,
            Expenses = [new ScheduleCExpenseLine { Line = "24b", GrossAmount = 400m, DeductibleAmount = 200m }],
            HomeOfficeDeduction = 1_000m, StandardMileageDeduction = 700m,
        };
        // 10,000 - 500 - 1,500 + 200 = 8,200. Taking off only the 200 deductible of the 400
        // expense gives 8,000. Less the 1,000 home office deduction gives 7,000. The 700 standard
        // mileage is not subtracted and is reported as left out.
        Assert.Equal(8_200m, sc.GrossIncome);
        Assert.Equal(8_000m, sc.TentativeProfit);
        Assert.Equal(7_000m, sc.NetProfit);
        Assert.Equal(700m, sc.StandardMileageLeftOut);
    }

    [Fact]
    public void ReadinessIsNotStartedWithoutBooksAndNeedsWorkWhileAnswersAreMissing()
    {
        Assert.Equal(ScheduleCTaxReadinessStatus.NotStarted,
            ScheduleCTaxReadiness.Compose(new ScheduleCTaxReadinessFacts()).Status);
        var withBooks = new ScheduleCTaxReadinessFacts { ScheduleC = new ScheduleCReport { Year = 2026, SourceAccounts = ["Business checking"] } };
        // Naming a source account is enough to move past NotStarted, but answers are still
        // missing.
        Assert.Equal(ScheduleCTaxReadinessStatus.NeedsWork, ScheduleCTaxReadiness.Compose(withBooks).Status);
    }
}
