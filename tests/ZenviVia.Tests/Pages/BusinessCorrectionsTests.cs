using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>The business room's corrections and tax-ready forms posted as the pages render them, behind the gate.</summary>
public class BusinessCorrectionsTests
{
    /// <summary>An asset added from the rendered form, with no disposal date, is opened from its Edit link in the
    /// asset records and corrected from the rendered correction form: the new cost is saved.</summary>
    [Fact]
    public async Task AnAssetWithoutADisposalDateIsCorrectedFromItsForm()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var add = RenderedForm.Fields((await app.RunPage("/Business", cookies: cookies)).Body, "handler=SaveAsset\"");
        (add["AssetEdit.Description"], add["AssetEdit.Cost"], add["AssetEdit.AcquiredDate"], add["AssetEdit.BusinessUsePct"]) = ("Studio camera", "4000", "2026-02-10", "100");
        Assert.Equal(302, (await app.RunPage("/Business", "?scYear=2026&handler=SaveAsset", cookies, new FormUrlEncodedContent(add))).Status);

        var records = (await app.RunPage("/Business", "?records=asset&scYear=2026", cookies)).Body;
        string edit = WebUtility.HtmlDecode(Regex.Match(records, "href=\"/Business(\\?records=asset&amp;record=0[^\"]*)\"").Groups[1].Value);
        var correction = RenderedForm.Fields((await app.RunPage("/Business", edit, cookies)).Body, "handler=CorrectBusinessRecord");
        Assert.Equal("", correction["RecordEdit.Values[DisposedDate]"]);
        (correction["RecordEdit.Values[Cost]"], correction["RecordEdit.Reason"], correction["recordAction"]) = ("4200", "Shipping was left out", "save");

        var (status, _, location) = await app.RunPage("/Business", "?handler=CorrectBusinessRecord&scYear=2026", cookies, new FormUrlEncodedContent(correction));
        Assert.Equal((302, "/Business?records=asset&scYear=2026"), (status, location));
        var asset = Assert.Single(app.Services.GetRequiredService<DataService>().ReadCsv("business-assets.csv"));
        Assert.Equal(("4200", ""), (asset["Cost"], asset["DisposedDate"]));
    }

    /// <summary>Adds an asset from /Business' rendered form, then posts its rendered correction while every save of
    /// it fails on disk, so the correction stays pending.</summary>
    private static async Task StopACorrectionOnAFullDisk(AppFactory app, DataService data, Dictionary<string, string> cookies)
    {
        var add = RenderedForm.Fields((await app.RunPage("/Business", cookies: cookies)).Body, "handler=SaveAsset\"");
        (add["AssetEdit.Description"], add["AssetEdit.Cost"], add["AssetEdit.AcquiredDate"], add["AssetEdit.BusinessUsePct"]) = ("Studio camera", "4000", "2026-02-10", "100");
        await app.RunPage("/Business", "?scYear=2026&handler=SaveAsset", cookies, new FormUrlEncodedContent(add));
        var records = (await app.RunPage("/Business", "?records=asset&scYear=2026", cookies)).Body;
        string edit = WebUtility.HtmlDecode(Regex.Match(records, "href=\"/Business(\\?records=asset&amp;record=0[^\"]*)\"").Groups[1].Value);
        var correction = RenderedForm.Fields((await app.RunPage("/Business", edit, cookies)).Body, "handler=CorrectBusinessRecord");
        (correction["RecordEdit.Values[Cost]"], correction["RecordEdit.Reason"], correction["recordAction"]) = ("4200", "Shipping was left out", "save");
        data.BusinessCorrectionCheckpoint = _ => throw new IOException("The disk is full.");
        await app.RunPage("/Business", "?handler=CorrectBusinessRecord&scYear=2026", cookies, new FormUrlEncodedContent(correction));
    }

    /// <summary>A correction whose save keeps failing on disk stays pending; its set-aside form, posted as rendered
    /// with "set aside" typed in lower case, shows the records page with what to type and keeps the correction.</summary>
    [Fact]
    public async Task AMistypedSetAsideShowsItsMessageAndKeepsTheCorrection()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        await StopACorrectionOnAFullDisk(app, data, cookies);

        var pending = (await app.RunPage("/Business", "?records=asset&scYear=2026", cookies)).Body;
        var setAside = RenderedForm.Fields(pending, "handler=SetAsideCorrection");
        setAside["confirmation"] = "set aside";
        var (status, body, _) = await app.RunPage("/Business", "?handler=SetAsideCorrection", cookies, new FormUrlEncodedContent(setAside));

        Assert.Equal(200, status);
        Assert.Contains("Nothing was set aside. Type SET ASIDE exactly to confirm.", body);
        Assert.True(data.DataFileExists("business-record-change.pending.json"));
    }

    /// <summary>/Business?scYear=2026 with a correction whose save failed on disk shows the records page with what
    /// needs attention; once the disk is healed its 'Back to the business room' link opens the 2026 room.</summary>
    [Fact]
    public async Task AStoppedCorrectionLinksBackToTheRoomsYear()
    {
        using var app = new AppFactory();
        var data = app.Services.GetRequiredService<DataService>();
        var cookies = new Dictionary<string, string>();
        await StopACorrectionOnAFullDisk(app, data, cookies);

        var stopped = (await app.RunPage("/Business", "?scYear=2026", cookies)).Body;
        Assert.Contains("A saved business correction needs attention before these records can be shown. The disk is full.", stopped);
        string back = WebUtility.HtmlDecode(Regex.Match(stopped, "href=\"/Business([^\"]*)\">Back to the business room").Groups[1].Value);
        data.BusinessCorrectionCheckpoint = null;
        var (status, room, _) = await app.RunPage("/Business", back, cookies);

        Assert.Equal(200, status);
        Assert.Contains("Schedule C 2026", room);
    }

    /// <summary>/BusinessTaxReady?year=2026: the Details form posted as rendered, a city typed and an entity chosen,
    /// saves them to 2026's organizer and leaves 2024's blank.</summary>
    [Fact]
    public async Task TaxReadyDetailsAreSavedToTheYearShown()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var details = RenderedForm.Fields((await app.RunPage("/BusinessTaxReady", "?year=2026", cookies)).Body, "handler=SaveDetails");
        (details["Details.City"], details["Details.EntityTaxTreatment"]) = ("Springfield", "sole-proprietor");

        var (status, _, location) = await app.RunPage("/BusinessTaxReady", "?handler=SaveDetails", cookies, new FormUrlEncodedContent(details));

        Assert.Equal((302, "/BusinessTaxReady?year=2026#business-details"), (status, location));
        var data = app.Services.GetRequiredService<DataService>();
        Assert.Equal(("Springfield", "sole-proprietor"), (data.LoadScheduleCTaxOrganizer(2026).City, data.LoadScheduleCTaxOrganizer(2026).EntityTaxTreatment));
        Assert.Equal("", data.LoadScheduleCTaxOrganizer(2024).City);
    }

    /// <summary>A trip logged from /Business's mileage form, then a vehicle saved from /BusinessTaxReady's rendered
    /// vehicle form with the standard mileage method chosen: the trip's standard-mileage deduction is on Line 9.</summary>
    [Fact]
    public async Task AVehicleSavedWithTheStandardMileageMethodPutsTheTripsOnLine9()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var trip = RenderedForm.Fields((await app.RunPage("/Business", "?scYear=2026", cookies)).Body, "handler=SaveMileage");
        (trip["MileageEdit.Date"], trip["MileageEdit.Purpose"], trip["MileageEdit.Miles"]) = ("2026-06-15", "Client visit", "100");
        Assert.Equal(302, (await app.RunPage("/Business", "?scYear=2026&handler=SaveMileage", cookies, new FormUrlEncodedContent(trip))).Status);
        var page = (await app.RunPage("/BusinessTaxReady", "?year=2026", cookies)).Body;
        var vehicle = RenderedForm.Fields(page, "handler=SaveVehicle");
        vehicle["Vehicle.Description"] = "Work van";
        vehicle["Vehicle.DeductionMethod"] = Regex.Match(page, "name=\"Vehicle.DeductionMethod\">.*?<option value=\"([^\"]+)\"[^>]*>standard<").Groups[1].Value;

        var (status, _, _) = await app.RunPage("/BusinessTaxReady", "?handler=SaveVehicle", cookies, new FormUrlEncodedContent(vehicle));

        Assert.Equal(302, status);
        var report = app.Services.GetRequiredService<DataService>().GetScheduleCReport(2026);
        Assert.True(report.StandardMileageIncluded);
        Assert.True(report.StandardMileageDeduction > 0);
        Assert.Equal(report.StandardMileageDeduction, report.Expenses.Single(e => e.Line == "9").DeductibleAmount);
    }

    /// <summary>A vehicle and a contractor saved from /BusinessTaxReady's rendered forms, each opened from its row's
    /// link and saved again with only a note typed: the answers saved first are kept.</summary>
    [Fact]
    public async Task AVehicleOrContractorOpenedFromItsRowKeepsItsAnswersWhenANoteIsSaved()
    {
        using var app = new AppFactory();
        var cookies = new Dictionary<string, string>();
        var page = (await app.RunPage("/BusinessTaxReady", "?year=2026", cookies)).Body;
        var vehicle = RenderedForm.Fields(page, "handler=SaveVehicle");
        (vehicle["Vehicle.Description"], vehicle["Vehicle.OwnershipType"], vehicle["Vehicle.BusinessMiles"]) = ("Work van", "owned", "1200");
        var contractor = RenderedForm.Fields(page, "handler=SaveContractor");
        (contractor["Contractor.VendorName"], contractor["Contractor.W9Status"]) = ("Jane Design", "on-file");
        await app.RunPage("/BusinessTaxReady", "?handler=SaveVehicle", cookies, new FormUrlEncodedContent(vehicle));
        await app.RunPage("/BusinessTaxReady", "?handler=SaveContractor", cookies, new FormUrlEncodedContent(contractor));

        foreach (var (link, form) in new[] { ("editVehicle", "handler=SaveVehicle"), ("editContractor", "handler=SaveContractor") })
        {
            page = (await app.RunPage("/BusinessTaxReady", "?year=2026", cookies)).Body;
            var fields = RenderedForm.Fields((await app.RunPage("/BusinessTaxReady", WebUtility.HtmlDecode(Regex.Match(page, "href=\"(\\?[^\"]*" + link + "=[^\"]*)\"").Groups[1].Value), cookies)).Body, form);
            fields[form == "handler=SaveVehicle" ? "Vehicle.Notes" : "Contractor.Notes"] = "Checked with receipts";
            await app.RunPage("/BusinessTaxReady", "?" + form, cookies, new FormUrlEncodedContent(fields));
        }

        var data = app.Services.GetRequiredService<DataService>();
        var saved = data.LoadScheduleCVehicles(2026).Single();
        Assert.Equal(("Work van", "owned", 1200m, "Checked with receipts"), (saved.Description, saved.OwnershipType, saved.BusinessMiles, saved.Notes));
        Assert.Equal(("on-file", "Checked with receipts"), (data.LoadScheduleCContractors(2026).Single().W9Status, data.LoadScheduleCContractors(2026).Single().Notes));
    }
}
