/*
 * Gets a checkout URL from the server for either a maintenance renewal or an upgrade. Both public
 * methods follow the same path: they check that a license is activated and an email is on file,
 * post the action, key and email as JSON to the checkout-session endpoint, and turn every outcome
 * into a result object instead of an exception. A non-success status yields the server's own
 * message when its body parses, otherwise a generic message carrying the status code. A success
 * status without a URL is still reported as a failure.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services
{
    /// <summary>
    /// Client-side billing helper. Asks the server for a checkout URL for the
    /// maintenance renewal or the Premium upgrade, identified by the license key
    /// and email on file.
    ///
    /// The link is minted on demand, at the moment the user asks for it, so it
    /// always reflects the server's current plan configuration.
    /// </summary>
    public class BillingService
    {
        private readonly LicenseService _license;
        private readonly HttpClient _http;
        private readonly string _apiBase;
        private readonly ILogger<BillingService>? _log;

        public BillingService(
            LicenseService license,
            IConfiguration config,
            ILogger<BillingService>? log = null)
        {
            _license = license;
            _http = new HttpClient();
            // When the ApiBaseUrl setting is missing, a built-in default host is used. The
            // endpoint path is later appended by plain string concatenation.
            _apiBase = config["ApiBaseUrl"] ?? "https://api.retireplanner.example";
            _log = log;
        }

        public async Task<RenewalResult> CreateMaintenanceRenewalSessionAsync(CancellationToken ct = default)
        {
            // Precondition for any network call: the license must be activated and the email
            // non-blank. Otherwise the method fails at once and sends no request.
            if (!_license.IsActivated || string.IsNullOrWhiteSpace(_license.Email))
                return new RenewalResult { Success = false, Error = "No license or email on file. Reinstall + activate first." };

            // The server tells the two checkout flows apart only by the action field. The key and
            // email identify the purchaser.
            var body = new { action = "maintenance", key = _license.LicenseKey, email = _license.Email };

            try
            {
                var res = await _http.PostAsJsonAsync(_apiBase + "/checkout-session", body, ct);
                if (!res.IsSuccessStatusCode)
                {
                    string? userMessage = null;
                    // The error body is parsed inside its own try, so a non-JSON body (for example
                    // an HTML error page) doesn't reach the outer catch and get misreported as a
                    // network failure.
                    try
                    {
                        var err = await res.Content.ReadFromJsonAsync<CheckoutErrorBody>(cancellationToken: ct);
                        userMessage = err?.Message;
                    }
                    catch
                    {
                        // body wasn't JSON; fall through to the generic message
                    }
                    // Used only when the server gave no message, so the numeric status shows in
                    // the text, for example "(402)".
                    userMessage ??= $"Couldn't start the maintenance renewal ({(int)res.StatusCode}). " +
                                    $"Try again, or email hi@retireplanner.example.";
                    _log?.LogWarning(
                        "CreateMaintenanceRenewalSessionAsync: Worker returned {Status}: {Body}",
                        res.StatusCode, userMessage);
                    return new RenewalResult { Success = false, Error = userMessage };
                }
                // ReadFromJsonAsync uses web defaults, which match property names
                // case-insensitively, so a "url" field fills Url.
                var ok = await res.Content.ReadFromJsonAsync<CheckoutOkBody>(cancellationToken: ct);
                if (ok?.Url is null)
                    return new RenewalResult { Success = false, Error = "Server responded but didn't include a checkout URL. Try again." };
                return new RenewalResult { Success = true, Url = ok.Url };
            }
            catch (Exception ex)
            {
                // The outer catch covers everything thrown in the try: connection errors,
                // malformed success JSON and cancellation through ct. All of them become the same
                // connection message, so callers only ever inspect the result.
                _log?.LogError(ex, "CreateMaintenanceRenewalSessionAsync: network error");
                return new RenewalResult { Success = false, Error = "Couldn't reach our server. Check your connection and try again." };
            }
        }

        /// <summary>
        /// Asks the server for a checkout URL for the Premium upgrade.
        /// </summary>
        public async Task<UpgradeResult> CreateUpgradeSessionAsync(CancellationToken ct = default)
        {
            // Mirrors the renewal flow step for step. Only the action value, the result type and
            // the fallback wording differ.
            if (!_license.IsActivated || string.IsNullOrWhiteSpace(_license.Email))
                return new UpgradeResult { Success = false, Error = "No license or email on file. Reinstall + activate first." };

            var body = new { action = "upgrade", key = _license.LicenseKey, email = _license.Email };

            try
            {
                var res = await _http.PostAsJsonAsync(_apiBase + "/checkout-session", body, ct);
                if (!res.IsSuccessStatusCode)
                {
                    string? userMessage = null;
                    try
                    {
                        var err = await res.Content.ReadFromJsonAsync<CheckoutErrorBody>(cancellationToken: ct);
                        userMessage = err?.Message;
                    }
                    catch
                    {
                        // body wasn't JSON; fall through to the generic message
                    }
                    userMessage ??= $"Couldn't start the upgrade ({(int)res.StatusCode}). " +
                                    $"Try again, or email hi@retireplanner.example.";
                    _log?.LogWarning(
                        "CreateUpgradeSessionAsync: Worker returned {Status}: {Body}",
                        res.StatusCode, userMessage);
                    return new UpgradeResult { Success = false, Error = userMessage };
                }
                var ok = await res.Content.ReadFromJsonAsync<UpgradeOkBody>(cancellationToken: ct);
                if (ok?.Url is null)
                    return new UpgradeResult { Success = false, Error = "Server responded but didn't include a checkout URL. Try again." };
                return new UpgradeResult { Success = true, Url = ok.Url };
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "CreateUpgradeSessionAsync: network error");
                return new UpgradeResult { Success = false, Error = "Couldn't reach our server. Check your connection and try again." };
            }
        }

        /// <summary>
        /// Success true comes with a non-null Url. Success false comes with Error set and Url null.
        /// </summary>
        public class RenewalResult
        {
            public bool Success { get; init; }
            public string? Url { get; init; }
            public string? Error { get; init; }
        }

        public class UpgradeResult
        {
            public bool Success { get; init; }
            public string? Url { get; init; }
            public string? Error { get; init; }
        }

        private class CheckoutOkBody
        {
            public string? Url { get; set; }
        }

        /// <summary>
        /// Only Message is read when building the user-facing error.
        /// </summary>
        private class CheckoutErrorBody
        {
            public string? Error { get; set; }
            public string? Message { get; set; }
        }

        /// <summary>
        /// Same shape as CheckoutOkBody, kept as a separate type for the upgrade response.
        /// </summary>
        private class UpgradeOkBody
        {
            public string? Url { get; set; }
        }
    }
}
