/*
 * Answers a Glide chat request in three steps: it tries a local answer first, refuses when the
 * licence is not activated, and otherwise posts the request to the server and returns the server's
 * status code and JSON body as they come. Network, timeout and unreadable-body failures become a
 * retryable 502 answer.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenviVia.Models;

namespace ZenviVia.Services;

/// <summary>
/// "Ask Glide": questions about the household's own signals and Household Basics are answered on this
/// device by <see cref="SignalAnswerService"/>; any other question goes to BrimeMex's server with the
/// licence key (and the user's own Anthropic key when one is saved), and its JSON answer is passed back.
/// </summary>
public sealed class GlideService
{
    /// <summary>
    /// Used only when the ZENVIVIA_API_BASE environment variable is not set.
    /// </summary>
    public const string FallbackApiBase = "https://api.license-server.example";
    private readonly DataService _data;
    private readonly HouseholdBasicsService _basics;
    private readonly LicenseService _license;
    private readonly GlideKeyStore _keys;
    private readonly ILogger<GlideService> _log;
    private readonly SignalAnswerService _local = new();
    private readonly HttpClient _http;
    private readonly string _apiBase;

    public GlideService(DataService data, HouseholdBasicsService basics, LicenseService license, GlideKeyStore keys,
        ILogger<GlideService> log)
    {
        _data = data;
        _basics = basics;
        _license = license;
        _keys = keys;
        _log = log;
        // Each service instance has its own client with a 60-second limit; when the limit is
        // reached the client throws TaskCanceledException, which the catch below turns into the
        // 502 answer.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviVia/desktop");
        // The trailing slash is trimmed so that adding "/api/glide/ask" never produces a double
        // slash.
        _apiBase = (Environment.GetEnvironmentVariable("ZENVIVIA_API_BASE")?.TrimEnd('/') ?? FallbackApiBase);
    }

    internal async Task<CategorizationService.Answer> AskAsync(GlideAskRequest request, CancellationToken ct)
    {
        // A request without messages is treated as an empty conversation instead of failing.
        var messages = request.Messages ?? new List<GlideChatMessage>();
        // Local answers are tried before the licence check, so they work without activation and
        // without any network call.
        var local = _local.TryBuildLocalAnswer(messages, _data, _basics);
        if (local is not null)
            return new CategorizationService.Answer(200, new { ok = true, local = true, answer = local.Markdown });
        if (!_license.IsActivated)
            return new CategorizationService.Answer(403, new { ok = false, error = "not_activated", message = "Add your license key to ask Glide." });
        using var message = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/api/glide/ask") { Content = JsonContent.Create(request) };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _license.LicenseKey);
        // ReadKey returns null when no key is saved or the key can't be opened, and in that case
        // the header is left off.
        if (_keys.ReadKey() is { } byo)
            message.Headers.Add("X-Anthropic-Key", byo);
        try
        {
            using var response = await _http.SendAsync(message, ct);
            // Non-success status codes are passed through unchanged; a body that is not JSON
            // throws JsonException and is handled by the catch.
            return new CategorizationService.Answer((int)response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>(ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested)
        {
            // The filter applies only while the caller's token is not cancelled, so a cancellation
            // by the caller propagates, while a timeout or a connection or parse failure is logged
            // and returned as the retryable error below.
            _log.LogWarning(ex, "Glide request failed");
            return new CategorizationService.Answer(502, new { ok = false, error = "network_error", retryable = true,
                message = "Couldn't reach BrimeMex's server. Check your connection and try again." });
        }
    }
}
