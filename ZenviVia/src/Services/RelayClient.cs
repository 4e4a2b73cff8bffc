/*
 * Calls the mobile sync relay over HTTPS, with one method per endpoint under
 * api/sync/v1/household/{id}. Methods take either a license bearer (uploads, device registration,
 * activation, revocation, pairing) or a device bearer (snapshot, head and device-wrap reads).
 * Every call goes through SendAsync, which attaches the bearer and serializes a non-null body as
 * JSON. Non-success statuses throw via EnsureSuccessStatusCode, except that the pairing reveal
 * maps 404 to null. Path segments pass through Esc, and the base URL is fixed at construction to
 * an HTTPS origin ending in one slash.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace ZenviVia.Services;

public sealed class RelayClient
{
    private readonly HttpClient _http;
    private readonly Uri _apiBase;

    public RelayClient(HttpClient http, string apiBase)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // A bad base URL fails construction here rather than at the first request.
        _apiBase = RequireSecureApiOrigin(apiBase);
        // This modifies the HttpClient passed in, so the User-Agent goes on every request that
        // client sends, including ones not made through this class.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviVia/desktop-mobile-sync");
    }

    /// <summary>
    /// A non-success status from this PUT surfaces as HttpRequestException from
    /// EnsureSuccessStatusCode.
    /// </summary>
    public Task UploadSnapshotAsync(
        string licenseBearer,
        string householdId,
        MobileRelaySnapshotUpload upload,
        CancellationToken ct = default) =>
        SendJsonAsync(
            HttpMethod.Put,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/snapshot",
            upload,
            ct);

    /// <summary>
    /// Reads use the device bearer rather than the license bearer.
    /// </summary>
    public Task<MobileRelaySnapshotDownload> GetLatestSnapshotAsync(
        string deviceBearer,
        string householdId,
        CancellationToken ct = default) =>
        SendForJsonAsync<MobileRelaySnapshotDownload>(
            HttpMethod.Get,
            deviceBearer,
            $"api/sync/v1/household/{Esc(householdId)}/snapshot/latest",
            null,
            ct);

    public Task UploadHeadAsync(
        string licenseBearer,
        string householdId,
        MobileRelayHeadRecord head,
        CancellationToken ct = default) =>
        SendJsonAsync(
            HttpMethod.Put,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/head",
            head,
            ct);

    public Task<MobileRelayHeadRecord> GetHeadAsync(
        string deviceBearer,
        string householdId,
        CancellationToken ct = default) =>
        SendForJsonAsync<MobileRelayHeadRecord>(
            HttpMethod.Get,
            deviceBearer,
            $"api/sync/v1/household/{Esc(householdId)}/head",
            null,
            ct);

    public Task UploadDeviceWrapAsync(
        string licenseBearer,
        string householdId,
        string deviceId,
        MobileRelayDeviceWrapRecord wrap,
        CancellationToken ct = default) =>
        SendJsonAsync(
            HttpMethod.Put,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/device/{Esc(deviceId)}/wrap",
            wrap,
            ct);

    public Task<MobileRelayDeviceWrapReadRecord> GetDeviceWrapAsync(
        string deviceBearer,
        string householdId,
        string deviceId,
        CancellationToken ct = default) =>
        SendForJsonAsync<MobileRelayDeviceWrapReadRecord>(
            HttpMethod.Get,
            deviceBearer,
            $"api/sync/v1/household/{Esc(householdId)}/device/{Esc(deviceId)}/wrap",
            null,
            ct);

    /// <summary>
    /// The household and device ids in the path come from the revocation record itself, so the path
    /// always matches the body.
    /// </summary>
    public Task RevokeDeviceAsync(
        string licenseBearer,
        MobileRelayDeviceRevocationRecord revocation,
        CancellationToken ct = default)
    {
        // Checked here because the path reads the record's properties before SendJsonAsync is
        // reached.
        ArgumentNullException.ThrowIfNull(revocation);
        return SendJsonAsync(
            HttpMethod.Post,
            licenseBearer,
            $"api/sync/v1/household/{Esc(revocation.HouseholdId)}/device/{Esc(revocation.DeviceId)}/revoke",
            revocation,
            ct);
    }

    /// <summary>
    /// The device id is sent both in the path and in the request body.
    /// </summary>
    public Task<MobileRelayDeviceRegistration> RegisterDeviceAsync(
        string licenseBearer,
        string householdId,
        string deviceId,
        CancellationToken ct = default) =>
        SendForJsonAsync<MobileRelayDeviceRegistration>(
            HttpMethod.Post,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/device/{Esc(deviceId)}/register",
            new MobileRelayDeviceRegistrationRequest(deviceId),
            ct);

    /// <summary>
    /// Activation sends the device token hash, not the token.
    /// </summary>
    public Task ActivateDeviceAsync(
        string licenseBearer,
        string householdId,
        string deviceId,
        string deviceTokenHash,
        CancellationToken ct = default) =>
        SendJsonAsync(
            HttpMethod.Post,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/device/{Esc(deviceId)}/activate",
            new MobileRelayDeviceActivationRequest(deviceId, deviceTokenHash),
            ct);

    /// <summary>
    /// Returns null when the relay answers 404; any other failure status still throws.
    /// </summary>
    public Task<MobileRelayPairingReveal?> GetPairingRevealAsync(
        string licenseBearer,
        string householdId,
        string pairingId,
        CancellationToken ct = default) =>
        SendForOptionalJsonAsync<MobileRelayPairingReveal>(
            HttpMethod.Get,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/pairing/{Esc(pairingId)}/reveal",
            null,
            ct);

    public Task PutPairingOpeningAsync(
        string licenseBearer,
        string householdId,
        string pairingId,
        byte[] opening,
        CancellationToken ct = default) =>
        SendJsonAsync(
            HttpMethod.Put,
            licenseBearer,
            $"api/sync/v1/household/{Esc(householdId)}/pairing/{Esc(pairingId)}/opening",
            new MobileRelayPairingOpening(opening),
            ct);

    /// <summary>
    /// Used for calls with no response body; the response is disposed right after the status check.
    /// </summary>
    private async Task SendJsonAsync<T>(
        HttpMethod method,
        string bearer,
        string relativePath,
        T body,
        CancellationToken ct)
    {
        using var response = await SendAsync(method, bearer, relativePath, body, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    private async Task<T> SendForJsonAsync<T>(
        HttpMethod method,
        string bearer,
        string relativePath,
        object? body,
        CancellationToken ct)
    {
        using var response = await SendAsync(method, bearer, relativePath, body, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // ReadFromJsonAsync uses web serializer defaults, but the wire records pin their
        // snake_case names with JsonPropertyName, so they still bind.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task<T?> SendForOptionalJsonAsync<T>(
        HttpMethod method,
        string bearer,
        string relativePath,
        object? body,
        CancellationToken ct)
        where T : class
    {
        using var response = await SendAsync(method, bearer, relativePath, body, ct).ConfigureAwait(false);
        // 404 is checked before EnsureSuccessStatusCode, so it returns null instead of throwing.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string bearer,
        string relativePath,
        object? body,
        CancellationToken ct)
    {
        // A null or blank bearer is rejected before any request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(bearer);
        // Relative paths have no leading slash, so they resolve under the origin root kept in
        // _apiBase.
        using var request = new HttpRequestMessage(method, new Uri(_apiBase, relativePath));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // GET calls pass null and send no content; JsonContent.Create serializes by the runtime
        // type of body.
        if (body is not null)
            request.Content = JsonContent.Create(body);
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Escaping keeps an id containing '/', '?' or '#' inside one path segment, for example 'a/b'
    /// becomes 'a%2Fb'; null or blank ids throw.
    /// </summary>
    private static string Esc(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        return Uri.EscapeDataString(value);
    }

    private static Uri RequireSecureApiOrigin(string apiBase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiBase);
        var trimmed = apiBase.Trim();
        // The trimmed text must parse as an absolute URI with a non-empty host.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Host))
            throw new ArgumentException("Mobile sync relay base URL must be an absolute HTTPS URL.", nameof(apiBase));
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Mobile sync relay base URL must use HTTPS.", nameof(apiBase));
        // Only a bare origin passes: a path such as '/api' or a trailing '//' fails, because
        // AbsolutePath is then not exactly '/'.
        if (!string.Equals(uri.AbsolutePath, "/", StringComparison.Ordinal))
            throw new ArgumentException("Mobile sync relay base URL must be an HTTPS origin without a path.", nameof(apiBase));
        // Query and fragment are tested on the raw text, since AbsolutePath excludes them;
        // embedded user info is rejected too.
        if (!string.IsNullOrEmpty(uri.UserInfo) || trimmed.Contains('?') || trimmed.Contains('#'))
            throw new ArgumentException("Mobile sync relay base URL must not contain credentials, a query, or a fragment.", nameof(apiBase));
        // A bare origin and an origin with one trailing slash both normalize to the same form
        // ending in exactly one '/'.
        return new Uri(trimmed.TrimEnd('/') + "/", UriKind.Absolute);
    }
}
