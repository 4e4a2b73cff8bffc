using Microsoft.AspNetCore.Http;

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

    /// <summary>SSTB "yes" saved from /BusinessTaxReady's return handoff form, then /SCorp's rendered form (the
    /// 300,000 / 120,000 example, Is Sstb ticked from that answer) posted with Is Sstb unticked: no SSTB phase-out,
    /// a QBI swing of 27,861 and a net benefit of 20,330.50.</summary>
    [Fact]
    public async Task AnSCorpEstimateWithIsSstbUntickedAfterATaxReadyYesHasNoPhaseOut()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var handoff = RenderedForm.Fields((await app.RunPage("/BusinessTaxReady", cookies: cookies)).Body, "handler=SaveReturnHandoff");
        handoff["ReturnHandoff.SstbStatus"] = "yes";
        Assert.Equal(302, (await app.RunPage("/BusinessTaxReady", "?handler=SaveReturnHandoff", cookies, new FormUrlEncodedContent(handoff))).Status);
        var estimate = RenderedForm.Fields((await app.RunPage("/SCorp", cookies: cookies)).Body, "name=\"IsSstb\"");
        Assert.True(estimate.Remove("IsSstb"));

        var (_, page, _) = await app.RunPage("/SCorp", QueryString.Create(estimate).ToString(), cookies);

        Assert.Contains("<dt>Qbi Swing</dt><dd>27861", page);
        Assert.Contains("<dt>Net Annual Benefit</dt><dd>20330.50</dd>", page);
    }
}
