using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Equity grants and household members saved from their forms as /Equity and /Partners render them.</summary>
public class EquityAndPartnersTests
{
    /// <summary>Behind the gate, an option grant is edited from its own filled form on /Equity with only
    /// its share count typed: it keeps its type, date and strike.</summary>
    [Fact]
    public async Task AGrantEditedFromItsFilledFormKeepsItsTypeDateAndStrike()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var grant = new EquityGrant { Ticker = "ACME", GrantType = EquityGrantType.Iso, GrantDate = new DateTime(2023, 3, 15), TotalShares = 1_000m, StrikePrice = 12.5m };
        data.SaveEquityGrant(grant);
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Equity", "", cookies);
        var form = RenderedForm.Fields(page, $"name=\"Edit.GrantId\" value=\"{grant.GrantId}\"");
        form["Edit.TotalShares"] = "1200";
        await app.RunPage("/Equity", "?handler=SaveGrant", cookies, new FormUrlEncodedContent(form));

        var saved = Assert.Single(data.LoadEquityGrants());
        Assert.Equal((grant.GrantId, EquityGrantType.Iso, new DateTime(2023, 3, 15), 1_200m, (decimal?)12.5m),
            (saved.GrantId, saved.GrantType, saved.GrantDate, saved.TotalShares, saved.StrikePrice));
    }

    /// <summary>Behind the gate, an RSU added from /Equity's rendered form with "Generate Schedule" unticked
    /// is saved with no vests.</summary>
    [Fact]
    public async Task AGrantAddedWithTheScheduleBoxUntickedHasNoVests()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Equity", "", cookies);
        var form = RenderedForm.Pairs(page, "name=\"Edit.GenerateSchedule\"");
        // Unticked, the box itself posts nothing.
        form.RemoveAll(f => f.Key == "Edit.GenerateSchedule" && f.Value == "true");
        var typed = new Dictionary<string, string> { ["Edit.Ticker"] = "ACME", ["Edit.GrantType"] = "Rsu", ["Edit.TotalShares"] = "1200" };
        form = form.Select(f => typed.TryGetValue(f.Key, out var value) ? new KeyValuePair<string, string>(f.Key, value) : f).ToList();
        await app.RunPage("/Equity", "?handler=SaveGrant", cookies, new FormUrlEncodedContent(form));

        var grant = Assert.Single(data.LoadEquityGrants());
        Assert.Equal(("ACME", 1_200m), (grant.Ticker, grant.TotalShares));
        Assert.Empty(grant.Vests);
    }

    /// <summary>Behind the gate, a stock option grant added from /Equity's add form as rendered (the option type
    /// chosen) with its strike keeps its type and strike.</summary>
    [Fact]
    public async Task AnOptionGrantAddedFromTheRenderedFormKeepsItsTypeAndStrike()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Equity", "", cookies);
        var form = RenderedForm.Fields(page, "Grant Id <input name=\"Edit.GrantId\"");
        (form["Edit.Ticker"], form["Edit.TotalShares"], form["Edit.StrikePrice"]) = ("OPTX", "1000", "15");
        form["Edit.GrantType"] = Regex.Match(page, "name=\"Edit.GrantType\">.*?<option value=\"([^\"]+)\"[^>]*>Iso<").Groups[1].Value;
        await app.RunPage("/Equity", "?handler=SaveGrant", cookies, new FormUrlEncodedContent(form));

        var saved = Assert.Single(data.LoadEquityGrants());
        Assert.Equal(("OPTX", EquityGrantType.Iso, (decimal?)15m), (saved.Ticker, saved.GrantType, saved.StrikePrice));
    }

    /// <summary>Behind the gate, a household member typed into /Partners' form as rendered, with no
    /// email, is saved.</summary>
    [Fact]
    public async Task AHouseholdMemberWithoutAnEmailIsSavedFromTheRenderedForm()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        var (_, page, _) = await app.RunPage("/Partners", "", cookies);
        var form = RenderedForm.Fields(page, "action=\"/Partners?handler=Save\"");
        (form["Edit.Name"], form["Edit.ShortName"]) = ("Alex Rivera", "Alex");
        var (status, body, location) = await app.RunPage("/Partners", "?handler=Save", cookies, new FormUrlEncodedContent(form));

        Assert.True(location is not null, body);
        var member = Assert.Single(data.LoadPartners());
        Assert.Equal(("Alex Rivera", "Alex", ""), (member.Name, member.ShortName, member.Email));
    }

    /// <summary>Behind the gate, a household member saved from /Partners' rendered form as already receiving
    /// Social Security (1,800 a month), then set back to not receiving with the current benefit cleared, is
    /// saved as not receiving and gets its estimate (2,400 at full retirement age) back.</summary>
    [Fact]
    public async Task AMemberSetBackToNotReceivingGetsItsEstimateBack()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        const string receiving = "Edit.SsAlreadyReceiving";
        var (_, page, _) = await app.RunPage("/Partners", "", cookies);
        var form = RenderedForm.Fields(page, "action=\"/Partners?handler=Save\"");
        (form["Edit.Name"], form["Edit.ShortName"], form["Edit.SsMonthlyAtFra"]) = ("Alex Rivera", "Alex", "2400");
        (form[receiving], form["Edit.CurrentSsMonthly"]) = ("true", "1800");
        await app.RunPage("/Partners", "?handler=Save", cookies, new FormUrlEncodedContent(form));
        var member = Assert.Single(data.LoadPartners());
        Assert.True(member.SsAlreadyReceiving);

        (_, page, _) = await app.RunPage("/Partners", $"?edit={member.PartnerId}", cookies);
        form = RenderedForm.Fields(page, "action=\"/Partners?handler=Save\"");
        // Unticked: the rendered control's "No" where it offers one; an unticked box posts nothing.
        form.Remove(receiving);
        if (page.Contains("<option value=\"false\">No</option>")) form[receiving] = "false";
        form["Edit.CurrentSsMonthly"] = "";
        var (_, body, location) = await app.RunPage("/Partners", "?handler=Save", cookies, new FormUrlEncodedContent(form));

        Assert.True(location is not null, body);
        member = Assert.Single(data.LoadPartners());
        Assert.False(member.SsAlreadyReceiving);
        Assert.True(DataService.ValidatePartnerSocialSecurity(member).CanEstimate);
        Assert.Equal(2_400m, member.SsMonthlyAtFra);
    }
}
