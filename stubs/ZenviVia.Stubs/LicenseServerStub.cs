// Stands in for the licence server ActivationService calls (ZENVIVIA_API_BASE):
// POST /api/activate and POST /api/deactivate. It always refuses, with the licence server's own
// denial body (404 {error:"license_not_found"}), whatever key, device or date it is sent.
namespace ZenviVia.Stubs;

public static class LicenseServerStub
{
    private static readonly object Refusal = new
    {
        ok = false,
        error = "license_not_found",
        message = "This licence server stand-in activates no key.",
    };

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/activate", () => Results.Json(Refusal, statusCode: StatusCodes.Status404NotFound));
        app.MapPost("/api/deactivate", () => Results.Json(Refusal, statusCode: StatusCodes.Status404NotFound));
    }
}
