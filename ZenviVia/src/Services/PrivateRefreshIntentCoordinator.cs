namespace ZenviVia.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>Coordinates one browser-owned Private Refresh capture window with downloaded-file handoff,
    /// without turning ordinary imports or other sites' reports into Private Refresh reports.</summary>
    public sealed class PrivateRefreshIntentCoordinator
    {
        private readonly object _gate = new();
        private PrivateRefreshIntent? _active;

        /// <summary>Maximum time a local browser may spend opening a portal and downloading a report.</summary>
        public static readonly TimeSpan IntentLifetime = TimeSpan.FromMinutes(30);

        /// <summary>Allows filesystem timestamp granularity while keeping the capture window narrow.</summary>
        public static readonly TimeSpan FileTimestampTolerance = TimeSpan.FromSeconds(2);

        /// <summary>Starts exactly one pending intent for the selected financial site.</summary>
        public PrivateRefreshIntent Begin(int financialSiteId, string siteName, DateTime nowUtc, string? loginUrl = null, InstitutionRefreshGuidance? guidance = null)
        {
            if (financialSiteId <= 0) { throw new ArgumentOutOfRangeException(nameof(financialSiteId)); }
            var normalizedName = (siteName ?? "").Trim();
            // The name is checked after trimming, so whitespace-only input is rejected and a null
            // name counts as empty.
            if (normalizedName.Length is 0 or > 160) { throw new ArgumentException("A Private Refresh site name must contain 1-160 characters.", nameof(siteName)); }
            var started = NormalizeUtc(nowUtc);
            var loginHost = FinancialInstitutionGuidanceRegistry.Host(loginUrl);
            // Suffixes are trimmed of surrounding dots and lowercased, so " .Bank.com. " becomes
            // "bank.com" before the ordinal comparisons in MatchesActiveHost.
            var allowedSuffixes = (guidance?.HostSuffixes ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim().TrimStart('.').TrimEnd('.').ToLowerInvariant())
                .Distinct(StringComparer.Ordinal).ToArray();
            // Without guidance suffixes the login host becomes the only allowed suffix; with
            // neither, the list stays empty and explicit handoffs never match.
            if (allowedSuffixes.Length == 0 && loginHost.Length > 0) { allowedSuffixes = new[] { loginHost }; }
            var intent = new PrivateRefreshIntent(Guid.NewGuid().ToString("N"), financialSiteId, normalizedName,
                guidance?.InstitutionId ?? "generic", loginHost, allowedSuffixes, started, started.Add(IntentLifetime));
            // Begin replaces any earlier intent, so only the most recent site can receive a
            // download.
            lock (_gate) { _active = intent; }
            return intent;
        }

        /// <summary>Attaches a downloaded file to the single current intent when its timestamps fall inside
        /// that intent's unexpired window.</summary>
        public PrivateRefreshDownloadAssociation? AssociateDownload(DateTime fileModifiedUtc, DateTime observedUtc)
        {
            var modified = NormalizeUtc(fileModifiedUtc);
            var observed = NormalizeUtc(observedUtc);
            lock (_gate)
            {
                if (_active is null) { return null; }
                // An expired intent is cleared here, so every later call returns null until Begin
                // starts a new one.
                if (observed > _active.ExpiresAtUtc) { _active = null; return null; }
                // A file modified up to two seconds before the start still counts, since
                // filesystem timestamps can be coarser than the clock; a file observed before the
                // window opened never counts.
                if (modified < _active.StartedAtUtc.Subtract(FileTimestampTolerance) || modified > _active.ExpiresAtUtc || observed < _active.StartedAtUtc) { return null; }
                return new PrivateRefreshDownloadAssociation(_active.IntentId, _active.FinancialSiteId, _active.SiteName,
                    _active.InstitutionId, "watcher-time-window", _active.StartedAtUtc, _active.ExpiresAtUtc);
            }
        }

        /// <summary>Associates an explicit browser extension handoff with the current unexpired intent when
        /// either page hostname is on that intent's browser allowlist.</summary>
        public PrivateRefreshDownloadAssociation? AssociateExplicitDownload(string sourceUrl, string requestUrl, DateTime observedUtc)
        {
            var observed = NormalizeUtc(observedUtc);
            lock (_gate)
            {
                if (_active is null) { return null; }
                if (observed > _active.ExpiresAtUtc) { _active = null; return null; }
                if (observed < _active.StartedAtUtc) { return null; }
                var sourceHost = FinancialInstitutionGuidanceRegistry.Host(sourceUrl);
                var requestHost = FinancialInstitutionGuidanceRegistry.Host(requestUrl);
                if (!MatchesActiveHost(_active, sourceHost) && !MatchesActiveHost(_active, requestHost)) { return null; }
                return new PrivateRefreshDownloadAssociation(_active.IntentId, _active.FinancialSiteId, _active.SiteName,
                    _active.InstitutionId, "extension-explicit-download", _active.StartedAtUtc, _active.ExpiresAtUtc);
            }
        }

        /// <summary>Returns the unexpired intent, clearing it once it has expired.</summary>
        public PrivateRefreshIntent? Active(DateTime nowUtc)
        {
            var observed = NormalizeUtc(nowUtc);
            lock (_gate)
            {
                // Reading the intent also expires it, with the same boundary as the associate
                // methods: the expiry instant itself is still active.
                if (_active is not null && observed > _active.ExpiresAtUtc) { _active = null; }
                return _active;
            }
        }

        /// <summary>
        /// Unspecified and Local kinds are both converted as local time, so callers should pass UTC
        /// to keep window comparisons exact.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value) => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

        /// <summary>
        /// An empty host, such as one from a missing or unparsable URL, never matches.
        /// </summary>
        private static bool MatchesActiveHost(PrivateRefreshIntent intent, string candidateHost) => candidateHost.Length > 0 &&
            intent.AllowedHostSuffixes.Any(suffix => candidateHost == suffix || candidateHost.EndsWith("." + suffix, StringComparison.Ordinal));
    }

    /// <summary>A non-secret capture window awaiting a same-browser portal download.</summary>
    public sealed record PrivateRefreshIntent(
        string IntentId,
        int FinancialSiteId,
        string SiteName,
        string InstitutionId,
        string LoginHost,
        IReadOnlyList<string> AllowedHostSuffixes,
        DateTime StartedAtUtc,
        DateTime ExpiresAtUtc);

    /// <summary>The deterministic association evidence carried with a Private Refresh import row.</summary>
    public sealed record PrivateRefreshDownloadAssociation(
        string IntentId,
        int FinancialSiteId,
        string SiteName,
        string InstitutionId,
        string CaptureEvidence,
        DateTime StartedAtUtc,
        DateTime ExpiresAtUtc);
}
