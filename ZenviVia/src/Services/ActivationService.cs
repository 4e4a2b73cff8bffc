/*
 * Manages desktop license activation against a remote license server and decides whether this
 * install counts as activated, re-reading durable files on every query. Each request first claims
 * a numbered attempt, recorded as pending in an attempt fence file. The server's answer is
 * committed only if that attempt is still pending, is above the last recorded disposition, and the
 * saved license key is unchanged. Success writes an allowed disposition to the fence and then the
 * protected activation cache; a confirmed denial writes a separate denial marker, the fence and a
 * cleared cache, and also latches the denial in memory; any other outcome only drops the pending
 * entry. Reads build an ActivationView snapshot and derive state, errors and entitlements from it,
 * honouring a cached activation for up to 14 days after its last verification. When a mobile-sync
 * mutation gate is supplied, reads and commits hold it around the license reload and file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenviVia.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Serves both the mobile-sync activation context and the Business entitlement interfaces from the
/// same durable view, so sync capture and entitlement checks see the same license and cache data.
/// </summary>
public class ActivationService : IMobileSyncActivationContext, IBusinessEntitlement
{
    /// <summary>
    /// Age of the last verification at which EnsureActivatedAsync starts a background re-verify
    /// while still trusting the cache. Because this is shorter than the grace window, a healthy
    /// install refreshes well before its cache stops being usable.
    /// </summary>
    private static readonly TimeSpan ReverifyInterval = TimeSpan.FromDays(7);
    /// <summary>
    /// Length of the offline window. A cache verified at Unix second T stays usable while the clock
    /// reads no later than T plus 14 days; it is compared inclusively in IsUsableCachedActivation.
    /// </summary>
    private const int GraceDays = 14;
    /// <summary>
    /// First backoff step after a Business recheck leaves the entitlement Unknown. Each further
    /// miss doubles it until BusinessRecheckMaxRetry caps it.
    /// </summary>
    internal static readonly TimeSpan BusinessRecheckFirstRetry = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan BusinessRecheckMaxRetry = TimeSpan.FromHours(1);
    /// <summary>
    /// The three legal values of the fence's authority_disposition. The fence loader rejects any
    /// other string as invalid.
    /// </summary>
    private const string ActivationAuthorityNone = "none";
    private const string ActivationAuthorityAllowed = "allowed";
    private const string ActivationAuthorityDenied = "denied";
    /// <summary>
    /// Used when a 403 or 404 lacks the license server's error body. The attempt is then resolved
    /// as transient, and the cache and fence authority are left as they were.
    /// </summary>
    internal const string UnconfirmedDenialMessage =
        "The license server's answer couldn't be confirmed, so your license record wasn't changed. " +
        "A proxy, firewall or VPN may have answered instead. Try again in a moment.";
    /// <summary>
    /// The only fence format the loader accepts. A file holding any other version, including 0, is
    /// treated as unreadable, so IsLegacy can only arise from a missing file.
    /// </summary>
    private const int ActivationAttemptFenceFormatVersion = 3;
    // Default activation endpoint. Override via the ZENVIVIA_API_BASE
    // environment variable, e.g. for testing against localhost.
    public const string FallbackApiBase = "https://api.license-server.example";

    /// <summary>
    /// Source of the durable license key; every read and commit calls ReloadDurableLicenseKey
    /// rather than keeping a copy of the key here.
    /// </summary>
    private readonly DataService _data;
    private readonly LicenseService _license;
    private readonly DeviceFingerprintService _device;
    private readonly ILogger<ActivationService> _log;
    private readonly HttpClient _http;
    /// <summary>
    /// The three protected files (cache, attempt fence, denial marker) together form the durable
    /// authority. The last two sit beside the mobile-sync writer lease file.
    /// </summary>
    private readonly string _cachePath;
    private readonly string _activationAttemptFencePath;
    private readonly string _activationDenialMarkerPath;
    private readonly string _apiBase;
    /// <summary>
    /// Optional. When null, the gate waits are skipped and only _stateLock serialises access.
    /// </summary>
    private readonly MobileSyncMutationGate? _mobileSyncMutationGate;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Injected writers default to the atomic durable writer. They let a caller substitute the
    /// write of each authority file separately, for example to make one of them throw.
    /// </summary>
    private readonly Action<string, byte[]> _writeActivationCache;
    private readonly Action<string, byte[]> _writeActivationAttemptFence;
    private readonly Action<string, byte[]> _writeActivationDenialMarker;

    /// <summary>
    /// Guards the in-memory fields below and the disk reload of the cache. It is always taken after
    /// the mutation gate, never before it.
    /// </summary>
    private readonly object _stateLock = new();
    private ActivationCache _cache = new();
    /// <summary>
    /// In-memory state is only trusted for the license whose hash sits in _stateLicenseKeyHash.
    /// EffectiveState reports Unknown when the hashes differ.
    /// </summary>
    private ActivationState _state;
    private string? _lastError;
    /// <summary>
    /// Empty string means the in-memory state belongs to no license. HashLicenseKey also returns
    /// empty for a blank key.
    /// </summary>
    private string _stateLicenseKeyHash = "";
    /// <summary>
    /// Process-local denial latch set by CommitDefinitiveDenialAsync before it writes anything to
    /// disk. A denial therefore holds for the life of the process even if both authority files fail
    /// to save, until a newer durable disposition for the same license overrides it.
    /// </summary>
    private long _volatileDeniedAttempt;
    private ActivationState? _volatileDeniedState;
    private string? _volatileDeniedError;
    private string _volatileDeniedLicenseKeyHash = "";

    // Business entitlement recheck state (see JoinOrStartBusinessRecheck).
    private readonly object _businessRecheckLock = new();
    /// <summary>
    /// The single shared Business recheck. While it is running, callers join it instead of starting
    /// another.
    /// </summary>
    private Task? _businessRecheck;
    /// <summary>
    /// Earliest time a new recheck may start. MinValue means there is no wait.
    /// </summary>
    private DateTimeOffset _businessRecheckNotBefore = DateTimeOffset.MinValue;
    /// <summary>
    /// Consecutive rechecks that left Business Unknown. It is capped at 16 and drives the backoff
    /// doubling.
    /// </summary>
    private int _businessRecheckMisses;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange the first time an authority file is found unreadable, so
    /// that warning is logged at most once per instance.
    /// </summary>
    private int _unreadableAuthorityLogged;

    /// <summary>
    /// Each of these getters takes its own fresh durable view. Reading State and then LastError can
    /// therefore observe two different snapshots if a commit lands in between.
    /// </summary>
    public ActivationState State                    => EffectiveState(ReadDurableView());
    public string?         LastError                => EffectiveError(ReadDurableView());

    // Without a MobileSyncMutationGate there is no sync to fence.
    public ActivationService(DataService data, LicenseService license, DeviceFingerprintService device,
        ILogger<ActivationService> log)
        : this(
            data, license, device, log, mobileSyncMutationGate: null,
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            Environment.GetEnvironmentVariable("ZENVIVIA_API_BASE")?.TrimEnd('/')
                ?? FallbackApiBase)
    {
    }

    // When a gate is wired, activation reads serialize with mobile-sync
    // capture and mutation.
    public ActivationService(
        DataService data, LicenseService license, DeviceFingerprintService device,
        ILogger<ActivationService> log, MobileSyncMutationGate? mobileSyncMutationGate)
        : this(
            data, license, device, log, mobileSyncMutationGate,
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            Environment.GetEnvironmentVariable("ZENVIVIA_API_BASE")?.TrimEnd('/')
                ?? FallbackApiBase)
    {
    }

    /// <summary>
    /// Shared constructor. It validates the dependencies, derives the three file paths from the
    /// home data folder, fills in defaults for the clock and the writers, and loads the cache once.
    /// Nothing is written at construction.
    /// </summary>
    internal ActivationService(
        DataService data, LicenseService license, DeviceFingerprintService device,
        ILogger<ActivationService> log, MobileSyncMutationGate? mobileSyncMutationGate, HttpClient http, string apiBase,
        Func<DateTimeOffset>? utcNow = null, Action<string, byte[]>? activationCacheWriter = null,
        Action<string, byte[]>? activationAttemptFenceWriter = null,
        Action<string, byte[]>? activationDenialMarkerWriter = null)
    {
        _data       = data    ?? throw new ArgumentNullException(nameof(data));
        _license    = license ?? throw new ArgumentNullException(nameof(license));
        _device     = device  ?? throw new ArgumentNullException(nameof(device));
        _log        = log     ?? throw new ArgumentNullException(nameof(log));
        _mobileSyncMutationGate = mobileSyncMutationGate;

        // Cache (activation.dat) sits in the home data folder.
        _cachePath = Path.Combine(data.HomeDataFolder, "activation.dat");
        // The fence and denial marker paths come from the mobile-sync writer lease path, so they
        // follow that folder layout rather than sitting next to activation.dat.
        _activationAttemptFencePath = ActivationAttemptFencePathForDataFolder(data.HomeDataFolder);
        _activationDenialMarkerPath = ActivationDenialMarkerPathForDataFolder(data.HomeDataFolder);

        // A trailing slash is trimmed so the endpoint paths appended later, such as
        // "/api/activate", never produce a double slash.
        _apiBase    = !string.IsNullOrWhiteSpace(apiBase)
            ? apiBase.TrimEnd('/')
            : throw new ArgumentException("Activation API base is required.", nameof(apiBase));
        _http       = http ?? throw new ArgumentNullException(nameof(http));
        // HttpClient sends no user agent by default; set one when none is configured.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviVia/desktop");
        // All grace, reverify and backoff comparisons go through this clock, so an injected clock
        // controls every time-based decision.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _writeActivationCache = activationCacheWriter ?? DurableFile.WriteAllBytesAtomic;
        _writeActivationAttemptFence = activationAttemptFenceWriter ?? DurableFile.WriteAllBytesAtomic;
        _writeActivationDenialMarker = activationDenialMarkerWriter ?? DurableFile.WriteAllBytesAtomic;
        // Only the cache is preloaded. The fence and marker are read on demand by each view, so an
        // unreadable authority file doesn't stop construction.
        LoadCache();
    }

    /// <summary>
    /// Both checks run against one snapshot. The effective state must be Activated, and the cache
    /// must also be usable, meaning it is bound to the current key, not denied, authority-allowed
    /// and within grace.
    /// </summary>
    public bool IsActivated
    {
        get
        {
            var view = ReadDurableView();
            return EffectiveState(view) == ActivationState.Activated
                && IsUsableCachedActivation(view);
        }
    }
    public bool IsLocked => !IsActivated;
    public string LicenseKey => ReadDurableView().LicenseKey;
    // A bare check that a durable license key exists, unlike IsActivated.
    public bool HasSavedLicenseKey => !string.IsNullOrWhiteSpace(ReadDurableView().LicenseKey);
    /// <summary>
    /// Unlike IsActivated, this ignores the grace window and any denial. It only requires fence
    /// authority and a cache carrying an activation id and household id for the current key.
    /// </summary>
    public bool HasCachedActivation
    {
        get
        {
            var view = ReadDurableView();
            return IsAuthorityCacheAllowed(view)
                && IsLicenseBoundActivation(view.Cache, view.LicenseKey);
        }
    }

    // True when an activation bound to the current license is cached and the effective
    // state is not one of the definitive denials (no key, not found, inactive, device cap).
    public bool CanReceiveExtensionCapturesWhileLocked
    {
        get
        {
            var view = ReadDurableView();
            if (IsAuthorityCacheAllowed(view)
                && IsLicenseBoundActivation(view.Cache, view.LicenseKey))
            {
                var state = EffectiveState(view);
                return state != ActivationState.NoLicenseKey
                    && state != ActivationState.LicenseNotFound
                    && state != ActivationState.LicenseInactive
                    && state != ActivationState.DeviceCapReached;
            }
            return false;
        }
    }
    public string DeviceId        => _device.DeviceId;
    public string DeviceName      => _device.DeviceName;

    /// <summary>Household id cached for the exact current license. Empty until then.</summary>
    public string HouseholdId
    {
        get
        {
            var view = ReadDurableView();
            return IsExactLicenseMetadata(view.Cache, view.LicenseKey)
                ? view.Cache.HouseholdId ?? ""
                : "";
        }
    }

    /// <summary>
    /// Returns the household id only while the cached activation is fully usable; otherwise it
    /// returns an empty household with the current key. A caller already inside the mutation gate
    /// must pass true, or the blocking wait in ReadDurableView would deadlock.
    /// </summary>
    public MobileSyncActivationSnapshot CaptureMobileSyncActivation(bool mutationGateAlreadyHeld = false)
    {
        var view = ReadDurableView(mutationGateAlreadyHeld);
        string householdId = IsUsableCachedActivation(view)
            ? view.Cache.HouseholdId ?? ""
            : "";
        return new MobileSyncActivationSnapshot(view.LicenseKey, householdId);
    }

    // Cached from the last successful activation; empty until then.
    public string Tier => BoundCacheOrEmpty(ReadDurableView()).Tier ?? "";

    /// <summary>Business capability: Unknown when the cached activation omits `business`.
    /// Never derived from Tier.</summary>
    public BusinessAccess BusinessAccess => BusinessAccessFor(ReadDurableView());

    /// <summary>
    /// Returns NotIncluded whenever any denial applies or the cache isn't within grace for the
    /// current key. This check looks at the cache's own grace window, not at fence authority. Only
    /// after that does the cached tri-state flag map directly to Included, NotIncluded or Unknown.
    /// </summary>
    private BusinessAccess BusinessAccessFor(ActivationView view)
    {
        if (EffectiveDeniedState(view) is not null
            || !IsUsableCachedActivation(view.Cache, view.LicenseKey))
            return BusinessAccess.NotIncluded;
        return view.Cache.Business switch
        {
            true => BusinessAccess.Included,
            false => BusinessAccess.NotIncluded,
            null => BusinessAccess.Unknown,
        };
    }

    /// <summary>When the Business entitlement is Unknown, joins (or starts) exactly one shared
    /// re-verify, detached from the caller and retried on a bounded exponential backoff; a later
    /// caller re-joins only when that backoff has elapsed. Cancelling the returned task does not
    /// cancel the shared re-verify.</summary>
    public Task RecheckIfUnknownAsync(CancellationToken ct = default)
    {
        // The BusinessAccess read takes a full durable view, and it happens before any lock is
        // held.
        if (BusinessAccess != BusinessAccess.Unknown) return Task.CompletedTask;
        var recheck = JoinOrStartBusinessRecheck();
        // A null result means a backoff is still running, and the caller returns at once.
        // WaitAsync applies ct only to this caller's wait, never to the shared task.
        return recheck is null ? Task.CompletedTask : recheck.WaitAsync(ct);
    }

    // Returns the in-flight recheck, or starts one if none is running AND the backoff has elapsed.
    private Task? JoinOrStartBusinessRecheck()
    {
        lock (_businessRecheckLock)
        {
            // Joins any task that hasn't completed, whatever its backoff. A completed task falls
            // through to the backoff check.
            if (_businessRecheck is { IsCompleted: false })
                return _businessRecheck;
            // Example: after the third miss the backoff is four minutes, so a caller two minutes
            // later gets null and no request is made.
            if (_utcNow() < _businessRecheckNotBefore)
                return null;
            // Task.Run: detached from the caller.
            _businessRecheck = Task.Run(RecheckUnknownBusinessAsync);
            return _businessRecheck;
        }
    }

    /// <summary>
    /// Runs one re-verify, then re-reads the entitlement and updates the backoff under its lock.
    /// Any exception is logged rather than thrown, because JoinOrStartBusinessRecheck callers can
    /// return without awaiting the task.
    /// </summary>
    private async Task RecheckUnknownBusinessAsync()
    {
        // Failures around the re-verify would otherwise surface as an unobserved faulted task
        // the fire-and-forget caller never awaits. Contain and count it as a miss.
        try { await ReVerifyAsync(CancellationToken.None); }
        catch (Exception ex) { _log.LogWarning(ex, "The Business entitlement recheck failed; Business stays closed until it is confirmed."); }

        // If the entitlement can't be read, it counts as still Unknown, so the backoff grows
        // rather than resetting.
        bool stillUnknown;
        try { stillUnknown = BusinessAccess == BusinessAccess.Unknown; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not read the Business entitlement after its recheck.");
            stillUnknown = true;
        }

        lock (_businessRecheckLock)
        {
            if (stillUnknown)
            {
                // Capping the counter at 16 keeps it from growing without limit; the shift below
                // is capped separately at 10.
                _businessRecheckMisses = Math.Min(_businessRecheckMisses + 1, 16);
                // Misses 1 through 6 give 1, 2, 4, 8, 16 and 32 minutes. The seventh would give 64
                // minutes, so the one-hour cap applies from then on. Limiting the shift to 10
                // keeps one minute in ticks (600,000,000) shifted left well inside a long.
                var backoff = TimeSpan.FromTicks(Math.Min(
                    BusinessRecheckFirstRetry.Ticks << Math.Min(_businessRecheckMisses - 1, 10),
                    BusinessRecheckMaxRetry.Ticks));
                _businessRecheckNotBefore = _utcNow() + backoff;
            }
            else
            {
                // A resolved entitlement, whether Included or NotIncluded, clears the backoff, so
                // a later Unknown starts again at one minute.
                _businessRecheckMisses = 0;
                _businessRecheckNotBefore = DateTimeOffset.MinValue;
            }
        }
    }

    // Cached from the last successful activation.
    public int SlotsUsed => BoundCacheOrEmpty(ReadDurableView()).SlotsUsed;
    /// <summary>
    /// Like SlotsUsed, this reads from BoundCacheOrEmpty. After a denial it shows the counts from
    /// the denial payload, because the denial commit stamps the cache with the current key hash.
    /// </summary>
    public int SlotsTotal => BoundCacheOrEmpty(ReadDurableView()).SlotsTotal;
    public IReadOnlyList<ActivationEntry> Activations =>
        BoundCacheOrEmpty(ReadDurableView()).Activations ?? new List<ActivationEntry>();

    /// <summary>
    /// Zero, which is what a denial commit or a fresh cache holds, reads as never verified and
    /// returns null.
    /// </summary>
    public DateTime? LastVerifiedAt
    {
        get
        {
            var cache = BoundCacheOrEmpty(ReadDurableView());
            return cache.LastVerifiedAtUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(cache.LastVerifiedAtUnix).UtcDateTime
                : null;
        }
    }

    /// <summary>
    /// This is null when LastVerifiedAt is null. It reports the same inclusive limit that
    /// IsUsableCachedActivation enforces.
    /// </summary>
    public DateTime? GraceExpiresAt => LastVerifiedAt?.AddDays(GraceDays);

    /// <summary>
    /// Despite its name, this returns true for any fully usable cached activation, including one
    /// verified moments ago.
    /// </summary>
    public bool IsInGracePeriod()
    {
        return IsUsableCachedActivation(ReadDurableView());
    }

    /// <summary>
    /// Reads local state first. If the cache is usable it returns without a network wait, at most
    /// starting background work; otherwise it awaits a full activation request.
    /// </summary>
    public async Task EnsureActivatedAsync(CancellationToken ct = default)
    {
        var preparation = await PrepareEnsureAsync(ct);
        // A blank key means PrepareEnsureAsync has already set the NoLicenseKey state and message,
        // so there is nothing to send.
        if (string.IsNullOrWhiteSpace(preparation.LicenseKey)) return;

        // When Business is Unknown and a recheck is started or joined, that recheck already calls
        // ReVerifyAsync. The separate stale-cache re-verify runs only when no recheck was returned
        // and the cache is at least seven days old.
        if (preparation.UsedCachedActivation)
        {
            // Kick off background re-verify if stale, but don't block — servers
            // can be slow on first call.
            if ((BusinessAccess == BusinessAccess.Unknown ? JoinOrStartBusinessRecheck() : null) is null
                && preparation.ShouldReverify)
                _ = Task.Run(() => CallActivateAsync(preparation.LicenseKey, CancellationToken.None));
            return;
        }

        // Only the path without a usable cache blocks on the server. The caller's token flows into
        // the claim and into the HTTP request.
        await CallActivateAsync(preparation.LicenseKey, ct);
    }

    /// <summary>
    /// Unlike EnsureActivatedAsync, this always contacts the server when a key exists, however
    /// fresh the cache is.
    /// </summary>
    public async Task ReVerifyAsync(CancellationToken ct = default)
    {
        var licenseKey = await PrepareLicenseRequestAsync(ct);
        if (string.IsNullOrWhiteSpace(licenseKey)) return;

        await CallActivateAsync(licenseKey, ct);
    }

    /// <summary>
    /// Deactivation is not fenced by an attempt number. The license read at the start is the only
    /// guard, and the commit below checks that the same key is still saved before touching the
    /// cache.
    /// </summary>
    public async Task<DeactivateOutcome> DeactivateAsync(string deviceId, CancellationToken ct = default)
    {
        var licenseAtStart = await CurrentDurableLicenseAsync(ct);
        if (string.IsNullOrWhiteSpace(licenseAtStart))
            return new DeactivateOutcome(false, "No license key on file.", null);

        try
        {
            // The key captured at start is sent, not a fresh read, so the server request and the
            // commit check refer to the same license.
            var resp = await _http.PostAsJsonAsync(
                _apiBase + "/api/deactivate",
                new { license_key = licenseAtStart, device_id = deviceId }, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                _log.LogWarning("Deactivate failed: server returned {Status}: {Body}",
                    (int)resp.StatusCode, Truncate(body, 200));
                return new DeactivateOutcome(false, ErrorCopy.CouldntFinish(
                    "Removing that device",
                    "Nothing changed on this computer.",
                    "Reload the page to see the current device list, then try again — removing a device that's " +
                        "already gone is harmless."), null);
            }

            // A null body still counts as success. The cache is left untouched and the outcome
            // carries a null Refreshed value.
            var json = await resp.Content.ReadFromJsonAsync<ActivateResponse>(cancellationToken: ct);
            if (json is not null)
            {
                // Passing a null state and null error keeps the in-memory state and message
                // unchanged; only the slot counts and device list are saved.
                if (!await CommitForLicenseAsync(licenseAtStart, cache =>
                {
                    cache.SlotsUsed = json.SlotsUsed;
                    cache.SlotsTotal = json.SlotsTotal;
                    // A response household that differs from the cached one throws inside the
                    // commit. That exception lands in the catch below, so the cache is not
                    // rewritten and the caller gets a failure outcome.
                    var householdId = FirstNonBlank(json.HouseholdId, json.CustomerId);
                    if (householdId is not null
                        && !string.Equals(householdId, cache.HouseholdId, StringComparison.Ordinal))
                        throw new InvalidDataException("The deactivate response belonged to another household.");
                    cache.Activations = json.Activations ?? new List<ActivationEntry>();
                }, persist: true, state: null, error: null, ct))
                {
                    return new DeactivateOutcome(
                        false,
                        "The saved license changed while the device was being removed. Refresh activation before trying again.",
                        null);
                }
            }

            // Reached both after a committed refresh and when the body was null.
            return new DeactivateOutcome(true, "Device removed.", json);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Deactivate network error");
            return new DeactivateOutcome(false, ErrorCopy.CouldntFinish(
                "Removing that device",
                "Nothing on this computer changed. We couldn't reach the server, so we can't confirm whether " +
                    "that device was removed.",
                "Check your connection, then reload the page to see the current device list — removing a device " +
                    "that's already gone is harmless."), null);
        }
    }

    // ---- Internals ---------------------------------------------------------

    private async Task CallActivateAsync(string key, CancellationToken ct)
    {
        // Claiming happens before the try below, so a claim failure, such as an I/O error reading
        // an authority file, propagates out of this method instead of being resolved as a network
        // error.
        var attempt = await ClaimActivationAttemptAsync(key, ct);
        if (!attempt.HasValue)
        {
            _log.LogInformation("Skipping an activation request for a license that is no longer current.");
            return;
        }

        // Device identity is read after the claim. A blank device name falls back to the machine
        // name so the request always names the device.
        var deviceId = _device.DeviceId;
        var deviceName = _device.DeviceName;
        if (string.IsNullOrWhiteSpace(deviceName))
            deviceName = Environment.MachineName;
        // These two flags decide what the final catch does. Once an authoritative answer has
        // arrived, a later failure must not be downgraded to a transient result; and once
        // transient resolution has been tried, it is not retried.
        bool authoritativeResponseReceived = false;
        bool transientDispositionAttempted = false;

        try
        {
            // The request body uses the snake_case field names that the activation endpoint reads.
            using var request = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/api/activate")
            {
                Content = JsonContent.Create(new
                {
                    license_key   = key,
                    device_id     = deviceId,
                    device_name   = deviceName,
                    machine_os    = _device.MachineOs,
                }),
            };
            // Reading headers first lets the status be classified before the body is read, so an
            // unreadable body on a 409, 403 or 404 can still be handled below.
            using var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var statusCode = (int)resp.StatusCode;
            // A 409 is authoritative on its status alone. A 403 or 404 becomes authoritative only
            // after its body has been checked further down.
            authoritativeResponseReceived = statusCode == StatusCodes.Status409Conflict;
            var denialShapedStatus = statusCode is
                StatusCodes.Status403Forbidden or StatusCodes.Status404NotFound;
            string body;
            try
            {
                // The body is read as bytes and decoded as UTF-8 with any leading byte-order mark
                // removed, so the JSON parser sees plain text.
                var rawBody = await resp.Content.ReadAsByteArrayAsync(ct);
                body = Encoding.UTF8.GetString(rawBody).TrimStart('\uFEFF');
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (authoritativeResponseReceived || denialShapedStatus)
            {
                _log.LogWarning(ex, "The activation server returned terminal status {Status}, but its optional response body could not be read.", statusCode);
                // Only a denial-shaped or 409 status reaches this point. The empty body then fails
                // the denial-body check for 403 and 404, while a 409 still yields a device-cap
                // denial with the default message.
                body = "";
            }

            // Any 2xx status is parsed as a grant. Parse errors are swallowed and then show up as
            // a null response.
            if (resp.IsSuccessStatusCode)
            {
                ActivateResponse? ok = null;
                try { ok = JsonSerializer.Deserialize<ActivateResponse>(body); } catch { }
                var activationId = NonBlank(ok?.ActivationId);
                var householdId = NonBlank(ok?.HouseholdId);
                // A grant must carry ok=true and non-blank activation and household ids. Anything
                // less resolves as transient, so cached authority is kept unchanged.
                if (ok == null || !ok.Ok || activationId is null || householdId is null)
                {
                    transientDispositionAttempted = true;
                    await CommitTransientFailureAsync(key, attempt.Value, "Server returned an unexpected activation response.", ct);
                    return;
                }
                // Set before the commit, so if committing throws, the outer catch logs the failure
                // and the pending attempt stays recorded. Cached authority then reads as locked
                // until a later request settles it.
                authoritativeResponseReceived = true;
                try
                {
                    // LastVerifiedAtUnix is stamped from the injected clock, which restarts the
                    // 14-day grace window from this moment.
                    var committed = await CommitForActivationAttemptAsync(key, attempt.Value, cache =>
                    {
                        cache.ActivationId = activationId;
                        cache.HouseholdId = householdId;
                        cache.VerifiedLicenseKeyHash = HashLicenseKey(key);
                        cache.Tier = ok.Tier;
                        cache.Business = ok.Business;
                        cache.SlotsUsed = ok.SlotsUsed;
                        cache.SlotsTotal = ok.SlotsTotal;
                        cache.Activations = ok.Activations ?? new List<ActivationEntry>();
                        cache.LastVerifiedAtUnix = _utcNow().ToUnixTimeSeconds();
                    }, persist: true, state: ActivationState.Activated, error: null, ct);
                    // False means the saved key changed, the attempt is no longer pending, or a
                    // newer disposition has been recorded. The response is then dropped.
                    if (!committed)
                        _log.LogInformation("Ignoring an activation response for a license that is no longer current.");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Activation succeeded, but its authority disposition could not be persisted; activation remains fail-closed.");
                }
                return;
            }

            // The denial body is parsed only to check its error code and to supply a message,
            // household and payload for the denial commit.
            ActivateResponse? deny = null;
            try { deny = JsonSerializer.Deserialize<ActivateResponse>(body); } catch { }
            // CDN, cache, and rate-limit responses can reuse action-shaped status
            // codes without the server's error body. Only status plus that body is
            // authority to deny; otherwise preserve the last known-good state.
            if (denialShapedStatus && !IsLicenseServerDenial(statusCode, deny))
            {
                _log.LogWarning(
                    "Activation got status {Status} without the license server's denial body; treating it as transient: {Body}",
                    statusCode, Truncate(body, 200));
                transientDispositionAttempted = true;
                await CommitTransientFailureAsync(key, attempt.Value, UnconfirmedDenialMessage, ct);
                return;
            }
            // From here on a 403 or 404 carries the server's own error code. An exception during
            // the denial commit is therefore logged, not turned into a transient result.
            if (denialShapedStatus)
                authoritativeResponseReceived = true;
            // Each definitive denial maps to its own state. Only a 409 keeps the household id,
            // taken from household_id or else customer_id in the denial body.
            switch (statusCode)
            {
                case StatusCodes.Status404NotFound:
                    await CommitDefinitiveDenialAsync(key, attempt.Value, ActivationState.LicenseNotFound,
                        "We couldn't find this license key on file. Double-check the key in your welcome email, or contact help@license-server.example.",
                        householdId: null, payload: deny, ct);
                    return;
                case StatusCodes.Status403Forbidden:
                    await CommitDefinitiveDenialAsync(key, attempt.Value, ActivationState.LicenseInactive,
                        $"This license is no longer active (status: {deny?.Status}). Contact help@license-server.example if this is unexpected.",
                        householdId: null, payload: deny, ct);
                    return;
                case StatusCodes.Status409Conflict:
                    await CommitDefinitiveDenialAsync(key, attempt.Value, ActivationState.DeviceCapReached,
                        deny?.Message ?? "This license is fully used. Deactivate one device below to free a slot.",
                        FirstNonBlank(deny?.HouseholdId, deny?.CustomerId), deny, ct);
                    return;
                default:
                    // Any other status, including 5xx and unlisted 4xx responses, is treated as
                    // transient with a generic retry message.
                    _log.LogWarning("Activation failed: server returned {Status}: {Body}", statusCode, Truncate(body, 200));
                    transientDispositionAttempted = true;
                    await CommitTransientFailureAsync(key, attempt.Value,
                        "Nothing on your computer changed. Try again in a moment.", ct);
                    return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The fence still lists this attempt as pending, so IsAuthorityCacheAllowed keeps
            // reporting the cache as not allowed.
            if (authoritativeResponseReceived)
            {
                _log.LogError(ex, "The activation server returned an authoritative result, but its disposition could not be committed; activation remains fail-closed.");
                return;
            }
            // The transient commit catches everything except cancellation, so this branch is
            // reached only by a cancellation that escapes that commit without ct being cancelled.
            if (transientDispositionAttempted)
            {
                _log.LogError(ex, "A later activation-response cleanup step failed after transient resolution was attempted; activation authority was not retried.");
                return;
            }
            _log.LogWarning(ex, "Activation network error");
            // This covers connection failures and HttpClient timeouts, whose cancellation doesn't
            // come from ct. CancellationToken.None ensures the pending entry is still cleared even
            // if the caller's token is cancelled meanwhile.
            await CommitTransientFailureAsync(key, attempt.Value,
                "Nothing on your computer changed. Check your internet connection and try again.", CancellationToken.None);
        }
    }

    /// <summary>
    /// Resolves an attempt without writing the cache (persist: false). The only durable change is
    /// removing this attempt's pending entry from the fence.
    /// </summary>
    private async Task CommitTransientFailureAsync(string expectedLicense, long expectedAttempt, string message, CancellationToken ct)
    {
        try
        {
            // The state becomes Activated if the cache is still within grace for this key,
            // LockedGraceExpired if it is bound but past grace, and NetworkError otherwise. The
            // error is the grace-expired text only in the bound-but-expired case; otherwise it is
            // the supplied message, even when the state is Activated.
            await CommitForActivationAttemptAsync(expectedLicense, expectedAttempt, cache => { }, persist: false,
                stateSelector: cache => IsUsableCachedActivation(cache, expectedLicense) ? ActivationState.Activated :
                    IsLicenseBoundActivation(cache, expectedLicense) ? ActivationState.LockedGraceExpired : ActivationState.NetworkError,
                errorSelector: cache => IsLicenseBoundActivation(cache, expectedLicense) && !IsUsableCachedActivation(cache, expectedLicense)
                    ? $"BrimeMex Money has been offline for more than {GraceDays} days. Reconnect to the internet to refresh your license."
                    : message, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Could not durably resolve transient activation attempt {Attempt}; activation remains fail-closed.", expectedAttempt);
        }
    }

    /// <summary>
    /// Allocates the next attempt number for the key and records it as pending in the fence. It
    /// returns null when the saved key no longer matches, so a request started for an old key is
    /// never sent.
    /// </summary>
    private async Task<long?> ClaimActivationAttemptAsync(string expectedLicense, CancellationToken ct)
    {
        bool gateHeld = false;
        try
        {
            if (_mobileSyncMutationGate is not null)
            {
                await _mobileSyncMutationGate.WaitAsync(ct);
                gateHeld = true;
            }

            // The key is reloaded under the gate, and the cache is reloaded under the state lock,
            // so the number and the comparison below come from one consistent read.
            var durableLicense = _license.ReloadDurableLicenseKey();
            lock (_stateLock)
            {
                // The cache is refreshed before the key check, so even a skipped claim leaves
                // _cache in line with disk.
                _cache = LoadCacheFromDisk();
                if (!string.Equals(durableLicense, expectedLicense, StringComparison.Ordinal))
                    return null;
                // I/O failures rethrow here so a locked file aborts the claim; only content that
                // can't be parsed is treated as unreadable.
                var (loadedFence, fenceUnreadable) = TryLoadActivationAttemptFence(rethrowIoFailure: true);
                var fence = loadedFence;
                var denial = TryLoadActivationDenialMarker(rethrowIoFailure: true);
                // Neither file can be trusted. A fresh version-3 fence is built with no authority,
                // and its counter starts at no less than the current Unix time in milliseconds, so
                // the next number exceeds any counter the lost file could have held as long as
                // those stayed below that time.
                if (fenceUnreadable || denial.unreadable)
                {
                    fence = new ActivationAttemptFence
                    {
                        FormatVersion = ActivationAttemptFenceFormatVersion,
                        HighestAttempt = Math.Max(
                            fenceUnreadable ? 0 : fence.HighestAttempt,
                            _utcNow().ToUnixTimeMilliseconds()),
                        RequestLicenseKeyHash = HashLicenseKey(expectedLicense)
                    };
                    if (denial.unreadable)
                        denial.marker = new ActivationDenialMarker();
                }
                // Negative counters, or counters at long.MaxValue where adding 1 would overflow,
                // stop the claim with an exception rather than wrapping around.
                if (_cache.ActivationAttempt < 0 || fence.HighestAttempt < 0 || denial.marker.Attempt < 0
                    || _cache.ActivationAttempt == long.MaxValue
                    || fence.HighestAttempt == long.MaxValue
                    || denial.marker.Attempt == long.MaxValue)
                    throw new InvalidDataException("The activation attempt counter is invalid or exhausted.");
                // The next number is one above the highest value seen in the cache, the fence and
                // the denial marker. Example: cache 4, fence 7, marker 5 gives 8.
                var attempt = Math.Max(
                    Math.Max(_cache.ActivationAttempt, fence.HighestAttempt),
                    denial.marker.Attempt) + 1;
                var updatedFence = fence.Clone();
                updatedFence.FormatVersion = ActivationAttemptFenceFormatVersion;
                updatedFence.HighestAttempt = attempt;
                updatedFence.RequestLicenseKeyHash = HashLicenseKey(expectedLicense);
                // Pending entries at or below the latest disposition are already settled and are
                // pruned before the new one is added.
                var currentDispositionAttempt = Math.Max(updatedFence.AuthorityAttempt, denial.marker.Attempt);
                // Older pending entries above the disposition stay, so their late responses can
                // still commit; CommitForLicenseAsync looks each one up by number.
                updatedFence.PendingAttempts.RemoveAll(pending => pending.Attempt <= currentDispositionAttempt);
                updatedFence.PendingAttempts.Add(new ActivationPendingAttempt
                {
                    Attempt = attempt,
                    LicenseKeyHash = HashLicenseKey(expectedLicense)
                });
                // Grandfathering: an install with no fence file, no marker, a cache never stamped
                // with an attempt and a usable cache gets an allowed disposition at attempt 0.
                // That matches the cache's ActivationAttempt of 0.
                if (fence.IsLegacy && denial.marker.IsEmpty && _cache.ActivationAttempt == 0 && IsUsableCachedActivation(_cache, expectedLicense))
                {
                    updatedFence.AuthorityDisposition = ActivationAuthorityAllowed;
                    updatedFence.AuthorityAttempt = 0;
                    updatedFence.AuthorityLicenseKeyHash = HashLicenseKey(expectedLicense);
                    updatedFence.DeniedState = null;
                    updatedFence.Error = null;
                }
                // An unreadable fence is copied aside and then overwritten by the save below. An
                // unreadable marker is moved aside only after the new fence is saved.
                if (fenceUnreadable)
                    SetAsideUnreadableAuthorityFile(_activationAttemptFencePath, move: false);
                SaveActivationAttemptFence(updatedFence);
                if (denial.unreadable)
                    SetAsideUnreadableAuthorityFile(_activationDenialMarkerPath, move: true);
                // The view is built from the updated fence, which already lists this attempt as
                // pending. The usability check therefore sees a pending attempt above the recorded
                // disposition.
                _state = IsUsableCachedActivation(new ActivationView(
                    expectedLicense, _cache.Clone(), _state, _lastError, _stateLicenseKeyHash,
                    updatedFence, denial.marker, _volatileDeniedLicenseKeyHash,
                    _volatileDeniedAttempt, _volatileDeniedState, _volatileDeniedError)) ? ActivationState.Activated : ActivationState.Unknown;
                _lastError = null;
                _stateLicenseKeyHash = HashLicenseKey(expectedLicense);
                return attempt;
            }
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate?.Release();
        }
    }

    /// <summary>
    /// Runs only from the constructor. Later reloads happen inside each view or commit instead.
    /// </summary>
    private void LoadCache()
    {
        lock (_stateLock)
        {
            _cache = LoadCacheFromDisk();
        }
    }

    /// <summary>
    /// A missing, undecryptable or malformed activation.dat yields an empty cache, which no check
    /// treats as bound. The failure is logged rather than thrown.
    /// </summary>
    private ActivationCache LoadCacheFromDisk()
    {
        if (!File.Exists(_cachePath)) return new ActivationCache();

        try
        {
            // A JSON null decodes to null and is also mapped to an empty cache.
            return ReadActivationFile(DurableFile.ReadAllBytesShared(_cachePath)) ?? new ActivationCache();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "activation.dat unreadable — treating as no cache");
            return new ActivationCache();
        }
    }

    /// <summary>
    /// The file holds protected bytes. DataProtector unprotects them to JSON text before
    /// deserialising the cache record.
    /// </summary>
    private static ActivationCache? ReadActivationFile(byte[] fileBytes) =>
        JsonSerializer.Deserialize<ActivationCache>(DataProtector.UnprotectString(fileBytes));

    // Rejects activation file bytes that do not decode to an activation record here.
    internal static void ThrowIfActivationFileNotReadableHere(byte[] fileBytes)
    {
        if (ReadActivationFile(fileBytes) is null)
            throw new InvalidDataException("activation.dat does not hold an activation record.");
    }
    /// <summary>
    /// Callers hold _stateLock. The bytes are protected before being handed to the writer, so only
    /// protected bytes reach disk.
    /// </summary>
    private void SaveCacheLocked(ActivationCache cache)
    {
        var bytes = DataProtector.ProtectString(JsonSerializer.Serialize(cache));
        _writeActivationCache(_cachePath, bytes);
    }

    /// <summary>
    /// Both authority file paths are built by appending a suffix to the writer lease path for the
    /// same data folder.
    /// </summary>
    internal static string ActivationAttemptFencePathForDataFolder(string dataFolder)
        => MobileSyncMutationGate.WriterLeasePathForDataFolder(dataFolder) + ".activation-attempt.dat";

    internal static string ActivationDenialMarkerPathForDataFolder(string dataFolder)
        => MobileSyncMutationGate.WriterLeasePathForDataFolder(dataFolder) + ".activation-denial.dat";

    /// <summary>
    /// A missing file returns an empty fence, which IsLegacy recognises. Any other read, decrypt or
    /// parse failure throws InvalidDataException, with the original exception kept as its inner
    /// exception.
    /// </summary>
    private ActivationAttemptFence LoadActivationAttemptFence()
    {
        if (!File.Exists(_activationAttemptFencePath)) return new ActivationAttemptFence();
        try
        {
            var plain = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(_activationAttemptFencePath));
            var fence = JsonSerializer.Deserialize<ActivationAttemptFence>(plain);
            // Consistency rules: the version must be 3, HighestAttempt positive, and pending
            // attempts unique, between AuthorityAttempt and HighestAttempt and tagged with a key
            // hash. A disposition of none must carry no authority data, allowed must carry no
            // denial, and denied must have a positive attempt and one of the three definitive
            // denial states.
            if (fence is null || fence.FormatVersion != ActivationAttemptFenceFormatVersion
                || fence.HighestAttempt <= 0
                || string.IsNullOrWhiteSpace(fence.RequestLicenseKeyHash)
                || fence.PendingAttempts is null
                || fence.PendingAttempts.Any(pending => pending.Attempt <= fence.AuthorityAttempt
                    || pending.Attempt > fence.HighestAttempt || string.IsNullOrWhiteSpace(pending.LicenseKeyHash))
                || fence.PendingAttempts.Select(pending => pending.Attempt).Distinct().Count() != fence.PendingAttempts.Count
                || fence.AuthorityAttempt < 0
                || fence.AuthorityAttempt > fence.HighestAttempt
                || fence.AuthorityDisposition is not (ActivationAuthorityNone or ActivationAuthorityAllowed or ActivationAuthorityDenied)
                || (fence.AuthorityDisposition != ActivationAuthorityNone
                    && string.IsNullOrWhiteSpace(fence.AuthorityLicenseKeyHash))
                || (fence.AuthorityDisposition == ActivationAuthorityNone
                    && (fence.AuthorityAttempt != 0 || fence.AuthorityLicenseKeyHash is not null
                        || fence.DeniedState is not null || fence.Error is not null))
                || (fence.AuthorityDisposition == ActivationAuthorityAllowed
                    && (fence.DeniedState is not null || fence.Error is not null))
                || (fence.AuthorityDisposition == ActivationAuthorityDenied
                    && (fence.AuthorityAttempt <= 0
                        || fence.DeniedState is not (ActivationState.LicenseNotFound
                            or ActivationState.LicenseInactive or ActivationState.DeviceCapReached))))
                throw new InvalidDataException("The activation attempt fence is invalid.");
            return fence;
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            // Wrapping keeps the cause available to IsIoFailure, which separates locked or
            // inaccessible files from corrupt content.
            throw new InvalidDataException(
                "The activation attempt fence is unreadable; activation is blocked to prevent a stale response from committing.", ex);
        }
    }

    /// <summary>
    /// Callers hold _stateLock. The fence is serialised and protected before the injected writer is
    /// called.
    /// </summary>
    private void SaveActivationAttemptFence(ActivationAttemptFence fence)
    {
        var plain = JsonSerializer.Serialize(fence);
        _writeActivationAttemptFence(_activationAttemptFencePath, DataProtector.ProtectString(plain));
    }

    /// <summary>
    /// Same contract as the fence loader: a missing file yields an empty marker, and anything else
    /// that fails becomes InvalidDataException.
    /// </summary>
    private ActivationDenialMarker LoadActivationDenialMarker()
    {
        if (!File.Exists(_activationDenialMarkerPath)) return new ActivationDenialMarker();
        try
        {
            var plain = DataProtector.UnprotectString(DurableFile.ReadAllBytesShared(_activationDenialMarkerPath));
            var marker = JsonSerializer.Deserialize<ActivationDenialMarker>(plain);
            // A valid marker has version 1, a positive attempt, a key hash, and one of
            // LicenseNotFound, LicenseInactive or DeviceCapReached.
            if (marker is null || marker.FormatVersion != 1
                || marker.Attempt <= 0
                || string.IsNullOrWhiteSpace(marker.LicenseKeyHash)
                || marker.State is not (ActivationState.LicenseNotFound or ActivationState.LicenseInactive
                    or ActivationState.DeviceCapReached))
                throw new InvalidDataException("The activation denial marker is invalid.");
            return marker;
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            throw new InvalidDataException(
                "The activation denial marker is unreadable; activation is blocked to prevent restored authority.", ex);
        }
    }

    // Read the fence + denial marker for an activation view. When asked, an InvalidDataException
    // that is really an I/O failure (e.g. a file locked by another process) rethrows; anything
    // else is treated as legacy/unreadable rather than self-destructing the store (BUG-118/BUG-119).
    private (ActivationAttemptFence fence, bool unreadable) TryLoadActivationAttemptFence(bool rethrowIoFailure = false)
    {
        // On an unreadable file this returns an empty fence flagged as unreadable. The flag
        // reaches ActivationView.AuthorityUnreadable, which makes IsAuthorityCacheAllowed return
        // false.
        try { return (LoadActivationAttemptFence(), false); }
        catch (InvalidDataException ex)
        {
            if (rethrowIoFailure && IsIoFailure(ex)) throw;
            LogUnreadableAuthorityOnce(ex);
            return (new ActivationAttemptFence(), true);
        }
    }

    private (ActivationDenialMarker marker, bool unreadable) TryLoadActivationDenialMarker(bool rethrowIoFailure = false)
    {
        try { return (LoadActivationDenialMarker(), false); }
        catch (InvalidDataException ex)
        {
            if (rethrowIoFailure && IsIoFailure(ex)) throw;
            LogUnreadableAuthorityOnce(ex);
            return (new ActivationDenialMarker(), true);
        }
    }

    /// <summary>
    /// True only when the wrapped cause is an I/O or access error. Validation failures, which carry
    /// no inner exception, are never counted as I/O.
    /// </summary>
    private static bool IsIoFailure(InvalidDataException ex) =>
        ex.InnerException is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Exchange returns the previous value, so only the first caller ever sees 0 and logs.
    /// </summary>
    private void LogUnreadableAuthorityOnce(Exception ex)
    {
        if (Interlocked.Exchange(ref _unreadableAuthorityLogged, 1) == 0)
            _log.LogWarning(ex, "An activation authority file is unreadable; activation reads as locked until the license server answers again.");
    }

    // Keep an unreadable fence for diagnosis. The denial marker takes precedence over the attempt
    // fence, so it must be moved aside (not copied) or the recreated fence stays masked by the stale
    // marker indefinitely; an unreadable fence is simply recreated.
    private void SetAsideUnreadableAuthorityFile(string path, bool move)
    {
        if (!File.Exists(path)) return;
        // The copy's name gets a UTC timestamp suffix down to milliseconds, so set-aside files
        // from separate incidents don't overwrite each other.
        var copyPath = path + ".unreadable-" +
            _utcNow().UtcDateTime.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        if (move)
        {
            // The move is not wrapped in a try, so a move failure propagates out of the claim
            // after the new fence has already been saved.
            File.Move(path, copyPath, overwrite: true);
            return;
        }
        try
        {
            File.Copy(path, copyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not keep a copy of the unreadable activation attempt fence.");
        }
    }

    private void SaveActivationDenialMarker(ActivationDenialMarker marker)
    {
        var plain = JsonSerializer.Serialize(marker);
        _writeActivationDenialMarker(
            _activationDenialMarkerPath,
            DataProtector.ProtectString(plain));
    }

    /// <summary>
    /// Overload for commits without an attempt (deactivate). A null state keeps the in-memory state
    /// and message as they are.
    /// </summary>
    private Task<bool> CommitForLicenseAsync(
        string expectedLicense, Action<ActivationCache> mutation, bool persist,
        ActivationState? state, string? error, CancellationToken ct)
    {
        return CommitForLicenseAsync(expectedLicense, expectedAttempt: null, mutation, persist,
            _ => state ?? _state,
            _ => state is null ? _lastError : error, state is not null, ct);
    }

    private Task<bool> CommitForLicenseAsync(
        string expectedLicense, Action<ActivationCache> mutation, bool persist,
        Func<ActivationCache, ActivationState> stateSelector,
        Func<ActivationCache, string?> errorSelector, CancellationToken ct)
    {
        return CommitForLicenseAsync(expectedLicense, expectedAttempt: null, mutation, persist, stateSelector,
            errorSelector, updateState: true, ct);
    }

    /// <summary>
    /// Overload for activation results that carry a fixed state. A null state leaves the in-memory
    /// state untouched, just as for license-only commits.
    /// </summary>
    private Task<bool> CommitForActivationAttemptAsync(
        string expectedLicense, long expectedAttempt, Action<ActivationCache> mutation,
        bool persist, ActivationState? state, string? error, CancellationToken ct)
    {
        return CommitForLicenseAsync(expectedLicense, expectedAttempt, mutation, persist,
            _ => state ?? _state,
            _ => state is null ? _lastError : error, state is not null, ct);
    }

    private Task<bool> CommitForActivationAttemptAsync(
        string expectedLicense, long expectedAttempt, Action<ActivationCache> mutation,
        bool persist, Func<ActivationCache, ActivationState> stateSelector,
        Func<ActivationCache, string?> errorSelector, CancellationToken ct)
    {
        return CommitForLicenseAsync(expectedLicense, expectedAttempt, mutation, persist, stateSelector,
            errorSelector, updateState: true, ct);
    }

    /// <summary>
    /// Core commit. It reloads the key and files under the gate and lock, rejects stale targets,
    /// applies the mutation to a clone, writes the fence before the cache, then updates memory.
    /// Attempt-less callers skip the fence and marker entirely and use empty defaults.
    /// </summary>
    private async Task<bool> CommitForLicenseAsync(
        string expectedLicense, long? expectedAttempt, Action<ActivationCache> mutation,
        bool persist, Func<ActivationCache, ActivationState> stateSelector,
        Func<ActivationCache, string?> errorSelector, bool updateState, CancellationToken ct)
    {
        var targetingOlderAttempt = false;
        bool gateHeld = false;
        try
        {
            // The license reload and the comparison below happen under the gate
            // and the state lock together.
            if (_mobileSyncMutationGate is not null)
            {
                await _mobileSyncMutationGate.WaitAsync(ct);
                gateHeld = true;
            }

            // The key is reloaded before taking the state lock but while the gate is held, so no
            // gated writer can change it between here and the comparison.
            var durableLicense = _license.ReloadDurableLicenseKey();
            lock (_stateLock)
            {
                _cache = LoadCacheFromDisk();
                // Both loads throw on an unreadable file. An attempt commit then fails with an
                // exception rather than guessing at authority.
                var fence = expectedAttempt.HasValue
                    ? LoadActivationAttemptFence()
                    : new ActivationAttemptFence();
                var denial = expectedAttempt.HasValue
                    ? LoadActivationDenialMarker()
                    : new ActivationDenialMarker();
                // The latest settled attempt is the higher of the fence's authority attempt and
                // the marker's attempt.
                var currentDispositionAttempt = Math.Max(fence.AuthorityAttempt, denial.Attempt);
                var pendingAttempt = expectedAttempt.HasValue
                    ? fence.PendingAttempts.SingleOrDefault(pending => pending.Attempt == expectedAttempt.Value)
                    : null;
                // An attempt commit is rejected when the key changed, the number was never issued
                // or is already settled, or its pending entry was removed or recorded for another
                // key.
                if (!string.Equals(durableLicense, expectedLicense, StringComparison.Ordinal)
                    || (expectedAttempt.HasValue
                        && (expectedAttempt.Value > fence.HighestAttempt
                            || expectedAttempt.Value <= currentDispositionAttempt
                            || pendingAttempt is null
                            || !string.Equals(pendingAttempt.LicenseKeyHash,
                                HashLicenseKey(expectedLicense), StringComparison.Ordinal))))
                    return false;
                // A result for an attempt older than the newest claimed one is still written to
                // disk, but it may not overwrite the in-memory state.
                targetingOlderAttempt = expectedAttempt.HasValue && expectedAttempt.Value < fence.HighestAttempt;

                // The mutation runs on a clone, so if it throws, the cached copy and the files
                // stay unchanged.
                var cache = _cache.Clone();
                mutation(cache);
                // Stamping the cache with the attempt ties it to the fence's AuthorityAttempt;
                // IsAuthorityCacheAllowed requires the two to be equal.
                if (expectedAttempt.HasValue && persist)
                    cache.ActivationAttempt = expectedAttempt.Value;
                var resultingState = stateSelector(cache);
                var resultingError = errorSelector(cache);
                // A grant settles every pending attempt up to this one and records allowed
                // authority. The fence is saved before the cache, so if the cache write fails, the
                // attempts differ and the cache reads as not allowed.
                if (expectedAttempt.HasValue && persist && resultingState == ActivationState.Activated
                    && IsUsableCachedActivation(cache, expectedLicense))
                {
                    fence.PendingAttempts.RemoveAll(pending => pending.Attempt <= expectedAttempt.GetValueOrDefault());
                    fence.AuthorityDisposition = ActivationAuthorityAllowed;
                    fence.AuthorityAttempt = expectedAttempt.GetValueOrDefault();
                    fence.AuthorityLicenseKeyHash = HashLicenseKey(expectedLicense);
                    fence.DeniedState = null;
                    fence.Error = null;
                    SaveActivationAttemptFence(fence);
                    _volatileDeniedLicenseKeyHash = "";
                    _volatileDeniedAttempt = 0;
                    _volatileDeniedState = null;
                    _volatileDeniedError = null;
                }
                else if (expectedAttempt.HasValue && !persist)
                {
                    // A transient result removes only its own pending entry. Other in-flight
                    // attempts stay pending and keep the cache fenced.
                    fence.PendingAttempts.RemoveAll(pending => pending.Attempt == expectedAttempt.Value);
                    SaveActivationAttemptFence(fence);
                }
                // Transient resolutions never write the cache, so the last known-good record on
                // disk survives.
                if (persist)
                    SaveCacheLocked(cache);
                _cache = cache;
                // Example: attempts 5 and 6 are pending when 5 resolves. Its result reaches disk,
                // but _state keeps whatever 6's claim set.
                if (updateState && !targetingOlderAttempt)
                {
                    _state = resultingState;
                    _lastError = resultingError;
                    _stateLicenseKeyHash = HashLicenseKey(expectedLicense);
                }
                return true;
            }
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate?.Release();
        }
    }


    /// <summary>
    /// Decides, without contacting the server, whether EnsureActivatedAsync can rely on the cache,
    /// and sets the in-memory state to match.
    /// </summary>
    private async Task<ActivationPreparation> PrepareEnsureAsync(CancellationToken ct)
    {
        bool gateHeld = false;
        try
        {
            if (_mobileSyncMutationGate is not null)
            {
                await _mobileSyncMutationGate.WaitAsync(ct);
                gateHeld = true;
            }

            var durableLicense = _license.ReloadDurableLicenseKey();
            lock (_stateLock)
            {
                _cache = LoadCacheFromDisk();
                var (fence, unreadable) = TryLoadActivationAttemptFence();
                var (marker, denialUnreadable) = TryLoadActivationDenialMarker();
                // A blank key sets NoLicenseKey and clears the state's key hash.
                if (string.IsNullOrWhiteSpace(durableLicense))
                {
                    _state = ActivationState.NoLicenseKey;
                    _lastError = "No license key on file. Enter your key on this page, or re-run the installer.";
                    _stateLicenseKeyHash = "";
                    return new ActivationPreparation("", UsedCachedActivation: false, ShouldReverify: false);
                }

                var view = new ActivationView(durableLicense, _cache.Clone(), _state, _lastError, _stateLicenseKeyHash,
                    fence, marker, _volatileDeniedLicenseKeyHash, _volatileDeniedAttempt,
                    _volatileDeniedState, _volatileDeniedError, unreadable || denialUnreadable);
                // The check uses the full view, including denial, unreadable-file and
                // pending-attempt checks, not only the cache's grace window.
                if (IsUsableCachedActivation(view))
                {
                    _state = ActivationState.Activated;
                    _lastError = null;
                    _stateLicenseKeyHash = HashLicenseKey(durableLicense);

                    // Example: a cache verified eight days ago is still usable but passes the
                    // seven-day reverify age, so ShouldReverify is true.
                    var lastVerified = DateTimeOffset.FromUnixTimeSeconds(_cache.LastVerifiedAtUnix);
                    return new ActivationPreparation(
                        durableLicense,
                        UsedCachedActivation: true,
                        ShouldReverify: (_utcNow() - lastVerified) >= ReverifyInterval);
                }

                // Unknown is tagged with the current key hash, so EffectiveState reports the
                // stored Unknown rather than falling back to a derived value.
                _state = ActivationState.Unknown;
                _lastError = null;
                _stateLicenseKeyHash = HashLicenseKey(durableLicense);
                return new ActivationPreparation(durableLicense, UsedCachedActivation: false, ShouldReverify: false);
            }
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate?.Release();
        }
    }

    /// <summary>
    /// Returns the saved key, or sets NoLicenseKey and returns empty. The state update here happens
    /// after the gate has been released.
    /// </summary>
    private async Task<string> PrepareLicenseRequestAsync(CancellationToken ct)
    {
        var durableLicense = await CurrentDurableLicenseAsync(ct);
        if (!string.IsNullOrWhiteSpace(durableLicense)) return durableLicense;

        lock (_stateLock)
        {
            _cache = LoadCacheFromDisk();
            _state = ActivationState.NoLicenseKey;
            _lastError = "No license key on file. Enter your key on this page, or re-run the installer.";
            _stateLicenseKeyHash = "";
        }
        return "";
    }

    /// <summary>
    /// Holds the gate only around the key reload, so the key read is serialised with mobile-sync
    /// mutation.
    /// </summary>
    private async Task<string> CurrentDurableLicenseAsync(CancellationToken ct)
    {
        bool gateHeld = false;
        try
        {
            if (_mobileSyncMutationGate is not null)
            {
                await _mobileSyncMutationGate.WaitAsync(ct);
                gateHeld = true;
            }
            return _license.ReloadDurableLicenseKey();
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate?.Release();
        }
    }

    /// <summary>
    /// Commits a confirmed denial through three independent writes (marker, fence, cache). The
    /// in-memory latch is set first, so the denial holds in this process whichever writes succeed.
    /// </summary>
    private async Task CommitDefinitiveDenialAsync(
        string expectedLicense, long expectedAttempt, ActivationState state, string error,
        string? householdId, ActivateResponse? payload, CancellationToken ct)
    {
        bool gateHeld = false;
        try
        {
            if (_mobileSyncMutationGate is not null)
            {
                await _mobileSyncMutationGate.WaitAsync(ct);
                gateHeld = true;
            }

            var durableLicense = _license.ReloadDurableLicenseKey();
            lock (_stateLock)
            {
                _cache = LoadCacheFromDisk();
                var fence = LoadActivationAttemptFence();
                var existingDenial = LoadActivationDenialMarker();
                // The same stale-target rules as CommitForLicenseAsync apply, but a rejection is
                // only logged.
                var currentDispositionAttempt = Math.Max(fence.AuthorityAttempt, existingDenial.Attempt);
                var pendingAttempt = fence.PendingAttempts.SingleOrDefault(pending => pending.Attempt == expectedAttempt);
                if (!string.Equals(durableLicense, expectedLicense, StringComparison.Ordinal)
                    || expectedAttempt > fence.HighestAttempt
                    || expectedAttempt <= currentDispositionAttempt
                    || pendingAttempt is null
                    || !string.Equals(pendingAttempt.LicenseKeyHash, HashLicenseKey(expectedLicense), StringComparison.Ordinal))
                {
                    _log.LogInformation("Ignoring a definitive activation response for a license or attempt that is no longer current.");
                    return;
                }

                // Every pending attempt up to this one is settled by the denial. Newer pending
                // attempts stay and may still commit later.
                var updatedFence = fence.Clone();
                updatedFence.PendingAttempts.RemoveAll(pending => pending.Attempt <= expectedAttempt);
                updatedFence.AuthorityDisposition = ActivationAuthorityDenied;
                updatedFence.AuthorityAttempt = expectedAttempt;
                updatedFence.AuthorityLicenseKeyHash = HashLicenseKey(expectedLicense);
                updatedFence.DeniedState = state;
                updatedFence.Error = error;
                // The latch is set before any write, so a failure in all three saves below still
                // leaves this process denied.
                _volatileDeniedLicenseKeyHash = HashLicenseKey(expectedLicense);
                _volatileDeniedAttempt = expectedAttempt;
                _volatileDeniedState = state;
                _volatileDeniedError = error;
                bool denialMarkerSaved = false;
                bool fenceSaved = false;
                try
                {
                    // The marker is written first and on its own, because EffectiveDeniedState
                    // checks it before the fence when its attempt is at least the fence's
                    // authority attempt.
                    SaveActivationDenialMarker(new ActivationDenialMarker
                    {
                        FormatVersion = 1,
                        Attempt = expectedAttempt,
                        LicenseKeyHash = HashLicenseKey(expectedLicense),
                        State = state,
                        Error = error
                    });
                    denialMarkerSaved = true;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Could not persist the independent activation denial marker; attempting the primary fence.");
                }

                // The fence save is attempted even if the marker failed, so either file alone is
                // enough to record the denial durably.
                try
                {
                    SaveActivationAttemptFence(updatedFence);
                    fenceSaved = true;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Could not persist the primary activation denial fence; the independent marker remains authoritative.");
                }

                // With both files lost, only the latch and the cleared cache below keep the
                // install locked.
                if (!denialMarkerSaved && !fenceSaved)
                    _log.LogCritical("Neither activation denial authority file could be persisted; clearing activation.dat and retaining a process-local denial latch.");

                // The cleared cache keeps the key hash and payload metadata, so Tier, slot counts
                // and HouseholdId still describe this license after the denial.
                var cache = _cache.Clone();
                // Without an activation id the cache isn't bound, and LastVerifiedAtUnix of 0
                // makes it unusable even if the denial is later overridden.
                cache.ActivationId = null;
                cache.HouseholdId = householdId;
                cache.VerifiedLicenseKeyHash = HashLicenseKey(expectedLicense);
                cache.LastVerifiedAtUnix = 0;
                cache.Tier = payload?.Tier;
                cache.Business = payload?.Business;
                cache.SlotsUsed = payload?.SlotsUsed ?? 0;
                cache.SlotsTotal = payload?.SlotsTotal ?? 0;
                cache.Activations = payload?.Activations ?? new List<ActivationEntry>();
                // The cache is stamped with the denial attempt, so it can't pair with an older
                // allowed fence disposition.
                cache.ActivationAttempt = expectedAttempt;
                try
                {
                    SaveCacheLocked(cache);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Activation denial was fenced, but activation.dat could not be updated; authority remains locked.");
                }

                // Unlike attempt commits, a denial always updates the in-memory state, even if a
                // newer attempt has been claimed.
                _cache = cache;
                _state = state;
                _lastError = error;
                _stateLicenseKeyHash = HashLicenseKey(expectedLicense);
            }
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate?.Release();
        }
    }

    /// <summary>
    /// Builds the snapshot behind every public getter: it reloads the key, cache, fence and marker
    /// from disk and copies the in-memory fields. Unreadable authority files are flagged rather
    /// than thrown.
    /// </summary>
    private ActivationView ReadDurableView(bool mutationGateAlreadyHeld = false)
    {
        bool gateHeld = false;
        try
        {
            // A real, blocking wait: callers are synchronous, and correctness must
            // not lean on timing. A caller that already holds the mutation gate
            // passes mutationGateAlreadyHeld:true, since waiting again would deadlock.
            if (_mobileSyncMutationGate is not null && !mutationGateAlreadyHeld)
            {
                _mobileSyncMutationGate.Wait();
                gateHeld = true;
            }

            // The reload runs on every property read, so each getter performs file I/O and may
            // block on the gate.
            var durableLicense = _license.ReloadDurableLicenseKey();
            lock (_stateLock)
            {
                _cache = LoadCacheFromDisk();
                var (fence, fenceUnreadable) = TryLoadActivationAttemptFence();
                var (denial, denialUnreadable) = TryLoadActivationDenialMarker();
                // The cache is cloned, so checks made on the view can't see later commits to
                // _cache.
                return new ActivationView(durableLicense, _cache.Clone(), _state, _lastError,
                    _stateLicenseKeyHash, fence, denial, _volatileDeniedLicenseKeyHash,
                    _volatileDeniedAttempt, _volatileDeniedState, _volatileDeniedError,
                    fenceUnreadable || denialUnreadable);
            }
        }
        finally
        {
            if (gateHeld)
                _mobileSyncMutationGate?.Release();
        }
    }

    /// <summary>
    /// Priority order: no key, then any effective denial, then a usable cache. The stored state
    /// counts only when its key hash matches; an Activated state that has lost its cache is
    /// downgraded.
    /// </summary>
    private ActivationState EffectiveState(ActivationView view)
    {
        if (string.IsNullOrWhiteSpace(view.LicenseKey)) return ActivationState.NoLicenseKey;
        if (EffectiveDeniedState(view) is { } deniedState) return deniedState;
        if (IsUsableCachedActivation(view)) return ActivationState.Activated;
        // A stored state for a different key says nothing about this one, so Unknown is reported.
        if (!string.Equals(view.StateLicenseKeyHash, HashLicenseKey(view.LicenseKey), StringComparison.Ordinal))
            return ActivationState.Unknown;
        // The stored state says Activated, but the cache is not usable. If the cache is within
        // grace but authority is not allowed, or it isn't bound at all, the result is Unknown;
        // only a bound but expired cache becomes LockedGraceExpired.
        if (view.State == ActivationState.Activated)
        {
            if (IsUsableCachedActivation(view.Cache, view.LicenseKey) && !IsAuthorityCacheAllowed(view))
                return ActivationState.Unknown;
            if (!IsLicenseBoundActivation(view.Cache, view.LicenseKey)) return ActivationState.Unknown;
            return ActivationState.LockedGraceExpired;
        }
        // States such as NetworkError, NoLicenseKey or Unknown, stored for this key, pass through
        // unchanged.
        return view.State;
    }

    /// <summary>
    /// A denial's own message wins. Otherwise the stored message is used only when the derived
    /// state matches the stored one, and derived states get fixed text or null.
    /// </summary>
    private string? EffectiveError(ActivationView view)
    {
        if (EffectiveDeniedError(view) is var (denied, deniedError) && denied)
            return deniedError;
        var state = EffectiveState(view);
        // When the state was derived differently, the stored message would describe the wrong
        // state, so it is replaced below.
        if (state == view.State) return view.Error;
        return state switch
        {
            ActivationState.NoLicenseKey => "No license key on file. Enter your key on this page, or re-run the installer.",
            ActivationState.LockedGraceExpired => $"BrimeMex Money has been offline for more than {GraceDays} days. Reconnect to the internet to refresh your license.",
            _ => null,
        };
    }

    // Expose cached metadata only when it identifies the exact current license,
    // so stale diagnostics cannot describe a different license.
    private ActivationCache BoundCacheOrEmpty(ActivationView view) =>
        IsExactLicenseMetadata(view.Cache, view.LicenseKey) ? view.Cache : new ActivationCache();

    /// <summary>
    /// A blank key never matches, since its hash is empty and any stored hash would have to be
    /// empty too.
    /// </summary>
    private static bool IsExactLicenseMetadata(ActivationCache cache, string licenseKey) =>
        !string.IsNullOrWhiteSpace(licenseKey) &&
        string.Equals(cache.VerifiedLicenseKeyHash, HashLicenseKey(licenseKey), StringComparison.Ordinal);

    /// <summary>
    /// Bound means the cache was verified for this key and holds both server ids. A denial commit
    /// clears ActivationId, so a denied cache is never bound.
    /// </summary>
    private static bool IsLicenseBoundActivation(ActivationCache cache, string licenseKey) =>
        IsExactLicenseMetadata(cache, licenseKey) &&
        !string.IsNullOrWhiteSpace(cache.ActivationId) &&
        !string.IsNullOrWhiteSpace(cache.HouseholdId);

    /// <summary>
    /// Example: verified at Unix second 1,000 means usable until 1,000 plus 1,209,600 seconds (14
    /// days), inclusive. A LastVerifiedAtUnix of 0 is never usable.
    /// </summary>
    private bool IsUsableCachedActivation(ActivationCache cache, string licenseKey)
    {
        if (!IsLicenseBoundActivation(cache, licenseKey) || cache.LastVerifiedAtUnix <= 0) return false;
        var grace = DateTimeOffset.FromUnixTimeSeconds(cache.LastVerifiedAtUnix).AddDays(GraceDays);
        return _utcNow() <= grace;
    }

    /// <summary>
    /// The full check adds the denial and fence-authority conditions on top of the cache's own
    /// grace window.
    /// </summary>
    private bool IsUsableCachedActivation(ActivationView view) =>
        EffectiveDeniedState(view) is null && IsAuthorityCacheAllowed(view) &&
        IsUsableCachedActivation(view.Cache, view.LicenseKey);

    /// <summary>
    /// Decides whether the durable fence authorises trusting the cache. Pending attempts, a missing
    /// fence with earlier history, or a mismatch in attempt or key all answer false.
    /// </summary>
    private static bool IsAuthorityCacheAllowed(ActivationView view)
    {
        // An unreadable authority file is no evidence of authorization: settle to locked (false) rather
        // than letting an empty fence grandfather the install as activated from cache.
        if (view.AuthorityUnreadable) return false;
        var fence = view.AttemptFence;
        // The settled point is whichever is later, the fence's authority attempt or the marker's
        // attempt.
        var currentDispositionAttempt = Math.Max(fence.AuthorityAttempt, view.DenialMarker.Attempt);
        // While any claimed attempt is still unresolved, the cache is not trusted. Its response
        // could be a denial.
        if (fence.PendingAttempts.Any(pending => pending.Attempt > currentDispositionAttempt)) return false;
        // A missing fence file is trusted only for an install with no denial marker and a cache
        // never stamped by an attempt.
        if (fence.IsLegacy)
            return view.DenialMarker.IsEmpty && view.Cache.ActivationAttempt == 0;
        // An allowed disposition must match the exact attempt stamped in the cache, be newer than
        // any marker and be for the current key. Example: fence allowed at 9, cache at 9, marker
        // at 7 passes; a marker at 9 fails.
        return fence.AuthorityDisposition == ActivationAuthorityAllowed
            && fence.AuthorityAttempt == view.Cache.ActivationAttempt
            && (view.DenialMarker.IsEmpty || fence.AuthorityAttempt > view.DenialMarker.Attempt)
            && string.Equals(fence.AuthorityLicenseKeyHash, HashLicenseKey(view.LicenseKey), StringComparison.Ordinal);
    }

    /// <summary>
    /// Denial precedence: the in-memory latch, unless a newer durable disposition for this key
    /// exists; then the marker, when its attempt is at least the fence's authority attempt; then a
    /// denied fence.
    /// </summary>
    private static ActivationState? EffectiveDeniedState(ActivationView view)
    {
        var licenseHash = HashLicenseKey(view.LicenseKey);
        // The latch covers the case where no denial file was saved, but it gives way once a later
        // disposition for the same key reaches disk.
        if (view.VolatileDeniedState is not null
            && !HasNewerDurableDisposition(view, licenseHash)
            && string.Equals(view.VolatileDeniedLicenseKeyHash, licenseHash, StringComparison.Ordinal))
            return view.VolatileDeniedState;
        // A marker at or above the fence's authority attempt decides the matter alone. If it
        // belongs to another key the answer is no denial, and the fence is not consulted.
        if (!view.DenialMarker.IsEmpty && view.DenialMarker.Attempt >= view.AttemptFence.AuthorityAttempt)
            return string.Equals(view.DenialMarker.LicenseKeyHash, licenseHash, StringComparison.Ordinal)
                ? view.DenialMarker.State
                : null;
        // The fence denial is reached only when no marker exists or the marker is older than the
        // fence's authority attempt.
        if (view.AttemptFence.AuthorityDisposition == ActivationAuthorityDenied
            && view.AttemptFence.DeniedState is not null
            && string.Equals(view.AttemptFence.AuthorityLicenseKeyHash, licenseHash, StringComparison.Ordinal))
            return view.AttemptFence.DeniedState;
        return null;
    }

    /// <summary>
    /// Same precedence as EffectiveDeniedState, but it returns the stored message. The flag
    /// separates "denied with a null message" from "not denied".
    /// </summary>
    private static (bool denied, string? error) EffectiveDeniedError(ActivationView view)
    {
        var licenseHash = HashLicenseKey(view.LicenseKey);
        if (view.VolatileDeniedState is not null && !HasNewerDurableDisposition(view, licenseHash)
            && string.Equals(view.VolatileDeniedLicenseKeyHash, licenseHash, StringComparison.Ordinal))
            return (true, view.VolatileDeniedError);
        if (!view.DenialMarker.IsEmpty && view.DenialMarker.Attempt >= view.AttemptFence.AuthorityAttempt)
            return string.Equals(view.DenialMarker.LicenseKeyHash, licenseHash, StringComparison.Ordinal)
                ? (true, view.DenialMarker.Error)
                : (false, null);
        return view.AttemptFence.AuthorityDisposition == ActivationAuthorityDenied &&
            view.AttemptFence.DeniedState is not null &&
            string.Equals(view.AttemptFence.AuthorityLicenseKeyHash, licenseHash, StringComparison.Ordinal)
                ? (true, view.AttemptFence.Error)
                : (false, null);
    }

    /// <summary>
    /// Only a disposition for the same key with a higher attempt than the latch counts. An allowed
    /// or denied fence, or a marker, qualifies.
    /// </summary>
    private static bool HasNewerDurableDisposition(ActivationView view, string licenseHash) =>
        (view.AttemptFence.AuthorityAttempt > view.VolatileDeniedAttempt
            && view.AttemptFence.AuthorityDisposition is ActivationAuthorityAllowed or ActivationAuthorityDenied
            && string.Equals(view.AttemptFence.AuthorityLicenseKeyHash, licenseHash, StringComparison.Ordinal))
        || (!view.DenialMarker.IsEmpty
            && view.DenialMarker.Attempt > view.VolatileDeniedAttempt
            && string.Equals(view.DenialMarker.LicenseKeyHash, licenseHash, StringComparison.Ordinal));
    /// <summary>
    /// Trims surrounding whitespace and maps blank input to null, so the response ids can be
    /// validated with a simple null check.
    /// </summary>
    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? FirstNonBlank(string? first, string? second) =>
        NonBlank(first) ?? NonBlank(second);

    /// <summary>
    /// Accepts a 403 or 404 as the server's own denial only when the JSON error field carries the
    /// exact matching code. The comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool IsLicenseServerDenial(int statusCode, ActivateResponse? payload)
    {
        return statusCode switch
        {
            StatusCodes.Status403Forbidden =>
                string.Equals(payload?.Error, "license_inactive", StringComparison.Ordinal),
            StatusCodes.Status404NotFound =>
                string.Equals(payload?.Error, "license_not_found", StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Limits logged response bodies to 200 characters plus an ellipsis; null or empty input
    /// becomes empty.
    /// </summary>
    private static string Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max] + "…");

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 key. This hash is what the cache, fence and marker store,
    /// and what every binding check compares. A blank key hashes to empty.
    /// </summary>
    private static string HashLicenseKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return "";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey));
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// The result of PrepareEnsureAsync. An empty LicenseKey means there is no key on file.
    /// </summary>
    private sealed record ActivationPreparation(string LicenseKey, bool UsedCachedActivation, bool ShouldReverify);
    /// <summary>
    /// An immutable snapshot of the durable files and in-memory fields from one ReadDurableView or
    /// PrepareEnsureAsync call. All the derivation helpers read only from this.
    /// </summary>
    private sealed record ActivationView(
        string LicenseKey,
        ActivationCache Cache,
        ActivationState State,
        string? Error,
        string StateLicenseKeyHash,
        ActivationAttemptFence AttemptFence,
        ActivationDenialMarker DenialMarker,
        string VolatileDeniedLicenseKeyHash,
        long VolatileDeniedAttempt,
        ActivationState? VolatileDeniedState,
        string? VolatileDeniedError,
        bool AuthorityUnreadable = false);

    // ---- Plumbing -----------------------------------------------------------

    private class ActivationCache
    {
        [JsonPropertyName("activation_id")] public string? ActivationId { get; set; }
        [JsonPropertyName("household_id")] public string? HouseholdId { get; set; }
        [JsonPropertyName("verified_license_key_hash")] public string? VerifiedLicenseKeyHash { get; set; }
        [JsonPropertyName("tier")]        public string? Tier { get; set; }
        [JsonPropertyName("slots_used")]  public int SlotsUsed { get; set; }
        [JsonPropertyName("slots_total")] public int SlotsTotal { get; set; }
        [JsonPropertyName("activations")] public List<ActivationEntry>? Activations { get; set; }
        [JsonPropertyName("last_verified_at")] public long LastVerifiedAtUnix { get; set; }
        /// <summary>
        /// The attempt that last wrote this record. It must equal the fence's AuthorityAttempt for
        /// the cache to be trusted, and 0 means no attempt ever wrote it.
        /// </summary>
        [JsonPropertyName("activation_attempt")] public long ActivationAttempt { get; set; }
        /// <summary>Last server-reported Business capability cached beside `tier`.</summary>
        [JsonPropertyName("business")]
        [JsonConverter(typeof(LenientBusinessFlagConverter))]
        public bool? Business { get; set; }

        /// <summary>
        /// Activations gets a new list via ToList, so changing the clone's list doesn't touch the
        /// original's.
        /// </summary>
        public ActivationCache Clone() => new()
        {
            ActivationId = ActivationId,
            HouseholdId = HouseholdId,
            VerifiedLicenseKeyHash = VerifiedLicenseKeyHash,
            Tier = Tier,
            Business = Business,
            SlotsUsed = SlotsUsed,
            SlotsTotal = SlotsTotal,
            Activations = Activations?.ToList(),
            LastVerifiedAtUnix = LastVerifiedAtUnix,
            ActivationAttempt = ActivationAttempt
        };
    }

    /// <summary>
    /// Durable attempt bookkeeping: the highest number issued, which attempts are still
    /// outstanding, and the latest settled disposition with its key hash, plus the denial details
    /// when denied.
    /// </summary>
    private sealed class ActivationAttemptFence
    {
        [JsonPropertyName("format_version")] public int FormatVersion { get; set; }
        [JsonPropertyName("highest_attempt")] public long HighestAttempt { get; set; }
        [JsonPropertyName("request_license_key_hash")] public string? RequestLicenseKeyHash { get; set; }
        /// <summary>
        /// The default "none" together with zeros is what a missing file deserialises to. It is
        /// also what IsLegacy and the loader's none-rules expect.
        /// </summary>
        [JsonPropertyName("authority_disposition")] public string AuthorityDisposition { get; set; } = ActivationAuthorityNone;
        [JsonPropertyName("authority_attempt")] public long AuthorityAttempt { get; set; }
        [JsonPropertyName("authority_license_key_hash")] public string? AuthorityLicenseKeyHash { get; set; }
        [JsonPropertyName("denied_state")] public ActivationState? DeniedState { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("pending_attempts")] public List<ActivationPendingAttempt> PendingAttempts { get; set; } = new();
        /// <summary>
        /// True only for the default object returned when no fence file exists, or one built after
        /// an unreadable read.
        /// </summary>
        [JsonIgnore] public bool IsLegacy => FormatVersion == 0 && HighestAttempt == 0;
        public ActivationAttemptFence Clone() => new()
        {
            FormatVersion = FormatVersion,
            HighestAttempt = HighestAttempt,
            RequestLicenseKeyHash = RequestLicenseKeyHash,
            AuthorityDisposition = AuthorityDisposition,
            AuthorityAttempt = AuthorityAttempt,
            AuthorityLicenseKeyHash = AuthorityLicenseKeyHash,
            DeniedState = DeniedState,
            Error = Error,
            PendingAttempts = PendingAttempts.Select(pending => pending.Clone()).ToList()
        };
    }

    /// <summary>
    /// One outstanding request. Its key hash lets a commit reject a response for a license other
    /// than the current one.
    /// </summary>
    private sealed class ActivationPendingAttempt
    {
        [JsonPropertyName("attempt")] public long Attempt { get; set; }
        [JsonPropertyName("license_key_hash")] public string? LicenseKeyHash { get; set; }
        public ActivationPendingAttempt Clone() => new() { Attempt = Attempt, LicenseKeyHash = LicenseKeyHash };
    }

    /// <summary>
    /// An independent record of the latest definitive denial. EffectiveDeniedState reads it ahead
    /// of the fence when its attempt is at least the fence's authority attempt.
    /// </summary>
    private sealed class ActivationDenialMarker
    {
        [JsonPropertyName("format_version")] public int FormatVersion { get; set; }
        [JsonPropertyName("attempt")] public long Attempt { get; set; }
        [JsonPropertyName("license_key_hash")] public string? LicenseKeyHash { get; set; }
        [JsonPropertyName("state")] public ActivationState State { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        /// <summary>
        /// Matches the default object returned when no marker file exists.
        /// </summary>
        [JsonIgnore] public bool IsEmpty => FormatVersion == 0 && Attempt == 0;
    }

    /// <summary>
    /// Shared shape for activate and deactivate responses, covering both grants and denial bodies.
    /// Fields a response omits keep their defaults.
    /// </summary>
    private class ActivateResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("activation_id")] public string? ActivationId { get; set; }
        [JsonPropertyName("household_id")] public string? HouseholdId { get; set; }
        [JsonPropertyName("customer_id")] public string? CustomerId { get; set; }
        [JsonPropertyName("tier")]        public string? Tier { get; set; }
        /// <summary>Server Business entitlement; when omitted it reads as Unknown.</summary>
        [JsonPropertyName("business")]
        [JsonConverter(typeof(LenientBusinessFlagConverter))]
        public bool? Business { get; set; }
        [JsonPropertyName("slots_used")]  public int SlotsUsed { get; set; }
        [JsonPropertyName("slots_total")] public int SlotsTotal { get; set; }
        [JsonPropertyName("activations")] public List<ActivationEntry>? Activations { get; set; }
    }

    /// <summary>Returned by <see cref="DeactivateAsync"/>.</summary>
    public record DeactivateOutcome(bool Success, string Message, object? Refreshed);
}
