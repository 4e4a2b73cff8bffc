using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenviVia.Services;

/// <summary>
/// Tells the desktop window, once a day, that bills are due on your Calendar.
/// </summary>
/// <remarks>
/// One reminder per day, and only if it has not already been handed over. Today's date is
/// recorded after the notice is handed to the window; if that save fails, the date is held
/// in memory so the same notice is not repeated every hour. See
/// <see cref="DesktopBillReminderPlan"/> for what is counted and how the notice is worded.
///
/// Two windows may run checks at the same time. <see cref="TakeLease"/> opens a file with no
/// sharing, and that open is the lock: while one check holds it, another cannot interleave.
/// Under it the check re-reads the settings, sees whether another window has already written
/// today's date, and stops if so - so the same tick shows one notice.
/// </remarks>
public class DesktopBillReminder : BackgroundService
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(60);

    /// <summary>
    /// How long each Check is willing to wait for the other window to finish its own.
    /// Generous: a healthy Check holds the lease only briefly, so only a genuinely stuck
    /// holder ever exhausts it.
    /// </summary>
    internal TimeSpan LeaseWait { get; set; } = TimeSpan.FromSeconds(3);

    private readonly DataService _data;
    private readonly PreferencesService _prefs;
    private readonly AccountSourceRecoveryGate _recovery;
    private readonly LegacyMigrationRecoveryGate _migration;
    private readonly DesktopNotifier _notifier;
    private readonly ILogger<DesktopBillReminder> _log;
    private readonly Func<DateTime> _now;

    // The day whose reminder is known to have been handed over, kept for when recording it FAILED
    // (a full disk, a lost connection to the folder). The settings file is the record that
    // survives a restart; this catches the run where that save did not land, so the same
    // notice is not shown again every hour until tomorrow.
    private string? _shownFallback;

    public DesktopBillReminder(
        DataService data,
        PreferencesService prefs,
        AccountSourceRecoveryGate recovery,
        LegacyMigrationRecoveryGate migration,
        DesktopNotifier notifier,
        ILogger<DesktopBillReminder> log)
        : this(data, prefs, recovery, migration, notifier, log, null)
    {
    }

    /// <param name="now">
    /// The clock the day is judged by. Defaults to local time. Tests pass a fixed value.
    /// </param>
    internal DesktopBillReminder(
        DataService data,
        PreferencesService prefs,
        AccountSourceRecoveryGate recovery,
        LegacyMigrationRecoveryGate migration,
        DesktopNotifier notifier,
        ILogger<DesktopBillReminder> log,
        Func<DateTime>? now)
    {
        _data = data;
        _prefs = prefs;
        _recovery = recovery;
        _migration = migration;
        _notifier = notifier;
        _log = log;
        // Local time, because "today" is judged on the user's own calendar.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// What the last check decided, for the diagnostics line only. Never branch on this.
    /// </summary>
    public string LastOutcome { get; private set; } = "Never run.";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Not in desktop mode: there is nothing to notify and nobody to see it, so the
        // service ends here rather than idling for the life of the process.
        if (!_notifier.IsAvailable) return;

        try
        {
            // The first check waits a minute after start-up, and cancelling during that wait ends
            // the service without a check.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // One failed check is logged and the loop carries on, so a bad hour does not stop
                // every later reminder.
                Check();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "DesktopBillReminder check failed");
            }

            try
            {
                // Checks run hourly, so a reminder becomes due at the first tick at or after nine
                // and may show up to an hour after that.
                await Task.Delay(CheckEvery, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One pass: show today's notice if it is warranted and not already shown.</summary>
    internal void Check()
    {
        if (!_notifier.IsAvailable) return;

        var prefs = _prefs.GetFromDisk();

        // Decided from the file, not the service's own state: it is the record that survives a
        // restart, and it is what disabling it writes.
        if (!prefs.BillReminderDesktopEnabled) return;

        // A repair or move of the data that has not finished holds the reminder.
        if (!_recovery.AllowsOrdinaryRequests || _data.SetAsideUnfinished || _migration.Blocking)
        {
            LastOutcome = "Held: a repair or move of your data has not finished, so no reminder was shown.";
            return;
        }

        // The settings file itself cannot be read right now, so today's date could not be
        // recorded either.
        if (_prefs.IsFileUnreadable())
        {
            LastOutcome = "Held: the settings file can't be read, so no reminder was shown.";
            return;
        }

        // The example household's bills are example copy, not something to be reminded of.
        if (_data.IsDemoData())
        {
            LastOutcome = "Held: this is the example household, so no reminder was shown.";
            return;
        }

        // Local time, not UTC: every bill on the Calendar is placed on the user's own
        // calendar, so "due today" has to mean their today.
        var now = _now();
        // Before nine nothing is recorded or logged, so the first check at or after nine decides
        // the day.
        if (now.Hour < DesktopBillReminderPlan.ShowHourLocal) return;

        var today = now.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Either record counts: the file covers other windows and restarts, and the fallback
        // covers a save from this run that failed.
        if (string.Equals(prefs.LastDesktopBillReminderDate, today, StringComparison.Ordinal)
            || string.Equals(_shownFallback, today, StringComparison.Ordinal))
            return;

        // The range covers today and tomorrow only, so an overdue bill or one due the day after
        // tomorrow is never counted.
        var due = DesktopBillReminderPlan.Count(_data.GetCalendarEvents(now.Date, now.Date.AddDays(1)), now.Date);
        if (!due.Any)
        {
            // Quiet, and said so: nothing owed is the ordinary case, and beside it this line
            // is the only trace of a reminder the user asked for that has not appeared.
            LastOutcome = $"Nothing due on {today} or the day after, so no reminder was shown.";
            return;
        }

        // The lease is taken only when there is something to show, so a day with nothing due never
        // touches the lease file. Disposing it at the end of Check releases the lock.
        using var lease = TakeLease(out var busy);

        if (busy)
        {
            // Someone else holds the lease and did not release it inside LeaseWait. They will
            // record today before releasing it; showing now could hand over a second notice.
            LastOutcome = "Another BrimeMex window was checking at the same moment, so this one left the reminder to it. It will look again next hour.";
            return;
        }

        // Whatever was read above may be stale: the other window may have handed over since.
        // Re-read now that this one holds the lease.
        if (lease is not null)
        {
            prefs = _prefs.GetFromDisk();

            if (_prefs.IsFileUnreadable())
            {
                LastOutcome = "Held: the settings file can't be read, so no reminder was shown.";
                return;
            }

            // The reminder may have been turned off in another window while this one waited for
            // the lease.
            if (!prefs.BillReminderDesktopEnabled) return;

            if (string.Equals(prefs.LastDesktopBillReminderDate, today, StringComparison.Ordinal))
            {
                LastOutcome = $"Another BrimeMex window already handed over the reminder for {today}.";
                return;
            }
        }

        // Held across the hand-off and the write, so a second window cannot interleave
        // between this show and the record of it.
        if (!_notifier.Show(DesktopBillReminderPlan.Title, DesktopBillReminderPlan.Body(due)))
        {
            // Not recorded as shown, so the next check tries again.
            LastOutcome = "The reminder could not be handed to the desktop window. It will try again next hour.";
            return;
        }

        // Remembered for this session even if the file never records it, so one notice that
        // could not be saved is one notice - not one per hour until midnight.
        _shownFallback = today;

        // Through the serialised Update, not a fresh file read-and-write.
        if (!_prefs.Update(p => p.LastDesktopBillReminderDate = today))
            _log.LogWarning("Desktop bill reminder: today's date could not be saved to the settings file; holding it in memory until restart");

        LastOutcome = $"Handed to the desktop window at {now:yyyy-MM-dd HH:mm}.";
    }

    /// <summary>
    /// Opens the window-to-window lease, waiting out a check that is already running.
    /// </summary>
    /// <returns>The open file, or null when none could be taken.</returns>
    /// <remarks>
    /// A file open is the lock here, never a file that merely sits on disk: such a lock file
    /// would turn into a permanent reminder outage the first time a window died holding it.
    /// With NO sharing, a dying holder's handle closes and the file is free again - there is
    /// nothing to clear up later, and nothing to become stale.
    ///
    /// When no place for the lease can be found or it cannot be opened for another reason,
    /// the check goes on without it: one reminder on screen is still the right answer.
    /// </remarks>
    private FileStream? TakeLease(out bool busy)
    {
        busy = false;
        string path;
        try
        {
            path = LeasePathFor(_data.HomeDataFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Desktop bill reminder: no place for the cross-window lease ({Msg}); continuing without it", ex.Message);
            return null;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // OpenOrCreate leaves the file in place after use, and FileShare.None is what
                // makes a second open fail while the first is held.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Sharing violation: the other window is between its settings read and its write.
                if (stopwatch.Elapsed >= LeaseWait)
                {
                    busy = true;
                    return null;
                }

                // At 50 ms per try, the default three-second wait makes about 60 attempts before
                // giving up.
                Thread.Sleep(LeaseRetryEvery);
            }
            catch (Exception ex)
            {
                _log.LogWarning("Desktop bill reminder: the cross-window lease could not be opened ({Msg}); continuing without it", ex.Message);
                return null;
            }
        }
    }

    private static readonly TimeSpan LeaseRetryEvery = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The name is built from the data folder's writer-lease path, so two windows on the same data
    /// folder share one lease.
    /// </summary>
    internal static string LeasePathFor(string dataFolder)
        => MobileSyncMutationGate.WriterLeasePathForDataFolder(dataFolder) + ".desktop-bill-reminder";
}
