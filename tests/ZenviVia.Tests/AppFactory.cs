using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace ZenviVia.Tests;

/// <summary>The real start (Program.BuildApp) over a fresh data folder of the test's own, with the test's own
/// stand-ins for services where it gives them.</summary>
public sealed class AppFactory : WebApplicationFactory<Program>
{
    public Action<IServiceCollection>? TestServices { get; init; }
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "zenvivia-test-" + Guid.NewGuid().ToString("N"), "data");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        builder.UseSetting("DataFolder", DataFolder);
        if (TestServices is not null) builder.ConfigureTestServices(TestServices);
    }

    public HttpClient NoRedirectClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>A page of the running app run as its endpoint (model binding, handler, view) on the app's own
    /// services; the gates stand in front of the endpoint, so the request starts behind them. The cookies are
    /// sent and the response's Set-Cookie values kept in them. Returns the status, the rendered page and the
    /// redirect's target.</summary>
    public async Task<(int Status, string Body, string? Location)> RunPage(string page, string query = "", Dictionary<string, string>? cookies = null, HttpContent? body = null)
    {
        var (status, bytes, location) = await RunPageBytes(page, query, cookies, body);
        return (status, Encoding.UTF8.GetString(bytes), location);
    }

    /// <summary>RunPage, with the response's bytes as sent (a download).</summary>
    public async Task<(int Status, byte[] Body, string? Location)> RunPageBytes(string page, string query = "", Dictionary<string, string>? cookies = null, HttpContent? body = null)
    {
        using var scope = Services.CreateScope();
        var descriptor = scope.ServiceProvider.GetRequiredService<IActionDescriptorCollectionProvider>().ActionDescriptors.Items
            .OfType<PageActionDescriptor>().First(d => d.ViewEnginePath == page);
        var compiled = await scope.ServiceProvider.GetRequiredService<PageLoader>().LoadAsync(descriptor, EndpointMetadataCollection.Empty);
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Method = body is null ? "GET" : "POST";
        context.Request.Path = page;
        context.Request.QueryString = new QueryString(query);
        context.Request.Headers.Cookie = string.Join("; ", (cookies ?? []).Select(c => c.Key + "=" + c.Value));
        context.Request.RouteValues["page"] = page;
        if (body is not null)
        {
            context.Request.ContentType = body.Headers.ContentType!.ToString();
            context.Request.Body = new MemoryStream(await body.ReadAsByteArrayAsync());
        }
        context.Response.Body = new MemoryStream();
        context.SetEndpoint(new Endpoint(null, EndpointMetadataCollection.Empty, page));
        await scope.ServiceProvider.GetRequiredService<IActionInvokerFactory>()
            .CreateInvoker(new Microsoft.AspNetCore.Mvc.ActionContext(context, new RouteData(context.Request.RouteValues), compiled))!.InvokeAsync();
        foreach (var cookie in context.Response.Headers.SetCookie.Select(c => c!.Split(';')[0].Split('=', 2)))
            if (cookies is not null) cookies[cookie[0]] = cookie[1];
        return (context.Response.StatusCode, ((MemoryStream)context.Response.Body).ToArray(), context.Response.Headers.Location);
    }
}
