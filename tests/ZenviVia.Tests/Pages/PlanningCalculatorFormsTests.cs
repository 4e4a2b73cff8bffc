namespace ZenviVia.Tests.Pages;

/// <summary>The planning and tax calculators opened as a user opens them, behind the gate.</summary>
public class PlanningCalculatorFormsTests
{
    /// <summary>/Solo401k opened with no query runs the default sole proprietor on the $150,000 example:
    /// Schedule SE on 138,525 is 21,194.33, its half 10,597.17, so plan compensation is 139,402.83; 20% of
    /// it (27,880.57) on the 2026 deferral limit of 24,500 is a 52,380.57 ceiling.</summary>
    [Fact]
    public async Task Solo401kOpenedWithNoQueryShowsTheSoleProprietorsCeiling()
    {
        using var app = new AppFactory();
        var (status, page, _) = await app.RunPage("/Solo401k");
        Assert.Equal(200, status);
        Assert.Contains("<dt>Solo 401k Total</dt><dd>52380.57</dd>", page);
    }
}
