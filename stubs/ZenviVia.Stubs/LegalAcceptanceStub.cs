// Stands in for the server LegalAcceptanceService reports to (ZENVIVIA_API_BASE):
// POST /api/accepted-docs {license_key, accepted:[{type, version}]}. Each report is appended as one
// JSON line to <StubData>/accepted-docs.jsonl; the answer is 200 {ok:true} (the app reads the status).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenviVia.Stubs;

public static class LegalAcceptanceStub
{
    private static readonly object WriteLock = new();

    public static void Map(WebApplication app, string dataFolder)
    {
        string path = Path.Combine(dataFolder, "accepted-docs.jsonl");
        app.MapPost("/api/accepted-docs", (JsonObject body) =>
        {
            if (string.IsNullOrWhiteSpace((string?)body["license_key"]) || body["accepted"] is not JsonArray accepted)
                return Results.Json(new { ok = false, error = "bad_request" }, statusCode: StatusCodes.Status400BadRequest);
            var line = new JsonObject
            {
                ["received_at_utc"] = DateTimeOffset.UtcNow.ToString("O"),
                ["license_key"] = (string?)body["license_key"],
                ["accepted"] = accepted.DeepClone(),
            };
            lock (WriteLock) File.AppendAllText(path, line.ToJsonString() + "\n");
            return Results.Json(new { ok = true });
        });
    }
}
