using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenviVia.Models;

namespace ZenviVia.Services;

/// <summary>
/// AI categorization through BrimeMex's server: the local /api/categorize routes hand their requests
/// here, and this sends them on with the licence key (and the user's own Anthropic key when one is
/// saved). The server decides suggestions, the monthly cap and its errors; its JSON answer is passed
/// back to the page as it came.
/// </summary>
public sealed class CategorizationService
{
    public const string FallbackApiBase = "https://api.license-server.example";
    private readonly LicenseService _license;
    private readonly GlideKeyStore _keys;
    private readonly ILogger<CategorizationService> _log;
    private readonly HttpClient _http;
    private readonly string _apiBase;

    public CategorizationService(LicenseService license, GlideKeyStore keys, ILogger<CategorizationService> log)
        : this(license, keys, log, new HttpClient { Timeout = TimeSpan.FromSeconds(60) },
            Environment.GetEnvironmentVariable("ZENVIVIA_API_BASE")?.TrimEnd('/') ?? FallbackApiBase)
    {
    }

    internal CategorizationService(LicenseService license, GlideKeyStore keys, ILogger<CategorizationService> log,
        HttpClient http, string apiBase)
    {
        _license = license;
        _keys = keys;
        _log = log;
        _http = http;
        _apiBase = apiBase.TrimEnd('/');
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviVia/desktop");
    }

    /// <summary>A licence key is saved, so the server can be asked.</summary>
    public bool IsConfigured => _license.IsActivated;

    /// <summary>The user's own Anthropic key goes with each request.</summary>
    public bool UsingByoKey => _keys.HasKey;

    /// <summary>An answer for the page: the HTTP status to give and the JSON body.</summary>
    public sealed record Answer(int Status, object Body);

    /// <summary>Runs of four or more digits in each payee (card, account and reference numbers) are masked
    /// before the request leaves, as the page and CloudTouchpoints tell the user.</summary>
    internal Task<Answer> SuggestAsync(CategorizeSuggestRequest request, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "/api/categorize/suggest", JsonContent.Create(request with
        {
            Transactions = request.Transactions?.Select(tx => tx with
            {
                Payee = tx.Payee is null ? null : System.Text.RegularExpressions.Regex.Replace(tx.Payee, @"\d{4,}", "****"),
            }).ToList(),
        }), ct);

    internal Task<Answer> UsageAsync(CancellationToken ct)
        => SendAsync(HttpMethod.Get, "/api/categorize/usage", null, ct);

    private async Task<Answer> SendAsync(HttpMethod method, string route, HttpContent? content, CancellationToken ct)
    {
        if (!IsConfigured)
            return new Answer(403, new { ok = false, error = "not_activated", message = "Add your license key to use AI categorization." });
        using var message = new HttpRequestMessage(method, _apiBase + route) { Content = content };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _license.LicenseKey);
        if (_keys.ReadKey() is { } byo)
            message.Headers.Add("X-Anthropic-Key", byo);
        try
        {
            using var response = await _http.SendAsync(message, ct);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            return new Answer((int)response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "AI categorization request to {Route} failed", route);
            return new Answer(502, new { ok = false, error = "network_error", retryable = true,
                message = "Couldn't reach BrimeMex's server. Check your connection and try again." });
        }
    }
}
