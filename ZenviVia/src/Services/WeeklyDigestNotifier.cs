using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Hourly background sender for the two weekly emails: the weekly
/// digest and the bill reminder. <see cref="WeeklySendSchedule"/>
/// decides what is due; this class builds the payloads, POSTs them
/// to the relay with the license key, and remembers the send dates.
///
/// Nothing is computed or sent while an account recovery, a data
/// move or a data conversion is unfinished, while the settings file
/// exists but can't be read, when both email preferences are off,
/// or without an activated license.
///
/// The time and outcome of the last pass are exposed for display.
/// </summary>
public class WeeklyDigestNotifier : BackgroundService
{
    private readonly DataService _data;
    private readonly LicenseService _license;
    private readonly PreferencesService _prefs;
    // Sending is held while either of these is unfinished.
    private readonly AccountSourceRecoveryGate _recovery;
    private readonly LegacyMigrationRecoveryGate _migration;
    private readonly ILogger<WeeklyDigestNotifier> _log;
    // Shared across checks: each request and response is disposed per
    // send, the client itself never is.
    private readonly HttpClient _http;
    private readonly Func<DateTime> _now;

    /// <summary>When the last notify POST got an answer (UTC, success or
    /// failure). Null until the notifier has fired this session.</summary>
    public DateTime? LastFireAt { get; private set; }

    /// <summary>A one-line, plain-English description of what the last
    /// background pass did.</summary>
    public string LastOutcome { get; private set; } = "Never run.";

    // The send dates recorded this session, also held in memory so a
    // failed write to the settings file can't lead to a second send
    // in the same week while this process runs.
    private string? _digestSentFallback;
    private string? _billsHandledFallback;

    public WeeklyDigestNotifier(DataService data, LicenseService license, PreferencesService prefs, AccountSourceRecoveryGate recovery, LegacyMigrationRecoveryGate migration, ILogger<WeeklyDigestNotifier> log)
        : this(data, license, prefs, recovery, migration, log, null, null) { }

    internal WeeklyDigestNotifier(DataService data, LicenseService license, PreferencesService prefs, AccountSourceRecoveryGate recovery, LegacyMigrationRecoveryGate migration, ILogger<WeeklyDigestNotifier> log, HttpMessageHandler? handler, Func<DateTime>? now)
    {
        _data = data;
        _license = license;
        _prefs = prefs;
        _recovery = recovery;
        _log = log;
        _migration = migration;
        // Local time, not UTC: the send dates and the "today" string are local calendar days.
        _now = now ?? (() => DateTime.Now);
        // Tests can pass a handler to stand in for the network; the real constructor passes null
        // and gets a plain client.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenviVia/desktop");
    }

    // Override via the ZENVIVIA_API_BASE environment variable, as for activation.
    private static readonly string ApiBase = Environment.GetEnvironmentVariable("ZENVIVIA_API_BASE")?.TrimEnd('/') ?? "https://api.budget-relay.example";
    private static readonly Uri NotifyUri = new(ApiBase + "/api/digest-notify");
    private static readonly Uri BillsNotifyUri = new(ApiBase + "/api/bills-notify");
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(60);
    private const string NetworkError = "network error";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the rest of the app time to start before doing a
        // network call on every launch.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Each pass is wrapped so one failed check is only logged and the loop keeps running; only
        // cancellation of the stopping token ends it.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await CheckAndFireAsync(stoppingToken); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "WeeklyDigestNotifier check failed");
            }

            // The wait runs after the check, so passes start about an hour apart plus however long
            // the check took.
            try { await Task.Delay(CheckEvery, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Run one send cycle: the weekly digest when it is due, and the
    /// bill reminder (folded into the digest when the server includes
    /// it, otherwise sent on its own). A failed POST is reported in
    /// <see cref="LastOutcome"/> and leaves the send dates untouched;
    /// a cancelled one leaves everything untouched.
    /// </summary>
    internal async Task CheckAndFireAsync(CancellationToken ct)
    {
        // Recovery and migration take priority over every automatic
        // path: while an account merge, a data move or a data
        // conversion is unfinished, nothing is computed or sent.
        if (!_recovery.AllowsOrdinaryRequests)
        {
            LastOutcome = "Held: an interrupted account merge has not finished, so no digest was computed or sent.";
            return;
        }
        if (_data.SetAsideUnfinished)
        {
            LastOutcome = "Held: a move of your data has not finished, so no digest was computed or sent.";
            return;
        }
        if (_migration.Blocking)
        {
            LastOutcome = "Held: the data conversion has not finished, so no digest was computed or sent.";
            return;
        }
        var prefs = _prefs.Get();
        // Both emails off is a quiet skip: LastOutcome keeps whatever the previous pass wrote.
        if (!prefs.WeeklyDigestEmailEnabled && !prefs.BillReminderEmailEnabled) return;

        // A settings file that exists but can't be read means the date
        // of the last send is unknown: hold rather than risk a repeat.
        if (_prefs.IsFileUnreadable())
        {
            LastOutcome = "Held: the settings file can't be read, so the date of the last digest could not be recorded and no digest was sent.";
            return;
        }
        // License checks are also quiet returns, so the outcome line does not change here either.
        if (!_license.IsActivated) return;
        if (string.IsNullOrWhiteSpace(_license.LicenseKey)) return;

        var now = _now();
        // The in-memory dates are passed alongside the preferences so a date that failed to save
        // still counts as sent this session.
        var plan = WeeklySendSchedule.Plan(prefs, now,
            _digestSentFallback, _billsHandledFallback);
        if (!plan.Any) return;  // no reason to send anything today

        var today = now.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var name = PrimaryDisplayName();

        // Build the bill week first: a calendar read failure drops only
        // the bill reminder for this pass, never the weekly digest.
        BillWeekPayload? billWeek = null;
        if (plan.Bills)
        {
            try { billWeek = BuildBillWeek(now, prefs); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Bill reminder: the calendar could not be read this pass");
                // Dropping Bills from the plan means the reminder stays unrecorded and is tried
                // again next pass.
                plan = plan with { Bills = false };
                if (!plan.Digest)
                {
                    LastOutcome = "Bill reminder not sent this hour: the calendar couldn't be read. It will try again next hour.";
                    return;
                }
            }
        }

        if (plan.Digest)
        {
            // Example: on Mar 15 the week reads "Mar 8" to "Mar 15", an eight-day span counting
            // both ends.
            var weekEnd = now.Date.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);
            var weekStart = now.Date.AddDays(-7).ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);

            var items = _data.ComputeMomentumItems(limit: 3);

            var payload = EmailNotificationPlanner.BuildDigestNotifyPayload(prefs, name, weekStart, weekEnd, items, billWeek);

            var posted = await PostAsync(NotifyUri, payload, "Digest notify", ct);
            // Ok null comes only from cancellation or a timeout; LastFireAt and LastOutcome are
            // left as they were.
            if (posted.Ok is null)
                return;  // the send was shut down; don't claim the week or count a day

            // LastFireAt is set for any answered POST, failed or not, but the dates are recorded
            // only on success below.
            LastFireAt = DateTime.UtcNow;
            if (posted.Ok is false)
            {
                // A network error is shown bare; an HTTP failure reads like "failed: HTTP 503".
                LastOutcome = posted.Failure == NetworkError ? NetworkError : "failed: " + posted.Failure;
                return;
            }

            // The server reports whether it folded this week's bills into
            // the digest; only then are the bills recorded as handled.
            bool billsSent = plan.Bills && posted.BillsIncluded;
            bool rememberOk = Record(digest: true, bills: billsSent, today: today);
            LastOutcome = (billsSent
                    ? $"sent at {now:yyyy-MM-dd HH:mm} (digest with this week's bills)"
                    : plan.Bills
                        ? $"sent at {now:yyyy-MM-dd HH:mm} (the server didn't add this week's bills, so the bill reminder will go out on its own)"
                        : $"sent at {now:yyyy-MM-dd HH:mm}")
                + SaveNote(rememberOk);
            _log.LogInformation("Weekly digest email notification sent for week ending {Date}", weekEnd);
            return;
        }

        // Only the bill reminder is due this pass: it gets its own send.
        if (!billWeek!.HasAnything)
        {
            // An empty week is still marked handled, so the check does not repeat every hour for
            // the rest of the week.
            bool ok = Record(digest: false, bills: true, today: today);
            LastOutcome = $"No bills or heads-ups in the 7 days from {now:yyyy-MM-dd}, so no bill reminder was sent."
                + SaveNote(ok);
            return;
        }

        var billsPosted = await PostAsync(BillsNotifyUri,
            EmailNotificationPlanner.BuildBillsNotifyPayload(prefs, name, billWeek),
            "Bills notify", ct);
        if (billsPosted.Ok is null)
            return;  // the send was shut down mid-POST

        LastFireAt = DateTime.UtcNow;
        if (billsPosted.Ok is false)
        {
            LastOutcome = "bill reminder failed: " + billsPosted.Failure;
            return;
        }
        // Recorded only after a successful POST; a failure leaves the reminder due for the next
        // pass.
        bool handledOk = Record(digest: false, bills: true, today: today);
        LastOutcome = $"bill reminder sent at {now:yyyy-MM-dd HH:mm}" + SaveNote(handledOk);
        _log.LogInformation("Bill reminder email notification sent for the week from {Date}", today);
    }

    /// <summary>
    /// Send a digest now, out of band, to the activated license's own
    /// address. Returns a plain-English summary for a "send me a test"
    /// button. The scheduled send dates are not touched.
    /// </summary>
    public async Task<string> TriggerTestSendAsync(CancellationToken ct = default)
    {
        if (!_license.IsActivated || string.IsNullOrWhiteSpace(_license.LicenseKey))
            return "License not activated — can't send test digest.";

        var name = PrimaryDisplayName();
        // _now is read twice, so a call that crosses midnight could put the two dates a day apart.
        var weekEnd = _now().Date.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);
        var weekStart = _now().Date.AddDays(-7).ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);

        try
        {
            var items = _data.ComputeMomentumItems(limit: 3);
            // Passes null for the bill week, so the test digest never carries bills.
            var payload = EmailNotificationPlanner.BuildDigestNotifyPayload(_prefs.Get(), name, weekStart, weekEnd, items, null);

            using var req = new HttpRequestMessage(HttpMethod.Post, NotifyUri);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _license.LicenseKey);
            req.Content = JsonContent.Create(payload);
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                _log.LogWarning("Digest test send failed: {Status} {Body}", (int)resp.StatusCode, body);
                return $"Test digest couldn't be sent just now (server returned {(int)resp.StatusCode}). Nothing changed. Try again, or email hi@budget-relay.example.";
            }
            return $"✓ Test digest emailed to {_license.Email}. Check your inbox in a minute or two.";
        }
        catch (TaskCanceledException ex)
        {
            _log.LogWarning(ex, "Digest test send timed out");
            return "Test digest couldn't be sent just now because the request timed out. Nothing changed. Try again in a minute.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Digest test send failed");
            return "Test digest couldn't be sent just now. Nothing changed. Check your connection and try again.";
        }
    }

    /// <summary>
    /// Send a bill reminder now, out of band, built from the real bill
    /// week (today and the days after it). Never touches the recorded
    /// send dates, so a real weekly reminder is not affected.
    /// </summary>
    public async Task<string> TriggerTestBillReminderAsync(CancellationToken ct = default)
    {
        if (!_license.IsActivated || string.IsNullOrWhiteSpace(_license.LicenseKey))
            return "License not activated — can't send a test bill reminder.";
        // Same hold as CheckAndFireAsync: nothing is posted while a
        // repair or move of the data is unfinished.
        if (!_recovery.AllowsOrdinaryRequests || _data.SetAsideUnfinished || _migration.Blocking)
            return "Test bill reminder not sent: a repair or move of your data hasn't finished yet. Nothing changed. Try again once it has.";

        try
        {
            var prefs = _prefs.Get();
            var payload = EmailNotificationPlanner.BuildBillsNotifyPayload(prefs, PrimaryDisplayName(), BuildBillWeek(_now(), prefs));
            var posted = await PostAsync(BillsNotifyUri, payload, "Bill reminder test send", ct);
            // Ok null is worded as a timeout, although cancelling through ct also yields it.
            if (posted.Ok is null)
                return "Test bill reminder couldn't be sent just now because the request timed out. Nothing changed. Try again in a minute.";
            return posted.Ok is true
                ? $"✓ Test bill reminder emailed to {_license.Email}. Check your inbox in a minute or two."
                : $"Test bill reminder couldn't be sent just now ({posted.Failure}). Nothing changed. Try again, or email hi@budget-relay.example.";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Bill reminder test send failed");
            return "Test bill reminder couldn't be sent just now. Nothing changed. Check your connection and try again.";
        }
    }

    /// <summary>
    /// The bill week starting today as one payload, with financial
    /// details included only when the user's preference allows it.
    /// </summary>
    private BillWeekPayload BuildBillWeek(DateTime now, AppPreferences prefs)
    {
        var today = now.Date;
        return BillWeekPlanner.Build(_data.GetCalendarEvents(today, BillWeekPlanner.WindowEnd(today)), today,
            prefs.IncludeFinancialDetailsInEmails);
    }

    /// <summary>
    /// The short name of the first partner whose role is "primary",
    /// else of the first partner; null when there are none.
    /// </summary>
    private string? PrimaryDisplayName()
    {
        var partners = _data.LoadPartners();
        var p = partners.FirstOrDefault(x => string.Equals(x.Role, "primary", StringComparison.OrdinalIgnoreCase))
             ?? partners.FirstOrDefault();
        return p?.ShortName;
    }

    /// <summary>POST one of the two email payloads. A send shut down
    /// mid-flight (cancellation or timeout) has not settled the cycle:
    /// Ok stays null so the caller leaves the send dates untouched.</summary>
    private async Task<PostResult> PostAsync(Uri uri, object payload, string what,
        CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, uri);
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _license.LicenseKey);
            // The runtime type is passed so the payload's own properties are written, not those of
            // the declared object type.
            req.Content = JsonContent.Create(payload, payload.GetType());
            using var resp = await _http.SendAsync(req, ct);
            // The notify reply says whether the bill week was folded in;
            // reading it lets the outcome line say so instead of assuming.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("{What} failed: {Status} {Body}", what, resp.StatusCode, body);
                return new PostResult(false, "HTTP " + (int)resp.StatusCode);
            }
            return new PostResult(true, "", ReadBillsIncluded(body));
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "{What} network error", what);
            return new PostResult(false, NetworkError);
        }
        catch (TaskCanceledException)
        {
            return new PostResult(null, "");
        }
    }

    /// <summary>The <c>bills_included</c> flag from a notify response body
    /// (true only when this week's bill week really went into the digest).
    /// A body that isn't JSON, or has no such flag, reads false.</summary>
    private static bool ReadBillsIncluded(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only the JSON literal true counts; a string "true" or the number 1 reads false.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("bills_included", out var flag)
                && flag.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Record that this week's send (or its handled mark) is done, in
    /// memory (see <see cref="_digestSentFallback"/>) and in the settings
    /// file. Returns whether the file was saved; a miss is logged, not fatal.
    /// </summary>
    private bool Record(bool digest, bool bills, string today)
    {
        // Memory is set before the file write, so a failed save still stops a repeat send for the
        // rest of the session.
        if (digest) _digestSentFallback = today;
        if (bills) _billsHandledFallback = today;
        bool saved = _prefs.Update(p =>
        {
            if (digest) p.LastWeeklyDigestSentDate = today;
            if (bills) p.LastBillReminderHandledDate = today;
        });
        // A failed save does not undo the in-memory date; after a restart the week may be sent
        // again.
        if (!saved)
            _log.LogWarning("Weekly email: the sent date could not be saved to the settings file; holding it in memory until restart");
        return saved;
    }

    private static string SaveNote(bool saved)
        => saved ? ""
            : " The date couldn't be saved to the settings file, so BrimeMex is holding it in memory until it restarts.";

    /// <summary>
    /// What a notify POST produced. Ok true/false is a delivered answer (recorded,
    /// reported); Ok null means the send was shut down mid-flight and the caller
    /// must not record.
    /// </summary>
    private readonly record struct PostResult(bool? Ok, string Failure, bool BillsIncluded = false);
}
