/*
 * Fetches current prices for a set of symbols from an HTTP price service and turns the JSON reply
 * into a FetchResult. FetchAsync normalizes the symbols, sends them in one GET as a single
 * comma-joined query value, and maps the private response types into public SecurityPrice and
 * MissingSymbol entries. Once the request starts, each failure (non-success status, empty or
 * malformed JSON, timeout, network error or anything else) comes back as a FetchResult with Ok
 * false and a user-facing Error instead of an exception. The client and endpoint are fixed at
 * construction and reused by every call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace ZenviVia.Services;

public class PriceFetchService
{
    private const string DefaultEndpoint = "https://api.prices.example/api/prices";

    private readonly HttpClient _http;
    private readonly ILogger<PriceFetchService> _log;
    private readonly string _endpoint;

    // The quote endpoint comes from configuration ("PriceApi:Endpoint") and
    // falls back to the built-in default when it isn't set.
    public PriceFetchService(IConfiguration config, ILogger<PriceFetchService> log)
    {
        // When the 20-second limit elapses, GetAsync throws TaskCanceledException, which
        // FetchAsync reports as "Request timed out."
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _log = log;
        _endpoint = config["PriceApi:Endpoint"] ?? DefaultEndpoint;
    }

    public async Task<FetchResult> FetchAsync(IEnumerable<string> symbols, CancellationToken ct = default)
    {
        // Trim and upper-case every symbol before deduping, so "VTI " and "vti"
        // are requested once.
        var list = symbols
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Input such as ["", "  "] filters down to nothing, so no request is sent.
        if (list.Count == 0)
            return new FetchResult { Ok = false, Error = "No symbols to fetch." };

        // The joined list is escaped as one value, so the commas are sent percent-encoded, e.g.
        // "VTI,BND" becomes "VTI%2CBND".
        string url = $"{_endpoint}?symbols={Uri.EscapeDataString(string.Join(",", list))}";
        try
        {
            using var res = await _http.GetAsync(url, ct);
            if (!res.IsSuccessStatusCode)
            {
                // The error body is logged but not shown to the user, who sees only the status
                // code.
                string body = await res.Content.ReadAsStringAsync(ct);
                _log.LogWarning("Price fetch failed {Status}: {Body}", (int)res.StatusCode, body);
                return new FetchResult { Ok = false, Error = $"Server returned {(int)res.StatusCode}." };
            }
            var payload = await JsonSerializer.DeserializeAsync<PricesResponse>(
                await res.Content.ReadAsStreamAsync(ct), JsonOpts, ct);

            // A body of JSON null, or one without a "prices" object, is rejected here; a missing
            // "missing" list is allowed.
            if (payload?.Prices == null)
                return new FetchResult { Ok = false, Error = "Empty or malformed response." };

            var result = new FetchResult { Ok = true, Source = payload.Source };
            // Captured once, so every entry without a timestamp gets the same fallback time.
            var now = DateTime.UtcNow;
            // Each key of the "prices" object is the symbol, and each value holds the quote for
            // that symbol.
            foreach (var (symbol, hit) in payload.Prices)
            {
                result.Prices.Add(new SecurityPrice
                {
                    // Symbols are stored upper-case so a lower-case echo from the
                    // server doesn't create a distinct key.
                    Symbol = symbol.ToUpperInvariant(),
                    Price = hit.Price,
                    LastUpdated = hit.AsOfUnix > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(hit.AsOfUnix).UtcDateTime
                        : now,
                    Source = payload.Source ?? "yahoo"
                });
            }
            // When "missing" is absent, the empty list adds nothing, and Missing stays empty.
            foreach (var m in payload.Missing ?? new())
                result.Missing.Add(new MissingSymbol { Symbol = m.Symbol, Reason = m.Reason });

            return result;
        }
        catch (TaskCanceledException)
        {
            // Cancellation through ct also raises TaskCanceledException from HttpClient, so a
            // caller cancel is reported as a timeout too.
            return new FetchResult { Ok = false, Error = "Request timed out." };
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Price fetch HTTP error");
            return new FetchResult { Ok = false, Error = "Couldn't reach the price service. Check connection and try again." };
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Price fetch JSON error");
            return new FetchResult { Ok = false, Error = "Server returned an unexpected response." };
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Price fetch unexpected error");
            // This is the last catch, so any other exception from the request or mapping ends here
            // instead of reaching the caller.
            return new FetchResult { Ok = false, Error = "Price refresh couldn't finish just now. No prices were changed; details were logged." };
        }
    }

    /// <summary>
    /// Case-insensitive matching lets a field such as "Price" bind as well as "price".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Ok true only means the reply parsed. Prices can still be empty if the server sent an empty
    /// "prices" object, and Error is set only on failure.
    /// </summary>
    public class FetchResult
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Source { get; set; }
        public List<SecurityPrice> Prices { get; set; } = new();
        public List<MissingSymbol> Missing { get; set; } = new();
    }

    /// <summary>
    /// Built by copying a MissingHit, so Symbol and Reason are exactly as the server sent them,
    /// with no upper-casing.
    /// </summary>
    public class MissingSymbol
    {
        public string Symbol { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    private class PricesResponse
    {
        [JsonPropertyName("prices")] public Dictionary<string, PriceHit>? Prices { get; set; }
        [JsonPropertyName("missing")] public List<MissingHit>? Missing { get; set; }
        [JsonPropertyName("source")] public string? Source { get; set; }
    }

    private class PriceHit
    {
        [JsonPropertyName("price")] public decimal Price { get; set; }
        /// <summary>
        /// Currency is read but never copied to SecurityPrice.
        /// </summary>
        [JsonPropertyName("currency")] public string Currency { get; set; } = "USD";
        /// <summary>
        /// Absent or zero gives 0, so FetchAsync uses the fetch time for LastUpdated. A positive
        /// value is read as seconds since the Unix epoch and converted to UTC.
        /// </summary>
        [JsonPropertyName("asOfUnix")] public long AsOfUnix { get; set; }
    }

    private class MissingHit
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    }
}
