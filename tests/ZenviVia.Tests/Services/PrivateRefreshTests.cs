/*
 * Checks that a private refresh begun for one financial site ties a later download only when it
 * comes from that bank's domain soon after; another host, or an hour later, ties nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using ZenviVia.Services;

namespace ZenviVia.Tests.Services;

public class PrivateRefreshTests
{
    [Fact]
    public void APrivateRefreshTakesOnlyTheDownloadFromItsBanksSite()
    {
        using var app = new AppFactory();
        var guidance = app.Services.GetRequiredService<FinancialInstitutionGuidanceRegistry>()
            .Resolve("https://www.citi.com/login");
        var refresh = app.Services.GetRequiredService<PrivateRefreshIntentCoordinator>();
        var now = DateTime.UtcNow;
        refresh.Begin(7, "Citi card", now, "https://www.citi.com/login", guidance);

        Assert.Null(refresh.AssociateExplicitDownload("https://example-bank.test/export", "", now.AddMinutes(1)));
        // A different subdomain of the login host's domain still counts as the bank's site.
        var tied = refresh.AssociateExplicitDownload("https://online.citi.com/statements/export", "", now.AddMinutes(1));
        Assert.Equal(7, tied?.FinancialSiteId);
        Assert.Null(refresh.AssociateExplicitDownload("https://online.citi.com/statements/export", "", now.AddHours(1)));
    }
}
