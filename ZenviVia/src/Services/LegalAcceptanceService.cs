using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ZenviVia.Core;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Owns the per-user record of which legal document
/// versions the User has accepted — Terms, Privacy, AI Disclosure, EULA.
///
/// Local persistence is a JSON file at
/// &lt;DataService.HomeDataFolder&gt;/legal-acceptance.dat, protected through
/// DataProtector when it is available and written as plain JSON otherwise.
/// The App-local record is the source of truth that the dashboard
/// precondition reads.
///
/// The Worker is the cross-machine memory: when the user accepts documents,
/// the App POSTs the newly accepted versions together with the license key to
/// <c>/api/accepted-docs</c>. The App's local record always wins — the
/// precondition redirect fires off this service's
/// <see cref="IsCurrentlyAccepted"/> read, never off Worker state. A Worker
/// that recorded the version and an App that hasn't accepted the current
/// version still redirects the user to /docs/accept.
///
/// Worker hiccup degradation: if the POST fails (network, no license key,
/// etc.) the failure is only logged. Local record is always written first so
/// the dashboard precondition behaves correctly even with no API access.
///
/// Threading: TryLoad runs synchronously at construction (the App's
/// singleton gets accessed by every Razor request); the lock guards
/// in-memory state against concurrent requests.
/// </summary>
public partial class LegalAcceptanceService
{
    private readonly string _encryptedPath;
    private readonly LicenseService _license;
    private readonly HttpClient _http;
    private readonly string _apiBase;
    private readonly ILogger<LegalAcceptanceService>? _log;
    private AcceptanceRecord _info;
    private readonly object _stateLock = new();

    public LegalAcceptanceService(DataService data, LicenseService license, ILogger<LegalAcceptanceService>? log = null)
    {
        _log = log;
        _license = license;
        // The 10-second timeout bounds how long RecordAcceptanceAsync can wait on the Worker after
        // the local write.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The trailing slash is trimmed so that appending "/api/accepted-docs" never yields a
        // double slash.
        _apiBase = Environment.GetEnvironmentVariable("ZENVIVIA_API_BASE")?.TrimEnd('/')
            ?? "https://api.ledger-app.example";
        _encryptedPath = Path.Combine(data.HomeDataFolder, "legal-acceptance.dat");
        // Loading happens in the constructor; a missing or unreadable file starts from an empty
        // record.
        _info = TryLoad();
    }

    /// <summary>
    /// One row the acceptance page needs to render: the doc's stable type
    /// slug, human title, summary, the User-visible current version, the version
    /// the user last stored locally (or null when this image was installed
    /// before this type existed), and the document's URL.
    /// </summary>
    public record PendingDoc(string Type, string Title, string Summary, string CurrentVersion, string? StoredVersion, string Url);

    /// <summary>
    /// The on-disk plaintext shape (gets serialized, protected through
    /// DataProtector when it is available, and written to
    /// <c>legal-acceptance.dat</c>). The dictionary additively layers
    /// each accepted version: a row at <c>"eula": "2026-05-14.v1"</c> means
    /// the user has accepted the EULA version effective 2026-05-14, never
    /// expires, because the EULA acceptance is recorded against the version
    /// itself.
    /// </summary>
    private class AcceptanceRecord
    {
        [JsonPropertyName("license_key")]
        public string? LicenseKey { get; set; }

        /// <summary>
        /// Unix seconds in UTC, set on every RecordAcceptanceAsync call.
        /// </summary>
        [JsonPropertyName("last_accepted_at_utc")]
        public long LastAcceptedAtUtc { get; set; }

        /// <summary>
        /// Keyed by document type and holding one version per type, so a later acceptance replaces
        /// the earlier one.
        /// </summary>
        [JsonPropertyName("accepted")]
        public Dictionary<string, string> Accepted { get; set; } = [];
    }
}
