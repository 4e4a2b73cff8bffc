// Stands in for the AI service behind BrimeMex's server (ZENVIVIA_API_BASE), which GlideService and
// CategorizationService call with "Authorization: Bearer <licence key>": POST /api/glide/ask and
// POST /api/categorize/suggest, GET /api/categorize/usage. A request without a bearer gets 401. No model runs: the ask answer
// says it is a stand-in and repeats the last question and the page it came from; each suggestion is
// the first of the sent categories whose name shares a word with the payee, else Uncategorized. Usage counts
// the transactions each bearer sent for suggestions this calendar month, against the AiMonthlyCap setting.
using System.Text.Json.Nodes;

namespace ZenviVia.Stubs;

public static class AiStub
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> UsedThisMonth = new();

    public static void Map(WebApplication app, int monthlyCap)
    {
        app.MapPost("/api/glide/ask", (HttpRequest request, JsonObject body) =>
        {
            if (!HasBearer(request)) return MissingBearer();
            var question = (body["messages"] as JsonArray)?.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.ToString() ?? "";
            return Results.Json(new
            {
                ok = true,
                answer = "This is the AI service stand-in; no model read your question. You asked on "
                    + ((string?)body["page"] ?? "no page") + ": \"" + question + "\"",
            });
        });
        app.MapPost("/api/categorize/suggest", (HttpRequest request, JsonObject body) =>
        {
            if (!HasBearer(request)) return MissingBearer();
            var categories = (body["categories"] as JsonArray)?.Select(c => c?.ToString() ?? "").ToList() ?? [];
            var suggestions = ((body["transactions"] as JsonArray) ?? []).Select(tx =>
            {
                var payeeWords = (tx?["payee"]?.ToString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var category = categories.FirstOrDefault(c => c.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Any(word => payeeWords.Contains(word, StringComparer.OrdinalIgnoreCase)));
                return new { id = tx?["id"]?.ToString(), category = category ?? "Uncategorized", confidence = category is null ? "low" : "medium" };
            }).ToList();
            UsedThisMonth.AddOrUpdate(MonthKey(request), suggestions.Count, (_, used) => used + suggestions.Count);
            return Results.Json(new { ok = true, stand_in = true, suggestions });
        });
        app.MapGet("/api/categorize/usage", (HttpRequest request) =>
        {
            if (!HasBearer(request)) return MissingBearer();
            int used = UsedThisMonth.GetValueOrDefault(MonthKey(request));
            return Results.Json(new { ok = true, stand_in = true, tx_used = used, tx_cap = monthlyCap, tx_remaining = monthlyCap - used });
        });
    }

    private static string MonthKey(HttpRequest request) => DateTime.UtcNow.ToString("yyyy-MM") + " " + request.Headers.Authorization;

    private static bool HasBearer(HttpRequest request)
    {
        string auth = request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(auth[7..]);
    }

    private static IResult MissingBearer()
        => Results.Json(new { ok = false, error = "missing_bearer" }, statusCode: StatusCodes.Status401Unauthorized);
}
