// Stands in for the email relay WeeklyDigestNotifier posts to (ZENVIVIA_API_BASE):
// POST /api/digest-notify and POST /api/bills-notify, "Authorization: Bearer <licence key>".
// A notice without a bearer gets 401; each accepted notice is appended as one JSON line to the
// outbox <StubData>/outbox.jsonl instead of being emailed. The digest answer says bills_included
// true when the digest carried a bill week.
using System.Text.Json.Nodes;

namespace ZenviVia.Stubs;

public static class NotifyStub
{
    private static readonly object WriteLock = new();

    public static void Map(WebApplication app, string dataFolder)
    {
        string outbox = Path.Combine(dataFolder, "outbox.jsonl");
        app.MapPost("/api/digest-notify", (HttpRequest request, JsonObject body) =>
            Accept(outbox, "digest", request, body, new { ok = true, bills_included = body["bill_week"] is JsonObject }));
        app.MapPost("/api/bills-notify", (HttpRequest request, JsonObject body) =>
            Accept(outbox, "bills", request, body, new { ok = true }));
    }

    private static IResult Accept(string outbox, string kind, HttpRequest request, JsonObject body, object answer)
    {
        string auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(auth[7..]))
            return Results.Json(new { ok = false, error = "missing_bearer" }, statusCode: StatusCodes.Status401Unauthorized);
        var line = new JsonObject
        {
            ["kind"] = kind,
            ["received_at_utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["payload"] = body.DeepClone(),
        };
        lock (WriteLock) File.AppendAllText(outbox, line.ToJsonString() + "\n");
        return Results.Json(answer);
    }
}
