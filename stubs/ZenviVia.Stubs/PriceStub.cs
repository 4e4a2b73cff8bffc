// Stands in for the quote server PriceFetchService calls (PriceApi:Endpoint):
// GET /api/prices?symbols=VTI,BND. Prices come from the quote table in quotes.json (symbol ->
// {price, currency, asOfUnix}); a symbol not in the table is listed under "missing".
using System.Text.Json;

namespace ZenviVia.Stubs;

public static class PriceStub
{
    public sealed record Quote(decimal price, string currency, long asOfUnix);

    public static void Map(WebApplication app, string quotesFile)
    {
        app.MapGet("/api/prices", (string? symbols) =>
        {
            if (string.IsNullOrWhiteSpace(symbols))
                return Results.Json(new { error = "symbols_required" }, statusCode: StatusCodes.Status400BadRequest);
            var table = new Dictionary<string, Quote>(
                JsonSerializer.Deserialize<Dictionary<string, Quote>>(File.ReadAllText(quotesFile))!,
                StringComparer.OrdinalIgnoreCase);
            var prices = new Dictionary<string, Quote>();
            var missing = new List<object>();
            foreach (var symbol in symbols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .Select(s => s.ToUpperInvariant()).Distinct())
            {
                if (table.TryGetValue(symbol, out var quote)) prices[symbol] = quote;
                else missing.Add(new { symbol, reason = "unknown_symbol" });
            }
            return Results.Json(new { prices, missing, source = "stand-in quote table" });
        });
    }
}
